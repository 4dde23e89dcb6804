/*
 * Runs a self-check of ManagedEnglishPayload against a fixture folder and writes a JSON report of
 * every named check. Each check is recorded in order, and the first failure throws, so the report
 * lists the passes up to and including the failing one. The checks cover path validation, full
 * verified extraction of the fixture archive, rejection of altered hashes, sizes, reused stages
 * and tampered archives, and selective removal of owned files. Any exception reaches the outer
 * catch, which writes a failure report and sets the process exit code to 1.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanleLia;

internal static class ManagedEnglishPayloadTests
{
    internal static void Run(string fixture, string report)
    {
        // Holds anonymous Name/Passed records in check order; they are serialized into the report
        // on both success and failure.
        var checks = new List<object>();
        // Each run gets a fresh, uniquely named temp root, so stage directories from earlier runs
        // cannot collide; the root is kept and its path goes into the report.
        var root = Path.Combine(Path.GetTempPath(), "SeldaVan-ManagedPayloadTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // The outcome is recorded before throwing, so a failing check still appears in the
            // report with Passed false.
            void check(string name, bool passed)
            {
                checks.Add(new { Name = name, Passed = passed });
                if (!passed) throw new Exception(name);
            }
            // Passes only if the action throws one of the listed exception types. An action that
            // returns normally records a failed check, and any other exception type escapes and
            // aborts the whole run.
            void rejects(string name, Action action)
            {
                var rejected = false;
                try { action(); }
                catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or KeyNotFoundException or JsonException)
                { rejected = true; }
                check(name, rejected);
            }
            // Each path covers a different form: parent traversal, rooted and drive-prefixed
            // paths, a backslash, colon stream syntax, empty and dot segments, reserved device
            // names, a trailing dot, a UserData prefix, and the owner marker name in two letter
            // cases.
            foreach (var path in new[] { "../outside", "/absolute", "C:/outside", "a\\b", "a:stream", "a//b", "a/./b", "CON.txt", "data/NUL", "a./b", "UserData/Cookies", ".managed-owner.json", ".MANAGED-OWNER.JSON" })
                rejects("Reject unsafe path: " + path, () => ManagedEnglishPayload.SafeRelative(path));
            check("Allow bounded packed audio path", ManagedEnglishPayload.SafeRelative("speech-recorded/packs/ab.mra") == "speech-recorded/packs/ab.mra");

            // The catalog entry supplies the Package record, and its File field names the archive
            // read from the same fixture folder.
            using var document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(fixture, "catalog-entry.json")));
            var package = ManagedEnglishPayload.Parse(document.RootElement);
            // The fixture is pinned to a literal version string, so replacing the fixture means
            // updating this literal.
            check("ZIP64 metadata parsed", package.Version == "1.1.13" && package.UnpackedBytes > 0);
            var original = File.ReadAllBytes(Path.Combine(fixture, package.File));
            var valid = Path.Combine(root, "valid");
            Directory.CreateDirectory(valid);
            using (var stream = new MemoryStream(original))
            {
                // Extracts into an empty, freshly created stage; the check expects more than ten
                // files plus the speech manifest.
                var files = ManagedEnglishPayload.ExtractVerified(stream, package, valid);
                check("Bilingual archive completely extracted", files.Length > 10 && File.Exists(Path.Combine(valid, "speech-recorded", "manifest.json")));
            }
            // Extraction by itself must not write the owner marker file.
            check("No ownership activation during pure extraction", !File.Exists(Path.Combine(valid, ".managed-owner.json")));

            // Only the expected hash changes and the archive bytes stay intact, so the rejection
            // has to come from the checksum comparison.
            rejects("Wrong outer checksum rejected", () => {
                var stage = Path.Combine(root, "bad-hash");
                Directory.CreateDirectory(stage);
                using var stream = new MemoryStream(original);
                ManagedEnglishPayload.ExtractVerified(stream, package with { Sha256 = new string('a', 64) }, stage);
            });
            // Declares one byte fewer than the true total, so this passes only if the unpacked
            // size must match exactly.
            rejects("Wrong declared unpacked size rejected", () => {
                var stage = Path.Combine(root, "bad-size");
                Directory.CreateDirectory(stage);
                using var stream = new MemoryStream(original);
                ManagedEnglishPayload.ExtractVerified(stream, package with { UnpackedBytes = package.UnpackedBytes - 1 }, stage);
            });
            // Reuses the already populated valid stage, so extraction must refuse that target
            // rather than write over it.
            rejects("Existing stage is never overwritten", () => {
                using var stream = new MemoryStream(original);
                ManagedEnglishPayload.ExtractVerified(stream, package, valid);
            });

            // Copies the original archive into memory and opens it in Update mode with leaveOpen
            // true, so the stream survives the archive's dispose. It applies the change and
            // returns the bytes rewritten when the archive is disposed.
            byte[] Mutate(Action<ZipArchive> change)
            {
                using MemoryStream output = new MemoryStream();
                output.Write(original);
                using (var archive = new ZipArchive(output, ZipArchiveMode.Update, true)) change(archive);
                return output.ToArray();
            }
            // Recomputes Bytes, Sha256 and UnpackedBytes from the mutated archive so the outer
            // checks pass and only per-entry validation can reject it.
            void changedRejects(string name, byte[] bytes)
            {
                ManagedEnglishPayload.Package changed;
                using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                    changed = package with { Bytes = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), UnpackedBytes = archive.Entries.Sum(e => e.Length) };
                var stage = Path.Combine(root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                rejects(name, () => { using var stream = new MemoryStream(bytes); ManagedEnglishPayload.ExtractVerified(stream, changed, stage); });
            }
            // Adds an entry whose name climbs out of the stage directory.
            changedRejects("Archive traversal rejected despite valid outer hash", Mutate(a => { using var s = a.CreateEntry("../escaped.txt").Open(); s.WriteByte(1); }));
            // Adds APP.JSON, meant to clash with an existing entry only by letter case.
            changedRejects("Case-insensitive duplicate rejected", Mutate(a => { using var s = a.CreateEntry("APP.JSON").Open(); s.WriteByte(1); }));
            // Adds a file entry named speech-recorded, which the manifest check above shows is
            // also a directory in the archive.
            changedRejects("File-directory collision rejected", Mutate(a => { using var s = a.CreateEntry("speech-recorded").Open(); s.WriteByte(1); }));
            // Writes a fixed external-attributes value onto the new entry; unchecked is needed
            // because the constant exceeds int.MaxValue.
            changedRejects("ZIP symbolic link rejected", Mutate(a => { var e = a.CreateEntry("linked.txt"); e.ExternalAttributes = unchecked((int)0xA1FF0000); using var s = e.Open(); s.WriteByte(1); }));
            // Replaces speech/voice.bin under the same name with different content, so only a
            // per-entry content check can catch it. The ! means a fixture without that entry
            // throws here and aborts the run.
            changedRejects("Corrupted payload rejected after valid outer hash", Mutate(a => { a.GetEntry("speech/voice.bin")!.Delete(); using var s = a.CreateEntry("speech/voice.bin").Open(); s.Write(System.Text.Encoding.UTF8.GetBytes("bad audio")); }));
            // Deletes the first .mra entry; First throws if the fixture has none.
            changedRejects("Missing full audio pack rejected", Mutate(a => a.Entries.First(e => e.FullName.EndsWith(".mra", StringComparison.Ordinal)).Delete()));

            // Builds a folder with one file matching its recorded data, one whose record does not
            // match, and user files that are not listed at all.
            var owned = Path.Combine(root, "delete-fixture"); Directory.CreateDirectory(owned);
            File.WriteAllText(Path.Combine(owned, "owned.dll"), "owned");
            File.WriteAllText(Path.Combine(owned, "changed.dll"), "changed by user");
            File.WriteAllText(Path.Combine(owned, "project.json"), "user project");
            Directory.CreateDirectory(Path.Combine(owned, "Projects"));
            File.WriteAllText(Path.Combine(owned, "Projects", "work.json"), "project");
            // "owned" is 5 bytes and its hash is read from disk, so it matches. The file "changed
            // by user" is 15 bytes, recorded as 3 bytes with a hash of repeated 'a' characters, so
            // it must be kept.
            var removals = new[] {
                new ManagedEnglishPayload.OwnedFile("owned.dll", 5, ManagedEnglishPayload.Sha(Path.Combine(owned, "owned.dll"))),
                new ManagedEnglishPayload.OwnedFile("changed.dll", 3, new string('a', 64))
            };
            ManagedEnglishPayload.RemoveOwnedFiles(owned, removals);
            check("Exact owned program file removed", !File.Exists(Path.Combine(owned, "owned.dll")));
            check("Modified program file retained", File.ReadAllText(Path.Combine(owned, "changed.dll")) == "changed by user");
            check("Unlisted projects retained", File.Exists(Path.Combine(owned, "project.json")) && File.Exists(Path.Combine(owned, "Projects", "work.json")));
            // Removal must validate listed paths just as extraction does.
            rejects("Uninstall path traversal rejected", () => ManagedEnglishPayload.RemoveOwnedFiles(owned, new[] { new ManagedEnglishPayload.OwnedFile("../outside", 1, new string('a', 64)) }));

            // Reached only after every check has passed.
            File.WriteAllText(report, JsonSerializer.Serialize(new { Success = true, Checks = checks, Directory = root, ValidExtracted = true, SecurityChecks = true }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception)
        {
            // exception.ToString carries the failing check name as the message, plus the stack
            // trace.
            File.WriteAllText(report, JsonSerializer.Serialize(new { Success = false, Checks = checks, Error = exception.ToString(), Directory = root }));
            Environment.ExitCode = 1;
        }
    }
}
