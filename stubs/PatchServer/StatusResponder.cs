// Stand-in for the game servers' UDP status endpoint: answers the launcher's status request with a
// region, player count and server version of its own options.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PatchServer;

public sealed class StatusResponder : IDisposable
{
    public const string RequestToken = "STS_STATUS_REQUEST_V1";
    public const string ResponseToken = "STS_STATUS_RESPONSE_V1";

    private readonly UdpClient udp;
    private readonly CancellationTokenSource stop = new();

    /// <summary>Listens on the loopback port; 0 takes a free one, which <see cref="Port"/> tells.</summary>
    public StatusResponder(int port, string region, int players, string serverVersion)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        _ = AnswerAsync(Encoding.UTF8.GetBytes($"{ResponseToken}|{region}|{players}|{serverVersion}"));
    }

    public int Port { get; }

    /// <summary>A datagram holding the request token gets the status; anything else no answer.</summary>
    private async Task AnswerAsync(byte[] answer)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var request = await udp.ReceiveAsync(stop.Token);
                if (Encoding.UTF8.GetString(request.Buffer).Trim() == RequestToken)
                {
                    await udp.SendAsync(answer, request.RemoteEndPoint, stop.Token);
                }
            }
            catch (SocketException)
            {
                // A client that went away before the answer; keep listening.
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        udp.Dispose();
    }
}
