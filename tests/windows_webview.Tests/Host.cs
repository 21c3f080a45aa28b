/*
 * Runs one shared program window for all job tests and lets them act as its page. Host starts
 * MainForm on its own STA thread with a message loop and waits until the window is shown and the
 * web view holds the sticktv host object on a real page. It then routes calls through Form.Invoke
 * so they run on that UI thread. Loopback serves registered bytes over HTTP on a free local port
 * and answers each request on its own task. HostCollection makes xUnit create one Host for the
 * "host" collection and dispose it at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using windows_webview;
using Xunit;

namespace windows_webview.Tests
{
    /// <summary>
    /// The program as it joins itself, behind the licence check: MainForm on its own UI thread, with
    /// the allowed domains that a passed check would have set. Page calls run on the UI thread, as
    /// WebView2 runs host-object calls.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string TopUrl = "https://www.meltara.jp/webview/setting.html";

        public Host()
        {
            // The domains are set before the form exists, so the first page and every later
            // navigation are judged against these patterns; J02 shows a subdomain of
            // allowed.example passing and another host being refused.
            DemoLicenseManager.SetAllowedDomains(new[] { "allowed.example", "kiosk.*", "file://" });
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Form = new MainForm();
                Form.Shown += (s, e) => ready.Set();
                // Application.Run keeps this thread alive as the form's message loop until the
                // form closes, and every Invoke from test threads depends on that loop.
                Application.Run(Form);
            });
            // WinForms and WebView2 need a single-threaded apartment, and IsBackground lets the
            // test process exit even if the loop is still running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(ready.Wait(30000), "main window did not show");
            // Shown fires before navigation finishes, so this second wait polls on the UI thread
            // until the host object is registered and the source has left about:blank, within the
            // default ten seconds.
            Assert.True(WaitFor(() => Ui(() => Core?.HostObjects.ContainsKey("sticktv") == true && Core.Source != "about:blank")));
        }

        public MainForm Form { get; private set; }

        public CoreWebView2 Core => Form.WebView.CoreWebView2;

        /// <summary>window.sticktv as the page sees it</summary>
        public JsObject Sticktv => (JsObject)Core.HostObjects["sticktv"];

        public T Ui<T>(Func<T> call)
        {
            // Invoke blocks until the call returns on the UI thread and hands back the result as
            // object, hence the cast; an exception thrown by the call is rethrown on the calling
            // thread.
            return (T)Form.Invoke(call);
        }

        public void Ui(Action call)
        {
            Form.Invoke(call);
        }

        /// <summary>a call from page script</summary>
        public T Page<T>(Func<JsObject, T> call)
        {
            // The host-object lookup and the call both run on the UI thread, as a page script call
            // would.
            return Ui(() => call(Sticktv));
        }

        public void Page(Action<JsObject> call)
        {
            Ui(() => call(Sticktv));
        }

        /// <summary>the page navigates (as a link or location.href would)</summary>
        public void Navigate(string url)
        {
            Ui(() => Core.Navigate(url));
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            // Checks the condition before the deadline each round, so it is always tried at least
            // once; polls every 50 ms against the wall clock, and false means the timeout passed.
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > until) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>waits for a script that the host runs in the page, containing the text</summary>
        public string WaitForScript(string contains, int timeoutMs = 10000)
        {
            string found = null;
            // Takes the newest matching entry in the executed-script list; the WaitFor result is
            // ignored, so the method returns null if nothing matches in time.
            WaitFor(() => (found = Core.ExecutedScripts.LastOrDefault(s => s.Contains(contains))) != null, timeoutMs);
            return found;
        }

        public static string TempDir()
        {
            // A GUID name gives every call its own folder; nothing here deletes it afterwards.
            var dir = Path.Combine(Path.GetTempPath(), "wwv_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Dispose()
        {
            // Closing through Invoke ends Application.Run and with it the UI thread; it is skipped
            // when a test has already disposed the form.
            if (!Form.IsDisposed) Ui(() => Form.Close());
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}

namespace windows_webview.Tests
{
    /// <summary>
    /// A small HTTP server on loopback for the download and fetch jobs: path -> (content type, bytes),
    /// each answer after the given delay.
    /// </summary>
    public sealed class Loopback : IDisposable
    {
        private readonly System.Net.HttpListener _listener = new System.Net.HttpListener();
        /// <summary>
        /// Maps a request path to content type, body and delay in milliseconds; the map is
        /// concurrent because Serve runs on the test thread while answers read it on pool tasks.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<string, byte[], int>> _files =
            new System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<string, byte[], int>>();

        public Loopback()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // Each request is answered on its own task so a delayed answer does not hold up the
            // others; once Dispose closes the listener, GetContextAsync throws and the loop
            // returns.
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    System.Net.HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                    var _ = System.Threading.Tasks.Task.Run(() => Answer(context));
                }
            });
        }

        public string BaseUrl { get; }

        public string Serve(string path, string contentType, byte[] body, int delayMs = 0)
        {
            _files[path] = Tuple.Create(contentType, body, delayMs);
            return BaseUrl + path;
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a port; the chosen number is read and the
            // probe is released so the caller can bind it.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Answer(System.Net.HttpListenerContext context)
        {
            // Only the path part of the URL is matched, so query strings are ignored; an unknown
            // path gets 404 with no body.
            if (!_files.TryGetValue(context.Request.Url.AbsolutePath, out var file))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            // The delay blocks this answer's pool thread before any header is sent, which keeps a
            // client's request in progress for that long.
            Thread.Sleep(file.Item3);
            context.Response.ContentType = file.Item1;
            context.Response.ContentLength64 = file.Item2.Length;
            context.Response.OutputStream.Write(file.Item2, 0, file.Item2.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
