/*
 * Checks a demo license against a server and keeps the shared list of hosts the app may navigate
 * to. Validate posts the device ID from GetDeviceId, a platform name and an HMAC from ComputeHmac
 * to the check endpoint. On an "ok" reply it stores the returned domains through SetAllowedDomains
 * and reports the expiry. IsAllowedDomain reads that static list, so while the list is empty only
 * the two built-in hosts pass. RequestExtension sends the same signed identity plus a free-text
 * message and returns the raw reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace windows_webview
{
    /// <summary>
    /// デモライセンス有効期限チェッククラス
    /// サーバーAPIでデモ配布日を管理（レジストリ操作でのリセットを防止）
    /// URL許可リストをサーバーから動的に取得
    /// </summary>
    internal static class DemoLicenseManager
    {
        /// <summary>サーバーから取得した許可ドメインリスト</summary>
        private static readonly List<string> _allowedDomains = new List<string>();

        /// <summary>現在の許可ドメインリスト（読み取り専用）</summary>
        public static IReadOnlyList<string> AllowedDomains => _allowedDomains;

        /// <summary>
        /// サーバーから取得したドメインリストをセットする
        /// </summary>
        public static void SetAllowedDomains(IEnumerable<string> domains)
        {
            // Replaces rather than merges: the old list is cleared first. A null argument leaves
            // the list empty, which blocks every host except the built-in ones. Entries are stored
            // as received, duplicates and padding included; IsAllowedDomain trims and lowercases
            // them when it matches.
            _allowedDomains.Clear();
            if (domains != null)
                _allowedDomains.AddRange(domains);
        }

        /// <summary>
        /// デモ版の有効期限を検証する（サーバーAPI経由）
        /// 通信エラー時はリトライダイアログを表示
        /// </summary>
        /// <param name="expirationDate">有効期限</param>
        /// <param name="message">メッセージ</param>
        /// <returns>有効期限内であればtrue</returns>
        public static bool Validate(out DateTime expirationDate, out string message)
        {
            // The out values are set before the loop, so every return path has them assigned. On
            // success message stays null, and expirationDate stays MinValue unless the server
            // sends a parsable expiry.
            expirationDate = DateTime.MinValue;
            message = null;

            // The loop exists only to support Retry after a WebException; every other outcome
            // returns during the current pass.
            while (true)
            {
                try
                {
                    string deviceId = GetDeviceId();
                    string platform = "windows";
                    string token = "DEMO_TOKEN_PLACEHOLDER";
                    // The signed text joins device ID, platform and token with '|'. For device ID
                    // "ABC" it starts "ABC|windows|". The token is also the HMAC key in
                    // ComputeHmac, and RequestExtension builds the identical string, so both
                    // requests carry the same hmac for one device.
                    string hmac = ComputeHmac(deviceId + "|" + platform + "|" + token);

                    NameValueCollection postData = new NameValueCollection
                    {
                        { "device_id", deviceId },
                        { "platform", platform },
                        { "hmac", hmac }
                    };

                    // A new WebClient is created and disposed for each attempt, so a retry starts
                    // from a fresh client.
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        // UploadValues sends the collection as a form-encoded POST. A network
                        // failure or an HTTP error status surfaces as WebException, which the
                        // retry handler below catches.
                        byte[] responseBytes = client.UploadValues(
                            "https://www.vendor.example/webview-demo/demo-check.php",
                            postData);
                        // The body is decoded as UTF-8 whatever charset the response declares.
                        string responseText = Encoding.UTF8.GetString(responseBytes);

                        // Text that is not valid JSON makes Json.NET throw, and that goes to the
                        // generic catch, not the retry dialog.
                        DemoCheckResponse result = JsonConvert.DeserializeObject<DemoCheckResponse>(responseText);

                        // Any reply other than status "ok" counts as failure without retry,
                        // including a body that deserializes to null.
                        if (result == null || result.status != "ok")
                        {
                            message = "デモ版ライセンスの確認に失敗しました。";
                            return false;
                        }

                        // サーバーから取得したドメインリストをセット
                        SetAllowedDomains(result.allowed_domains);

                        // The domain list has already been stored at this point, so it is updated
                        // even when the license turns out to be expired. A missing or unparsable
                        // expires_at leaves expirationDate at MinValue.
                        if (!string.IsNullOrWhiteSpace(result.expires_at))
                        {
                            DateTime serverExpiresAt;
                            // TryParse uses the current culture's date rules.
                            if (DateTime.TryParse(result.expires_at, out serverExpiresAt))
                            {
                                expirationDate = serverExpiresAt;
                            }
                        }

                        // Expiry is decided only by the server's is_expired flag, not by comparing
                        // expirationDate with the local clock. If the date could not be parsed,
                        // the message below prints MinValue.
                        if (result.is_expired)
                        {
                            message = string.Format(
                                "デモ版の有効期限が切れました。\n有効期限: {0:yyyy/MM/dd HH:mm}",
                                expirationDate);
                            return false;
                        }

                        return true;
                    }
                }
                catch (WebException)
                {
                    // 通信エラー
                    DialogResult result = MessageBox.Show(
                        "デモ版ライセンスの確認中に通信エラーが発生しました。\n" +
                        "ネットワーク接続を確認し、再試行してください。",
                        "デモ版",
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Warning);

                    // Retry skips this block, and the while loop repeats the whole request,
                    // including reading the device ID and recomputing the HMAC.
                    if (result == DialogResult.Cancel)
                    {
                        message = "デモ版ライセンスの確認をキャンセルしました。";
                        return false;
                    }
                    // Retryの場合はループ継続
                }
                catch (Exception ex)
                {
                    // JSON errors and other non-network failures end at once with no dialog, and
                    // the exception text is appended to the message.
                    message = "デモ版ライセンスの確認に失敗しました。: " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// URLの許可チェック（サーバーから取得したリストを使用）
        /// 自社ドメインは常に許可
        /// </summary>
        public static bool IsAllowedDomain(string host, string scheme)
        {
            // 自社ドメインは常に許可
            if (string.Equals(host, "vendor.example", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(host, "www.vendor.example", StringComparison.OrdinalIgnoreCase))
                return true;

            // file:// 許可ドメインがあれば常に許可
            if (string.Equals(scheme, "file", StringComparison.OrdinalIgnoreCase)
                && _allowedDomains.Any(d => string.Equals(d, "file://", StringComparison.OrdinalIgnoreCase)))
                return true;

            if (string.IsNullOrWhiteSpace(host))
                return false;

            // Both host and pattern are lowercased, so the plain == below behaves
            // case-insensitively.
            string target = host.ToLowerInvariant();

            foreach (string pattern in _allowedDomains)
            {
                // Blank entries are skipped.
                if (string.IsNullOrWhiteSpace(pattern)) continue;

                // Example for the exact-or-subdomain branch with pattern "example.com": host
                // "example.com" matches exactly. "a.example.com" matches through the "." + p
                // suffix test. "badexample.com" fails because the dot is required.
                string p = pattern.Trim().ToLowerInvariant();

                // file:// は上で処理済み
                if (p == "file://") continue;

                // ワイルドカード: "foo.*" のようなパターンに対応
                if (p.EndsWith(".*"))
                {
                    // Only the '*' is removed, keeping the dot. For "foo.*" the prefix is "foo.",
                    // so "foo.com" and "foo.co.jp" match but "foobar.com" does not.
                    string prefix = p.Substring(0, p.Length - 1); // "foo."
                    if (target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                else
                {
                    // 完全一致またはサブドメイン一致
                    if (target == p || target.EndsWith("." + p, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            // No pattern matched; an empty list also ends here.
            return false;
        }

        /// <summary>
        /// マザーボードのUUIDを取得
        /// </summary>
        public static string GetDeviceId()
        {
            // Reads the product UUID from the WMI class Win32_ComputerSystemProduct. It returns
            // the first value that is non-blank and does not start with the all-F value. If none
            // qualifies or the query throws, it returns "unknown". Util.GetUniqid performs the
            // same lookup.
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
                Console.WriteLine(string.Format("GetDeviceId: {0}", ex));
            }
            return "unknown";
        }

        /// <summary>
        /// サーバーにデモ期限延長リクエストを送信
        /// </summary>
        /// <param name="message">依頼内容</param>
        /// <returns>レスポンス文字列</returns>
        public static string RequestExtension(string message)
        {
            // Unlike Validate, this never retries or shows a dialog. Every exception, network
            // errors included, is printed and turned into a string starting with "error: ", so
            // callers must inspect the text to tell a failure from a server reply.
            try
            {
                string deviceId = GetDeviceId();
                string platform = "windows";
                string token = "DEMO_TOKEN_PLACEHOLDER";
                string hmac = ComputeHmac(deviceId + "|" + platform + "|" + token);

                // A null message is sent as an empty field rather than left out.
                NameValueCollection postData = new NameValueCollection
                {
                    { "device_id", deviceId },
                    { "platform", platform },
                    { "hmac", hmac },
                    { "message", message ?? "" }
                };

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    byte[] responseBytes = client.UploadValues(
                        "https://www.vendor.example/webview-demo/request-extension.php",
                        postData);
                    // The reply is returned as raw text, not parsed; interpreting it is left to
                    // the caller.
                    return Encoding.UTF8.GetString(responseBytes);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("RequestExtension: {0}", ex));
                return "error: " + ex.Message;
            }
        }

        /// <summary>
        /// HMAC-SHA256を計算
        /// </summary>
        private static string ComputeHmac(string input)
        {
            string token = "DEMO_TOKEN_PLACEHOLDER";
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(input));
                // BitConverter gives "AB-01-..."; removing dashes and lowercasing gives "ab01...",
                // 64 hex characters for the 32-byte SHA-256 digest.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// サーバーAPIレスポンス用クラス
        /// </summary>
        private class DemoCheckResponse
        {
            /// <summary>
            /// Property names match the server's JSON keys exactly. A missing is_expired reads as
            /// false, and a missing allowed_domains reads as null, which SetAllowedDomains turns
            /// into an empty list.
            /// </summary>
            public string status { get; set; }
            public string first_launch_at { get; set; }
            public string expires_at { get; set; }
            public bool is_expired { get; set; }
            public int days_remaining { get; set; }
            public List<string> allowed_domains { get; set; }
        }
    }
}
