/*
 * Maps a JSON server list, an object whose servers array holds each server's display name, host,
 * game port and query port, onto mutable classes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GameLauncher;

public sealed class ServerListConfig
{
    /// <summary>
    /// Missing keys keep these defaults: an empty list, empty strings and port 0.
    /// </summary>
    [JsonPropertyName("servers")]
    public List<ServerEntry> Servers { get; set; } = new();

    public sealed class ServerEntry
    {
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        [JsonPropertyName("host")]
        public string Host { get; set; } = string.Empty;

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("queryPort")]
        public int QueryPort { get; set; }
    }
}
