/*
 * Builds a payload fixture whose proofs all agree: a zip of app files, recorded-speech buckets and
 * proof files, plus the catalog row that names the zip. It then runs the payload's own checks and
 * installer against it. MakeFixture hashes each file only once the bytes it covers are final. The
 * pack and index hashes go into the speech manifest, which with the inventory feeds the
 * verification file, whose hash joins the proofs in the contents list and the catalog row. One
 * test expects the checks to pass; the other corrupts the zip and expects no staging folder to be
 * left.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanleLia;
using Xunit;

namespace Program.Tests;

// The managed English Master payload's own checks, over a fixture made here: a catalog row and the zip it names.
public class PayloadTests
{
    static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    static byte[] Json(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    static void MakeFixture(string fixture)
    {
        // Ordinal sorting fixes the order of entries in the contents list and the zip, so the
        // fixture comes out the same on each run.
        var files = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in new[] { "ValteRix.exe", "ValteRix.dll", "ValteRix.runtimeconfig.json", "ValteRix.deps.json", "speech/voice.bin", "FixedRuntime/msedgewebview2.exe" })
            files[name] = Encoding.UTF8.GetBytes("fixture " + name);
        files["app.json"] = Json(new { id = "english_master", version = "1.1.13" });
        files["speech/manifest.json"] = Json(new { id = SelbeTo.BundledSpeechEngine.ModelId, files = Array.Empty<object>() });
        // Each text's SHA-256 is mapped to its language; that hash is the key the index,
        // words-ready and inventory files all use.
        var texts = new[] { ("Good morning", "en"), ("صباح الخير", "ar") }.ToDictionary(t => Sha(Encoding.UTF8.GetBytes(t.Item1)), t => t.Item2);
        var buckets = new Dictionary<string, object>();
        // Texts are grouped by the first two hex characters of their hash, with one index file and
        // one pack file per group.
        foreach (var bucket in texts.Keys.GroupBy(hash => hash[..2]))
        {
            var pack = new MemoryStream();
            var entries = new Dictionary<string, object>();
            foreach (var hash in bucket)
            {
                var voices = texts[hash] == "en" ? ManagedEnglishPayload.English : ManagedEnglishPayload.Arabic;
                entries[hash] = voices.Select((voice, i) =>
                {
                    // A clip is 120 copies of one letter (a for the first voice, b for the second,
                    // and so on) followed by the hash, so clips differ across voices and texts.
                    var clip = Encoding.UTF8.GetBytes(new string((char)('a' + i), 120) + hash);
                    // The offset is read before writing, so each entry points at the start of its
                    // clip in the pack: the first clip sits at 0, the second at 184 (120 letters
                    // plus a 64-character hash).
                    var offset = pack.Length; pack.Write(clip);
                    return (voice, (object)new { voice, contentSha256 = hash, path = $"speech-recorded/v1/{hash}/{(char)('a' + i)}.mp3", offset, bytes = clip.Length, durationMs = 900, sha256 = Sha(clip) });
                }).ToDictionary(c => c.voice, c => c.Item2);
            }
            var index = Json(new { version = 2, entries });
            files[$"speech-recorded/index/{bucket.Key}.json"] = index;
            files[$"speech-recorded/packs/{bucket.Key}.mra"] = pack.ToArray();
            // The bucket row records sizes and hashes of both the index and the pack, so changing
            // either file breaks the match.
            buckets[bucket.Key] = new { bytes = index.Length, sha256 = Sha(index), packBytes = pack.Length, packSHA256 = Sha(pack.ToArray()) };
        }
        files["speech-recorded/manifest.json"] = Json(new { version = 2, baseRate = 1, layout = "sha256-prefix", texts = texts.Count, clips = texts.Count * 7,
            voices = ManagedEnglishPayload.English.Concat(ManagedEnglishPayload.Arabic), buckets });
        files["speech-recorded/words-ready.json"] = Json(new { version = 1, hashes = texts.Keys });
        files[ManagedEnglishPayload.Inventory] = Json(new { version = 1, expectedTexts = texts.Count, expectedClips = texts.Count * 7, texts });
        var proofs = new Dictionary<string, object> { ["texts"] = texts.Count, ["clips"] = texts.Count * 7, ["inputSHA256"] = Sha(Encoding.UTF8.GetBytes("input")),
            ["inventorySHA256"] = Sha(files[ManagedEnglishPayload.Inventory]), ["manifestSHA256"] = Sha(files["speech-recorded/manifest.json"]) };
        files[ManagedEnglishPayload.Verification] = Json(new Dictionary<string, object>(proofs) { ["passed"] = true, ["completeAudio"] = true,
            ["libraries"] = new { windows = new { manifestSHA256 = proofs["manifestSHA256"] } } });
        // This hash is added only after the verification file is written, since that file cannot
        // hold its own hash.
        proofs["verificationSHA256"] = Sha(files[ManagedEnglishPayload.Verification]);
        var contents = Json(new { application = "english-master", version = "1.1.13", format = "ZIP64", library = new Dictionary<string, object>(proofs) { ["completeAudio"] = true },
            files = files.Select(f => new { path = f.Key, bytes = f.Value.Length, sha256 = Sha(f.Value) }) });
        // The contents list is built before it is added to files, so it lists every other file but
        // not itself.
        files[ManagedEnglishPayload.Contents] = contents;
        using var zip = new MemoryStream();
        // leaveOpen keeps the memory stream usable, and the archive is disposed, which finishes
        // the zip, before zip.ToArray reads it.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in files) { using var entry = archive.CreateEntry(name).Open(); entry.Write(bytes); }
        var file = "EnglishMaster-1.1.13-win-x64-full-audio-portable.zip";
        File.WriteAllBytes(Path.Combine(fixture, file), zip.ToArray());
        File.WriteAllBytes(Path.Combine(fixture, "catalog-entry.json"), Json(new { payloadType = ManagedEnglishPayload.PayloadType, version = "1.1.13", file,
            bytes = zip.Length, sha256 = Sha(zip.ToArray()), unpackedBytes = files.Values.Sum(f => (long)f.Length),
            fullAudio = new Dictionary<string, object>(proofs) { ["contentManifestSHA256"] = Sha(contents) } }));
    }

    [Fact]
    public void ManagedPayloadChecksPassOnAConsistentFixture()
    {
        var fixture = Directory.CreateTempSubdirectory("payload-").FullName;
        MakeFixture(fixture);
        var report = Path.Combine(fixture, "report.json");
        ManagedEnglishPayloadTests.Run(fixture, report);
        var result = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        Assert.True(result.GetProperty("Checks").GetArrayLength() > 20);
        // The report names a directory the run created, and it is removed along with the fixture.
        Directory.Delete(result.GetProperty("Directory").GetString()!, true);
        Directory.Delete(fixture, true);
    }

    [Fact]
    public async Task InstallThatFailsVerificationLeavesNoStage()
    {
        var fixture = Directory.CreateTempSubdirectory("payload-").FullName;
        MakeFixture(fixture);
        using var row = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(fixture, "catalog-entry.json")));
        var zip = Path.Combine(fixture, row.RootElement.GetProperty("file").GetString()!);
        // Flipping the low bit of the last byte keeps the zip's size but breaks the catalog row's
        // hash.
        var bytes = File.ReadAllBytes(zip); bytes[^1] ^= 1; File.WriteAllBytes(zip, bytes);
        var versions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SeldaVan", "Apps", "english_master", "versions");
        // Staging folders are looked for in the per-user versions folder, and the list is compared
        // before and after the failed install.
        string[] Stages() => Directory.Exists(versions) ? Directory.GetDirectories(versions, ".stage-*") : [];
        var before = Stages();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ManagedEnglishPayload.Install(zip, row.RootElement));
        Assert.Equal("package_hash_mismatch", error.Message);
        Assert.Equal(before, Stages());
        Directory.Delete(fixture, true);
    }
}
