/*
 * Checks a signed update manifest against a fixed local policy, then downloads the file it
 * describes and keeps it only if the size and SHA-256 digest match. Verify must run first. It
 * validates the caller's policy, the manifest fields and the URL, rebuilds the signed message, and
 * checks an RS256 signature before returning a VerifiedUpdate. Download takes that record, streams
 * the body into a new file, and deletes the file if any later check fails.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelbeTo.Updates;

/// <summary>Verifies catalog updates before a package installer can see a downloaded file.</summary>
public static class UpdateTrust
{
    /// <summary>
    /// Three dot-separated parts, each either 0 or one to five digits with no leading zero. So
    /// "1.2.10" passes, but "01.2.3" and "1.2" do not.
    /// </summary>
    const string VersionPattern = "^(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})$";
    /// <summary>
    /// If either string fails the pattern, the result is false rather than an exception. The
    /// comparison is numeric, so 1.10.0 is newer than 1.9.0.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
        => Regex.IsMatch(candidate, VersionPattern) && Regex.IsMatch(current, VersionPattern)
           && Version.Parse(candidate) > Version.Parse(current);

    public static VerifiedUpdate Verify(
        JsonElement value, string publicKey, string app, string platform,
        string pathTemplate, long maxBytes = 2147483648L)
    {
        // GetProperty throws on a missing property, while a JSON null becomes
        // invalid_update_manifest.
        string S(string name)
            => value.GetProperty(name).GetString()
            ?? throw new InvalidOperationException("invalid_update_manifest");
        // A signature cannot authorize its own client-side download policy.
        if (!Regex.IsMatch(app, "^[a-z][a-z0-9_-]{1,63}$") || platform != "android" && platform != "windows"
            || !pathTemplate.StartsWith("/BuildYourBusiness/downloads/", StringComparison.Ordinal)
            || !pathTemplate.Contains("{version}") || pathTemplate.Contains("..") || pathTemplate.Contains('%')
            || pathTemplate.Contains('\\') || maxBytes < 1024 || maxBytes > 2147483648L)
            throw new InvalidOperationException("update_policy_invalid");
        var version = S("version"); int code = value.GetProperty("version_code").GetInt32();
        var url = S("url"); var hash = S("sha256"); long bytes = value.GetProperty("bytes").GetInt64();
        // Each field that goes into the signed message is checked here. The size limit is maxBytes
        // from the caller, not anything from the manifest.
        if (value.GetProperty("payload_version").GetInt32() != 1 || S("signature_algorithm") != "RS256"
            || S("app") != app || S("platform") != platform || !Regex.IsMatch(version, VersionPattern)
            || code < 1 || bytes < 1024 || bytes > maxBytes || !Regex.IsMatch(hash, "^[a-f0-9]{64}$"))
            throw new InvalidOperationException("invalid_update_manifest");
        // Exact POSIX path under the dedicated downloads directory, no UNC/backslash/control/dot-segment/port/userinfo/query.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || u.Scheme != "https" || !u.IsDefaultPort
            || u.UserInfo != "" || u.Query != "" || u.Fragment != ""
            || !new[] { "quavezo.com", "www.quavezo.com" }.Contains(u.Host) || url.Contains('%')
            || url.Contains('\\') || url.Any(char.IsControl)
            || u.AbsolutePath != pathTemplate.Replace("{version}", version, StringComparison.Ordinal)
            || url.Contains("/../") || url.Contains("/./"))
            throw new InvalidOperationException("update_url_denied");
        // The signed text is the fixed tag plus seven fields joined by newlines. Numbers use
        // invariant culture, so 1024 never gains a group separator, and reordering these fields
        // breaks every existing signature.
        string message = string.Join("\n", "SELDAVAN_UPDATE_V1", app, platform, version,
            code.ToString(CultureInfo.InvariantCulture), url, hash, bytes.ToString(CultureInfo.InvariantCulture));
        using RSA rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()),
            out int bytesRead);
        // bytesRead must equal the whole decoded key, so trailing bytes after the
        // SubjectPublicKeyInfo are refused. Keys under 2048 bits are refused as well.
        if (bytesRead != Convert.FromBase64String(publicKey.Trim()).Length || rsa.KeySize < 2048
            || !rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(S("signature")),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidOperationException("update_signature_invalid");
        // Carries the parsed Uri, not the raw string, for Download to fetch.
        return new VerifiedUpdate(version, code, u, hash, bytes);
    }

    /// Stream the already-verified payload to a never-overwritten file using no system temp directory.
    /// Size and digest are checked before any platform installer sees the file.
    public static async Task Download(
        VerifiedUpdate update, string newFile, CancellationToken cancellation = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source ends the whole transfer after 20 minutes, including the rehash, and
        // still honors the caller's token.
        deadline.CancelAfter(TimeSpan.FromMinutes(20));
        // With redirects off, any 3xx response fails the OK check below instead of leaving the
        // checked URL.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
            Timeout = TimeSpan.FromMinutes(20) };
        // Set only after CreateNew succeeds, so the catch never deletes a file that already
        // existed.
        bool created = false;
        try
        {
        using var response = await http.GetAsync(update.Url,
            HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // Content-Length is optional, but when present it must equal the signed size.
        if (response.StatusCode != HttpStatusCode.OK
            || response.Content.Headers.ContentLength is long length && length != update.Bytes)
            throw new IOException("update_download_rejected");
        await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
        await using (var output = new FileStream(newFile, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 65536, true))
        {
        created = true;
        var buffer = new byte[65536]; long total = 0;
        for (int read; (read = await input.ReadAsync(buffer, deadline.Token)) > 0;)
        {
            total += read;
            // Stops once the stream passes the signed size, before the excess is written.
            if (total > update.Bytes) throw new IOException("update_size_mismatch");
            await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
        }
        if (total != update.Bytes) throw new IOException("update_size_mismatch");
        }
        // The output stream is closed by now, so the digest covers exactly what reached the disk.
        await using var file = File.OpenRead(newFile);
        string actualHash = Convert.ToHexString(await SHA256.HashDataAsync(file, deadline.Token)).ToLowerInvariant();
        if (actualHash != update.Hash) throw new IOException("update_hash_mismatch");
        }
        catch
        {
            // Delete failures are swallowed so that the original exception is the one rethrown.
            try { if (created) File.Delete(newFile); }
            catch (IOException) { }
            throw;
        }
    }
}
