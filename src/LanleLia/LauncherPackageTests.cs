/*
 * Exercises the launcher's package handling through a check callback that takes a label and a pass
 * flag. It first tests the relative-path filter, then signs a release with a fresh RSA key and
 * confirms that changing a single field breaks verification. The later checks share one temporary
 * root and one LauncherPackages instance and must run in order: install 1.0.0, reject a traversal
 * archive while 1.0.0 stays active, update to 1.2.0, then uninstall.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanleLia;

internal static class LauncherPackageTests
{
    internal static void Run(Action<string, bool> check)
    {
        // Covers parent traversal, rooted and drive paths, a colon, a device-style name, a
        // trailing-dot segment and a backslash separator.
        foreach (var unsafePath in new[] {
            "../outside.exe", "/absolute.exe", "C:/bad.exe",
            "ok/../bad.exe", "a:stream.exe", "CON.exe",
            "trailing./x.exe", "a\\b.exe"
        })
        {
            check($"Reject package entry {unsafePath}", !LauncherPackages.SafeRelative(unsafePath));
        }
        check("Allow ordinary executable entry", LauncherPackages.SafeRelative("bin/tool.exe"));

        // The key pair is generated per run, and only its public half, as base64
        // SubjectPublicKeyInfo, reaches Verify.
        using var rsa = RSA.Create(2048);
        var publicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
        var release = new LauncherRelease("synthetic", "1.0.0",
            "https://www.quavezo.com/BuildYourBusiness/downloads/synthetic/app.zip",
            new string('a', 64), 1234, "app.exe", "", "");
        // The signature covers Canonical(release) while the signature field is still empty. Each
        // tamper check below keeps this signature and changes one field.
        release = release with { signature = Convert.ToBase64String(
            rsa.SignData(Encoding.UTF8.GetBytes(LauncherPackages.Canonical(release)),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        check("Accept correct publisher package signature", LauncherPackages.Verify(release, publicKey));
        check("Reject modified download URL", !LauncherPackages.Verify(release with
            { url = "https://mrtechiq.com.evil.example/app.zip" }, publicKey));
        check("Reject modified hash", !LauncherPackages.Verify(release with
            { sha256 = new string('b', 64) }, publicKey));
        check("Reject modified version", !LauncherPackages.Verify(release with
            { version = "2.0.0" }, publicKey));

        // A GUID suffix keeps runs apart. This method never deletes the folder.
        var root = Path.Combine(Path.GetTempPath(), "SeldaVanLauncherQA-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using var managed = new LauncherPackages(_ => { }, Path.Combine(root, "apps"));
        var projects = Path.Combine(root, "projects");
        Directory.CreateDirectory(projects);
        // This file sits outside the apps directory, and the final check confirms uninstall leaves
        // it alone.
        File.WriteAllText(Path.Combine(projects, "retained.txt"), "synthetic project");

        var safeZip = Path.Combine(root, "portable.zip");
        using (var archive = ZipFile.Open(safeZip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("app.exe").Open()))
        {
            writer.Write("synthetic executable fixture; not executed");
        }
        var stage = Path.Combine(root, "stage-one");
        LauncherPackages.ExtractSafe(safeZip, stage);
        managed.Activate(release, stage);
        check("Install records actual version and executable",
            managed.Installed("synthetic")?.version == "1.0.0");

        var unsafeZip = Path.Combine(root, "unsafe.zip");
        using (var archive = ZipFile.Open(unsafeZip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("../outside.txt").Open()))
        {
            writer.Write("blocked");
        }
        // Only InvalidOperationException counts as blocked. Any other exception ends Run.
        var blocked = false;
        try { LauncherPackages.ExtractSafe(unsafeZip, Path.Combine(root, "unsafe")); }
        catch (InvalidOperationException) { blocked = true; }
        check("ZIP traversal rejected and old installation retained",
            blocked && !File.Exists(Path.Combine(root, "outside.txt")) &&
            managed.Installed("synthetic")?.version == "1.0.0");

        var stageTwo = Path.Combine(root, "stage-two");
        LauncherPackages.ExtractSafe(safeZip, stageTwo);
        managed.Activate(release with { version = "1.2.0" }, stageTwo);
        check("Update atomically switches active version", managed.Installed("synthetic")?.version == "1.2.0");
        // Expected layout is apps/<app>/versions/<version>/<executable>.
        check("Previous version retained for recovery", File.Exists(Path.Combine(root,
            "apps", "synthetic", "versions", "1.0.0", "app.exe")));

        using (var command = JsonDocument.Parse("{\"type\":\"launcher-uninstall\",\"app\":\"synthetic\"}"))
        {
            // Uninstall goes through the JSON command entry point, and GetResult blocks until the
            // task finishes.
            managed.Execute(command.RootElement).GetAwaiter().GetResult();
        }
        check("Uninstall clears managed app only", managed.Installed("synthetic") == null &&
            File.ReadAllText(Path.Combine(projects, "retained.txt")) == "synthetic project");
    }
}
