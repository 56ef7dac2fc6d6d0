/*
 * Disk-space failure that carries the required and available byte counts. It derives from
 * IOException, so handlers for IOException also catch it.
 */
using System;
using System.IO;

namespace GameLauncher
{
    public class InsufficientDiskSpaceException : IOException
    {
        public long RequiredBytes { get; }
        public long AvailableBytes { get; }

        public InsufficientDiskSpaceException(string message, long requiredBytes, long availableBytes)
            : base(message)
        {
            RequiredBytes = requiredBytes;
            AvailableBytes = availableBytes;
        }

        public static InsufficientDiskSpaceException ForShortfall(long requiredBytes, long availableBytes)
        {
            // The shortfall is clamped at zero. For example, 3 GB needed with 1 GB free reads
            // "need 3.00 GB (2.00 GB more than the 1.00 GB free on this drive)".
            var shortfall = Math.Max(0L, requiredBytes - availableBytes);
            var message = "Not enough disk space: need "
                + FileSizeFormatter.Format(requiredBytes)
                + " ("
                + FileSizeFormatter.Format(shortfall)
                + " more than the "
                + FileSizeFormatter.Format(availableBytes)
                + " free on this drive).";

            return new InsufficientDiskSpaceException(message, requiredBytes, availableBytes);
        }
    }
}
