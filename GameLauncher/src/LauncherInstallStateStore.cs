using System.IO;

namespace GameLauncher
{
    /// <summary>
    /// The launcher's own InstallState, kept like the game's in its own file in the launcher's
    /// folder.
    /// </summary>
    public class LauncherInstallStateStore : InstallStateStore
    {
        public const string FileName = "launcherInstallState.json";

        public LauncherInstallStateStore(string launcherDirectory)
            : base(Path.Combine(launcherDirectory, FileName))
        {
        }
    }
}
