/*
 * Hosts a WebView2 browser in a WinForms window with a toolbar and a recovery panel, aimed at a
 * target origin that TargetEndpointResolver derives from the launch arguments. The Load event runs
 * InitializeSafely, which calls Initialize to set up the core, inject bridge scripts, attach
 * handlers and navigate home. Shared flags (ready, initializing, processFailed,
 * autoFailoverAttempted, logoutPending) decide whether toolbar actions run and when the failure
 * panel replaces the browser. Page messages are routed by their type to the audio library, speech
 * engine, updater, launcher packages or NativeOutput, and each reply carries the request id.
 * Closing is deferred by OnClose until the page guard allows it and the audio library has drained.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SelbeTo;
using SelbeTo.Updates;

namespace LanleLia;

sealed class SuiteWindow : Form {
    readonly AudioLibraryHost audioLibrary;
    /// <summary>
    /// Win32 call that sets the capture affinity of the window handle; this class passes 0x11 or 0
    /// and ignores the returned bool.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    /// <summary>
    /// Every trust decision in this class goes through this one predicate: navigation, frames,
    /// permissions, page messages and resource interception.
    /// </summary>
    bool IsTrusted(string url) => NavigationPolicy.Trusted(url);

    void RefreshTarget(bool rewriteLastUrlOnOriginChange = true) {
        resolvedTarget = TargetEndpointResolver.Resolve(launchArgs);
        homeUrl = AppFlavor.Home(resolvedTarget.Origin);
        var newOrigin = resolvedTarget.Origin;
        if (rewriteLastUrlOnOriginChange && Uri.TryCreate(lastUrl, UriKind.Absolute, out var previous)) {
            // GetLeftPart(Authority) yields scheme, host and any non-default port. The comparison
            // ignores case, so a change only in letter case leaves lastUrl untouched.
            if (!string.Equals(previous.GetLeftPart(UriPartial.Authority), newOrigin, StringComparison.OrdinalIgnoreCase))
                lastUrl = newOrigin + previous.PathAndQuery;
        } else if (string.IsNullOrWhiteSpace(lastUrl)) lastUrl = homeUrl;
    }

    readonly BundledSpeechEngine speech = new();
    readonly NativeAppUpdates appUpdates;
    /// <summary>
    /// Incremented on every NavigationStarting. A speech reply is posted only if the value it
    /// captured still matches, so late results never reach a newer document.
    /// </summary>
    int speechNavigationEpoch;
    WebView2 browser = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The 45 second load watchdog starts on Load and restarts on each trusted navigation start. It
    /// is stopped on completion or failure, and its Tick shows the timeout screen.
    /// </summary>
    readonly System.Windows.Forms.Timer loadTimer = new() { Interval = 45000 };
    bool initializing, initializationFailed, processFailed, logoutPending, arabic, autoFailoverAttempted;
    readonly string[] launchArgs;
    ResolvedTarget resolvedTarget;
    readonly Label failureText = new() { AutoSize = true, MaximumSize = new(520, 0), Font = new("Segoe UI", 12) };
    readonly ToolTip tooltips = new();
    readonly Button projects = new() { Text = "\uE8B7", Width = 40, Font = new("Segoe MDL2 Assets", 12), AccessibleName = "مشاريعي / My Projects" };
    readonly Button account = new() { Text = "\uE77B", Width = 40, Font = new("Segoe MDL2 Assets", 12), AccessibleName = "الحساب / Account" };
    readonly Button logout = new() { Text = "Sign out", Width = 62 };
    readonly Button back = new() { Text = "‹", Width = 42, AccessibleName = "رجوع / Back" };
    readonly Button home = new() { Text = "⌂", Width = 42, AccessibleName = "الرئيسية / Home" };
    readonly Button retry = new() { Text = "Retry / إعادة المحاولة", AutoSize = true };
    readonly Label status = new() { AutoSize = true, ForeColor = Color.FromArgb(41, 65, 115) };
    readonly Panel unavailable = new() { Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(245, 247, 252) };
    readonly StandaloneApps standalone = new();
    /// <summary>
    /// Created once with ??= in Initialize and reused when the browser control is rebuilt. Its post
    /// callback reads browser.CoreWebView2 at send time, so it always targets the current control.
    /// </summary>
    LauncherPackages? packages;
    /// <summary>
    /// Rebuilt by each Initialize and disposed by Retry before a new browser is created. Its Epoch
    /// tags replies to generic page requests.
    /// </summary>
    NativeOutput? output;
    bool audioDrained;
    /// <summary>
    /// mayClose lets OnClose skip the page leave-guard. closing blocks overlapping close attempts
    /// while the guard or audio shutdown is awaited.
    /// </summary>
    bool ready, closing, mayClose;
    string homeUrl = NavigationPolicy.Home, lastUrl = NavigationPolicy.Home;
    internal SuiteWindow(string[]? args = null) {
        launchArgs = args ?? Array.Empty<string>();
        resolvedTarget = TargetEndpointResolver.Resolve(launchArgs);
        homeUrl = lastUrl = AppFlavor.Home(resolvedTarget.Origin);
        // The updater gets callbacks rather than values: the current language, the page
        // leave-guard, and an exit action that sets mayClose so OnClose will not ask the page
        // again.
        appUpdates = new(this, "english_master", "English Master", "1.1.16", "/BuildYourBusiness/downloads/EnglishMaster-{version}-win-x64-setup.exe",
            Path.Combine(AppContext.BaseDirectory, "update-publisher.spki"), () => arabic,
            CanLeave, () => { mayClose = true; Close(); });
        audioLibrary = new AudioLibraryHost(this, () => arabic);
        // The form starts fully transparent. It becomes visible on DOMContentLoaded of a trusted
        // page, on a displayable NavigationCompleted, or in ShowFailure.
        Text = "English Master"; Opacity = 0; Size = new(1280, 860); MinimumSize = new(380, 580);
        StartPosition = FormStartPosition.CenterScreen; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45, Padding = new(8, 5, 8, 5),
            WrapContents = false, BackColor = Color.White };
        foreach (var item in new[] { home, back, projects, account, logout }) { item.Height = 32; item.FlatStyle = FlatStyle.Flat;
            item.FlatAppearance.BorderSize = 0; item.BackColor = Color.FromArgb(238, 243, 252); bar.Controls.Add(item); }
        status.Margin = new(12, 7, 0, 0); bar.Controls.Add(status);
        // Keep the recovery affordance visible when a portrait window is shorter than its text
        // rather than vertically docking it beyond the visible client area.
        var offline = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new(30), Anchor = AnchorStyles.None };
        offline.Controls.Add(failureText); offline.Controls.Add(retry);
        unavailable.Controls.Add(offline);
        // Centers the recovery panel but clamps both offsets at 0, so it is never placed above or
        // left of the client area. For example, a 300 px tall panel holding a 400 px tall group
        // gives y = max(0, -50) = 0.
        unavailable.Resize += (_, _) => offline.Location = new(Math.Max(0, (unavailable.Width - offline.Width) / 2),
            Math.Max(0, (unavailable.Height - offline.Height) / 2));
        Controls.Add(browser); Controls.Add(unavailable); Controls.Add(bar);
        // Back is disabled while it runs so repeated clicks cannot start overlapping history
        // moves. The finally block re-enables it only if the browser is ready.
        back.Click += async (_, _) => { if (!ready || !back.Enabled) return; back.Enabled = false; try {
            // A back move handled by SuiteBackNavigation, or a page that refuses to be left, ends
            // the click here.
            if (await SuiteBackNavigation.TryBack(browser.CoreWebView2) || !await CanLeave()) return;
            // Asks the page script for its history state. The ?. chain makes the script return the
            // JSON text "null" when the hook is absent, which parses to a non-object and skips the
            // guarded branch.
            var raw = await browser.CoreWebView2.ExecuteScriptAsync("window.SeldaVanNavigation?.prepareHistoryBack?.()||null");
            // A guarded page reports that an extra history entry guards it, so history.go(-2)
            // steps over that entry as well. Without an earlier entry, the click goes home on a
            // freshly resolved origin.
            using (var state = JsonDocument.Parse(raw)) if (state.RootElement.ValueKind == JsonValueKind.Object && state.RootElement.TryGetProperty("guarded", out var guarded) && guarded.ValueKind == JsonValueKind.True) {
                if (state.RootElement.TryGetProperty("hasPrevious", out var previous) && previous.ValueKind == JsonValueKind.True)
                    await browser.CoreWebView2.ExecuteScriptAsync("history.go(-2)");
                else { RefreshTarget(); browser.CoreWebView2.Navigate(homeUrl); }
                return;
            }
            if (browser.CoreWebView2.CanGoBack) browser.GoBack(); else { RefreshTarget(); browser.CoreWebView2.Navigate(homeUrl); }
            } catch { return; } finally { if (!IsDisposed) back.Enabled = ready; }
        };
        // Clearing autoFailoverAttempted lets the next failed load try one more origin
        // re-resolution.
        home.Click += async (_, _) => { if (ready && await CanLeave()) { autoFailoverAttempted = false; RefreshTarget(); browser.CoreWebView2.Navigate(homeUrl); } };
        tooltips.SetToolTip(account, "الحساب / Account");
        tooltips.SetToolTip(projects, "مشاريعي / My Projects");
        projects.Click += async (_, _) => { if (ready && await CanLeave())
            browser.CoreWebView2.Navigate(new Uri(new Uri(homeUrl), "user-portal.php?suite=1").AbsoluteUri); };
        account.Click += async (_, _) => { if (ready && await CanLeave())
            browser.CoreWebView2.Navigate(new Uri(new Uri(homeUrl), "account.php?suite=1").AbsoluteUri); };
        // Logout is two steps: navigate home, then the NavigationCompleted handler clicks the
        // page's logout button once a successful load finishes.
        logout.Click += async (_, _) => { if (ready && await CanLeave()) { logoutPending = true; browser.CoreWebView2.Navigate(homeUrl); } };
        // Retry is ignored during initialization. After a failed start, a crashed process, or a
        // missing core, it rebuilds the WebView2 control and reinitializes. Otherwise it reloads
        // lastUrl, and NavigationCompleted or ShowFailure re-enables the button.
        retry.Click += async (_, _) => { if (initializing) return; autoFailoverAttempted = false; RefreshTarget();
            if (initializationFailed || processFailed || browser.CoreWebView2 is null) {
                output?.Dispose(); output = null;
                var previous = browser;
                browser = new WebView2 { Dock = DockStyle.Fill };
                // The new control is added and moved to z-index 0 before the old one is disposed,
                // so the form always holds a browser control.
                Controls.Add(browser); Controls.SetChildIndex(browser, 0); previous.Dispose();
                await InitializeSafely();
            }
            else { retry.Enabled = false; browser.CoreWebView2.Navigate(lastUrl); }
        };
        loadTimer.Tick += (_, _) => { loadTimer.Stop(); ShowFailure("استغرق الاتصال وقتاً طويلاً. أعد المحاولة.\nThe connection timed out. Retry when connected."); };
        // The watchdog starts before initialization, so a start that never navigates still ends on
        // the timeout screen. Update startup runs only after initialization has returned or
        // failed.
        Load += async (_, _) => { loadTimer.Start(); await InitializeSafely(); await appUpdates.Startup(); };
        FormClosing += OnClose; FormClosed += (_, _) => { loadTimer.Stop(); loadTimer.Dispose(); speech.Dispose(); appUpdates.Dispose(); };
    }
    /// <summary>
    /// Switches the window to the recovery panel and makes the form visible even if no page ever
    /// loaded. The default heading follows the last language reported by the page.
    /// </summary>
    void ShowFailure(string message, string? heading = null) {
        if (IsDisposed) return;
        // A rejected launch can occur before the first successful navigation. Reveal the same
        // controlled recovery screen used by a later Retry instead of leaving an invisible form.
        Opacity = 1; retry.Enabled = true;
        loadTimer.Stop(); failureText.Text = message; status.Text = heading ?? (arabic ? "التطبيق غير متاح" : "App unavailable"); browser.Visible = false;
        unavailable.Visible = true; unavailable.BringToFront();
    }
    /// <summary>
    /// The initializing flag blocks reentry from Retry or Load. ready is cleared so toolbar
    /// handlers do nothing until a navigation completes. A missing runtime gets its own message,
    /// and other non-OOM exceptions show their type name. Retry is always re-enabled at the end
    /// unless the form is disposed.
    /// </summary>
    async Task InitializeSafely() {
        if (initializing || IsDisposed) return;
        initializing = true; initializationFailed = false; processFailed = false; ready = false; retry.Enabled = false; status.Text = string.Empty;
        try { await Initialize(); }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { initializationFailed = true;
            ShowFailure("يلزم Microsoft Edge WebView2 Runtime لتشغيل التطبيق.\nInstall Microsoft Edge WebView2 Runtime, then retry."); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { initializationFailed = true;
            ShowFailure($"تعذّر بدء نافذة التطبيق. أغلق النسخ الأخرى وأعد المحاولة.\nCould not initialize the browser. Close other app instances and retry.\n{ex.GetType().Name}"); }
        finally { initializing = false; if (!IsDisposed) retry.Enabled = true; }
    }
    bool IsDownload(string? url) => IsTrusted(url) || (url?.StartsWith("blob:", StringComparison.Ordinal) == true && IsTrusted(url[5..]));
    async Task Initialize() {
        // The profile helper receives a callback that binds the current browser to an environment
        // and one that swaps in a fresh WebView2 control. The returned environment is reused for
        // sign-in popups.
        var environment = await WebViewProfiles.Initialize("english_master", WebViewRuntime.BrowserFolder(),
            null,
            async environment => await browser.EnsureCoreWebView2Async(environment), () => {
                var previous = browser;
                browser = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(browser); Controls.SetChildIndex(browser, 0); previous.Dispose();
            });
        // Handlers below close over this core instance, and NavigationCompleted compares it with
        // browser.CoreWebView2 to ignore a core whose control has since been replaced.
        var core = browser.CoreWebView2;
        core.Settings.AreHostObjectsAllowed = false; core.Settings.AreDevToolsEnabled = false; core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        output = new NativeOutput(this, core, IsTrusted);
        // Disposes the output and package objects when the form closes.
        FormClosed += (_, _) => { output?.Dispose(); packages?.Dispose(); };
        packages ??= new LauncherPackages(message => { if (!IsDisposed) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message)); }, null, null, null, () => resolvedTarget.Origin);
        WebViewEditing.Configure(browser, IsTrusted);
        // Permissions are not stored in the profile unless they qualify as batch workflow.
        // Clipboard reads are handled first. A microphone request on one of the two English-tool
        // pages of a trusted source is allowed without a user gesture and remembered. Any other
        // trusted, user-initiated request gets WebView2's default handling, and everything else is
        // denied, such as a trusted camera request with no gesture.
        core.PermissionRequested += (_, e) => {
            e.SavesInProfile = false;
            if (WebViewEditing.HandleClipboardRead(e, core.Source, IsTrusted)) return;
            bool batchWorkflow = e.PermissionKind == CoreWebView2PermissionKind.Microphone &&
                IsTrusted(core.Source) && Uri.TryCreate(core.Source, UriKind.Absolute, out var localPage) &&
                localPage.AbsolutePath is "/BuildYourBusiness/tools/english-master.php" or "/LanleLia/tools/english-master.php";
            if (batchWorkflow) e.SavesInProfile = true;
            e.State = IsTrusted(e.Uri) && (e.IsUserInitiated || batchWorkflow) ? CoreWebView2PermissionState.Default : CoreWebView2PermissionState.Deny;
        };
        // A crashed renderer clears ready, so toolbar actions stop, and sets processFailed, so
        // Retry rebuilds the control instead of navigating.
        core.ProcessFailed += (_, e) => { ready = false; processFailed = true; ShowFailure("توقفت نافذة المتصفح. يمكنك إعادة تشغيلها دون حذف بيانات الحساب.\nBrowser process stopped. Retry to reopen it; account data is retained."); };
        // The audio library page is left on renderer failure and at every trusted navigation
        // start. Same-document source changes report a location change. It attaches only after a
        // successful load of this core with status 200–399 on a source accepted by EnglishSource.
        var libraryPage = new AudioLibraryPage(core);
        core.ProcessFailed += (_, _) => audioLibrary.Leave();
        core.NavigationStarting += (_, e) => { if (IsTrusted(e.Uri)) audioLibrary.Leave(); };
        core.SourceChanged += async (_, e) => { if (!e.IsNewDocument) await audioLibrary.LocationChanged(libraryPage); };
        core.NavigationCompleted += async (_, e) => { if (ReferenceEquals(core, browser.CoreWebView2) && e.IsSuccess && e.HttpStatusCode is >= 200 and < 400 && AudioLibraryHost.EnglishSource(core.Source)) await audioLibrary.Attach(libraryPage); };
        // Each origin-gated script is wrapped in an if on location.origin; Serialize turns the
        // origin into a quoted JavaScript string literal. The allowed origins are fixed when
        // Initialize runs, so a later RefreshTarget does not change them until the next
        // initialization.
        using (var stream = typeof(SuiteWindow).Assembly.GetManifestResourceStream("LanleLia.suite-bridge.js")!)
        using (var reader = new StreamReader(stream)) await core.AddScriptToExecuteOnDocumentCreatedAsync($"if(location.origin==={JsonSerializer.Serialize(new Uri(homeUrl).GetLeftPart(UriPartial.Authority))}||location.origin===\"http://127.0.0.1:8088\"||location.origin===\"http://localhost:8088\"||location.origin===\"https://quavezo.com\"||location.origin===\"https://www.quavezo.com\"){{{await reader.ReadToEndAsync()}}}");
        // The launcher bridge runs in every document without an origin check.
        using (var stream = typeof(SuiteWindow).Assembly.GetManifestResourceStream("LanleLia.launcher-bridge.js")!)
        using (var reader = new StreamReader(stream)) await core.AddScriptToExecuteOnDocumentCreatedAsync(await reader.ReadToEndAsync());
        using (var stream = typeof(SuiteWindow).Assembly.GetManifestResourceStream("LanleLia.bundled-speech-bridge.js")!)
        using (var reader = new StreamReader(stream)) await core.AddScriptToExecuteOnDocumentCreatedAsync($"if(location.origin==={JsonSerializer.Serialize(resolvedTarget.Origin)}||location.origin===\"http://127.0.0.1:8088\"||location.origin===\"http://localhost:8088\"||location.origin===\"https://quavezo.com\"||location.origin===\"https://www.quavezo.com\"){{{await reader.ReadToEndAsync()}}}");
        // This resource is optional: when the stream is null, the script is not registered.
        using (var stream = typeof(SuiteWindow).Assembly.GetManifestResourceStream("LanleLia.update-controls.js"))
        if (stream is not null) using (var reader = new StreamReader(stream)) await core.AddScriptToExecuteOnDocumentCreatedAsync(await reader.ReadToEndAsync());
        core.DOMContentLoaded += (_, _) => { if (!IsDisposed && IsTrusted(core.Source) && !unavailable.Visible) Opacity = 1; };
        // Every navigation cancels speech and advances the speech epoch. Untrusted targets are
        // cancelled and opened externally only when the user started them. Trusted ones reset
        // output, apply affinity 0x11 until the page reports its state, record lastUrl, and
        // restart the watchdog.
        core.NavigationStarting += (_, e) => { speech.Cancel(); speechNavigationEpoch++;
            if (!IsTrusted(e.Uri)) { e.Cancel = true; if (e.IsUserInitiated) OpenExternal(e.Uri); }
                else { output!.Reset(); SetWindowDisplayAffinity(Handle, 0x11); lastUrl = e.Uri; status.Text = string.Empty; loadTimer.Stop(); loadTimer.Start(); } };
        // Subframes may load trusted URLs, about:blank, or download URLs as IsDownload defines
        // them; everything else is cancelled.
        core.FrameNavigationStarting += (_, e) => { if (!IsTrusted(e.Uri) && e.Uri != "about:blank" && !IsDownload(e.Uri)) e.Cancel = true; };
        // Keep one trusted Suite window; bootstrap sign-in navigates this same WebView2.
        core.NewWindowRequested += async (_, e) => { e.Handled = true;
            if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out var auth)
                && auth.Scheme == Uri.UriSchemeHttps && auth.Host == "oauth.telegram.org"
                && auth.IsDefaultPort && string.IsNullOrEmpty(auth.UserInfo)) {
                // The deferral holds the request open while the popup's core is created, and
                // finally completes it even if creation throws.
                var deferral = e.GetDeferral();
                try {
                    var popup = new Form { Text = "Telegram · SeldaVan Suite", Size = new(540, 660), StartPosition = FormStartPosition.CenterParent };
                    var child = new WebView2 { Dock = DockStyle.Fill }; popup.Controls.Add(child); popup.Show(this);
                    await child.EnsureCoreWebView2Async(environment);
                    child.CoreWebView2.Settings.AreHostObjectsAllowed = false; child.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    e.NewWindow = child.CoreWebView2;
                    child.CoreWebView2.WindowCloseRequested += (_, _) => popup.Close();
                    // Because && binds tighter than ||, a popup navigation is cancelled when its
                    // URI cannot be parsed, or when it is neither the exact OAuth host nor
                    // trusted.
                    child.CoreWebView2.NavigationStarting += (_, args) => { if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var popupUri) || (popupUri.Scheme != Uri.UriSchemeHttps || popupUri.Host != "oauth.telegram.org" || !popupUri.IsDefaultPort || !string.IsNullOrEmpty(popupUri.UserInfo)) && !IsTrusted(args.Uri)) args.Cancel = true; };
                } finally { deferral.Complete(); }
            } else if (IsTrusted(e.Uri)) { if (await CanLeave()) core.Navigate(e.Uri); }
            else if (e.IsUserInitiated) OpenExternal(e.Uri); };
        // Completion sets ready and enables Back even when the load failed. On an undisplayable
        // result, the first failure re-resolves the target once and, if the origin changed,
        // reloads lastUrl, which RefreshTarget has already moved to the new origin. A second
        // failure, or an unchanged origin, shows the failure screen.
        core.NavigationCompleted += async (_, e) => { loadTimer.Stop(); ready = true; back.Enabled = true;
            if (!SuiteNavigationResponse.CanDisplay(IsTrusted(core.Source), e.IsSuccess, e.HttpStatusCode)) {
                if (!autoFailoverAttempted) {
                    autoFailoverAttempted = true;
                    var previous = resolvedTarget.Origin; RefreshTarget();
                    if (!string.Equals(previous, resolvedTarget.Origin, StringComparison.OrdinalIgnoreCase)) { core.Navigate(lastUrl); return; }
                }
                var (heading, message) = SuiteNavigationResponse.Failure(e.HttpStatusCode, arabic);
                ShowFailure(message, heading); return;
            }
            // A displayable load resets the one-shot failover, shows the browser and installs the
            // page bridge. It then performs a pending logout only for a successful status below
            // 400.
            autoFailoverAttempted = false;
            browser.Visible = true; unavailable.Visible = false; retry.Enabled = true; Opacity = 1; status.Text = "";
            await InstallPageBridge();
            if (logoutPending && e.IsSuccess && e.HttpStatusCode < 400) {
                logoutPending = false; await core.ExecuteScriptAsync("document.querySelector(\"button[name=logout]\")?.click()"); } };
        // Recorded speech under either path prefix is served from the local recordings store. The
        // store is opened on the thread pool with the method and any Range header. A null reply
        // lets the request continue normally, and an exception becomes an empty 404.
        core.AddWebResourceRequestedFilter("*/BuildYourBusiness/assets/english-master/speech-recorded/*", CoreWebView2WebResourceContext.All);
        core.AddWebResourceRequestedFilter("*/LanleLia/assets/english-master/speech-recorded/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += async (_, e) => { if (!IsTrusted(e.Request.Uri)) return; var uri = new Uri(e.Request.Uri);
            if (!uri.AbsolutePath.Contains("/assets/english-master/speech-recorded/", StringComparison.Ordinal)) return;
            var deferral = e.GetDeferral();
            try { var method=e.Request.Method; var range=e.Request.Headers.Contains("Range")?e.Request.Headers.GetHeader("Range"):null;
                var reply=await Task.Run(()=>audioLibrary.Recordings.Open(uri.AbsolutePath, method, range));
                if(reply!=null) e.Response=core.Environment.CreateWebResourceResponse(reply.Body, reply.Status, reply.Reason, reply.Headers);
            } catch { e.Response=core.Environment.CreateWebResourceResponse(Stream.Null, 404, "Not Found", "Content-Length: 0"); }
            finally { deferral.Complete(); } };
        core.AddWebResourceRequestedFilter("*/BuildYourBusiness/assets/english-master/pronunciation/*", CoreWebView2WebResourceContext.All);
        core.AddWebResourceRequestedFilter("*/LanleLia/assets/english-master/pronunciation/*", CoreWebView2WebResourceContext.All);
        // Only these five exact file names are served from the app's speech/pronunciation folder.
        // For example, ".../pronunciation/vocab-v1.json" gives the name "vocab-v1.json" and an
        // application/json type, while "x/vocab-v1.json" is not on the list and goes to the
        // network. A missing file also falls through. Cached responses last 31536000 seconds,
        // which is 365 days.
        core.WebResourceRequested += (_, e) => { if (!IsTrusted(e.Request.Uri)) return;
            var uri=new Uri(e.Request.Uri); var root=new[]{"/BuildYourBusiness/assets/english-master/pronunciation/","/LanleLia/assets/english-master/pronunciation/"}.FirstOrDefault(value=>uri.AbsolutePath.StartsWith(value,StringComparison.Ordinal)); if(root==null) return;
            var name=uri.AbsolutePath[root.Length..]; string[] safe=["vocab-v1.json","lexicon-v1.json","regressor-v1.json","MODEL-LICENSE.txt","CMUDICT-LICENSE.txt"]; if(!safe.Contains(name)) return;
            var path=Path.Combine(AppContext.BaseDirectory,"speech","pronunciation",name);
            if(File.Exists(path)) e.Response=core.Environment.CreateWebResourceResponse(File.OpenRead(path),200,"OK","Content-Type: "+(name.EndsWith(".json")?"application/json":"text/plain")+"; charset=utf-8\r\nCache-Control: private, max-age=31536000"); };
        // Every download is cancelled and marked handled.
        core.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
        // Host objects are disabled; only this exact web-message protocol reaches native state.
        core.WebMessageReceived += async (_, e) => {
            // The sender must be trusted and on the same path as the current document, with query
            // and fragment ignored. The output epoch is captured before any await, so replies to a
            // request that outlived a reset are dropped. Message types are tried in a fixed order,
            // and anything unmatched with a string id goes to NativeOutput.
            string? id = null; int epoch;
            if (!IsTrusted(e.Source) || new Uri(e.Source).GetLeftPart(UriPartial.Path) != new Uri(core.Source).GetLeftPart(UriPartial.Path)) return;
            epoch = output!.Epoch;
            try {
                using var document = JsonDocument.Parse(e.WebMessageAsJson);
                var message = document.RootElement;
                if (message.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String &&
                    type.GetString() is "audio-library-command" or "audio-library-life") {
                    await audioLibrary.Message(libraryPage, e.Source, message);
                    return;
                }
                // Speech actions are accepted only from the two English-tool pages. A missing id
                // leaves id null, so the failure gets no reply. Unknown actions throw
                // InvalidOperationException, whose message is sent back to the page.
                if (message.TryGetProperty("type", out var speechType) && speechType.GetString()?.StartsWith("speech-", StringComparison.Ordinal) == true) {
                    var path = new Uri(core.Source).AbsolutePath;
                    bool allowed = path is "/BuildYourBusiness/tools/english-master.php" or "/LanleLia/tools/english-master.php";
                    if (!allowed) return;
                    id = message.GetProperty("id").GetString()!;
                    var speechNavigation = speechNavigationEpoch;
                    object? value;
                    switch (speechType.GetString()) {
                        case "speech-prepare": await speech.Prepare(); value = true; break;
                        case "speech-infer": value = await speech.InferPronunciation(message.GetProperty("pcm16Base64").GetString() ?? "",
                            message.GetProperty("sampleRate").GetInt32()); break;
                        case "speech-cancel": speech.Cancel(); value = true; break;
                        case "speech-licenses": ShowSpeechLicenses(); value = true; break;
                        case "speech-synthesize": value = await speech.Synthesize(message.GetProperty("text").GetString() ?? "",
                            message.GetProperty("lang").GetString() ?? "en", message.GetProperty("voice").GetString() ?? "",
                            message.GetProperty("rate").GetDouble()); break;
                        default: throw new InvalidOperationException("unknown_speech_action");
                    }
                    // Model initialization is asynchronous. Never let a completion from a navigated
                    // document reach the new page, even if it happens to reuse an ordinary id.
                    if (speechNavigation == speechNavigationEpoch && !IsDisposed)
                        core.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, value }));
                    return;
                }
                // The update check is fire-and-forget. The page is answered true at once, without
                // waiting for the result.
                if (message.TryGetProperty("type", out var updateType) && updateType.GetString() == "app-update-check") {
                    id = message.GetProperty("id").GetString();
                    _ = appUpdates.Check(true);
                    core.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, value = true }));
                    return;
                }
                if (message.TryGetProperty("type", out var closeType) && closeType.GetString() == "workspace-close") {
                    // Complete the editor request before entering WebView2's document-unload path;
                    // some WebView2 versions never deliver a response for a request that survives unload.
                    id = message.GetProperty("id").GetString();
                    core.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, value = true }));
                    Close();
                    return;
                }
                // The URL must pass the profile's external-auth rule for the local or remote
                // target; otherwise the page receives "invalid_auth_url". An accepted URL opens
                // through the shell.
                if (message.TryGetProperty("type", out var authType) && authType.GetString() == "external-auth") {
                    id = message.GetProperty("id").GetString(); var authUrl = message.GetProperty("url").GetString() ?? "";
                    if (!WebViewProfiles.ExternalAuthAllowed(authUrl, resolvedTarget.IsLocal)) throw new InvalidOperationException("invalid_auth_url");
                    Process.Start(new ProcessStartInfo(authUrl) { UseShellExecute = true });
                    core.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, value = true })); return;
                }
                // Page state sets capture protection and the interface language. Only "ar" selects
                // Arabic, and a missing or other language selects English, which changes labels,
                // failure headings and the updater's language callback.
                if (message.TryGetProperty("type", out var pageType) && pageType.GetString() == "suite-page") {
                    // Local (127.0.0.1) tools send their own state; this is the trusted-origin
                    // equivalent of the demo body class and must not require host objects.
                    var protect = message.TryGetProperty("demo", out var demo) && demo.ValueKind == JsonValueKind.True;
                    SetWindowDisplayAffinity(Handle, protect ? 0x11u : 0);
                    var nextArabic = message.TryGetProperty("language", out var lang) && lang.GetString() == "ar";
                    arabic = nextArabic; account.AccessibleName = nextArabic ? "الحساب" : "Account";
                    projects.AccessibleName = nextArabic ? "مشاريعي" : "My Projects";
                    tooltips.SetToolTip(account, account.AccessibleName); tooltips.SetToolTip(projects, projects.AccessibleName);
                    logout.Text = nextArabic ? "خروج" : "Sign out"; retry.Text = nextArabic ? "إعادة المحاولة" : "Retry";
                    return;
                }
                // Launcher requests need a launcher page and an id, or they are ignored without a
                // reply. Standalone apps run separately, and a result whose "ok" is true is
                // replaced by a merge with the package snapshot. Other apps go to the package
                // manager, and catalog, install or uninstall results are merged with the
                // standalone entries.
                if (message.TryGetProperty("type", out var launcherType) && launcherType.GetString()?.StartsWith("launcher-", StringComparison.Ordinal) == true) {
                    if (!NavigationPolicy.Launcher(core.Source) || !message.TryGetProperty("id", out var launcherId)) return;
                    id = launcherId.GetString();
                    var requestType = message.GetProperty("type").GetString() ?? "";
                    var app = message.TryGetProperty("app", out var appIdValue) ? appIdValue.GetString() ?? "" : "";
                    object? value;
                    if (standalone.Has(app)) {
                        value = await standalone.Execute(requestType, app);
                        if (JsonSerializer.SerializeToElement(value).GetProperty("ok").GetBoolean())
                            value = standalone.Merge(new { packages = packages!.Snapshot() });
                    } else {
                        value = await packages!.Execute(message);
                        if (requestType is "launcher-catalog" or "launcher-install" or "launcher-uninstall") value = standalone.Merge(value);
                    }
                    if (!IsDisposed) core.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, value }));
                    return;
                }
                // A generic request without a string id gets no reply, even when it fails.
                if (!message.TryGetProperty("id", out var idProperty) || idProperty.ValueKind != JsonValueKind.String)
                    return;
                id = idProperty.GetString();
                var result = await output!.Execute(message);
                if (epoch == output.Epoch && !IsDisposed) core.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, value = result }));
            } catch (Exception ex) when (ex is not OutOfMemoryException) {
                // Errors reply only when an id was read and the output epoch is unchanged.
                // InvalidOperationException messages reach the page as they are, and every other
                // error becomes "native_output_failed".
                if (id is not null && epoch == output!.Epoch && !IsDisposed)
                    core.PostWebMessageAsJson(JsonSerializer.Serialize(new { id, error = ex is InvalidOperationException ? ex.Message : "native_output_failed" }));
            }
        };
        // Starts the first navigation only after all scripts, filters and handlers are registered.
        core.Navigate(homeUrl);
    }
    /// <summary>
    /// Runs in the loaded page: it reports demo and language state once, then again on each
    /// "seldavan-permissions" event. That drives the suite-page branch of the message handler.
    /// </summary>
    async Task InstallPageBridge() { await browser.CoreWebView2.ExecuteScriptAsync("(()=>{const state=()=>{const demo=window.BYB_TOOL_CONTEXT?.demo===true||document.body.classList.contains('demo-preview');chrome.webview.postMessage({type:'suite-page',demo,language:document.documentElement.lang});};state();window.addEventListener('seldavan-permissions',state);})();"); }
    /// <summary>
    /// Concatenates seven license files from the speech folder into one modeless, read-only window.
    /// A missing file throws, and the message handler turns that into a "native_output_failed"
    /// reply.
    /// </summary>
    void ShowSpeechLicenses() {
        var text=new System.Text.StringBuilder();
        foreach(var name in new[]{"BUNDLED-SPEECH-TERMS.txt","THIRD-PARTY-NOTICES.txt","SUPERTONIC-LICENSE.txt","SHERPA-LICENSE.txt","ONNXRUNTIME-LICENSE.txt","PRONUNCIATION-LICENSE.txt","CMUDICT-LICENSE.txt"}) text.AppendLine(name).AppendLine().AppendLine(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,"speech",name))).AppendLine();
        var window=new Form{Text="Speech licenses · تراخيص النطق",Size=new(760,650),StartPosition=FormStartPosition.CenterParent}; var box=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=true,Text=text.ToString(),Font=new("Segoe UI",11)}; window.Controls.Add(box); window.Show(this); }
    void OpenExternal(string url) {
        // Only URLs accepted by NavigationPolicy.External are handed to the shell.
        if (!NavigationPolicy.External(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
    /// <summary>
    /// Before the first completed navigation, leaving is allowed without asking the page.
    /// </summary>
    Task<bool> CanLeave() => ready ? WorkspaceCloseGuard.CanLeave(browser.CoreWebView2) : Task.FromResult(true);
    /// <summary>
    /// The first FormClosing cancels the close, awaits the leave-guard and the audio library
    /// shutdown, sets audioDrained, and re-posts Close. The second pass sees audioDrained and lets
    /// the close proceed. If the guard refuses, the window stays open and closing is cleared for a
    /// later attempt.
    /// </summary>
    async void OnClose(object? sender, FormClosingEventArgs e) {
        if (audioDrained) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        try {
            if (mayClose || !ready || await CanLeave()) { await audioLibrary.CloseAsync(); audioDrained = true; mayClose = true; BeginInvoke(Close); }
        } finally { closing = false; }
    }
}
