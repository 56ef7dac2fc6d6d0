/*
 * Polls for updates on a timer, checking the launcher first and the game second, and reports
 * results through UpdateStateChanged on the dispatcher thread. Start creates a cancellation source
 * and a DispatcherTimer that calls RefreshAsync once per interval, and also calls it once right
 * away. Stop cancels and discards both, so a later Start begins fresh. The isRefreshing flag is
 * shared across calls so overlapping refreshes return early. lastGameUpdateAvailable remembers a
 * reported game update, so GameUpToDate is raised only when that state turns back.
 */
using System.Windows.Threading;

namespace GameLauncher.Services;

public sealed class UpdatePollService
{
    private readonly UpdateChecker updateChecker;
    private readonly LauncherSelfUpdater launcherSelfUpdater;
    private readonly InstallStateStore installStateStore;
    private readonly LauncherInstallStateStore launcherInstallStateStore;
    private readonly GamePathResolver gamePathResolver;
    private readonly Func<bool> canPoll;
    private readonly Dispatcher dispatcher;
    private readonly int pollIntervalSeconds;
    private DispatcherTimer? pollTimer;
    private CancellationTokenSource? pollCancellation;
    /// <summary>
    /// Set for the length of one refresh; a call that starts while it is set returns without doing
    /// anything.
    /// </summary>
    private bool isRefreshing;
    /// <summary>
    /// True after GameUpdateAvailable was raised; cleared when a later poll finds no game update is
    /// needed.
    /// </summary>
    private bool lastGameUpdateAvailable;

    public UpdatePollService(
        UpdateChecker updateChecker,
        LauncherSelfUpdater launcherSelfUpdater,
        InstallStateStore installStateStore,
        LauncherInstallStateStore launcherInstallStateStore,
        GamePathResolver gamePathResolver,
        Func<bool> canPoll,
        Dispatcher dispatcher,
        int pollIntervalSeconds)
    {
        this.updateChecker = updateChecker ?? throw new ArgumentNullException(nameof(updateChecker));
        this.launcherSelfUpdater = launcherSelfUpdater ?? throw new ArgumentNullException(nameof(launcherSelfUpdater));
        this.installStateStore = installStateStore ?? throw new ArgumentNullException(nameof(installStateStore));
        this.launcherInstallStateStore = launcherInstallStateStore ?? throw new ArgumentNullException(nameof(launcherInstallStateStore));
        this.gamePathResolver = gamePathResolver ?? throw new ArgumentNullException(nameof(gamePathResolver));
        this.canPoll = canPoll ?? throw new ArgumentNullException(nameof(canPoll));
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // Zero or negative intervals fall back to 60, so passing 0 gives a 60-second timer.
        this.pollIntervalSeconds = pollIntervalSeconds > 0 ? pollIntervalSeconds : 60;
    }

    public event Action<UpdatePollResult>? UpdateStateChanged;

    public void Start()
    {
        // Stopping first means a second Start never leaves an old timer or token source running.
        Stop();
        pollCancellation = new CancellationTokenSource();
        // The timer ticks on the given dispatcher at Background priority; its task is discarded,
        // so RefreshAsync handles its own exceptions.
        pollTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(pollIntervalSeconds),
            DispatcherPriority.Background,
            (_, _) => _ = RefreshAsync(),
            dispatcher);
        pollTimer.Start();
        // Runs the first check now instead of waiting one full interval.
        _ = RefreshAsync();
    }

    public void Stop()
    {
        pollTimer?.Stop();
        pollTimer = null;
        // Cancelling before disposing lets an in-flight refresh observe cancellation through its
        // token.
        pollCancellation?.Cancel();
        pollCancellation?.Dispose();
        pollCancellation = null;
    }

    public async Task RefreshAsync()
    {
        if (isRefreshing || !canPoll())
        {
            return;
        }

        isRefreshing = true;
        // After Stop the source is null, so a manual call runs with CancellationToken.None.
        var token = pollCancellation?.Token ?? CancellationToken.None;

        try
        {
            var launcherLocal = launcherInstallStateStore.Load();
            var launcherLatest = await launcherSelfUpdater.TryFetchLatestPointerAsync(token);
            // A launcher update wins: the pass returns before the game is checked.
            if (launcherLatest is not null && launcherSelfUpdater.NeedsUpdate(launcherLocal, launcherLatest))
            {
                RaiseUpdateStateChanged(new UpdatePollResult
                {
                    Kind = UpdatePollResultKind.LauncherUpdateAvailable,
                    Release = launcherLatest,
                });
                return;
            }

            // Only when the pointer fetch returned nothing does it fall back to remote archive
            // info, which is reported in Remote rather than Release.
            if (launcherLatest is null)
            {
                var remoteArchive = await launcherSelfUpdater.FetchRemoteArchiveInfoAsync();
                if (launcherSelfUpdater.NeedsUpdate(launcherLocal, remoteArchive))
                {
                    RaiseUpdateStateChanged(new UpdatePollResult
                    {
                        Kind = UpdatePollResultKind.LauncherUpdateAvailable,
                        Remote = remoteArchive,
                    });
                    return;
                }
            }

            var latest = await updateChecker.TryFetchLatestAsync(token);
            // No game release info raises no event, leaving the last reported state unchanged.
            if (latest is null)
            {
                return;
            }

            var localState = installStateStore.Load();
            var gameExists = gamePathResolver.GameExecutableExists();
            if (updateChecker.NeedsUpdate(localState, latest, gameExists))
            {
                lastGameUpdateAvailable = true;
                RaiseUpdateStateChanged(new UpdatePollResult
                {
                    Kind = UpdatePollResultKind.GameUpdateAvailable,
                    Release = latest,
                });
                return;
            }

            // Raised only on a change: after a reported update, the first poll needing none sends
            // GameUpToDate once, and later up-to-date polls stay silent.
            if (lastGameUpdateAvailable)
            {
                lastGameUpdateAvailable = false;
                RaiseUpdateStateChanged(new UpdatePollResult
                {
                    Kind = UpdatePollResultKind.GameUpToDate,
                    Release = latest,
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs on every exit, including early returns and swallowed exceptions, so the next
            // tick is not blocked.
            isRefreshing = false;
        }
    }

    private void RaiseUpdateStateChanged(UpdatePollResult result)
    {
        // Invoke waits until handlers have run on the dispatcher thread, so subscribers may touch
        // UI objects.
        dispatcher.Invoke(() => UpdateStateChanged?.Invoke(result));
    }
}

public enum UpdatePollResultKind
{
    /// <summary>
    /// RefreshAsync never produces None; it raises only the other three kinds.
    /// </summary>
    None,
    GameUpdateAvailable,
    GameUpToDate,
    LauncherUpdateAvailable,
}
