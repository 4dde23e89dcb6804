/*
 * Tests LauncherPackages through its JSON Execute entry, with a temporary apps root, a handler
 * that serves prepared replies by URL, and a fresh RSA key whose public half verifies the feed.
 * Publish signs a release, serves its zip, and replaces the feed so that it lists only that
 * release. Install publishes a release, loads the catalog and installs. Zip builds packages whose
 * entry point is a shell script that writes out its arguments, so Started can show how an app was
 * launched. Notices sent during installs are collected for assertions.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanleLia;
using Xunit;

namespace Program.Tests;

// LauncherPackages as SuiteWindow drives it, with its test root, transport and key.
public sealed class LauncherTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("launcher-").FullName;
    /// <summary>
    /// Feed signatures are made with this private key; the constructor passes only the public key
    /// to LauncherPackages.
    /// </summary>
    readonly RSA key = RSA.Create(2048);
    /// <summary>
    /// Stores factories rather than replies, so each request gets new content, and a test can
    /// change what a URL returns.
    /// </summary>
    readonly Dictionary<string, Func<HttpResponseMessage>> served = new();
    readonly List<object> notices = [];
    readonly LauncherPackages packages;

    public LauncherTests() => packages = new(notices.Add, Path.Combine(root, "apps"), new Handler(served), Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// packages is disposed before its root is deleted.
    /// </summary>
    public void Dispose() { packages.Dispose(); Directory.Delete(root, true); }

    sealed class Handler(Dictionary<string, Func<HttpResponseMessage>> served) : HttpMessageHandler
    {
        /// <summary>
        /// A URL that no test has served gets a 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(served.TryGetValue(request.RequestUri!.AbsoluteUri, out var reply) ? reply() : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    // The entry point runs here: a shell script with its run bit, which records how it was started.
    static byte[] Zip(string entry = "app.exe")
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            var file = archive.CreateEntry(entry);
            // The upper 16 bits carry the Unix mode 0x81ED, octal 100755: a regular file marked
            // rwxr-xr-x, so the script can be run.
            file.ExternalAttributes = 0x81ED << 16;
            using var writer = new StreamWriter(file.Open());
            // The arguments are written to args.tmp and then renamed to args.txt, so Started never
            // reads a half-written file.
            writer.Write("#!/bin/sh\n[ \"$1\" = --launcher-authorization ] && cp \"$2\" authorization.json\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n");
        }
        return memory.ToArray();
    }

    LauncherRelease Publish(string id, string version, byte[] zip, bool signed = true, long? bytes = null)
    {
        var url = $"https://quavezo.com/BuildYourBusiness/downloads/{id}/{version}.zip";
        // bytes can differ from the zip's real length, to produce a size mismatch.
        var release = new LauncherRelease(id, version, url, Convert.ToHexStringLower(SHA256.HashData(zip)), bytes ?? zip.Length, "app.exe", "notes", "");
        // signed: false appends "x" to the signed text, so the signature does not match the
        // release.
        release = release with { signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(LauncherPackages.Canonical(release) + (signed ? "" : "x")), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
        served[url] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) };
        // Each call replaces the feed, so it lists only the latest release.
        served[LauncherPackages.ManifestUrl] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(new { schemaVersion = 1, packages = new[] { release } })) };
        return release;
    }

    async Task<JsonElement> Execute(object message)
    {
        // The message is round-tripped through JSON to get the JsonElement that Execute takes, and
        // the reply is turned into one too.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(message));
        return JsonSerializer.SerializeToElement(await packages.Execute(document.RootElement));
    }

    async Task<JsonElement> Install(string id = "synthetic", string version = "1.0.0", byte[]? zip = null)
    {
        Publish(id, version, zip ?? Zip());
        Assert.True((await Execute(new { type = "launcher-catalog" })).GetProperty("ok").GetBoolean());
        return await Execute(new { type = "launcher-install", app = id });
    }

    static string Started(string directory)
    {
        var file = Path.Combine(directory, "args.txt");
        // Polls for up to 100 × 100 ms = 10 seconds.
        for (var wait = 0; !File.Exists(file) && wait < 100; wait++) Thread.Sleep(100);
        return File.ReadAllText(file);
    }

    [Fact]
    public async Task CatalogListsTheSignedFeed()
    {
        Publish("synthetic", "1.2.0", Zip());
        var reply = await Execute(new { type = "launcher-catalog" });
        Assert.True(reply.GetProperty("ok").GetBoolean());
        var listed = reply.GetProperty("snapshot").GetProperty("packages").EnumerateArray().Single();
        Assert.Equal(("synthetic", "1.2.0"), (listed.GetProperty("id").GetString(), listed.GetProperty("version").GetString()));
    }

    [Fact]
    public async Task InstallUnpacksAndActivatesTheVersion()
    {
        var reply = await Install();
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("1.0.0", packages.Installed("synthetic")?.version);
        Assert.True(File.Exists(Path.Combine(root, "apps", "synthetic", "versions", "1.0.0", "app.exe")));
        Assert.Contains(notices, n => JsonSerializer.SerializeToElement(n).GetProperty("phase").GetString() == "install");
    }

    [Fact]
    public async Task FailedShortcutKeepsThePreviousVersion()
    {
        await Install();
        // Without a test transport Activate makes the WScript.Shell shortcut, which fails here.
        using var shell = new LauncherPackages(_ => { }, Path.Combine(root, "apps"));
        var unpacked = Directory.CreateDirectory(Path.Combine(root, "unpacked")).FullName;
        File.WriteAllText(Path.Combine(unpacked, "app.exe"), "");
        // Version 1.1.0 is placed on top of the installed 1.0.0.
        Assert.ThrowsAny<Exception>(() => shell.Activate(new LauncherRelease("synthetic", "1.1.0", "", "", 1, "app.exe", "", ""), unpacked));
        Assert.Equal("1.0.0", packages.Installed("synthetic")?.version);
        Assert.False(Directory.Exists(Path.Combine(root, "apps", "synthetic", "versions", "1.1.0")));
    }

    [Fact]
    public async Task OpenStartsTheInstalledEntryPoint()
    {
        await Install();
        var reply = await Execute(new { type = "launcher-open", app = "synthetic" });
        Assert.True(reply.GetProperty("pid").GetInt32() > 0);
        // With no arguments, printf prints a single empty line, which Trim reduces to "".
        Assert.Equal("", Started(packages.Installed("synthetic")!.directory).Trim());
    }

    [Fact]
    public async Task UninstallRemovesTheApp()
    {
        await Install();
        Assert.True((await Execute(new { type = "launcher-uninstall", app = "synthetic" })).GetProperty("ok").GetBoolean());
        Assert.Null(packages.Installed("synthetic"));
        Assert.False(Directory.Exists(Path.Combine(root, "apps", "synthetic")));
    }

    [Fact]
    public async Task FeedWithABadSignatureIsRefused()
    {
        Publish("synthetic", "1.0.0", Zip(), signed: false);
        var reply = await Execute(new { type = "launcher-catalog" });
        Assert.Equal((false, "release_feed_unavailable"), (reply.GetProperty("ok").GetBoolean(), reply.GetProperty("error").GetString()));
        // The install is refused by an exception, not by a reply with ok = false.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Execute(new { type = "launcher-install", app = "synthetic" }));
        Assert.Equal("release_unavailable", error.Message);
    }

    [Fact]
    public async Task PackageWhoseHashOrSizeDiffersIsRefused()
    {
        var zip = Zip();
        var release = Publish("synthetic", "1.0.0", zip);
        await Execute(new { type = "launcher-catalog" });
        // The reply factory shares this array, so the bytes served now differ from the bytes the
        // feed hashed.
        zip[^1] ^= 1;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Execute(new { type = "launcher-install", app = "synthetic" }));
        Assert.Equal("package_hash_mismatch", error.Message);
        // One byte short of the size the feed states.
        served[release.url] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip[..^1]) };
        error = await Assert.ThrowsAsync<InvalidOperationException>(() => Execute(new { type = "launcher-install", app = "synthetic" }));
        Assert.Equal("package_size_mismatch", error.Message);
        Assert.Null(packages.Installed("synthetic"));
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "apps"), ".staging-*"));
    }

    [Fact]
    public async Task InstallRefusedBeforeItsDownloadLeavesNoTransferBehind()
    {
        var apps = Path.Combine(root, "apps");
        Directory.Delete(apps);
        // apps becomes a symbolic link to another directory, which LauncherPackages refuses.
        Directory.CreateSymbolicLink(apps, Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName);
        // The second attempt must fail the same way, so the first refusal cannot have left a
        // transfer marked busy.
        for (var attempt = 0; attempt < 2; attempt++)
            Assert.Equal("linked_directory_blocked", (await Assert.ThrowsAsync<InvalidOperationException>(() => Install())).Message);
    }

    [Fact]
    public async Task ZipThatEscapesItsFolderIsRefused()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Install(zip: Zip("../app.exe")));
        Assert.Equal("unsafe_package_path", error.Message);
        Assert.False(File.Exists(Path.Combine(root, "apps", "app.exe")));
    }

    [Fact]
    public async Task CancelStopsADownloadAndInstallWhileOneRunsIsBusy()
    {
        var release = Publish("synthetic", "1.0.0", Zip());
        var stalled = new TaskCompletionSource();
        // This download sends nothing until it is cancelled.
        served[release.url] = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new Stalled(stalled)) };
        await Execute(new { type = "launcher-catalog" });
        var install = Execute(new { type = "launcher-install", app = "synthetic" });
        await stalled.Task;
        var busy = await Assert.ThrowsAsync<InvalidOperationException>(() => Execute(new { type = "launcher-install", app = "synthetic" }));
        Assert.Equal("download_busy", busy.Message);
        Assert.True((await Execute(new { type = "launcher-cancel" })).GetProperty("ok").GetBoolean());
        // Cancellation surfaces from the first install as an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
        Assert.Null(packages.Installed("synthetic"));
        Assert.Empty(Directory.GetDirectories(Path.Combine(root, "apps"), ".staging-*"));
    }

    // A download that sends nothing until it is cancelled.
    sealed class Stalled(TaskCompletionSource reading) : MemoryStream
    {
        /// <summary>
        /// Reporting no seek keeps StreamContent from taking a length from the stream.
        /// </summary>
        public override bool CanSeek => false;
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token)
        {
            // Signals on the first read, which is when the test knows a download is under way.
            reading.TrySetResult();
            await Task.Delay(Timeout.Infinite, token);
            return 0;
        }
    }

    [Fact]
    public async Task OpenWithAnAuthorizationNeedsMustamsakati170()
    {
        await Install("mustamsakati", "1.6.0");
        // An authorization is refused for version 1.6.0.
        var old = await Assert.ThrowsAsync<InvalidOperationException>(() => Execute(new { type = "launcher-open", app = "mustamsakati", authorization = new { account_id = 7 } }));
        Assert.Equal("update_required_for_account_link", old.Message);
        await Install("mustamsakati", "1.7.0");
        await Execute(new { type = "launcher-open", app = "mustamsakati", authorization = new { account_id = 7, token = "t" } });
        var directory = packages.Installed("mustamsakati")!.directory;
        // The script writes one argument per line: the flag first, then the path of the
        // authorization file.
        var args = Started(directory).Split('\n');
        Assert.Equal("--launcher-authorization", args[0]);
        // The app receives exactly the authorization's JSON text.
        Assert.Equal("{\"account_id\":7,\"token\":\"t\"}", File.ReadAllText(Path.Combine(directory, "authorization.json")));
        // Remove deletes the file only because it lies in the authorizations folder and has a
        // 32-hex-digit name.
        NativeLaunchAuthorization.Remove(args[1]);
        Assert.False(File.Exists(args[1]));
    }
}
