/*
 * Saved download state, serialized to JSON by DownloadProgressStore and read by
 * DownloadPauseResume to pick the resume kind.
 */
namespace GameLauncher
{
    public class DownloadProgress
    {
        public bool IsPaused { get; set; }
        public bool IsUpdate { get; set; }
        public string PendingCommit { get; set; }
        public long TotalRead { get; set; }
        public string PendingRemoteEtag { get; set; }
        public string PendingVersion { get; set; }
    }
}
