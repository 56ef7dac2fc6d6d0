using System;
using System.Text.RegularExpressions;

namespace GameLauncher
{
    /// <summary>
    /// Decides whether a launcher client is allowed to play against a game server.
    /// Kept UI-free so it can be unit tested in isolation.
    /// </summary>
    public static class VersionCompatibility
    {
        // Unity's <c>Application.version</c> — and so <c>gameInfo.ClientVersion</c> on the wire —
        // is the project <c>bundleVersion</c>, which defaults to e.g. <c>0.1.2f1</c> rather than
        // the bare <c>0.1.2</c> that <c>System.Version</c> accepts. We strip the optional
        // <c>[PatchLevel]</c> prefix and any <c>[ReleaseType][ReleaseNumber]</c> suffix before
        // parsing so a real client and its own server still match. Playtest IDs like
        // <c>v0.2.0-alpha</c> fall back to case-insensitive equality because "-alpha" isn't
        // part of the numeric comparison.
        private static readonly Regex UnityLikeVersionPrefix = new Regex(
            @"^\s*(?<ver>\d+(?:\.\d+){0,3})",
            RegexOptions.Compiled);

        /// <summary>
        /// True when the layered client and the game server should agree to play together.
        /// Compares only the major.minor segment so bug-fix builds remain compatible. The launcher
        /// downloads a client build matching <em>the server's</em> version (CI publishes client +
        /// server together), so a running client missing <c>ClientVersion</c> or carrying an
        /// editor value should still reach the server — the launcher updates the game before Play,
        /// and patch-level bug fixes are backward-compatible under this rule. If the server
        /// doesn't report a version either (older builds), the connection is still allowed — that
        /// preserves backward compatibility with deployments that predate this field.
        /// </summary>
        public static bool IsCompatible(string? clientVersion, string? serverVersion)
        {
            // Missing server version means an older deployment and is always allowed.
            if (string.IsNullOrWhiteSpace(serverVersion)) return true;

            // Empty or editor client versions are let through here; CanLaunchAgainst rejects the
            // same cases.
            if (string.IsNullOrWhiteSpace(clientVersion) || InstalledGameVersion.LooksLikeUnityEditorVersion(clientVersion))
            {
                return true;
            }

            if (TryParseVersion(clientVersion, out var clientParsed)
                && TryParseVersion(serverVersion, out var serverParsed))
            {
                // Version.TryParse never returns true with null, so this branch is defensive.
                if (clientParsed is null || serverParsed is null)
                {
                    return true;
                }

                // Example: client 0.1.2f1 parses as 0.1.2 and matches server 0.1.5, but not 0.2.0.
                return clientParsed.Major == serverParsed.Major
                       && clientParsed.Minor == serverParsed.Minor;
            }

            // Fallback for strings neither side can parse, compared case-insensitively.
            return string.Equals(clientVersion.Trim(), serverVersion.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hard gate for the Play button: does this running launcher client have a usable build
        /// fingerprint for the live server? Unknown or developer-skewed values are rejected,
        /// while matching major.minor builds are allowed (so <c>bundleVersion</c> patch bumps
        /// don't strand players). When the server does not report an authoritative build version,
        /// we fall back to the legacy lenient rule.
        /// </summary>
        public static bool CanLaunchAgainst(string? clientVersion, string? serverVersion)
        {
            // The check order matters: the missing-server-version pass comes before client checks,
            // so old servers stay playable even with unknown clients.
            if (string.IsNullOrWhiteSpace(serverVersion))
            {
                return true;
            }

            // Stricter than IsCompatible: an unknown or editor client cannot launch against a
            // versioned server.
            if (string.IsNullOrWhiteSpace(clientVersion) || InstalledGameVersion.LooksLikeUnityEditorVersion(clientVersion))
            {
                return false;
            }

            return IsCompatible(clientVersion, serverVersion);
        }

        private static bool TryParseVersion(string raw, out Version? version)
        {
            version = null;
            string trimmed = raw.Trim();

            // Takes the leading numeric run, so "0.1.2f1" becomes "0.1.2"; with up to four parts
            // it fits System.Version.
            var unityMatch = UnityLikeVersionPrefix.Match(trimmed);
            if (unityMatch.Success)
            {
                trimmed = unityMatch.Groups["ver"].Value;
            }

            // Build metadata after '+' and prerelease tags after '-' are cut off; reached only
            // when the regex failed.
            int plus = trimmed.IndexOf('+', StringComparison.Ordinal);
            if (plus >= 0) trimmed = trimmed.Substring(0, plus);

            int dash = trimmed.IndexOf('-', StringComparison.Ordinal);
            if (dash >= 0) trimmed = trimmed.Substring(0, dash);

            // A single number like "1" fails Version.TryParse, so it falls back to string
            // equality.
            return Version.TryParse(trimmed, out version);
        }
    }
}
