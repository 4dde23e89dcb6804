namespace SelbeTo;

/// <summary>
/// The only origin Resolve returns has IsLocal false.
/// </summary>
internal sealed record ResolvedTarget(string Origin, bool IsLocal);

internal static class TargetEndpointResolver
{
    // Production only in this version: no argument names another target.
    internal static ResolvedTarget Resolve(string[] args) => new("https://quavezo.com", false);

    // The local development server that the bridges and blob prefixes name.
    internal static bool IsTrustedLocalOrigin(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var parsed) && WebViewProfiles.LocalOrigin(parsed);
}

internal static class WebViewRuntime
{
    // The fixed-version runtime shipped beside the exe, else null for the installed runtime.
    internal static string? BrowserFolder()
    {
        // Only the folder beside the executable is checked, and an empty folder still counts as
        // present.
        var folder = Path.Combine(AppContext.BaseDirectory, "FixedRuntime");
        return Directory.Exists(folder) ? folder : null;
    }
}
