/*
 * Chooses the folder for game files: the user's override when it passes Validate, otherwise the
 * default root. Validate returns the message of the first rule that fails, or null when the path
 * is usable.
 */
using System;
using System.IO;

namespace GameLauncher
{
    /// <summary>
    /// Resolves where downloads, update, and game files live for this launcher instance.
    /// </summary>
    public static class InstallDirectoryResolver
    {
        public static string Resolve(string defaultInstallRoot, string overrideDirectory)
        {
            if (IsUsableOverride(overrideDirectory))
            {
                // An accepted override is returned in full-path form.
                return Path.GetFullPath(overrideDirectory);
            }

            return defaultInstallRoot;
        }

        public static bool IsUsableOverride(string overrideDirectory)
        {
            return string.IsNullOrEmpty(Validate(overrideDirectory));
        }

        /// <returns>Null when the path is valid; otherwise an error message.</returns>
        public static string Validate(string candidate)
        {
            // Rules run in order: blank, not rooted, an existing file, then a GetFullPath failure.
            // The folder does not have to exist yet to pass.
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return "Choose a folder for the game files.";
            }

            if (!Path.IsPathRooted(candidate))
            {
                return "Enter a full path (for example D:\\Games\\QuanoFen).";
            }

            if (File.Exists(candidate))
            {
                return "That path points to a file, not a folder.";
            }

            try
            {
                Path.GetFullPath(candidate);
            }
            catch (Exception)
            {
                return "That path is not valid.";
            }

            return null;
        }
    }
}
