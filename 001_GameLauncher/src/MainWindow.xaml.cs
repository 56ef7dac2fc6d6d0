namespace GameLauncher;

/// <summary>
/// How an interrupted download is resumed: not at all, by chunk, or from a zip.
/// </summary>
public enum DownloadResumeKind
{
    None,
    Chunk,
    Zip,
}

public enum LauncherStatus
{
    Ready,
    UpdateAvailable,
    Failed,
    DownloadingGame,
    DownloadingUpdate,
    Paused,
    UpdatingLauncher,
}
