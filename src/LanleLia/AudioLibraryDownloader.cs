/*
 * Installs a catalog of audio assets, either by using a bundled copy when every bundled file
 * matches its catalog size and SHA-256, or by downloading each missing asset into a private
 * directory. Initialize works out the starting state, and Run then does the transfer. In Run, each
 * unverified asset is copied from the bundle or fetched as a byte range into a .part file. Deflate
 * assets are inflated, every result is hash-checked and moved under speech-recorded, and then
 * ready.json and, optionally, active.json are written. Progress fields are shared under one lock,
 * and every change is published with a rising revision. All paths go through Child and NoLinks,
 * and failures become audio_ codes that PublicError maps to outward codes.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanleLia;

/// <summary>
/// freeBytes and activePointerDirectory are optional. Without freeBytes, free space is read from
/// the drive holding directory. Without activePointerDirectory, no shared active.json pointer is
/// read or written.
/// </summary>
sealed class AudioLibraryDownloader(AudioLibraryCatalog catalog, string directory, string bundledDirectory, Func<long>? freeBytes = null, string? activePointerDirectory = null)
{
    /// <summary>
    /// gate guards the progress fields and the verified set. persistenceGate only serializes writes
    /// of state.json.
    /// </summary>
    readonly object gate = new(); readonly object persistenceGate = new(); readonly HashSet<string> verified = new(StringComparer.Ordinal);
    /// <summary>
    /// status is one of the strings passed to Update, such as checking, verifying, downloading,
    /// paused, missing, ready or error. error holds an audio_ code, or null.
    /// </summary>
    long revision, verifiedBytes, currentPartBytes, transferredBytes, requiredBytes, availableBytes; string status = "checking"; string? error; string? activeDirectory; string? currentRelative; bool dismissed;
    readonly string directory = Path.GetFullPath(directory), bundledDirectory = Path.GetFullPath(bundledDirectory); readonly Func<long> freeBytes = freeBytes ?? (() => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!).AvailableFreeSpace); readonly string? activePointerDirectory = activePointerDirectory;
    /// <summary>
    /// One GiB that the space checks always leave free on the drive.
    /// </summary>
    internal const long Reserve = 1024L*1024*1024;
    internal event Action<AudioLibraryProgress>? Progress;
    /// <summary>
    /// Installed is derived solely from status being "ready". The returned copy is consistent
    /// because every field is read under gate.
    /// </summary>
    internal AudioLibraryProgress Snapshot() { lock (gate) return new(revision, catalog.LibraryId, status, status == "ready", catalog.TotalBytes, catalog.TotalStorageBytes, verifiedBytes, currentPartBytes, transferredBytes, verified.Count, catalog.Assets.Count, requiredBytes, availableBytes, error, dismissed, activeDirectory); }
    /// <summary>
    /// Failures to read the drive report zero free bytes instead of throwing.
    /// </summary>
    internal long AvailableSpace() { try { return freeBytes(); } catch (IOException) { return 0; } catch (UnauthorizedAccessException) { return 0; } }
    /// <summary>
    /// Null when the catalog has no words-ready.json entry.
    /// </summary>
    internal string? WordsHash => catalog.Assets.FirstOrDefault(a => a.Relative == "words-ready.json")?.Sha256;
    /// <summary>
    /// A null next keeps the current status, but the error is always replaced, so calling with no
    /// failure clears it. The event fires outside the lock with the snapshot taken inside it.
    /// </summary>
    void Update(string? next = null, string? failure = null) { AudioLibraryProgress snapshot; lock (gate) { if (next != null) status = next; error = failure; revision++; snapshot = Snapshot(); } Progress?.Invoke(snapshot); }
    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component that is a reparse
    /// point. Components that do not exist yet are skipped, so paths about to be created pass.
    /// </summary>
    internal static void NoLinks(string value) { for (var cur = Path.GetFullPath(value); cur != null; cur = Path.GetDirectoryName(cur)) { try { if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new IOException("audio_path_link"); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } } }
    /// <summary>
    /// Rejects backslashes, colons and empty, "." or ".." segments. For example "a//b" or "/a"
    /// yields an empty segment and throws. The resolved path must also start with root plus a
    /// separator before NoLinks is checked.
    /// </summary>
    internal static string Child(string root, string relative) { if (relative.Contains('\\') || relative.Contains(':') || relative.Split('/').Any(x => x is "" or "." or "..")) throw new IOException("audio_path_invalid"); var p = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!p.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("audio_path_invalid"); NoLinks(p); return p; }
    void EnsureDirectory(string p) { NoLinks(p); Directory.CreateDirectory(p); NoLinks(p); }
    /// <summary>
    /// Finished files live under speech-recorded. Staging files share the asset's relative path
    /// under parts with a .part or .unpacked suffix.
    /// </summary>
    string Final(AudioLibraryAsset a) => Child(directory, "speech-recorded/" + a.Relative); string Part(AudioLibraryAsset a) => Child(directory, "parts/" + a.Relative + ".part"); string Unpacked(AudioLibraryAsset a) => Child(directory, "parts/" + a.Relative + ".unpacked");
    static async Task<string> HashFile(string path, CancellationToken token) { NoLinks(path); await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024*1024, FileOptions.SequentialScan | FileOptions.Asynchronous); return Convert.ToHexStringLower(await SHA256.HashDataAsync(s, token)); }
    /// <summary>
    /// The length is compared first, so a file of the wrong size is never hashed.
    /// </summary>
    internal static async Task<bool> Valid(string path, long bytes, string sha, CancellationToken token) { NoLinks(path); return File.Exists(path) && new FileInfo(path).Length == bytes && await HashFile(path, token) == sha; }
    /// <summary>
    /// Serializes to state.next and flushes it to disk, then moves it over state.json, so the old
    /// file is replaced whole rather than rewritten in place.
    /// </summary>
    void Persist() { lock (persistenceGate) { EnsureDirectory(directory); var next = Child(directory, "state.next"); var final = Child(directory, "state.json"); var snap = Snapshot(); var state = new { schemaVersion = 1, libraryId = catalog.LibraryId, catalogHash = catalog.CatalogHash, revision = snap.Revision, transferredBytes = snap.TransferredBytes, promptDismissed = snap.PromptDismissed }; using (var s = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, state); s.Flush(true); } NoLinks(final); File.Move(next, final, true); } }
    /// <summary>
    /// Only the dismissal flag is restored, and only when the schema, library id and catalog hash
    /// all match. Files over 16 KiB are ignored, and missing or malformed properties leave the flag
    /// unchanged.
    /// </summary>
    void LoadState() { var p = Child(directory, "state.json"); if (!File.Exists(p) || new FileInfo(p).Length > 16*1024) return; try { using var d = JsonDocument.Parse(File.ReadAllBytes(p)); var r = d.RootElement; if (r.GetProperty("schemaVersion").GetInt32() == 1 && r.GetProperty("libraryId").GetString() == catalog.LibraryId && r.GetProperty("catalogHash").GetString() == catalog.CatalogHash) dismissed = r.GetProperty("promptDismissed").GetBoolean(); } catch (Exception ex) when(ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { } }
    internal async Task Initialize(CancellationToken token)
    {
        try
        {
            Update("checking");
            var bundleComplete = true;
            // When an earlier activation is recorded but the bundled manifest no longer matches,
            // listeners are told the download directory is active before the full bundle check
            // runs.
            if (activePointerDirectory is not null && await PreviouslyActivated(token))
            {
                var manifest = catalog.Assets.Single(a=>a.Relative=="manifest.json");
                if(!await Valid(Child(bundledDirectory,"speech-recorded/manifest.json"),manifest.Bytes,manifest.Sha256,token)) {lock(gate) activeDirectory=directory;Update("checking");}
            }
            foreach (var asset in catalog.Assets)
            {
                token.ThrowIfCancellationRequested();
                // Stops at the first bundled asset that is missing or differs, so an incomplete
                // bundle is not hashed entirely.
                if (await Valid(Child(bundledDirectory, "speech-recorded/" + asset.Relative), asset.Bytes, asset.Sha256, token)) continue;
                bundleComplete = false; break;
            }
            // A complete bundle becomes ready without taking download.lock or reading state.json.
            if (bundleComplete) { lock (gate) { verified.Clear(); foreach (var item in catalog.Assets) verified.Add(item.Relative); verifiedBytes = catalog.TotalBytes; activeDirectory = bundledDirectory; currentPartBytes = 0; requiredBytes = 0; availableBytes = freeBytes(); } Update("ready"); return; }
            // FileShare.None makes this handle exclusive for the rest of the method. A concurrent
            // Run or CancelPartial then fails to open the lock.
            EnsureDirectory(directory); using var _ = new FileStream(Child(directory, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Dismissal counts if either state.json says so or the marker file written by
            // DismissPrompt exists.
            LoadState(); dismissed |= File.Exists(Child(directory, "prompt-dismissed.json"));
            await Scan(token);
            if (verified.Count == catalog.Assets.Count)
            {
                Activate(token); return;
            }
            // paused means some work exists, either a part file or a verified asset. missing means
            // nothing has been fetched. An oversized part throws here and ends as an error.
            MeasurePartial(); availableBytes = freeBytes(); requiredBytes = RequiredSpace(); Update(HasPartial() ? "paused" : "missing");
        }
        catch (OperationCanceledException) { Update("paused"); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Update("error", Code(ex)); }
    }
    /// <summary>
    /// Both pointers must exist, stay under 4096 bytes and match the schema, library, catalog hash
    /// and asset count. Any miss returns false at once.
    /// </summary>
    async Task<bool> PreviouslyActivated(CancellationToken token)
    {
        foreach (var pointer in new[] { Child(activePointerDirectory!, "active.json"), Child(directory, "ready.json") })
        {
            if (!File.Exists(pointer) || new FileInfo(pointer).Length > 4096) return false;
            try { using var d = JsonDocument.Parse(await File.ReadAllBytesAsync(pointer, token)); var r = d.RootElement; if (r.GetProperty("schemaVersion").GetInt32() != 1 || r.GetProperty("libraryId").GetString() != catalog.LibraryId || r.GetProperty("catalogHash").GetString() != catalog.CatalogHash || r.GetProperty("assets").GetInt32() != catalog.Assets.Count) return false; } catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return false; }
        }
        // Only the manifest and word list are re-hashed, not the whole library.
        foreach (var asset in catalog.Assets.Where(a=>a.Relative is "manifest.json" or "words-ready.json")) if(!await Valid(Final(asset),asset.Bytes,asset.Sha256,token)) return false;
        return true;
    }
    async Task Scan(CancellationToken token)
    {
        var found = new List<AudioLibraryAsset>(); foreach (var asset in catalog.Assets) { token.ThrowIfCancellationRequested(); if (await Valid(Final(asset), asset.Bytes, asset.Sha256, token)) found.Add(asset); }
        // verifiedBytes sums RangeBytes, the downloaded size, not the installed size.
        // currentRelative is cleared if the file it tracked is now complete.
        lock (gate) { verified.Clear(); verified.UnionWith(found.Select(a => a.Relative)); verifiedBytes = found.Sum(a => a.RangeBytes); if (currentRelative is not null && verified.Contains(currentRelative)) { currentRelative = null; currentPartBytes = 0; } }
    }
    /// <summary>
    /// Also true when no part files remain but some assets are already verified.
    /// </summary>
    bool HasPartial() => catalog.Assets.Any(a => File.Exists(Part(a)) || verified.Contains(a.Relative));
    void MeasurePartial()
    {
        // Only the first unverified asset in catalog order that has a part file is treated as
        // current and measured.
        var current = catalog.Assets.FirstOrDefault(a => !verified.Contains(a.Relative) && File.Exists(Part(a)));
        var length = current is null ? 0 : new FileInfo(Part(current)).Length;
        lock (gate) { currentRelative = current?.Relative; currentPartBytes = current is null ? 0 : Math.Min(length, current.RangeBytes); }
        // The progress value is clamped to RangeBytes before the throw, so the snapshot never
        // shows more than the range.
        if (current is not null && length > current.RangeBytes) throw new IOException("audio_partial_oversize");
    }
    internal void ReportError(string code) => Update("error", code);
    internal async Task CancelPartial(CancellationToken token)
    {
        await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            // Nothing is deleted once the library is installed.
            if (Snapshot().Installed) return;
            EnsureDirectory(directory);
            using var _ = new FileStream(Child(directory, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Only that first partial file is removed, and any other part files stay on disk.
            var current = catalog.Assets.FirstOrDefault(a => !verified.Contains(a.Relative) && File.Exists(Part(a)));
            if (current is not null) { token.ThrowIfCancellationRequested(); RemoveOwned(Part(current)); }
            lock (gate) { currentRelative = null; currentPartBytes = 0; }
            availableBytes = freeBytes();
            requiredBytes = RequiredSpace();
            Update(verified.Count > 0 ? "paused" : "missing");
            Persist();
        }, token);
    }
    /// <summary>
    /// lengths caches part sizes per asset, so later calls in Run reuse the sizes seen at the start
    /// instead of re-reading files mid-download.
    /// </summary>
    long RequiredSpace(Dictionary<string, long>? lengths = null)
    {
        long remaining = Reserve, archive = 0;
        foreach (var asset in catalog.Assets.Where(asset => !verified.Contains(asset.Relative)))
        {
            long length;
            if (lengths is null || !lengths.TryGetValue(asset.Relative, out length))
            {
                var part = Part(asset);
                length = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (lengths is not null) lengths[asset.Relative] = length;
            }
            // A part larger than its range cannot be resumed and is reported as
            // audio_partial_oversize.
            if (length > asset.RangeBytes) throw new IOException("audio_partial_oversize");
            // A stored asset's part is already final data, so its length is credited. A deflate
            // asset still needs its whole inflated size. For example, with Bytes 100 and part 40
            // stored, 60 is added.
            remaining = checked(remaining + asset.Bytes - (asset.Compression == 0 ? length : 0));
            // Only the largest remaining compressed download is added, because assets are fetched
            // one at a time and each part is deleted after commit. For example, RangeBytes 200
            // with part 50 contributes 150.
            if (asset.Compression == 8) archive = Math.Max(archive, asset.RangeBytes - length);
        }
        // The result is Reserve, plus what is still to be written, plus the largest pending
        // archive. checked turns overflow into an exception.
        return checked(remaining + archive);
    }
    void Space(long upcoming = 0)
    {
        availableBytes = freeBytes();
        // For example, 1 GiB plus 100 KiB free with upcoming 256 KiB throws, because only 100 KiB
        // lies above the reserve.
        if (availableBytes < Reserve || availableBytes - Reserve < upcoming) throw new IOException("audio_space_insufficient");
    }
    /// <summary>
    /// Writes the pointers that PreviouslyActivated checks on a later Initialize. ready.json is
    /// written first, then the shared active.json.
    /// </summary>
    void Activate(CancellationToken token)
    {
        EnsureDirectory(directory); var next = Child(directory, "ready.next"); var final = Child(directory, "ready.json");
        var state = new { schemaVersion = 1, libraryId = catalog.LibraryId, catalogHash = catalog.CatalogHash, assets = catalog.Assets.Count };
        // The temp file is flushed to disk before the move, so the pointer never exists
        // half-written.
        using (var s = new FileStream(next, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, state); s.Flush(true); }
        NoLinks(final); token.ThrowIfCancellationRequested(); File.Move(next, final, true);
        if (activePointerDirectory is not null)
        {
            var activeFinal = Child(activePointerDirectory, "active.json");
            // The temp name includes the library id, so different libraries do not share one temp
            // file in the shared directory.
            var activeNext = Child(activePointerDirectory, "active-" + catalog.LibraryId + ".next");
            using (var s = new FileStream(activeNext, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, state); s.Flush(true); }
            token.ThrowIfCancellationRequested(); NoLinks(activeFinal); File.Move(activeNext, activeFinal, true);
        }
        lock (gate) { activeDirectory = directory; currentPartBytes = 0; requiredBytes = 0; availableBytes = AvailableSpace(); }
        Update("ready");
    }
    internal async Task DismissPrompt(CancellationToken token)
    {
        // CreateNew keeps an existing marker. An IOException is ignored only when the file turns
        // out to exist.
        await Task.Run(() => { token.ThrowIfCancellationRequested(); EnsureDirectory(directory); var path = Child(directory, "prompt-dismissed.json"); try { using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read); stream.Write("{\"dismissed\":true}"u8); stream.Flush(true); } catch (IOException) when (File.Exists(path)) { } }, token);
        lock (gate) dismissed = true;
        Update();
    }
    /// <summary>
    /// The connection is disposed on exit. ct cancels when either the caller's token or
    /// network.Changed fires. discardPartial is asked during cleanup whether to delete the
    /// unfinished part.
    /// </summary>
    internal async Task Run(IAudioLibraryConnection network, CancellationToken token, Func<bool> discardPartial)
    {
        using (network)
        using (var changed = CancellationTokenSource.CreateLinkedTokenSource(token, network.Changed))
        {
            var ct = changed.Token;
            FileStream? ownership = null;
            try
            {
                // An installed library returns before any lock is taken.
                if (Snapshot().Installed) return;
                EnsureDirectory(directory);
                // Held until the finally block, and cleanup there runs only if this open
                // succeeded.
                ownership = new FileStream(Child(directory, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // Counts only bytes received during this run.
                transferredBytes = 0;
                Update("verifying");
                await Scan(ct);
                MeasurePartial();
                // Files completed by an earlier run may already make the set whole.
                if (verified.Count == catalog.Assets.Count) { Activate(ct); return; }
                var retainedLengths = new Dictionary<string, long>(StringComparer.Ordinal);
                requiredBytes = RequiredSpace(retainedLengths);
                availableBytes = freeBytes();
                // Checked once up front against the full estimate. Space then re-checks each
                // written chunk.
                if (availableBytes < requiredBytes) throw new IOException("audio_space_insufficient");
                foreach (var asset in catalog.Assets)
                {
                    if (verified.Contains(asset.Relative)) continue; ct.ThrowIfCancellationRequested();
                    // currentPartBytes starts from the resumed part length, so progress does not
                    // drop to zero on resume.
                    lock (gate) { currentRelative = asset.Relative; currentPartBytes = retainedLengths.GetValueOrDefault(asset.Relative); }
                    var bundled = Child(bundledDirectory, "speech-recorded/" + asset.Relative);
                    // A valid bundled copy is copied, not downloaded, and any stale part for that
                    // asset is removed afterwards.
                    if (await Valid(bundled, asset.Bytes, asset.Sha256, ct))
                    {
                        Update("verifying"); await CopyExisting(bundled, Unpacked(asset), asset.Bytes, ct); await Commit(asset, Unpacked(asset), ct); RemoveOwned(Part(asset));
                    }
                    else
                    {
                        // For a deflate asset, the part holds compressed bytes checked against
                        // CompressedSha256. A mismatch deletes the part, so the next run starts
                        // from zero. A stored asset's part is committed directly, and Commit's
                        // hash check decides.
                        network.Check(); await Transfer(asset, network, ct); Update("verifying");
                        if (asset.Compression == 8)
                        {
                            if (!await Valid(Part(asset), asset.RangeBytes, asset.CompressedSha256!, ct)) { RemoveOwned(Part(asset)); throw new IOException("audio_integrity_failed"); }
                            await Inflate(asset, ct); await Commit(asset, Unpacked(asset), ct); RemoveOwned(Part(asset));
                        }
                        else try { await Commit(asset, Part(asset), ct); } catch (IOException ex) when (ex.Message == "audio_integrity_failed") { RemoveOwned(Part(asset)); throw; }
                    }
                    // RequiredSpace skips verified assets, so the estimate shrinks as each asset
                    // finishes.
                    lock (gate) { verified.Add(asset.Relative); verifiedBytes += asset.RangeBytes; currentPartBytes = 0; currentRelative = null; requiredBytes = RequiredSpace(retainedLengths); } Update("downloading");
                }
                // Activate runs only after every asset has been verified in this loop.
                ct.ThrowIfCancellationRequested(); Activate(ct);
            }
            catch (OperationCanceledException) { Update("paused", network.Changed.IsCancellationRequested ? "audio_network_changed" : ct.IsCancellationRequested ? null : "audio_download_interrupted"); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { var code = Code(ex); if (network.Changed.IsCancellationRequested) Update("paused", "audio_network_changed"); else Update(code == "audio_download_interrupted" ? "paused" : "error", code); }
            finally
            {
                // When another holder has the lock, this run never got ownership and touches no
                // files.
                if (ownership is not null)
                {
                    if (currentRelative is not null)
                    {
                        var asset = catalog.Assets.Single(x=>x.Relative==currentRelative);
                        // The unpacked staging file is always removed. The resumable part goes
                        // only when discardPartial returns true.
                        try { RemoveOwned(Unpacked(asset)); if (discardPartial()) { RemoveOwned(Part(asset)); currentPartBytes = 0; Update("missing"); } }
                        catch (IOException) { Update("error", "audio_cleanup_failed"); }
                    }
                    // Recomputes progress from disk and persists it. When a partial is kept or
                    // cleanup failed, the status stays and the current error is published again.
                    try { if (!Snapshot().Installed) { MeasurePartial(); availableBytes = freeBytes(); requiredBytes = RequiredSpace(); if (discardPartial() && Snapshot().Error != "audio_cleanup_failed") Update(verified.Count > 0 ? "paused" : "missing"); else Update(null, Snapshot().Error); Persist(); } }
                    catch (IOException ex) { Update("error", Code(ex)); }
                    finally { ownership.Dispose(); }
                }
            }
        }
    }
    async Task Transfer(AudioLibraryAsset a, IAudioLibraryConnection network, CancellationToken ct)
    {
        // The resume offset is the existing part length. A part that already covers the whole
        // range returns without a request.
        var target=Part(a);EnsureDirectory(Path.GetDirectoryName(target)!);var offset=File.Exists(target)?new FileInfo(target).Length:0;if(offset>a.RangeBytes) throw new IOException("audio_partial_oversize");currentPartBytes=offset;if(offset==a.RangeBytes) return;network.Check();
        // Example with RangeStart 1000, RangeBytes 500 and offset 200: the request asks for bytes
        // 1200-1499. Identity encoding keeps the byte counts literal.
        using var request=new HttpRequestMessage(HttpMethod.Get,a.SourceUrl);request.Headers.Range=new RangeHeaderValue(a.RangeStart+offset,a.RangeStart+a.RangeBytes-1);request.Headers.AcceptEncoding.ParseAdd("identity");
        // A 45 second limit applies to receiving headers. A timeout surfaces as cancellation,
        // which Run reports as paused with audio_download_interrupted.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct);linked.CancelAfter(TimeSpan.FromSeconds(45));using var response=await network.Client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,linked.Token);network.Check();
        // The response must be 206 and echo exactly the requested span. Its total length must
        // equal ArchiveBytes, and it must carry no content encoding. With offset 200 above,
        // Content-Length must be 300.
        var range=response.Content.Headers.ContentRange;if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent||range==null||range.Unit!="bytes"||range.From!=a.RangeStart+offset||range.To!=a.RangeStart+a.RangeBytes-1||range.Length!=a.ArchiveBytes||response.Content.Headers.ContentLength!=a.RangeBytes-offset||response.Content.Headers.ContentEncoding.Count>0) throw new IOException("audio_range_rejected");
        // Offset zero truncates any leftover file. Otherwise bytes are appended after the kept
        // part.
        Update("downloading");await using var input=await response.Content.ReadAsStreamAsync(ct);NoLinks(target);await using var output=new FileStream(target,offset==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,262_144,true);var buffer=new byte[262_144];var downloaded=offset;
        try{
        // Each read has its own 45 second limit and never asks past the range end. Stream errors
        // become audio_download_interrupted, which Run treats as paused, not error.
        while(downloaded<a.RangeBytes){network.Check();using var read=CancellationTokenSource.CreateLinkedTokenSource(ct);read.CancelAfter(TimeSpan.FromSeconds(45));int count;try{count=await input.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,a.RangeBytes-downloaded)),read.Token);}catch(IOException){throw new IOException("audio_download_interrupted");}
        if(count==0) throw new IOException("audio_download_interrupted");
        // Free space is checked against this chunk before it is written.
        lock(gate)transferredBytes+=count;network.Check();Space(count);
        // The estimate falls by each chunk but never below Reserve.
        await output.WriteAsync(buffer.AsMemory(0,count),ct);downloaded+=count;lock(gate){currentPartBytes=downloaded;requiredBytes=Math.Max(Reserve,requiredBytes-count);}Update("downloading");
        // Flushes to disk after every 4 MiB written since the last flush. offset is reused here as
        // the last-flushed mark.
        if(downloaded-offset>=4*1024*1024){await output.FlushAsync(ct);output.Flush(true);offset=downloaded;}}
        network.Check();
        // Do not rely on HttpResponseMessage lifetime to close decompressed
        // catch-all ranges. One trailing byte proves EOF at exactly the
        // negotiated file boundary; that boundary byte is never written.
        using var eof=CancellationTokenSource.CreateLinkedTokenSource(ct);eof.CancelAfter(TimeSpan.FromSeconds(45));if(await input.ReadAsync(buffer.AsMemory(0,1),eof.Token)!=0)throw new IOException("audio_response_exceeds_range");
        }finally{output.Flush(true);}
    }
    /// <summary>
    /// The bundled file was validated just before this is called, and the bounded copy rejects any
    /// size change since.
    /// </summary>
    async Task CopyExisting(string source,string target,long expected,CancellationToken ct)
    {
        EnsureDirectory(Path.GetDirectoryName(target)!);NoLinks(source);NoLinks(target);await using var input=File.OpenRead(source);await using var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None,262_144,true);await CopyBounded(input,output,expected,ct);output.Flush(true);
    }
    async Task Inflate(AudioLibraryAsset a,CancellationToken ct)
    {
        // The deflate stream is opened with leaveOpen, and the part stream is disposed by its own
        // using. The output must inflate to exactly Bytes.
        var target=Unpacked(a);EnsureDirectory(Path.GetDirectoryName(target)!);NoLinks(target);await using var input=File.OpenRead(Part(a));using var inflater=new DeflateStream(input,CompressionMode.Decompress,true);await using var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None,262_144,true);await CopyBounded(inflater,output,a.Bytes,ct);output.Flush(true);
    }
    async Task CopyBounded(Stream input,Stream output,long expected,CancellationToken ct)
    {
        // Throws before writing a chunk that would pass expected, so the output never grows beyond
        // it. A short stream fails after the loop.
        var buffer=new byte[262_144];long total=0;int count;while((count=await input.ReadAsync(buffer.AsMemory(),ct))>0){if(count>expected-total)throw new IOException("audio_decoded_size_invalid");Space(count);await output.WriteAsync(buffer.AsMemory(0,count),ct);total+=count;}
        if(total!=expected)throw new IOException("audio_decoded_size_invalid");
    }
    async Task Commit(AudioLibraryAsset a,string staged,CancellationToken ct)
    {
        // The staged file is hashed before it overwrites any existing final file. A failed hash
        // leaves the staged file for the caller to remove.
        if(!await Valid(staged,a.Bytes,a.Sha256,ct))throw new IOException("audio_integrity_failed");ct.ThrowIfCancellationRequested();var final=Final(a);EnsureDirectory(Path.GetDirectoryName(final)!);NoLinks(staged);NoLinks(final);File.Move(staged,final,true);
    }
    /// <summary>
    /// Deletes only inside directory. The separator in the prefix test keeps a sibling such as
    /// directory + "2" from matching.
    /// </summary>
    void RemoveOwned(string file){var p=Path.GetFullPath(file);if(!p.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("audio_path_invalid");NoLinks(file);if(File.Exists(file))File.Delete(file);}
    /// <summary>
    /// Own audio_ messages pass through unchanged. Two specific low-word IOException HResult values
    /// map to insufficient space. Anything unrecognized becomes audio_storage_unavailable.
    /// </summary>
    internal static string Code(Exception e)=>e is IOException io&&io.Message.StartsWith("audio_",StringComparison.Ordinal)?io.Message:e is IOException&&((e.HResult&0xffff)==39||(e.HResult&0xffff)==112)?"audio_space_insufficient":e is HttpRequestException?"audio_download_unavailable":e is UnauthorizedAccessException?"audio_storage_access_denied":"audio_storage_unavailable";
    /// <summary>
    /// Collapses internal codes into fewer outward codes. Null stays null, and any unlisted code
    /// becomes internal_error.
    /// </summary>
    internal static string? PublicError(string? code)=>code switch{"audio_network_unavailable" or "audio_download_unavailable"=>"network_unavailable","audio_network_changed"=>"network_changed","audio_consent_required"=>"network_consent_required","audio_space_insufficient"=>"storage_insufficient","audio_range_rejected" or "audio_response_exceeds_range"=>"download_http_invalid","audio_download_interrupted"=>"download_incomplete","audio_partial_oversize"=>"download_partial_invalid","audio_decoded_size_invalid" or "audio_integrity_failed"=>"download_integrity_failed","audio_path_invalid" or "audio_path_link"=>"library_path_invalid","audio_storage_access_denied"=>"library_access_denied",string value when value.StartsWith("audio_catalog_",StringComparison.Ordinal)=>"library_catalog_invalid",null=>null,_=>"internal_error"};
}
