/*
 * Carries a remote archive's byte length, entity tag and optional last-modified time.
 */
using System;

namespace GameLauncher
{
    public class RemoteArchiveInfo
    {
        public long ContentLength { get; set; }
        public string ETag { get; set; } = string.Empty;
        public DateTime? LastModified { get; set; }
    }
}
