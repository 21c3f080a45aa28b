/*
 * Tests the core jobs of the page bridge: start-up page, domain gate, preferences and page
 * variables, local files and zips, downloads and HTTP fetches, images, printing, navigation and
 * closing a window. All tests share one Host through the host collection, so tests that move the
 * page restore the top URL in finally. File tests work in fresh temporary folders. Calls go
 * through Host.Page to run on the UI thread as page calls do, and results are checked through
 * return values, files, settings or the web view's state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace windows_webview.Tests
{
    /// <summary>One short test a job (shared/jobs.md), called as page script would call window.sticktv.</summary>
    [Collection("host")]
    public partial class JobTests
    {
        /// <summary>
        /// Supplied by xUnit from the collection fixture; every test in the collection gets the
        /// same instance.
        /// </summary>
        private readonly Host _host;

        public JobTests(Host host)
        {
            _host = host;
        }

        [Fact]
        public void J01_start_shows_the_top_page_with_sticktv()
        {
            Assert.Equal(Host.TopUrl, _host.Core.Source);
            // The document-created script exposes the host object to pages as window.sticktv, and
            // permission requests are answered with Allow.
            Assert.Contains("window.sticktv = chrome.webview.hostObjects.sticktv", _host.Core.DocumentCreatedScripts);
            Assert.Equal(Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow, _host.Ui(() => _host.Core.RequestPermission()));
            Assert.Equal("WebView2", _host.Page(js => js.getWebviewName()));
        }

        [Fact]
        public void J02_domain_gate_refuses_calls_from_other_pages()
        {
            string file = Path.Combine(Host.TempDir(), "gate.txt");
            try
            {
                // The evil host is not in the allowed list, so calls return false or null and no
                // file is written; a subdomain of allowed.example is then accepted.
                _host.Navigate("https://evil.example/page");
                Assert.False(_host.Page(js => js.writeFile(file, "x")));
                Assert.Null(_host.Page(js => js.getAppVersion()));
                Assert.False(File.Exists(file));
                _host.Navigate("https://shop.allowed.example/page");
                Assert.True(_host.Page(js => js.writeFile(file, "x")));
            }
            finally
            {
                // Restores the top page so later tests run under an allowed origin.
                _host.Navigate(Host.TopUrl);
            }
        }

        [Fact]
        public void J03_preferences_round_trip_and_string_is_stored_encrypted()
        {
            _host.Page(js => js.setPreferenceString("j3", "name", "値 value"));
            // The int preference is passed and read back as a string, and the boolean reads back
            // as the text "true".
            _host.Page(js => js.setPreferenceInt("j3", "count", "42"));
            _host.Page(js => js.setPreferenceBoolean("j3", "flag", true));
            Assert.Equal("値 value", _host.Page(js => js.getPreferenceString("j3", "name")));
            Assert.Equal("42", _host.Page(js => js.getPreferenceInt("j3", "count")));
            Assert.Equal("true", _host.Page(js => js.getPreferenceBoolean("j3", "flag")));
            // The value is stored under group and key joined by an underscore; the raw setting
            // must not contain the plain text.
            string stored = Convert.ToString(Properties.Settings.Default["j3_name"]);
            Assert.False(string.IsNullOrEmpty(stored));
            Assert.DoesNotContain("value", stored);

            // Save した値は読み直しても残る
            Properties.Settings.Default.Reload();
            // After Reload from storage the values still read back, so the setters also saved
            // them.
            Assert.Equal("値 value", _host.Page(js => js.getPreferenceString("j3", "name")));
            Assert.Equal("42", _host.Page(js => js.getPreferenceInt("j3", "count")));
        }

        [Fact]
        public void J04_page_variables_are_kept_in_the_json_preference()
        {
            _host.Page(js => js.setVar("j4key", "j4value"));
            _host.Page(js => js.setVar("j4bool", true));
            Assert.Equal("j4value", _host.Page(js => js.getVar("j4key")));
            Assert.Equal("true", _host.Page(js => js.getVar("j4bool")));
            // Page variables live as JSON in the preference with an empty group and key "json";
            // removing one drops it from that JSON, and reading it then gives an empty string.
            Assert.Contains("\"j4key\":\"j4value\"", _host.Page(js => js.getPreferenceString("", "json")));
            _host.Page(js => js.removeVar("j4key"));
            Assert.Equal("", _host.Page(js => js.getVar("j4key")));
            Assert.DoesNotContain("j4key", _host.Page(js => js.getPreferenceString("", "json")));
        }

        [Fact]
        public void J05_local_files()
        {
            string dir = Host.TempDir();
            string file = Path.Combine(dir, "sub", "a.txt");
            // writeFile creates the missing sub folder; EndsWith is used, so bytes before the text
            // are accepted.
            Assert.True(_host.Page(js => js.writeFile(file, "あいう")));
            Assert.True(_host.Page(js => js.writeFileCsv(Path.Combine(dir, "b.csv"), "1,2")));
            Assert.True(_host.Page(js => js.fileExists(file)));
            Assert.EndsWith("あいう", Encoding.UTF8.GetString(_host.Page(js => js.getFileBytes(file))));
            // Tree paths are relative to the given folder with forward slashes, and sorting keeps
            // the check independent of listing order.
            Assert.Equal("b.csv\nsub/a.txt\n", SortedLines(_host.Page(js => js.getFolderTree(dir))));
            Assert.Contains("a.txt", _host.Page(js => js.getFolderList(dir)));

            string old = Path.Combine(dir, "old.txt");
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-3)); // Mono: 作成日時は更新日時から
            // A file last written three days ago must be removed while the freshly written one
            // stays.
            _host.Page(js => js.removeFolder2Day(dir));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(file));

            _host.Page(js => js.removeFile(file));
            Assert.False(_host.Page(js => js.fileExists(file)));
            _host.Page(js => js.removeFolder(dir));
            Assert.False(Directory.Exists(dir));

            // The trailing slash is removed so the expected paths have no doubled separator after
            // the folder.
            string app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            Assert.Equal(app + "/data/x.png", _host.Page(js => js.convAppPath("%APP%/data/x.png")));
            Assert.Equal("file://" + app + "/index.html", _host.Page(js => js.convAppUrl("%APP%/index.html")));
        }

        private static string SortedLines(string text)
        {
            // Drops empty lines, sorts ordinally and ends every line with a newline;
            // "sub/a.txt\nb.csv" gives "b.csv\nsub/a.txt\n".
            return string.Concat(text.Split('\n').Where(l => l.Length > 0).OrderBy(l => l, StringComparer.Ordinal).Select(l => l + "\n"));
        }

        [Fact]
        public void J06_unzip_extracts_and_refuses_a_password()
        {
            string dir = Host.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "src"));
            File.WriteAllText(Path.Combine(dir, "src", "in.txt"), "zipped");
            string zip = Path.Combine(dir, "a.zip");
            ZipFile.CreateFromDirectory(Path.Combine(dir, "src"), zip);

            // An empty password extracts the file; with a password the call must create nothing,
            // so the output folder must not exist afterwards.
            _host.Page(js => js.unzipfile(zip, Path.Combine(dir, "out"), ""));
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(dir, "out", "in.txt")));
            _host.Page(js => js.unzipfile(zip, Path.Combine(dir, "locked"), "secret"));
            Assert.False(Directory.Exists(Path.Combine(dir, "locked")));
        }

        [Fact]
        public void J07_downloads_with_overwrite_and_in_progress_guards()
        {
            using (var server = new Loopback())
            {
                string url = server.Serve("/one.txt", "text/plain", Encoding.UTF8.GetBytes("first"));
                // The slow file answers after 1.5 s, so another download can be tried while it
                // runs.
                string slow = server.Serve("/slow/two.txt", "text/plain", Encoding.UTF8.GetBytes("second"), 1500);
                string dir = Host.TempDir();
                string dest = Path.Combine(dir, "d", "one.txt");

                Assert.True(_host.Page(js => js.downloadPath(dest, url)));
                Assert.Equal("first", File.ReadAllText(dest));
                File.WriteAllText(dest, "kept");
                // With overwrite false an existing file is left alone and the call returns false;
                // with true it is replaced.
                Assert.False(_host.Page(js => js.asyncDownloadPath(dest, url, false)));
                Assert.Equal("kept", File.ReadAllText(dest));
                Assert.True(_host.Page(js => js.asyncDownloadPath(dest, url, true)));
                Assert.Equal("first", File.ReadAllText(dest));

                // 同じファイル名のダウンロード中は受け付けない
                var running = Task.Run(() => _host.Sticktv.asyncDownloadPath(Path.Combine(dir, "a", "two.txt"), slow));
                // 500 ms falls inside the 1.5 s delay, so the slow download is still running.
                Thread.Sleep(500);
                Assert.False(_host.Page(js => js.downloadPath(Path.Combine(dir, "b", "two.txt"), url)));
                Assert.True(running.Result);
                Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "a", "two.txt")));
                // 失敗したダウンロードは、置き換えるはずのファイルを残す
                Assert.False(_host.Page(js => js.downloadPath(dest, server.BaseUrl + "/missing")));
                Assert.Equal("first", File.ReadAllText(dest));
            }
        }

        [Fact]
        public void J08_http_fetch_sync_async_and_base64()
        {
            using (var server = new Loopback())
            {
                string url = server.Serve("/text", "text/plain", Encoding.UTF8.GetBytes("it's \"here\""));
                // The content type carries a parameter, but the data URL keeps only the media
                // type; bytes 1, 2, 3 encode as AQID.
                string png = server.Serve("/img", "image/png; charset=binary", new byte[] { 1, 2, 3 });
                Assert.Equal("it's \"here\"", _host.Page(js => js.getUrl(url)));
                _host.Page(js => js.asyncGetUrl(url, "onFetched"));
                // The callback gets the text inside single quotes, with apostrophes and double
                // quotes backslash-escaped.
                Assert.Equal("onFetched('it\\'s \\\"here\\\"')", _host.WaitForScript("onFetched("));
                Assert.Equal("data:image/png;base64,AQID", _host.Page(js => js.getUrlBase64(png)));
                // A 404 gives an empty string rather than an error.
                Assert.Equal("", _host.Page(js => js.getUrl(server.BaseUrl + "/missing")));
            }
        }

        [Fact]
        public void J09_images_save_shrink_and_read_back()
        {
            // libgdiplus は '\\' を区切りとして扱わないので、作業フォルダからの相対パスで呼ぶ
            string cwd = Directory.GetCurrentDirectory();
            string dir = Host.TempDir();
            // The working folder is switched so the relative paths resolve in the temp folder;
            // finally restores it because the whole test process shares it.
            Directory.SetCurrentDirectory(dir);
            try
            {
                using (var bmp = new Bitmap(40, 30))
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    // The PNG goes in as base64 and must come out as a JPEG file.
                    _host.Page(js => js.saveJpeg(".\\saved.jpg", Convert.ToBase64String(ms.ToArray())));
                    bmp.Save(Path.Combine(dir, "photo.png"), ImageFormat.Png);
                }
                using (var saved = new Bitmap(".\\saved.jpg"))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, saved.RawFormat.Guid);
                }

                // Shrinking to 20 by 10 keeps the .png name but writes JPEG bytes, as the FF D8
                // check at the end shows, while getDataBase64 labels the data image/png.
                _host.Page(js => js.shrinkPhoto("photo.png", 20, 10, false, false));
                string data = _host.Page(js => js.getDataBase64("photo.png"));
                Assert.StartsWith("data:image/png;base64,", data);
                // 22 is the length of the "data:image/png;base64," prefix.
                using (var back = new Bitmap(new MemoryStream(Convert.FromBase64String(data.Substring(22)))))
                {
                    Assert.Equal(new Size(20, 10), back.Size);
                }
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Path.Combine(dir, "photo.png")).Take(2).ToArray());
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void J10_print_answers_without_a_printer()
        {
            // Nothing listens on the free port, so the fetch fails, yet the call still answers 0.
            Assert.Equal(0, _host.Page(js => js.printPngUrl("http://127.0.0.1:" + Loopback.FreePort() + "/none.png")));
        }

        [Fact]
        public void J11_navigation()
        {
            try
            {
                // loadUrl and openUrl both navigate the main view, so historyBack returns to the
                // first address.
                _host.Page(js => js.loadUrl("https://allowed.example/a"));
                _host.Page(js => js.openUrl("https://allowed.example/b"));
                Assert.Equal("https://allowed.example/b", _host.Core.Source);
                _host.Page(js => js.historyBack());
                Assert.Equal("https://allowed.example/a", _host.Core.Source);
                _host.Page(js => js.settings());
                // settings opens the setting page, which has the same address as TopUrl.
                Assert.Equal("https://www.meltara.jp/webview/setting.html", _host.Core.Source);
                _host.Page(js => js.loadUrl("https://allowed.example/c"));
                _host.Page(js => js.goHome());
                Assert.Equal(Host.TopUrl, _host.Core.Source);
                _host.Page(js => js.loadUrl("https://allowed.example/d"));
                _host.Page(js => js.loadMyHome());
                Assert.Equal(Host.TopUrl, _host.Core.Source);
                _host.Page(js => js.clearHistory());
                // clearHistory leaves only the current entry.
                Assert.Single(_host.Core.History);

                _host.Page(js => js.nativeToJavascript("navTest()"));
                Assert.Contains("navTest()", _host.Core.ExecutedScripts);
                // Zoom is set directly first; enabling zoom keeps the value and disabling resets
                // it to 1.0.
                _host.Ui(() => _host.Form.WebView.ZoomFactor = 1.5);
                _host.Page(js => js.setZoomEnable(true));
                Assert.Equal(1.5, _host.Form.WebView.ZoomFactor);
                _host.Page(js => js.setZoomEnable(false));
                Assert.Equal(1.0, _host.Form.WebView.ZoomFactor);
            }
            finally
            {
                _host.Navigate(Host.TopUrl);
            }
        }

        [Fact]
        public void J12_finish_closes_the_window()
        {
            var second = _host.Ui(() =>
            {
                // A second window on the same UI thread shows that finish closes only the window
                // whose page called it.
                var form = new MainForm();
                form.Show();
                return form;
            });
            Assert.True(Host.WaitFor(() => _host.Ui(() => second.WebView.CoreWebView2?.HostObjects.ContainsKey("sticktv") == true)));
            _host.Ui(() => ((JsObject)second.WebView.CoreWebView2.HostObjects["sticktv"]).finish());
            // finish disposes the window before the UI call returns, and the main window stays
            // open.
            Assert.True(_host.Ui(() => second.IsDisposed));
            Assert.False(_host.Form.IsDisposed);
        }
    }
}
