/*
 * Checks the installed game files and lists every problem rather than stopping at the first. It
 * checks that the client folder exists and is not empty and that the game executable resolves.
 * When a manifest is available, it also checks that each listed file exists with the listed length
 * and SHA-256 hash. The problems become a FileValidationResult with a count-based summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuanoFen.Patching;

namespace GameLauncher
{
    public class FileValidator
    {
        public FileValidationResult Validate(string installRoot, string clientFolder, string gameExecutable)
        {
            // This overload loads the current manifest from the install root; if that yields null,
            // only the folder and executable checks run.
            var manifest = PatchPaths.TryLoadCurrentManifest(installRoot, PatchPaths.CurrentManifestFileName);
            return Validate(installRoot, clientFolder, gameExecutable, manifest);
        }

        public FileValidationResult Validate(
            string installRoot,
            string clientFolder,
            string gameExecutable,
            PatchManifest manifest)
        {
            var problems = new List<string>();
            var clientPath = Path.Combine(installRoot, clientFolder);

            if (!Directory.Exists(clientPath))
            {
                problems.Add("Game folder is missing: " + clientPath);
            }
            else if (!Directory.EnumerateFileSystemEntries(clientPath).Any())
            {
                problems.Add("Game folder is empty: " + clientPath);
            }

            // No legacy root is passed, so the executable is looked for only under the install
            // root.
            var paths = new GamePathResolver(installRoot, clientFolder, gameExecutable);

            if (!paths.GameExecutableExists())
            {
                problems.Add("Game executable is missing: " + gameExecutable);
            }

            if (manifest != null)
            {
                foreach (var file in manifest.Files)
                {
                    var filePath = PatchPaths.CombineInstall(installRoot, file.Path);

                    if (!File.Exists(filePath))
                    {
                        problems.Add("Missing: " + file.Path);
                        // A missing file skips the size and hash checks, so each file adds at most
                        // one problem.
                        continue;
                    }

                    var info = new FileInfo(filePath);

                    if (info.Length != file.Length)
                    {
                        problems.Add($"Size mismatch: {file.Path} (expected {file.Length}, got {info.Length})");
                        // A size mismatch skips hashing, so the full-file read happens only when
                        // the lengths already agree.
                        continue;
                    }

                    var hash = ContentHasher.Sha256File(filePath);

                    // The comparison ignores case, so upper- or lower-case hex in the manifest
                    // both match.
                    if (!hash.Equals(file.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        problems.Add("Hash mismatch: " + file.Path);
                    }
                }
            }

            var isValid = problems.Count == 0;
            string summary;

            if (isValid)
            {
                summary = manifest != null
                    ? "All game files match the installed manifest."
                    : "All game files are present.";
            }
            else
            {
                // For example, three problems give "3 problems found.".
                summary = problems.Count == 1
                    ? "1 problem found."
                    : $"{problems.Count} problems found.";
            }

            return new FileValidationResult
            {
                IsValid = isValid,
                Problems = problems,
                Summary = summary
            };
        }
    }
}
