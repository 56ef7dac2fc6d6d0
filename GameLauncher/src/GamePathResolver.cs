/*
 * Finds the game executable under the client folder. It tries the install root first, then a
 * legacy launcher root when that is set and differs case-insensitively from the install root.
 * Failing both, it returns the install-root path even though no file is there. Inside a client
 * folder, the configured name is matched case-insensitively against the .exe files present, so the
 * path carries the casing found on disk.
 */
using System;
using System.IO;

namespace GameLauncher
{
    public class GamePathResolver
    {
        private readonly string installRoot;
        private readonly string legacyLauncherRoot;
        private readonly string clientFolder;
        private readonly string gameExecutable;

        public GamePathResolver(
            string installRoot,
            string clientFolder,
            string gameExecutable,
            string legacyLauncherRoot = null)
        {
            this.installRoot = installRoot;
            this.legacyLauncherRoot = legacyLauncherRoot;
            this.clientFolder = clientFolder;
            this.gameExecutable = gameExecutable;
        }

        public string ResolveGameExecutablePath()
        {
            var installPath = ResolveUnderRoot(installRoot);

            if (File.Exists(installPath))
            {
                return installPath;
            }

            if (!string.IsNullOrEmpty(legacyLauncherRoot)
                && !string.Equals(legacyLauncherRoot, installRoot, StringComparison.OrdinalIgnoreCase))
            {
                var legacyPath = ResolveUnderRoot(legacyLauncherRoot);

                if (File.Exists(legacyPath))
                {
                    return legacyPath;
                }
            }

            // The expected path is returned even when missing, so GameExecutableExists reports
            // false and callers still have a path to show.
            return installPath;
        }

        public bool GameExecutableExists()
        {
            return File.Exists(ResolveGameExecutablePath());
        }

        private string ResolveUnderRoot(string root)
        {
            return ResolveUnityPlayerExecutable(Path.Combine(root, clientFolder));
        }

        private string ResolveUnityPlayerExecutable(string clientPath)
        {
            var configured = Path.Combine(clientPath, gameExecutable);

            // A missing client folder skips the file scan and gives the configured path.
            if (!Directory.Exists(clientPath))
            {
                return configured;
            }

            // For example, a configured game.exe and a file named Game.exe on disk return the path
            // ending in Game.exe.
            foreach (var candidate in Directory.GetFiles(clientPath, "*.exe"))
            {
                if (string.Equals(Path.GetFileName(candidate), gameExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return configured;
        }
    }
}
