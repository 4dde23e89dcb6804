/*
 * Reads the shipped catalog of the full-audio archive and checks every entry before any of it is
 * used. Load reads the file beside the exe and passes its bytes to Parse. Parse throws an
 * IOException whose message is a short code naming the first rule an entry broke. It returns an
 * instance only when all entries pass, keeping a SHA-256 of the raw catalog bytes as CatalogHash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanleLia;

// One entry of the full-audio archive under speech-recorded/, and the part of the archive that holds its data.
internal sealed record AudioLibraryAsset(string Relative, long Bytes, string Sha256, string SourceUrl, long RangeStart, long RangeBytes,
    long ArchiveBytes, int Compression, string? CompressedSha256);

// The full-audio library: the catalog file shipped beside the exe.
internal sealed class AudioLibraryCatalog(string libraryId, IReadOnlyList<AudioLibraryAsset> assets, string catalogHash)
{
    internal const string FileName = "audio-library-catalog.json";
    internal const string Archive = "https://downloads.example/library/full-audio/english-master-1.1.14/windows/EnglishMaster-1.1.14-win-x64-full-audio-portable.zip";
    internal string LibraryId => libraryId;
    internal IReadOnlyList<AudioLibraryAsset> Assets => assets;
    internal string CatalogHash => catalogHash;
    /// <summary>
    /// Bytes to fetch from the archive, counted as stored ranges (compressed for deflated entries);
    /// TotalStorageBytes sums the unpacked sizes instead.
    /// </summary>
    internal long TotalBytes => assets.Sum(a => a.RangeBytes);
    internal long TotalStorageBytes => assets.Sum(a => a.Bytes);

    internal static AudioLibraryCatalog Load() => Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, FileName)));

    internal static AudioLibraryCatalog Parse(byte[] bytes)
    {
        string libraryId, archive; AudioLibraryAsset[] assets;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            libraryId = document.RootElement.GetProperty("libraryId").GetString()!;
            archive = document.RootElement.GetProperty("archive").GetString()!;
            // Web defaults match the camelCase JSON names to the record's members without regard
            // to case.
            assets = document.RootElement.GetProperty("assets").Deserialize<AudioLibraryAsset[]>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { throw new IOException("audio_catalog_invalid"); }
        // GetString yields null for a JSON null, so a null libraryId or a null asset entry is
        // caught here rather than inside the try.
        if (string.IsNullOrEmpty(libraryId) || assets is null || assets.Any(a => a is null)) throw new IOException("audio_catalog_invalid");
        if (archive != Archive) throw new IOException("audio_catalog_source");
        foreach (var asset in assets)
        {
            // Each path must be one of the four shapes, where xx is two lowercase hex digits, and
            // must occur exactly once; "../manifest.json" fails the pattern.
            if (asset.Relative is null || !Regex.IsMatch(asset.Relative, "\\A(?:manifest\\.json|words-ready\\.json|index/[a-f0-9]{2}\\.json|packs/[a-f0-9]{2}\\.mra)\\z") ||
                assets.Count(a => a.Relative == asset.Relative) != 1) throw new IOException("audio_catalog_path");
            // The compressed hash is required only for deflate (8), and may be null for 0; a
            // compression of 5 passes this line and is refused on the next.
            if (!Hash(asset.Sha256) || asset.Compression == 8 && !Hash(asset.CompressedSha256)) throw new IOException("audio_catalog_hash");
            if (asset.Compression is not (0 or 8)) throw new IOException("audio_catalog_compression");
            // Written as a subtraction so RangeStart + RangeBytes is never formed: with
            // ArchiveBytes 1000 and RangeBytes 200, RangeStart may be at most 800.
            if (asset.Bytes < 0 || asset.RangeStart < 0 || asset.RangeBytes < 1 || asset.RangeStart > asset.ArchiveBytes - asset.RangeBytes) throw new IOException("audio_catalog_range");
            if (asset.SourceUrl != archive) throw new IOException("audio_catalog_source");
        }
        return new(libraryId, assets, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    static bool Hash(string? value) => value is not null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z");
}
