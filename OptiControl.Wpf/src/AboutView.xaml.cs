/*
 * Builds the about page: it loads the logo only when the image file exists, fills in the version
 * and data-folder text, and wires its buttons either to shell navigation or to opening a path with
 * the shell. Documentation buttons carry a file name in their Tag. OnDoc resolves that name under
 * the application folder and reports a missing file through the shell status instead of launching
 * anything.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace OptiControl.Wpf;

public partial class AboutView : UserControl
{
    private readonly ShellWindow shell;

    internal AboutView(ShellWindow shell, ChangeManager changes)
    {
        this.shell = shell;
        InitializeComponent();
        string icon = Path.Combine(AppContext.BaseDirectory, "assets", "app_icon.png");
        // If the asset is absent, the logo stays empty and no load is attempted.
        if (File.Exists(icon)) Logo.Source = new BitmapImage(new Uri(icon));
        Tagline.Text = UiText.Translate("Wersja") + " 0.7.0 · " + UiText.Translate("działa lokalnie, bez konta i bez wysyłania danych");
        Version.Text = "0.7.0";
        DataFolder.Text = changes.Store.DirectoryPath;
        OpenCockpit.Click += (_, _) => shell.Navigate("gamer");
        OpenPremium.Click += (_, _) => shell.Navigate("pro-opt");
        OpenHistory.Click += (_, _) => shell.Navigate("safety");
        OpenData.Click += (_, _) => Open(changes.Store.DirectoryPath);
        WpfText.Translate(this);
    }

    private void OnDoc(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string file }) return;
        string path = Path.Combine(AppContext.BaseDirectory, file);
        if (!File.Exists(path)) { shell.SetStatus(UiText.Translate("Nie znaleziono pliku: ") + file); return; }
        Open(path);
    }

    private void Open(string path)
    {
        // UseShellExecute lets a folder or document open in its associated program. A launch
        // failure becomes a status message instead of escaping the click handler.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { shell.SetStatus(ex.Message); }
    }
}
