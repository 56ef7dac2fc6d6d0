using System;
using System.IO;
using System.Text.Json;

namespace GameLauncher
{
    public class UserSettings
    {
        public string? InstallDirectory { get; set; }

        /// <summary>
        /// When true (the default when unset), closing the launcher window or clicking play will
        /// keep it alive in the system tray instead of terminating. Set to false to make Close =
        /// shut down completely.
        /// </summary>
        public bool? CloseToTray { get; set; }

        /// <summary>
        /// Null (never saved) counts as true; only an explicit false disables tray mode.
        /// </summary>
        public bool ShouldCloseToTray() => CloseToTray != false;
    }

    public class UserSettingsStore
    {
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        private readonly string filePath;

        public UserSettingsStore(string filePath)
        {
            this.filePath = filePath;
        }

        public static string DefaultFilePath()
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var launcherFolder = Path.Combine(localAppData, "QuanoFenLauncher");
            return Path.Combine(launcherFolder, "userSettings.json");
        }

        /// <summary>
        /// Any read or parse error returns defaults, so a bad file never blocks startup.
        /// </summary>
        public UserSettings Load()
        {
            try
            {
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    // A JSON "null" document deserialises to null and is replaced with defaults.
                    return JsonSerializer.Deserialize<UserSettings>(json) ?? new UserSettings();
                }
            }
            catch
            {
                // Fine to fail if the file is corrupt, we'll just load the game with default settings.
            }

            return new UserSettings();
        }

        /// <summary>
        /// Creates the folder first since it may not exist on first run; write errors propagate to
        /// the caller.
        /// </summary>
        public void Save(UserSettings settings)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(settings, WriteOptions);
            File.WriteAllText(filePath, json);
        }
    }
}
