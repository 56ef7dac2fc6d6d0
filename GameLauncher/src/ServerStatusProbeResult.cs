namespace GameLauncher;

/// <summary>One server from <c>serverList.json</c> plus live ping/status fields.</summary>
public sealed class ServerStatusProbeResult
{
    /// <summary>
    /// Private so instances come only from Offline or Online, which keep offline fields zero or
    /// empty.
    /// </summary>
    private ServerStatusProbeResult(
        string displayName,
        bool isOnline,
        int pingMs,
        string region,
        int playerCount,
        string serverVersion,
        string clientVersion,
        bool isVersionCompatible)
    {
        DisplayName = displayName;
        IsOnline = isOnline;
        PingMs = pingMs;
        Region = region;
        PlayerCount = playerCount;
        ServerVersion = serverVersion;
        ClientVersion = clientVersion;
        IsVersionCompatible = isVersionCompatible;
    }

    public string DisplayName { get; }

    public bool IsOnline { get; }

    /// <summary>Round-trip ms for the UDP status reply. <c>0</c> when offline.</summary>
    public int PingMs { get; }

    /// <summary>Region reported by the game server (e.g. <c>NA</c>, <c>EU</c>). Empty when offline.</summary>
    public string Region { get; }

    /// <summary>Player count reported by the game server. <c>0</c> when offline or when the server omits the field.</summary>
    public int PlayerCount { get; }

    /// <summary>Authoritative game-server build version (e.g. "0.1.3"). Empty when offline or when the server omits the field.</summary>
    public string ServerVersion { get; }

    /// <summary>The launcher's own build version, echoed back by the server for display purposes. Empty when offline.</summary>
    public string ClientVersion { get; }

    /// <summary>True when the client and server share the same major.minor (or both are empty/unknown).</summary>
    public bool IsVersionCompatible { get; }

    /// <summary>True when this server can be picked for a new play join (online and version matches).</summary>
    public bool CanConnect => IsOnline && IsVersionCompatible;

    /// <summary>Short ping display for the daemon list (e.g. <c>78ms</c> or <c>offline</c>).</summary>
    public string PingText => IsOnline ? $"{PingMs}ms" : "offline";

    /// <summary>
    /// Detail beneath the ping line (region + players + versions, or offline hint).
    /// </summary>
    public string DetailText
    {
        get
        {
            if (!IsOnline)
                return "offline or unreachable";
            var region = string.IsNullOrWhiteSpace(Region) ? "UNKNOWN" : Region;
            var serverVersion = string.IsNullOrWhiteSpace(ServerVersion) ? "server v?" : $"server v{ServerVersion}";
            var clientVersion = string.IsNullOrWhiteSpace(ClientVersion) ? "client v?" : $"client v{ClientVersion}";
            // Example: "EU · 12 players · server v0.1.3 · client v0.2.0 · version mismatch".
            var marker = IsVersionCompatible ? string.Empty : " · version mismatch";
            return $"{region} · {PlayerCount} players · {serverVersion} · {clientVersion}{marker}";
        }
    }

    /// <summary>
    /// Offline results report compatible so they never trigger the mismatch gate; CanConnect is
    /// still false because IsOnline is false.
    /// </summary>
    public static ServerStatusProbeResult Offline(string displayName)
    {
        return new ServerStatusProbeResult(displayName, false, 0, string.Empty, 0, string.Empty, string.Empty, true);
    }

    public static ServerStatusProbeResult Online(
        string displayName,
        string region,
        int playerCount,
        string serverVersion,
        string clientVersion,
        int pingMs,
        bool versionCompatible)
    {
        return new ServerStatusProbeResult(
            displayName,
            true,
            pingMs,
            region,
            playerCount,
            serverVersion,
            clientVersion,
            versionCompatible);
    }
}
