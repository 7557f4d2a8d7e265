/*
 * Builds the settings page of the WPF shell. The constructor fills the language, theme and accent
 * pickers and the checkboxes from stored settings and from the hosting form. It then wires each
 * control so that a click either writes the matching setting under the data directory or calls
 * into the shell or the classic form. Handlers that write a file catch I/O and access errors and
 * show them in the shell status line, and several also flip the checkbox back. Theme and accent
 * changes go through ApplyLook, which saves first and only then restyles the window and rebuilds
 * the swatches.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using OptiControl;
using WpfButton = System.Windows.Controls.Button;

namespace OptiControl.Wpf;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    private readonly ShellWindow shell;
    private readonly MainForm classic;
    /// <summary>
    /// Settings files read and written by this view live in this folder, which comes from the
    /// change store.
    /// </summary>
    private readonly string dataDirectory;
    /// <summary>
    /// Stays true until the end of the constructor, so setting SelectedIndex on the language and
    /// theme boxes during setup does not save anything or relocalize.
    /// </summary>
    private bool loading = true;

    internal SettingsView(ShellWindow shell, MainForm classic, ChangeManager changes)
    {
        this.shell = shell;
        this.classic = classic;
        dataDirectory = changes.Store.DirectoryPath;
        InitializeComponent();

        Language.Items.Add("Polski (Polish)");
        Language.Items.Add("English (Angielski)");
        // Index 1 is English and index 0 is Polish, and the language handler below maps indices
        // back the same way.
        Language.SelectedIndex = UiText.IsEnglish ? 1 : 0;

        foreach (var mode in AppTheme.Modes)
        {
            Theme.Items.Add(UiText.Translate(mode.Caption));
        }

        // FindIndex returns -1 when the stored mode id is not in the list, and Math.Max turns that
        // into the first mode instead of leaving the box with no selection.
        Theme.SelectedIndex = Math.Max(0, Array.FindIndex(AppTheme.Modes, m => m.Id == AppTheme.Mode));
        BuildAccents();
        Animations.IsChecked = UiTheme.UserAnimations;
        Guardian.IsChecked = SystemGuardian.IsEnabled(dataDirectory);
        SimpleMenu.IsChecked = classic.SimpleView;
        SimpleMenu.Click += (_, _) => shell.SetSimpleMenu(SimpleMenu.IsChecked == true);

        // The box is ticked only for CautionLevel.Safe, so any other stored level shows as
        // unticked.
        SafeRecommendations.IsChecked = OnboardingSettings.Load(dataDirectory).Caution == CautionLevel.Safe;
        ErrorReports.IsChecked = OnboardingSettings.Load(dataDirectory).ErrorReportsAllowed;
        ErrorReports.Click += (_, _) =>
        {
            try
            {
                // Settings are loaded again inside the handler rather than kept from setup, so a
                // click saves on top of what is currently on disk.
                var settings = OnboardingSettings.Load(dataDirectory);
                settings.SetErrorReports(ErrorReports.IsChecked == true);
                settings.Save(dataDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                shell.SetStatus(ex.Message);
                // The click has already toggled the box, so flipping it back makes it show the
                // value that is still stored.
                ErrorReports.IsChecked = !ErrorReports.IsChecked;
            }
        };
        SafeRecommendations.Click += (_, _) =>
        {
            try
            {
                var settings = OnboardingSettings.Load(dataDirectory);
                settings.Caution = SafeRecommendations.IsChecked == true ? CautionLevel.Safe : CautionLevel.Standard;
                settings.Save(dataDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                shell.SetStatus(ex.Message);
                SafeRecommendations.IsChecked = !SafeRecommendations.IsChecked;
            }
        };
        // If the autostart state cannot be read, only the autostart box is disabled and the reason
        // is shown, while StartMinimized stays usable.
        try
        {
            var startup = classic.AppAutostartState();
            AppAutostart.IsChecked = startup.Autostart;
            StartMinimized.IsChecked = startup.StartMinimized;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            AppAutostart.IsEnabled = false;
            shell.SetStatus(ex.Message);
        }
        AppAutostart.Click += async (_, _) =>
        {
            bool enable = AppAutostart.IsChecked == true;
            // The box is disabled for the duration of the await, so further clicks cannot start a
            // second call while one is running.
            AppAutostart.IsEnabled = false;
            try { await classic.SetAppAutostartFromShellAsync(enable, StartMinimized.IsChecked == true); }
            finally
            {
                // Re-reads the real state even when the call throws, so the box shows what
                // actually took effect rather than what was clicked; a failed read is reported.
                try { AppAutostart.IsChecked = classic.AppAutostartState().Autostart; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { shell.SetStatus(ex.Message); }
                AppAutostart.IsEnabled = true;
            }
        };
        StartMinimized.Click += (_, _) =>
        {
            // A failed save here is reported in the status line, but the box is not flipped back.
            try { classic.SetStartMinimizedFromShell(StartMinimized.IsChecked == true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            { shell.SetStatus(ex.Message); }
        };
        Language.SelectionChanged += (_, _) =>
        {
            if (loading)
            {
                return;
            }
            // Index 1 is read as English and any other index, including -1, is read as Polish.
            var chosen = Language.SelectedIndex == 1 ? "en" : "pl";
            // Picking the language that is already active does nothing, so there is no save and no
            // relocalize.
            if (UiText.Language == chosen)
            {
                return;
            }
            try
            {
                UiText.SetLanguage(chosen, dataDirectory);
                // Relocalize runs only if SetLanguage returns without throwing.
                shell.Relocalize();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                shell.SetStatus(ex.Message);
            }
        };
        Theme.SelectionChanged += (_, _) =>
        {
            if (!loading)
            {
                // The stored accent is kept and only the mode changes.
                ApplyLook(AppTheme.Modes[Theme.SelectedIndex].Id, AppTheme.AccentId);
            }
        };
        Restart.Click += (_, _) => shell.RestartApp();
        Animations.Click += (_, _) => classic.SetAnimationsFromShell(Animations.IsChecked == true);
        Guardian.Click += (_, _) =>
        {
            try { SystemGuardian.SetEnabled(dataDirectory, Guardian.IsChecked == true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                shell.SetStatus(ex.Message);
                Guardian.IsChecked = !Guardian.IsChecked;
            }
        };
        // Counts crash-*.txt files in the crash log folder, giving 0 when that folder is unset or
        // does not exist. The hint text is extended only when the count is at least one.
        var logs = CrashLog.Directory != null && Directory.Exists(CrashLog.Directory)
            ? Directory.GetFiles(CrashLog.Directory, "crash-*.txt").Length : 0;
        if (logs > 0)
        {
            SupportHint.Text = UiText.Translate(SupportHint.Text) + " " + UiText.Translate("Zapisane awarie: ") + logs + ".";
        }
        SupportBundleButton.Click += (_, _) => CreateSupportBundle();
        ShowUpdateState();
        AutoUpdates.Click += (_, _) =>
        {
            try
            {
                var settings = UpdateSettings.Load(dataDirectory);
                settings.AutoCheck = AutoUpdates.IsChecked == true;
                settings.Save(dataDirectory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { shell.SetStatus(ex.Message); }
        };
        CheckUpdates.Click += async (_, _) =>
        {
            CheckUpdates.IsEnabled = false;
            // The message from the check replaces the last-check time that ShowUpdateState would
            // otherwise show.
            try { var check = await shell.CheckForUpdatesAsync(interactive: true); ShowUpdateState(check.Message); }
            finally { CheckUpdates.IsEnabled = shell.UpdatesAvailableForChecks; }
        };
        OpenHistory.Click += (_, _) => shell.Navigate("safety");
        OpenAbout.Click += (_, _) => shell.Navigate("about");
        RestoreAll.Click += async (_, _) =>
        {
            RestoreAll.IsEnabled = false;
            try { await GlassPage.RestoreEverythingFlow(this, shell, classic); }
            finally { RestoreAll.IsEnabled = true; }
        };
        WpfText.Translate(this);
        // From this point on, the language and theme selection handlers act on changes.
        loading = false;
    }

    private void ShowUpdateState(string? message = null)
    {
        var settings = UpdateSettings.Load(dataDirectory);
        AutoUpdates.IsChecked = settings.AutoCheck;
        var curated = shell.UpdatesAvailableForChecks;
        CheckUpdates.IsEnabled = curated;
        AutoUpdates.IsEnabled = curated;
        var prefix = UiText.Translate("Zainstalowana wersja: ") +
            UpdateClient.CurrentVersion.ToString(3) + ". ";
        UpdateStatus.Text = prefix + (curated
            ? (message is not null ? UiText.Translate(message) : (settings.LastCheckUtc is { } last
                ? UiText.Translate("Ostatnie sprawdzenie: ") + last.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : UiText.Translate("Jeszcze nie sprawdzano.")))
            : UiText.Translate("Kanał aktualizacji nie jest jeszcze skonfigurowany w tej wersji, więc aplikacja nie łączy się z internetem."));
    }

    /// <summary>
    /// When set, this supplies the save path instead of the file dialog and also stops Explorer
    /// from being opened on the written file. Returning null cancels, the same as a dismissed
    /// dialog.
    /// </summary>
    internal static Func<string?>? SupportBundlePathOverride { get; set; }

    /// <summary>
    /// Collects the entries first and shows their description for review. Nothing is written unless
    /// the review is accepted and a path is given. I/O, access and invalid-data errors at any step
    /// end in a status message.
    /// </summary>
    private void CreateSupportBundle()
    {
        try
        {
            var entries = SupportBundle.Collect(dataDirectory);
            if (!Dialogs.Review(System.Windows.Window.GetWindow(this), SupportBundle.Describe(entries)))
            {
                return;
            }
            var path = SupportBundlePathOverride is null ? AskPath() : SupportBundlePathOverride();
            if (path is null)
            {
                return;
            }
            SupportBundle.Write(path, entries);
            shell.SetStatus(UiText.Translate("Zapisano paczkę dla wsparcia: ") + path);
            if (SupportBundlePathOverride is null)
            {
                // Opens Explorer with the new file selected, passing "/select,path" as a single
                // argument. A failure to start Explorer is ignored, because the bundle has already
                // been written and reported.
                try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select," + path }, UseShellExecute = false }); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            shell.SetStatus(UiText.Translate("Nie zapisano paczki: ") + ex.Message);
        }
    }

    /// <summary>
    /// Suggests a file name stamped with the local time to the minute in yyyyMMdd-HHmm form.
    /// Returns null when the dialog is cancelled.
    /// </summary>
    private string? AskPath()
    {
        var dialog = new SaveFileDialog
        {
            FileName = "OptiControl-wsparcie-" + DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture) + ".zip",
            Filter = "ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        };
        return dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Clears the panel and creates one round button per accent, coloured with the dark or light
    /// variant for the current theme. Only the chosen accent gets a visible border, taken from the
    /// OptiText resource. Clearing first lets ApplyLook call this again after each change.
    /// </summary>
    private void BuildAccents()
    {
        Accents.Children.Clear();
        var dark = AppTheme.Current.Dark;
        foreach (var accent in AppTheme.Accents)
        {
            var color = dark ? accent.Dark : accent.Light;
            var chosen = accent.Id == AppTheme.AccentId;
            var swatch = new WpfButton
            {
                Width = 34,
                Height = 34,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = UiText.Translate(accent.Caption),
                Tag = accent.Id,
                Template = SwatchTemplate(),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B)),
                BorderBrush = chosen
                    ? (System.Windows.Media.Brush)FindResource("OptiText")
                    : System.Windows.Media.Brushes.Transparent
            };
            System.Windows.Automation.AutomationProperties.SetName(swatch, UiText.Translate(accent.Caption));
            // Keeps the current mode and reads the accent id from the button's Tag.
            swatch.Click += (_, _) => ApplyLook(AppTheme.Mode, (string)swatch.Tag);
            Accents.Children.Add(swatch);
        }
    }

    /// <summary>
    /// Builds a new template on each call, made of an outer ring and an inner disc. On a 34-pixel
    /// swatch, a 2-pixel border plus 3-pixel padding on each side leaves 24 pixels, so the inner
    /// radius of 12 gives a full circle. The ring takes the button's BorderBrush and the disc takes
    /// its Background.
    /// </summary>
    internal static System.Windows.Controls.ControlTemplate SwatchTemplate()
    {
        var border = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(17));
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new System.Windows.Thickness(2));
        border.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetValue(System.Windows.Controls.Border.PaddingProperty, new System.Windows.Thickness(3));
        var inner = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        inner.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(12));
        inner.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.AppendChild(inner);
        var template = new System.Windows.Controls.ControlTemplate(typeof(WpfButton));
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// Saves the mode, the accent and the current glass value before changing anything. If saving
    /// fails, it reports the error and returns, leaving the live look unchanged. On success it
    /// applies the theme, re-applies the application resources for the new dark flag, and rebuilds
    /// the swatches so their colours and the chosen border follow.
    /// </summary>
    private void ApplyLook(string mode, string accent)
    {
        var glass = AppTheme.Glass;
        try { AppTheme.Save(dataDirectory, mode, accent, glass); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            shell.SetStatus(UiText.Translate("Nie zapisano wyglądu: ") + ex.Message);
            return;
        }
        AppTheme.Apply(mode, accent);
        ThemeResources.Apply(System.Windows.Application.Current, AppTheme.Current.Dark);
        BuildAccents();
        shell.SetStatus("Zapisano wygląd. Ekrany z poprzedniego okna zmienią go po ponownym uruchomieniu.");
    }
}
