/*
 * Carries out the launcher page's install, cancel, open and uninstall actions for the one
 * standalone app this class accepts, and adds its install state to replies. Install reads the
 * package row from the release feed, streams the zip to a uniquely named temporary file under a
 * size cap, and hands the file to ManagedEnglishPayload. Open and uninstall act only on the
 * directory that the registry names and that ManagedEnglishPayload accepts as managed. The
 * transfer field is shared between Install and the cancel action.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace LanleLia;

// The launcher's standalone apps: the managed English Master payload.
internal sealed class StandaloneApps
{
    const string EnglishMaster = "english_master";
    /// <summary>
    /// Non-null only while Install runs; it serves both as the busy flag and as the handle that
    /// launcher-cancel signals.
    /// </summary>
    CancellationTokenSource? transfer;

    internal bool Has(string app) => app == EnglishMaster;

    /// <summary>
    /// Only InvalidOperationException becomes {ok = false, error}; cancellation and HTTP errors
    /// propagate to the caller.
    /// </summary>
    internal async Task<object> Execute(string type, string app)
    {
        try
        {
            switch (type)
            {
                case "launcher-install": return new { ok = true, result = await Install() };
                // Does nothing when no install is running.
                case "launcher-cancel": transfer?.Cancel(); return new { ok = true };
                case "launcher-open":
                {
                    var directory = Installed() ?? throw new InvalidOperationException("application_not_installed");
                    // Disposing the Process object after reading its Id leaves the started program
                    // running.
                    using var process = Process.Start(new ProcessStartInfo(Path.Combine(directory, "ValteRix.exe")) { WorkingDirectory = directory, UseShellExecute = false })
                        ?? throw new InvalidOperationException("application_launch_failed");
                    return new { ok = true, pid = process.Id };
                }
                case "launcher-uninstall":
                    return new { ok = true, result = await ManagedEnglishPayload.Uninstall(Installed() ?? throw new InvalidOperationException("application_not_installed")) };
                default: throw new InvalidOperationException("unsupported_launcher_action");
            }
        }
        catch (InvalidOperationException error) { return new { ok = false, error = error.Message }; }
    }

    async Task<object> Install()
    {
        // A second install while one runs is refused rather than queued.
        if (transfer != null) throw new InvalidOperationException("download_busy");
        transfer = new CancellationTokenSource();
        var token = transfer.Token;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaVan", "Launcher");
        // A random name with CreateNew means two runs, or a file left from an earlier one, cannot
        // share a zip.
        var zip = Path.Combine(root, ".english-master-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            // The 1 MiB cap limits buffered reads such as the feed; the package is read with
            // ResponseHeadersRead and streamed, so the cap does not apply to it.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 1024 * 1024 };
            using var feed = JsonDocument.Parse(await http.GetByteArrayAsync(LauncherPackages.ManifestUrl, token));
            var row = feed.RootElement.GetProperty("standalone").GetProperty(EnglishMaster);
            var package = ManagedEnglishPayload.Parse(row);
            var file = row.GetProperty("file").GetString()!;
            Directory.CreateDirectory(root);
            // A file name containing '/' is taken relative to the base path; otherwise it is
            // looked up under downloads/.
            using (var response = await http.GetAsync("https://quavezo.com/BuildYourBusiness/" + (file.Contains('/') ? file : "downloads/" + file), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[1 << 20];
                for (int count; (count = await input.ReadAsync(buffer, token)) > 0;)
                {
                    // Stops as soon as the stream would exceed the size the feed states; only an
                    // oversized download is caught here.
                    if (output.Length + count > package.Bytes) throw new InvalidOperationException("package_size_mismatch");
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                }
            }
            return await ManagedEnglishPayload.Install(zip, row);
        }
        finally { transfer.Dispose(); transfer = null; File.Delete(zip); }
    }

    // The managed directory the registry names, only when the payload's ownership agrees.
    static string? Installed()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ManagedEnglishPayload.AppKey);
        // A registry path that ManagedEnglishPayload does not accept counts as not installed.
        return key?.GetValue("InstallPath") is string directory && ManagedEnglishPayload.IsManaged(directory) ? directory : null;
    }

    // The reply with the standalone app's state added.
    internal object Merge(object value)
    {
        // The cast requires the value to serialize to a JSON object.
        var reply = (JsonObject)JsonSerializer.SerializeToNode(value)!;
        var directory = Installed();
        // The payload is null when the app is not installed.
        reply["standalone"] = new JsonObject { [EnglishMaster] = new JsonObject { ["installed"] = directory != null, ["payload"] = directory == null ? null : ManagedEnglishPayload.InstalledPayload(directory) } };
        return reply;
    }
}
