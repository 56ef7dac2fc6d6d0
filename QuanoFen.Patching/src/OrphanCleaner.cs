/*
 * Works out which files from the previous release are absent from the next one and removes them
 * from the install folder, sparing log, dump and output_log.txt files. FindOrphans only compares
 * manifests; Delete is what touches disk.
 */
namespace QuanoFen.Patching;

public static class OrphanCleaner
{
    public static IReadOnlyList<string> FindOrphans(PatchManifest? previous, PatchManifest next)
    {
        if (previous is null)
        {
            return Array.Empty<string>();
        }

        // Paths are compared after separator normalization and ignoring case, but orphans are
        // reported with their original spelling from the previous manifest.
        var nextPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in next.Files)
        {
            nextPaths.Add(PatchPaths.NormalizeRelative(file.Path));
        }

        var orphans = new List<string>();
        foreach (var file in previous.Files)
        {
            var normalized = PatchPaths.NormalizeRelative(file.Path);
            if (!nextPaths.Contains(normalized) && !IsProtected(normalized))
            {
                orphans.Add(file.Path);
            }
        }

        return orphans;
    }

    public static bool IsProtected(string relativePath)
    {
        var fileName = Path.GetFileName(relativePath);
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        if (fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
            fileName.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("output_log.txt", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static void Delete(IReadOnlyList<string> relativePaths, string installRoot)
    {
        foreach (var relative in relativePaths)
        {
            // Protection is checked again, so a caller-built list still cannot remove logs or
            // dumps; paths escaping installRoot make CombineInstall throw, and files already gone
            // are skipped.
            if (IsProtected(relative))
            {
                continue;
            }

            var fullPath = PatchPaths.CombineInstall(installRoot, relative);
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }
    }
}
