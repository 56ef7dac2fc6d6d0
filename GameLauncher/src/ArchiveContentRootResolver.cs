/*
 * Finds the folder inside an extracted archive that holds a required file. It tries the root
 * itself, then one or two single-child levels, then every direct subfolder. If nothing matches it
 * falls back to the full root path.
 */
using System.IO;

namespace GameLauncher
{
    public static class ArchiveContentRootResolver
    {
        public static string Resolve(string extractPath, string requiredFileName)
        {
            var root = Path.GetFullPath(extractPath);

            if (File.Exists(Path.Combine(root, requiredFileName)))
            {
                return root;
            }

            // A missing root is returned unchanged, so callers can get a path that does not exist.
            if (!Directory.Exists(root))
            {
                return root;
            }

            var subDirectories = Directory.GetDirectories(root);

            // With a single wrapper folder, one more single-child level is searched. For example,
            // X\Game\Build\file resolves to X\Game\Build.
            if (subDirectories.Length == 1)
            {
                var nested = subDirectories[0];

                if (File.Exists(Path.Combine(nested, requiredFileName)))
                {
                    return nested;
                }

                var deeper = Directory.GetDirectories(nested);

                if (deeper.Length == 1 && File.Exists(Path.Combine(deeper[0], requiredFileName)))
                {
                    return deeper[0];
                }
            }

            // With several subfolders, only direct children are searched, and the first one in
            // GetDirectories order that holds the file wins.
            foreach (var candidate in subDirectories)
            {
                if (File.Exists(Path.Combine(candidate, requiredFileName)))
                {
                    return candidate;
                }
            }

            return root;
        }
    }
}
