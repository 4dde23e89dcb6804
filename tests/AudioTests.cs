/*
 * Tests the audio library download, and the serving of recorded audio, against an archive built in
 * memory. The constructor writes 16 zero bytes and then each file, deflating words-ready.json and
 * recording every file's range, size and hashes as catalog entries. CatalogFile turns those
 * entries into catalog JSON, and can replace one field of the first entry. Connection answers each
 * range request from the archive, can alter the bytes it returns, and can hold one range open so
 * that a pause can be tested. Each test gets its own temporary root, which Dispose removes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanleLia;
using Xunit;

namespace Program.Tests;

// The audio library download over an archive made here, served by range from this process.
public sealed class AudioTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("audio-").FullName;
    readonly byte[] archive;
    readonly List<Dictionary<string, object?>> assets = [];
    /// <summary>
    /// words-ready.json repeats a 13-byte string 500 times, 6500 bytes that compress well; the
    /// 700,000-byte pack is the only entry larger than the 300,000-byte stall threshold.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new()
    {
        ["manifest.json"] = Encoding.UTF8.GetBytes("{\"version\":2}"),
        ["words-ready.json"] = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("{\"version\":1}", 500))),
        ["packs/ab.mra"] = RandomNumberGenerator.GetBytes(700_000),
    };
    /// <summary>
    /// The downloader reads free space through a lambda, so a test can lower this value before it
    /// creates the downloader.
    /// </summary>
    long free = long.MaxValue / 4;

    public AudioTests()
    {
        using var blob = new MemoryStream();
        // The leading zero bytes keep every asset's range from starting at 0.
        blob.Write(new byte[16]);
        foreach (var (relative, bytes) in files)
        {
            var deflate = relative == "words-ready.json";
            var data = bytes;
            // A raw DeflateStream matches compression 8; the writer is disposed before ToArray so
            // that all its output is flushed.
            if (deflate) { using var packed = new MemoryStream(); using (var writer = new DeflateStream(packed, CompressionLevel.Optimal)) writer.Write(bytes); data = packed.ToArray(); }
            // rangeStart is the archive position before this file's data is written.
            assets.Add(new() { ["relative"] = relative, ["bytes"] = bytes.Length, ["sha256"] = Sha(bytes), ["sourceUrl"] = AudioLibraryCatalog.Archive, ["rangeStart"] = blob.Length,
                ["rangeBytes"] = data.Length, ["compression"] = deflate ? 8 : 0, ["compressedSha256"] = deflate ? Sha(data) : null });
            blob.Write(data);
        }
        archive = blob.ToArray();
        // archiveBytes can only be set once the whole archive is built.
        foreach (var asset in assets) asset["archiveBytes"] = archive.Length;
    }

    public void Dispose() => Directory.Delete(root, true);

    static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Only the first entry, manifest.json, gets the replaced field, so each malformed-catalog case
    /// breaks exactly one asset.
    /// </summary>
    byte[] CatalogFile(string? field = null, object? value = null) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        libraryId = "english-master-1.1.14-full-audio", archive = AudioLibraryCatalog.Archive,
        assets = assets.Select((asset, i) => i > 0 || field is null ? asset : new Dictionary<string, object?>(asset) { [field] = value })
    });

    AudioLibraryDownloader Downloader() => new(AudioLibraryCatalog.Parse(CatalogFile()), Path.Combine(root, "library"), Directory.CreateDirectory(Path.Combine(root, "bundled")).FullName, () => free);

    // Answers the downloader's range requests from the archive; a stall holds a range after its first bytes.
    sealed class Connection(byte[] archive, Func<long, byte[], byte[]>? tamper = null, TaskCompletionSource? stall = null) : HttpMessageHandler, IAudioLibraryConnection
    {
        /// <summary>
        /// Records the first byte of every range requested, so a test can see where a resume
        /// started.
        /// </summary>
        internal readonly List<long> Starts = [];
        /// <summary>
        /// false leaves the handler undisposed when a client made from it is disposed.
        /// </summary>
        public HttpClient Client => new(this, false);
        public CancellationToken Changed => CancellationToken.None;
        public void Check() { }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var range = request.Headers.Range!.Ranges.Single();
            Starts.Add(range.From!.Value);
            // Range To is inclusive, hence the + 1.
            var bytes = archive[(int)range.From!.Value..((int)range.To!.Value + 1)];
            bytes = tamper?.Invoke(range.From.Value, bytes) ?? bytes;
            // A stalling connection sends the first 300,000 bytes of a large range and then
            // blocks.
            HttpContent content = stall != null && bytes.Length > 300_000 ? new StreamContent(new Stalled(bytes[..300_000], stall)) : new ByteArrayContent(bytes);
            // The full length is still declared, so the downloader expects more bytes than arrive.
            content.Headers.ContentLength = bytes.Length;
            content.Headers.ContentRange = new ContentRangeHeaderValue(range.From.Value, range.To.Value, archive.Length);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content });
        }
    }

    sealed class Stalled(byte[] first, TaskCompletionSource stalled) : MemoryStream(first)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token)
        {
            var count = await base.ReadAsync(buffer, token);
            if (count > 0) return count;
            stalled.TrySetResult();
            // Waits until the token is cancelled and then throws; the return below is never
            // reached.
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        }
    }

    string Part => Path.Combine(root, "library", "parts", "packs", "ab.mra.part");

    async Task<AudioLibraryDownloader> Paused(TaskCompletionSource stalled)
    {
        var downloader = Downloader();
        await downloader.Initialize(default);
        using var pause = new CancellationTokenSource();
        // The false lambda is passed as Run's last argument.
        var run = downloader.Run(new Connection(archive, stall: stalled), pause.Token, () => false);
        await stalled.Task;
        pause.Cancel();
        // The pause token is cancelled only after the stall is signalled, so the part file already
        // holds 300,000 bytes.
        await run;
        return downloader;
    }

    [Fact]
    public async Task InitializeReportsAMissingLibrary()
    {
        var downloader = Downloader();
        await downloader.Initialize(default);
        Assert.Equal("missing", downloader.Snapshot().Status);
    }

    [Fact]
    public async Task RunDownloadsStoredAndDeflatedEntriesAndEndsReady()
    {
        var downloader = Downloader();
        await downloader.Initialize(default);
        await downloader.Run(new Connection(archive), default, () => false);
        var state = downloader.Snapshot();
        // Three assets are verified: the manifest, the deflated words file and the pack.
        Assert.Equal(("ready", null, 3), (state.Status, state.Error, state.VerifiedAssets));
        foreach (var (relative, bytes) in files) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(root, "library", "speech-recorded", relative)));
        Assert.True(File.Exists(Path.Combine(root, "library", "ready.json")));
        // A fresh downloader on the same directory must also report ready.
        var again = Downloader();
        await again.Initialize(default);
        Assert.Equal("ready", again.Snapshot().Status);
    }

    [Fact]
    public async Task PauseKeepsThePartialAndResumeContinuesFromIt()
    {
        var downloader = await Paused(new TaskCompletionSource());
        Assert.Equal("paused", downloader.Snapshot().Status);
        Assert.Equal(300_000, new FileInfo(Part).Length);
        var resume = new Connection(archive);
        await downloader.Run(resume, default, () => false);
        Assert.Equal("ready", downloader.Snapshot().Status);
        // The pack is the last entry written, so its range starts at archive.Length − 700,000;
        // only the pack is requested again, and that request starts 300,000 bytes into its range.
        Assert.Equal(archive.Length - files["packs/ab.mra"].Length + 300_000, resume.Starts.Single());
    }

    [Fact]
    public async Task CancelRemovesThePartial()
    {
        var downloader = await Paused(new TaskCompletionSource());
        await downloader.CancelPartial(default);
        Assert.False(File.Exists(Part));
        Assert.Equal(0, downloader.Snapshot().CurrentPartBytes);
    }

    [Fact]
    public async Task TamperedRangeFailsIntegrity()
    {
        var downloader = Downloader();
        // Flipping the first bit of every range breaks each hash; Initialize is not called before
        // Run here.
        await downloader.Run(new Connection(archive, (start, bytes) => { bytes[0] ^= 1; return bytes; }), default, () => false);
        var state = downloader.Snapshot();
        Assert.Equal(("error", "download_integrity_failed"), (state.Status, AudioLibraryDownloader.PublicError(state.Error)));
    }

    [Fact]
    public async Task TooLittleSpaceIsRefused()
    {
        // The library needs 13 + 6500 + 700,000 = 706,513 bytes beyond Reserve, far more than the
        // 1000 given.
        free = AudioLibraryDownloader.Reserve + 1000;
        var downloader = Downloader();
        await downloader.Run(new Connection(archive), default, () => false);
        Assert.Equal("storage_insufficient", AudioLibraryDownloader.PublicError(downloader.Snapshot().Error));
    }

    [Theory]
    [InlineData("relative", "../manifest.json", "audio_catalog_path")]
    [InlineData("sha256", "ABC", "audio_catalog_hash")]
    [InlineData("compression", 5, "audio_catalog_compression")]
    [InlineData("rangeBytes", 99999999, "audio_catalog_range")]
    [InlineData("sourceUrl", "https://downloads.example/other.zip", "audio_catalog_source")]
    public void LoadRefusesAMalformedCatalog(string field, object value, string code)
    {
        Assert.Equal(code, Assert.Throws<IOException>(() => AudioLibraryCatalog.Parse(CatalogFile(field, value))).Message);
        // Every catalog code maps to the same public error.
        Assert.Equal("library_catalog_invalid", AudioLibraryDownloader.PublicError(code));
    }

    [Fact]
    public void ShippedCatalogLoads() => Assert.Equal("english-master-1.1.14-full-audio", AudioLibraryCatalog.Load().LibraryId);

    [Fact]
    public void RecordedLibraryServesClipsRangesAndFilesItHolds()
    {
        // A 64-character folder name whose first two characters make it land in bucket ab.
        var text = "ab" + new string('c', 62);
        // Clip a occupies bytes 0..199 of the pack and clip b bytes 200..349, so b is 150 bytes
        // long.
        var pack = RandomNumberGenerator.GetBytes(350);
        var library = Directory.CreateDirectory(Path.Combine(root, "speech-recorded", "index")).Parent!.FullName;
        Directory.CreateDirectory(Path.Combine(library, "packs"));
        File.WriteAllBytes(Path.Combine(library, "packs", "ab.mra"), pack);
        File.WriteAllText(Path.Combine(library, "words-ready.json"), "{\"version\":1}");
        File.WriteAllText(Path.Combine(library, "index", "ab.json"), JsonSerializer.Serialize(new { version = 2, entries = new Dictionary<string, object> { [text] = new Dictionary<string, object> {
            ["SeldaVan English A (F1)"] = new { path = $"speech-recorded/v1/{text}/a.mp3", offset = 0, bytes = 200 },
            ["SeldaVan English B (M1)"] = new { path = $"speech-recorded/v1/{text}/b.mp3", offset = 200, bytes = 150 } } } }));
        var recordings = new RecordedAssetLibrary(root, "english-master-1.1.14-full-audio", Sha(Encoding.UTF8.GetBytes("{\"version\":1}")));
        var clip = $"/BuildYourBusiness/assets/english-master/speech-recorded/v1/{text}/b.mp3";
        byte[] Body(RecordedAssetLibrary.Reply reply) { using var copy = new MemoryStream(); reply.Body.CopyTo(copy); return copy.ToArray(); }

        var whole = recordings.Open(clip, "GET", null)!;
        Assert.Equal(200, whole.Status);
        // The whole clip is pack[200..350].
        Assert.Equal(pack[200..], Body(whole));
        Assert.Contains("ETag: \"english-master-1.1.14-full-audio\"", whole.Headers);
        var part = recordings.Open(clip, "GET", "bytes=10-19")!;
        Assert.Equal(206, part.Status);
        // Range 10-19 of the clip is pack[210..220].
        Assert.Equal(pack[210..220], Body(part));
        Assert.Contains("Content-Range: bytes 10-19/150", part.Headers);
        // Start 150 is past the clip's last byte, 149.
        Assert.Equal(416, recordings.Open(clip, "GET", "bytes=150-")!.Status);
        var head = recordings.Open(clip, "HEAD", null)!;
        // HEAD sends no body but still reports the full length.
        Assert.Equal((200, 0), (head.Status, Body(head).Length));
        Assert.Contains("Content-Length: 150", head.Headers);
        // c.mp3 has no index entry.
        Assert.Null(recordings.Open(clip.Replace("b.mp3", "c.mp3"), "GET", null));
        Assert.Equal(200, recordings.Open("/LanleLia/assets/english-master/speech-recorded/words-ready.json", "GET", null)!.Status);
        // An all-zero hash cannot match the file's, so words-ready.json is withheld.
        Assert.Null(new RecordedAssetLibrary(root, null, new string('0', 64)).Open("/LanleLia/assets/english-master/speech-recorded/words-ready.json", "GET", null));
    }
}
