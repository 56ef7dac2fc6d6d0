/*
 * Decides whether a download can be paused and which kind of resume a saved DownloadProgress calls
 * for. A pending commit with no ETag means a chunked patch resume. Bytes already read or a saved
 * ETag mean a whole-archive resume. Anything else, including null, means there is nothing to
 * resume.
 */
namespace GameLauncher
{
    /// <summary>
    /// Pause/resume resolution for chunked patch downloads and legacy full-archive resume.
    /// </summary>
    public static class DownloadPauseResume
    {
        public static bool CanPause(LauncherStatus status)
        {
            return status == LauncherStatus.DownloadingGame || status == LauncherStatus.DownloadingUpdate;
        }

        public static DownloadResumeKind GetResumeKind(DownloadProgress progress)
        {
            if (progress == null)
            {
                return DownloadResumeKind.None;
            }

            // Order matters: the byte-count Save in DownloadProgressStore writes the ETag into
            // both PendingCommit and PendingRemoteEtag, so a commit marks chunk progress only when
            // no ETag is set.
            if (!string.IsNullOrWhiteSpace(progress.PendingCommit) && string.IsNullOrWhiteSpace(progress.PendingRemoteEtag))
            {
                return DownloadResumeKind.Chunk;
            }

            // For example, TotalRead 0 with a saved ETag still resumes as Zip.
            if (progress.TotalRead > 0 || !string.IsNullOrWhiteSpace(progress.PendingRemoteEtag))
            {
                return DownloadResumeKind.Zip;
            }

            return DownloadResumeKind.None;
        }

        public static bool HasResumableWork(DownloadProgress progress)
        {
            return GetResumeKind(progress) != DownloadResumeKind.None;
        }
    }
}
