/*
 * Extracts a ZIP archive into a folder on a thread-pool thread and reports progress after each
 * extracted file. It can also total the uncompressed content so free space can be checked
 * beforehand. Directory entries are skipped, and folders are created from each file's path. Each
 * entry's resolved path must stay under the extraction root, or extraction stops with an exception
 * and leaves the files already written in place.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Threading;

namespace GameLauncher.Services
{
    public class ArchiveExtractor
    {
        public async Task ExtractAsync(string archivePath, string extractToPath, Action<ExtractProgressReport>? onProgress, CancellationToken token)
        {
            // Because the method is async, a missing archive faults the returned task with
            // FileNotFoundException instead of throwing from the call.
            if (!File.Exists(archivePath))
                throw new FileNotFoundException("Archive file not found: " + archivePath);

            // If the token is already cancelled, Task.Run cancels the task without starting
            // extraction.
            await Task.Run(() => ExtractZipArchive(archivePath, extractToPath, onProgress, token), token);
        }

        /// <summary>
        /// Sum of uncompressed entry sizes. Used to check if this volume has enough free space to extract.
        /// </summary>
        public long GetRequiredExtractionBytes(string archivePath)
        {
            using var archive = ZipFile.OpenRead(archivePath);
            long total = 0;
            // Entry lengths are uncompressed sizes, and directory entries add 0.
            foreach (var e in archive.Entries)
                total += e.Length;

            return total;
        }

        private static void ExtractZipArchive(string zipPath, string extractToPath, Action<ExtractProgressReport>? onProgress, CancellationToken token)
        {
            Directory.CreateDirectory(extractToPath);
            using var archive = ZipFile.OpenRead(zipPath);
            // Counting only file entries makes progress reach 100% exactly on the last file.
            var itemsToExtract = archive.Entries.Where(e => !IsZipDirectoryEntry(e)).ToArray();

            var totalItems = itemsToExtract.Length;
            var extractedItems = 0;

            // Normalising to a full path with exactly one trailing separator makes the later
            // prefix test reject sibling folders, such as Game2 beside a root named Game.
            var extractRoot = Path.GetFullPath(extractToPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (var entry in itemsToExtract)
            {
                // Cancellation is checked between files, so a file that is already being written
                // finishes first.
                token.ThrowIfCancellationRequested();

                var destinationPath = GetSafeDestinationPath(extractRoot, entry.FullName);
                var destinationDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destinationDir))
                {
                    Directory.CreateDirectory(destinationDir);
                }

                // Existing files are overwritten.
                entry.ExtractToFile(destinationPath, true);
                extractedItems++;

                // Progress counts files, not bytes: 3 of 8 files gives 37.5 and the text
                // "Extracting files... 37.50%". The callback runs on the worker thread.
                var progressPercentage = totalItems > 0 ? ((double)extractedItems / totalItems) * 100.0 : 100.0;

                onProgress?.Invoke(new ExtractProgressReport
                {
                    Percentage = progressPercentage,
                    StatusText = $"Extracting files... {progressPercentage:F2}%"
                });
            }
        }

        private static bool IsZipDirectoryEntry(ZipArchiveEntry entry)
        {
            // A ZIP directory entry has an empty Name and a FullName ending in a separator; both
            // forward and back slashes are accepted.
            if (string.IsNullOrEmpty(entry.Name) && (
                    entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                    entry.FullName.EndsWith("\\", StringComparison.Ordinal)))
            {
                return true;
            }

            return false;
        }

        private static string GetSafeDestinationPath(string extractRootFullPathWithTrailingSlash, string entryFullName)
        {
            var normalized = entryFullName
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);

            var target = Path.GetFullPath(Path.Combine(extractRootFullPathWithTrailingSlash, normalized));
            // Example: with root C:\Games\X\, an entry ../Y/a.txt resolves to C:\Games\Y\a.txt,
            // fails the case-insensitive prefix test and throws InvalidDataException.
            if (!target.StartsWith(extractRootFullPathWithTrailingSlash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Archive entry path is invalid: " + entryFullName);
            }

            return target;
        }
    }
}
