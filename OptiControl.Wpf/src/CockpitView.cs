/*
 * Builds the cockpit screen: it runs the gaming check on a background task, shows the score as a
 * ring and the findings as rows, and offers fixes, file cleanup and tool shortcuts. The last check
 * result is kept in items, which Show renders and the recommend dialog reads. Every fix goes
 * through FixAsync, which edits the basic wizard profile, previews and confirms the plan, applies
 * it, rolls back its own pending records if it fails, and then reruns the check. CleanAsync
 * separately previews files from the ticked groups and moves them to quarantine only after the
 * user confirms.
 */
using static OptiControl.GamingCheck;
using OptiControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace OptiControl.Wpf;

/// <summary>Kokpit: wynik sprawdzenia, lista wyników, czyszczenie plików i skróty do narzędzi. Użytkownik dostaje jedną decyzję.</summary>
public partial class CockpitView : UserControl
{
    private readonly ShellWindow shell;
    private readonly ChangeManager changes;
    /// <summary>
    /// Holds the most recent check result, so the recommend dialog offers what the screen currently
    /// shows; it starts empty until the first check finishes.
    /// </summary>
    private IReadOnlyList<Item> items = Array.Empty<Item>();
    /// <summary>
    /// Pairs each cleanup checkbox with the kinds it stands for, so CleanAsync can collect roots
    /// from the ticked boxes without reading the group list again.
    /// </summary>
    private readonly List<(CheckBox Box, string[] Kinds)> cleanBoxes = new();

    /// <summary>
    /// Called once per check and again in FixAsync, so every call gets a fresh source; it is a
    /// settable delegate so the source can be replaced.
    /// </summary>
    internal Func<ISource> Source { get; set; } = () => new WindowsSource();

