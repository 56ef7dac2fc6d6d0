/*
 * Progress snapshot for a download, built by FileSizeFormatter.CreateDownloadReport with the
 * percentage clamped to 0–100 and display text ready to show.
 */
namespace GameLauncher
{
    public class DownloadProgressReport
    {
        public double Percentage { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        public string StatusText { get; set; }
        public string DetailText { get; set; }
    }
}
