/*
 * Maps manifest-relative paths onto the install folder, refusing any that resolve outside it, and
 * loads and saves the installed copy of the current manifest as plain JSON inside the install
 * root.
 */
namespace QuanoFen.Patching;

public static class PatchPaths
{
    public const string CurrentManifestFileName = "currentManifest.json";
    public const string LauncherManifestFileName = "launcherManifest.json";

    public static string CombineInstall(string installRoot, string relativePath)
    {
        // Both separator styles become the platform one and leading separators are dropped, so
        // "/data/a.bin" stays relative to the root instead of being treated as rooted.
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar)
                                      .Replace('\\', Path.DirectorySeparatorChar)
                                      .TrimStart(Path.DirectorySeparatorChar);
        var rootFull = Path.GetFullPath(string.IsNullOrEmpty(installRoot) ? "." : installRoot);
        var fullPath = Path.GetFullPath(Path.Combine(rootFull, normalized));
        // The trailing separator stops a sibling like /opt/game2 from passing as inside /opt/game;
        // resolved ".." segments are caught here too, so "../etc/x" under /opt/game becomes
        // /opt/etc/x and throws.
        var rootWithSeparator = Path.EndsInDirectorySeparator(rootFull)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!fullPath.StartsWith(rootWithSeparator, comparison) &&
            !string.Equals(fullPath, rootFull, comparison))
        {
            throw new InvalidDataException($"Path '{relativePath}' resolves outside the install folder.");
        }

        return fullPath;
    }

    /// <summary>
    /// Key form used for comparisons: "\\data\\a.bin" becomes "data/a.bin".
    /// </summary>
    public static string NormalizeRelative(string relativePath) =>
        relativePath.Replace('\\', '/').TrimStart('/');

    public static string CurrentManifestPath(string installRoot, string fileName = CurrentManifestFileName) =>
        Path.Combine(installRoot, fileName);

    public static PatchManifest? TryLoadCurrentManifest(string installRoot, string fileName = CurrentManifestFileName)
    {
        var path = CurrentManifestPath(installRoot, fileName);
        if (!File.Exists(path))
        {
            return null;
        }

        // Any read or parse failure is treated like a missing file, so a damaged local manifest
        // yields null rather than an exception.
        try
        {
            return ManifestCodec.DeserializeJson(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }

    public static void SaveCurrentManifest(string installRoot, PatchManifest manifest, string fileName = CurrentManifestFileName)
    {
        File.WriteAllText(CurrentManifestPath(installRoot, fileName), ManifestCodec.SerializeJson(manifest));
    }
}
