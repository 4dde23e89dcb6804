/*
 * Hosts a web app in a WinForms window through WebView2 and keeps the view on the site's own
 * origin. Start runs when the form is first shown and again on Retry. It gets a WebView2
 * environment from SelbeTo.WebViewProfiles, passing AttachWebView and ResetWeb as callbacks. It
 * then injects a bridge script, wires the navigation, popup, permission and message handlers, and
 * loads the app route. Pages ask the host to act by posting id-tagged messages, and OnWebMessage
 * answers each with the same id. Closing goes through OnClose, which waits for
 * SelbeTo.WorkspaceCloseGuard before letting the form close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class AppWindow : Form
{
    private readonly AppDefinition app;
    private WebView2 web;
    private readonly Label status;
    private readonly string[] args;
    private readonly Button retry;
    private Button install;
    /// <summary>
    /// Set for the length of Start so that Shown and Retry cannot run two initializations at once;
    /// cleared in Start's finally.
    /// </summary>
    private bool starting;
    /// <summary>
    /// Set while OnClose awaits the close guard; any close attempt made meanwhile is cancelled
    /// without asking again.
    /// </summary>
    private bool closing;
    private bool mayClose;
    /// <summary>
    /// Trusted compares this against GetLeftPart(Authority), which is scheme plus host plus any
    /// non-default port with no trailing slash, so the value must keep that shape. Start resets it
    /// before each attempt.
    /// </summary>
    private string origin = "https://mrtechiq.com";

    internal AppWindow(AppDefinition definition, string[] launchArgs)
    {
        app = definition; args = launchArgs;
        Text = app.name; Size = new Size(1280, 860); MinimumSize = new Size(360, 540);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        web = new WebView2 { Dock = DockStyle.Fill };
        status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
        retry = new Button { Text = "Retry / إعادة المحاولة", Dock = DockStyle.Bottom, Height = 44, Visible = false };
        Controls.Add(web); Controls.Add(status); Controls.Add(retry);
        // A fresh control is swapped in before retrying, so initialization never starts on a
        // control that already holds a CoreWebView2.
        retry.Click += async (s, e) => { if (starting) return; ResetWeb(); await Start(); };
        Shown += async (s, e) => await Start();
        FormClosing += OnClose;
    }

    /// <summary>
    /// Index 0 puts the new view first in z-order among the docked controls. The status label and
    /// Retry button are then raised above it so error UI stays visible. The old control is disposed
    /// only after the new one is in place.
    /// </summary>
    private void ResetWeb()
    {
        var old = web;
        web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(web);
        Controls.SetChildIndex(web, 0);
        status.BringToFront();
        retry.BringToFront();
        old.Dispose();
    }

    /// <summary>
    /// Accepts an absolute URI without user info when its authority equals origin. While origin is
    /// https, it also accepts any https URI on the default port whose host is the bare or www form
    /// of the site host. For example, the www host on port 443 passes, but the same host on port
    /// 8443 fails both tests.
    /// </summary>
    private bool Trusted(string value)
    {
        Uri uri;
        return Uri.TryCreate(value, UriKind.Absolute, out uri) && String.IsNullOrEmpty(uri.UserInfo) && (uri.GetLeftPart(UriPartial.Authority) == origin || (origin.StartsWith("https:") && uri.Scheme == "https" && uri.IsDefaultPort && (uri.Host == "mrtechiq.com" || uri.Host == "www.mrtechiq.com")));
    }

    /// <summary>
    /// The telegram flag is fixed per popup from its opening URL, so only popups opened on the
    /// oauth host may keep navigating there.
    /// </summary>
    private bool PopupAllowed(string value, bool telegram)
    {
        Uri uri;
        return value == "about:blank" || Trusted(value) || (telegram && Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.IsDefaultPort && String.IsNullOrEmpty(uri.UserInfo) && uri.Host == "oauth.telegram.org");
    }

    private async Task Start()
    {
        if (starting) return;
        // Disposing the install button left by an earlier failed attempt also removes it from the
        // form.
        starting = true; retry.Visible = false; status.Visible = false; install?.Dispose();
        try
        {
            origin = "https://mrtechiq.com";
            // The returned environment is reused for popups, so they share the main view's
            // profile.
            var env = await SelbeTo.WebViewProfiles.Initialize(app.id, null, null, AttachWebView, ResetWeb);
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            SelbeTo.WebViewEditing.Configure(web, Trusted, false);
            web.CoreWebView2.ProcessFailed += OnProcessFailed;
            // The script acts only in the top frame on the listed origins. Each request stores its
            // resolve and reject callbacks under a new string id. A reply carrying an unknown id
            // is ignored, and a reply with an error field rejects the promise. The two frozen
            // objects are announced by their ready events.
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{if(window.top!==window||!['https://mrtechiq.com','https://www.mrtechiq.com','"+origin+"'].includes(location.origin))return;const pending=new Map();let next=0;chrome.webview.addEventListener('message',e=>{const p=pending.get(e.data.id);if(!p)return;pending.delete(e.data.id);e.data.error?p.reject(Error(e.data.error)):p.resolve(e.data.value);});window.SelbeToHost=Object.freeze({platform:'windows',requestClose:()=>new Promise((resolve,reject)=>{const id=String(++next);pending.set(id,{resolve,reject});chrome.webview.postMessage({id,type:'workspace-close'});})});window.dispatchEvent(new Event('seldavan-native-host-ready'));window.SeldaVanExternalAuth=Object.freeze({clientId:'suite-windows',open:url=>new Promise((resolve,reject)=>{const id=String(++next);pending.set(id,{resolve,reject});chrome.webview.postMessage({id,type:'external-auth',url});})});window.dispatchEvent(new Event('seldavan-external-auth-ready'));})();");
            web.CoreWebView2.WebMessageReceived += OnWebMessage;
            web.CoreWebView2.NavigationStarting += OnNavigationStarting;
            web.CoreWebView2.NewWindowRequested += async (s, e) =>
            {
                // Handled suppresses WebView2's own window. Popups the user did not initiate are
                // dropped, and user-initiated ones that fail PopupAllowed go to the system
                // browser.
                e.Handled = true;
                Uri target;
                bool telegram = Uri.TryCreate(e.Uri, UriKind.Absolute, out target) && target.Scheme == "https" && target.IsDefaultPort && String.IsNullOrEmpty(target.UserInfo) && target.Host == "oauth.telegram.org";
                if (!e.IsUserInitiated || !PopupAllowed(e.Uri, telegram))
                {
                    if (e.IsUserInitiated) External(e.Uri);
                    return;
                }
                // The deferral keeps the request open across the await so NewWindow can still be
                // assigned. It is completed in finally even if initialization throws.
                var deferral = e.GetDeferral();
                try
                {
                    var popup = new Form
                    {
                        Text = (telegram ? "Telegram · " : "") + app.name,
                        Size = telegram ? new Size(540, 660) : new Size(1000, 800),
                        StartPosition = FormStartPosition.CenterParent
                    };
                    var child = new WebView2 { Dock = DockStyle.Fill };
                    popup.Controls.Add(child);
                    popup.Show(this);
                    await child.EnsureCoreWebView2Async(env);
                    SelbeTo.WebViewEditing.Configure(child, Trusted, false);
                    e.NewWindow = child.CoreWebView2;
                    child.CoreWebView2.WindowCloseRequested += (sender, eventArgs) => popup.Close();
                    child.CoreWebView2.NavigationStarting += (sender, eventArgs) =>
                    {
                        if (!PopupAllowed(eventArgs.Uri, telegram)) { eventArgs.Cancel = true; if (eventArgs.IsUserInitiated) External(eventArgs.Uri); }
                    };
                    child.CoreWebView2.PermissionRequested += (sender, eventArgs) =>
                    {
                        // Decisions are not kept in the profile. Apart from clipboard reads
                        // handled by WebViewEditing, every popup permission is denied.
                        eventArgs.SavesInProfile = false;
                        if (SelbeTo.WebViewEditing.HandleClipboardRead(eventArgs, child.CoreWebView2.Source, Trusted))
                            return;
                        eventArgs.State = CoreWebView2PermissionState.Deny;
                    };
                    child.CoreWebView2.NewWindowRequested += (sender, eventArgs) =>
                    {
                        // Popups from a popup never open in the app.
                        eventArgs.Handled = true; if (eventArgs.IsUserInitiated) External(eventArgs.Uri);
                    };
                    popup.FormClosed += (sender, eventArgs) => child.Dispose();
                }
                finally { deferral.Complete(); }
            };
            web.CoreWebView2.PermissionRequested += OnPermissionRequested;
            web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            // A route of "/app" yields "/app?standalone=1", while "/app?x=1" yields
            // "/app?x=1&standalone=1".
            web.Source = new Uri(origin + app.route + (app.route.Contains("?") ? "&" : "?") + "standalone=1");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            status.Visible = true;
            status.BringToFront();
            status.Text = "Microsoft WebView2 is required. Install it from Microsoft, then reopen this application.";
            // Retry is also shown so the user can start again after installing the runtime.
            install = new Button { Text = "Install Microsoft WebView2", AutoSize = true, Dock = DockStyle.Bottom }; install.Click += (a, b) => External("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); Controls.Add(install); retry.Visible = true;
        }
        catch (Exception exception) { status.Visible = true; status.BringToFront(); retry.BringToFront(); status.Text = "Could not open " + app.name + ". / تعذر فتح التطبيق.\n" + exception.Message; retry.Visible = true; }
        finally { starting = false; }
    }

    /// <summary>
    /// The first call cancels the close and asks the guard asynchronously. On approval, mayClose
    /// lets the repeated Close pass straight through. If no CoreWebView2 was ever created, the form
    /// closes without asking.
    /// </summary>
    private async void OnClose(object sender, FormClosingEventArgs e)
    {
        if (mayClose || web.CoreWebView2 == null) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        try
        {
            if (await SelbeTo.WorkspaceCloseGuard.CanLeave(web.CoreWebView2))
            {
                mayClose = true;
                Close();
            }
        }
        finally { closing = false; }
    }

    private static void External(string value)
    {
        // Only https and mailto URIs are handed to the shell; anything else is silently ignored.
        Uri uri; if (Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == "https" || uri.Scheme == "mailto")) Process.Start(new ProcessStartInfo(value) { UseShellExecute = true });
    }

    private Task AttachWebView(CoreWebView2Environment e) { return web.EnsureCoreWebView2Async(e); }

    /// <summary>
    /// Retry rebuilds the control, and the profile's stored data is left in place.
    /// </summary>
    private void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e) { status.Text = "The app stopped. Retry to reopen it; saved browser data is retained. / توقف التطبيق. أعد المحاولة لفتحه مع الاحتفاظ بالبيانات."; status.Visible = true; retry.Visible = true; status.BringToFront(); retry.BringToFront(); }

    private void OnWebMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only messages from the current top-level document on an accepted origin are handled.
        if (!Trusted(e.Source) || e.Source != web.CoreWebView2.Source) return;
        string id = null;
        var serializer = new JavaScriptSerializer();
        try
        {
            var message = serializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            // The reply is posted before Close, which still passes through OnClose and its guard.
            if (message.ContainsKey("type") && (string)message["type"] == "workspace-close") { id = (string)message["id"]; web.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new { id = id, value = true })); Close(); return; }
            if (!message.ContainsKey("type") || (string)message["type"] != "external-auth") return;
            id = (string)message["id"];
            var url = (string)message["url"];
            // The second argument is true only while the app is served from the local loopback
            // origin. A rejected URL throws, and the catch replies with an error under the
            // request's id.
            if (!SelbeTo.WebViewProfiles.ExternalAuthAllowed(url, origin == "http://127.0.0.1:8088")) throw new InvalidOperationException("invalid_auth_url");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            web.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new { id = id, value = true }));
        }
        catch { if (id != null) web.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new { id = id, error = "external_auth_failed" })); }
    }

    /// <summary>
    /// about:blank is let through for blank frames and popups.
    /// </summary>
    private void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e) { if (!Trusted(e.Uri) && e.Uri != "about:blank") { e.Cancel = true; if (e.IsUserInitiated) External(e.Uri); } }

    /// <summary>
    /// Requests that are not clipboard reads keep their default state only when they come from an
    /// accepted URI and are user-initiated; all others are denied.
    /// </summary>
    private void OnPermissionRequested(object s, CoreWebView2PermissionRequestedEventArgs e) { e.SavesInProfile = false; if (SelbeTo.WebViewEditing.HandleClipboardRead(e, web.CoreWebView2.Source, Trusted)) return; if (!Trusted(e.Uri) || !e.IsUserInitiated) e.State = CoreWebView2PermissionState.Deny; }

    /// <summary>
    /// A successful navigation, including one after Retry, hides the error UI.
    /// </summary>
    private void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e) { status.Visible = !e.IsSuccess; retry.Visible = !e.IsSuccess; if (!e.IsSuccess) status.Text = "Could not connect. Check your connection and retry. / تعذر الاتصال. تحقق من الإنترنت ثم أعد المحاولة."; }
}
