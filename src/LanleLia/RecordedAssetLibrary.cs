/*
 * Answers GET and HEAD requests for the recorded-audio library with a status, CRLF-joined headers
 * and a body held in memory. A clip path names a bucket by its first two hex digits. That bucket's
 * index file gives the clip's offset and length inside the matching pack, and the other files are
 * served whole. A single byte range, if given, is then cut from that span. Open returns null for
 * anything it does not serve, including paths missing from disk or from the index.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanleLia;

// Serves the recorded-audio library under root/speech-recorded/ to the page: its files, and each clip
// out of packs/xx.mra at the offset and length that index/xx.json gives for the clip's path.
internal sealed class RecordedAssetLibrary(string root, string? libraryId, string? wordsHash)
{
    /// <summary>
    /// Headers holds header lines joined by CRLF, with no trailing CRLF.
    /// </summary>
    internal sealed record Reply(Stream Body, int Status, string Reason, string Headers);

    const string Prefix = "/assets/english-master/speech-recorded/";

    internal Reply? Open(string path, string method, string? range)
    {
        // The prefix may sit after any leading segment, so both leading segments used in the tests
        // reach the same library.
        var at = path.IndexOf(Prefix, StringComparison.Ordinal);
        if (at < 0 || method is not ("GET" or "HEAD")) return null;
        var relative = path[(at + Prefix.Length)..];
        // Group 1 is the bucket: for v1/ab…/b.mp3 it is "ab", which selects index/ab.json and
        // packs/ab.mra.
        var match = Regex.Match(relative, "\\A(?:manifest\\.json|words-ready\\.json|index/[a-f0-9]{2}\\.json|v1/([a-f0-9]{2})[a-f0-9]{62}/[a-g]\\.mp3)\\z");
        if (!match.Success) return null;
        var library = Path.Combine(root, "speech-recorded");
        string file; long offset = 0, length;
        if (match.Groups[1].Success)
        {
            var bucket = match.Groups[1].Value;
            var index = Path.Combine(library, "index", bucket + ".json");
            file = Path.Combine(library, "packs", bucket + ".mra");
            if (!File.Exists(index) || !File.Exists(file)) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(index));
            // The index is laid out as entries → text → voice → {path, offset, bytes}; the first
            // entry whose path equals the requested one wins.
            var clip = document.RootElement.GetProperty("entries").EnumerateObject().SelectMany(text => text.Value.EnumerateObject())
                .Select(voice => voice.Value).FirstOrDefault(value => value.GetProperty("path").GetString() == "speech-recorded/" + relative);
            // FirstOrDefault yields a default JsonElement, whose kind is Undefined, when no entry
            // matches.
            if (clip.ValueKind != JsonValueKind.Object) return null;
            offset = clip.GetProperty("offset").GetInt64(); length = clip.GetProperty("bytes").GetInt64();
            // Refuses a clip that would run past the pack's end, without forming offset + length.
            if (offset < 0 || length < 0 || offset > new FileInfo(file).Length - length) return null;
        }
        else
        {
            file = Path.Combine(library, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(file)) return null;
            // When a hash is given, words-ready.json is served only if its SHA-256 matches;
            // otherwise the reply is null, as for a missing file.
            if (relative == "words-ready.json" && wordsHash is not null && Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))) != wordsHash) return null;
            length = new FileInfo(file).Length;
        }
        var headers = "Content-Type: " + (relative.EndsWith(".mp3", StringComparison.Ordinal) ? "audio/mpeg" : "application/json; charset=utf-8") +
            "\r\nAccept-Ranges: bytes" + (libraryId is null ? "" : $"\r\nETag: \"{libraryId}\"");
        long start = 0, end = length - 1;
        var status = 200; var reason = "OK";
        if (range is not null)
        {
            // For a 150-byte clip, "bytes=10-19" gives 10..19, "bytes=-50" gives 100..149,
            // "bytes=150-" gives start 150 > end 149 and a 416, and "bytes=-" gives a 416.
            var bytes = Regex.Match(range, "\\Abytes=(\\d*)-(\\d*)\\z");
            if (bytes.Success && bytes.Groups[1].Length > 0)
            {
                start = long.Parse(bytes.Groups[1].Value);
                // An end past the last byte is clamped to it.
                if (bytes.Groups[2].Length > 0) end = Math.Min(end, long.Parse(bytes.Groups[2].Value));
            }
            else if (bytes.Success && bytes.Groups[2].Length > 0) start = Math.Max(0, length - long.Parse(bytes.Groups[2].Value));
            if (!bytes.Success || bytes.Groups[1].Length + bytes.Groups[2].Length == 0 || start > end)
                return new(Stream.Null, 416, "Range Not Satisfiable", headers + $"\r\nContent-Range: bytes */{length}\r\nContent-Length: 0");
            status = 206; reason = "Partial Content"; headers += $"\r\nContent-Range: bytes {start}-{end}/{length}";
        }
        headers += $"\r\nContent-Length: {end - start + 1}";
        if (method == "HEAD") return new(Stream.Null, status, reason, headers);
        var body = new byte[end - start + 1];
        // Offset is 0 for whole files, so the same seek serves both clips and files.
        using (var input = File.OpenRead(file)) { input.Position = offset + start; input.ReadExactly(body); }
        return new(new MemoryStream(body), status, reason, headers);
    }
}
