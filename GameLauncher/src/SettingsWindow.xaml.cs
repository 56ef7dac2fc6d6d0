/*
 * Settings dialog for the launcher. The constructor fills the controls from the stored settings
 * and the install root passed in, and locks the folder controls while not idle. Validate checks
 * the active install and can offer a repair. Save reloads the stored settings, applies the tray
 * choice and any new install folder after path and write checks, and persists only when something
 * changed. Callers read RestartRequired and RepairRequested after the dialog closes with a true
 * result.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace GameLauncher
{
    public partial class SettingsWindow : Window
    {
        private readonly UserSettingsStore userSettingsStore;
        private readonly FileValidator fileValidator;
        private readonly string activeInstallRoot;
        private readonly string defaultInstallRoot;
        private readonly string clientFolder;
        private readonly string gameExecutable;
        /// <summary>
        /// Captured once at construction. When false, the install folder cannot be changed and
        /// repair is never offered, even if the download finishes while the dialog is open.
        /// </summary>
        private readonly bool isIdle;

        /// <summary>
        /// True only after Save has stored a changed install directory.
        /// </summary>
        public bool RestartRequired { get; private set; }
        public bool RepairRequested { get; private set; }

        public SettingsWindow(
            UserSettingsStore userSettingsStore,
            FileValidator fileValidator,
            string activeInstallRoot,
            string defaultInstallRoot,
            string clientFolder,
            string gameExecutable,
            bool isIdle)
        {
            this.userSettingsStore = userSettingsStore;
            this.fileValidator = fileValidator;
            this.activeInstallRoot = activeInstallRoot;
            this.defaultInstallRoot = defaultInstallRoot;
            this.clientFolder = clientFolder;
            this.gameExecutable = gameExecutable;
            this.isIdle = isIdle;

            InitializeComponent();
            InstallDirBox.Text = activeInstallRoot;

            // Used only to set the radio buttons; Save reloads the store so it writes over the
            // latest stored copy.
            var current = userSettingsStore.Load();
            CloseToTrayRadio.IsChecked = current.ShouldCloseToTray();
            CloseCompletelyRadio.IsChecked = !current.ShouldCloseToTray();

            if (!isIdle)
            {
                InstallDirBox.IsEnabled = false;
                BrowseButton.IsEnabled = false;
                InstallDirNote.Text = "Finish or pause the current download to change the install location.";
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            // DragMove throws when the left button is no longer down, so the exception is
            // swallowed to keep a stray click from crashing the window.
            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Choose where to install the game",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };

            var current = InstallDirBox.Text.Trim();
            // Only an existing folder is preselected; otherwise the dialog opens at its own
            // default location.
            if (!string.IsNullOrEmpty(current) && Directory.Exists(current))
            {
                dialog.SelectedPath = current;
            }

            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                InstallDirBox.Text = dialog.SelectedPath;
                HideInstallDirError();
            }
        }

        private void ValidateButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks activeInstallRoot, not the text box, so an edited but unsaved folder is not
            // what gets validated.
            var result = fileValidator.Validate(activeInstallRoot, clientFolder, gameExecutable);

            ValidateSummary.Text = result.Summary;
            ValidateSummary.Foreground = (Brush)FindResource(result.IsValid ? "HrTeal" : "HrRed");
            ValidateSummary.Visibility = Visibility.Visible;

            ValidateProblems.ItemsSource = result.Problems;
            ValidateProblemsScroller.Visibility = result.Problems.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Clicking Repair closes the dialog with a true result, and the caller tells it apart
            // from Save by RepairRequested.
            RepairButton.Visibility = (!result.IsValid && isIdle)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            RepairRequested = true;
            DialogResult = true;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Reloading and overwriting only the fields this dialog edits keeps any other stored
            // settings unchanged.
            var updated = userSettingsStore.Load();
            var closeToTray = CloseToTrayRadio.IsChecked == true;
            // The comparison is against the freshly loaded value, not the value shown when the
            // dialog opened.
            var trayChanged = updated.ShouldCloseToTray() != closeToTray;
            updated.CloseToTray = closeToTray;

            var needsRestart = false;

            if (isIdle)
            {
                var requested = InstallDirBox.Text.Trim();
                var pathIssue = InstallDirectoryResolver.Validate(requested);
                if (pathIssue != null)
                {
                    ShowInstallDirError(pathIssue);
                    return;
                }

                var changed = !PathsEqual(requested, activeInstallRoot);
                if (changed)
                {
                    var writeIssue = EnsureWritable(requested);
                    if (writeIssue != null)
                    {
                        ShowInstallDirError(writeIssue);
                        return;
                    }

                    // If the requested path matches the default root, the setting is cleared to
                    // null instead of storing the default path. For example, "C:\Games\" against a
                    // default of "c:\games" counts as equal. Any other path is stored in full
                    // form.
                    updated.InstallDirectory = PathsEqual(requested, defaultInstallRoot)
                        ? null
                        : Path.GetFullPath(requested);
                    needsRestart = true;
                }
            }
            else if (!trayChanged)
            {
                // Not idle and the tray choice is unchanged, so there is nothing to save.
                DialogResult = false;
                return;
            }

            // Idle with the same folder and the same tray choice: nothing is written and the
            // dialog closes with a false result.
            if (!trayChanged && !needsRestart)
            {
                DialogResult = false;
                return;
            }

            try
            {
                userSettingsStore.Save(updated);
            }
            catch (Exception ex)
            {
                // Save failures use the install-folder error label, even when the failure has
                // nothing to do with the folder.
                ShowInstallDirError("Could not save settings: " + ex.Message);
                return;
            }

            // Set only after a successful save, so a failed save never reports a restart.
            RestartRequired = needsRestart;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ShowInstallDirError(string message)
        {
            InstallDirError.Text = message;
            InstallDirError.Visibility = Visibility.Visible;
        }

        private void HideInstallDirError()
        {
            InstallDirError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns null on success or an error message. It creates the folder if needed, then
        /// writes and deletes a probe file to prove write access.
        /// </summary>
        private static string EnsureWritable(string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var probe = Path.Combine(directory, ".sts_write_test.tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return null;
            }
            catch (Exception ex)
            {
                return "Cannot write to that folder: " + ex.Message;
            }
        }

        /// <summary>
        /// Blank inputs are compared as raw strings. Otherwise both sides are made full paths and
        /// trimmed of trailing separators, so "C:\x\" equals "c:\x". If GetFullPath throws, the raw
        /// strings are compared instead.
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

            try
            {
                var left = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var right = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
