/*
 * Installs, checks and removes a per-user managed copy of the English application from a ZIP
 * package described by a JSON row. Parse turns the row into a Package. Install then takes a named
 * mutex and extracts into a fresh stage directory through ExtractVerified, which checks the
 * package hash, every archive entry, the content manifest and, through VerifyAudio, every audio
 * clip. It writes an ownership marker, moves the stage into a versioned directory, records it in
 * current-user registry keys through Activate, and refreshes shortcuts. Uninstall and the
 * command-line handlers reverse this: they delete only files whose size and hash still match the
 * marker, after confirming the registry still names the same directory and marker hash.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Win32;

namespace LanleLia;

/// <summary>
/// Stateless helpers. All lasting state lives on disk and in the registry, and Install and
/// Uninstall serialise through the mutex from Lock.
/// </summary>
internal static class ManagedEnglishPayload
{
    /// <summary>
    /// Payload type for a package that carries every file, including all recorded audio, inside the
    /// ZIP.
    /// </summary>
    internal const string PayloadType = "english-master-zip64-v1";
    internal const string Contents = "PORTABLE-CONTENTS.json";
    internal const string Verification = "PORTABLE-AUDIO-VERIFICATION.json";
    internal const string Inventory = "PORTABLE-AUDIO-INVENTORY.json";
    /// <summary>
    /// Ownership marker written at the top of an installed version directory. SafeRelative rejects
    /// this name, so no archive entry or manifest path can supply or overwrite it.
    /// </summary>
    internal const string Owner = ".managed-owner.json";
    /// <summary>
    /// Bytes and Sha256 describe the ZIP itself. UnpackedBytes is the full installed size,
    /// including copied audio. ArchiveUnpackedBytes is what the ZIP alone expands to; Parse sets it
    /// equal to UnpackedBytes for full packages.
    /// </summary>
    internal sealed record Package(string Version, string File, long Bytes, string Sha256,
        long UnpackedBytes, JsonElement Audio, bool CopyAudio = false, long ArchiveUnpackedBytes = 0,
        int SharedAudioFiles = 0, long SharedAudioBytes = 0);
    /// <summary>
    /// Lower-case member names become the JSON keys of the marker when serialised with default
    /// options, and ReadOwner reads them back the same way.
    /// </summary>
    internal sealed record OwnedFile(string path, long bytes, string sha256);
    /// <summary>
    /// Content of the ownership marker. ReadOwner accepts only schema 1 with appId english_master
    /// and a directoryName that matches both the folder and the version and hash prefix.
    /// </summary>
    internal sealed record Ownership(int schema, string appId, string version,
        string packageSHA256, string contentManifestSHA256, string directoryName, OwnedFile[] files);
    /// <summary>
    /// Registry values are captured with their kinds so Restore can write them back unchanged.
    /// </summary>
    private sealed record RegistrySnapshot(bool Exists,
        Dictionary<string, (object? Value, RegistryValueKind Kind)> Values);
    /// <summary>
    /// Payload type for a template package whose speech-recorded files are not in the ZIP and are
    /// copied from a suite directory during extraction.
    /// </summary>
    internal const string CopyAudioPayloadType = "english-master-copy-audio-v1";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ValteRix-english_master";
    internal const string AppKey = @"Software\SeldaVan\Apps\english_master";
    /// <summary>
    /// Each installed version is a direct child of this folder, named version plus the first 16 hex
    /// digits of the package hash, for example 1.2.3-abcdef0123456789.
    /// </summary>
    private static string Versions => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "SeldaVan", "Apps", "english_master", "versions");

    /// <summary>
    /// Accepts both payload types. A missing or non-string payloadType returns false instead of
    /// throwing.
    /// </summary>
    internal static bool IsPayload(JsonElement row) =>
        row.TryGetProperty("payloadType", out JsonElement type) &&
        type.ValueKind == JsonValueKind.String &&
        type.GetString() is PayloadType or CopyAudioPayloadType;

    /// <summary>
    /// Every validation failure throws InvalidOperationException with a short code. The command
    /// handlers show that code as the error message.
    /// </summary>
    internal static void Need(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Only lower-case 64-digit hex is accepted, matching the output of Sha. The \z anchor also
    /// rejects a trailing newline that $ would allow.
    /// </summary>
    private static bool Hash(string? value) => value is not null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z");
    /// <summary>
    /// Lower-case hex SHA-256 of a file's contents, in the same form the manifests and the marker
    /// store.
    /// </summary>
    internal static string Sha(string file)
    {
        using var source = File.OpenRead(file);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source)).ToLowerInvariant();
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Validates a package row and builds a Package. A missing property makes GetProperty throw
    /// KeyNotFoundException instead of a Need code.
    /// </summary>
    internal static Package Parse(JsonElement row)
    {
        Need(IsPayload(row), "complete_english_payload_required");
        string version = Text("version");
        Need(Version.TryParse(version, out Version? parsed) && parsed.Build >= 0 &&
            parsed.Revision < 0 && parsed.ToString(3) == version, "invalid_package_version");
        bool copyAudio = Text("payloadType") == CopyAudioPayloadType;
        // For version 1.2.3 as a copy-audio package, the expected name is
        // EnglishMaster-1.2.3-win-x64-copy-audio-template.zip. The Package keeps this bare name
        // even when the row gave a downloads/ prefix.
        string expected = $"EnglishMaster-{version}-win-x64-{(copyAudio ? "copy-audio-template.zip" : "full-audio-portable.zip")}";
        string file = Text("file");
        Need(file == expected || file == $"downloads/{expected}" || file == $"downloads/apps/{expected}", "invalid_package_filename");
        long bytes = row.GetProperty("bytes").GetInt64(), unpacked = row.GetProperty("unpackedBytes").GetInt64();
        string sha = Text("sha256");
        // Both the ZIP size and the unpacked size must lie between 1 byte and 68_719_476_736 bytes
        // (64 GiB).
        Need(Hash(sha) && bytes is > 0 and <= 68_719_476_736L &&
            unpacked is > 0 and <= 68_719_476_736L, "invalid_package_bounds");
        JsonElement audio = row.GetProperty("fullAudio");
        foreach (string hash in new[] { "inputSHA256", "inventorySHA256", "manifestSHA256", "verificationSHA256", "contentManifestSHA256" })
            Need(Hash(audio.GetProperty(hash).GetString()), "invalid_audio_proof");
        int texts = audio.GetProperty("texts").GetInt32();
        // Each text has seven clips, one per voice, so 1000 texts require exactly 7000 clips.
        Need(texts is > 0 and <= 60_000 && audio.GetProperty("clips").GetInt32() == texts * 7, "invalid_audio_counts");
        long archiveUnpacked = copyAudio ? row.GetProperty("archiveUnpackedBytes").GetInt64() : unpacked;
        int sharedFiles = copyAudio ? row.GetProperty("sharedAudioFiles").GetInt32() : 0;
        long sharedBytes = copyAudio ? row.GetProperty("sharedAudioBytes").GetInt64() : 0;
        // For copy-audio packages, the shared audio makes up the difference between the full and
        // archive sizes. For example, 900 MB unpacked and 100 MB in the archive means 800 MB of
        // shared audio. The file count of 4 to 514 equals two fixed files plus an index and a pack
        // for each of 1 to 256 buckets, as ValidateSeed requires.
        Need(archiveUnpacked is > 0 && archiveUnpacked <= unpacked &&
            (!copyAudio || sharedFiles is >= 4 and <= 514 && sharedBytes > 0 &&
                sharedBytes == unpacked - archiveUnpacked && Hash(Text("sourcePayloadSHA256"))), "invalid_template_bounds");
        // Clone detaches the audio element from the caller's JsonDocument, so the Package stays
        // usable after that document is disposed.
        return new Package(version, expected, bytes, sha, unpacked, audio.Clone(), copyAudio, archiveUnpacked, sharedFiles, sharedBytes);
        // A JSON null string becomes "", which then fails the later format and equality checks.
        string Text(string key) => row.GetProperty(key).GetString() ?? "";
    }

    /// <summary>
    /// Accepts only forward-slash relative paths without drive colons, backslashes, or leading or
    /// trailing slashes. A trailing slash also rules out ZIP directory entries.
    /// </summary>
    internal static string SafeRelative(string value)
    {
        Need(!string.IsNullOrWhiteSpace(value) && value.Length <= 1024 &&
            !value.Contains('\\') && !value.Contains(':') && !value.StartsWith('/') && !value.EndsWith('/'), "unsafe_archive_path");
        foreach (string part in value.Split('/'))
        {
            // Each segment must be 1 to 255 characters, not "." or "..", must have no trailing
            // space or dot that Windows would strip, and no control or wildcard characters.
            Need(part.Length is > 0 and <= 255 && part is not ("." or "..") &&
                part.TrimEnd(' ', '.') == part && !part.Any(c => c < 32 || "<>\"|?*".Contains(c)), "unsafe_archive_path");
            // Device names are tested on the text before the first dot, so "con.txt" and "aux" are
            // both rejected regardless of case.
            Need(!Regex.IsMatch(part.Split('.')[0], "\\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\\z", RegexOptions.IgnoreCase), "reserved_archive_path");
        }
        // The marker name and profile or repository folder names are refused anywhere in the path,
        // so a package cannot place files into those locations.
        Need(!string.Equals(value, Owner, StringComparison.OrdinalIgnoreCase) &&
            !value.Split('/').Any(part => new[] { "userdata", "ebwebview", "webview2profile", ".git" }.Contains(part.ToLowerInvariant())),
            "profile_in_payload");
        return value;
    }

    /// <summary>
    /// Resolves a checked relative path under root. The separator added to the prefix keeps
    /// versions\ab from passing as a child of versions\a. NoLinks then rejects reparse points on
    /// every existing component.
    /// </summary>
    internal static string Child(string root, string relative)
    {
        SafeRelative(relative);
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Need(full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase), "path_outside_owned_directory");
        NoLinks(root, full);
        return full;
    }

    /// <summary>
    /// Walks from the path up to the boundary, including both ends, and fails on any existing
    /// component that is a reparse point. Components that do not exist yet are skipped, so callers
    /// check again after creating directories.
    /// </summary>
    private static void NoLinks(string root, string path)
    {
        string boundary = Path.GetFullPath(root), current = Path.GetFullPath(path);
        while (true)
        {
            if (File.Exists(current) || Directory.Exists(current))
                Need((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "reparse_point_in_program_path");
            if (string.Equals(current, boundary, StringComparison.OrdinalIgnoreCase)) break;
            string parent = Path.GetDirectoryName(current)!;
            Need(parent is not null && current.StartsWith(boundary, StringComparison.OrdinalIgnoreCase), "path_boundary_invalid");
            current = parent;
        }
    }

    /// <summary>
    /// Reads a small ZIP entry into memory. The cap is enforced on the bytes actually decompressed,
    /// not just on the declared length, and the final length must equal the declared one.
    /// </summary>
    private static byte[] ReadEntry(ZipArchiveEntry entry, int maximum)
    {
        Need(entry.Length >= 0 && entry.Length <= maximum, "metadata_too_large");
        using var src = entry.Open(); using MemoryStream output = new();
        byte[] buffer = new byte[1 << 16]; int count;
        while ((count = src.Read(buffer)) > 0)
        {
            Need(output.Length + count <= maximum, "metadata_too_large");
            output.Write(buffer, 0, count);
        }
        Need(output.Length == entry.Length, "metadata_size_mismatch");
        return output.ToArray();
    }

    /// <summary>
    /// Limits nesting to 32 levels and rejects duplicate property names. With duplicates, a
    /// property lookup could silently pick one of two differing values.
    /// </summary>
    private static JsonDocument Json(byte[] bytes)
    {
        var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
        Unique(document.RootElement);
        return document;
    }

    /// <summary>
    /// Recursive. Names are compared ordinally, so "a" and "A" count as different properties.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty p in value.EnumerateObject())
            {
                Need(names.Add(p.Name), "duplicate_json_property");
                Unique(p.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement v in value.EnumerateArray()) Unique(v);
        }
    }

    /// <summary>
    /// Checks the file size before reading, so an oversized file is refused without being loaded.
    /// </summary>
    private static JsonDocument JsonFile(string file, int maximum)
    {
        Need(new FileInfo(file).Length <= maximum, "metadata_too_large");
        return Json(File.ReadAllBytes(file));
    }

    /// <summary>
    /// Checks the package and extracts into stage, then returns the owned files sorted ordinally.
    /// Order: whole-package hash, entry checks, manifest checks, seed checks, copy with per-file
    /// hashing, then app identity and audio verification on the staged copies.
    /// </summary>
    internal static OwnedFile[] ExtractVerified(Stream source, Package package, string stage, string? suiteDirectory = null)
    {
        // The stream is hashed in full and rewound before the archive reads it. The archive is
        // opened with leaveOpen true, so the caller's using still closes the stream.
        Need(source.Length == package.Bytes, "package_size_mismatch");
        source.Position = 0;
        Need(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(source)).ToLowerInvariant() == package.Sha256,
            "package_hash_mismatch");
        source.Position = 0;
        // Extraction uses CreateNew, so the stage must exist and be empty.
        Need(Directory.Exists(stage) && !Directory.EnumerateFileSystemEntries(stage).Any(), "fresh_stage_required");
        using ZipArchive archive = new(source, ZipArchiveMode.Read, true);
        Need(archive.Entries.Count is > 0 and <= 20000, "invalid_archive_count");
        // Keys ignore case to match Windows paths, so "A.txt" and "a.txt" in one archive fail as
        // duplicates.
        Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = SafeRelative(entry.FullName);
            Need(entries.TryAdd(name, entry), "duplicate_archive_path");
            // The upper 16 external-attribute bits hold a Unix mode. File type 0 means no Unix
            // information and 0x8000 means a regular file. Symlinks (0xA000) and directories
            // (0x4000) are refused.
            int attributes = entry.ExternalAttributes >> 16 & 0xF000;
            Need(attributes is 0 or 0x8000, "archive_link_or_directory");
            // The low bits hold DOS attributes. A set reparse-point flag is refused.
            Need((entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) == 0, "archive_reparse_point");
            // Each entry is limited to 16 GiB. The running total uses checked arithmetic and may
            // never pass the declared unpacked size.
            Need(entry.Length >= 0 && entry.Length <= 17_179_869_184L, "invalid_archive_entry_size");
            total = checked(total + entry.Length);
            Need(total <= package.UnpackedBytes, "archive_exceeds_declared_size");
        }
        // The archive total must match exactly. For a template this is ArchiveUnpackedBytes, since
        // the shared audio is added later from the suite.
        Need(total == (package.CopyAudio ? package.ArchiveUnpackedBytes : package.UnpackedBytes) &&
            entries.ContainsKey(Contents), "archive_size_or_manifest_missing");
        // Strips one segment per pass and fails if any ancestor is itself a file entry. For
        // example, "speech" and "speech/voice.bin" cannot both exist.
        foreach (string name in entries.Keys)
            for (string parent = name; parent.Contains('/');)
                Need(!entries.ContainsKey(parent = parent[..parent.LastIndexOf('/')]), "archive_file_directory_collision");

        // The content manifest is capped at 4 MiB and its hash is checked against the row before
        // it is parsed.
        byte[] contentBytes = ReadEntry(entries[Contents], 4 << 20);
        Need(Sha(contentBytes) == package.Audio.GetProperty("contentManifestSHA256").GetString(),
            "content_manifest_hash_mismatch");
        using JsonDocument content = Json(contentBytes);
        JsonElement root = content.RootElement;
        Need(root.GetProperty("application").GetString() == "english-master" &&
            root.GetProperty("version").GetString() == package.Version && root.GetProperty("format").GetString() == "ZIP64",
            "english_identity_mismatch");
        JsonElement library = root.GetProperty("library");
        Need(library.GetProperty("completeAudio").GetBoolean(), "audio_incomplete");
        // Values are compared by their raw JSON text, so numbers and strings must match the row
        // exactly.
        foreach (string key in new[] { "texts", "clips", "inputSHA256", "inventorySHA256", "manifestSHA256", "verificationSHA256" })
        {
            string actual = library.GetProperty(key).ToString(), expected = package.Audio.GetProperty(key).ToString();
            Need(actual == expected, "audio_proof_mismatch");
        }
        Dictionary<string, OwnedFile> files = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement record in root.GetProperty("files").EnumerateArray())
        {
            string path = SafeRelative(record.GetProperty("path").GetString() ?? "");
            long size = record.GetProperty("bytes").GetInt64();
            string fileSha = record.GetProperty("sha256").GetString() ?? "";
            // In template mode, speech-recorded files must be absent from the archive. Every other
            // path must be an archive entry whose length equals the descriptor's size.
            bool copiedAudio = package.CopyAudio && path.StartsWith("speech-recorded/", StringComparison.Ordinal);
            Need(path != Contents && Hash(fileSha) && size >= 0 &&
                (copiedAudio ? !entries.ContainsKey(path) : entries.TryGetValue(path, out var e) && e.Length == size),
                "invalid_file_descriptor");
            Need(files.TryAdd(path, new OwnedFile(path, size, fileSha)), "duplicate_file_descriptor");
        }
        OwnedFile[] seedFiles = files.Values.Where(f => package.CopyAudio && f.path.StartsWith("speech-recorded/", StringComparison.Ordinal)).ToArray();
        // Descriptors plus the content manifest, minus seed files, must equal the entry count. For
        // example, 50 descriptors with 10 seed files require exactly 41 entries, each of them
        // described.
        Need(files.Count + 1 - seedFiles.Length == entries.Count &&
            entries.Keys.All(k => k == Contents || files.ContainsKey(k)), "archive_manifest_set_mismatch");
        // The sum covers seed files too, so it is compared against the full UnpackedBytes, not the
        // archive size.
        Need(checked(files.Values.Sum(f => f.bytes) + contentBytes.Length) == package.UnpackedBytes, "full_install_size_mismatch");
        foreach (string name in files.Keys)
            for (string parent = name; parent.Contains('/');)
                Need(!files.ContainsKey(parent = parent[..parent.LastIndexOf('/')]), "manifest_file_directory_collision");
        foreach (string required in new[] { "ValteRix.exe", "ValteRix.dll", "ValteRix.runtimeconfig.json", "ValteRix.deps.json",
            "app.json", Verification, Inventory, "speech/manifest.json", "speech/voice.bin", "speech-recorded/manifest.json",
            "speech-recorded/words-ready.json", "FixedRuntime/msedgewebview2.exe" })
            Need(files.ContainsKey(required), "required_payload_file_missing");
        // The receipt files shipped in the package must hash to the values the row declares.
        // VerifyAudio then reads their contents.
        Need(files[Verification].sha256 == package.Audio.GetProperty("verificationSHA256").GetString() &&
            files[Inventory].sha256 == package.Audio.GetProperty("inventorySHA256").GetString(), "embedded_receipt_mismatch");
        // The suite copy is validated before any file is written to the stage.
        if (package.CopyAudio) ValidateSeed(suiteDirectory, package, seedFiles);
        // Added after the descriptor checks, so the manifest is extracted and recorded in the
        // marker like any other owned file.
        files.Add(Contents, new OwnedFile(Contents, contentBytes.Length, Sha(contentBytes)));
        foreach (OwnedFile file in files.Values)
        {
            // NoLinks runs again after CreateDirectory because the new directories did not exist
            // when Child first checked them.
            string target = Child(stage, file.path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); NoLinks(stage, target);
            using Stream src = package.CopyAudio && file.path.StartsWith("speech-recorded/", StringComparison.Ordinal)
                ? new FileStream(Child(suiteDirectory!, file.path), FileMode.Open, FileAccess.Read, FileShare.Read)
                : entries[file.path].Open();
            using FileStream dst = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            // Writing stops with an error as soon as more bytes arrive than the descriptor allows.
            // The final check requires both the exact length and the SHA-256.
            byte[] buffer = new byte[1 << 20]; long written = 0; int count;
            while ((count = src.Read(buffer)) > 0)
            {
                written = checked(written + count); Need(written <= file.bytes, "decompressed_entry_exceeds_bound");
                dst.Write(buffer, 0, count); hash.AppendData(buffer, 0, count);
            }
            Need(written == file.bytes && Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() == file.sha256,
                "extracted_file_hash_mismatch");
            // Flush(true) asks the operating system to write the data to disk before the stage can
            // be moved and activated.
            dst.Flush(true);
        }
        // The staged app.json must name english_master and the package version. It is limited to
        // 64 KiB.
        using (JsonDocument installed = JsonFile(Child(stage, "app.json"), 64 * 1024))
            Need(installed.RootElement.GetProperty("id").GetString() == "english_master" &&
                installed.RootElement.GetProperty("version").GetString() == package.Version, "english_app_identity_mismatch");
        // Audio is verified on the staged files, so the template's copied audio is covered as
        // well.
        VerifyAudio(stage, package);
        return files.Values.OrderBy(f => f.path, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The suite must be an existing absolute directory with no reparse point from the drive root
    /// down.
    /// </summary>
    private static void ValidateSeed(string? suiteDirectory, Package package, OwnedFile[] files)
    {
        Need(suiteDirectory is not null && Path.IsPathFullyQualified(suiteDirectory) &&
            Directory.Exists(suiteDirectory), "suite_audio_source_required");
        string suite = Path.GetFullPath(suiteDirectory);
        NoLinks(Path.GetPathRoot(suite)!, suite);
        // The seed descriptors must match the file count and byte total declared in the row.
        Need(files.Length == package.SharedAudioFiles && files.Sum(f => f.bytes) == package.SharedAudioBytes, "shared_audio_count_or_size_mismatch");
        Dictionary<string, OwnedFile> audio = files.ToDictionary(f => f.path, StringComparer.Ordinal);
        string manifestPath = Child(suite, "speech-recorded/manifest.json");
        // The suite manifest's real size and hash, the descriptor's hash and the row's
        // manifestSHA256 must all agree before it is parsed.
        Need(audio.ContainsKey("speech-recorded/manifest.json") &&
            new FileInfo(manifestPath).Length == audio["speech-recorded/manifest.json"].bytes &&
            Sha(manifestPath) == package.Audio.GetProperty("manifestSHA256").GetString() &&
            audio["speech-recorded/manifest.json"].sha256 == package.Audio.GetProperty("manifestSHA256").GetString(), "suite_audio_manifest_mismatch");
        using JsonDocument manifest = JsonFile(manifestPath, 4 << 20);
        JsonElement root = manifest.RootElement;
        Need(root.GetProperty("version").GetInt32() == 2 && root.GetProperty("baseRate").GetInt32() == 1 &&
            root.GetProperty("layout").GetString() == "sha256-prefix" &&
            root.GetProperty("texts").GetInt32() == package.Audio.GetProperty("texts").GetInt32() &&
            root.GetProperty("clips").GetInt32() == package.Audio.GetProperty("clips").GetInt32(), "suite_audio_identity_mismatch");
        Need(root.GetProperty("voices").EnumerateArray().Select(v => v.GetString()!).SequenceEqual([.. English, .. Arabic]), "suite_audio_voices_mismatch");
        // The expected set starts with two fixed files, and each bucket adds an index and a pack.
        // Three buckets therefore give eight files.
        HashSet<string> expected = new(StringComparer.Ordinal) { "speech-recorded/manifest.json", "speech-recorded/words-ready.json" };
        int buckets = 0;
        foreach (var bucket in root.GetProperty("buckets").EnumerateObject())
        {
            // At most 256 buckets, each named with two lower-case hex digits.
            Need(++buckets is <= 256 && Regex.IsMatch(bucket.Name, "\\A[a-f0-9]{2}\\z"), "invalid_seed_bucket");
            foreach (var part in new[] { ("index/", ".json", "bytes", "sha256"), ("packs/", ".mra", "packBytes", "packSHA256") })
            {
                string path = $"speech-recorded/{part.Item1}{bucket.Name}{part.Item2}";
                Need(expected.Add(path) && audio.ContainsKey(path), "missing_seed_component");
                // Each component descriptor must match the size and hash recorded for its bucket
                // in the suite manifest.
                Need(audio[path].bytes == bucket.Value.GetProperty(part.Item3).GetInt64() &&
                    audio[path].sha256 == bucket.Value.GetProperty(part.Item4).GetString(), "seed_component_identity_mismatch");
            }
        }
        // The seed descriptors must be exactly the expected set, with nothing extra.
        Need(buckets > 0 && expected.SetEquals(audio.Keys), "exact_seed_file_set_required");
        // Only presence and length are checked here. The content hashes are checked while the
        // files are copied during extraction.
        foreach (OwnedFile file in files)
        {
            string source = Child(suite, file.path);
            Need(File.Exists(source) && new FileInfo(source).Length == file.bytes, "missing_or_changed_seed_file");
        }
    }

    /// <summary>
    /// Proves the staged audio is complete. It checks receipts against the row, then the manifest,
    /// then each bucket's index and pack down to every clip, then the ready list.
    /// </summary>
    private static void VerifyAudio(string stage, Package package)
    {
        using JsonDocument verification = JsonFile(Child(stage, Verification), 4 << 20);
        JsonElement receipt = verification.RootElement;
        Need(receipt.GetProperty("passed").GetBoolean() && receipt.GetProperty("completeAudio").GetBoolean(), "embedded_verification_incomplete");
        foreach (string key in new[] { "texts", "clips", "inputSHA256", "inventorySHA256" })
            Need(receipt.GetProperty(key).ToString() == package.Audio.GetProperty(key).ToString(), "embedded_receipt_proof_mismatch");
        Need(receipt.GetProperty("libraries").GetProperty("windows").GetProperty("manifestSHA256").GetString() ==
            package.Audio.GetProperty("manifestSHA256").GetString(), "embedded_pack_manifest_mismatch");
        using JsonDocument inventory = JsonFile(Child(stage, Inventory), 16 << 20);
        JsonElement root = inventory.RootElement;
        int count = package.Audio.GetProperty("texts").GetInt32();
        Need(root.GetProperty("version").GetInt32() == 1 && root.GetProperty("expectedTexts").GetInt32() == count &&
            root.GetProperty("expectedClips").GetInt32() == count * 7, "embedded_inventory_counts_mismatch");
        // Maps each text hash to its language. Duplicate names were already rejected by Json.
        Dictionary<string, string> texts = root.GetProperty("texts").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.Ordinal);
        // Every text is "en" or "ar", and both languages appear at least once.
        Need(texts.Count == count && texts.Values.All(v => v is "en" or "ar") &&
            texts.Values.Contains("en") && texts.Values.Contains("ar"), "embedded_inventory_language_mismatch");
        string manifestPath = Child(stage, "speech-recorded/manifest.json");
        Need(Sha(manifestPath) == package.Audio.GetProperty("manifestSHA256").GetString(), "audio_manifest_changed");
        using JsonDocument manifest = JsonFile(manifestPath, 4 << 20);
        JsonElement manifestRoot = manifest.RootElement;
        Need(manifestRoot.GetProperty("version").GetInt32() == 2 &&
            manifestRoot.GetProperty("baseRate").GetInt32() == 1 &&
            manifestRoot.GetProperty("layout").GetString() == "sha256-prefix" &&
            manifestRoot.GetProperty("texts").GetInt32() == count &&
            manifestRoot.GetProperty("clips").GetInt32() == count * 7, "invalid_audio_manifest");
        Need(manifestRoot.GetProperty("voices").EnumerateArray().Select(v => v.GetString()!)
            .SequenceEqual([.. English, .. Arabic]), "incomplete_voice_catalog");
        // Collects text hashes across all buckets, so a text listed in two buckets fails when
        // added the second time.
        HashSet<string> actualHashes = new(StringComparer.Ordinal);
        var buckets = manifestRoot.GetProperty("buckets").EnumerateObject().ToArray();
        Need(buckets.Length is > 0 and <= 256, "invalid_audio_buckets"); int clips = 0;
        foreach (var bucket in buckets)
        {
            Need(Regex.IsMatch(bucket.Name, "\\A[a-f0-9]{2}\\z"), "invalid_audio_bucket");
            JsonElement meta = bucket.Value;
            string indexPath = Child(stage, $"speech-recorded/index/{bucket.Name}.json");
            string packPath = Child(stage, $"speech-recorded/packs/{bucket.Name}.mra");
            // Index and pack files must match the sizes and hashes in the manifest before they are
            // parsed or read.
            Need(new FileInfo(indexPath).Length == meta.GetProperty("bytes").GetInt64() &&
                Sha(indexPath) == meta.GetProperty("sha256").GetString(), "audio_index_changed");
            Need(new FileInfo(packPath).Length == meta.GetProperty("packBytes").GetInt64() &&
                Sha(packPath) == meta.GetProperty("packSHA256").GetString(), "audio_pack_changed");
            using JsonDocument index = JsonFile(indexPath, 2 << 20);
            Need(index.RootElement.GetProperty("version").GetInt32() == 2, "invalid_audio_index");
            var entries = index.RootElement.GetProperty("entries").EnumerateObject().ToArray();
            // Each bucket index holds between 1 and 1000 texts.
            Need(entries.Length is > 0 and <= 1000, "invalid_audio_index_count");
            using FileStream pack = File.OpenRead(packPath);
            List<(long Start, long End)> ranges = [];
            foreach (var entry in entries)
            {
                // An entry name is a text hash that must start with its bucket name, appear in the
                // inventory and occur only once.
                Need(Hash(entry.Name) && entry.Name.StartsWith(bucket.Name, StringComparison.Ordinal) &&
                    texts.ContainsKey(entry.Name) && actualHashes.Add(entry.Name), "unexpected_audio_text");
                string[] voices = texts[entry.Name] == "en" ? English : Arabic;
                var clipsRoot = entry.Value.EnumerateObject().ToArray();
                // Exactly seven clips, named by the voice list of the text's language.
                Need(clipsRoot.Length == 7 && clipsRoot.Select(e => e.Name).ToHashSet(StringComparer.Ordinal)
                    .SetEquals(voices), "missing_audio_voice");
                for (int i = 0; i < voices.Length; i++)
                {
                    JsonElement clip = entry.Value.GetProperty(voices[i]);
                    long offset = clip.GetProperty("offset").GetInt64(), length = clip.GetProperty("bytes").GetInt64();
                    int durationMilliseconds = clip.GetProperty("durationMs").GetInt32();
                    string clipHash = clip.GetProperty("sha256").GetString()!;
                    // The clip path letter follows the voice position: 'a' + 0 gives a.mp3 and 'a'
                    // + 6 gives g.mp3.
                    Need(clip.GetProperty("voice").GetString() == voices[i] &&
                        clip.GetProperty("contentSha256").GetString() == entry.Name &&
                        clip.GetProperty("path").GetString() == $"speech-recorded/v1/{entry.Name}/{(char)('a' + i)}.mp3",
                        "invalid_audio_clip_identity");
                    // Writing the end test as offset <= pack.Length - length avoids overflow in
                    // offset + length. Clips are 100 bytes to 16 MiB and at most 1,800,000 ms
                    // long.
                    Need(Hash(clipHash) && offset >= 0 && length is >= 100 and <= 16 * 1024 * 1024 &&
                        offset <= pack.Length - length && durationMilliseconds is > 0 and <= 1_800_000,
                        "invalid_audio_clip_bounds");
                    pack.Position = offset;
                    using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                    byte[] buffer = new byte[1 << 16];
                    // Hashes exactly the clip's byte range. A zero-byte read before the range ends
                    // means the pack is shorter than the index claims.
                    for (long remaining = length; remaining > 0;)
                    {
                        int read = pack.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        Need(read > 0, "truncated_audio_clip");
                        hash.AppendData(buffer, 0, read); remaining -= read;
                    }
                    Need(Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() == clipHash, "audio_clip_hash_mismatch");
                    ranges.Add((offset, offset + length)); clips++;
                }
            }
            // Sorted ranges must tile the pack with no gap or overlap. For a 1200-byte pack,
            // (0,500) and (500,1200) pass, while (0,500) and (600,1200) fail at 600.
            long at = 0;
            foreach (var range in ranges.OrderBy(r => r.Start))
            {
                Need(range.Start == at, "audio_clip_overlap_or_gap"); at = range.End;
            }
            Need(at == pack.Length, "unverified_pack_bytes");
        }
        // Every inventory text must appear in some bucket, with seven clips each.
        Need(actualHashes.SetEquals(texts.Keys) && clips == count * 7, "audio_inventory_incomplete");
        using JsonDocument ready = JsonFile(Child(stage, "speech-recorded/words-ready.json"), 8 << 20);
        string[] readyHashes = ready.RootElement.GetProperty("hashes").EnumerateArray().Select(v => v.GetString() ?? "").ToArray();
        // The ready list must have count entries forming the same set. A duplicate entry shrinks
        // the set below count, so SetEquals then fails.
        Need(ready.RootElement.GetProperty("version").GetInt32() == 1 && readyHashes.Length == count &&
            actualHashes.SetEquals(readyHashes), "audio_ready_inventory_mismatch");
    }

    /// <summary>
    /// Order matters: manifests must list the voices in this order, and position i gives clip
    /// letter 'a' + i.
    /// </summary>
    internal static readonly string[] English =
        ["SeldaVan English A (F1)", "SeldaVan English B (M1)", "SeldaVan English C (F2)", "SeldaVan English D (M2)", "SeldaVan English E (F3)", "SeldaVan English F (M3)", "SeldaVan English G (F4)"];
    internal static readonly string[] Arabic =
        ["SeldaVan Arabic (F1)", "SeldaVan Arabic (M1)", "SeldaVan Arabic (F2)", "SeldaVan Arabic (M2)", "SeldaVan Arabic (F3)", "SeldaVan Arabic (M3)", "SeldaVan Arabic (F4)"];

    /// <summary>
    /// The mutex name comes from a hash of the versions path, so installs and uninstalls of the
    /// same per-user location exclude each other. WaitOne(0) fails at once if another holder
    /// exists. AbandonedMutexException still grants ownership, so the mutex is returned.
    /// </summary>
    private static Mutex Lock()
    {
        var value = new Mutex(false, @"Local\SeldaVan.EnglishManagedInstall." +
            Sha(Encoding.UTF8.GetBytes(Versions)).Substring(0, 16));
        try { Need(value.WaitOne(0), "english_installation_busy"); return value; }
        catch (AbandonedMutexException) { return value; }
        catch { value.Dispose(); throw; }
    }

    /// <summary>
    /// Accepts only a direct child of the versions folder named like 1.2.3-abcdef0123456789. No
    /// reparse point is allowed from the local application data folder down to it.
    /// </summary>
    private static string ManagedDirectory(string directory)
    {
        string parent = Path.GetFullPath(Versions), full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        Need(string.Equals(Path.GetDirectoryName(full), parent, StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(Path.GetFileName(full), "\\A\\d+\\.\\d+\\.\\d+-[a-f0-9]{16}\\z"), "unowned_program_directory");
        NoLinks(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), full);
        return full;
    }

    /// <summary>
    /// The marker file must hash to the value stored in the registry before its contents are
    /// trusted for deletion. Its directoryName must equal both the folder name and version plus the
    /// first 16 hash digits.
    /// </summary>
    private static Ownership ReadOwner(string directory, string expectedHash)
    {
        directory = ManagedDirectory(directory);
        string file = Path.Combine(directory, Owner);
        Need(Hash(expectedHash) && File.Exists(file) && Sha(file) == expectedHash, "managed_ownership_changed");
        using JsonDocument document = JsonFile(file, 4 << 20);
        Ownership owner = JsonSerializer.Deserialize<Ownership>(document.RootElement.GetRawText())
            ?? throw new InvalidOperationException("invalid_managed_owner");
        Need(owner.schema == 1 && owner.appId == "english_master" && Hash(owner.packageSHA256) &&
            Hash(owner.contentManifestSHA256) && owner.directoryName == Path.GetFileName(directory) &&
            owner.directoryName == $"{owner.version}-{owner.packageSHA256[..16]}" &&
            owner.files.Length is > 0 and <= 20000, "invalid_managed_owner");
        // File paths must be unique ignoring case, and each must pass SafeRelative.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (OwnedFile f in owner.files)
        {
            SafeRelative(f.path);
            Need(f.bytes >= 0 && Hash(f.sha256) && seen.Add(f.path), "invalid_owned_file");
        }
        return owner;
    }

    /// <summary>
    /// True only when the uninstall entry points at this directory and its marker passes ReadOwner.
    /// Any exception, including a validation failure, gives false.
    /// </summary>
    internal static bool IsManaged(string directory)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            string? location = key?.GetValue("InstallLocation") as string;
            if (location is null || !string.Equals(Path.GetFullPath(location), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
                return false;
            ReadOwner(directory, key?.GetValue("ManagedManifestSHA256") as string ?? "");
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Returns the package hash recorded in a valid marker, or null on any failure.
    /// </summary>
    internal static string? InstalledPayload(string directory)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return ReadOwner(directory, key?.GetValue("ManagedManifestSHA256") as string ?? "").packageSHA256;
        }
        catch { return null; }
    }

    /// <summary>
    /// Parse runs before the lock, so a malformed row fails without contending for the mutex.
    /// Everything else runs under it.
    /// </summary>
    internal static Task<object> Install(string zip, JsonElement row) => Task.Run<object>(() =>
    {
        Package package = Parse(row);
        using Mutex mutex = Lock();
        string? stage = null;
        try
        {
            string versions = Versions;
            NoLinks(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), versions);
            // Requires the full unpacked size plus 64 MiB free on the drive holding the versions
            // folder.
            Need(new DriveInfo(Path.GetPathRoot(versions)!).AvailableFreeSpace >= checked(package.UnpackedBytes + 64L * 1024 * 1024),
                "full_install_disk_space_required");
            Directory.CreateDirectory(versions);
            // The stage sits inside the versions folder, so it is on the same volume as the final
            // directory and Directory.Move can rename it.
            stage = Path.Combine(versions, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            string final = ManagedDirectory(Path.Combine(versions, $"{package.Version}-{package.Sha256[..16]}"));
            OwnedFile[] files; Ownership ownership; string markerHash;
            using (FileStream source = new(zip, FileMode.Open, FileAccess.Read, FileShare.Read))
                files = ExtractVerified(source, package, stage, package.CopyAudio ? AppContext.BaseDirectory : null);
            ownership = new Ownership(1, "english_master", package.Version, package.Sha256,
                package.Audio.GetProperty("contentManifestSHA256").GetString()!, Path.GetFileName(final), files);
            // The marker's hash becomes ManagedManifestSHA256 in the registry, which later checks
            // compare against.
            File.WriteAllText(Path.Combine(stage, Owner), JsonSerializer.Serialize(ownership));
            markerHash = Sha(Path.Combine(stage, Owner));
            // When this version already exists, its marker must hash the same as the new one, and
            // every file it lists must be unchanged. The existing directory is then reused and the
            // stage is left to be cleaned up.
            if (Directory.Exists(final))
            {
                Ownership existing = ReadOwner(final, markerHash);
                Need(existing.packageSHA256 == package.Sha256 && existing.contentManifestSHA256 == ownership.contentManifestSHA256, "existing_version_identity_changed");
                foreach (OwnedFile original in existing.files)
                {
                    string path = Child(final, original.path);
                    Need(File.Exists(path) && new FileInfo(path).Length == original.bytes && Sha(path) == original.sha256,
                        "existing_version_modified_preserved");
                }
            } else Directory.Move(stage, final);
            // Registry activation happens before shortcuts. A shortcut failure is ignored and does
            // not undo the install.
            Activate(final, markerHash, package);
            UpdateShortcuts(final);
            if (Directory.Exists(stage))
            {
                try
                {
                    // The stage still exists only when an existing version was reused. Only files
                    // that still match their descriptors, and the marker if unchanged, are
                    // removed.
                    NoLinks(versions, stage); RemoveOwnedFiles(stage, files);
                    string marker = Path.Combine(stage, Owner);
                    if (File.Exists(marker) && Sha(marker) == markerHash) File.Delete(marker);
                    if (!Directory.EnumerateFileSystemEntries(stage).Any()) Directory.Delete(stage, false);
                }
                catch (IOException)
                {
                    // The active managed installation is already committed and verified.
                    // A Windows file handle left in the .stage directory must not disturb
                    // the English profile or turn a successful update into a rollback.
                }
            }
            return new { success = true, restartRequired = false };
        }
        catch when (stage is not null && Directory.Exists(stage))
        {
            try { Directory.Delete(stage, true); } catch (IOException) { }
            throw;
        }
        finally { mutex.ReleaseMutex(); }
    });

    /// <summary>
    /// Values are read without expanding environment names, so REG_EXPAND_SZ data is captured as
    /// stored.
    /// </summary>
    private static RegistrySnapshot Snapshot(string path)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(path);
        return new RegistrySnapshot(key is not null, key?.GetValueNames().ToDictionary(name => name,
            name => (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name)))
            ?? new Dictionary<string, (object? Value, RegistryValueKind Kind)>());
    }

    /// <summary>
    /// A key that did not exist before is deleted. Otherwise values added since the snapshot are
    /// removed and saved ones are rewritten with their original kinds.
    /// </summary>
    private static void Restore(string path, RegistrySnapshot snapshot)
    {
        if (!snapshot.Exists) { Registry.CurrentUser.DeleteSubKeyTree(path, false); return; }
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(path);
        foreach (string name in key.GetValueNames()) if (!snapshot.Values.ContainsKey(name)) key.DeleteValue(name, false);
        foreach (var value in snapshot.Values) key.SetValue(value.Key, value.Value.Value!, value.Value.Kind);
    }

    /// <summary>
    /// Writes the uninstall entry and the app install path. If any write fails, both keys are
    /// restored to their snapshots and the error is rethrown.
    /// </summary>
    private static void Activate(string directory, string markerHash, Package package)
    {
        RegistrySnapshot uninstall = Snapshot(UninstallKey), appKey = Snapshot(AppKey);
        try
        {
            using (RegistryKey uninstallKey = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                uninstallKey.SetValue("DisplayName", "English Master");
                uninstallKey.SetValue("DisplayVersion", package.Version);
                uninstallKey.SetValue("Publisher", "Mr. Tech Co.");
                uninstallKey.SetValue("DisplayIcon", Path.Combine(directory, "ValteRix.exe"));
                uninstallKey.SetValue("UninstallString", $"\"{Path.Combine(directory, "ValteRix.exe")}\" --uninstall-managed");
                uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord); uninstallKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // ManagedManifestSHA256 links the registry to the marker file, and ReadOwner
                // requires the marker to hash to it.
                uninstallKey.SetValue("ManagedManifestSHA256", markerHash); uninstallKey.SetValue("ManagedPayloadSHA256", package.Sha256);
                uninstallKey.SetValue("InstallLocation", directory); uninstallKey.Flush();
                using RegistryKey app = Registry.CurrentUser.CreateSubKey(AppKey);
                app.SetValue("InstallPath", directory); app.Flush();
            }
        }
        catch { Restore(UninstallKey, uninstall); Restore(AppKey, appKey); throw; }
    }

    private static string[] ShortcutPaths() =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "English Master.lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mr. Tech", "English Master.lnk")
    ];

    /// <summary>
    /// Creates or overwrites each shortcut through the WScript.Shell COM object. Each failure is
    /// ignored on its own, so one bad location does not block the other.
    /// </summary>
    private static void UpdateShortcuts(string directory)
    {
        foreach (string path in ShortcutPaths())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                dynamic link = shell.CreateShortcut(path);
                link.TargetPath = Path.Combine(directory, "ValteRix.exe");
                link.WorkingDirectory = directory;
                link.Description = "English Master";
                link.IconLocation = Path.Combine(directory, "ValteRix.exe") + ",0";
                link.Save();
                Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
            catch { }
        }
    }

    /// <summary>
    /// Deletes a shortcut only if its target is this directory's ValteRix.exe. Shortcuts pointing
    /// elsewhere are kept.
    /// </summary>
    private static void RemoveOwnedShortcuts(string directory)
    {
        foreach (string path in ShortcutPaths())
        {
            try
            {
                if (!File.Exists(path)) continue;
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                dynamic link = shell.CreateShortcut(path);
                string target = (string)link.TargetPath;
                Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell);
                if (string.Equals(Path.GetFullPath(target), Path.Combine(directory, "ValteRix.exe"), StringComparison.OrdinalIgnoreCase))
                    File.Delete(path);
            }
            catch { }
        }
    }

    /// <summary>
    /// Refuses to continue while a ValteRix process runs from this directory. A process whose
    /// module path cannot be read is ignored.
    /// </summary>
    private static void EnsureNotRunning(string directory)
    {
        foreach (Process process in Process.GetProcessesByName("ValteRix"))
        using (process)
        {
            string? file = null;
            try { file = process.MainModule?.FileName; } catch { }
            Need(file is null || !string.Equals(Path.GetDirectoryName(file), directory, StringComparison.OrdinalIgnoreCase),
                "close_english_master_before_uninstall");
        }
    }

    /// <summary>
    /// Runs RemoveManaged under the install mutex.
    /// </summary>
    internal static Task<object> Uninstall(string directory) => Task.Run<object>(() =>
    {
        using Mutex mutex = Lock();
        try { RemoveManaged(directory); return new { success = true, restartRequired = false }; }
        finally { mutex.ReleaseMutex(); }
    });

    /// <summary>
    /// Order matters. The registry must name this directory both before and after file removal, so
    /// a concurrent install that replaced the entry stops the registry deletion. InstallPath is
    /// cleared only if it still points here, and the folder is removed only if empty.
    /// </summary>
    private static void RemoveManaged(string directory)
    {
        directory = ManagedDirectory(directory);
        EnsureNotRunning(directory);
        string hash;
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey)) { Need(string.Equals(key?.GetValue("InstallLocation") as string, directory, StringComparison.OrdinalIgnoreCase),
            "installation_changed_retry"); hash = key?.GetValue("ManagedManifestSHA256") as string ?? ""; }
        Ownership owner = ReadOwner(directory, hash);
        RemoveOwnedFiles(directory, owner.files);
        RemoveOwnedShortcuts(directory);
        using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            Need(string.Equals(key?.GetValue("InstallLocation") as string, directory, StringComparison.OrdinalIgnoreCase) &&
                key?.GetValue("ManagedManifestSHA256") as string == hash, "installation_changed_retry");
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        using (RegistryKey? app = Registry.CurrentUser.OpenSubKey(AppKey, true))
            if (string.Equals(app?.GetValue("InstallPath") as string, directory, StringComparison.OrdinalIgnoreCase))
                app!.DeleteValue("InstallPath", false);
        string markerPath = Path.Combine(directory, Owner);
        if (File.Exists(markerPath) && Sha(markerPath) == hash) File.Delete(markerPath);
        if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory, false);
    }

    /// <summary>
    /// Skips any file whose size or hash no longer matches, so changed or user files stay. Parent
    /// folders up to the root are collected and deleted longest path first, so children go before
    /// parents, and only when empty.
    /// </summary>
    internal static void RemoveOwnedFiles(string directory, IEnumerable<OwnedFile> files)
    {
        HashSet<string> parents = new(StringComparer.OrdinalIgnoreCase);
        foreach (OwnedFile entry in files)
        {
            string path = Child(directory, entry.path);
            if (!File.Exists(path) || new FileInfo(path).Length != entry.bytes || Sha(path) != entry.sha256) continue;
            File.Delete(path);
            for (string? parent = Path.GetDirectoryName(path)!; !string.Equals(parent, directory, StringComparison.OrdinalIgnoreCase);
                parent = Path.GetDirectoryName(parent)) parents.Add(parent);
        }
        foreach (string directoryPath in parents.OrderByDescending(p => p.Length))
            if (Directory.Exists(directoryPath) && !Directory.EnumerateFileSystemEntries(directoryPath).Any())
                Directory.Delete(directoryPath, false);
    }

    /// <summary>
    /// Returns true when the arguments were one of the two uninstall commands, false otherwise.
    /// </summary>
    internal static bool HandleCommand(string[] args)
    {
        if (args.Length == 1 && args[0] == "--uninstall-managed")
        {
            try
            {
                // Runs from inside the installed directory, so it first confirms this is a managed
                // install before asking the user.
                string directory = ManagedDirectory(AppContext.BaseDirectory);
                Need(IsManaged(directory), "unowned_program_directory");
                if (MessageBox.Show("Remove English Master? Saved projects and account data will be kept.\n\n" +
                    "إزالة English Master؟ ستبقى المشاريع وبيانات الحساب محفوظة.", "English Master",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { Environment.ExitCode = 1; return true; }
                string hash, helper;
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey)) hash = key?.GetValue("ManagedManifestSHA256") as string ?? "";
                Ownership owner = ReadOwner(directory, hash);
                helper = Path.Combine(Path.GetTempPath(), "SeldaVan-English-Uninstall-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(helper);
                // Top-level dll, json and exe files are copied, each hash-checked, to a fresh temp
                // folder. The removal can then run from a copy while this process exits and
                // releases its files.
                foreach (OwnedFile entry in owner.files.Where(f => !f.path.Contains('/') &&
                    (f.path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                     f.path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                     f.path == "ValteRix.exe")))
                {
                    string sourceFile = Child(directory, entry.path);
                    Need(Sha(sourceFile) == entry.sha256, "uninstall_helper_source_changed");
                    File.Copy(sourceFile, Path.Combine(helper, entry.path), false);
                }
                using Process current = Process.GetCurrentProcess();
                using Process removal = Process.Start(new ProcessStartInfo(Path.Combine(helper, "ValteRix.exe"))
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = helper, ArgumentList = { "--complete-managed-uninstall", directory, current.Id.ToString(), current.StartTime.ToUniversalTime().Ticks.ToString() }
                }) ?? throw new InvalidOperationException("uninstall_helper_did_not_start");
            } catch (Exception error) { MessageBox.Show(error.Message, "English Master", MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.ExitCode = 1; }
            return true;
        }
        if (args.Length == 4 && args[0] == "--complete-managed-uninstall")
        {
            try
            {
                // The helper only runs from a temp subfolder named with 32 hex digits, the form
                // created above.
                string helper = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
                Need(string.Equals(Path.GetDirectoryName(helper), Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) &&
                    Regex.IsMatch(Path.GetFileName(helper), "\\ASeldaVan-English-Uninstall-[a-f0-9]{32}\\z"), "invalid_uninstall_helper_location");
                int parentId = 0; long parentStarted = 0;
                Need(int.TryParse(args[2], out parentId) && long.TryParse(args[3], out parentStarted), "invalid_uninstall_parent");
                // Waits up to 30 seconds only if the id still belongs to the same process.
                // ArgumentException means that process has already exited.
                try
                {
                    using Process parent = Process.GetProcessById(parentId);
                    if (parent.StartTime.ToUniversalTime().Ticks == parentStarted)
                        Need(parent.WaitForExit(30_000), "uninstall_parent_still_running");
                }
                catch (ArgumentException) { }
                using Mutex mutex = Lock();
                try { RemoveManaged(args[1]); }
                finally { mutex.ReleaseMutex(); }
            } catch (Exception error) { MessageBox.Show(error.Message, "English Master", MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.ExitCode = 1; }
            return true;
        }
        return false;
    }
}
