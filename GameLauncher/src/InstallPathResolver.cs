using System;
using System.IO;

namespace GameLauncher
{
    /// <summary>
    /// Resolves the game install root when the launcher lives in a subfolder.
    /// </summary>
    public class InstallPathResolver
    {
        public const string DefaultLauncherFolderName = "QuanoFenLauncher";

        public string LauncherDirectory { get; }
        public string InstallRoot { get; }

        /// <summary>
        /// If the launcher sits in a folder with the launcher folder name, compared
        /// case-insensitively, the install root is its parent. For example,
        /// D:\Games\QuanoFenLauncher gives D:\Games.
        /// </summary>
        public InstallPathResolver(string launcherDirectory, string launcherFolderName = null)
        {
            LauncherDirectory = Path.GetFullPath(launcherDirectory);
            var folderName = launcherFolderName ?? DefaultLauncherFolderName;

            // Trailing separators are trimmed because GetFileName returns empty for a path ending
            // in one, and GetDirectoryName returns the folder itself.
            var trimmedDirectory = LauncherDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            if (string.Equals(
                    Path.GetFileName(trimmedDirectory),
                    folderName,
                    StringComparison.OrdinalIgnoreCase))
            {
                InstallRoot = Path.GetDirectoryName(trimmedDirectory) ?? LauncherDirectory;
            }
            else
            {
                InstallRoot = LauncherDirectory;
            }
        }
    }
}
