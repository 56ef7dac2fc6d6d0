/*
 * Starts the launcher as a single WPF instance with a fatal-error dialog for crashes. OnStartup
 * first hooks both unhandled-exception sources to ShowFatalError, then tries to take the
 * single-instance guard. A second process asks the running one to come forward and shuts down. The
 * first process keeps the guard, listens for its Activated event and shows MainWindow. OnExit
 * unhooks and disposes the guard so it is released when the app closes.
 */
using System;
using System.Windows;

namespace GameLauncher
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null when the guard was not acquired, which is why OnExit checks it before
        /// unhooking.
        /// </summary>
        private SingleInstanceGuard singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                ShowFatalError(args.ExceptionObject as Exception);

            DispatcherUnhandledException += (_, args) =>
            {
                ShowFatalError(args.Exception);
                // Marking the exception handled keeps the dispatcher from ending the process after
                // the message box is closed.
                args.Handled = true;
            };

            // Whether a restart switch is present in the command-line arguments is passed to
            // TryAcquire along with the out guard.
            if (!SingleInstanceGuard.TryAcquire(SingleInstanceGuard.HasRestartSwitch(e.Args), out singleInstance))
            {
                SingleInstanceGuard.RequestActivateExisting();
                Shutdown();

                // Returning here keeps a losing process from building a window after Shutdown has
                // been requested.
                return;
            }

            singleInstance.Activated += OnExistingInstanceActivated;
            base.OnStartup(e);

            var win = new MainWindow();
            MainWindow = win;
            win.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (singleInstance != null)
            {
                singleInstance.Activated -= OnExistingInstanceActivated;
                singleInstance.Dispose();
                singleInstance = null;
            }

            base.OnExit(e);
        }

        private void OnExistingInstanceActivated()
        {
            // Queued on the dispatcher so the window is touched only on the UI thread, whatever
            // thread raises Activated.
            Dispatcher.BeginInvoke(() =>
            {
                // The pattern check skips the restore when no launcher window is set yet.
                if (MainWindow is MainWindow launcher)
                {
                    launcher.RestoreToForeground();
                }
            });
        }

        private static void ShowFatalError(Exception ex)
        {
            // ExceptionObject may be null or not an Exception, so a fixed text stands in for a
            // missing message.
            var message = ex?.Message ?? "Unknown error";

            // A missing-file error naming appsettings gets a hint showing the folder the app
            // actually runs from.
            if (ex is System.IO.FileNotFoundException && message.Contains("appsettings", StringComparison.OrdinalIgnoreCase))
            {
                message += "\n\nRun GameLauncher from its publish folder (all files together):\n"
                    + AppContext.BaseDirectory;
            }

            MessageBox.Show(
                "Game Launcher failed to start:\n\n" + message,
                "Game Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
