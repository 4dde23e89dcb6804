/*
 * Lets a trusted web page hand saves and print requests to the desktop. The page reports its
 * active tool with a state message, gets a save ticket through a dialog, declares a size, streams
 * base64 chunks into memory and then finishes, which writes the file. Every message other than
 * state and discard requires Allowed. Save and print also pass through Consume, which posts a
 * receipt with the page's cookies and CSRF token and needs a matching approval back. A generation
 * counter bumped by Reset ties tickets and in-flight approvals to one page session, so a reset
 * invalidates them.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace LanleLia;

internal sealed class NativeOutput : IDisposable
{
    /// <summary>
    /// Upper bound for the size declared in begin: 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    internal const int MaximumBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Tool names allowed to export; the comparison is ordinal, so case must match exactly.
    /// </summary>
    internal static readonly HashSet<string> Apps = new(StringComparer.Ordinal)
    {
        "docx", "excel", "pptx", "pdf", "pdf_converter", "mindx", "english_master", "mustamsakati",
        "cv_builder", "animate", "logo", "portrait", "profile", "cv_company", "product", "social",
        "design", "bg_remove", "highlight", "negative", "ai", "film", "sound", "interface", "cad",
        "upload_url", "seal", "qr", "creative_ai", "space_studio", "converter", "chat", "sparkload",
        "fonts_manager", "madar"
    };
    private readonly Form owner;
    private readonly CoreWebView2 core;
    private readonly Func<string, bool> trusted;
    /// <summary>
    /// Pending saves, keyed by the ticket returned from prepare.
    /// </summary>
    private readonly Dictionary<string, Destination> destinations = new(StringComparer.Ordinal);
    /// <summary>
    /// Redirects and the handler's cookie store are off; the Cookie header is built by hand from
    /// the WebView's cookies.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Bumped by Reset. Destinations and Consume capture it, and both are refused once it changes.
    /// </summary>
    private int generation;
    /// <summary>
    /// Starts in demo mode, so nothing beyond state and discard works until a state message turns
    /// demo off.
    /// </summary>
    private bool demo = true, disposed;
    private string app = "";
    internal int Epoch => generation;

    internal NativeOutput(Form owner, CoreWebView2 core, Func<string, bool> trusted)
    {
        this.owner = owner;
        this.core = core;
        this.trusted = trusted;
    }
    /// <summary>
    /// Returns to demo mode with no tool and disposes every pending destination's buffer before
    /// dropping it.
    /// </summary>
    internal void Reset()
    {
        generation++;
        demo = true;
        app = "";
        foreach (var destination in destinations.Values) destination.Dispose();
        destinations.Clear();
    }
    /// <summary>
    /// Re-reads the current page source on every call, so navigating to an untrusted page blocks
    /// the next message.
    /// </summary>
    private bool Allowed() => !disposed && !demo && Apps.Contains(app) && trusted(core.Source);
    /// <summary>
    /// A missing key and a non-string value both give an empty string.
    /// </summary>
    private static string Text(JsonElement value, string key)
        => value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";
    /// <summary>
    /// Requires exactly 64 lowercase hex characters; \A and \z anchor the whole string, so a
    /// trailing newline fails.
    /// </summary>
    internal static bool ValidReceipt(string value)
        => Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z");

    /// <summary>
    /// Dispatches on type. state and discard run even in demo mode, and every other type needs
    /// Allowed. A ticket must go through begin, chunk and finish in that order.
    /// </summary>
    internal async Task<object?> Execute(JsonElement message)
    {
        var type = Text(message, "type");
        if (type == "state")
        {
            // Demo mode stays on unless demo is literally JSON false; an absent value, true, or a
            // string all keep it on.
            demo = !message.TryGetProperty("demo", out var item) || item.ValueKind != JsonValueKind.False;
            app = Text(message, "tool");
            return new { Success = true };
        }
        if (type == "discard")
        {
            var discard = Text(message, "ticket");
            // An unknown ticket is ignored, and success is still reported.
            if (destinations.Remove(discard, out var found)) found.Dispose();
            return new { Success = true, Removed = true };
        }
        if (!Allowed()) throw new InvalidOperationException("demo_export_blocked");
        if (type == "prepare")
        {
            // No more than three tickets may be pending at once.
            if (destinations.Count >= 3) throw new InvalidOperationException("too_many_pending_files");
            using var dialog = new SaveFileDialog
            {
                FileName = NavigationPolicy.Filename(Text(message, "name")),
                OverwritePrompt = true,
                AddExtension = true,
                Title = "حفظ الملف / Save file"
            };
            // A canceled dialog creates no ticket.
            if (dialog.ShowDialog(owner) != DialogResult.OK) return new { Success = false, Canceled = true };
            var generated = Guid.NewGuid().ToString("N");
            destinations.Add(generated, new Destination(dialog.FileName, generation));
            return new { Success = true, Canceled = false, Ticket = generated };
        }
        if (type == "print")
        {
            // Defaults are 210 and 297 when a dimension is absent or not a number. The check below
            // then requires width 80–420 and height 80–594.
            var width = message.TryGetProperty("paperWidth", out var rawWidth) && rawWidth.TryGetDouble(out var parsedWidth) ? parsedWidth : 210;
            var height = message.TryGetProperty("paperHeight", out var rawHeight) && rawHeight.TryGetDouble(out var parsedHeight) ? parsedHeight : 297;
            if (!double.IsFinite(width) || !double.IsFinite(height) || width < 80 || width > 420 || height < 80 || height > 594) throw new InvalidOperationException("invalid_paper_size");
            // Server approval comes before the system print dialog opens.
            await Consume(message, "print", generation, app);
            core.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            return new { Success = true, Accepted = "os_print_dispatched" };
        }
        var ticket = Text(message, "ticket");
        // A ticket from an earlier generation is treated like an unknown one.
        if (!destinations.TryGetValue(ticket, out var destination) || destination.Generation != generation)
            throw new InvalidOperationException("save_context_changed");
        if (type == "begin")
        {
            // begin may run only once per ticket, and size must be an int from 0 to MaximumBytes.
            if (destination.Bytes != null || !message.TryGetProperty("size", out var size) || !size.TryGetInt32(out var value) || value < 0 || value > MaximumBytes) throw new InvalidOperationException("invalid_file_size");
            destination.Size = value;
            // Initial capacity is capped at 1 MiB. For example, a 5,000,000-byte file starts with
            // 1,048,576 bytes of capacity and grows as chunks arrive.
            destination.Bytes = new MemoryStream(Math.Min(value, 1048576));
            return new { Success = true };
        }
        if (type == "chunk")
        {
            var data = Text(message, "data");
            // 350,000 base64 characters decode to at most 262,500 bytes, so the 262,144-byte
            // decoded limit below is the tighter bound.
            if (destination.Bytes == null || data.Length > 350000) throw new InvalidOperationException("invalid_chunk");
            var bytes = Convert.FromBase64String(data);
            // The running total may never pass the declared size, and finish then requires it to
            // equal that size exactly.
            if (bytes.Length > 262144 || destination.Bytes.Length + bytes.Length > destination.Size) throw new InvalidOperationException("invalid_chunk_size");
            destination.Bytes.Write(bytes);
            return new { Success = true };
        }
        // Any remaining type other than finish also lands here and is refused.
        if (type != "finish" || destination.Bytes == null || destination.Bytes.Length != destination.Size) throw new InvalidOperationException("incomplete_file");
        // The ticket is removed before approval, so if Consume fails the page has to prepare
        // again.
        destinations.Remove(ticket);
        using (destination)
        {
            await Consume(message, "save", generation, app);
            // Writes to a uniquely suffixed file beside the target, so the target is replaced only
            // after all the data is flushed.
            var temporary = destination.Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    destination.Bytes.Position = 0;
                    destination.Bytes.CopyTo(output);
                    output.Flush(true);
                }
                // Overwrite is true because the dialog already asked the user to confirm replacing
                // an existing file.
                File.Move(temporary, destination.Path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return new { Success = true, Canceled = false, Bytes = destination.Size };
        }
    }
    /// <summary>
    /// Validates the authorization object locally, then asks the server and compares its answer
    /// with what was sent. CheckContext runs both before the request and after the response, so a
    /// page, tool or generation change during the awaits aborts the operation.
    /// </summary>
    private async Task Consume(JsonElement message, string operation, int page, string tool)
    {
        if (!message.TryGetProperty("outputAuthorization", out var authorization) || authorization.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("output_authorization_required");
        var receipt = Text(authorization, "receipt");
        var csrf = Text(authorization, "csrf");
        // The account must be a positive 64-bit integer, and app must equal the tool in force.
        if (!ValidReceipt(receipt) || Text(authorization, "app") != tool || !Regex.IsMatch(csrf, "\\A[A-Za-z0-9_-]{16,256}\\z") || !authorization.TryGetProperty("account_id", out var accountProperty) || !accountProperty.TryGetInt64(out var account) || account < 1) throw new InvalidOperationException("output_authorization_required");
        // The endpoint is a fixed path on the current page's origin.
        var origin = new Uri(core.Source).GetLeftPart(UriPartial.Authority);
        var endpoint = origin + "/BuildYourBusiness/api/v1/index.php?route=exports/native-delivery";
        // Only cookies the WebView would send to that endpoint are used.
        var cookies = await core.CookieManager.GetCookiesAsync(endpoint);
        var cookie = string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
        // An empty result means there is no session. CR and LF are refused because they would
        // break the header.
        if (cookie.Length == 0 || cookie.Length > 16384 || cookie.Contains('\r') || cookie.Contains('\n')) throw new InvalidOperationException("output_authorization_required");
        CheckContext(page, tool, origin);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Add("Cookie", cookie);
        request.Headers.Add("Origin", origin);
        request.Headers.Add("X-CSRF-Token", csrf);
        request.Content = new StringContent(JsonSerializer.Serialize(new { receipt, app = tool, operation, account }), System.Text.Encoding.UTF8, "application/json");
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        // Reading headers first lets the body be size-checked while it streams, all within the
        // 25-second deadline.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // Content-Length is checked when present; a missing length is caught by the read loop.
        if (!response.IsSuccessStatusCode || (response.Content.Headers.ContentLength ?? 0) > 65536) throw new InvalidOperationException("output_authorization_denied");
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        int count;
        // Stops at 65,536 bytes in total, whatever length the server declared.
        while ((count = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            if (output.Length + count > 65536) throw new InvalidOperationException("output_response_invalid");
            output.Write(buffer, 0, count);
        }
        using var document = JsonDocument.Parse(output.ToArray());
        var root = document.RootElement;
        // The server must echo allowed true along with the same account, app and operation.
        if (!root.TryGetProperty("allowed", out var allowed) || allowed.ValueKind != JsonValueKind.True || !root.TryGetProperty("account_id", out var returned) || !returned.TryGetInt64(out var returnedAccount) || returnedAccount != account || Text(root, "app") != tool || Text(root, "operation") != operation) throw new InvalidOperationException("output_authorization_denied");
        CheckContext(page, tool, origin);
    }
    /// <summary>
    /// Compares generation, Allowed, tool and origin with the values captured when the operation
    /// began.
    /// </summary>
    private void CheckContext(int page, string tool, string origin)
    {
        if (page != generation || !Allowed() || tool != app || new Uri(core.Source).GetLeftPart(UriPartial.Authority) != origin) throw new InvalidOperationException("save_context_changed");
    }

    public void Dispose()
    {
        // Setting disposed first makes Allowed fail during and after the Reset that follows.
        disposed = true;
        Reset();
        http.Dispose();
    }

    /// <summary>
    /// One pending save: the chosen path, the generation it belongs to, a Size of -1 until begin,
    /// and the buffer that begin creates.
    /// </summary>
    private sealed class Destination : IDisposable
    {
        internal readonly string Path;
        internal readonly int Generation;
        internal int Size = -1;
        internal MemoryStream? Bytes;
        public Destination(string path, int generation)
        {
            Path = path;
            Generation = generation;
        }
        public void Dispose() => Bytes?.Dispose();
    }
}
