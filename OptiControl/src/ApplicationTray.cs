namespace OptiControl;

/// <summary>
/// The program's icon in the notification area: a click brings the window back, its menu shows,
/// hides or exits the program. Disposing removes the icon.
/// </summary>
public sealed class ApplicationTray : IDisposable
{
    private readonly NotifyIcon icon;

    public ApplicationTray(Icon? appIcon, Action restore, Action hide, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Pokaż OptiControl", null, (_, _) => restore());
        menu.Items.Add("Ukryj", null, (_, _) => hide());
        menu.Items.Add("Zakończ", null, (_, _) => exit());
        icon = new NotifyIcon { Icon = appIcon ?? SystemIcons.Application, Text = "OptiControl", ContextMenuStrip = menu, Visible = true };
        icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) restore(); };
    }

    public void Dispose()
    {
        icon.Visible = false;
        icon.ContextMenuStrip?.Dispose();
        icon.Dispose();
    }

    /// <summary>
    /// The classic start (--classic): the window runs with its tray icon and, like the shell,
    /// hides to the tray when minimised; closing the window ends the program.
    /// </summary>
    public static void RunClassic(MainForm main)
    {
        void Restore()
        {
            main.Show();
            if (main.WindowState == FormWindowState.Minimized) main.WindowState = FormWindowState.Normal;
            main.Activate();
        }
        using var tray = new ApplicationTray(main.Icon, Restore, main.Hide, main.Close);
        main.Resize += (_, _) => { if (main.WindowState == FormWindowState.Minimized) main.Hide(); };
        if (main.StartMinimizedRequested) main.Shown += (_, _) => main.WindowState = FormWindowState.Minimized;
        Application.Run(main);
    }
}
