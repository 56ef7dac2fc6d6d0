using System;
using System.IO;

namespace GameLauncher
{
    public static class DownloadResumeResolver
    {
        /// <summary>
        /// Returns the byte offset for the next ranged request. A result equal to
        /// remoteContentLength means the file is already complete.
        /// </summary>
        public static long ResolveStartByte(
            string destinationPath,
            long savedTotalRead,
            long remoteContentLength,
            string savedRemoteEtag,
            string currentRemoteEtag)
        {
            // Without a known remote size, nothing can be verified, so the download restarts.
            if (remoteContentLength <= 0)
            {
                ResetPartialFile(destinationPath);
                return 0;
            }

            // A changed remote file makes the partial bytes unusable.
            if (HasRemoteFileChanged(savedRemoteEtag, currentRemoteEtag))
            {
                ResetPartialFile(destinationPath);
                return 0;
            }

            var fileLength = GetFileLength(destinationPath);

            // A file exactly as long as the remote one is kept and treated as finished; a longer one
            // is reset below.
            if (fileLength == remoteContentLength)
            {
                return remoteContentLength;
            }

            // The saved count claims completion but the file is short, so the two disagree and the
            // download restarts.
            if (savedTotalRead >= remoteContentLength)
            {
                ResetPartialFile(destinationPath);
                return 0;
            }

            // The file's real length takes priority over the saved count. For example, a 400-byte
            // file of 1000 resumes at byte 400, and a missing or empty file starts at byte 0.
            var startByte = fileLength;

            if (startByte < 0 || startByte >= remoteContentLength)
            {
                ResetPartialFile(destinationPath);
                return 0;
            }

            return startByte;
        }

        public static void ResetPartialFile(string destinationPath)
        {
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }
        }

        private static bool HasRemoteFileChanged(string savedRemoteEtag, string currentRemoteEtag)
        {
            var normalizedSaved = EtagNormalizer.Normalize(savedRemoteEtag);
            var normalizedCurrent = EtagNormalizer.Normalize(currentRemoteEtag);

            // Counts as changed only when both ETags are known and differ, so a missing ETag never
            // forces a restart.
            return !string.IsNullOrEmpty(normalizedSaved)
                && !string.IsNullOrEmpty(normalizedCurrent)
                && !string.Equals(normalizedSaved, normalizedCurrent, StringComparison.Ordinal);
        }

        private static long GetFileLength(string destinationPath)
        {
            if (!File.Exists(destinationPath))
            {
                return 0;
            }

            return new FileInfo(destinationPath).Length;
        }
    }
}
