/*
 * Parses a game server's pipe-separated status reply into region, player count and build version,
 * returning false instead of throwing on a malformed reply. Replies with three to six fields are
 * accepted, and the fourth field, when present, is the server version.
 */
using System;
using System.Globalization;

namespace GameLauncher
{
    public static class ServerStatusProtocol
    {
        public const string RequestToken = "STS_STATUS_REQUEST_V1";
        public const string ResponseToken = "STS_STATUS_RESPONSE_V1";
        public const char Separator = '|';
        public const int LegacyResponsePartCount = 3;
        public const int CurrentResponsePartCount = 4;
        public const int BuildSignatureResponsePartCount = 6;

        public static bool TryParseResponse(string payload, out ServerStatusResponseData data)
        {
            data = default;
            if (string.IsNullOrWhiteSpace(payload)) return false;

            string[] parts = payload.Trim().Split(Separator);
            // Only 3 to 6 fields pass: "<ResponseToken>|EU|12|0.1.3" splits into 4 and yields EU,
            // 12 and "0.1.3", a 3-field reply gives an empty version, and fields five and six are
            // never read.
            if (parts.Length < LegacyResponsePartCount || parts.Length > BuildSignatureResponsePartCount)
                return false;
            // The token is matched exactly and case-sensitively; only the payload as a whole was
            // trimmed, not each field.
            if (!string.Equals(parts[0], ResponseToken, StringComparison.Ordinal)) return false;

            var region = parts.Length >= 2 ? (parts[1] ?? string.Empty).Trim() : string.Empty;
            // A blank region field becomes UNKNOWN rather than failing the parse.
            if (string.IsNullOrWhiteSpace(region))
                region = "UNKNOWN";

            if (parts.Length < LegacyResponsePartCount)
                return false;

            // Parsed with the invariant culture; a non-numeric or negative player count rejects
            // the whole reply.
            if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int playerCount) || playerCount < 0)
                return false;
            string serverVersion = parts.Length >= CurrentResponsePartCount ? (parts[3] ?? string.Empty).Trim() : string.Empty;
            data = new ServerStatusResponseData(region, playerCount, serverVersion);
            return true;
        }
    }

    public readonly struct ServerStatusResponseData
    {
        public ServerStatusResponseData(string region, int playerCount, string serverVersion)
        {
            Region = region;
            PlayerCount = playerCount;
            ServerVersion = serverVersion;
        }

        public string Region { get; }
        public int PlayerCount { get; }
        public string ServerVersion { get; }
    }
}
