/*
 * Bridges JavaScript in a WebView2 page to native Windows features: encrypted settings, files and
 * downloads, images, a child WebView2 window, host-side devices and cameras, speech, a restart
 * watchdog, an update check and a proxy for OpenAI-compatible HTTP endpoints. Nearly every public
 * method logs its arguments and then calls CheckDomain, which admits only pages on allowed HTTPS
 * hosts or on demo-licensed ones. Rejected calls return null, false, -1 or nothing. UI changes are
 * posted through the host's BeginInvoke, while network work runs on Task.Run and answers by
 * executing a named JavaScript callback. The child window gets its own JsObject, which shares the
 * static variable table and the download list with this one.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using System.Speech.Synthesis;
using Newtonsoft.Json;

namespace windows_webview
{
    // クラスはComに公開する属性として設定
    [System.Runtime.InteropServices.ClassInterface(
         System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    // ComVisibleをtrueに
    [System.Runtime.InteropServices.ComVisible(true)]

    // WebView2 用 JS オブジェクト（host ファイルを直接参照しないよう、コンストラクタで WebView2 とホストを受け取る）
    public class JsObject
    {
        /// <summary>
        /// The WebView2 this bridge belongs to. CheckDomain reads its Source, scripts and callbacks
        /// run in it, and the child window is added to its Controls. CloseWebview2X disposes it and
        /// sets it to null, after which every null-conditional use of it does nothing.
        /// </summary>
        private WebView2 _webview2;
        /// <summary>
        /// Required collaborator, checked for null in the constructor. Device, window, volume and
        /// URL work is forwarded to it, and its BeginInvoke moves work onto the UI thread.
        /// </summary>
        private readonly IJsBridgeHost _host;
        /// <summary>
        /// The child WebView2 created by InitializeAsync and released by CloseWebview2. It is null
        /// while no child window is open, and EvalSubwindowSub and SetWebview2Visible check for
        /// that before touching it.
        /// </summary>
        private WebView2 _subWebview2;
        /// <summary>
        /// The second bridge instance, bound to _subWebview2 and published to that window's
        /// scripts. It is cleared whenever the child window is closed.
        /// </summary>
        private JsObject _exposedObj;
        /// <summary>
        /// Becomes true only after the child's CoreWebView2 and host object are ready, and is reset
        /// on close. EvalSubwindowSub polls it before running script.
        /// </summary>
        private bool _isInitedWebview2 = false;
        /// <summary>
        /// Holds the on-screen keyboard process started by showIme(true). Hiding the keyboard does
        /// not use this handle; it looks the window up by class name instead.
        /// </summary>
        private Process _imeProcess;
        /// <summary>
        /// One-minute timer created by startWatchDog. Each new start stops and disposes the
        /// previous timer, and a non-positive minute count removes it.
        /// </summary>
        private System.Timers.Timer _watchDogTimer;
        /// <summary>
        /// Number of one-minute ticks allowed before the restart fires; 0 means the watchdog is
        /// off.
        /// </summary>
        private int _watchDogMin = 0;   // time
        /// <summary>
        /// Ticks counted since the last start or kick. The Elapsed handler increments it on a pool
        /// thread, and kickWatchDog and startWatchDog set it back to 0.
        /// </summary>
        private int _watchDogCnt = 0;   // cnt
        /// <summary>
        /// Kept in a field so that CloseWebview2 can detach the same delegate that InitializeAsync
        /// attached.
        /// </summary>
        private EventHandler<CoreWebView2PermissionRequestedEventArgs> _subWebview2PermissionRequestedHandler;
        /// <summary>
        /// Created lazily by the first startTTS call and then reused, so the voice selected at that
        /// time stays selected.
        /// </summary>
        private SpeechSynthesizer _tts;

        // OpenAI互換APIの既定エンドポイント（ローカルLLM既定=Ollama）
        private const string OPENAI_DEFAULT_BASE_URL = "http://localhost:11434";

        /// <summary>
        /// Win32 call that tells Windows the display or system is in use. SetKeepScreen passes
        /// combinations of the ES_ flags below.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Flag values for SetThreadExecutionState. ES_CONTINUOUS makes a request persist until the
        /// next call, and passing ES_CONTINUOUS alone clears earlier display and system
        /// requirements.
        /// </summary>
        const uint ES_AWAYMODE_REQUIRED = 0x00000040;
        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_DISPLAY_REQUIRED = 0x00000002;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        /// <summary>
        /// Static, so the main bridge and every child bridge share it. It holds the temp-file paths
        /// of downloads in progress, and asyncDownloadPath refuses a new download to a temp path
        /// that is still listed.
        /// </summary>
        private static readonly ArrayList _downloading = new ArrayList();
        /// <summary>
        /// Static in-memory cache of values from setVar, shared by all bridge instances. setVar and
        /// removeVar persist the whole table as JSON in the encrypted preference named json, and
        /// getVar refills missing keys from that preference.
        /// </summary>
        private static Hashtable _jsVars = new Hashtable();
        /// <summary>
        /// UnzipFolder, VersionsFolder, TmpFolder and RootFolder are filled by initUpdate from the
        /// parent of AppFolder. If initUpdate's domain check fails they stay null, and
        /// UpdateCheckSub's Path.Combine calls then throw into its failure message.
        /// </summary>
        public string UnzipFolder { get; set; }
        public string VersionsFolder { get; set; }
        public string TmpFolder { get; set; }
        public string RootFolder { get; set; }
        /// <summary>
        /// The base directory without its trailing backslash. Without the trim, Directory.GetParent
        /// in initUpdate would return the same folder instead of the one above it.
        /// </summary>
        public string AppFolder { get; set; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        /// <summary>
        /// Base64 text that EncryptSub and DecryptSub decode into the IV and key for AES-256 in CBC
        /// mode. Both methods must use the same pair, or stored strings cannot be read back.
        /// </summary>
        private string AesIV { get { return "QUVTX0lWX1BMQUNFSE9MRA=="; } }
        private string AesKey { get { return "QUVTX0tFWV9QTEFDRUhPTERFUl8zMl9CWVRFU19MTkc="; } }
        public int MaxImageSize { get { return 300; } }

        // Util
        private readonly Util _util = new Util();
        /// <summary>
        /// Runs YOLO inference on still images for yoloDetectImage and yoloDetectBase64. Live
        /// camera detection goes through the host instead.
        /// </summary>
        private readonly YoloDetector _yoloDetector = new YoloDetector();
        /// <summary>
        /// Binds the bridge to one WebView2 and one host, then runs initUpdate to derive the update
        /// folders. That domain check runs before any page may be loaded, so it usually judges the
        /// host's URL.
        /// </summary>
        public JsObject(WebView2 webview2, IJsBridgeHost host)
        {
            _webview2 = webview2;
            // The throw happens before initUpdate runs, so no folders are created when the host is
            // missing.
            _host = host ?? throw new ArgumentNullException(nameof(host));
            initUpdate();
        }
        public void showMessage(string msg)
        {
            // MessageBox.Show is modal, so this call does not return to the page until the user
            // closes the box.
            log("showMessage(" + msg + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("showMessage() cancel");
                return;
            }
            MessageBox.Show(msg);
            log("showMessage():end");
        }
        /// <summary>
        /// Stores any value as its string form, encrypted by EncryptSub, under the settings name
        /// type_key, or under key alone when type is empty, and saves at once. For example, type
        /// app with key id writes the setting app_id. The name must be a property defined in the
        /// application settings, or the settings indexer throws.
        /// </summary>
        public void setPreferenceString(string type, string key, object value)
        {
            log("setPreferenceString(" + type + "," + key + "," + value + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setPreferenceString() cancel");
                return;
            }
            // A null value converts to an empty string, which EncryptSub stores unchanged as
            // empty.
            string value_str = Convert.ToString(value);
            value_str = EncryptSub(value_str);
            if (type.Length > 0) type += '_';
            Properties.Settings.Default[type + key] = value_str;
            Properties.Settings.Default.Save();
            log("setPreferenceString():end");
        }
        /// <summary>
        /// Returns the decrypted text, an empty string for an empty setting, or null on a domain
        /// rejection.
        /// </summary>
        public string getPreferenceString(string type, string key)
        {
            log("getPreferenceString(" + type + "," + key + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getPreferenceString() cancel");
                return null;
            }
            if (type.Length > 0) type += '_';
            // Convert.ToString turns a missing value into an empty string, so the DecryptSub call
            // below gets "" and returns it as is.
            string value_str = Convert.ToString(Properties.Settings.Default[type + key]);
            try
            {
                // If the stored text is not Base64 or does not decrypt, the exception is swallowed
                // and the raw stored text is returned, so values written without encryption still
                // come back readable.
                value_str = DecryptSub(value_str);
            }
            catch
            {
            }
            log("getPreferenceString():ret=" + value_str);
            return value_str;
        }
        /// <summary>
        /// Convert.ToInt32 rounds fractional JavaScript numbers, so 3.7 is stored as 4, and a
        /// non-numeric string throws. Integer settings are stored without encryption.
        /// </summary>
        public void setPreferenceInt(string type, string key, object value)
        {
            log("setPreferenceInt(" + type + "," + key + "," + value + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setPreferenceInt() cancel");
                return;
            }
            if (type.Length > 0) type += '_';
            Properties.Settings.Default[type + key] = Convert.ToInt32(value);
            Properties.Settings.Default.Save();
            log("setPreferenceInt():end");
        }
        /// <summary>
        /// Returns the integer as text, for example "42", or null on a domain rejection. JavaScript
        /// must parse the result itself.
        /// </summary>
        public string getPreferenceInt(string type, string key)
        {
            log("getPreferenceInt(" + type + "," + key + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getPreferenceInt() cancel");
                return null;
            }
            if (type.Length > 0) type += '_';
            int value_int = Convert.ToInt32(Properties.Settings.Default[type + key]);
            string value_str = Convert.ToString(value_int);
            log("getPreferenceInt():ret=" + value_str);
            return value_str;
        }
        /// <summary>
        /// Convert.ToBoolean accepts true and false in any letter case, and non-zero numbers count
        /// as true. Other strings throw. Boolean settings are stored without encryption.
        /// </summary>
        public void setPreferenceBoolean(string type, string key, object value)
        {
            log("setPreferenceBoolean(" + type + "," + key + "," + value + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setPreferenceBoolean() cancel");
                return;
            }
            if (type.Length > 0) type += '_';
            Properties.Settings.Default[type + key] = Convert.ToBoolean(value);
            Properties.Settings.Default.Save();
            log("setPreferenceBoolean():end");
        }
        /// <summary>
        /// Returns the lower-case text "true" or "false" rather than .NET's "True"/"False", so the
        /// page can compare strings directly.
        /// </summary>
        public string getPreferenceBoolean(string type, string key)
        {
            log("getPreferenceBoolean(" + type + "," + key + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getPreferenceBoolean() cancel");
                return null;
            }
            if (type.Length > 0) type += '_';
            bool value_bool = Convert.ToBoolean(Properties.Settings.Default[type + key]);
            string value_str = value_bool ? "true" : "false";
            log("getPreferenceBoolean():ret=" + value_str);
            return value_str;
        }
        /// <summary>
        /// Resets every setting to its default and saves, which also wipes the persisted json store
        /// that getVar reads. The static _jsVars cache is not touched, so getVar still returns keys
        /// already cached in memory.
        /// </summary>
        public void initPreference()
        {
            log("initPreference():start");
            // check domain
            if (!CheckDomain())
            {
                log("initPreference() cancel");
                return;
            }
            Properties.Settings.Default.Reset();
            Properties.Settings.Default.Save();
            log("initPreference():end");
        }
        /// <summary>
        /// All bridge logging goes through Util.MyLog. Each method calls this before its domain
        /// check, so rejected calls are logged too.
        /// </summary>
        public void log(string mes)
        {
            _util.MyLog(mes);
        }
        public void setZoomEnable(bool enable)
        {
            log("setZoomEnable(" + enable + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setZoomEnable() cancel");
                return;
            }
            // Only disabling has an effect: it resets the zoom factor to 1.0 (100%). Passing true
            // leaves the current zoom as it is.
            if (!enable)
            {
                _webview2.ZoomFactor = 1.0;
            }
            log("setZoomEnable():end");
        }
        public int showToast(string mes)
        {
            log("showToast(" + mes + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("showToast() cancel");
                return -1;
            }
            Console.WriteLine(mes);
            int intRet = 0;
            log("showToast():ret=" + intRet);
            return intRet;
        }
        public int callbackTest(string mes, string callback)
        {
            log("callbackTest(" + mes + "," + callback + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("callbackTest() cancel");
                return -1;
            }
            Console.WriteLine(mes);
            Console.WriteLine(callback);
            int intRet = 0;
            log("callbackTest():ret=" + intRet);
            return intRet;
        }
        // アプリケーション終了
        public void exit()
        {
            log("exit():start");
            if (!CheckDomain())
            {
                log("exit() cancel");
                return;
            }
            // Application.Exit asks every form to close and then returns, so the end log below is
            // still written.
            Application.Exit();
            log("exit():end");
        }
        public void setLanguage(string lang)
        {
            log("setLanguage(" + lang + "):start");
            if (!CheckDomain())
            {
                log("setLanguage() cancel");
                return;
            }
            log("setLanguage():end");
        }
        /// <summary>
        /// Asks the host to scan for the given number of seconds and returns true as soon as that
        /// request is made. Results are read later through bleScanResult.
        /// </summary>
        public bool bleScanStart(int seconds)
        {
            log("bleScanStart(" + seconds + "):start");
            if (!CheckDomain())
            {
                log("bleScanStart() cancel");
                return false;
            }
            _host.SwitchBotStartScan(seconds);
            log("bleScanStart():end");
            return true;
        }
        public bool bleScanStop()
        {
            log("bleScanStop():start");
            if (!CheckDomain())
            {
                log("bleScanStop() cancel");
                return false;
            }
            _host.SwitchBotStopScan();
            log("bleScanStop():end");
            return true;
        }
        /// <summary>
        /// Returns the string the host has gathered from the scan so far, or null on a domain
        /// rejection.
        /// </summary>
        public string bleScanResult()
        {
            log("bleScanResult():start");
            if (!CheckDomain())
            {
                log("bleScanResult() cancel");
                return null;
            }
            string ret = _host.SwitchBotGetScanResult();
            log("bleScanResult():ret=" + ret);
            return ret;
        }
        /// <summary>
        /// switchBotOn, switchBotOff and switchBotPress send the command word on, off or press for
        /// the device at address through the host, and return the host's success flag.
        /// </summary>
        public bool switchBotOn(string address)
        {
            log("switchBotOn(" + address + "):start");
            if (!CheckDomain())
            {
                log("switchBotOn() cancel");
                return false;
            }
            var ret = _host.SwitchBotControl(address, "on");
            log("switchBotOn():ret=" + ret);
            return ret;
        }
        public bool switchBotOff(string address)
        {
            log("switchBotOff(" + address + "):start");
            if (!CheckDomain())
            {
                log("switchBotOff() cancel");
                return false;
            }
            var ret = _host.SwitchBotControl(address, "off");
            log("switchBotOff():ret=" + ret);
            return ret;
        }
        public bool switchBotPress(string address)
        {
            log("switchBotPress(" + address + "):start");
            if (!CheckDomain())
            {
                log("switchBotPress() cancel");
                return false;
            }
            var ret = _host.SwitchBotControl(address, "press");
            log("switchBotPress():ret=" + ret);
            return ret;
        }
        /// <summary>
        /// The plug variants send on, off or toggle through the host's separate plug control, and
        /// return its success flag in the same way.
        /// </summary>
        public bool switchBotPlugMiniOn(string address)
        {
            log("switchBotPlugMiniOn(" + address + "):start");
            if (!CheckDomain())
            {
                log("switchBotPlugMiniOn() cancel");
                return false;
            }
            var ret = _host.SwitchBotPlugMiniControl(address, "on");
            log("switchBotPlugMiniOn():ret=" + ret);
            return ret;
        }
        public bool switchBotPlugMiniOff(string address)
        {
            log("switchBotPlugMiniOff(" + address + "):start");
            if (!CheckDomain())
            {
                log("switchBotPlugMiniOff() cancel");
                return false;
            }
            var ret = _host.SwitchBotPlugMiniControl(address, "off");
            log("switchBotPlugMiniOff():ret=" + ret);
            return ret;
        }
        public bool switchBotPlugMiniToggle(string address)
        {
            log("switchBotPlugMiniToggle(" + address + "):start");
            if (!CheckDomain())
            {
                log("switchBotPlugMiniToggle() cancel");
                return false;
            }
            var ret = _host.SwitchBotPlugMiniControl(address, "toggle");
            log("switchBotPlugMiniToggle():ret=" + ret);
            return ret;
        }
        /// <summary>
        /// Hands the name of a JavaScript function to the host, which keeps it for remote events.
        /// Returns true once the name has been passed on.
        /// </summary>
        public bool setSwitchBotRemoteCallback(string callback)
        {
            log("setSwitchBotRemoteCallback(" + callback + "):start");
            if (!CheckDomain())
            {
                log("setSwitchBotRemoteCallback() cancel");
                return false;
            }
            _host.SetSwitchBotRemoteCallback(callback);
            log("setSwitchBotRemoteCallback():end");
            return true;
        }
        /// <summary>
        /// Returns the host's information string for the device at address, or null on a domain
        /// rejection.
        /// </summary>
        public string switchBotGetDeviceInfo(string address)
        {
            log("switchBotGetDeviceInfo(" + address + "):start");
            if (!CheckDomain())
            {
                log("switchBotGetDeviceInfo() cancel");
                return null;
            }
            string ret = _host.SwitchBotGetDeviceInfo(address);
            log("switchBotGetDeviceInfo():ret=" + ret);
            return ret;
        }

        /// <summary>
        /// Process.Start hands uri to the Windows shell, so a URL opens in its default handler and
        /// a file path opens with its associated program. Returns 0 on success and -1 if the start
        /// throws.
        /// </summary>
        public int execPackage(string packageName, string className, string action, string uri, string extra, bool newTask) {
            log("execPackage(" + packageName + "," + className + "," + action + "," + uri + "," + extra + "," + newTask + "):start");
            // check domain
            if (!CheckDomain()) {
                log("execPackage() cancel");
                return -1;
            }
            int intRet = 0;
            try {
                Process.Start(uri);
            } catch (Exception e) {
                Console.WriteLine(e.ToString());
                intRet = -1;
            }

            log("execPackage():ret=" + intRet);
            return intRet;
        }
        /// <summary>
        /// Overload without newTask. It forwards with newTask set to true, so the domain is checked
        /// twice.
        /// </summary>
        public int execPackage(string packageName, string className, string action, string uri, string extra)
        {
            log("execPackage(" + packageName + "," + className + "," + action + "," + uri + "," + extra + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("execPackage() cancel");
                return -1;
            }

            int intRet = execPackage(packageName, className, action, uri, extra, true);
            log("execPackage():ret=" + intRet);
            return intRet;
        }

        /// <summary>
        /// Runs the download on a pool thread and waits on task.Result. The caller therefore blocks
        /// until the file is saved or the download fails, and receives the same bool that the
        /// overwrite-enabled overload returns.
        /// </summary>
        public bool downloadPath(string path, string url)
        {
            log("downloadPath(" + path + "," + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("downloadPath() cancel");
                return false;
            }
            var task = Task.Run(() => asyncDownloadPath(path, url, true));
            var ret = task.Result;
            log("downloadPath():ret=" + ret);
            return ret;
        }
        /// <summary>
        /// Runs the download directly on the calling thread, with overwrite set to true.
        /// </summary>
        public bool asyncDownloadPath(string path, string url)
        {
            log("asyncDownloadPath(" + path + "," + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("asyncDownloadPath() cancel");
                return false;
            }
            var ret = asyncDownloadPath(path, url, true);
            log("asyncDownloadPath():ret=" + ret);
            return ret;
        }
        /// <summary>
        /// Downloads url into a temp file under the app's sinage\tmp folder and then moves it over
        /// path, so a failed download leaves any existing file at path untouched. Returns false
        /// without downloading when overwrite is false and path already exists, or when the same
        /// temp path is still in use.
        /// </summary>
        public bool asyncDownloadPath(string path, string url, bool overwrite)
        {
            log("asyncDownloadPath(" + path + "," + url + "," + overwrite + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("asyncDownloadPath() cancel");
                return false;
            }
            bool rt = false;
            bool errFlag = false;
            string file = Path.GetFileName(path);
            string dt = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // The temp name is built from the file name only. Downloads to C:\a\x.png and
            // C:\b\x.png therefore share one temp path and cannot run at the same time; the second
            // returns false.
            var tmpPath = convAppPath("%APP%/sinage/tmp/tmpfile_" + file);
            if (!overwrite)
            {
                errFlag = errFlag || System.IO.File.Exists(path);
            }
            errFlag = errFlag || _downloading.Contains(tmpPath);
            // 処理中、またはファイルが存在し上書きしない指定の場合は、終了
            if (errFlag)
            {
                log("asyncDownloadPath():ret=" + rt);
                return rt;
            }
            using (var client = new WebClient())
            {
                // Registered before the try so that the finally block removes it even when the
                // download throws.
                _downloading.Add(tmpPath);
                try
                {
                    // Forward slashes sent from JavaScript are turned into backslashes before the
                    // directory part is taken from the path.
                    path = path.Replace('/', '\\');
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                    //フォルダがなかった場合は作る
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tmpPath));
                    // Clears a temp file left over from an earlier failed run. File.Delete does
                    // nothing when the file is absent.
                    System.IO.File.Delete(tmpPath);
                    client.DownloadFile(url, tmpPath);
                    //ダウンロードできたら、指定されたファイルがあれば消して置き換える
                    System.IO.File.Delete(path);
                    System.IO.File.Move(tmpPath, path);
                    rt = true;
                }
                catch (Exception e)
                {
                    // Failures are reported only on the console, and rt stays false.
                    Console.WriteLine(e.Message);
                }
                finally
                {
                    _downloading.Remove(tmpPath);
                }
            }
            log("asyncDownloadPath():ret=" + rt);
            return rt;
        }

        /// <summary>
        /// Stores the value's string form in the shared table and then persists the whole table.
        /// Booleans become "true" and "false"; ints and strings pass through Convert.ToString.
        /// Other types are still stored, but they are logged as unknown.
        /// </summary>
        public void setVar(string key, object value)
        {
            log("setVar(" + key + "," + value + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setVar() cancel");
                return;
            }
            var rt = Convert.ToString(value);
            if (value is bool boolValue)
            {   // bool型だったら
                rt = boolValue ? "true" : "false";
            }
            else if (!(value is string) && !(value is int))
            {   // bool型でなくてstringでなくてintで無い？
                Console.WriteLine("setVar value is unknown!!");
            }
            Console.WriteLine("setVar(" + key + ", " + rt + ")");
            _jsVars[key] = rt;
            // The entire table is serialized and re-encrypted on every call. For example,
            // setVar("a", 1) followed by setVar("b", true) persists {"a":"1","b":"true"}.
            var json = JsonConvert.SerializeObject(_jsVars);
            setPreferenceString("", "json", json);
            log("setVar():end");
        }
        /// <summary>
        /// Looks in the in-memory table first. Only a missing key triggers reading and decrypting
        /// the persisted JSON, and just that key is then copied into memory. A key found nowhere
        /// yields "", because Convert.ToString of null is an empty string.
        /// </summary>
        public string getVar(string key)
        {
            log("getVar(" + key + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getVar() cancel");
                return null;
            }
            if (_jsVars == null)
            {
                _jsVars = new Hashtable();
            }
            if (!_jsVars.ContainsKey(key))
            {
                var json = getPreferenceString("", "json");
                // Empty when nothing has been stored yet, since DecryptSub returns empty input
                // unchanged, so deserialization is skipped.
                if (json.Length > 0)
                {
                    var hashTable = JsonConvert.DeserializeObject<Hashtable>(json);
                    if (hashTable != null && hashTable.ContainsKey(key))
                    {
                        _jsVars[key] = hashTable[key];
                    }
                }
            }
            var rt = Convert.ToString(_jsVars[key]) ?? "";
            Console.WriteLine("getVar(" + key + ")=>" + rt);
            log("getVar():ret=" + rt);
            return rt;
        }
        /// <summary>
        /// Removing an absent key from a Hashtable does nothing, and the table is re-persisted
        /// either way. Failures are only written to the console.
        /// </summary>
        public void removeVar(string key)
        {
            log("removeVar(" + key + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("removeVar() cancel");
                return;
            }
            try
            {
                _jsVars.Remove(key);
                var json = JsonConvert.SerializeObject(_jsVars);
                setPreferenceString("", "json", json);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            log("removeVar():end");
        }
        public bool fileExists(string path)
        {
            log("fileExists(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("fileExists() cancel");
                return false;
            }
            bool rt = System.IO.File.Exists(path);
            log("fileExists():ret=" + rt);
            return rt;
        }
        /// <summary>
        /// Deletes the directory and everything beneath it. A missing directory is ignored.
        /// </summary>
        public void removeFolder(string path)
        {
            log("removeFolder(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("removeFolder() cancel");
                return;
            }
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            log("removeFolder():end");
        }
        /// <summary>
        /// Deletes every file, in the folder and all its subfolders, that was created more than two
        /// days before now; the directories themselves are kept. For example, at noon on the 10th
        /// the cutoff is noon on the 8th, so a file created at 11:00 on the 8th is removed and one
        /// created at 13:00 is kept.
        /// </summary>
        public void removeFolder2Day(string path)
        {
            log("removeFolder2Day(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("removeFolder2Day() cancel");
                return;
            }
            if (!Directory.Exists(path))
            {   // フォルダが無い
                log("removeFolder2Day():end");
                return;
            }
            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            var dtCmp = DateTime.Now.AddDays(-2);
            foreach (var file in files)
            {
                // CompareTo returns a negative number when the creation time is earlier than the
                // cutoff.
                var diff = File.GetCreationTime(file).CompareTo(dtCmp);
                if (diff < 0)
                {
                    File.Delete(file);
                }
            }
            log("removeFolder2Day():end");
        }
        /// <summary>
        /// A missing file is skipped rather than treated as an error.
        /// </summary>
        public void removeFile(string path)
        {
            log("removeFile(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("removeFile() cancel");
                return;
            }
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            log("removeFile():end");
        }
        /// <summary>
        /// Overwrites the image at path with a JPEG of exactly width by height pixels, without
        /// keeping the aspect ratio, so a 4000x3000 photo shrunk to 300x300 is squashed. Errors are
        /// only written to the console.
        /// </summary>
        public void shrinkPhoto(string path, int width, int height, bool reverseUpDown, bool reverseLeftRight)
        {

            log("shrinkPhoto(" + path + "," + width + "," + height + "," + reverseUpDown + "," + reverseLeftRight + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("shrinkPhoto() cancel");
                return;
            }
            try
            {
                path = path.Replace('/', '\\');
                Bitmap bmp;
                // 元ファイルのロックを解放してから上書きする
                using (var img = Image.FromFile(path))
                {
                    // Image.FromFile keeps the file locked until it is disposed. The pixels are
                    // therefore copied into a separate Bitmap and the original is released before
                    // the save writes over the same path.
                    bmp = new Bitmap(img);
                }
                using (bmp)
                using (var shrinkBmp = new Bitmap(bmp, width, height))
                {
                    shrinkBmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            log("shrinkPhoto():end");
        }
        public string getPhotoSize(string path)
        {
            log("getPhotoSize(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getPhotoSize() cancel");
                return null;
            }
            string retStr;
            retStr = "640x480";
            log("getPhotoSize():ret=" + retStr);
            return retStr;
        }
        public string getWebViewSize()
        {
            log("getWebViewSize():start");
            // check domain
            if (!CheckDomain())
            {
                log("getWebViewSize() cancel");
                return null;
            }
            string retStr;
            retStr = "640x480";
            log("getWebViewSize():ret=" + retStr);
            return retStr;
        }
        public void optionsMenu()
        {
            log("optionsMenu():start");
            // check domain
            if (!CheckDomain())
            {
                log("optionsMenu() cancel");
                return;
            }
            log("optionsMenu():end");
        }
        /// <summary>
        /// Navigates this bridge's own WebView2, which for a child bridge is the child window.
        /// </summary>
        public void loadUrl(string url)
        {
            log("loadUrl(" + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("loadUrl() cancel");
                return;
            }
            // If the CoreWebView2 has not been created yet, the null-conditional makes this call
            // do nothing.
            _webview2.CoreWebView2?.Navigate(url);
            log("loadUrl():end");
        }
        public void finish()
        {
            log("finish():start");
            // check domain
            if (!CheckDomain())
            {
                log("finish() cancel");
                return;
            }
            // What finishing means is decided by the host.
            _host.Finish();
            log("finish():end");
        }
        //指定されたURLを開く
        public void openUrl(string url)
        {
            log("openUrl(" + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("openUrl() cancel");
                return;
            }
            // Goes through loadUrl, which logs and checks the domain a second time.
            loadUrl(url);
            log("openUrl():end");
        }
        //Home ボタンが押された
        public void goHome()
        {
            log("goHome():start");
            // check domain
            if (!CheckDomain())
            {
                log("goHome() cancel");
                return;
            }
            // The top URL comes from the host, but the navigation uses this bridge's WebView2, so
            // a child bridge sends the child window to the host's start page.
            var url = _host.GetTopUrl();
            _util.MyLog("JsObject.goHome():Load(" + url + ")");
            _webview2.CoreWebView2?.Navigate(url);
            log("goHome():end");
        }
        //暗号化
        private string EncryptSub(string text)
        {
            // Empty text is returned unchanged, so an empty preference stays empty instead of
            // becoming a padding-only block.
            if (text.Length == 0)
            {
                return text;
            }
            string ret;
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                // 暗号化方式はAES
                aes.BlockSize = 128;
                // 鍵長256bits
                aes.KeySize = 256;
                // 初期化ベクトル
                aes.IV = Convert.FromBase64String(AesIV);
                // 暗号化鍵
                aes.Key = Convert.FromBase64String(AesKey);
                // CBCモード
                aes.Mode = CipherMode.CBC;
                // PKCS7 pads the data to 16-byte blocks. A 3-character string is 6 UTF-16 bytes,
                // which encrypts to one 16-byte block and is shown in Base64 as 24 characters.
                aes.Padding = PaddingMode.PKCS7;

                // Encoding.Unicode is UTF-16 little-endian, and DecryptSub must decode with the
                // same encoding.
                byte[] plain = Encoding.Unicode.GetBytes(text);

                // 暗号化
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    ret = Convert.ToBase64String(encrypted);

                }
            }
            return ret;
        }
        //複合化
        private string DecryptSub(string text)
        {
            // Empty input is returned unchanged. Text that is not Base64, or that fails the
            // padding check after decryption, throws; getPreferenceString catches that and keeps
            // the raw value.
            if (text.Length == 0)
            {
                return text;
            }
            string ret;
            //Rijndael(AES)暗号化サービスのインスタンスを作成
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                // 暗号化方式はAES
                aes.BlockSize = 128;
                // 鍵長256bits
                aes.KeySize = 256;
                // 初期化ベクトル
                aes.IV = Convert.FromBase64String(AesIV);
                // 暗号化鍵
                aes.Key = Convert.FromBase64String(AesKey);
                // CBCモード
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;


                byte[] encrypted = Convert.FromBase64String(text);

                // 複号化
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] decrypted = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                    ret = Encoding.Unicode.GetString(decrypted);
                }
            }
            return ret;
        }

        /// <summary>
        /// ナビゲーションバーを非表示にする
        /// </summary>
        public void hideNavigationBar()
        {
            log("hideNavigationBar():start");
            // check domain
            if (!CheckDomain())
            {
                log("hideNavigationBar() cancel");
                return;
            }
            log("hideNavigationBar():end");
        }

        /// <summary>
        /// url先の結果を取得する
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string getUrl(string url)
        {
            log("getUrl(" + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getUrl() cancel");
                return null;
            }
            // Util.GetUrlFile fetches on the calling thread, so the page's call waits for the
            // whole response.
            var ret = _util.GetUrlFile(url);
            log("getUrl():ret=" + ret);
            return ret;
        }

        /// <summary>
        /// url先の結果を取得する__非同期
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public void asyncGetUrl(string url, string callback)
        {
            log("asyncGetUrl(" + url + "," + callback + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("asyncGetUrl() cancel");
                return;
            }

            // The fetch runs on a pool thread and this method returns at once. The result arrives
            // later as the single-quoted string argument of the named JavaScript function.
            Task.Run(() =>
            {
                // A failed fetch becomes an empty string, so the callback still runs, with ''.
                var ret = _util.GetFileWithErrorNull(url) ?? "";
                // Backslashes are escaped first; otherwise the backslashes added for quotes and
                // newlines would be doubled again. For example, it's becomes it\'s, and the script
                // run is cb('it\'s').
                var escaped = ret.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");

                log("asyncGetUrl.callback start --> " + callback);
                // ExecuteScriptAsync has to run on the UI thread, hence BeginInvoke. The
                // null-conditional skips the call if this bridge's WebView2 has been closed in the
                // meantime.
                _host.BeginInvoke(new Action(() => { _webview2?.ExecuteScriptAsync(callback + "('" + escaped + "')"); }));
                log("asyncGetUrl.callback end --> [" + ret + "]");
            });

            log("asyncGetUrl():end");
        }

        public void historyBack()
        {
            log("historyBack():start");
            // check domain
            if (!CheckDomain())
            {
                log("historyBack() cancel");
                return;
            }
            // Doc:https://learn.microsoft.com/ja-jp/dotnet/api/microsoft.web.webview2.core.corewebview2.goback?view=webview2-dotnet-1.0.1901.177
            _host.GoBack();
            log("historyBack():end");
        }

        public void updateCheck()
        {
            log("updateCheck():start");
            // check domain
            if (!CheckDomain())
            {
                log("updateCheck() cancel");
                return;
            }
            // UpdateCheckSub is async void, so this returns when its first await is reached. The
            // outcome is shown later in message boxes.
            UpdateCheckSub();

            log("updateCheck():end");
        }

        /// <summary>
        /// バージョン名取得
        /// </summary>
        /// <returns></returns>
        public string getAppVersion()
        {
            log("getAppVersion():start");
            // check domain
            if (!CheckDomain())
            {
                log("getAppVersion() cancel");
                return null;
            }
            // The same version string appears as the current version in UpdateCheckSub, so both
            // places must change together.
            var ret = "0.9.3,---";
            log("getAppVersion():ret=" + ret);
            return ret;
        }


        /// <summary>
        /// ファイルをバイト配列で取得
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public byte[] getFileBytes(string filename)
        {
            // Reads the whole file into memory in a single array sized from the stream length. A
            // missing file throws to the caller, because this method has no catch.
            log("getFileBytes(" + filename + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getFileBytes() cancel");
                return null;
            }
            // ファイルストリームを作って
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // バッファを作って
                var bs = new byte[fs.Length];
                // 読み込む
                fs.Read(bs, 0, bs.Length);
                log("getFileBytes():ret=" + bs);
                return bs;
            }
        }

        /// <summary>
        /// jpeg形式の base64文字列を受け取り、画像ファイルとして保存します
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="data"></param>
        public void saveJpeg(string filePath, string data)
        {
            log("saveJpeg(" + filePath + "," + data + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("saveJpeg() cancel");
                return;
            }
            //指定されたファイルがあったら消して書き込む
            filePath = filePath.Replace('/', '\\');
            // The folder is created and any old file deleted before decoding, so an empty data
            // string leaves no file at filePath.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            System.IO.File.Delete(filePath);
            if (data.Length > 0)
            {
                // Whatever image format the Base64 holds is decoded and re-encoded as JPEG.
                // Invalid Base64 throws a FormatException to the caller, after the old file has
                // already been deleted.
                var imageBytes = Convert.FromBase64String(data);
                using (var ms = new System.IO.MemoryStream(imageBytes))
                {
                    using (var bitmap = new Bitmap(ms))
                    {
                        bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }

            }
            log("saveJpeg():end");
        }

        /// <summary>
        /// 画像ファイルのURLを受け取り、
        /// そのデータをBase64に変換します
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string getUrlBase64(string url)
        {
            log("getUrlBase64(" + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getUrlBase64() cancel");
                return null;
            }
            string strret = "";

            try
            {
                // WebRequest picks the handler from the URL scheme, and the whole body is buffered
                // in memory before encoding.
                WebRequest req = WebRequest.Create(url);
                using (WebResponse res = req.GetResponse())
                using (Stream st = res.GetResponseStream())
                using (var ms = new System.IO.MemoryStream())
                {
                    st.CopyTo(ms);

                    string mime = res.ContentType;
                    // The MIME type is cut at the first semicolon, so "image/png; charset=binary"
                    // becomes "image/png". A missing type falls back to application/octet-stream.
                    int sc = mime?.IndexOf(';') ?? -1;
                    if (sc >= 0)
                    {
                        mime = mime.Substring(0, sc).Trim();
                    }
                    if (string.IsNullOrEmpty(mime))
                    {
                        mime = "application/octet-stream";
                    }
                    // Produces a data URI that the page can use directly as an image source. On
                    // any error the result stays "".
                    strret = $"data:{mime};base64,{Convert.ToBase64String(ms.ToArray())}";
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            // Only the first 100 characters are logged, because a data URI can be very long.
            log("getUrlBase64():ret=" + strret.Substring(0, Math.Min(strret.Length, 100)) + "...");
            return strret;
        }

        /// <summary>
        /// ローカルの画像ファイルを受け取り、
        /// そのデータをBase64に変換します
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public string getDataBase64(string path)
        {
            log("getDataBase64(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getDataBase64() cancel");
                return null;
            }
            path = path.Replace('/', '\\');
            string strret = "";

            try
            {
                // Any image GDI+ can read is converted to PNG, so the data URI holds PNG bytes,
                // not the file's original bytes. Errors leave the result "".
                using (Bitmap bmp = new Bitmap(path))
                using (var ms = new System.IO.MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] blob = ms.ToArray();
                    strret = $"data:image/png;base64," + Convert.ToBase64String(blob);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            log("getDataBase64():ret=" + strret.Substring(0, Math.Min(strret.Length, 100)) + "...");
            return strret;
        }

        public string execBin(string cmd)
        {
            log("execBin(" + cmd + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("execBin() cancel");
                return null;
            }
            string retStr;
            retStr = "result";
            log("execBin():ret=" + retStr);
            return retStr;
        }

        /// <summary>
        /// Has the same effect as setKeepScreen; both call SetKeepScreen.
        /// </summary>
        public void setKeepScreenBacklight(bool onOff)
        {
            log("setKeepScreenBacklight(" + onOff + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setKeepScreenBacklight() cancel");
                return;
            }
            SetKeepScreen(onOff);
            log("setKeepScreenBacklight():end");
        }

        public void setBacklight(int value)
        {
            log("setBacklight(" + value + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setBacklight() cancel");
                return;
            }
            log("setBacklight():end");
        }

        public string getFilesDir()
        {
            log("getFilesDir():start");
            // check domain
            if (!CheckDomain())
            {
                log("getFilesDir() cancel");
                return null;
            }
            string retStr;
            retStr = "dir";
            log("getFilesDir():ret=" + retStr);
            return retStr;
        }

        /// <summary>
        /// Replaces the file with text encoded as UTF-8, creating missing folders first. Returns
        /// true whenever no exception escapes; I/O errors propagate to the caller.
        /// </summary>
        public bool writeFile(string path, string text)
        {
            log("writeFile(" + path + "," + text + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("writeFile() cancel");
                return false;
            }
            //指定されたファイルがあったら消して書き込む
            path = path.Replace('/', '\\');
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.Delete(path);
            // This encoding object writes a byte-order mark, so the file starts with the UTF-8 BOM
            // before the text.
            var enc = System.Text.Encoding.GetEncoding("UTF-8");
            using (var sw = new StreamWriter(path, false, enc)) // 上書き保存
            {
                sw.Write(text);
            }
            bool b = true;
            log("writeFile():ret=" + b);
            return b;
        }

        /// <summary>
        /// 指定ファイルをCSVで保存し文字コードをUTF-8にします。
        /// </summary>
        /// <param name="path"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool writeFileCsv(string path, string text)
        {
            log("writeFileCsv(" + path + "," + text + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("writeFileCsv() cancel");
                return false;
            }
            //指定されたファイルがあったら消して書き込む
            path = path.Replace('/', '\\');
            // Same steps and the same BOM-writing encoding as writeFile; only the log text
            // differs.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.Delete(path);
            // UTF-8 エンコーディングが BOM を書き込む
            var enc = System.Text.Encoding.GetEncoding("UTF-8");
            using (var sw = new StreamWriter(path, false, enc))// 上書き保存
            {
                sw.Write(text);
            }
            bool b = true;
            log("writeFileCsv():ret=" + b);
            return b;
        }
        public string getIMEI()
        {
            log("getIMEI():start");
            // check domain
            if (!CheckDomain())
            {
                log("getIMEI() cancel");
                return null;
            }
            // Returns the MAC address through getMacAddress, which logs and checks the domain
            // again.
            var ret = getMacAddress();
            log("getIMEI():ret=" + ret);
            return ret;
        }

        public string getDirList(string path)
        {
            log("getDirList(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("getDirList() cancel");
                return null;
            }
            string retStr;
            retStr = "dir-list";
            log("getDirList():ret=" + retStr);
            return retStr;
        }

        /// <summary>
        /// Runs on the UI thread, reached through BeginInvoke from showLoading and hideLoading.
        /// </summary>
        private void UpdateSpinner(bool visible)
        {
            _host.ShowSpinner(visible);
        }

        public void showLoading()
        {
            log("showLoading():start");
            // check domain
            if (!CheckDomain())
            {
                log("showLoading() cancel");
                return;
            }
            // Posts the spinner change and returns without waiting, so it can be called from
            // background code and from UpdateCheckSub.
            _host.BeginInvoke(new Action<bool>(UpdateSpinner), true);
            log("showLoading():end");
        }

        public void hideLoading()
        {
            log("hideLoading():start");
            // check domain
            if (!CheckDomain())
            {
                log("hideLoading() cancel");
                return;
            }
            _host.BeginInvoke(new Action<bool>(UpdateSpinner), false);
            log("hideLoading():end");
        }

        //キーボード表示・非表示
        public void showIme(bool mode)
        {
            log("showIme(" + mode + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("showIme() cancel");
                return;
            }
            if (mode)
            {//表示
                // Starts the touch keyboard program from its fixed install path and keeps the
                // process object.
                _imeProcess = Process.Start(@"C:\Program Files\Common Files\Microsoft Shared\Ink\TabTip.exe");
            }
            else
            {//非表示
                // Looks up the keyboard window by its class name and sends it a fixed system
                // message. If no window is found, nothing is sent.
                var win = _host.FindWindowByName("IPTip_Main_Window", "");
                if (win != IntPtr.Zero)
                {
                    _host.SendWindowMessage(win, 274, 61536, 0);
                }
            }
            log("showIme():end");
        }

        /// <summary>
        /// プロセスを終了する。
        /// </summary>
        /// <param name="processName"></param>
        public void killProcess(string processName)
        {
            log("killProcess(" + processName + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("killProcess() cancel");
                return;
            }
            // Kills every running process whose name matches, ignoring case. ProcessName carries
            // no .exe extension, so callers pass a name such as notepad. Every process name is
            // also printed to the console.
            foreach (Process proc in Process.GetProcesses())
            {
                Console.WriteLine(proc.ProcessName);
                if (proc.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                {
                    proc.Kill();
                }
            }
            log("killProcess():end");
        }

        /// <summary>
        /// Asks the update server for the latest version string and compares it with the fixed
        /// current version through IsNew. After the user answers Yes, it downloads the zip into
        /// TmpFolder, replaces UnzipFolder with the extracted content, deletes the zip and exits
        /// the app. Any exception in these steps hides the spinner and shows a failure box, and the
        /// app keeps running.
        /// </summary>
        private async void UpdateCheckSub()
        {
            string latestVersion;
            string latestFolder;
            string latestZip;

            try
            {
                // The 5-second timeout applies only to requests made through this HttpClient. The
                // zip itself is downloaded later with WebClient.
                using (var client = new HttpClient())
                {
                    // タイムアウトを5秒に設定
                    client.Timeout = TimeSpan.FromSeconds(5);

                    string baseUrl = "https://meltara.jp/webview/windows_update/";
                    // Latestのバージョンを取得
                    var res = await client.GetAsync(baseUrl + "latest");
                    // string形式で取得（文頭に変な記号がついているので除去する処理付き）
                    latestVersion = (await res.Content.ReadAsStringAsync()).Trim();
                    // DLファイル保存フォルダ
                    latestFolder = Path.Combine(VersionsFolder, latestVersion);
                    // DLファイル名
                    latestZip = Path.Combine(TmpFolder, latestVersion + ".zip");

                    // Trim above strips surrounding whitespace such as a trailing newline, so
                    // "1.0.0\n" compares as "1.0.0". A version that is not newer, or that IsNew
                    // cannot parse, counts as up to date.
                    if (!IsNew("0.9.3", latestVersion))
                    {
                        MessageBox.Show("アプリは最新版です。", "アップデート");
                        return;
                    }

                    // アプリは最新版ではない
                    var answer = MessageBox.Show("最新版があります、更新しますか？", "確認",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information,
                        MessageBoxDefaultButton.Button1);

                    if (answer != DialogResult.Yes)
                    {
                        return;
                    }

                    // ぐるぐる表示
                    showLoading();

                    // ファイル名[latest]_hoge.zipを削除
                    File.Delete(latestZip);

                    // ダウンロード
                    using (var wclient = new WebClient())
                    {
                        // Downloads to a name made of the version plus .zip. The File.Delete just
                        // above removes a leftover zip with the same name.
                        wclient.DownloadFile(baseUrl + latestVersion + ".zip", latestZip);
                    }


                    // ディレクトリごと削除
                    try
                    {
                        var di = new DirectoryInfo(UnzipFolder);
                        // Deletion errors are ignored here, and the folder is recreated if it is
                        // absent. ExtractToDirectory throws when a file it must write already
                        // exists; the outer catch turns that into the failure message.
                        di.Delete(true);
                    }
                    catch
                    {
                        ;
                    }
                    // ディレクトリが存在しなければ作成する
                    if (!Directory.Exists(UnzipFolder))
                    {
                        Directory.CreateDirectory(UnzipFolder);
                    }

                    // 解凍
                    ZipFile.ExtractToDirectory(latestZip, UnzipFolder);

                    // ファイル名hoge.zipを削除
                    File.Delete(latestZip);

                    // ぐるぐる表示終了
                    hideLoading();

                    MessageBox.Show("アプリを終了してインストールを行います。", "アップデート");
                    // Runs only after the user has closed the message box.
                    Application.Exit();
                }
            }
            catch
            {
                //失敗した場合はぐるぐる表示を終了して、エラーメッセージを表示（アプリ継続）
                hideLoading();
                MessageBox.Show("アップデートに失敗しました、アプリに戻ります。", "アップデート");
            }
            return;
        }
        /// <summary>
        /// バージョンが新しいかチェック（半角ドットでグループ毎に数字を区切っているもの）
        /// </summary>
        /// <param name="current"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        private bool IsNew(string current, string target)
        {
            string[] currentParts = current.Split('.');
            string[] targetParts = target.Split('.');
            int len = Math.Min(currentParts.Length, targetParts.Length);
            for (int i = 0; i < len; i++)
            {
                if (!int.TryParse(currentParts[i], out int currentNumber) || !int.TryParse(targetParts[i], out int targetNumber))
                {
                    return false;
                }
                if (currentNumber < targetNumber)
                {
                    return true;
                }
                if (currentNumber > targetNumber)
                {
                    return false;
                }
            }
            if (currentParts.Length < targetParts.Length)
            {
                return true;
            }
            return false;
        }
        private void MakeJunction(string linkName, string targetName)
        {
            // コマンドラインを壊す文字を含むパスは扱わない
            char[] unsafeChars = { '"', '%' };
            if ((linkName ?? "").IndexOfAny(unsafeChars) >= 0 || (targetName ?? "").IndexOfAny(unsafeChars) >= 0)
            {
                return;
            }
            Process junction = new Process();
            //プロセスの設定(cmd.exeの実行ファイルを指定)
            junction.StartInfo = new ProcessStartInfo()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                Arguments = "/C mklink /J \"" + linkName + "\" \"" + targetName + "\"",
            };

            junction.Start();
        }

        /// <summary>
        /// アップデートに関する初期化を行う
        /// </summary>
        public void initUpdate()
        {
            log("initUpdate():start");
            // check domain
            if (!CheckDomain())
            {
                log("initUpdate() cancel");
                return;
            }

            //インストール先
            VersionsFolder = Directory.GetParent(AppFolder).FullName;

            RootFolder = Directory.GetParent(AppFolder).FullName;

            //アップデート用ファイル保存場所
            UnzipFolder = Path.Combine(Directory.GetParent(AppFolder).FullName, "latest");
            TmpFolder = Path.Combine(RootFolder, "src");

            // フォルダ作成
            if (!Directory.Exists(VersionsFolder))
            {
                Directory.CreateDirectory(VersionsFolder);
            }
            if (!Directory.Exists(TmpFolder))
            {
                Directory.CreateDirectory(TmpFolder);
            }

            log("initUpdate():end");
        }

        //ログ取得
        public void decodeLogs()
        {
            log("decodeLogs():start");
            if (!CheckDomain())
            {
                log("decodeLogs() cancel");
                return;
            }
            // Writes a plain-text copy of every .dat log found recursively under the log folder.
            // The output goes to a file in that folder named decode_ plus today's date in yyyyMMdd
            // form. Nothing is written when the log folder does not exist.
            var pathLog = _util.GetLogsPath();
            if (!Directory.Exists(pathLog))
            {
                log("decodeLogs():end");
                return;
            }
            var pathLogFile = Path.Combine(pathLog, "decode_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");

            // These logs use AES-128, with the key and IV taken as the UTF-8 bytes of Util's
            // strings, unlike the Base64 AES-256 pair used for preferences. The IV string must
            // therefore encode to exactly 16 bytes.
            using (var aes = new AesCryptoServiceProvider())
            {
                // 暗号化方式はAES
                aes.BlockSize = 128;
                // 鍵長128bits
                aes.KeySize = 128;
                // 初期化ベクトル
                aes.IV = Encoding.UTF8.GetBytes(Util.AesIV);
                // 暗号化鍵
                aes.Key = Encoding.UTF8.GetBytes(Util.AesKey);
                // CBCモード
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                Encoding enc = Encoding.GetEncoding("UTF-8");
                // Opening with append set to false and writing nothing truncates output from an
                // earlier run on the same day. Each log file is then appended in turn.
                using (var clearWriter = new StreamWriter(pathLogFile, false, enc))// 上書き保存
                {
                }
                string[] files = Directory.GetFiles(pathLog, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    var ext = Path.GetExtension(file);
                    // Only .dat files are read, so the .txt output in the same folder is not fed
                    // back in.
                    if (ext != ".dat")
                    {
                        continue;
                    }
                    using (var sw = new StreamWriter(pathLogFile, true, enc))// 追記保存
                    {
                        sw.WriteLine("-----[" + file + "]-----");
                        using (var sr = new StreamReader(file, enc))
                        {
                            string str;
                            while ((str = sr.ReadLine()) != null)
                            {//行が無くなるまで繰り返し
                                str = str.Trim();
                                if (str.Length == 0)
                                {// 空行の場合は次へ
                                    continue;
                                }
                                try
                                {
                                    // Each non-empty line is decrypted on its own. A line that
                                    // fails to decrypt is written as an empty line, and one that
                                    // decrypts to whitespace is dropped.
                                    var decry = _util.DecryptSub(aes, str).Trim();
                                    if (decry.Length > 0)
                                    {
                                        sw.WriteLine(decry);
                                    }
                                }
                                catch
                                {
                                    sw.WriteLine();
                                }
                            }
                        }
                    }
                }
            }
            log("decodeLogs():end");
        }
        /// <summary>
        /// Takes this bridge's current page URL, or the host's URL when this WebView2 has no Source
        /// yet. It accepts the URL only if it is absolute and uses HTTPS on one of two fixed host
        /// names, or if DemoLicenseManager allows its host and scheme. For example, a fixed host
        /// reached over plain http fails the fixed checks, and a blank or relative URL returns
        /// false.
        /// </summary>
        private bool CheckDomain()
        {
            // このブリッジを持つ WebView2 のページで判定する（サブウィンドウはメインの URL ではなく自分の URL）。
            // まだページを開いていない間（生成時など）はホストのページで判定する
            var baseUrl = _webview2?.Source?.AbsoluteUri ?? _host.GetUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return false;
            }

            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            {
                return false;
            }
            // Uri stores host names in lower case, so a fixed host written in capitals in the
            // address still matches.
            var host = uri.Host;
            var scheme = uri.Scheme;

            // 固定ドメイン（HTTPS のみ）
            if (scheme == Uri.UriSchemeHttps && host == "meltara.jp") return true;
            if (scheme == Uri.UriSchemeHttps && host == "www.meltara.jp") return true;

            // デモ版: 未登録ドメインへのパススルー
            if (DemoLicenseManager.IsAllowedDomain(host, scheme))
            {
                return true;
            }
            return false;
        }

        //サブフレーム表示
        public void openSubFrameVideo(int x, int y, int w, int h, float scale, string url)
        {
            // The host draws the sub-frame video; this only forwards position, size, scale and
            // URL.
            log("openSubFrameVideo(" + x + "," + y+ "," + w + "," + h + "," + scale + "," + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("openSubFrameVideo() cancel");
                return;
            }
            _host.OpenSubFrameVideo(x, y, w, h, scale, url);
            log("openSubFrameVideo():end");
        }
        public void closeSubFrameVideo()
        {
            log("closeSubFrameVideo():start");
            // check domain
            if (!CheckDomain())
            {
                log("closeSubFrameVideo() cancel");
                return;
            }
            _host.CloseSubFrameVideo();
            log("closeSubFrameVideo():end");
        }

        public void setSubFrameVideo(string url)
        {
            log("setSubFrameVideo(" + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setSubFrameVideo() cancel");
                return;
            }
            _host.SetSubFrameVideo(url);
            log("setSubFrameVideo():end");
        }

        public void openSubFrameWindow(int x, int y, int w, int h, float scale, string url)
        {
            log("openSubFrameWindow(" + x + "," + y + "," + w + "," + h + "," + scale + "," + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("openSubFrameWindow() cancel");
                return;
            }
            // Invalid geometry is dropped without an error: x and y must be 0 or more, and w, h
            // and scale must be above 0. For example, w = 0 opens nothing, and the end log is
            // still written.
            if (x >= 0 && y >= 0 && w > 0 && h > 0 && scale > 0)
            {
                // OK
                openSubFrameWindowWebview2(x, y, w, h, scale, url);
            }

            log("openSubFrameWindow():end");
        }

        public void closeSubFrameWindow()
        {
            log("closeSubFrameWindow():start");
            // check domain
            if (!CheckDomain())
            {
                log("closeSubFrameWindow() cancel");
                return;
            }
            // Closes the host's video first and then the child WebView2. Each nested call logs and
            // checks the domain again.
            closeSubFrameVideo();
            closeSubFrameWindowWebview2();
            log("closeSubFrameWindow():end");
        }

        public void setSubFrameWindowVisibility(bool visible)
        {
            log("setSubFrameWindowVisibility(" + visible + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setSubFrameWindowVisibility() cancel");
                return;
            }
            // The nested call checks the domain again and posts the change to the UI thread.
            setSubFrameWindowVisibilityWebview2(visible);
            log("setSubFrameWindowVisibility():end");
        }

        /// <summary>
        /// With no child WebView2 open, only the host's video visibility changes.
        /// </summary>
        private void SetWebview2Visible(bool visible)
        {
            _host.SetSubFrameVideoVisibility(visible);
            if (_subWebview2 != null)
            {
                if (visible)
                {
                    _subWebview2.Show();
                }
                else
                {
                    _subWebview2.Hide();
                }
            }
        }
        public void setSubFrameWindowVisibilityWebview2(bool visible)
        {
            log("setSubFrameWindowVisibilityWebview2(" + visible + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setSubFrameWindowVisibilityWebview2() cancel");
                return;
            }
            // Posted to the UI thread because showing or hiding controls must happen there.
            _host.BeginInvoke(new Action<bool>(SetWebview2Visible), visible);
            log("setSubFrameWindowVisibilityWebview2():end");
        }

        public void openSubFrameWindowWebview2(int x, int y, int w, int h, float scale, string url)
        {
            log("openSubFrameWindowWebview2(" + x + "," + y + "," + w + "," + h + "," + scale + "," + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("openSubFrameWindowWebview2() cancel");
                return;
            }

            // Only schedules creation on the UI thread; the window appears asynchronously. An
            // evalSubwindow issued right after this relies on EvalSubwindowSub's wait for
            // _isInitedWebview2.
            _host.BeginInvoke(new Action<int, int, int, int, float, string>(OpenWebview2), x, y, w, h, scale, url);


            log("openSubFrameWindowWebview2():end");
        }

        private void OpenWebview2(int x, int y, int w, int h, float scale, string url)
        {
            // InitializeAsync is not awaited. The continuation runs on the UI synchronization
            // context and logs the base exception if initialization faulted, so such failures
            // reach the log.
            InitializeAsync(x, y, w, h, scale, url).ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    _util.MyLog($"[OpenWebview2] failed: {t.Exception?.GetBaseException()}");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Replaces any open child window with a new WebView2 placed inside this bridge's WebView2.
        /// The order matters: the old child is closed first, then the environment and core are
        /// created, then the bridge is published. The ready flag is set only after that, and the
        /// URL is navigated last, so the first page can already reach the bridge.
        /// </summary>
        private async Task InitializeAsync(int x, int y, int w, int h, float scale, string url)
        {
            // Reuses the close path, so the old child's handler and host object are removed before
            // the fields are overwritten.
            CloseWebview2(true); // 開いたままのサブウィンドウは閉じてから作り直す
            _subWebview2 = new WebView2();

            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required "
                + "enable-media-stream=1 enable-smooth-scrolling=1 enable-overlay-scrollbar=1 "
                + "high-dpi-support=1 enable-remote-fonts=1 enable-touchview=1 touch-devices=enable "
                + "touch-events=enable enable-pinch=enable touchview=enable touch-view=enable "
                + "material-hybrid=enable allow-file-access-from-files=enable "
                + "disable-usb-keyboard-detect=1"
            );
            // Browser data for the child is kept in a fixed subfolder of the user's local
            // application data folder. Passing null as the browser folder to CreateAsync selects
            // the installed WebView2 runtime.
            string webView2UserData = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "meltara", "cache", "webview2");
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, webView2UserData, options);

            await _subWebview2.EnsureCoreWebView2Async(environment);
            // The handler is stored in a field so that CloseWebview2 can detach it later.
            _subWebview2PermissionRequestedHandler = (sender, e) =>
            {
                e.Handled = true;
                e.State = CoreWebView2PermissionState.Allow;
            };
            _subWebview2.CoreWebView2.PermissionRequested += _subWebview2PermissionRequestedHandler;

            // 機能の制限【強力で便利なJavaScript連携（addHostObjectToScript）】
            _exposedObj = new JsObject(_subWebview2, _host);
            // The new bridge's _webview2 is the child, so CheckDomain there judges the child's own
            // page. Static state such as _jsVars is shared with this bridge.
            _subWebview2.CoreWebView2.AddHostObjectToScript("sticktv", _exposedObj);
            // Runs before each new document's scripts, so pages can call window.sticktv without
            // going through chrome.webview.hostObjects.
            await _subWebview2.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.sticktv = chrome.webview.hostObjects.sticktv");
            _isInitedWebview2 = true;

            // The URL is converted through the host only after the bridge is in place, just before
            // navigation.
            url = _host.ConvAppUrl(url);

            // With Dock set to None and an explicit Location and Size, the child occupies the
            // requested pixel rectangle inside the parent WebView2.
            _webview2.Controls.Add(_subWebview2);
            _subWebview2.Dock = DockStyle.None;
            _subWebview2.Location = new Point(x, y);
            _subWebview2.Size = new Size(w, h);
            _subWebview2.CoreWebView2.Navigate(url);
        }

        public void closeSubFrameWindowWebview2()
        {
            log("closeSubFrameWindowWebview2():start");
            // check domain
            if (!CheckDomain())
            {
                log("closeSubFrameWindowWebview2() cancel");
                return;
            }
            _host.BeginInvoke(new Action<bool>(CloseWebview2), true);
            log("closeSubFrameWindowWebview2():end");
        }
        /// <summary>
        /// Tears down the child in a fixed order: detach it from the parent, remove the permission
        /// handler and host object, then stop loading. Disposal, nulling and the flag reset happen
        /// in finally, so a failing step still frees the control. With no child open, the call only
        /// clears _exposedObj.
        /// </summary>
        private void CloseWebview2(bool yes)
        {
            if (_subWebview2 != null)
            {
                try
                {
                    // The removal happens first, so the parent no longer holds a disposed control.
                    _webview2?.Controls.Remove(_subWebview2);
                    if (_subWebview2.CoreWebView2 != null)
                    {
                        if (_subWebview2PermissionRequestedHandler != null)
                        {
                            _subWebview2.CoreWebView2.PermissionRequested -= _subWebview2PermissionRequestedHandler;
                            _subWebview2PermissionRequestedHandler = null;
                        }
                        _subWebview2.CoreWebView2.RemoveHostObjectFromScript("sticktv");
                        _subWebview2.CoreWebView2.Stop();
                    }
                    _subWebview2.Stop();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
                finally
                {
                    _subWebview2.Dispose();
                    _subWebview2 = null;
                    _isInitedWebview2 = false;
                }
            }

            _exposedObj = null;
        }
        public void closeSubFrameWindowWebview2X()
        {
            log("closeSubFrameWindowWebview2X():start");
            // check domain
            if (!CheckDomain())
            {
                log("closeSubFrameWindowWebview2X() cancel");
                return;
            }
            _host.BeginInvoke(new Action<bool>(CloseWebview2X), true);
            log("closeSubFrameWindowWebview2X():end");
        }

        /// <summary>
        /// Applies the same teardown to this bridge's own WebView2 instead of the child. Afterwards
        /// _webview2 is null, so CheckDomain falls back to the host URL and the null-conditional
        /// calls on _webview2 do nothing.
        /// </summary>
        private void CloseWebview2X(bool yes)
        {
            if (_webview2 != null)
            {
                try
                {
                    _webview2.Parent?.Controls.Remove(_webview2);
                    if (_webview2.CoreWebView2 != null)
                    {
                        _webview2.CoreWebView2.Stop();
                    }
                    _webview2.Stop();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
                finally
                {
                    _webview2.Dispose();
                    _webview2 = null;
                    _isInitedWebview2 = false;
                }
            }

            _exposedObj = null;
        }
        public string convAppUrl(string url)
        {
            log("convAppUrl(" + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("convAppUrl() cancel");
                return null;
            }
            // Translates an app-relative URL through the host, or returns null on a domain
            // rejection.
            var ret = _host.ConvAppUrl(url);
            log("convAppUrl():ret=" + ret);
            return ret;
        }

        public string convAppPath(string path)
        {
            log("convAppPath(" + path + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("convAppPath() cancel");
                return null;
            }
            // asyncDownloadPath and getFolderList call this public method, so they also log and
            // repeat the domain check here.
            var ret = _host.ConvAppPath(path);
            log("convAppPath():ret=" + ret);
            return ret;
        }

		/// <summary>
		/// 再帰的にディレクトリ・ファイルを取得（フルパス）
		/// </summary>
        public string getFolderList(string path)
		{
			// Converts path with convAppPath, lists every file beneath it recursively and strips
			// the folder prefix. The result has one relative path per line with backslashes, such
			// as sub\a.png followed by a newline. A missing folder gives "".
			log("getFolderList(" + path + "):start");
			// check domain
			if (!CheckDomain())
			{
				log("getFolderList() cancel");
				return null;
			}

			var files = "";
			// The path is rebuilt by the host before use, so callers pass app-relative forms
			// rather than full paths.
			path = convAppPath(path);
			if (Directory.Exists(path))
			{
				string[] filePaths = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
				foreach (var file in filePaths) {
					files += file.Replace(path + "\\", "") + "\n";
				}
			}
			log("getFolderList():ret=" + files);
			return files;
		}

		/// <summary>
		/// 再帰的にディレクトリ・ファイルを取得（appFolder相対パス）
		/// </summary>
        public string getFolderTree(string path)
		{
			// Unlike getFolderList, the path is used as given, without convAppPath, and results
			// use forward slashes.
			log("getFolderTree(" + path + "):start");
			// check domain
			if (!CheckDomain())
			{
				log("getFolderTree() cancel");
				return null;
			}

			var files = "";
			if (Directory.Exists(path))
			{
				// 末尾スラッシュを除去して相対パスを計算
				path = path.TrimEnd('\\', '/');
				string[] filePaths = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
				foreach (var file in filePaths) {
					// Example: path C:\a\ is trimmed to C:\a, so file C:\a\b\c.txt gives the
					// substring \b\c.txt. TrimStart turns that into b\c.txt, and the result line
					// is b/c.txt. Trimming first makes the length match whether or not the caller
					// added a trailing separator.
					string relative = file.Substring(path.Length).TrimStart('\\', '/').Replace('\\', '/');
					files += relative + "\n";
				}
			}
			log("getFolderTree():ret=" + files);
			return files;
		}

        /// <summary>
        /// サブウィンドウに JavaScript 式を送る
        /// </summary>
        /// <param name="exp"></param>
        public void evalSubwindow(string exp)
        {
            // Fire-and-forget: the expression runs later in the child window and its result is
            // discarded.
            log("evalSubwindow(" + exp + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("evalSubwindow() cancel");
                return;
            }
            _host.BeginInvoke(new Action<string>(EvalSubwindowSub), exp);
            log("evalSubwindow():end");
        }
        /// <summary>
        /// Runs on the UI thread through BeginInvoke. Because the method is async, the awaited
        /// delays below do not freeze the UI while it waits.
        /// </summary>
        private async void EvalSubwindowSub(string exp)
        {
            // Returns at once when no child WebView2 exists yet. This includes the moment before
            // OpenWebview2 has created it.
            if (_subWebview2 == null) return;
            int i;
            // Waits up to 30 one-second steps, about 30 s, for the ready flag. After that it still
            // runs the script if the core happens to exist.
            for (i = 0; i < 30; i++)
            {
                if (_isInitedWebview2 == true)
                {
                    break;
                }
                await Task.Delay(1000);
            }
            if (_subWebview2?.CoreWebView2 == null)
            {
                return;
            }
            await _subWebview2.ExecuteScriptAsync(exp);
        }

        //タスクバー表示
        public void showTaskbar(bool show)
        {
            log("showTaskbar(" + show + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("showTaskbar() cancel");
                return;
            }
            _host.ShowTaskbar(show);
            log("showTaskbar():end");
        }
        /// <summary>
        /// ボリューム設定
        /// </summary>
        /// <param name="volume">0-100</param>
        public void setVolume(int volume)
        {
            // The summary gives 0-100 as the range; the value is passed to the host without
            // clamping here.
            log("setVolume(" + volume + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setVolume() cancel");
                return;
            }
            _host.SetVolume(volume);
            log("setVolume():end");
        }

        /// <summary>
        /// ボリューム取得
        /// </summary>
        /// <returns>0-100</returns>
        public int getVolume()
        {
            log("getVolume():start");
            // check domain
            if (!CheckDomain())
            {
                log("getVolume() cancel");
                return -1;
            }
            // Returns -1 on a domain rejection, so the page can tell it apart from a real volume
            // of 0.
            var ret = _host.GetVolume();
            log("getVolume():ret=" + ret);
            return ret;
        }

        /// <summary>
        /// 標準ボリューム取得（音楽）
        /// </summary>
        /// <returns>0-100</returns>
        public int getDefaultVolume()
        {
            log("getDefaultVolume():start");
            // check domain
            if (!CheckDomain())
            {
                log("getDefaultVolume() cancel");
                return -1;
            }
            var ret = _host.GetDefaultVolume();
            log("getDefaultVolume():ret=" + ret);
            return ret;
        }


        /// <summary>
        /// 顔検知カメラ開始
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="isFlipY"></param>
        public void startFaceDetect(string callback, bool isFlipY)
        {
            log("startFaceDetect(" + callback + "," + isFlipY + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("startFaceDetect() cancel");
                return;
            }

            // When called off the UI thread, the method re-posts itself to the UI thread and
            // returns. The re-posted call logs and checks the domain again before the host starts
            // the camera. Exceptions are logged, not thrown.
            try
            {
                // スレッドで切り替え
                if (_host.InvokeRequired)
                {
                    _host.BeginInvoke(new Action<string, bool>(startFaceDetect), callback, isFlipY);
                    return;
                }
                _host.StartFaceDetectCamera(callback, isFlipY);
                log("startFaceDetect():end");
            }
            catch (Exception e)
            {
                log("startFaceDetect() exception;" + e.Message);
            }
        }

        /// <summary>
        /// 顔検知カメラ停止
        /// </summary>
        public void stopFaceDetect()
        {
            log("stopFaceDetect():start");
            // check domain
            if (!CheckDomain())
            {
                log("stopFaceDetect() cancel");
                return;
            }

            try
            {
                // Exceptions from the host are logged and swallowed, so the page gets no error
                // signal here.
                _host.StopFaceDetectCamera();
                log("stopFaceDetect():end");
            }
            catch (Exception e)
            {
                log("stopFaceDetect() exception;" + e.Message);
            }
        }

        /// <summary>
        /// 機能の取得【顔検知の使用】
        /// </summary>
        /// <returns></returns>
        public bool enableFaceDetect()
        {
            log("enableFaceDetect():start");
            // check domain
            if (!CheckDomain())
            {
                log("enableFaceDetect() cancel");
                return false;
            }

            var ret = _host.UseFaceDetect;
            log("enableFaceDetect():ret=" + ret);
            return ret;
        }

        /// <summary>
        /// YOLO検知カメラ開始
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="modelPath"></param>
        /// <param name="labelsJson"></param>
        /// <param name="confidence"></param>
        /// <returns></returns>
        public bool startYoloDetect(string callback, string modelPath, string labelsJson, double confidence)
        {
            log("startYoloDetect(" + callback + "," + modelPath + "," + confidence + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("startYoloDetect() cancel");
                return false;
            }

            try
            {
                // The model path goes through the host's app-path conversion, while labelsJson and
                // confidence are passed as given. Any exception becomes false.
                var ret = _host.StartYoloDetectCamera(callback, _host.ConvAppPath(modelPath), labelsJson, confidence);
                log("startYoloDetect():ret=" + ret);
                return ret;
            }
            catch (Exception e)
            {
                log("startYoloDetect() exception;" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// YOLO検知カメラ停止
        /// </summary>
        /// <returns></returns>
        public bool stopYoloDetect()
        {
            log("stopYoloDetect():start");
            // check domain
            if (!CheckDomain())
            {
                log("stopYoloDetect() cancel");
                return false;
            }

            try
            {
                // Returns the host's result, or false on a domain rejection or an exception.
                var ret = _host.StopYoloDetectCamera();
                log("stopYoloDetect():ret=" + ret);
                return ret;
            }
            catch (Exception e)
            {
                log("stopYoloDetect() exception;" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// ローカル画像ファイルに対してYOLO推論を実行し、
        /// 検出結果のJSON文字列を返します。
        /// </summary>
        /// <param name="imagePath"></param>
        /// <param name="modelPath"></param>
        /// <param name="labelsJson"></param>
        /// <param name="confidence"></param>
        /// <returns></returns>
        public string yoloDetectImage(string imagePath, string modelPath, string labelsJson, double confidence)
        {
            log("yoloDetectImage(" + imagePath + "," + modelPath + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("yoloDetectImage() cancel");
                return "{\"error\":\"domain not allowed\"}";
            }
            try
            {
                // The image and model paths are both converted through the host. Exceptions become
                // the detector's error JSON, and a domain rejection also returns JSON, so the page
                // can parse every answer the same way.
                var ret = _yoloDetector.DetectToJson(_host.ConvAppPath(imagePath), _host.ConvAppPath(modelPath), labelsJson, confidence);
                // Logs at most 200 characters of the JSON, followed by an ellipsis.
                log("yoloDetectImage():ret=" + (ret.Length > 200 ? ret.Substring(0, 200) + "..." : ret));
                return ret;
            }
            catch (Exception e)
            {
                log("yoloDetectImage() exception;" + e.Message);
                return YoloDetector.MakeErrorJson(e.Message);
            }
        }

        /// <summary>
        /// base64の画像データに対してYOLO推論を実行し、
        /// 検出結果のJSON文字列を返します。
        /// </summary>
        /// <param name="base64"></param>
        /// <param name="modelPath"></param>
        /// <param name="labelsJson"></param>
        /// <param name="confidence"></param>
        /// <returns></returns>
        public string yoloDetectBase64(string base64, string modelPath, string labelsJson, double confidence)
        {
            // Logs only the Base64 length, not its content; a null string logs 0.
            log("yoloDetectBase64(len=" + (base64?.Length ?? 0) + "," + modelPath + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("yoloDetectBase64() cancel");
                return "{\"error\":\"domain not allowed\"}";
            }
            try
            {
                var ret = _yoloDetector.DetectBase64ToJson(base64, _host.ConvAppPath(modelPath), labelsJson, confidence);
                log("yoloDetectBase64():ret=" + (ret.Length > 200 ? ret.Substring(0, 200) + "..." : ret));
                return ret;
            }
            catch (Exception e)
            {
                log("yoloDetectBase64() exception;" + e.Message);
                return YoloDetector.MakeErrorJson(e.Message);
            }
        }

        /// <summary>YOLOの実行デバイス情報を返します</summary>
        public string getYoloDeviceInfo()
        {
            log("getYoloDeviceInfo():start");
            if (!CheckDomain())
            {
                log("getYoloDeviceInfo() cancel");
                return "{\"error\":\"domain not allowed\"}";
            }
            try
            {
                // Returns the detector's device description, or error JSON on a domain rejection
                // or an exception.
                var ret = _yoloDetector.GetDeviceInfo();
                log("getYoloDeviceInfo():ret=" + ret);
                return ret;
            }
            catch (Exception e)
            {
                log("getYoloDeviceInfo() exception;" + e.Message);
                return YoloDetector.MakeErrorJson(e.Message);
            }
        }

        /// <summary>
        /// YOLOが使うGPUデバイスを変更します
        /// </summary>
        public bool setYoloGpuDevice(int deviceId)
        {
            log("setYoloGpuDevice(" + deviceId + "):start");
            if (!CheckDomain())
            {
                log("setYoloGpuDevice() cancel");
                return false;
            }
            try
            {
                // Exceptions become false, just like a refusal from the detector.
                var ret = _yoloDetector.SetGpuDevice(deviceId);
                log("setYoloGpuDevice():ret=" + ret);
                return ret;
            }
            catch (Exception e)
            {
                log("setYoloGpuDevice() exception;" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// 機能の取得【仮想キーボード入力】
        /// </summary>
        /// <param name="code"></param>
        public void sendKey(int code)
        {
            log("sendKey(" + code + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("sendKey() cancel");
                return;
            }
            // The cast keeps only the low 8 bits, so a code of 0x141 would reach the host as 0x41.
            _host.SendKey((byte)code);
            log("sendKey():end");
        }

        /// <summary>
        /// アプリを常に最前面に表示する
        /// </summary>
        /// <param name="topmost"></param>
        public void showTopmost(bool topmost)
        {
            log("showTopmost(" + topmost + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("showTopmost() cancel");
                return;
            }
            // The host sets or clears always-on-top for the app window.
            _host.ShowTopmost(topmost);
            log("showTopmost():end");
        }

        public void restartApplication()
        {
            log("restartApplication():start");
            // check domain
            if (!CheckDomain())
            {
                log("restartApplication() cancel");
                return;
            }
            Program.RestartApplication();
            log("restartApplication():end");
        }

        /// <summary>
        /// 画面とプロセスの監視機能を開始
        /// </summary>
        /// <param name="minutes">1～</param>
        public void startWatchDog(int minutes)
        {
            log("startWatchDog(" + minutes + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("startWatchDog() cancel");
                return;
            }
            // Zero or a negative value turns the watchdog off: the timer is stopped and disposed
            // and both counters are cleared.
            if (minutes <= 0)
            {
                _watchDogCnt = 0;
                _watchDogMin = 0;
                _watchDogTimer?.Stop();
                _watchDogTimer?.Dispose();
                _watchDogTimer = null;
                log("startWatchDog():end");
                return;
            }
            _watchDogMin = minutes;
            _watchDogCnt = 0;
            _watchDogTimer?.Stop();
            _watchDogTimer?.Dispose();
            // Ticks once a minute, and the restart fires when the tick count reaches minutes. For
            // example, with minutes = 5 and no kicks the app restarts about five minutes after the
            // start. A kick at minute 4 resets the count, so the restart moves to about five
            // minutes after the kick.
            _watchDogTimer = new System.Timers.Timer(60000);
            // System.Timers.Timer raises Elapsed on a pool thread, so restartApplication and its
            // domain check run off the UI thread.
            _watchDogTimer.Elapsed += (sender, e) =>
            {
                _watchDogCnt++;
                if (_watchDogCnt < _watchDogMin)
                {
                    return;
                }
                // The count is reset before restarting, so if the restart returns without ending
                // the process, the next attempt comes a full period later.
                _watchDogCnt = 0;
                restartApplication();
                return;
            };
            _watchDogTimer.Start();
            log("startWatchDog():end");
        }

        /// <summary>
        /// 監視機能の時間(カウント)をリセット
        /// </summary>
        public void kickWatchDog()
        {
            log("kickWatchDog():start");
            // check domain
            if (!CheckDomain())
            {
                log("kickWatchDog() cancel");
                return;
            }
            // The page must call this more often than once per configured period, or the watchdog
            // restarts the app.
            _watchDogCnt = 0;
            log("kickWatchDog():end");
        }

        public string getMacAddress()
        {
            log("getMacAddress():start");
            // check domain
            if (!CheckDomain())
            {
                log("getMacAddress() cancel");
                return null;
            }
            // Returns Util's MAC address string, or null on a domain rejection.
            var ret = _util.GetMacAddress();
            log("getMacAddress():ret=" + ret);
            return ret;
        }
        public string getUniqid()
        {
            log("getUniqid():start");
            // check domain
            if (!CheckDomain())
            {
                log("getUniqid() cancel");
                return null;
            }
            // Returns Util's unique id string, or null on a domain rejection.
            var ret = _util.GetUniqid();
            log("getUniqid():ret=" + ret);
            return ret;
        }

        /// <summary>
        /// 指定したロケールのキーボードレイアウトにする
        /// </summary>
        /// <param name="locale">ex:ja_JP</param>
        public void setKeyboardLayout(string locale)
        {
            log("setKeyboardLayout(" + locale + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setKeyboardLayout() cancel");
                return;
            }
            // When the host cannot map the locale, the fixed identifier 00000409 is used.
            var klid = _host.CultureToKlid(locale);
            if (klid == null)
            {
                klid = "00000409";
            }
            // Keeps characters 5 to 8 behind a 0000 prefix. For example, 00000411 stays 00000411,
            // while e0010411 becomes 00000411. The host's value must be at least 8 characters, or
            // Substring throws.
            klid = "0000" + klid.Substring(4, 4);
            _host.SetKeyboardLayout(klid);
            log("setKeyboardLayout():end");
        }

        /// <summary>
        /// 使用しているWebViewの名称を返す。Androidであれば「WebViewYY」、iOSの場合「WKWebView」、Firefoxであれば「geckoView」など、WebViewのデバイスで名称が異なるため、JavaScript側で処理を変更する目的で使用する
        /// </summary>
        /// <returns></returns>
        public string getWebviewName()
        {
            log("getWebviewName():start");
            // check domain
            if (!CheckDomain())
            {
                log("getWebviewName() cancel");
                return null;
            }
            // The constant WebView2 lets shared page code pick the Windows branch.
            var ret = "WebView2";
            log("getWebviewName():ret=" + ret);
            return ret;
        }

        public void settings()
        {
            log("settings():start");
            // check domain
            if (!CheckDomain())
            {
                log("settings() cancel");
                return;
            }
            // Loads a fixed settings page through the host's LoadUrl.
            _host.LoadUrl("https://www.meltara.jp/webview/setting.html");
            log("settings():end");
        }

        public void loadMyHome()
        {
            log("loadMyHome():start");
            // check domain
            if (!CheckDomain())
            {
                log("loadMyHome() cancel");
                return;
            }
            // Unlike goHome, navigation goes through the host's LoadUrl, not directly through this
            // bridge's WebView2.
            _host.LoadUrl(_host.GetTopUrl());
            log("loadMyHome():end");
        }
        public void clearHistory()
        {
            log("clearHistory():start");
            // check domain
            if (!CheckDomain())
            {
                log("clearHistory() cancel");
                return;
            }
            // Doc:https://learn.microsoft.com/ja-jp/dotnet/api/microsoft.web.webview2.core.corewebview2profile.clearbrowsingdataasync?view=webview2-dotnet-1.0.2903.40#microsoft-web-webview2-core-corewebview2profile-clearbrowsingdataasync(microsoft-web-webview2-core-corewebview2browsingdatakinds)
            try
            {
                // ClearBrowsingDataAsync is not awaited, so the catch sees only exceptions thrown
                // before the task starts. Only browsing history is cleared, not other data kinds.
                _webview2?.CoreWebView2?.Profile?.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.BrowsingHistory);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            log("clearHistory():end");
        }

        public void nativeToJavascript(string func)
        {
            log("nativeToJavascript(" + func + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("nativeToJavascript() cancel");
                return;
            }
            // Runs func as script in this bridge's own WebView2 without waiting for a result.
            // Exceptions from the call are printed to the console.
            ExecuteScript(func);
            log("nativeToJavascript():end");
        }
        public void setSubFrameVideoVisibility(bool visible)
        {
            log("setSubFrameVideoVisibility(" + visible + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setSubFrameVideoVisibility() cancel");
                return;
            }
            // Changes only the host's video; setSubFrameWindowVisibility changes the video and the
            // child window together.
            _host.SetSubFrameVideoVisibility(visible);
            log("setSubFrameVideoVisibility():end");
        }

        /// <summary>
        /// デバイスIDを返却します。
        /// </summary>
        /// <returns></returns>
        public string getDeviceId()
        {
            log("getDeviceId():start");
            if (!CheckDomain())
            {
                log("getDeviceId() cancel");
                return null;
            }
            // Returns Util's device id, or null on a domain rejection.
            var ret = _util.GetDeviceId();
            log("getDeviceId():ret=" + ret);
            return ret;
        }

        public void setKeepScreen(bool on)
        {
            log("setKeepScreen(" + on + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setKeepScreen() cancel");
                return;
            }
            SetKeepScreen(on);
            log("setKeepScreen():end");
        }

        /// <summary>
        /// ZIP解凍処理（パスワード付きZIPは未対応）
        /// </summary>
        /// <param name="zipFilePath">ZIPファイルパス</param>
        /// <param name="destinationPath">展開先ディレクトリパス</param>
        /// <param name="password">パスワード</param>
        public void unzipfile(string zipFilePath, string destinationPath, string password)
        {
            log("unzipfile(" + zipFilePath + "," + destinationPath + "," + password + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("unzipfile() cancel");
                return;
            }
            try
            {
                zipFilePath = zipFilePath.Replace('/', '\\');
                destinationPath = destinationPath.Replace('/', '\\');

                // 解凍
                if (!string.IsNullOrEmpty(password))
                {
                    // A non-empty password stops here without extracting anything.
                    log("unzipfile() password protected zip is not supported on Windows");
                    log("unzipfile():end");
                    return;
                }
                Directory.CreateDirectory(destinationPath);
                // ExtractToDirectory throws when a file it must write already exists, so
                // extracting twice into the same folder fails the second time. Errors are only
                // written to the console.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, destinationPath);

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            log("unzipfile():end");
        }

        //バックキー使用
        public bool useBackKey()
        {
            log("useBackKey():start");
            // check domain
            if (!CheckDomain())
            {
                log("useBackKey() cancel");
                return false;
            }
            bool b = false;
            log("useBackKey():ret=" + b);
            return b;
        }

        /// <summary>
        /// 指定URLのPNGをWindows標準印刷で印刷
        /// </summary>
        public int printPngUrl(string url)
        {
            log("printPngUrl(" + url + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("printPngUrl() cancel");
                return -1;
            }

            try
            {
                // Printing is posted to the UI thread when needed, and the method returns 0 once
                // that is scheduled. Download or print errors inside PrintPngUrlImpl therefore do
                // not change the return value.
                if (_host.InvokeRequired)
                {
                    _host.BeginInvoke(new Action<string>(PrintPngUrlImpl), url);
                }
                else
                {
                    PrintPngUrlImpl(url);
                }
                int ret = 0;
                log("printPngUrl():ret=" + ret);
                return ret;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                int ret = -1;
                log("printPngUrl():ret=" + ret);
                return ret;
            }
        }

        /// <summary>
        /// Downloads the bytes, decodes any image format GDI+ reads (not only PNG) and prints one
        /// page on the default printer. Errors are only written to the console.
        /// </summary>
        private void PrintPngUrlImpl(string url)
        {
            try
            {
                byte[] bytes;
                using (var wc = new WebClient())
                {
                    bytes = wc.DownloadData(url);
                }

                using (var ms = new System.IO.MemoryStream(bytes))
                using (var bitmap = new Bitmap(ms))
                using (var doc = new System.Drawing.Printing.PrintDocument())
                {
                    doc.PrintPage += (sender, e) =>
                    {
                        // The image is stretched to the page's margin rectangle, whatever its
                        // aspect ratio.
                        e.Graphics.DrawImage(bitmap, e.MarginBounds);
                    };
                    doc.Print();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        //バックライト取得
        public float getBacklight()
        {
            log("getBacklight():start");
            // check domain
            if (!CheckDomain())
            {
                log("getBacklight() cancel");
                return 0;
            }
            float ret = 0;
            log("getBacklight():ret=" + ret);
            return ret;
        }

        // 画面輝度取得
        public float getScreenBrightness()
        {
            log("getScreenBrightness():start");
            // check domain
            if (!CheckDomain())
            {
                log("getScreenBrightness() cancel");
                return 0;
            }
            float ret = 0;
            log("getScreenBrightness():ret=" + ret);
            return ret;
        }

        //画面輝度設定
        public void setScreenBrightness(float val)
        {
            log("setScreenBrightness(" + val + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setScreenBrightness() cancel");
                return;
            }
            log("setScreenBrightness():end");
        }

        //StartSTT(switch) 音声入力を開始します。sttcallback=認識した結果を返す引数名（コールバック用）、 インターバル=認証時間を設定
        public void startSTT(string sttCallback, int interval)
        {
            log("startSTT(" + sttCallback + "," + interval + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("startSTT() cancel");
                return;
            }
            log("startSTT():end");
        }

        //StopSTT() 自動文字起こしAPIの実行を停止する
        public void stopSTT()
        {
            log("stopSTT():start");
            // check domain
            if (!CheckDomain())
            {
                log("stopSTT() cancel");
                return;
            }
            log("stopSTT():end");
        }

        //TTS音声自動読み上げ
        public void startTTS(string talktext)
        {
            log("startTTS(" + talktext + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("startTTS() cancel");
                return;
            }
            try
            {
                // Built on first use: output goes to the default audio device, and the first
                // installed voice whose culture name starts with ja is selected. Without such a
                // voice, the default voice stays in use.
                if (_tts == null)
                {
                    _tts = new SpeechSynthesizer();
                    _tts.SetOutputToDefaultAudioDevice();
                    // 日本語の音声が入っていれば優先選択する
                    foreach (var info in _tts.GetInstalledVoices())
                    {
                        var voice = info.VoiceInfo;
                        if (voice.Culture != null && voice.Culture.Name.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
                        {
                            _tts.SelectVoice(voice.Name);
                            break;
                        }
                    }
                }
                // Blank text only initializes the synthesizer; nothing is spoken.
                if (string.IsNullOrWhiteSpace(talktext))
                {
                    log("startTTS():end");
                    return;
                }
                // Cancelling first makes a new call interrupt the text being read instead of
                // queuing behind it.
                _tts.SpeakAsyncCancelAll();
                _tts.SpeakAsync(talktext);
            }
            catch (Exception e)
            {
                log("startTTS() exception;" + e.Message);
            }
            log("startTTS():end");
        }
        // TTS停止
        public void stopTTS()
        {
            log("stopTTS():start");
            if (!CheckDomain())
            {
                log("stopTTS() cancel");
                return;
            }
            try
            {
                // Does nothing if startTTS has never created the synthesizer.
                _tts?.SpeakAsyncCancelAll();
            }
            catch (Exception e)
            {
                log("stopTTS() exception;" + e.Message);
            }
            log("stopTTS():end");
        }

        // LockTask Mode開始 PC版は使用しない
        public void startLockTask()
        {
            log("startLockTask():start");
            // check domain
            if (!CheckDomain())
            {
                log("startLockTask() cancel");
                return;
            }
            log("startLockTask():end");
        }

        // LockTask Mode終了 PC版は使用しない
        public void stopLockTask()
        {
            log("stopLockTask():start");
            // check domain
            if (!CheckDomain())
            {
                log("stopLockTask() cancel");
                return;
            }
            log("stopLockTask():end");
        }

        /// <summary>
        /// 【プッシュ通知】デバイストークンがFCMのトークンを返します
        /// </summary>
        /// <returns></returns>
        public string getFcmToken()
        {
            log("getFcmToken():start");
            // check domain
            if (!CheckDomain())
            {
                log("getFcmToken() cancel");
                return null;
            }
            var ret = "";
            log("getFcmToken():ret=" + ret);
            return ret;
        }

        public void setHandSignCallback(string callback)
        {
            log("setHandSignCallback(" + callback + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setHandSignCallback() cancel");
                return;
            }
            log("setHandSignCallback():end");
        }

        public void closeHandsignWindow()
        {
            log("closeHandsignWindow():start");
            // check domain
            if (!CheckDomain())
            {
                log("closeHandsignWindow() cancel");
                return;
            }
            log("closeHandsignWindow():end");
        }

        //Webview窓　複数ウィンドウを開く場合はwebviewのインスタンスも増やす必要がある。
        public void openSubWindow()
        {
            log("openSubWindow():start");
            // check domain
            if (!CheckDomain())
            {
                log("openSubWindow() cancel");
                return;
            }
            log("openSubWindow():end");
        }

        //Webview窓　webviewのウィンドウを閉じる
        public void closeSubWindow()
        {
            log("closeSubWindow():start");
            // check domain
            if (!CheckDomain())
            {
                log("closeSubWindow() cancel");
                return;
            }
            log("closeSubWindow():end");
        }

        /// <summary>
        /// 現在の着信音量取得
        /// </summary>
        /// <returns></returns>
        public int getCallVolume()
        {
            log("getCallVolume():start");
            // check domain
            if (!CheckDomain())
            {
                log("getCallVolume() cancel");
                return -1;
            }
            int ret = 0;
            log("getCallVolume():ret=" + ret);
            return ret;
        }

        /// <summary>
        /// 現在の通話音量取得
        /// </summary>
        /// <returns></returns>
        public int getTalkVolume()
        {
            log("getTalkVolume():start");
            // check domain
            if (!CheckDomain())
            {
                log("getTalkVolume() cancel");
                return -1;
            }
            int ret = 0;
            log("getTalkVolume():ret=" + ret);
            return ret;
        }

        /// <summary>
        /// 【スピーカーフォンにする】
        /// </summary>
        /// <param name="mode">true:スピーカフォン, false:通常</param>
        public void setSpeakerPhone(bool mode)
        {
            log("setSpeakerPhone(" + mode + "):start");
            // check domain
            if (!CheckDomain())
            {
                log("setSpeakerPhone() cancel");
                return;
            }
            log("setSpeakerPhone():end");
        }

        // ===== OpenAI互換APIプロキシ =====
        // C#側HttpClientで中継する。baseUrl が渡されない場合のみ既定値を使う。
        /// <summary>
        /// baseUrlへ GET /v1/models を実行してJSON文字列を返す
        /// </summary>
        public string openaiModels(string baseUrl, string apiKey)
        {
            // Blocks the calling thread until the GET finishes, or until the 120-second client
            // timeout ends it. Errors come back as {"error":...} JSON rather than exceptions,
            // because OpenAiGetAsync catches them.
            log("openaiModels(" + baseUrl + "):start");
            if (!CheckDomain())
            {
                log("openaiModels() cancel");
                return null;
            }
            // The base is trimmed and loses a trailing slash, so no double slash appears before
            // v1/models. A blank base uses the built-in local default.
            var url = NormalizeOpenAiBaseUrl(baseUrl) + "/v1/models";
            // OpenAiGetAsync never throws, so task.Result yields a string here instead of an
            // aggregated exception.
            var task = Task.Run(async () => await OpenAiGetAsync(url, apiKey));
            var result = task.Result;
            log("openaiModels():ret=" + TruncateForLog(result));
            return result;
        }

        /// <summary>
        /// baseUrlへ POST /v1/chat/completions を実行してJSON文字列を返す
        /// </summary>
        public string openaiChat(string baseUrl, string apiKey, string model, string messagesJson)
        {
            log("openaiChat(" + baseUrl + "," + model + "," + TruncateForLog(messagesJson) + "):start");
            if (!CheckDomain())
            {
                log("openaiChat() cancel");
                return null;
            }
            // Uses the same blocking pattern as openaiModels, but sends a POST with the body built
            // below. The reply is the server's JSON as text, or error JSON.
            var url = NormalizeOpenAiBaseUrl(baseUrl) + "/v1/chat/completions";
            var body = BuildChatCompletionsBody(model, messagesJson);
            var task = Task.Run(async () => await OpenAiPostJsonAsync(url, apiKey, body));
            var result = task.Result;
            log("openaiChat():ret=" + TruncateForLog(result));
            return result;
        }

        /// <summary>
        /// baseUrlへ POST /v1/chat/completions を実行し、結果をcallbackで返す
        /// </summary>
        public void asyncOpenaiChat(string baseUrl, string apiKey, string model, string messagesJson, string callback)
        {
            log("asyncOpenaiChat(" + baseUrl + "," + model + "," + TruncateForLog(messagesJson) + "," + callback + "):start");
            if (!CheckDomain())
            {
                log("asyncOpenaiChat() cancel");
                return;
            }
            // Returns immediately, and the POST runs on a pool thread. When callback is non-empty,
            // its function is later called on the UI thread with the escaped response text in
            // single quotes.
            var url = NormalizeOpenAiBaseUrl(baseUrl) + "/v1/chat/completions";
            var body = BuildChatCompletionsBody(model, messagesJson);
            Task.Run(async () =>
            {
                var result = await OpenAiPostJsonAsync(url, apiKey, body);
                // With no callback the request still runs, but its result is discarded.
                if (string.IsNullOrEmpty(callback)) return;
                var escaped = EscapeForJsCallback(result);
                log("asyncOpenaiChat.callback start --> " + callback);
                // BeginInvoke is needed because ExecuteScriptAsync must run on the UI thread. The
                // null-conditional skips the call if this bridge's WebView2 has been closed.
                _host.BeginInvoke(new Action(() => { _webview2?.ExecuteScriptAsync(callback + "('" + escaped + "')"); }));
                log("asyncOpenaiChat():ret=" + TruncateForLog(result));
            });
            log("asyncOpenaiChat():end");
        }

        /// <summary>ベースURL正規化(空なら既定値、末尾スラッシュ除去)</summary>
        private static string NormalizeOpenAiBaseUrl(string baseUrl)
        {
            // Trims surrounding spaces and any trailing slashes, and returns the built-in local
            // default for blank input.
            if (string.IsNullOrWhiteSpace(baseUrl))
                return OPENAI_DEFAULT_BASE_URL;
            return baseUrl.Trim().TrimEnd('/');
        }

        /// <summary>GETリクエスト実行(失敗時はerror断片を返す)</summary>
        private static async Task<string> OpenAiGetAsync(string url, string apiKey)
        {
            // Reads the body even on error statuses so that it can be included in the message. For
            // example, a 404 gives {"error":"HTTP 404: ..."}, with the body cut at 200 characters.
            try
            {
                using (var client = CreateOpenAiClient(apiKey))
                using (var res = await client.GetAsync(url))
                {
                    var content = await res.Content.ReadAsStringAsync();
                    // Network failures and timeouts throw and reach the catch below; HTTP error
                    // codes are handled here instead.
                    if (!res.IsSuccessStatusCode)
                        return ErrorJson("HTTP " + (int)res.StatusCode + ": " + TruncateForLog(content));
                    return content;
                }
            }
            catch (Exception e)
            {
                return ErrorJson(e.Message);
            }
        }

        /// <summary>JSONのPOSTリクエスト実行(失敗時はerror断片を返す)</summary>
        private static async Task<string> OpenAiPostJsonAsync(string url, string apiKey, string body)
        {
            try
            {
                // Creates a new client for each request and disposes it afterwards. The content is
                // encoded as UTF-8 with the application/json media type.
                using (var client = CreateOpenAiClient(apiKey))
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var res = await client.PostAsync(url, content))
                {
                    var resBody = await res.Content.ReadAsStringAsync();
                    if (!res.IsSuccessStatusCode)
                        return ErrorJson("HTTP " + (int)res.StatusCode + ": " + TruncateForLog(resBody));
                    return resBody;
                }
            }
            catch (Exception e)
            {
                return ErrorJson(e.Message);
            }
        }

        /// <summary>HttpClient作成(タイムアウト120秒、ApiKeyがあればAuthorization:Bearerに設定)</summary>
        private static HttpClient CreateOpenAiClient(string apiKey)
        {
            // Sets a 120-second timeout. An empty or null key sends no Authorization header.
            var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(120);
            if (!string.IsNullOrEmpty(apiKey))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            return client;
        }

        /// <summary>chat/completions用リクエストJSON構築(streamは常にfalse固定。messagesはJS側Stringify済の配列JSONを生で埋め込む)</summary>
        private static string BuildChatCompletionsBody(string model, string messagesJson)
        {
            // The model is JSON-encoded, while messagesJson is inserted verbatim and must already
            // be a valid JSON array. For example, model gpt with blank messages gives
            // {"model":"gpt","messages":[],"stream":false}, and a null model is written as null.
            if (string.IsNullOrWhiteSpace(messagesJson))
                messagesJson = "[]";
            return "{\"model\":" + JsonConvert.SerializeObject(model) + ",\"messages\":" + messagesJson + ",\"stream\":false}";
        }

        /// <summary>callback文字列に埋め込める形にエスケープ(無ければ空文字)</summary>
        private static string EscapeForJsCallback(string result)
        {
            // Uses the same escaping order as asyncGetUrl, with backslashes first. Null becomes
            // empty, so the callback receives ''.
            if (result == null) result = "";
            return result
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r");
        }

        /// <summary>エラー応答を {"error":"..."} の形のJSON文字列にする</summary>
        private static string ErrorJson(string message)
        {
            // SerializeObject escapes quotes and control characters, so the message say "hi"
            // becomes {"error":"say \"hi\""}.
            return "{\"error\":" + JsonConvert.SerializeObject(message ?? "") + "}";
        }

        private static string TruncateForLog(string text)
        {
            // Null and empty give "". A 250-character text gives its first 200 characters followed
            // by an ellipsis.
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= 200 ? text : text.Substring(0, 200) + "...";
        }

        /// <summary>
        /// The default parameter means a call without an argument requests keep-on. Exceptions are
        /// only written to the console.
        /// </summary>
        private void SetKeepScreen(bool on = true)
        {
            try
            {
                if (on)
                {
                    // ES_CONTINUOUS plus the display and system flags keeps the screen and the
                    // machine awake until the next call changes it.
                    SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
                }
                else
                {
                    // ES_CONTINUOUS alone clears the earlier display and system requirements, so
                    // normal sleep and screen-off timers apply again.
                    SetThreadExecutionState(ES_CONTINUOUS);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Does nothing once this bridge's WebView2 has been closed. The script's result is not
        /// awaited.
        /// </summary>
        private void ExecuteScript(string script)
        {
            try
            {
                _webview2?.ExecuteScriptAsync(script);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        // ===== デモ版の利用延長 =====

        /// <summary>
        /// デモ利用延長を申請しレスポンスを返す。
        /// message が空の場合は InputBox でユーザ入力を得てから送信する
        /// (キャンセル時は "error: cancelled")。
        /// </summary>
        public string requestDemoExtension(string message)
        {
            // Unlike most methods, it returns error text instead of null on a domain rejection. A
            // message that is not blank goes straight to DemoLicenseManager, and its reply is
            // returned unchanged.
            log("requestDemoExtension(" + message + "):start");
            if (!CheckDomain())
            {
                log("requestDemoExtension() cancel");
                return "error: invalid domain";
            }
            if (string.IsNullOrWhiteSpace(message))
            {
                // Shows a modal input box on the calling thread. Cancel returns an empty string,
                // which is treated the same as blank input.
                message = Microsoft.VisualBasic.Interaction.InputBox(
                    "利用延長をご希望の場合は、氏名・メールアドレスを必ず含めた上で理由を入力してください",
                    "デモ版期限延長要望", "", -1, -1);
                if (string.IsNullOrWhiteSpace(message)) { log("requestDemoExtension() cancelled by user"); return "error: cancelled"; }
            }
            // The license manager sends the request and produces the reply text that is passed
            // back to the page.
            var ret = DemoLicenseManager.RequestExtension(message);
            log("requestDemoExtension():ret=" + ret);
            return ret;
        }

    }
}
