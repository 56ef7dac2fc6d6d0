using System.IO;
using QuanoFen.Patching;

namespace GameLauncher.Services;

/// <summary>
/// The install, update and repair flow that MainWindow runs: by chunks from the patch pointer, or
/// from the full game archive when no pointer is published. Failures propagate to the caller.
/// </summary>
public sealed class GameInstaller
{
    public const string InstallStateFileName = "installState.json";
    public const string ChunkStoreFolderName = "chunkCache";
    public const string DownloadProgressFileName = "downloadProgress.json";
    public const string ArchiveFileName = "gameArchive.zip";
    public const string ExtractFolderName = "gameArchive.extract";

    private readonly UpdateChecker updateChecker;
    private readonly PatchClient patchClient;
    private readonly ChunkDownloader chunkDownloader;
    private readonly ArchiveDownloader archiveDownloader;
    private readonly string installRoot;
    private readonly LauncherSettings settings;

    public GameInstaller(
        UpdateChecker updateChecker,
        PatchClient patchClient,
        ChunkDownloader chunkDownloader,
        ArchiveDownloader archiveDownloader,
        string installRoot,
        LauncherSettings settings)
    {
        this.updateChecker = updateChecker ?? throw new ArgumentNullException(nameof(updateChecker));
        this.patchClient = patchClient ?? throw new ArgumentNullException(nameof(patchClient));
        this.chunkDownloader = chunkDownloader ?? throw new ArgumentNullException(nameof(chunkDownloader));
        this.archiveDownloader = archiveDownloader ?? throw new ArgumentNullException(nameof(archiveDownloader));
        this.installRoot = installRoot;
        this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        StateStore = new InstallStateStore(Path.Combine(installRoot, InstallStateFileName));
        ProgressStore = new DownloadProgressStore(Path.Combine(installRoot, DownloadProgressFileName));
    }

    public InstallStateStore StateStore { get; }

    /// <summary>The pending work, so that a paused or cut-short download can be resumed.</summary>
    public DownloadProgressStore ProgressStore { get; }

    /// <summary>After a failure: the complete archive was kept, so a retry goes straight to extraction.</summary>
    public bool CompleteArchiveKept { get; private set; }

    /// <summary>
    /// Brings the install root to the latest release: plan, disk check, chunk download, then the
    /// Installing or Updating phase. forceVerify re-hashes every file (Repair). Without a published
    /// pointer the game archive is installed instead, when one is configured.
    /// </summary>
    public async Task<InstallState> InstallAsync(
        bool isUpdate,
        bool forceVerify,
        Action<LauncherStatus> onStatus,
        Action<DownloadProgressReport>? onProgress,
        CancellationToken token,
        Action<ExtractProgressReport>? onExtractProgress = null)
    {
        CompleteArchiveKept = false;
        LatestPointer pointer;
        try
        {
            pointer = await updateChecker.FetchLatestAsync(token);
        }
        catch (Exception ex) when (UpdateChecker.IsPatchPointerUnavailable(ex) && !string.IsNullOrWhiteSpace(settings.GameArchiveUrl))
        {
            return await InstallFromArchiveAsync(isUpdate, onStatus, onProgress, token, onExtractProgress);
        }

        var manifest = await patchClient.FetchManifestAsync(pointer, token);
        Directory.CreateDirectory(installRoot);
        var storeFolder = Path.Combine(installRoot, ChunkStoreFolderName);
        var store = new ChunkStore(storeFolder);
        var plan = await Task.Run(
            () => SyncPlanner.Plan(PatchPaths.TryLoadCurrentManifest(installRoot), manifest, installRoot, store, forceVerify),
            token);
        EnsureFreeSpace(DiskSpaceChecker.EstimatePatchRequiredBytes(plan.BytesToFetch, plan.LargestChangedFileBytes, settings.DiskSafetyMarginBytes));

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
        DeleteFolder(storeFolder);

        ProgressStore.Save(new DownloadProgress());
        return state;
    }

    /// <summary>
    /// Downloads (or resumes) the game archive, extracts it and puts its content root in place of
    /// the client folder. A failed download's archive is deleted when InstallFailureResolver says so.
    /// </summary>
    public async Task<InstallState> InstallFromArchiveAsync(
        bool isUpdate,
        Action<LauncherStatus> onStatus,
        Action<DownloadProgressReport>? onProgress,
        CancellationToken token,
        Action<ExtractProgressReport>? onExtractProgress = null)
    {
        Directory.CreateDirectory(installRoot);
        var archivePath = Path.Combine(installRoot, ArchiveFileName);
        var remote = await archiveDownloader.FetchRemoteArchiveInfoAsync(settings.GameArchiveUrl!, token);
        var present = File.Exists(archivePath) ? new FileInfo(archivePath).Length : 0;
        EnsureFreeSpace(DiskSpaceChecker.EstimatePeakRequiredBytes(
            Math.Max(0, remote.ContentLength - present), settings.ArchiveExpansionFactor, settings.DiskSafetyMarginBytes));

        onStatus(isUpdate ? LauncherStatus.DownloadingUpdate : LauncherStatus.DownloadingGame);
        var complete = false;
        try
        {
            await archiveDownloader.DownloadAsync(settings.GameArchiveUrl!, archivePath, remote, ProgressStore, isUpdate, onProgress, token);
            complete = true;

            onStatus(LauncherStatus.Extracting);
            var extractor = new ArchiveExtractor();
            EnsureFreeSpace(DiskSpaceChecker.ExactExtractionRequiredBytes(
                extractor.GetRequiredExtractionBytes(archivePath), settings.DiskSafetyMarginBytes));
            var extractPath = Path.Combine(installRoot, ExtractFolderName);
            DeleteFolder(extractPath);
            await extractor.ExtractAsync(archivePath, extractPath, onExtractProgress, token);
            var contentRoot = ArchiveContentRootResolver.Resolve(extractPath, settings.GameExecutable);
            var clientPath = Path.Combine(installRoot, settings.ClientFolder);
            DeleteFolder(clientPath);
            Directory.Move(contentRoot, clientPath);
            DeleteFolder(extractPath);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            CompleteArchiveKept = complete;
            if (InstallFailureResolver.ShouldDeleteArchive(ex, complete))
            {
                DownloadResumeResolver.ResetPartialFile(archivePath);
                ProgressStore.Save(new DownloadProgress());
            }

            throw;
        }

        var state = new InstallState { RemoteEtag = remote.ETag, InstalledAt = DateTime.UtcNow };
        StateStore.Save(state);
        File.Delete(archivePath);
        ProgressStore.Save(new DownloadProgress());
        return state;
    }

    /// <summary>
    /// For an installed game with no published pointer: whether the game archive has changed since
    /// it was installed.
    /// </summary>
    public async Task<bool> NeedsArchiveUpdateAsync(bool gameInstalled, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(settings.GameArchiveUrl) ||
            await updateChecker.TryFetchLatestAsync(token) is not null)
        {
            return false;
        }

        var remote = await archiveDownloader.FetchRemoteArchiveInfoAsync(settings.GameArchiveUrl, token);
        return updateChecker.NeedsZipUpdate(StateStore.Load(), remote, gameInstalled);
    }

    private void EnsureFreeSpace(long required)
    {
        var available = DiskSpaceChecker.GetAvailableFreeBytes(installRoot);
        if (available < required)
        {
            throw InsufficientDiskSpaceException.ForShortfall(required, available);
        }
    }

    internal static void DeleteFolder(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }
}