    [SuppressMessage("Reliability", "CA1031", Justification = "WPF event boundary")]
    [SuppressMessage("Usage", "VSTHRD101:Avoid unsupported async delegates", Justification = "WPF event boundary")]
    public CockpitView(ShellWindow shell, ChangeManager changes)
    {
        this.shell = shell;
        this.changes = changes;
        // Must run before the loops below, because they add children to CleanGroups and
        // MoreButtons, which only exist after the markup is loaded.
        InitializeComponent();
        foreach (var group in MainForm.CockpitCleanupGroups)
        {
            var box = new CheckBox { Content = UiText.Translate(group.Name), IsChecked = group.Default, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
            CleanGroups.Children.Add(box);
            // Each group adds two children, the checkbox and its indented description, so
            // CleanGroups holds twice as many children as there are groups.
            CleanGroups.Children.Add(new TextBlock { Text = UiText.Translate(group.Description), Margin = new Thickness(28, 0, 0, 2), TextWrapping = TextWrapping.Wrap, Foreground = (Brush?)FindResource("OptiMuted") });
            cleanBoxes.Add((box, group.Kinds));
        }
        // Pozostałe narzędzia jako przyciski przenoszące do pełnego widoku.
        foreach (var (title, key) in new[] { ("Grafika w grze", "tools:0"), ("Kopie ustawień gier", "tools:1"), ("Rozpoznawane gry", "tools:2"), ("Wstrzymaj aktualizacje", "tools:3") })
        {
            var button = new Button { Content = UiText.Translate(title), Margin = new Thickness(0, 0, 8, 8) };
            button.SetResourceReference(StyleProperty, "GlassButton");
            button.Click += (_, _) =>
            {
                // The tab index is taken from the text after the six-character "tools:" prefix, so
                // "tools:2" opens tab 2 before navigating.
                if (key.StartsWith("tools:", StringComparison.Ordinal)) { GamerToolsView.Tab = int.Parse(key[6..]); shell.Navigate("gamer-tools"); }
                else shell.OpenClassic(key);
            };
            MoreButtons.Children.Add(button);
        }
        Recheck.Click += async (_, _) => await RunCheckAsync();
        // Nothing runs if the dialog returns null or an empty selection; otherwise the chosen
        // option ids go through the same FixAsync path as a single row fix.
        Recommend.Click += async (_, _) => { var chosen = Dialogs.ChooseRecommended(Window.GetWindow(this), items, OnboardingSettings.Load(changes.Store.DirectoryPath), RemoteSwitches.Load(changes.Store.DirectoryPath)); if (chosen is { Length: > 0 }) await FixAsync(chosen); };
        CleanRun.Click += async (_, _) => await CleanAsync();
        CleanHistory.Click += (_, _) => shell.OpenClassic("storage");
        WpfText.Translate(this);
        // Runs the check each time the control is loaded into the visual tree, not only once after
        // construction.
        Loaded += async (_, _) => await RunCheckAsync();
    }

    [SuppressMessage("Reliability", "CA1031", Justification = "WPF event boundary")]
    [SuppressMessage("Usage", "VSTHRD101:Avoid unsupported async delegates", Justification = "WPF event boundary")]
    private async Task RunCheckAsync()
    {
        // The button is disabled while a check runs, so a second click cannot start an overlapping
        // check.
        Recheck.IsEnabled = false;
        Recheck.Content = UiText.Translate("Sprawdzam…");
        try
        {
            var source = Source();
            // The source is created on the UI thread, and only GamingCheck.Run moves to the thread
            // pool.
            items = await Task.Run(() => GamingCheck.Run(source));
        }
        catch (Exception exception) { items = new[] { new Item("error", Verdict.Info, "Sprawdzenie", "Nie odczytano: " + exception.Message) }; }
        Recheck.IsEnabled = true;
        Recheck.Content = UiText.Translate("Sprawdź ponownie");
        Show(items);
    }

    private void Show(IReadOnlyList<Item> list)
    {
        // Example: three Improve items, two with OptionId "power" and one with no option, give
        // atRisk 3 and fixable 1, because Distinct merges the shared id.
        var atRisk = list.Count(i => i.Verdict == Verdict.Improve);
        var fixable = list.Where(i => i.Verdict == Verdict.Improve && i.OptionId != null).Select(i => i.OptionId!).Distinct().ToArray();
        var score = GamingCheck.Score(list);

        // A null score shows a dash and draws an empty ring, since Arc receives 0.
        ScoreText.Text = score?.ToString() ?? "—";
        var tone = ScoreRing.Tone(score);
        ScoreArc.Stroke = new LinearGradientBrush(Color.FromRgb(tone.R, tone.G, tone.B), Color.FromRgb(139, 92, 246), 45);
        ScoreArc.Data = Arc(score ?? 0, 104, 10);
        // When score is null, the comparison with 85 is false, so any at-risk result without a
        // score shows the third headline.
        Headline.Text = UiText.Translate(atRisk == 0 ? "Komputer jest gotowy do gry" : score >= 85 ? "Prawie wszystko gotowe" : "Warto odświeżyć PC");
        Summary.Text = UiText.Translate(atRisk == 0 ? "Wszystko, co sprawdzamy, jest ustawione dobrze."
            : $"Do poprawy: {atRisk}. " + (fixable.Length > 0 ? $"Aplikacja może poprawić {fixable.Length} od razu — zobaczysz podgląd." : "Pozostałe zmienisz ręcznie — szczegóły poniżej."));
        Recommend.Visibility = fixable.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The count on the button is the number of distinct fixable option ids, not the number of
        // at-risk rows.
        Recommend.Content = UiText.Translate("Wykonaj zalecane") + " (" + fixable.Length + ")";

        Results.ItemsSource = list.Select(Row).ToList();
    }

    private static CheckRowModel Row(Item item)
    {
        // Any verdict other than Good or Improve, including Info, gets the neutral "i" badge.
        var (glyph, color) = item.Verdict switch
        {
            Verdict.Good => ("✓", Color.FromRgb(16, 163, 112)),
            Verdict.Improve => ("!", Color.FromRgb(234, 88, 12)),
            _ => ("i", Color.FromRgb(100, 116, 139))
        };
        return new CheckRowModel
        {
            Item = item,
            Title = UiText.Translate(item.Title),
            Detail = UiText.Translate(item.Detail),
            Glyph = glyph,
            Tone = new SolidColorBrush(color),
            BadgeBackground = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)),
            ActionText = item.Verdict != Verdict.Improve || item.Page == null ? "" : item.OptionId != null ? UiText.Translate("Popraw") : UiText.Translate("Zmień"),
        };
    }

    /// <summary>Łuk od 12:00 zgodnie z ruchem wskazówek; pusty przy 0, pełna elipsa przy 100.</summary>
    private static Geometry Arc(int score, double size, double thickness)
    {
        var value = Math.Clamp(score, 0, 100);
        if (value <= 0) return Geometry.Empty;
        // With size 104 and thickness 10, the radius is 47 and the centre is 52, so the stroke
        // stays inside the 104-pixel box.
        var radius = (size - thickness) / 2;
        var center = size / 2;
        // A full score is drawn as an ellipse, because an arc whose start and end points are the
        // same draws nothing.
        if (value >= 100) return new EllipseGeometry(new Point(center, center), radius, radius);
        // Subtracting a quarter turn puts 0 at the top. Example: a score of 25 gives angle 0, so
        // the end point is (99, 52) at three o'clock.
        var angle = 2 * Math.PI * value / 100 - Math.PI / 2;
        var start = new Point(center, center - radius);
        var end = new Point(center + radius * Math.Cos(angle), center + radius * Math.Sin(angle));
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        // The large-arc flag is set above 50, so for example a score of 75 sweeps the long way
        // round clockwise.
        figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, value > 50, SweepDirection.Clockwise, true));
        return new PathGeometry(new[] { figure });
    }

    [SuppressMessage("Reliability", "CA1031", Justification = "WPF event boundary")]
    [SuppressMessage("Usage", "VSTHRD101:Avoid unsupported async delegates", Justification = "WPF event boundary")]
    private async void OnRowAction(object sender, RoutedEventArgs e)
    {
        // Expects the row model in the button's Tag and silently ignores any other sender.
        if (sender is not System.Windows.Controls.Button button || button.Tag is not CheckRowModel model) return;
        // An automatic fix takes priority over navigation when a row has both an option and a
        // page.
        if (model.Item.OptionId != null) await FixAsync(new[] { model.Item.OptionId });
        else if (model.Item.Page != null) shell.Navigate(model.Item.Page);
    }

    [SuppressMessage("Reliability", "CA1031", Justification = "WPF event boundary")]
    [SuppressMessage("Design", "CA1502", Justification = "Kolejne bramki decyzji")]
    private async Task FixAsync(string[] options)
    {
        // The profile settings are stored next to the change store, in the same directory.
        var store = new WizardSettingsStore(changes.Store.DirectoryPath);
        try
        {
            var settings = store.Load();
            var basic = settings.Module("basic");
            // An already enabled basic profile stops the fix here, so new options are never merged
            // into a profile that has already been applied.
            if (basic.Enabled)
            {
                shell.SetStatus("Profil Podstawowy jest już włączony. Cofnij go w Historii zmian, a potem kliknij ponownie — poprawki dojdą do podglądu.");
                return;
            }

            var selected = options.ToList();
            // Opcja zasilania potrzebuje planu Wysoka lub Najwyższa wydajność, bez niego odpada. Parkowanie rdzeni i uśpienie USB biorą aktywny plan, gdy żaden nie jest wybrany.
            if (selected.Contains("power") && basic.PowerPlan == null)
                basic.PowerPlan = PowerTarget.Plans().Select(p => (Guid?)p.Id).FirstOrDefault(id => id == GamingCheck.HighPerformance || id == GamingCheck.UltimatePerformance);
            // If no high or ultimate performance plan exists, power is dropped rather than applied
            // without a plan; when it was the only option, the empty-selection message below is
            // shown.
            if (selected.Contains("power") && basic.PowerPlan == null) selected.Remove("power");
            if (selected.Any(o => o is "core-parking" or "usb-suspend") && (basic.PowerPlan == null || basic.PowerPlan == Guid.Empty))
                basic.PowerPlan = Source().ActivePowerPlan()?.Guid;
            if (selected.Count == 0) { shell.SetStatus("Brak planu Wysoka wydajność w Windows. Wybierz plan w Zasilaniu."); return; }
            // The new options are merged with any earlier selection, and the merged set is saved
            // before the review dialog, so it stays saved even if the user cancels.
            basic.Selected.UnionWith(selected);
            store.Save(settings);
            WizardReadiness.RequireRecovered("basic", changes.SnapshotRecords());
            WizardPrerequisites.Require("basic", basic, true);
            // Preview builds the list of system changes off the UI thread; its count and
            // description are what the user confirms.
            var plan = await Task.Run(() => WizardProfileService.Preview(changes, settings, "basic"));
            var confirmed = UiText.Translate("Wybrane opcje:") + "\n" + string.Join("\n", basic.Selected.Order().Select(id => "• " + UiText.Translate(WizardCatalog.Get(id).Title))) +
                "\n\n" + UiText.Translate("Zmiany systemowe do wykonania: ") + plan.Count + "\n\n" + UiText.Translate(MainForm.DescribeProfilePlan(plan));
            // Cancelling here, like the earlier returns, leaves FixAsync without rerunning the
            // check.
            if (!Dialogs.Review(Window.GetWindow(this), confirmed)) return;
            // The ids recorded before applying let the failure handler undo only records created
            // by this run.
            var before = changes.SnapshotRecords().Select(r => r.Id).ToHashSet();
            try
            {
                // Zmiany są wykonywane w tle, żeby okno nie zamarło.
                await Task.Run(() => WizardProfileService.Apply(changes, plan, "basic"));
                // The profile is marked enabled only after Apply returns without throwing.
                basic.Enabled = true;
                store.Save(settings);
                shell.SetStatus("Zastosowano poprawki. Cofniesz je w Historii zmian albo wyłączając profil Podstawowy.");
                // The measurement prompt appears only when the FPS comparison is waiting in its
                // before-done phase.
                if (FpsBeforeAfter.Load(changes.Store.DirectoryPath).Phase == "before-done" &&
                    MessageBox.Show(Window.GetWindow(this), UiText.Translate("Zastosowano zalecane zmiany. Uruchom grę ponownie i zmierz FPS po zmianach, żeby zobaczyć, czy pomogło. Przejść do pomiaru?"),
                        UiText.Translate("Sprawdź efekt"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    shell.Navigate("fps");
            }
            catch (Exception error)
            {
                // Only pending records that are new since the snapshot and owned by the basic
                // profile are restored, in reverse of the order SnapshotRecords returns them.
                foreach (var record in changes.SnapshotRecords().Where(r => r.Pending && !before.Contains(r.Id) && r.OperationOwner == WizardProfileService.Owner("basic")).Reverse())
                    try { await Task.Run(() => changes.Restore(record)); } catch (Exception) { /* nieudane cofnięcie jednej zmiany nie zatrzymuje cofania pozostałych */ }
                // The profile is saved as disabled so the next attempt is not blocked by the
                // enabled-profile gate.
                basic.Enabled = false;
                store.Save(settings);
                MessageBox.Show(Window.GetWindow(this), error.Message, UiText.Translate("Nie zastosowano poprawek"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.Text.Json.JsonException or System.ComponentModel.Win32Exception)
        {
            // Only the listed exception types become a status message; other exceptions leave the
            // method without reaching the recheck below.
            shell.SetStatus(UiText.Translate("Nie zapisano wyboru: ") + ex.Message);
        }
        // Lista ma pokazać stan po poprawkach, nie sprzed nich.
        await RunCheckAsync();
    }

    // Przeniesienie do kwarantanny następuje dopiero po jawnym potwierdzeniu podglądu.
    [SuppressMessage("Reliability", "CA1031", Justification = "WPF event boundary")]
    private async Task CleanAsync()
    {
        // These are the cleanup folder names (CleanupService.DefaultRoots keys) of every checked
        // group, flattened into one list. Each one is passed to Preview as a root.
        string[] roots = this.cleanBoxes.Where(b => b.Box.IsChecked == true).SelectMany(b => b.Kinds).ToArray();
        // With no group ticked, nothing is scanned and the button stays enabled.
        if (roots.Length == 0) { CleanResult.Text = UiText.Translate("Zaznacz co najmniej jedną pozycję."); return; }
        var service = new CleanupService(changes.Store.DirectoryPath);
        // Re-enabled in finally, so early returns, a cancelled confirmation and caught errors all
        // restore the button.
        CleanRun.IsEnabled = false;
        try
        {
            // Skanowanie plików idzie w tle, żeby nie zamrozić okna.
            var files = await Task.Run(() =>
            {
                // The dictionary is keyed case-insensitively by original path, so a file reached
                // from two roots is listed once, keeping its first entry.
                var all = new Dictionary<string, CleanupFile>(StringComparer.OrdinalIgnoreCase);
                foreach (var root in roots)
                    try { foreach (var file in service.Preview(root)) { if (all.Count < 20000) all.TryAdd(file.Original, file); } }
                    catch (IOException) { /* jeden nieosiągalny katalog nie unieważnia reszty podglądu */ }
                return all.Values.ToList();
            });
            if (files.Count == 0) { CleanResult.Text = UiText.Translate("Nic do wyczyszczenia — pliki są świeże albo katalogi są puste."); return; }
            // Sizes are bytes divided by 1048576 with no decimals, so 5,242,880 bytes show as 5
            // MB.
            var confirmation = UiText.Translate($"Przenieść {files.Count} plików ({files.Sum(f => f.Bytes) / 1048576.0:F0} MB) do kwarantanny?") + "\n\n" +
                UiText.Translate("Pliki da się odtworzyć w Czyszczeniu. Miejsce na dysku zwolni się po trwałym usunięciu paczki.");
            if (MessageBox.Show(Window.GetWindow(this), confirmation, UiText.Translate("Wyczyść pliki"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            var batch = await Task.Run(() => service.Move(files));
            // Files in any state other than "Moved" are counted as skipped in the message below.
            var moved = batch.Files.Where(f => f.State == "Moved").ToList();
            CleanResult.Text = UiText.Translate($"Przeniesiono {moved.Count} plików ({moved.Sum(f => f.Bytes) / 1048576.0:F0} MB) · pominięto {batch.Files.Count - moved.Count} (w użyciu lub zmienione).");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException) { CleanResult.Text = error.Message; }
        finally { CleanRun.IsEnabled = true; }
    }
}
