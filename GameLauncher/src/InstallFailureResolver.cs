/*
 * Decides whether a failed install should delete the downloaded archive. A complete archive is
 * kept. Otherwise any IOException, including InsufficientDiskSpaceException, or an HTTP error
 * whose message contains "416" means delete; && binds tighter than ||.
 */
using System;
using System.IO;
using System.Net.Http;

namespace GameLauncher
{
    public static class InstallFailureResolver
    {
        public static bool ShouldDeleteArchive(Exception exception, bool archiveDownloadComplete)
        {
            if (archiveDownloadComplete)
            {
                return false;
            }

            return exception is IOException
                || exception is HttpRequestException http && http.Message.Contains("416", StringComparison.Ordinal);
        }
    }
}
