/*
 * Checks a signed JSON feed for a newer build of one app, offers it in an English or Arabic
 * dialog, and downloads and launches the installer. Check fetches the feed with redirects off, a
 * 20-second limit and a 64 KB cap, then verifies it with the public key through UpdateTrust. It
 * compares versions, skips a version the user chose to skip on automatic checks, then calls Offer
 * and Install. A busy flag keeps checks from overlapping, and the lifetime token, cancelled by
 * Dispose, ends any pending delay, request or download.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelbeTo.Updates;

internal sealed class NativeAppUpdates : IDisposable {
    private readonly Form owner;
    /// <summary>
    /// directory is the per-app folder under local app data that holds downloaded installers and
    /// skipped-version.txt.
    /// </summary>
    private readonly string app, name, current, template, directory, keyPath;
    /// <summary>
    /// Read each time text is built, so a language change shows in the next dialog.
    /// </summary>
    private readonly Func<bool> arabic;
    /// <summary>
    /// prepareInstall returning false aborts before launch; closeForInstall runs only after the
    /// installer has started.
    /// </summary>
    private readonly Func<Task<bool>>? prepareInstall;
    private readonly Action? closeForInstall;
    private readonly CancellationTokenSource lifetime = new();
    private bool busy, started;

    internal NativeAppUpdates(Form owner, string app, string name, string current, string template, string keyPath, Func<bool> arabic, Func<Task<bool>>? prepareInstall = null, Action? closeForInstall = null) {
        // app must be 2–64 characters, start with a lowercase letter and use only lowercase
        // letters, digits, underscores and hyphens, since it becomes a path segment and part of
        // the feed address.
        if (!Regex.IsMatch(app, "^[a-z][a-z0-9_-]{1,63}$")) throw new ArgumentException(nameof(app));
        this.owner = owner; this.app = app; this.name = name; this.current = current; this.template = template; this.keyPath = keyPath; this.arabic = arabic; this.prepareInstall = prepareInstall; this.closeForInstall = closeForInstall;
        directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaVan", "Updates", app);
    }

    private string Tr(string en, string ar) => arabic() ? ar : en;

    internal async Task Startup() {
        // Runs once and waits 1.8 s before the automatic check; disposing during that wait ends it
        // quietly.
        if (started) return; started = true;
        try { await Task.Delay(1800, lifetime.Token); await Check(false); } catch (OperationCanceledException) { }
    }

    internal async Task Check(bool manual) {
        // A second Check while one is running returns at once with no message, even a manual one.
        if (busy || lifetime.IsCancellationRequested) return; busy = true;
        try {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); deadline.CancelAfter(TimeSpan.FromSeconds(20));
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await http.GetAsync("https://downloads.example/BuildYourBusiness/downloads/updates/" + app + "-windows.json", HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            response.EnsureSuccessStatusCode();
            // Rejects a declared length over 65536; the read loop enforces the same cap when the
            // header is absent or understated.
            if (response.Content.Headers.ContentLength > 65536) throw new IOException("update_feed_size");
            using var memory = new MemoryStream();
            await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token)) {
                var chunk = new byte[4096]; int read;
                while ((read = await input.ReadAsync(chunk, deadline.Token)) > 0) { if (memory.Length + read > 65536) throw new IOException("update_feed_size"); memory.Write(chunk, 0, read); }
            }
            using var json = JsonDocument.Parse(memory.ToArray());
            // Verification covers app, platform "windows", the template and a 2 GiB size limit;
            // any failure lands in the general catch.
            var update = UpdateTrust.Verify(json.RootElement, await File.ReadAllTextAsync(keyPath, deadline.Token), app, "windows", template, 2147483648L);
            if (!UpdateTrust.IsNewer(update.Version, current)) { if (manual) MessageBox.Show(owner, Tr("You have the latest version.", "لديك أحدث إصدار."), name); return; }
            var skipped = Path.Combine(directory, "skipped-version.txt");
            // Only automatic checks honour the skip file, and it is read only when under 40 bytes.
            if (!manual && File.Exists(skipped) && new FileInfo(skipped).Length < 40 && (await File.ReadAllTextAsync(skipped, deadline.Token)).Trim() == update.Version) return;
            var answer = Offer(update.Version);
            // Escape triggers the Skip button, so it also gives Ignore; closing the window gives
            // another result, which only returns.
            if (answer == DialogResult.Ignore) { Directory.CreateDirectory(directory); await File.WriteAllTextAsync(skipped, update.Version, lifetime.Token); return; }
            if (answer != DialogResult.OK) return;
            await Install(update);
        } catch (OperationCanceledException) {
            return;
        } catch (Exception) {
            // Errors are reported only for manual checks; automatic checks fail silently.
            if (manual && !owner.IsDisposed) MessageBox.Show(owner, Tr("Could not check or download the update. Your current version and data are unchanged.", "تعذر التحقق من التحديث أو تنزيله. نسختك الحالية وبياناتك لم تتغير."), name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        } finally { busy = false; }
    }

    private DialogResult Offer(string version) {
        using var form = new Form { Text = name, Width = 440, Height = 230, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, RightToLeft = arabic() ? RightToLeft.Yes : RightToLeft.No };
        var label = new Label { Dock = DockStyle.Fill, Padding = new Padding(20), Font = new Font("Segoe UI", 11), Text = Tr("Version " + version + " is available." + "\nYour account and saved work will be kept. Save current work before updating.", "يتوفر الإصدار " + version + ".\nسيبقى حسابك وعملك المحفوظ. احفظ العمل المفتوح قبل التحديث.") };
        // Right-to-left flow places the first-added Update button at the far right.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12), FlowDirection = FlowDirection.RightToLeft };
        var update = new Button { Text = Tr("Update", "تحديث"), DialogResult = DialogResult.OK, Width = 115, Height = 32 };
        var skip = new Button { Text = Tr("Skip version", "تخطي الإصدار"), DialogResult = DialogResult.Ignore, Width = 130, Height = 32 };
        buttons.Controls.Add(update); buttons.Controls.Add(skip); form.Controls.Add(label); form.Controls.Add(buttons); form.AcceptButton = update; form.CancelButton = skip;
        return form.ShowDialog(owner);
    }

    /// <summary>
    /// Downloads to a random file name while a modeless progress form is shown; its Cancel button
    /// or closing it cancels the download. Once the installer starts, file is cleared so the
    /// finally block keeps it. After cancellation, failure or a refusal by prepareInstall, the file
    /// is deleted, ignoring IOException.
    /// </summary>
    private async Task Install(VerifiedUpdate update) {
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".exe"); using var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        using var progress = new Form { Text = name, Width = 420, Height = 160, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
        progress.Controls.Add(new Label { Dock = DockStyle.Top, Height = 44, TextAlign = ContentAlignment.MiddleCenter, Text = Tr("Downloading and verifying update…", "جارٍ تنزيل التحديث والتحقق منه…") });
        progress.Controls.Add(new ProgressBar { Dock = DockStyle.Top, Height = 22, Style = ProgressBarStyle.Marquee });
        var cancel = new Button { Dock = DockStyle.Bottom, Height = 35, Text = Tr("Cancel", "إلغاء") }; cancel.Click += (_, _) => stop.Cancel(); progress.Controls.Add(cancel);
        progress.FormClosing += (_, _) => stop.Cancel(); progress.Show(owner);
        try { await UpdateTrust.Download(update, file, stop.Token); stop.Token.ThrowIfCancellationRequested(); progress.Hide(); if (prepareInstall is not null && !await prepareInstall()) return; stop.Token.ThrowIfCancellationRequested(); Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = directory }); file = ""; closeForInstall?.Invoke(); return; } finally { progress.Close(); if (file.Length > 0 && File.Exists(file)) { try { File.Delete(file); } catch (IOException) { } } }
    }

    /// <summary>
    /// Cancels any pending startup delay, check or download before disposing the token source.
    /// </summary>
    public void Dispose() { lifetime.Cancel(); lifetime.Dispose(); }
}

/// <summary>
/// Result of UpdateTrust.Verify: Version feeds IsNewer and the skip file, and the whole record is
/// passed to Download.
/// </summary>
public sealed record VerifiedUpdate(string Version, int Code, Uri Url, string Hash, long Bytes);
