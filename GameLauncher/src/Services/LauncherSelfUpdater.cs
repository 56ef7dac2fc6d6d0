using System.IO;
using System.Net.Http;
using QuanoFen.Patching;

namespace GameLauncher.Services;

/// <summary>
/// Finds out whether a newer launcher is published, by its pointer or, without one, by its
/// archive, and brings the launcher folder to it. Files in use are moved aside, so the running exe
/// can be replaced; the caller restarts the launcher afterwards.
/// </summary>
public sealed class LauncherSelfUpdater
{
    public const string ChunkStoreFolderName = "launcherChunkCache";
    public const string ArchiveFileName = "launcherArchive.zip";
    public const string ExtractFolderName = "launcherArchive.extract";
    public const string DownloadProgressFileName = "launcherDownloadProgress.json";

    private readonly PatchClient patchClient;
    private readonly ArchiveDownloader archiveDownloader;
    private readonly ChunkDownloader chunkDownloader;
    private readonly string? launcherArchiveUrl;
    private readonly string launcherDirectory;
    private readonly string launcherExecutable;
    private readonly LauncherInstallStateStore stateStore;

    public LauncherSelfUpdater(
        PatchClient patchClient,
        ArchiveDownloader archiveDownloader,
        ChunkDownloader chunkDownloader,
        string? launcherArchiveUrl,
        string launcherDirectory,
        string launcherExecutable)
    {
        this.patchClient = patchClient ?? throw new ArgumentNullException(nameof(patchClient));
        this.archiveDownloader = archiveDownloader ?? throw new ArgumentNullException(nameof(archiveDownloader));
        this.chunkDownloader = chunkDownloader ?? throw new ArgumentNullException(nameof(chunkDownloader));
        this.launcherArchiveUrl = launcherArchiveUrl;
        this.launcherDirectory = launcherDirectory;
        this.launcherExecutable = launcherExecutable;
        stateStore = new LauncherInstallStateStore(launcherDirectory);
    }

    public Task<LatestPointer?> TryFetchLatestPointerAsync(CancellationToken token)
        => patchClient.TryFetchLatestAsync(ManifestCodec.LauncherLatestPointerKey, token);

    /// <summary>The rule UpdateChecker applies to an installed game.</summary>
    public bool NeedsUpdate(InstallState local, LatestPointer remote)
        => new UpdateChecker(patchClient).NeedsUpdate(local, remote, gameInstalled: true);

    /// <summary>
    /// An empty result when no launcher archive URL is configured or none is published there
    /// (403/404, as for a pointer).
    /// </summary>
    public async Task<RemoteArchiveInfo> FetchRemoteArchiveInfoAsync()
    {
        if (string.IsNullOrWhiteSpace(launcherArchiveUrl))
        {
            return new RemoteArchiveInfo();
        }

        try
        {
            return await archiveDownloader.FetchRemoteArchiveInfoAsync(launcherArchiveUrl, CancellationToken.None);
        }
        catch (HttpRequestException ex) when (PatchClient.IsPointerUnavailable(ex))
        {
            return new RemoteArchiveInfo();
        }
    }

    /// <summary>Only a known remote ETag that differs from the installed one is an update.</summary>
    public bool NeedsUpdate(InstallState local, RemoteArchiveInfo remote)
    {
        var remoteEtag = EtagNormalizer.Normalize(remote.ETag);
        return !string.IsNullOrEmpty(remoteEtag)
            && !string.Equals(remoteEtag, EtagNormalizer.Normalize(local.RemoteEtag), StringComparison.Ordinal);
    }

    /// <summary>Brings the launcher folder to the release the pointer names, by chunks.</summary>
    public async Task ApplyReleaseAsync(LatestPointer pointer, Action<DownloadProgressReport>? onProgress, CancellationToken token)
    {
        var manifest = await patchClient.FetchManifestAsync(pointer, token);
        var storeFolder = Path.Combine(launcherDirectory, ChunkStoreFolderName);
        var store = new ChunkStore(storeFolder);
        var plan = await Task.Run(() => SyncPlanner.Plan(
            PatchPaths.TryLoadCurrentManifest(launcherDirectory, PatchPaths.LauncherManifestFileName),
            manifest,
            launcherDirectory,
            store), token);
        await chunkDownloader.DownloadAsync(plan.ChunksToFetch, store, onProgress, token);
        await Task.Run(() => SyncApplier.Apply(plan, manifest, launcherDirectory, store, PatchPaths.LauncherManifestFileName));
        stateStore.Save(new InstallState
        {
            Commit = pointer.Commit,
            ManifestSha256 = pointer.ManifestSha256,
            InstalledAt = DateTime.UtcNow
        });
        GameInstaller.DeleteFolder(storeFolder);
    }

    /// <summary>Brings the launcher folder to the published launcher archive.</summary>
    public async Task ApplyArchiveAsync(RemoteArchiveInfo remote, Action<DownloadProgressReport>? onProgress, CancellationToken token)
    {
        var archivePath = Path.Combine(launcherDirectory, ArchiveFileName);
        var progressStore = new DownloadProgressStore(Path.Combine(launcherDirectory, DownloadProgressFileName));
        await archiveDownloader.DownloadAsync(launcherArchiveUrl!, archivePath, remote, progressStore, isUpdate: true, onProgress, token);
        var extractPath = Path.Combine(launcherDirectory, ExtractFolderName);
        GameInstaller.DeleteFolder(extractPath);

        await new ArchiveExtractor().ExtractAsync(archivePath, extractPath, null, token);
        var contentRoot = ArchiveContentRootResolver.Resolve(extractPath, launcherExecutable);
        foreach (var file in Directory.GetFiles(contentRoot, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(launcherDirectory, Path.GetRelativePath(contentRoot, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            SyncApplier.Replace(target, file);
        }

        stateStore.Save(new InstallState { RemoteEtag = remote.ETag, InstalledAt = DateTime.UtcNow });
        Directory.Delete(extractPath, recursive: true);
        File.Delete(archivePath);
        File.Delete(Path.Combine(launcherDirectory, DownloadProgressFileName));
    }
}
