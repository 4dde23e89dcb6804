/*
 * Classifies URLs for the WebView host as the trusted site, a launcher page, a permitted download
 * source or an allowed external link, and cleans file names for the save dialog. Trusted accepts
 * only https on the default port with no user info, for two fixed host names; the other checks
 * build on it or on the local-origin check.
 */
using System.IO;

namespace LanleLia;

internal static class NavigationPolicy
{
    internal const string Home = "https://quavezo.com/BuildYourBusiness/launcher.php";

    internal static bool Trusted(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
           parsed.Scheme == Uri.UriSchemeHttps && parsed.IsDefaultPort && string.IsNullOrEmpty(parsed.UserInfo) &&
           (parsed.Host.Equals("www.quavezo.com", StringComparison.OrdinalIgnoreCase) ||
            parsed.Host.Equals("quavezo.com", StringComparison.OrdinalIgnoreCase));
    internal static bool TrustedLocal(string url)
        => SelbeTo.TargetEndpointResolver.IsTrustedLocalOrigin(url);
    internal static bool Launcher(string url)
    {
        if ((!Trusted(url) && !TrustedLocal(url)) || url == null || url.Contains('\\')) return false;
        var parsed = new Uri(url);
        // Compares the raw path text after the scheme with the parsed AbsolutePath, so anything
        // Uri would normalize fails. For example, host/a/../BuildYourBusiness/launcher.php parses
        // to the launcher path, but its raw text differs, so it returns false.
        var path = url[(url.IndexOf("://", StringComparison.Ordinal) + 3)..];
        var slash = path.IndexOf('/');
        path = slash < 0 ? "/" : path[slash..].Split('?', '#')[0];
        return path == parsed.AbsolutePath && (path == "/BuildYourBusiness/launcher.php" || path == "/LanleLia/launcher.php");
    }
    /// <summary>
    /// Blob URLs are matched by exact, case-sensitive prefix, including port 8088 for the two local
    /// hosts.
    /// </summary>
    internal static bool Download(string url) =>
        Trusted(url) || TrustedLocal(url) || url?.StartsWith("blob:https://www.quavezo.com/", StringComparison.Ordinal) == true ||
        url?.StartsWith("blob:https://quavezo.com/", StringComparison.Ordinal) == true ||
        url?.StartsWith("blob:http://127.0.0.1:8088/", StringComparison.Ordinal) == true ||
        url?.StartsWith("blob:http://localhost:8088/", StringComparison.Ordinal) == true;
    /// <summary>
    /// Allows https, mailto and tel with no host restriction.
    /// </summary>
    internal static bool External(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
           (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme is "mailto" or "tel");
    internal static string Filename(string value)
    {
        // GetFileName drops any directory part, and invalid characters then become underscores;
        // for example, docs/a*b.pdf becomes a_b.pdf on Windows. An empty or blank result falls
        // back to SeldaVan-file.
        var result = Path.GetFileName(value);
        foreach (var invalid in Path.GetInvalidFileNameChars()) result = result.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(result) ? "SeldaVan-file" : result;
    }
}
