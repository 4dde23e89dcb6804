// Stand-in for Microsoft.Web.WebView2.Core: there is no Edge WebView2 runtime here.
// Navigation does its real work (NavigationStarting, an HTTP GET, Source, NavigationCompleted);
// there is no script engine, posted messages go nowhere and no other event fires by itself.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public string BrowserExecutableFolder { get; private set; }
        public string UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // This stub ignores the options and starts no browser, so it never throws
            // WebView2RuntimeNotFoundException, which the real CreateAsync does when no runtime is
            // installed.
            return Task.FromResult(new CoreWebView2Environment { BrowserExecutableFolder = browserExecutableFolder, UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    /// <summary>
    /// Complete does nothing here; in WebView2 it lets the deferred event continue.
    /// </summary>
    public class CoreWebView2Deferral { public void Complete() { } }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool SavesInProfile { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2ContextMenuItem { public string Name { get; internal set; } }
    public class CoreWebView2ContextMenuTarget { public bool IsEditable { get; internal set; } }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; } = new CoreWebView2ContextMenuTarget();
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        readonly Action changed;

        internal CoreWebView2(Action changed) { this.changed = changed; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        // The address that the last navigation could not reach, or null.
        internal string Unreached { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<object> WindowCloseRequested;

        /// <summary>
        /// Every script returns the text "null" here, unlike WebView2, which returns the script's
        /// result as JSON. As a result, TryBack gives false and CanLeave always allows leaving.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) { return Task.FromResult("null"); }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(Guid.NewGuid().ToString()); }
        public void PostWebMessageAsJson(string webMessageAsJson) { }

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            int status = 0;
            // Any request failure leaves status at 0, which SuiteNavigationResponse shows as "No
            // connection".
            try { using (var response = await http.GetAsync(uri)) status = (int)response.StatusCode; }
            catch (Exception) { }
            var success = status >= 200 && status < 400;
            // Source changes even when the load fails, and Unreached records that address for the
            // control's painted notice.
            Source = uri; Unreached = success ? null : uri;
            changed();
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, HttpStatusCode = status });
        }
    }
}
