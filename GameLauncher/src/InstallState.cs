/*
 * Record of the last completed install, saved by InstallStateStore. The strings default to empty
 * and InstalledAt stays null until it is set.
 */
using System;

namespace GameLauncher
{
    public class InstallState
    {
        public DateTime? InstalledAt { get; set; }
        public string RemoteEtag { get; set; } = string.Empty;

        public string Commit { get; set; } = string.Empty;

        public string ManifestSha256 { get; set; } = string.Empty;
    }
}
