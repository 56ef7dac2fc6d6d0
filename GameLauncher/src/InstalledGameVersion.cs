/*
 * Works out the installed game's version from files beside the executable. It tries
 * applicationVersion in ghost_manifest.json, then the first line of version.txt, then the
 * executable's ProductVersion or FileVersion. A version from the executable that looks like a
 * Unity editor version is rejected and gives null. Sidecar files that are missing, unreadable or
 * malformed count as absent, so the next source is tried.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GameLauncher
{
    public static class InstalledGameVersion
    {
        public const string GhostManifestFileName = "ghost_manifest.json";

        public static string Read(string gameExePath)
        {
            if (string.IsNullOrWhiteSpace(gameExePath))
            {
                return null;
            }

            var gameDirectory = Path.GetDirectoryName(gameExePath);

            if (!string.IsNullOrEmpty(gameDirectory))
            {
                var manifestVersion = TryReadGhostManifestVersion(Path.Combine(gameDirectory, GhostManifestFileName));

                if (!string.IsNullOrWhiteSpace(manifestVersion))
                {
                    return manifestVersion;
                }

                var sidecarVersion = TryReadVersionFile(Path.Combine(gameDirectory, "version.txt"));

                if (!string.IsNullOrWhiteSpace(sidecarVersion))
                {
                    return sidecarVersion;
                }
            }

            // The sidecar files are tried before this check, so they can supply a version even
            // when the executable is missing.
            if (!File.Exists(gameExePath))
            {
                return null;
            }

            var info = FileVersionInfo.GetVersionInfo(gameExePath);
            var fromPe = FirstNonEmpty(info.ProductVersion, info.FileVersion);

            // For example, "2022.3.10f1" matches the editor pattern and gives null, while "1.4.2"
            // is returned as is.
            if (LooksLikeUnityEditorVersion(fromPe))
            {
                return null;
            }

            return fromPe;
        }

        public static bool LooksLikeUnityEditorVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }

            return UnityEditorVersion.IsMatch(version.Trim());
        }

        private static string TryReadGhostManifestVersion(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var document = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    // A missing applicationVersion property falls through to version.txt.
                    if (!document.RootElement.TryGetProperty("applicationVersion", out var element))
                    {
                        return null;
                    }

                    // GetString throws when the property is not a string, and the catch below
                    // turns that into null.
                    var version = element.GetString();

                    return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string TryReadVersionFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                var lines = File.ReadAllLines(path);

                if (lines.Length == 0)
                {
                    return null;
                }

                // Only the first line counts, so a blank first line gives null even if later lines
                // hold text.
                var value = lines[0];

                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string FirstNonEmpty(string left, string right)
        {
            if (!string.IsNullOrWhiteSpace(left))
            {
                return left.Trim();
            }

            if (!string.IsNullOrWhiteSpace(right))
            {
                return right.Trim();
            }

            return null;
        }

        /// <summary>
        /// Matches text starting with a 20xx or 6xxx major part followed by two numeric parts; only
        /// the start is anchored, so any suffix is allowed.
        /// </summary>
        private static readonly Regex UnityEditorVersion = new Regex(
            @"^(?:20\d{2}|6\d{3})\.\d+\.\d+",
            RegexOptions.Compiled);
    }
}
