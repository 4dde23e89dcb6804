using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanleLia;

// One signed package of the launcher release feed; the members are the feed's JSON names.
internal sealed record LauncherRelease(string id, string version, string url, string sha256, long bytes, string entryPoint, string notes, string signature);

// The content of an app's current.json.
internal sealed record LauncherInstall(string id, string version, string entryPoint, string directory);

// The account-link authorization handed to a launched app through --launcher-authorization.
internal static class NativeLaunchAuthorization
{
    /// <summary>
    /// One GUID-named file per launch in a per-user folder.
    /// </summary>
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SeldaVan", "Launcher", "authorizations");

    internal static string Write(JsonElement authorization)
    {
        var text = authorization.GetRawText();
        // Raw JSON longer than 16,384 characters is rejected.
        if (authorization.ValueKind != JsonValueKind.Object || text.Length > 16384) throw new InvalidOperationException("invalid_launch_authorization");
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json");
        // CreateNew never overwrites, and FileShare.None blocks other access while writing.
        using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) file.Write(System.Text.Encoding.UTF8.GetBytes(text));
        return path;
    }

    internal static void Remove(string path)
    {
        var full = Path.GetFullPath(path);
        // Deletes only a 32-hex-digit .json file directly in Folder. Any other path is ignored.
        if (Path.GetDirectoryName(full) == Folder && Regex.IsMatch(Path.GetFileName(full), "\\A[a-f0-9]{32}\\.json\\z")) File.Delete(full);
    }
}
