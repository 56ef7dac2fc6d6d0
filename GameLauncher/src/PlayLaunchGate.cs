/*
 * Turns the launcher status, install state and server probe results into UI decisions: whether
 * Play is enabled, whether an Update is offered, which single primary action the button shows, and
 * the mismatch status text. GetPrimaryAction layers the other checks: fixed statuses first, then
 * the client-update offer, then the Play gate, so a mismatch found by HasBlockingMismatch
 * suppresses Play. The mismatch helpers share one scan that picks the first online server
 * reporting an incompatible version.
 */
using System.Collections.Generic;

namespace GameLauncher;

/// <summary>Rules for enabling Play / Update / Install from <see cref="MainWindow.CurrentStatus"/>.</summary>
public static class PlayLaunchGate
{
    public const string DefaultMismatchStatusText = "Version mismatch — update the client before playing.";

    /// <summary>
    /// Only Disabled with an installed game, Ready and Started allow Play; every other status,
    /// including any not listed such as Paused, returns false.
    /// </summary>
    public static bool CanEnablePlay(LauncherStatus status, bool gameInstalled, bool hasBlockingMismatch)
    {
        switch (status)
        {
            case LauncherStatus.Disabled:
                return gameInstalled;

            case LauncherStatus.Ready:
            case LauncherStatus.Started:
                return true;

            case LauncherStatus.UpdateAvailable:
            case LauncherStatus.Updating:
            case LauncherStatus.Installing:
            case LauncherStatus.Extracting:
            case LauncherStatus.Failed:
            case LauncherStatus.Launching:
                return false;

            default:
                return false;
        }
    }

    /// <summary>True when a primary Update action should be offered (status line + primary button).</summary>
    public static bool ShouldOfferClientUpdate(LauncherStatus status, bool hasBlockingMismatch)
    {
        return status == LauncherStatus.Ready && hasBlockingMismatch;
    }

    /// <summary>
    /// The one primary button: Resume when paused, Retry after a failure, Install or Update when
    /// offered, Play when the gate allows it and no mismatch blocks; otherwise none (busy).
    /// </summary>
    public static PrimaryAction GetPrimaryAction(LauncherStatus status, bool gameInstalled, bool hasBlockingMismatch)
    {
        // Paused, Failed and UpdateAvailable are settled here before any mismatch or Play check,
        // so a mismatch never changes their action.
        switch (status)
        {
            case LauncherStatus.Paused:
                return PrimaryAction.Resume;
            case LauncherStatus.Failed:
                return PrimaryAction.Retry;
            case LauncherStatus.UpdateAvailable:
                return gameInstalled ? PrimaryAction.Update : PrimaryAction.Install;
        }

        if (ShouldOfferClientUpdate(status, hasBlockingMismatch))
            return PrimaryAction.Update;
        // Example: Ready and installed with no mismatch passes and yields Play; Ready with a
        // mismatch already returned Update above; Disabled and not installed fails the gate and
        // yields None; Started with a mismatch also yields None.
        if (!CanEnablePlay(status, gameInstalled, hasBlockingMismatch) || hasBlockingMismatch)
            return PrimaryAction.None;
        // Ready with nothing installed reaches here and gets Install instead of Play.
        return gameInstalled ? PrimaryAction.Play : PrimaryAction.Install;
    }

    public static bool HasBlockingMismatch(IEnumerable<ServerStatusProbeResult>? servers)
    {
        return TryGetFirstMismatch(servers) != null;
    }

    public static string FormatMismatchStatus(IEnumerable<ServerStatusProbeResult>? servers)
    {
        var mismatch = TryGetFirstMismatch(servers);
        // With no online mismatching server, the generic default text is returned.
        if (mismatch == null)
            return DefaultMismatchStatusText;
        // Blank versions show as ?, e.g. server " 0.2.0 " and an empty client give "Server is
        // v0.2.0, client is v?. Update the client to play."
        var server = string.IsNullOrWhiteSpace(mismatch.ServerVersion)
            ? "?"
            : mismatch.ServerVersion.Trim();
        var client = string.IsNullOrWhiteSpace(mismatch.ClientVersion)
            ? "?"
            : mismatch.ClientVersion.Trim();
        return $"Server is v{server}, client is v{client}. Update the client to play.";
    }

    private static ServerStatusProbeResult? TryGetFirstMismatch(IEnumerable<ServerStatusProbeResult>? servers)
    {
        if (servers == null)
            return null;
        foreach (var server in servers)
        {
            // Offline servers are skipped whatever their compatibility flag, and the first match
            // in enumeration order wins, so list order decides which versions are shown.
            if (server.IsOnline && !server.IsVersionCompatible)
                return server;
        }
        return null;
    }
}
