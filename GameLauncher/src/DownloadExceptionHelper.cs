/*
 * Classifies download and install failures and turns them into messages for the user.
 * GetUserMessage checks in order: a disk-space exception, then an HTTP 416 error found in the
 * message text, then IO errors that IsDiskFull accepts. Anything else shows the exception's own
 * message. The downloadPreserved flag switches the wording to say the finished download is kept.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace GameLauncher
{
    public static class DownloadExceptionHelper
    {
        public static bool IsRangeNotSatisfiable(HttpResponseMessage response)
        {
            return response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable;
        }

        public static bool IsDiskFull(IOException exception)
        {
            // The low 16 bits of HResult hold the Win32 error code; only codes 112 and 39 count as
            // disk full here.
            var code = exception.HResult & 0xFFFF;
            return code == 112 || code == 39;
        }

        public static string GetUserMessage(Exception exception)
        {
            return GetUserMessage(exception, downloadPreserved: false);
        }

        public static string GetUserMessage(Exception exception, bool downloadPreserved)
        {
            // Checked first so the exception's own shortfall message wins over the generic
            // IOException branch below.
            if (exception is InsufficientDiskSpaceException diskSpace)
            {
                var hint = downloadPreserved
                    ? " Your download is saved — free space and click RETRY to finish installing without re-downloading."
                    : " Free up space and try again.";
                return diskSpace.Message + hint;
            }

            // The 416 status is found by searching the message text, since only the exception, not
            // the response, is available here.
            if (exception is HttpRequestException httpEx &&
                httpEx.Message.Contains("416", StringComparison.Ordinal))
            {
                return "Download resume failed (file on disk does not match the server). " +
                       "Free disk space if needed, then retry — the download will restart from the beginning.";
            }

            if (exception is IOException ioEx && IsDiskFull(ioEx))
            {
                return downloadPreserved
                    ? "Not enough disk space to install. Your download is saved — free space and click RETRY to finish installing without re-downloading."
                    : "Not enough disk space to continue the download. Free space and retry — already downloaded chunks are kept.";
            }

            // Any other failure passes its message through unchanged.
            return exception.Message;
        }
    }
}
