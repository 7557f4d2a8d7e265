/*
 * Starts the WPF shell around the existing classic form. It creates the application with theme
 * resources and a crash handler, marks the form as hosted, and runs the shell window together with
 * a tray icon. Minimizing hides the window to the tray, and restoring brings back the last
 * non-minimized state. The application ends when the shell window closes.
 */
namespace OptiControl.Wpf;

public static class ShellApp
{
    public static int Run(MainForm classic, ChangeManager changes)
    {
        var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
        ThemeResources.Apply(application, AppTheme.Current.Dark);
        // Writes a crash log, shows the message and marks the exception as handled so the app
        // keeps running. The log hint is added only when a log was actually written.
        application.DispatcherUnhandledException += (_, e) =>
        {
            var log = CrashLog.Write(e.Exception, "WPF");
            System.Windows.MessageBox.Show(
                e.Exception.Message + (log == null ? "" : "\n\n" + UiText.Translate("Szczegóły zapisano w dzienniku awarii. Paczka dla wsparcia: Ustawienia aplikacji.")),
                "OptiControl — błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            e.Handled = true;
        };

        System.Windows.Forms.Integration.WindowsFormsHost.EnableWindowsFormsInterop();
        classic.HostedByShell = true;
        var shell = new ShellWindow(classic, changes);
        // Remembers Normal or Maximized so that restoring from the tray does not leave the window
        // minimized.
        var restoredState = System.Windows.WindowState.Normal;
        void RestoreFromTray()
        {
            shell.WindowState = restoredState;
            shell.Show();
            shell.Activate();
        }
        void ExitFromTray()
        {
            RestoreFromTray();
            shell.Close();
        }
        using var tray = new ApplicationTray(classic.Icon, RestoreFromTray, shell.Hide, ExitFromTray);
        shell.StateChanged += (_, _) =>
        {
            if (shell.WindowState == System.Windows.WindowState.Minimized)
            {
                shell.Hide();
            }
            else
            {
                restoredState = shell.WindowState;
            }
        };
        shell.Loaded += (_, _) =>
        {
            // Minimizing here goes through StateChanged, which hides the window to the tray.
            if (classic.StartMinimizedRequested)
            {
                shell.WindowState = System.Windows.WindowState.Minimized;
            }
        };
        return application.Run(shell);
    }
}
