/*
 * Builds the launcher's services from the settings beside the executable and the user's
 * install-directory choice, and drives the window from one status value. Every write to
 * CurrentStatus refreshes the primary button, pause button, status text, progress visibility and
 * version line. Two pollers report game or launcher updates and server statuses through events,
 * but only while the status is idle. Installs, updates and resumes run through RunAsync. It holds
 * a cancellation source that Pause and closing cancel, and it records a retry delegate for the
 * Retry button. It turns success, cancellation and errors into Ready, Paused or Failed.
 */
using System.Net.Http;
using GameLauncher.Services;

namespace GameLauncher;

/// <summary>
/// How an interrupted download is resumed: not at all, by chunk, or from a zip.
/// </summary>
public enum DownloadResumeKind
{
    /// <summary>
    /// With None, ResumeAsync falls back to repeating the last operation or starting a fresh
    /// install or update.
    /// </summary>
    None,
    Chunk,
    Zip,
}

/// <summary>What the main window's one primary button does.</summary>
public enum PrimaryAction
{
    /// <summary>
    /// None is shown as a disabled "Please wait" button; other values become the button's text
    /// through ToString.
    /// </summary>
    None,
    Install,
    Update,
    Play,
    Retry,
    Resume,
}

/// <summary>
/// CanPoll treats Ready, UpdateAvailable, Failed, Started and Disabled as idle, and IsIdle adds
/// Paused; the remaining values mark work in progress.
/// </summary>
public enum LauncherStatus
{
    Ready,
    UpdateAvailable,
    Failed,
    DownloadingGame,
    DownloadingUpdate,
    Paused,
    UpdatingLauncher,
    Disabled,
    Started,
    Installing,
    Updating,
    Extracting,
    Launching,
}

/// <summary>
/// The launcher's one window: wires the UI-free services to the status line, progress, the primary
/// button, the tray icon and the settings dialog.
/// </summary>
public partial class MainWindow : System.Windows.Window
{
    private readonly LauncherSettings settings;
    /// <summary>
    /// Read again on every close, so a changed close-to-tray choice applies without a restart.
    /// </summary>
    private readonly UserSettingsStore userSettingsStore = new(UserSettingsStore.DefaultFilePath());
    private readonly string defaultInstallRoot;
    private readonly string installRoot;
    private readonly GamePathResolver gamePathResolver;
    private readonly GameInstaller gameInstaller;
    private readonly LauncherSelfUpdater launcherSelfUpdater;
    private readonly UpdatePollService updatePollService;
    private readonly ServerStatusPollService serverStatusPollService;
    private readonly System.Windows.Forms.NotifyIcon trayIcon;
    /// <summary>
    /// Empty until the first server poll, so the mismatch check sees no servers at startup.
    /// </summary>
    private IReadOnlyList<ServerStatusProbeResult> serverStatuses = Array.Empty<ServerStatusProbeResult>();
    /// <summary>
    /// Replaced by each RunAsync call; Pause and closing cancel whichever source is current.
    /// </summary>
    private CancellationTokenSource? downloadCancellation;
    private LauncherStatus currentStatus;
    /// <summary>
    /// Shown as the status text only while the status is Failed.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// Replays the last install, resume or launcher update when Retry is pressed, with the same
    /// arguments it first had.
    /// </summary>
    private Func<Task>? retry;
    /// <summary>
    /// Set by ExitLauncher so OnClosing exits instead of hiding to the tray.
    /// </summary>
    private bool isExiting;

