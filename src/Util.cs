/*
 * Gathers helpers for encrypted daily logs, AES string encryption, hex conversion, HTTP downloads
 * and posts, SVG rendering and device identity. MyLog takes a lock and prefixes each line with the
 * address from GetMacAddress and a timestamp. It encrypts the line with Encrypt and appends it to
 * a dated file, pruning old files first. Encrypt and Decrypt share the static AesKey and AesIV and
 * the same text encoding, which lets them round-trip. The lock and the MAC cache are per instance,
 * so separate Util objects do not share them.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Svg.Skia;
using SkiaSharp;

namespace windows_webview
{
    internal class Util
    {
        /// <summary>
        /// Cache for GetMacAddress; null means no adapter has been found yet. A lookup that finds
        /// no Wi-Fi or Ethernet adapter leaves it null, so later calls search again.
        /// </summary>
        private string _macAddress;

        /// <summary>
        /// Logs go in a "logs" folder under the executable's startup directory, computed when the
        /// instance is created.
        /// </summary>
        public string LogDirectoryName { get; } =
            System.Windows.Forms.Application.StartupPath + "\\logs";
        /// <summary>
        /// The lock only serializes MyLog calls made on the same Util object.
        /// </summary>
        private readonly object _logLockObject = new object();

        public static string AesIV
        {
            get
            {
                // Encrypt and Decrypt turn this string into the IV with UTF-8, so its encoded
                // length must equal the 16-byte AES block size.
                return "AES_IV_PLACEHOLD";
            }
        }

        public static string AesKey
        {
            get
            {
                // Default key when Encrypt or Decrypt receives a null or empty key; MyLog passes
                // it explicitly.
                return "AES_KEY_PLACEHLD";
            }
        }

        public void MyLog(string message)
        {
            bool lockTaken = false;
            try
            {
                // Waits up to 5 seconds for the lock. If another call holds it longer, this
                // message is dropped and only a console note remains.
                Monitor.TryEnter(_logLockObject, 5000, ref lockTaken);
                if (!lockTaken)
                {
                    Console.WriteLine("mylog():ロック取得失敗");
                    return;
                }
                // With logStatus fixed at "ON", the check below passes. Setting it to "OFF" or
                // empty would stop writing unless check_log is true.
                string logStatus = "ON";
                bool check_log = false;
                DirectoryInfo curDi = new DirectoryInfo(this.LogDirectoryName);
                // Create succeeds when the folder already exists, so the folder is ensured on
                // every call before pruning and writing.
                curDi.Create();

                if (check_log || (logStatus.Length > 0 && logStatus != "OFF"))
                {
                    DateTime now = DateTime.Now;
                    string strDateTime = now.ToString("yyyy/MM/dd HH:mm:ss.fff");
                    // Pruning runs on every write. -(30 - 9) is -21, so any file in the folder
                    // last written on or before midnight 21 days ago is deleted, whatever its
                    // name.
                    RemoveLogs(this.LogDirectoryName, -(30 - 9));
                    // Gives one file per local day, named "log_" plus the date as yyyyMMdd plus
                    // ".dat", so writes on the same day append to one file.
                    String outputFile = String.Format("log_{0:yyyyMMdd}.dat", now);
                    string plainText = this.GetMacAddress() + "-->" + strDateTime + " " + message;
                    // Each entry is encrypted on its own and written as one Base64 line, so the
                    // file can be decrypted line by line with Decrypt.
                    String encryptedText = Encrypt(plainText, AesKey);
                    Encoding enc = Encoding.GetEncoding("UTF-8");
                    using (StreamWriter outputStream = new StreamWriter(Path.Combine(this.LogDirectoryName, outputFile), true, enc))
                    {
                        outputStream.WriteLine(encryptedText);
                    }
                }

            }
            catch (Exception e)
            {
                // Errors such as a failed delete in RemoveLogs or a failed write are only printed,
                // and the message is lost.
                Console.WriteLine(e.ToString());
            }
            finally
            {
                // Exit is called only when TryEnter succeeded, because exiting a monitor this
                // thread does not hold throws.
                if (lockTaken)
                {
                    Monitor.Exit(_logLockObject);
                }
            }
        }


        public void RemoveLogs(string directoryName, int days)
        {
            // days is an offset from today's midnight, and MyLog passes -21. A positive value puts
            // the cutoff in the future, so every existing file is deleted. The test uses
            // LastWriteTime, not the date in the file name. A missing directory makes GetFiles
            // throw.
            DateTime date = DateTime.Today.AddDays(days);

            DirectoryInfo di = new DirectoryInfo(directoryName);
            foreach (FileInfo f in di.GetFiles())
            {
                if (f.LastWriteTime <= date)
                {
                    f.Delete();
                }
            }
        }


        /// <summary>
        /// Returns the MAC address, not the WMI UUID that DemoLicenseManager.GetDeviceId and
        /// GetUniqid return.
        /// </summary>
        public string GetDeviceId()
        {
            return this.GetMacAddress();
        }

        public string Encrypt(string text, string key)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                // Setting Key afterwards resets KeySize to the key's actual length. A key whose
                // UTF-8 bytes are not 16, 24 or 32 long makes the Key setter throw.
                aes.BlockSize = 128;
                aes.KeySize = 128;
                aes.IV = Encoding.UTF8.GetBytes(AesIV);
                aes.Key = Encoding.UTF8.GetBytes(String.IsNullOrEmpty(key)?AesKey:key);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // The plaintext is UTF-16 (Encoding.Unicode), unlike the UTF-8 key and IV. Decrypt
                // and DecryptSub read it back with the same encoding.
                var buffer = Encoding.Unicode.GetBytes(text);
                using (ICryptoTransform encryptTransform = aes.CreateEncryptor())
                {
                    var encrypted = encryptTransform.TransformFinalBlock(buffer, 0, buffer.Length);
                    return Convert.ToBase64String(encrypted);
                }
            }
        }

        public string Decrypt(string text, string key)
        {
            using (var aes = new AesCryptoServiceProvider())
            {
                aes.BlockSize = 128;
                aes.KeySize = 128;
                aes.IV = Encoding.UTF8.GetBytes(AesIV);
                aes.Key = Encoding.UTF8.GetBytes(String.IsNullOrEmpty(key) ? AesKey : key);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;


                // Expects Base64 from Encrypt. Malformed Base64 throws FormatException, and a
                // mismatched key or IV usually ends in a padding CryptographicException.
                var buffer = Convert.FromBase64String(text);
                using (ICryptoTransform decryptTransform = aes.CreateDecryptor())
                {
                    var decrypted = decryptTransform.TransformFinalBlock(buffer, 0, buffer.Length);
                    return Encoding.Unicode.GetString(decrypted);
                }
            }
        }

        /// <summary>
        /// Uses an algorithm object configured by the caller, who must set key, IV, mode and
        /// padding to match Encrypt and who keeps ownership of it.
        /// </summary>
        public string DecryptSub(AesCryptoServiceProvider aes, string text)
        {
            var buffer = Convert.FromBase64String(text);
            using (ICryptoTransform decryptTransform = aes.CreateDecryptor())
            {
                var decrypted = decryptTransform.TransformFinalBlock(buffer, 0, buffer.Length);
                return Encoding.Unicode.GetString(decrypted);
            }
        }



        public string GetLogsPath()
        {
            return this.LogDirectoryName;
        }

        /// <summary>
        /// Writes uppercase two-digit hex per byte with no separators, so {0x0A, 0xFF} gives
        /// "0AFF". ByteArrayToString produces the same text.
        /// </summary>
        public string ToHexString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();

            foreach (var b in bytes)
            {
                builder.Append(b.ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reads pairs of hex digits, ignoring the last digit of an odd-length string: "ABC" gives
        /// the single byte 0xAB. A non-hex character makes Convert.ToByte throw.
        /// </summary>
        public byte[] FromHexString(string hexString)
        {
            int length = hexString.Length / 2;
            var bytes = new byte[length];

            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }

            return bytes;
        }

        public string ByteArrayToString(byte[] data)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                builder.AppendFormat("{0:X2}", data[i]);
            }
            return builder.ToString();
        }

        public byte[] StringToByteArray(string hex)
        {
            // Starts a pair at every even index. For "ABC", index 2 asks Substring for two
            // characters where one remains and throws, whereas FromHexString ignores the last
            // digit.
            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }


        /// <summary>
        /// Reads the body as UTF-8 whatever charset the response declares. On any error it logs to
        /// MyLog and the console and returns "", so an empty result means either failure or an
        /// empty body.
        /// </summary>
        public string GetUrlFile(string url)
        {
            string html = "";
            try
            {
                Encoding enc = Encoding.GetEncoding("utf-8");
                WebRequest request = WebRequest.Create(url);
                // 応答送信を取得
                using (WebResponse response = request.GetResponse())
                {
                    // 応答ストリームを取得
                    using (Stream stream = response.GetResponseStream())
                    {
                        // 受取りストリーム作成
                        using (StreamReader reader = new StreamReader(stream, enc))
                        {
                            // HTMLを取得
                            html = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog(ex.ToString());
                Console.WriteLine(ex.ToString());
            }

            return html;
        }
        /// <summary>
        /// Performs the same download as GetUrlFile but returns null on failure, which lets callers
        /// tell an error from an empty body. The error goes only to MyLog.
        /// </summary>
        public string GetFileWithErrorNull(string url)
        {
            string html = null;
            try
            {
                Encoding enc = Encoding.GetEncoding("utf-8");
                WebRequest request = WebRequest.Create(url);
                // 応答送信を取得
                using (WebResponse response = request.GetResponse())
                {
                    // 応答ストリームを取得
                    using (Stream stream = response.GetResponseStream())
                    {
                        // 受取りストリーム作成
                        using (StreamReader reader = new StreamReader(stream, enc))
                        {
                            // HTMLを取得
                            html = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MyLog(ex.ToString());
            }

            return html;
        }

        /// <summary>
        /// Catches nothing: network and HTTP errors reach the caller. The body is encoded as ASCII,
        /// so postStr must already be URL-encoded, since non-ASCII characters become '?'. The reply
        /// is read as UTF-8.
        /// </summary>
        public string HttpPost(string url, string postStr)
        {
            Encoding enc = Encoding.GetEncoding("UTF-8");
            //POST送信する文字列を作る
            byte[] postDataBytes = Encoding.ASCII.GetBytes(postStr);

          

            //WebRequestの作成
            WebRequest req = WebRequest.Create(url);

            req.Method = "POST";
            // ContentLength must equal the number of bytes written below, or the request fails.
            req.ContentLength = postDataBytes.Length;
            req.ContentType = "application/x-www-form-urlencoded";

            //ポスト送信するデータを書き込む
            using (Stream reqStream = req.GetRequestStream())
                reqStream.Write(postDataBytes, 0, postDataBytes.Length);

            //サーバーからの応答を受信するためのWebResponseを取得
            using (WebResponse res = req.GetResponse())
            //応答データを受信するためのStreamを取得
            using (Stream resStream = res.GetResponseStream())
            //受信して表示
            using (StreamReader sr = new StreamReader(resStream, enc))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Appends the downloaded text plus a newline to dest. If the download fails, the error
        /// goes only to the console and an empty line is still appended. A failure of the append
        /// itself is not caught.
        /// </summary>
        public void AddText(string dest, string url)
        {
            string html = "";
            try
            {
                Encoding enc = Encoding.GetEncoding("utf-8");
                WebRequest request = WebRequest.Create(url);
                // 応答送信を取得
                using (WebResponse response = request.GetResponse())
                {
                    // 応答ストリームを取得
                    using (Stream stream = response.GetResponseStream())
                    {
                        // 受取りストリーム作成
                        using (StreamReader reader = new StreamReader(stream, enc))
                        {
                            // HTMLを取得
                            html = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
            File.AppendAllText(dest, html + Environment.NewLine);
        }



        /// <summary>
        /// Renders an SVG file onto a white width × height canvas, scaling each axis independently,
        /// so the aspect ratio is not kept. A 100×50 drawing rendered at 200×200 gets scaleX 2 and
        /// scaleY 4.
        /// </summary>
        public System.Drawing.Bitmap SvgToBitmap(String svgFilePath, int width, int height)
        {
            using SKSvg svg = new SKSvg();
            using (var svgstream = System.IO.File.OpenRead(svgFilePath))
            {
                svg.Load(svgstream);
            }

            using (SKBitmap bitmap = new SKBitmap(width, height, false))
            {
                using (SKCanvas canvas = new SKCanvas(bitmap))
                {
                    canvas.Clear(SKColors.White);

                    // width is an int and CullRect.Width a float, so this is float division.
                    float scaleX = width / svg.Picture.CullRect.Width;
                    float scaleY = height / svg.Picture.CullRect.Height;
                    canvas.Scale(scaleX, scaleY);

                    canvas.DrawPicture(svg.Picture);
                    canvas.Flush();
                }

                // 一旦ビットマップからメモリストリームに変換し、ビットマップに変換することでフォント問題が解決
                // GDI+ はビットマップの寿命の間ストリームを使うので、ストリームは閉じない
                using (var image = SKImage.FromBitmap(bitmap))
                using (var resultData = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    // The caller owns the returned Bitmap and should dispose it.
                    return new System.Drawing.Bitmap(new System.IO.MemoryStream(resultData.ToArray()));
                }
            }
        }


        /// <summary>
        /// Performs the same WMI UUID lookup and "unknown" fallback as
        /// DemoLicenseManager.GetDeviceId; keeping the two in step keeps their results equal.
        /// </summary>
        public string GetUniqid()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string uuid = obj["UUID"] as string;
                        if (!string.IsNullOrWhiteSpace(uuid) &&
                            !uuid.StartsWith("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase))
                        {
                            return uuid;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetUniqid: {ex}");
            }
            return "unknown";
        }

        /// <summary>
        /// Takes the first Wi-Fi adapter, then the first Ethernet adapter, in the order
        /// GetAllNetworkInterfaces lists them and whatever their status. A found address is cached,
        /// even an empty one from an adapter with no physical address. With neither type present it
        /// returns "UNKNOWN" without caching.
        /// </summary>
        public string GetMacAddress()
        {
            if (_macAddress != null)
                return _macAddress;

            string result = "UNKNOWN";
            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var adapter in interfaces)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        result = FormatMacAddress(adapter.GetPhysicalAddress().GetAddressBytes());
                        _macAddress = result;
                        return result;
                    }
                }
                foreach (var adapter in interfaces)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        result = FormatMacAddress(adapter.GetPhysicalAddress().GetAddressBytes());
                        _macAddress = result;
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return result;
        }

        private static string FormatMacAddress(byte[] bytes)
        {
            // Formats the bytes as colon-separated uppercase pairs: 00 1A 2B gives "00:1A:2B", and
            // an empty array gives "".
            return string.Join(":", bytes.Select(b => b.ToString("X2")));
        }

    }
}
