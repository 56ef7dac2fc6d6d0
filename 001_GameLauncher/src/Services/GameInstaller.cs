using System.IO;
using QuanoFen.Patching;

namespace GameLauncher.Services;

/// <summary>
/// The install, update and repair flow that MainWindow runs. Failures propagate to the caller.
/// </summary>
public sealed class GameInstaller
{
    public const string InstallStateFileName = "installState.json";
    public const string ChunkStoreFolderName = "chunkCache";
    public const string DownloadProgressFileName = "downloadProgress.json";

    private readonly UpdateChecker updateChecker;
    private readonly PatchClient patchClient;
    private readonly ChunkDownloader chunkDownloader;
    private readonly string installRoot;
    private readonly long safetyMarginBytes;

    public GameInstaller(
        UpdateChecker updateChecker,
        PatchClient patchClient,
        ChunkDownloader chunkDownloader,
        string installRoot,
        long safetyMarginBytes)
    {
        this.updateChecker = updateChecker ?? throw new ArgumentNullException(nameof(updateChecker));
        this.patchClient = patchClient ?? throw new ArgumentNullException(nameof(patchClient));
        this.chunkDownloader = chunkDownloader ?? throw new ArgumentNullException(nameof(chunkDownloader));
        this.installRoot = installRoot;
        this.safetyMarginBytes = safetyMarginBytes;
        StateStore = new InstallStateStore(Path.Combine(installRoot, InstallStateFileName));
        ProgressStore = new DownloadProgressStore(Path.Combine(installRoot, DownloadProgressFileName));
    }

    public InstallStateStore StateStore { get; }

    /// <summary>The pending work, so that a paused or cut-short download can be resumed.</summary>
    public DownloadProgressStore ProgressStore { get; }

    /// <summary>
    /// Brings the install root to the latest release: plan, disk check, chunk download, then the
    /// Installing or Updating phase. forceVerify re-hashes every file (Repair).
    /// </summary>
    public async Task<InstallState> InstallAsync(
        bool isUpdate,
        bool forceVerify,
        Action<LauncherStatus> onStatus,
        Action<DownloadProgressReport>? onProgress,
        CancellationToken token)
    {
        var pointer = await updateChecker.FetchLatestAsync(token);
        var manifest = await patchClient.FetchManifestAsync(pointer, token);
        Directory.CreateDirectory(installRoot);
        var storeFolder = Path.Combine(installRoot, ChunkStoreFolderName);
        var store = new ChunkStore(storeFolder);
        var plan = await Task.Run(
            () => SyncPlanner.Plan(PatchPaths.TryLoadCurrentManifest(installRoot), manifest, installRoot, store, forceVerify),
            token);

        var required = DiskSpaceChecker.EstimatePatchRequiredBytes(plan.BytesToFetch, plan.LargestChangedFileBytes, safetyMarginBytes);
        var available = DiskSpaceChecker.GetAvailableFreeBytes(installRoot);
        if (available < required)
        {
            throw InsufficientDiskSpaceException.ForShortfall(required, available);
        }

        onStatus(isUpdate ? LauncherStatus.DownloadingUpdate : LauncherStatus.DownloadingGame);
        ProgressStore.Save(isPaused: false, pointer.Commit, isUpdate);
        try
        {
            // Chunks already in the store are skipped, so a resumed download fetches only the rest.
            await chunkDownloader.DownloadAsync(plan.ChunksToFetch, store, onProgress, token);
        }
        catch (OperationCanceledException)
        {
            ProgressStore.Save(isPaused: true, pointer.Commit, isUpdate);
            throw;
        }

        // Past this point the work is not paused: the files are being replaced.
        onStatus(isUpdate ? LauncherStatus.Updating : LauncherStatus.Installing);
        await Task.Run(() => SyncApplier.Apply(plan, manifest, installRoot, store));
        var state = new InstallState
        {
            Commit = pointer.Commit,
            ManifestSha256 = pointer.ManifestSha256,
            InstalledAt = DateTime.UtcNow
        };
        StateStore.Save(state);
        if (Directory.Exists(storeFolder))
        {
            Directory.Delete(storeFolder, recursive: true);
        }

        ProgressStore.Save(new DownloadProgress());

        return state;
    }
}
