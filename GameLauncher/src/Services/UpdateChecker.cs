/*
 * Decides whether the local install needs updating, either by comparing stored install state with
 * a remote release pointer or by comparing archive ETags. Fetching the pointer is delegated to
 * PatchClient.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuanoFen.Patching;

namespace GameLauncher.Services;

public class UpdateChecker
{
    private readonly PatchClient patchClient;

    public UpdateChecker(PatchClient patchClient)
    {
        this.patchClient = patchClient;
    }

    public Task<LatestPointer> FetchLatestAsync(CancellationToken token = default)
        => patchClient.FetchLatestAsync(token);

    public Task<LatestPointer?> TryFetchLatestAsync(CancellationToken token = default)
        => patchClient.TryFetchLatestAsync(ManifestCodec.LatestPointerKey, token);

    /// <summary>
    /// Checks run in order: not installed, then no remote commit, then both manifest hashes present
    /// (compared ignoring commits), then commits. For example, equal hashes with different commits
    /// means no update.
    /// </summary>
    public bool NeedsUpdate(InstallState local, LatestPointer remote, bool gameInstalled)
    {
        if (!gameInstalled)
            return true;

        if (remote == null || string.IsNullOrWhiteSpace(remote.Commit))
            return true;

        if (!string.IsNullOrWhiteSpace(local.ManifestSha256)
            && !string.IsNullOrWhiteSpace(remote.ManifestSha256))
        {
            return !string.Equals(local.ManifestSha256, remote.ManifestSha256, StringComparison.OrdinalIgnoreCase);
        }

        // A missing local commit forces an update once the hashes could not decide.
        if (string.IsNullOrWhiteSpace(local.Commit))
            return true;

        return !string.Equals(local.Commit, remote.Commit, StringComparison.Ordinal);
    }

    public bool NeedsZipUpdate(InstallState local, RemoteArchiveInfo remote, bool gameInstalled)
    {
        if (!gameInstalled)
            return true;

        // Both ETags are normalized before comparing. A missing local ETag always forces an
        // update.
        var localEtag = EtagNormalizer.Normalize(local.RemoteEtag);
        var remoteEtag = EtagNormalizer.Normalize(remote.ETag);
        if (string.IsNullOrEmpty(localEtag))
            return true;

        return !string.Equals(localEtag, remoteEtag, StringComparison.Ordinal);
    }

    public static bool IsPatchPointerUnavailable(Exception exception)
        => PatchClient.IsPointerUnavailable(exception);
}

/// <summary>
/// Bundles a poll outcome kind with optional archive info and an optional release pointer.
/// </summary>
public readonly struct UpdatePollResult
{
    public UpdatePollResultKind Kind { get; init; }
    public RemoteArchiveInfo? Remote { get; init; }
    public LatestPointer? Release { get; init; }
}
