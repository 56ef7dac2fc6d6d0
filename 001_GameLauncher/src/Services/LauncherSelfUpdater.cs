using QuanoFen.Patching;

namespace GameLauncher.Services;

/// <summary>
/// Finds out whether a newer launcher is published, by its pointer or, without one, by its
/// archive.
/// </summary>
public sealed class LauncherSelfUpdater
{
    private readonly PatchClient patchClient;
    private readonly ArchiveDownloader archiveDownloader;
    private readonly string? launcherArchiveUrl;

    public LauncherSelfUpdater(PatchClient patchClient, ArchiveDownloader archiveDownloader, string? launcherArchiveUrl)
    {
        this.patchClient = patchClient ?? throw new ArgumentNullException(nameof(patchClient));
        this.archiveDownloader = archiveDownloader ?? throw new ArgumentNullException(nameof(archiveDownloader));
        this.launcherArchiveUrl = launcherArchiveUrl;
    }

    public Task<LatestPointer?> TryFetchLatestPointerAsync(CancellationToken token)
        => patchClient.TryFetchLatestAsync(ManifestCodec.LauncherLatestPointerKey, token);

    /// <summary>The rule UpdateChecker applies to an installed game.</summary>
    public bool NeedsUpdate(InstallState local, LatestPointer remote)
        => new UpdateChecker(patchClient).NeedsUpdate(local, remote, gameInstalled: true);

    /// <summary>An empty result when no launcher archive URL is configured.</summary>
    public Task<RemoteArchiveInfo> FetchRemoteArchiveInfoAsync()
        => string.IsNullOrWhiteSpace(launcherArchiveUrl)
            ? Task.FromResult(new RemoteArchiveInfo())
            : archiveDownloader.FetchRemoteArchiveInfoAsync(launcherArchiveUrl, CancellationToken.None);

    /// <summary>Only a known remote ETag that differs from the installed one is an update.</summary>
    public bool NeedsUpdate(InstallState local, RemoteArchiveInfo remote)
    {
        var remoteEtag = EtagNormalizer.Normalize(remote.ETag);
        return !string.IsNullOrEmpty(remoteEtag)
            && !string.Equals(remoteEtag, EtagNormalizer.Normalize(local.RemoteEtag), StringComparison.Ordinal);
    }
}
