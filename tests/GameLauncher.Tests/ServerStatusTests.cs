/*
 * Checks the status query against a local StatusResponder and against a port with nothing on it,
 * how a version mismatch changes the launcher's primary action, and that malformed replies fail to
 * parse.
 */
using System.Diagnostics;
using System.Net.Sockets;
using GameLauncher.Services;
using PatchServer;

namespace GameLauncher.Tests;

public class ServerStatusTests
{
    private static ServerListConfig.ServerEntry Entry(int queryPort) =>
        new() { DisplayName = "Local", Host = "127.0.0.1", QueryPort = queryPort };

    [Fact]
    public async Task TheStandInsStatusIsReadAndAMismatchTurnsPlayIntoUpdate()
    {
        using var responder = new StatusResponder(0, "EU", 12, "0.2.0");

        var result = await ServerStatusQueryClient.QueryAsync(Entry(responder.Port), "0.1.3");

        Assert.True(result.IsOnline);
        Assert.Equal(("EU", 12, "0.2.0"), (result.Region, result.PlayerCount, result.ServerVersion));
        Assert.False(result.IsVersionCompatible);
        Assert.Equal("Server is v0.2.0, client is v0.1.3. Update the client to play.", PlayLaunchGate.FormatMismatchStatus([result]));
        // With status Ready, the 0.1.3 client against the 0.2.0 server turns the primary action
        // into Update.
        Assert.Equal(PrimaryAction.Update, PlayLaunchGate.GetPrimaryAction(LauncherStatus.Ready, true, PlayLaunchGate.HasBlockingMismatch([result])));
        Assert.Equal(PrimaryAction.None, PlayLaunchGate.GetPrimaryAction(LauncherStatus.Started, true, true));
        // A 0.2.7 client counts as compatible with the 0.2.0 server, so the check is not exact
        // string equality.
        Assert.True((await ServerStatusQueryClient.QueryAsync(Entry(responder.Port), "0.2.7")).IsVersionCompatible);
    }

    [Fact]
    public async Task APortWithNothingListeningIsOfflineWithinTheTimeout()
    {
        int port;
        // The port is bound and then released on dispose, so nothing is listening on it.
        using (var probe = new UdpClient(0))
        {
            port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        }

        var clock = Stopwatch.StartNew();
        var result = await ServerStatusQueryClient.QueryAsync(Entry(port), "0.1.0", timeoutSeconds: 0.5f);

        Assert.False(result.IsOnline);
        // An offline server still reports compatible.
        Assert.True(result.IsVersionCompatible);
        Assert.InRange(clock.Elapsed.TotalSeconds, 0, 3);
    }

    /// <summary>
    /// The cases are a V2 tag, a negative player count and extra fields.
    /// </summary>
    [Theory]
    [InlineData("STS_STATUS_RESPONSE_V2|EU|12|0.1.0")]
    [InlineData("STS_STATUS_RESPONSE_V1|EU|-1|0.1.0")]
    [InlineData("STS_STATUS_RESPONSE_V1|EU|12|0.1.0|a|b|c")]
    public void MalformedResponsesAreRejected(string payload)
    {
        Assert.False(ServerStatusProtocol.TryParseResponse(payload, out _));
    }
}
