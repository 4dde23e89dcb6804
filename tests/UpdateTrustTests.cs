/*
 * Signs an update manifest with an RSA key made per call. It checks that UpdateTrust accepts it,
 * refuses each altered field with its own code, compares versions numerically, and keeps a
 * downloaded installer only when its size and hash match. Refusal applies one change to a fresh
 * signed manifest and returns the error code. Serve answers a single request on loopback for the
 * download test.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelbeTo.Updates;
using Xunit;

namespace Program.Tests;

// The signed app update, with a key made here.
public class UpdateTrustTests
{
    const string Template = "/BuildYourBusiness/downloads/EnglishMaster-{version}-win-x64-setup.exe";

    static (JsonElement Manifest, string Key) Signed(int bits = 2048, Action<Dictionary<string, object>>? change = null)
    {
        using var rsa = RSA.Create(bits);
        var fields = new Dictionary<string, object> { ["payload_version"] = 1, ["signature_algorithm"] = "RS256", ["app"] = "english_master", ["platform"] = "windows",
            ["version"] = "1.2.0", ["version_code"] = 12, ["url"] = "https://quavezo.com/BuildYourBusiness/downloads/EnglishMaster-1.2.0-win-x64-setup.exe",
            ["sha256"] = new string('a', 64), ["bytes"] = 4096L };
        // The signed message is a fixed tag and seven fields joined by newlines in this order,
        // with bytes written in the invariant culture; payload_version and signature_algorithm are
        // not signed.
        var message = string.Join("\n", "SELDAVAN_UPDATE_V1", fields["app"], fields["platform"], fields["version"], fields["version_code"], fields["url"], fields["sha256"],
            ((long)fields["bytes"]).ToString(CultureInfo.InvariantCulture));
        fields["signature"] = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The change runs after signing, so altering a signed field leaves the signature stale.
        change?.Invoke(fields);
        return (JsonSerializer.SerializeToElement(fields), Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()));
    }

    static string Refusal(Action<Dictionary<string, object>>? change = null, int bits = 2048, string template = Template)
    {
        var (manifest, key) = Signed(bits, change);
        return Assert.Throws<InvalidOperationException>(() => UpdateTrust.Verify(manifest, key, "english_master", "windows", template)).Message;
    }

    [Fact]
    public void VerifyAcceptsACorrectlySignedManifest()
    {
        var (manifest, key) = Signed();
        var update = UpdateTrust.Verify(manifest, key, "english_master", "windows", Template);
        Assert.Equal(("1.2.0", 12, 4096L), (update.Version, update.Code, update.Bytes));
        Assert.Equal("https://quavezo.com/BuildYourBusiness/downloads/EnglishMaster-1.2.0-win-x64-setup.exe", update.Url.AbsoluteUri);
    }

    [Fact]
    public void VerifyRefusesEachFaultWithItsCode()
    {
        Assert.Equal("update_signature_invalid", Refusal(f => f["sha256"] = new string('b', 64)));
        Assert.Equal("update_signature_invalid", Refusal(f => f["version_code"] = 13));
        // The URL is also signed, so these codes show the URL is judged before the signature.
        Assert.Equal("update_url_denied", Refusal(f => f["url"] = "https://quavezo.com/BuildYourBusiness/other/EnglishMaster-1.2.0-win-x64-setup.exe"));
        Assert.Equal("update_url_denied", Refusal(f => f["url"] = "https://quavezo.com.evil.example/BuildYourBusiness/downloads/EnglishMaster-1.2.0-win-x64-setup.exe"));
        // A template unlike the expected download path is refused as a policy fault even though
        // the manifest is valid.
        Assert.Equal("update_policy_invalid", Refusal(template: "/downloads/{version}.exe"));
        // A correct signature from a 1024-bit key still fails.
        Assert.Equal("update_signature_invalid", Refusal(bits: 1024));
        Assert.Equal("invalid_update_manifest", Refusal(f => f["platform"] = "android"));
    }

    [Fact]
    public void IsNewerComparesVersionsByNumber()
    {
        Assert.True(UpdateTrust.IsNewer("1.10.0", "1.9.9"));
        Assert.False(UpdateTrust.IsNewer("1.1.16", "1.1.16"));
        Assert.False(UpdateTrust.IsNewer("1.1.15", "1.1.16"));
        // A leading zero is not read as a plain number: 01.2.0 is not newer than 1.1.16, though
        // 1.2.0 would be.
        Assert.False(UpdateTrust.IsNewer("01.2.0", "1.1.16"));
    }

    // Serves one response on 127.0.0.1; chunked, it sends no Content-Length.
    static Uri Serve(byte[] body, bool chunked)
    {
        // Binding port 0 lets the system pick a free port, which is released and then claimed by
        // the HttpListener.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start(); var address = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/"; port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.SendChunked = chunked;
            if (!chunked) context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close(); listener.Stop();
        });
        return new Uri(address + "setup.exe");
    }

    [Fact]
    public async Task DownloadKeepsOnlyAFileOfTheVerifiedSizeAndHash()
    {
        var body = RandomNumberGenerator.GetBytes(5000);
        var file = Path.Combine(Directory.CreateTempSubdirectory("update-").FullName, "setup.exe");
        await UpdateTrust.Download(new VerifiedUpdate("1.2.0", 12, Serve(body, false), Convert.ToHexStringLower(SHA256.HashData(body)), body.Length), file);
        Assert.Equal(body, File.ReadAllBytes(file));
        File.Delete(file);
        // The chunked reply carries no length, so the mismatch against a declared size one byte
        // short is found from the bytes received, and no file is left behind.
        var wrongSize = await Assert.ThrowsAsync<IOException>(() => UpdateTrust.Download(new VerifiedUpdate("1.2.0", 12, Serve(body, true), Convert.ToHexStringLower(SHA256.HashData(body)), body.Length - 1), file));
        Assert.Equal(("update_size_mismatch", false), (wrongSize.Message, File.Exists(file)));
        // The right size with an all-zero expected hash is refused and again leaves no file.
        var wrongHash = await Assert.ThrowsAsync<IOException>(() => UpdateTrust.Download(new VerifiedUpdate("1.2.0", 12, Serve(body, false), new string('0', 64), body.Length), file));
        Assert.Equal(("update_hash_mismatch", false), (wrongHash.Message, File.Exists(file)));
    }
}
