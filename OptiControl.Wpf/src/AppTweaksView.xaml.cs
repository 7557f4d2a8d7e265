/*
 * Shows per-application tweaks. The catalog is split into installed and missing apps; each found
 * app gets a card of toggle rows, and each missing one gets a name pill. Every catalog tweak is
 * wrapped as a SystemTweak whose read delegate decodes the target's JSON snapshot into an on/off
 * flag and a display line. All rows are read in the background after construction, tracked by
 * Reading. A toggle is passed to the classic form and always ends with a re-read of that row.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OptiControl.Wpf;

public partial class AppTweaksView : UserControl
{
    private readonly ShellWindow shell;
    private readonly MainForm classic;
    private readonly List<SystemRowModel> rows = [];

    internal AppTweaksView(ShellWindow shell, MainForm classic)
    {
        this.shell = shell;
        this.classic = classic;
        InitializeComponent();
        // When AppInstalledOverride is set, it fully replaces detection. Otherwise an IO or access
        // error during detection counts the app as not installed.
        var found = AppTweakCatalog.Apps.Where(app =>
        {
            if (classic.AppInstalledOverride != null)
                return classic.AppInstalledOverride(app.Name);
            try { return app.Installed(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }).ToList();
        // Contains checks against the found list, so found and missing together cover the catalog,
        // each in catalog order.
        var missing = AppTweakCatalog.Apps.Where(a => !found.Contains(a)).ToList();
        FoundBadge.Text = UiText.Translate($"Wykryto {found.Count} z {AppTweakCatalog.Apps.Length} obsługiwanych");

        foreach (var app in found)
        {
            var appRows = AppTweakCatalog.Tweaks.Where(t => t.App == app.Name)
                .Select(t => new SystemRowModel(ToSystemTweak(t))).ToList();
            rows.AddRange(appRows);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = app.Name, Style = (Style)FindResource("CardTitle"), FontSize = 19 });
            stack.Children.Add(new TextBlock { Text = UiText.Translate(app.What), Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 0, 0, 10) });
            stack.Children.Add(new ItemsControl { ItemTemplate = (DataTemplate)FindResource("TweakRow"), ItemsSource = appRows });
            AppCards.Children.Add(new Border { Style = (Style)FindResource("GlassCard"), Child = stack });
        }
        if (missing.Count > 0)
        {
            MissingCard.Visibility = Visibility.Visible;
            foreach (var app in missing)
                MissingApps.Children.Add(new Border
                {
                    Style = (Style)FindResource("Pill"), Margin = new Thickness(0, 0, 8, 8),
                    Child = new TextBlock { Text = app.Name, FontWeight = FontWeights.SemiBold,
                        FontSize = 12, Foreground = (Brush)FindResource("OptiMuted") }
                });
        }
        OpenNotifications.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("ms-settings:notifications") { UseShellExecute = true }); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { shell.SetStatus(ex.Message); }
        };
        OpenStartup.Click += (_, _) => shell.Navigate("startup");
        classic.StatusChanged += OnClassicStatus;
        Unloaded += (_, _) => classic.StatusChanged -= OnClassicStatus;
        // Unloading detaches the handler. Loaded detaches before attaching, so a view loaded right
        // after construction, or loaded again later, holds exactly one subscription rather than
        // two.
        Loaded += (_, _) => { classic.StatusChanged -= OnClassicStatus; classic.StatusChanged += OnClassicStatus; };
        WpfText.Translate(this);
        // All row reads start at once, and Reading completes when every row has finished. A read
        // failure does not fault it, because ReadAsync catches exceptions from the read.
        Reading = Task.WhenAll(rows.Select(ReadAsync));
    }

    private void OnClassicStatus(string text) => shell.SetStatus(text);
    internal Task Reading { get; private set; }

    internal IReadOnlyList<SystemRowModel> RowModels => rows;

    private static SystemTweak ToSystemTweak(AppTweak tweak)
    {
        var target = new AppTweakTarget(tweak.Id);
        // Registry tweaks show a full HKCU path: location Software\X, key Y and value 1 give
        // HKCU\Software\X\Y = 1. Other kinds show the location, an arrow, then the key and value.
        var location = tweak.Kind == AppTweakKind.UserRegistryDword
            ? @"HKCU\" + tweak.Location + @"\" + tweak.Key + " = " + tweak.Value
            : tweak.Location + " → " + tweak.Key + " = " + tweak.Value;
        return new SystemTweak(tweak.Id, tweak.Title, true, tweak.Description,
            location + "\nCofnięcie przywraca dokładną poprzednią wartość (albo jej brak).",
            () =>
            {
                string rawSnapshot = target.Read();
                var snapshot = Json.Decode<AppTweakState>(rawSnapshot);
                return (target.IsOptimized(rawSnapshot),
                    snapshot.Exists ? tweak.Key + " = " + snapshot.Value : "Brak wpisu — obowiązuje ustawienie programu.");
            },
            target, target.Optimized);
    }

    private static async Task ReadAsync(SystemRowModel row)
    {
        row.Ready = false;
        row.Detail = UiText.Translate("Odczytywanie stanu…");
        try
        {
            // The read delegate runs on the thread pool so the UI thread is not blocked. The
            // continuation resumes on the caller's context to update the row, and Ready stays
            // false during the read and after any failure.
            var result = await Task.Run(row.Tweak.Read);
            row.On = result.Item1;
            row.Detail = UiText.Translate("Stan kontrolny: ") + UiText.Translate(result.Item2);
            row.Ready = true;
        }
        catch (Exception ex)
        {
            row.On = null; row.Detail = UiText.Translate("Brak odczytu: ") + ex.Message; row.Ready = false;
        }
    }

    /// <summary>
    /// This is an async void event handler, so only InvalidOperationException and ArgumentException
    /// become a status message. The finally re-reads the row, so the checkbox ends up showing the
    /// state actually read back rather than the one requested.
    /// </summary>
    private async void OnToggle(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: SystemRowModel row } box) return;
        bool requested = box.IsChecked == true;
        row.Ready = false;
        try { await classic.ToggleSystemTweakAsync(row.Tweak, requested, fromShell: true); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { shell.SetStatus(UiText.Translate("Nie wykonano całej operacji: ") + ex.Message); }
        finally { await ReadAsync(row); }
    }
}
