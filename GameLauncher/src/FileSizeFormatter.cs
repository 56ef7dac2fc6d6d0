/*
 * Formats byte counts and speeds for display and builds download progress reports. Sizes use
 * powers of 1024 with two decimals, and speeds that are not usable give empty text so detail lines
 * leave them out.
 */
namespace GameLauncher
{
    public static class FileSizeFormatter
    {
        public static string Format(double bytes)
        {
            string[] sizeName = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;

            // Divides by 1024 until the value is under 1024 or TB is reached. For example, 1536
            // gives 1.50 KB, while anything past TB stays in TB.
            for (; bytes >= 1024 && i < sizeName.Length - 1; bytes /= 1024, i++)
            {
            }

            return $"{bytes:F2} {sizeName[i]}";
        }

        public static string FormatSpeed(double bytesPerSecond)
        {
            // Rates below 1 B/s, NaN or infinity give empty text, so the detail line shows bytes
            // only.
            if (bytesPerSecond < 1 || double.IsNaN(bytesPerSecond) || double.IsInfinity(bytesPerSecond))
            {
                return string.Empty;
            }

            return Format(bytesPerSecond) + "/s";
        }

        public static DownloadProgressReport CreateDownloadReport(
            double percentage,
            long downloadedBytes,
            long totalBytes,
            double bytesPerSecond)
        {
            // Only the percentage is clamped, so the status text never goes outside 0–100; the
            // byte counts pass through unchanged.
            if (percentage < 0)
            {
                percentage = 0;
            }
            else if (percentage > 100)
            {
                percentage = 100;
            }

            return new DownloadProgressReport
            {
                Percentage = percentage,
                DownloadedBytes = downloadedBytes,
                TotalBytes = totalBytes,
                BytesPerSecond = bytesPerSecond,
                StatusText = $"Downloading... {percentage:F0}%",
                DetailText = FormatDownloadDetail(downloadedBytes, totalBytes, bytesPerSecond)
            };
        }

        public static string FormatDownloadDetail(long downloadedBytes, long totalBytes, double bytesPerSecond)
        {
            var bytesText = Format(downloadedBytes) + " / " + Format(totalBytes);
            var speedText = FormatSpeed(bytesPerSecond);

            if (!string.IsNullOrEmpty(speedText))
            {
                return bytesText + "  ·  " + speedText;
            }

            return bytesText;
        }
    }
}
