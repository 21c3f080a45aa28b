// Stand-in for Microsoft.Web.WebView2 (WinForms control and Core), whose browser runtime is Windows-only.
// It runs no page and no JavaScript: it keeps the current source, the history, the host objects and the
// scripts it was given, so that a test or a try can play the page's part.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny
    }

    public enum CoreWebView2BrowsingDataKinds
    {
        BrowsingHistory = 1 << 12
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // browserExecutableFolder and options are ignored in this stub; only userDataFolder is
            // kept, whereas WebView2 uses all three to start its browser runtime.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Profile
    {
        private readonly CoreWebView2 _owner;

        internal CoreWebView2Profile(CoreWebView2 owner)
        {
            _owner = owner;
        }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            // dataKinds is ignored: any kind trims the history to its current entry, whereas
            // WebView2 clears only the kinds asked for.
            _owner.ClearHistory();
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2
    {
        private readonly List<string> _history = new List<string>();
        private readonly List<string> _executedScripts = new List<string>();

        internal CoreWebView2()
        {
            Profile = new CoreWebView2Profile(this);
        }

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

        public CoreWebView2Profile Profile { get; }

        /// <summary>page side: objects added with AddHostObjectToScript, by name</summary>
        public Dictionary<string, object> HostObjects { get; } = new Dictionary<string, object>();

        /// <summary>page side: scripts to run on every new document</summary>
        public List<string> DocumentCreatedScripts { get; } = new List<string>();

        public string Source => _history.Count == 0 ? "about:blank" : _history[_history.Count - 1];

        public bool CanGoBack => _history.Count > 1;

        /// <summary>page side: the history, oldest first</summary>
        public IReadOnlyList<string> History => _history.ToArray();

        /// <summary>page side: every script run with ExecuteScriptAsync, oldest first</summary>
        public IReadOnlyList<string> ExecutedScripts
        {
            get { lock (_executedScripts) { return _executedScripts.ToArray(); } }
        }

        public bool IsStopped { get; private set; }

        public void Navigate(string uri)
        {
            _history.Add(uri);
            IsStopped = false;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
        }

        public void GoBack()
        {
            if (!CanGoBack) return;
            _history.RemoveAt(_history.Count - 1);
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(Source));
        }

        public void Stop()
        {
            IsStopped = true;
        }

        public void AddHostObjectToScript(string name, object rawObject)
        {
            HostObjects[name] = rawObject;
        }

        public void RemoveHostObjectFromScript(string name)
        {
            HostObjects.Remove(name);
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentCreatedScripts.Add(javaScript);
            return Task.FromResult("script" + DocumentCreatedScripts.Count);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (_executedScripts)
            {
                _executedScripts.Add(javaScript);
            }
            // Scripts are not run in this stub: the result is always the JSON text null, whereas
            // WebView2 returns the script's own result serialized as JSON.
            return Task.FromResult("null");
        }

        /// <summary>page side: the page asks for a permission, as a camera or microphone request would</summary>
        public CoreWebView2PermissionState RequestPermission()
        {
            var args = new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, args);
            return args.State;
        }

        internal void ClearHistory()
        {
            if (_history.Count > 1) _history.RemoveRange(0, _history.Count - 1);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>the top-level page's address; null until a page has been opened</summary>
        public Uri Source => CoreWebView2 != null && CoreWebView2.History.Count > 0
            && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out var uri) ? uri : null;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // environment is ignored here, and the core is made at once instead of after the
            // browser runtime has started.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized");
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        public void Stop()
        {
            CoreWebView2?.Stop();
        }
    }
}
