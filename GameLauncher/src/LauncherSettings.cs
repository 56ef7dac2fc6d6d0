using System.IO;
using System.Text.Json;

namespace GameLauncher
{
    /// <summary>
    /// The launcher's settings from appsettings.json beside the exe. Defaults point at the patch
    /// server stand-in on localhost.
    /// </summary>
    public class LauncherSettings
    {
        public const string FileName = "appsettings.json";

        public string PatchBaseUrl { get; set; } = "http://127.0.0.1:5080";
        public string? FallbackBaseUrl { get; set; }
        public string ClientFolder { get; set; } = "Client";
        public string GameExecutable { get; set; } = "Game.exe";
        public int MaxParallelDownloads { get; set; } = 4;
        public long DiskSafetyMarginBytes { get; set; } = 256L * 1024 * 1024;
        public int UpdatePollIntervalSeconds { get; set; } = 60;
        public int ServerPollIntervalSeconds { get; set; } = 15;
        public string? LauncherArchiveUrl { get; set; }
        public string? GameArchiveUrl { get; set; }
        public double ArchiveExpansionFactor { get; set; } = 1.5;

        /// <summary>
        /// A missing file throws FileNotFoundException naming it, which App turns into a hint.
        /// </summary>
        public static LauncherSettings Load(string directory)
        {
            var path = Path.Combine(directory, FileName);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(FileName + " was not found: " + path, path);
            }

            return JsonSerializer.Deserialize<LauncherSettings>(
                       File.ReadAllText(path),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new LauncherSettings();
        }
    }
}
