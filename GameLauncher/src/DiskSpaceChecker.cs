/*
 * Estimates how many bytes an operation needs and reads the free space on the drive of a path, so
 * callers can compare the two. Negative inputs are clamped to zero in every estimate except the
 * archive size in EstimatePeakRequiredBytes.
 */
using System;
using System.IO;

namespace GameLauncher
{
    public static class DiskSpaceChecker
    {
        /// <summary>
        /// Sums the bytes to fetch, the largest changed file and a margin. For example, 500 + 200 +
        /// 100 gives 800.
        /// </summary>
        public static long EstimatePatchRequiredBytes(long bytesToFetch, long largestChangedFileBytes, long safetyMarginBytes)
        {
            return Math.Max(0L, bytesToFetch)
                + Math.Max(0L, largestChangedFileBytes)
                + Math.Max(0L, safetyMarginBytes);
        }

        /// <summary>
        /// Counts the archive plus its expanded content. For example, a 1000-byte archive with
        /// factor 2.5 and margin 100 gives 1000 + 2500 + 100 = 3600, rounded up.
        /// </summary>
        public static long EstimatePeakRequiredBytes(long archiveBytes, double extractionExpansionFactor, long safetyMarginBytes)
        {
            var factor = Math.Max(0D, extractionExpansionFactor);
            var expanded = archiveBytes * factor;
            return (long)Math.Ceiling(archiveBytes + expanded + Math.Max(0L, safetyMarginBytes));
        }

        public static long ExactExtractionRequiredBytes(long uncompressedBytes, long safetyMarginBytes)
        {
            return Math.Max(0L, uncompressedBytes) + Math.Max(0L, safetyMarginBytes);
        }

        public static long GetAvailableFreeBytes(string path)
        {
            // The path is made absolute first so a relative path still yields a drive root.
            var root = Path.GetPathRoot(Path.GetFullPath(path));

            if (string.IsNullOrEmpty(root))
            {
                throw new ArgumentException("Cannot determine the drive for path: " + path, nameof(path));
            }

            return new DriveInfo(root).AvailableFreeSpace;
        }
    }
}