    public MainWindow()
    {
        InitializeComponent();
        var launcherDirectory = AppContext.BaseDirectory;
        settings = LauncherSettings.Load(launcherDirectory);
        defaultInstallRoot = new InstallPathResolver(launcherDirectory).InstallRoot;
        // A saved user install directory is resolved against the default root beside the launcher;
        // all later paths derive from the result.
        installRoot = InstallDirectoryResolver.Resolve(defaultInstallRoot, userSettingsStore.Load().InstallDirectory);
        gamePathResolver = new GamePathResolver(installRoot, settings.ClientFolder, settings.GameExecutable, launcherDirectory);

        // One HttpClient is shared by the patch client and the archive downloader.
        var httpClient = new HttpClient();
        var patchClient = new PatchClient(httpClient, settings.PatchBaseUrl, settings.FallbackBaseUrl);
        var updateChecker = new UpdateChecker(patchClient);
        var archiveDownloader = new ArchiveDownloader(httpClient);
        var chunkDownloader = new ChunkDownloader(patchClient, settings.MaxParallelDownloads);
        gameInstaller = new GameInstaller(
            updateChecker,
            patchClient,
            chunkDownloader,
            archiveDownloader,
            installRoot,
            settings);
        launcherSelfUpdater = new LauncherSelfUpdater(
            patchClient,
            archiveDownloader,
            chunkDownloader,
            settings.LauncherArchiveUrl,
            launcherDirectory,
            System.IO.Path.GetFileName(Environment.ProcessPath) ?? "GameLauncher.exe");
        // The gate lambda reads CurrentStatus at each poll, so polling pauses while a download or
        // install runs and resumes once the status is idle again.
        updatePollService = new UpdatePollService(
            updateChecker,
            launcherSelfUpdater,
            gameInstaller.StateStore,
            new LauncherInstallStateStore(launcherDirectory),
            gamePathResolver,
            () => CanPoll(CurrentStatus),
            Dispatcher,
            settings.UpdatePollIntervalSeconds);
        updatePollService.UpdateStateChanged += OnUpdateStateChanged;
        serverStatusPollService = new ServerStatusPollService(
            Dispatcher,
            System.IO.Path.Combine(launcherDirectory, "serverList.json"),
            settings.ServerPollIntervalSeconds,
            () => InstalledGameVersion.Read(gamePathResolver.ResolveGameExecutablePath()) ?? string.Empty);
        // The list is stored before UpdateControls because the primary action and status text
        // depend on a blocking version mismatch among these servers.
        serverStatusPollService.StatusesChanged += statuses =>
        {
            serverStatuses = statuses;
            ServerList.ItemsSource = statuses;
            UpdateControls();
        };
        serverStatusPollService.StatusTextChanged += text =>
        {
            ServerStatusText.Text = text;
            // A null text hides the line rather than showing it empty.
            ServerStatusText.Visibility = text is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        };

        trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Game Launcher",
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
        };
        trayIcon.ContextMenuStrip.Items.Add("Open", null, (_, _) => RestoreToForeground());
        trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => ExitLauncher());
        trayIcon.DoubleClick += (_, _) => RestoreToForeground();

        // Recorded resumable progress wins over install state, so an interrupted download reopens
        // as Paused even when an older game executable exists.
        CurrentStatus = DownloadPauseResume.HasResumableWork(gameInstaller.ProgressStore.Load())
            ? LauncherStatus.Paused
            : gamePathResolver.GameExecutableExists() ? LauncherStatus.Ready : LauncherStatus.UpdateAvailable;
        // Polling and the archive check start only after the window loads, so their first results
        // find the controls in place.
        Loaded += (_, _) =>
        {
            updatePollService.Start();
            serverStatusPollService.Start();
            _ = OfferArchiveUpdateAsync();
        };
    }

    public LauncherStatus CurrentStatus
    {
        get => currentStatus;
        // Refreshes the controls even when the value is unchanged.
        private set
        {
            currentStatus = value;
            UpdateControls();
        }
    }

    /// <summary>Shows, un-minimises and activates the window (also from the tray).</summary>
    public void RestoreToForeground()
    {
        Show();
        // Show comes first because the window may be hidden in the tray.
        if (WindowState == System.Windows.WindowState.Minimized)
        {
            WindowState = System.Windows.WindowState.Normal;
        }

        Activate();
    }

    /// <summary>Polls only while idle: never while downloading, installing or paused.</summary>
    private static bool CanPoll(LauncherStatus status) => status is LauncherStatus.Ready or LauncherStatus.UpdateAvailable
        or LauncherStatus.Failed or LauncherStatus.Started or LauncherStatus.Disabled;

    /// <summary>
    /// Passed to the settings dialog; Paused counts as idle here even though it blocks polling.
    /// </summary>
    private static bool IsIdle(LauncherStatus status) => CanPoll(status) || status == LauncherStatus.Paused;

    /// <summary>
    /// Other result kinds leave the status unchanged.
    /// </summary>
    private void OnUpdateStateChanged(UpdatePollResult result)
    {
        if (result.Kind == UpdatePollResultKind.GameUpdateAvailable)
        {
            CurrentStatus = LauncherStatus.UpdateAvailable;
        }
        else if (result.Kind == UpdatePollResultKind.GameUpToDate)
        {
            CurrentStatus = LauncherStatus.Ready;
        }
        else if (result.Kind == UpdatePollResultKind.LauncherUpdateAvailable)
        {
            _ = UpdateLauncherAsync(result);
        }
    }

    /// <summary>
    /// Applies a launcher update, then starts the new launcher with the restart switch (it waits
    /// for this instance to let go) and shuts down. A failure leaves the game as it was.
    /// </summary>
    private async Task UpdateLauncherAsync(UpdatePollResult result)
    {
        // Stored before the attempt so Retry after a failure reapplies this same release or
        // archive.
        retry = () => UpdateLauncherAsync(result);
        CurrentStatus = LauncherStatus.UpdatingLauncher;
        try
        {
            // A result without a release is applied as an archive, and its Remote is then taken to
            // be set. CancellationToken.None means Pause cannot stop a launcher update.
            if (result.Release is not null)
            {
                await launcherSelfUpdater.ApplyReleaseAsync(result.Release, ShowProgress, CancellationToken.None);
            }
            else
            {
                await launcherSelfUpdater.ApplyArchiveAsync(result.Remote!, ShowProgress, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            errorMessage = DownloadExceptionHelper.GetUserMessage(ex);
            CurrentStatus = LauncherStatus.Failed;
            return;
        }

        // Reached only after a successful apply; a failure returns above with the status set to
        // Failed.
        Restart();
    }

    private void UpdateControls()
    {
        var installed = gamePathResolver.GameExecutableExists();
        // The action is recomputed from status, install state and server mismatch on every
        // refresh. For example, Ready with the executable present and no blocking mismatch can
        // yield Play.
        var mismatch = PlayLaunchGate.HasBlockingMismatch(serverStatuses);
        var action = PlayLaunchGate.GetPrimaryAction(currentStatus, installed, mismatch);
        PrimaryButton.Content = action == PrimaryAction.None ? "Please wait" : action.ToString();
        PrimaryButton.IsEnabled = action != PrimaryAction.None;
        PauseButton.IsEnabled = DownloadPauseResume.CanPause(currentStatus);
        // While a client update is being offered for a mismatch, the mismatch description replaces
        // the normal status text.
        StatusText.Text = PlayLaunchGate.ShouldOfferClientUpdate(currentStatus, mismatch)
            ? PlayLaunchGate.FormatMismatchStatus(serverStatuses)
            : currentStatus switch
            {
                LauncherStatus.Failed => errorMessage,
                LauncherStatus.UpdateAvailable => installed ? "An update is available." : "The game is not installed.",
                LauncherStatus.Paused => "Download paused.",
                LauncherStatus.DownloadingGame or LauncherStatus.DownloadingUpdate => "Preparing the download...",
                LauncherStatus.Installing or LauncherStatus.Updating => "Applying the files...",
                LauncherStatus.Extracting => "Extracting the game...",
                LauncherStatus.UpdatingLauncher => "Updating the launcher...",
                LauncherStatus.Launching => "Starting the game...",
                LauncherStatus.Started => "The game is running.",
                _ => "Ready to play.",
            };
        // The bar stays visible only during pausable download statuses or while applying,
        // extracting or updating the launcher. Otherwise ShowProgress's leftover bar and detail
        // are cleared.
        if (!DownloadPauseResume.CanPause(currentStatus) && currentStatus is not (LauncherStatus.Installing
            or LauncherStatus.Updating or LauncherStatus.Extracting or LauncherStatus.UpdatingLauncher))
        {
            DownloadProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            DetailText.Text = string.Empty;
        }

        // "unknown" means the executable exists but no version could be read; "none" means it is
        // missing.
        VersionText.Text = "Installed version: "
            + (InstalledGameVersion.Read(gamePathResolver.ResolveGameExecutablePath()) ?? (installed ? "unknown" : "none"));
    }

    /// <summary>
    /// BeginInvoke lets downloaders report from any thread. The text it writes lasts until the next
    /// UpdateControls call overwrites it.
    /// </summary>
    private void ShowProgress(DownloadProgressReport report) => Dispatcher.BeginInvoke(() =>
    {
        DownloadProgressBar.Visibility = System.Windows.Visibility.Visible;
        DownloadProgressBar.Value = report.Percentage;
        StatusText.Text = report.StatusText;
        DetailText.Text = report.DetailText;
    });

    /// <summary>
    /// Extraction reports carry no detail line, so the detail is cleared.
    /// </summary>
    private void ShowExtractProgress(ExtractProgressReport report) => ShowProgress(new DownloadProgressReport
    {
        Percentage = report.Percentage,
        StatusText = report.StatusText,
        DetailText = string.Empty
    });

    /// <summary>Without a published pointer, an installed game is offered Update when its archive changed.</summary>
    private async Task OfferArchiveUpdateAsync()
    {
        try
        {
            var installed = gamePathResolver.GameExecutableExists();
            // An absent executable skips the network check. CanPoll is checked after the await so
            // a download started meanwhile is not reset to UpdateAvailable.
            if (installed && await gameInstaller.NeedsArchiveUpdateAsync(installed, CancellationToken.None) && CanPoll(CurrentStatus))
            {
                CurrentStatus = LauncherStatus.UpdateAvailable;
            }
        }
        catch (Exception)
        {
            // As with the update poll, an unreachable server changes nothing.
        }
    }

    /// <summary>
    /// The status callback lets the installer move the window through its own phases such as
    /// Installing or Extracting.
    /// </summary>
    private Task RunInstallAsync(bool isUpdate, bool forceVerify) => RunAsync(isUpdate, token =>
        gameInstaller.InstallAsync(isUpdate, forceVerify, status => CurrentStatus = status, ShowProgress, token, ShowExtractProgress));

    /// <summary>
    /// Shared by fresh installs, repairs and archive resumes so that each gets pause, retry and
    /// error handling.
    /// </summary>
    private async Task RunAsync(bool isUpdate, Func<CancellationToken, Task> install)
    {
        retry = () => RunAsync(isUpdate, install);
        downloadCancellation = new CancellationTokenSource();
        CurrentStatus = isUpdate ? LauncherStatus.DownloadingUpdate : LauncherStatus.DownloadingGame;
        try
        {
            await install(downloadCancellation.Token);
            CurrentStatus = LauncherStatus.Ready;
        }
        catch (OperationCanceledException)
        {
            // Reached through Pause or closing; the saved progress lets ResumeAsync continue
            // later.
            CurrentStatus = LauncherStatus.Paused;
        }
        catch (Exception ex)
        {
            // The message can say whether a fully downloaded archive was kept.
            errorMessage = DownloadExceptionHelper.GetUserMessage(ex, downloadPreserved: gameInstaller.CompleteArchiveKept);
            CurrentStatus = LauncherStatus.Failed;
        }
    }

    /// <summary>
    /// The action is worked out again at click time instead of being read from the button label.
    /// </summary>
    private async void PrimaryButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var installed = gamePathResolver.GameExecutableExists();
        switch (PlayLaunchGate.GetPrimaryAction(currentStatus, installed, PlayLaunchGate.HasBlockingMismatch(serverStatuses)))
        {
            case PrimaryAction.Play:
                Play();
                break;
            case PrimaryAction.Install:
            case PrimaryAction.Update:
                // Install and Update share a path; whether the executable exists decides which one
                // it is.
                await RunInstallAsync(isUpdate: installed, forceVerify: false);
                break;
            case PrimaryAction.Retry:
                // Without a recorded operation, Retry starts an install or update based on whether
                // the game is present.
                await (retry?.Invoke() ?? RunInstallAsync(installed, forceVerify: false));
                break;
            case PrimaryAction.Resume:
                await ResumeAsync();
                break;
        }
    }

    /// <summary>
    /// The recorded progress decides the path: chunk progress reruns the normal install with the
    /// recorded update flag, and zip progress resumes from the archive.
    /// </summary>
    private async Task ResumeAsync()
    {
        var pending = gameInstaller.ProgressStore.Load();
        switch (DownloadPauseResume.GetResumeKind(pending))
        {
            case DownloadResumeKind.Chunk:
                await RunInstallAsync(pending.IsUpdate, forceVerify: false);
                break;
            case DownloadResumeKind.Zip:
                // Wrapped in RunAsync so an archive resume can itself be paused or retried.
                await RunAsync(pending.IsUpdate, token => gameInstaller.InstallFromArchiveAsync(
                    pending.IsUpdate, status => CurrentStatus = status, ShowProgress, token, ShowExtractProgress));
                break;
            default:
                // Paused before anything was recorded: start the same install or update again.
                await (retry?.Invoke() ?? RunInstallAsync(gamePathResolver.GameExecutableExists(), forceVerify: false));
                break;
        }
    }

    /// <summary>
    /// With no download ever started, the source is null and the click does nothing.
    /// </summary>
    private void PauseButton_Click(object sender, System.Windows.RoutedEventArgs e) => downloadCancellation?.Cancel();

    private void Play()
    {
        CurrentStatus = LauncherStatus.Launching;
        try
        {
            var exe = gamePathResolver.ResolveGameExecutablePath();
            // The working directory is the executable's folder, so the game resolves relative
            // paths from there.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                WorkingDirectory = System.IO.Path.GetDirectoryName(exe),
                UseShellExecute = false
            });
            CurrentStatus = LauncherStatus.Started;
        }
        catch (Exception ex)
        {
            errorMessage = DownloadExceptionHelper.GetUserMessage(ex);
            CurrentStatus = LauncherStatus.Failed;
            return;
        }

        // Close passes through OnClosing, so with close-to-tray enabled the launcher hides instead
        // of exiting.
        Close();
    }

    private void SettingsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The idle flag includes Paused, so the dialog is told work is running only during
        // downloads, installs or launches.
        var dialog = new SettingsWindow(
            userSettingsStore,
            new FileValidator(),
            installRoot,
            defaultInstallRoot,
            settings.ClientFolder,
            settings.GameExecutable,
            IsIdle(CurrentStatus))
        {
            Owner = this
        };
        // A cancelled or dismissed dialog changes nothing here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A restart takes precedence over a repair requested in the same dialog session.
        if (dialog.RestartRequired)
        {
            Restart();
        }
        else if (dialog.RepairRequested)
        {
            // A repair is an update with forced verification, run without being awaited.
            _ = RunInstallAsync(isUpdate: true, forceVerify: true);
        }
    }

    private void Restart()
    {
        // The new process receives the restart switch before this one exits.
        System.Diagnostics.Process.Start(Environment.ProcessPath!, SingleInstanceGuard.RestartSwitch);
        ExitLauncher();
    }

    private void ExitLauncher()
    {
        // Set before Close so OnClosing skips the tray and shuts down fully.
        isExiting = true;
        Close();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Closing hides to the tray when the user settings say so; otherwise the launcher stops its
    /// services, pauses a running download and exits.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A hide cancels the close, so services and any running download continue in the
        // background.
        if (!isExiting && userSettingsStore.Load().ShouldCloseToTray())
        {
            e.Cancel = true;
            Hide();
            trayIcon.Visible = true;
            return;
        }

        // The pollers stop first so they do not fire during shutdown. The download is then
        // cancelled so RunAsync records it as Paused, and the tray icon is disposed.
        updatePollService.Stop();
        serverStatusPollService.Stop();
        downloadCancellation?.Cancel();
        trayIcon.Dispose();
        base.OnClosing(e);
    }
}
