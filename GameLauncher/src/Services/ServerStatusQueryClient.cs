/*
 * Probes one server by sending a single UDP datagram and racing the reply against a timeout. The
 * reply text is parsed into an online row with region, player count, version, ping and
 * compatibility. A timeout, an unparsable reply or any exception gives an offline row.
 * Cancellation completes the delay task, so it also yields an offline row rather than an
 * exception.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Services;

/// <summary>
/// Sends a single <c>STS_STATUS_REQUEST_V1</c> UDP datagram and returns a launcher row state.
/// Any timeout, socket error, or invalid response maps to an offline result.
/// </summary>
public static class ServerStatusQueryClient
{
    public const float DefaultTimeoutSeconds = 1.25f;

    public static async Task<ServerStatusProbeResult> QueryAsync(
        ServerListConfig.ServerEntry entry,
        string clientVersion,
        float timeoutSeconds = DefaultTimeoutSeconds,
        CancellationToken cancellationToken = default)
    {
        // A blank display name falls back to a "host:port" label built from the query port.
        var displayName = string.IsNullOrWhiteSpace(entry.DisplayName)
            ? $"{entry.Host}:{entry.QueryPort}"
            : entry.DisplayName;

        // Timing starts before the send, so the ping includes the send as well as the round trip.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var client = new UdpClient();
            var requestBytes = Encoding.UTF8.GetBytes(ServerStatusProtocol.RequestToken);
            await client.SendAsync(requestBytes, requestBytes.Length, entry.Host, entry.QueryPort);

            var receiveTask = client.ReceiveAsync();
            // The token cancels only the delay. A cancelled delay still wins Task.WhenAny without
            // throwing, so the caller gets Offline, not OperationCanceledException.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cancellationToken);
            var completed = await Task.WhenAny(receiveTask, timeoutTask);
            stopwatch.Stop();

            if (completed != receiveTask)
                return ServerStatusProbeResult.Offline(displayName);

            var receive = await receiveTask;
            // The reply is trimmed before parsing, so surrounding whitespace or line endings do
            // not make it fail.
            var text = Encoding.UTF8.GetString(receive.Buffer).Trim();
            if (!ServerStatusProtocol.TryParseResponse(text, out ServerStatusResponseData payload))
                return ServerStatusProbeResult.Offline(displayName);

            // The ping is clamped to zero or more. For example, a reply after 37 ms gives a ping
            // of 37.
            var ping = (int)Math.Max(0, stopwatch.ElapsedMilliseconds);
            var compatible = VersionCompatibility.CanLaunchAgainst(clientVersion, payload.ServerVersion);
            return ServerStatusProbeResult.Online(
                displayName,
                payload.Region,
                payload.PlayerCount,
                payload.ServerVersion,
                clientVersion ?? string.Empty,
                ping,
                compatible);
        }
        catch
        {
            stopwatch.Stop();
            return ServerStatusProbeResult.Offline(displayName);
        }
    }
}
