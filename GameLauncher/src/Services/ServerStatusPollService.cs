/*
 * Reads a JSON server list on a fixed interval and probes each listed server one after another,
 * handing the results to UI listeners. Start clears any earlier run through Stop, creates a fresh
 * token source and a dispatcher timer, and refreshes at once. Stop halts the timer and cancels the
 * token used by a refresh in flight. The isRefreshing flag makes a timer tick that comes during a
 * slow refresh return without doing anything. Both events are raised through dispatcher.Invoke, so
 * handlers run on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GameLauncher.Services;

/// <summary>
/// Loads the server list file and pings each entry's UDP status endpoint on a fixed interval.
/// Marshals results onto the UI dispatcher.
/// </summary>
public sealed class ServerStatusPollService
{
    private readonly Dispatcher dispatcher;
    private readonly string serversJsonPath;
    private readonly int pollIntervalSeconds;
    private readonly Func<string> getClientVersion;

    /// <summary>
    /// Both are recreated by each Start and set to null by Stop.
    /// </summary>
    private DispatcherTimer? timer;
    private CancellationTokenSource? cts;
    /// <summary>
    /// This is set for the whole of a refresh. Overlapping ticks are dropped rather than queued.
    /// </summary>
    private bool isRefreshing;

    public ServerStatusPollService(
        Dispatcher dispatcher,
        string serversJsonPath,
        int pollIntervalSeconds,
        Func<string> getClientVersion)
    {
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        this.serversJsonPath = serversJsonPath ?? throw new ArgumentNullException(nameof(serversJsonPath));
        // A zero or negative interval falls back to 15 seconds.
        this.pollIntervalSeconds = pollIntervalSeconds > 0 ? pollIntervalSeconds : 15;
        this.getClientVersion = getClientVersion ?? throw new ArgumentNullException(nameof(getClientVersion));
    }

    public event Action<IReadOnlyList<ServerStatusProbeResult>>? StatusesChanged;

    /// <summary>Non-null when a status message should be shown.</summary>
    public event Action<string?>? StatusTextChanged;

    public void Start()
    {
        Stop();
        cts = new CancellationTokenSource();
        timer = new DispatcherTimer(
            TimeSpan.FromSeconds(pollIntervalSeconds),
            DispatcherPriority.Background,
            (_, _) => _ = RefreshAsync(),
            dispatcher);
        timer.Start();
        // The first refresh runs immediately instead of waiting one full interval.
        _ = RefreshAsync();
    }

    public void Stop()
    {
        timer?.Stop();
        timer = null;
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
    }

    private async Task RefreshAsync()
    {
        if (isRefreshing)
            return;

        isRefreshing = true;
        // The token is captured once, so this refresh keeps the token source that was current when
        // it began.
        var token = cts?.Token ?? CancellationToken.None;
        try
        {
            var config = await LoadConfigAsync(token);
            // A missing file or a JSON null gives an empty config and lands here. The list is
            // cleared and a message is shown.
            if (config.Servers.Count == 0)
            {
                RaiseStatusTextChanged("No servers configured.");
                RaiseStatusesChanged(Array.Empty<ServerStatusProbeResult>());
                return;
            }

            var clientVersion = getClientVersion();
            var results = new List<ServerStatusProbeResult>(config.Servers.Count);
            // Probes run one at a time. For example, four unreachable servers at the 1.25 s
            // default timeout take about 5 s, under the 15 s default interval.
            foreach (var server in config.Servers)
            {
                var probe = await ServerStatusQueryClient.QueryAsync(server, clientVersion, cancellationToken: token);
                results.Add(probe);
            }

            // Null clears any earlier error text once a refresh succeeds.
            RaiseStatusTextChanged(null);
            RaiseStatusesChanged(results);
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            // StatusesChanged is not raised on failure, so listeners keep the last successful
            // list.
            RaiseStatusTextChanged($"Server status refresh failed: {ex.Message}");
        }
        finally
        {
            isRefreshing = false;
        }
    }

    private async Task<ServerListConfig> LoadConfigAsync(CancellationToken token)
    {
        if (!File.Exists(serversJsonPath))
            return new ServerListConfig();

        var json = await File.ReadAllTextAsync(serversJsonPath, token);
        // Property names are matched ignoring case. A file that deserializes to null yields an
        // empty config.
        return JsonSerializer.Deserialize<ServerListConfig>(
                   json,
                   new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new ServerListConfig();
    }

    /// <summary>
    /// Invoke blocks the refreshing code until the handlers have run on the dispatcher thread.
    /// </summary>
    private void RaiseStatusesChanged(IReadOnlyList<ServerStatusProbeResult> statuses)
        => dispatcher.Invoke(() => StatusesChanged?.Invoke(statuses));

    private void RaiseStatusTextChanged(string? text)
        => dispatcher.Invoke(() => StatusTextChanged?.Invoke(text));
}
