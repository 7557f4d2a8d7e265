/*
 * Builds the overview page, which has four load tiles, an on-demand diagnostic scan, quick
 * navigation buttons, a GPU read button and the five newest change records. The constructor builds
 * every element in order and keeps each tile's value text, detail text and bar in readonly tuples,
 * which Sample and the GPU handler later overwrite. Sample runs once during construction so the
 * tiles show figures at once, and then on every tick of a two-second dispatcher timer. The timer
 * starts on Loaded unless the classic form's SilentChecks is set, and stops on Unloaded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using OptiControl;
using OptiControl;

namespace OptiControl.Wpf;

/// <summary>Overview with a live read-only system snapshot.</summary>
public sealed class DashboardView : GlassPage
{
    /// <summary>
    /// The two-second interval matches the "co 2 sekundy" and "co 2 s" texts shown to the user, so
    /// changing it leaves those texts out of step.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Each tuple is what Tile returns for one card, and it is assigned only in the constructor.
    /// </summary>
    private readonly (TextBlock value, TextBlock detail, ProgressBar bar) cpu;
    private readonly (TextBlock value, TextBlock detail, ProgressBar bar) gpu;
    private readonly (TextBlock value, TextBlock detail, ProgressBar bar) ram;
    private readonly (TextBlock value, TextBlock detail, ProgressBar bar) disk;
    /// <summary>
    /// The scan reads this property at click time, so setting it after construction still applies;
    /// when it is null the scan uses SystemSecurityDiagnostics.ReadAsync.
    /// </summary>
    internal Func<CancellationToken, Task<DiagnosticScanResult>>? SecurityReader { get; set; }
    internal DashboardView(ShellWindow shell, MainForm classic, ChangeManager changes)
        : base(shell, classic, changes)
    {
        Header(
            "Główne / Przegląd",
            "Przegląd",
            "Użycie procesora, pamięci i dysku, diagnostyka oraz skróty do najczęstszych zadań.");
        Add(HeroCard("\uE9D9", "Stan komputera", "Odczyt na żywo co 2 sekundy. Nic tu nie zmienia ustawień — zmiany robisz w modułach, z podglądem i cofaniem.",
            Btn("Aplikacje Windows", () => shell.Navigate("debloat")),
            Btn("Przejrzyj ustawienia", () => shell.Navigate("tweaks"), true)));
        // There are four columns for four tiles, and Tile drops the right margin on every fourth
        // child so the last column sits flush.
        UniformGrid metrics = new() { Columns = 4, Margin = new Thickness(0, 0, 0, 4) };
        cpu = Tile(metrics, "Procesor");
        gpu = Tile(metrics, "Karta graficzna");
        ram = Tile(metrics, "Pamięć RAM");
        disk = Tile(metrics, "Dysk systemowy");
        // The timer never samples the GPU, so this tile keeps a dash until the "Odczytaj GPU"
        // handler fills it.
        gpu.value.Text = "—";
        gpu.detail.Text = T("Odczyt na żądanie poniżej albo w BIOS i sprzęt");
        Add(metrics);
        Add(new SessionReportCard(changes.Store.DirectoryPath, classic));
        TextBlock progress = Muted("Sprawdź konfigurację, miejsce na dysku, dziennik i stan zabezpieczeń. Sam skan niczego nie zmienia.");
        StackPanel results = new();
        Button run = Btn("Uruchom diagnostykę", async () =>
        {
            // Progress<T> is created here on the UI thread, so it posts scan messages back to that
            // thread before they reach progress.Text.
            IProgress<string> reporter = new Progress<string>(message => progress.Text = T(message));
            try
            {
                // A new scanner is built on every click with CancellationToken.None, so a scan
                // that has started cannot be cancelled from this page.
                DiagnosticScanResult scan = await DashboardDiagnostics.For(changes, SecurityReader ?? SystemSecurityDiagnostics.ReadAsync)
                    .ScanAsync(CancellationToken.None, reporter);
                // The rows are replaced only after a scan succeeds, so on failure the earlier
                // results stay visible and only the status line changes.
                results.Children.Clear();
                foreach (DiagnosticCheck check in scan.Checks)
                    results.Children.Add(CheckRow(check));
                progress.Text = $"{scan.CapturedUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss} · {T(scan.Summary)}";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Every exception except OutOfMemoryException ends up here as a status message,
                // and OutOfMemoryException propagates.
                progress.Text = T("Nie zakończono skanu: ") + ex.Message;
            }
        }, true);
        Add(Card("Diagnostyka na żądanie", "Konfiguracja · dysk · historia · VBS / HVCI / Secure Boot", progress,
            Buttons(run), results));
        UniformGrid actions = new() { Columns = 4 };
        foreach ((string title, string detail, string glyph, string key) in new[]
        {
            ("Kokpit gracza", "Sprawdzenie i zalecane", "\uE7FC", "gamer"),
            ("Uporządkuj pliki", "Kategorie i kwarantanna", "\uEDA2", "storage"),
            ("Aplikacje Windows", "Ty wybierasz, co usunąć", "\uE7B8", "debloat"),
            ("Sesja FiveM", "Profil i pomiary", "\uE7FC", "fivem")
        })
            actions.Children.Add(QuickAction(title, detail, glyph, key));

        Add(Card("Szybki dostęp", "Skróty do najczęściej używanych funkcji.",
            actions,
            Buttons(Btn("Odczytaj GPU", async () =>
            {
                try
                {
                    // The output is read as CSV: the first line is skipped as a header, and the
                    // first non-blank line after it is split on commas. If there is no such line,
                    // the null-conditional yields null and the length check below fails. For
                    // example, "a, b, c, d" shows "d" as the value and "a · c" as the detail.
                    string[] fields = (await Maintenance.Gpu()).Split('\n')
                                      .Skip(1).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Split(',')!;
                    if (fields?.Length >= 4)
                    {
                        gpu.value.Text = fields[3].Trim();
                        gpu.detail.Text = fields[0].Trim() + " · " + fields[2].Trim();
                    }
                    else
                    {
                        gpu.value.Text = T("Niedostępne");
                        gpu.detail.Text = T("Brak obsługi NVIDIA SMI — szczegóły w BIOS i sprzęt");
                    }
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    gpu.value.Text = T("Niedostępne");
                    gpu.detail.Text = ex.Message;
                }
            }))));
        StackPanel recent = new();
        // This shows the last five records of the store in reverse, so the store's final record
        // appears at the top.
        foreach (var record in changes.Store.Records.TakeLast(5).Reverse())
        {
            // Only pending records get an undo button, and every other row is passed a null
            // button.
            Button? undoButton = record.Pending
                ? Btn("Cofnij", async () =>
                {
                    // The restore runs on a thread-pool thread inside WorkFromShell. The page then
                    // navigates to the dashboard again, so the list is rebuilt with the new
                    // status.
                    await classic.WorkFromShell(() =>
                        Task.Run(() => changes.Restore(record)), "Przywrócono poprzedni stan.");
                    shell.Navigate("dashboard");
                })
                : null;
            recent.Children.Add(Row(record.Title,
                $"{record.CreatedUtc.ToLocalTime():dd.MM HH:mm} · " + T(MainForm.ChangeStatus(record.Status)),
                undoButton, "\uE768"));
        }

        if (recent.Children.Count == 0)
            recent.Children.Add(Muted("Brak zapisanych zmian. Zacznij od Kokpitu i przycisku „Wykonaj zalecane”."));
        Add(Card("Ostatnie zmiany", "Ostatnie pięć wpisów z lokalnego dziennika. Każdą zmianę cofniesz.", recent,
            Buttons(Btn("Cała historia", () => shell.Navigate("safety")))));
        // Translate runs after all the fixed text has been added. Text set later by Sample and the
        // handlers goes through T on its own.
        WpfText.Translate(this);
        Sample();
        timer.Tick += (_, _) => Sample();
        // SilentChecks only stops the periodic refresh, because the sample in the constructor has
        // already run.
        Loaded += (_, _) => { if (!classic.SilentChecks) timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// These expose the tile text as it is currently shown.
    /// </summary>
    internal string CpuText => cpu.value.Text;

    internal string RamText => ram.value.Text;

    /// <summary>
    /// Children.Count is read before the card is added. The first tile sees 0 and gets a 12-unit
    /// right margin, while the fourth sees 3 and gets none.
    /// </summary>
    private (TextBlock, TextBlock, ProgressBar) Tile(Panel host, string caption)
    {
        TextBlock value = new() { Text = "…", FontSize = 26, FontWeight = FontWeights.Bold,
            Foreground = B("OptiText"), Margin = new Thickness(0, 4, 0, 0) };
        TextBlock detail = Muted("", 12);
        ProgressBar bar = new() { Height = 4, Maximum = 1,
            Margin = new Thickness(0, 10, 0, 0), Foreground = B("OptiAccent"),
            Background = B("OptiRowBorder"), BorderThickness = new Thickness(0) };
        StackPanel body = new();
        body.Children.Add(new TextBlock { Text = T(caption).ToUpperInvariant(), Style = S("Eyebrow") });
        body.Children.Add(value);
        body.Children.Add(detail);
        body.Children.Add(bar);
        host.Children.Add(new Border
        {
            Style = S("GlassCard"),
            Child = body,
            Margin = new Thickness(0, 0, host.Children.Count % 4 == 3 ? 0 : 12, 12)
        });
        return (value, detail, bar);
    }

    /// <summary>
    /// The two try blocks are independent, so a failed load reading does not stop the disk reading.
    /// </summary>
    private void Sample()
    {
        try
        {
            SystemLoadReading reading = SystemLoad.Sample();
            // A null CPU reading shows a dash and an empty bar. A reading of 37.4 shows "37%" and
            // a bar value of 0.374, because the bar's Maximum is 1.
            cpu.value.Text = reading.CpuPercent is { } cp ? $"{cp:F0}%" : "—";
            cpu.detail.Text = T($"{Environment.ProcessorCount} procesorów logicznych");
            cpu.bar.Value = (reading.CpuPercent ?? 0) / 100.0;
            ram.value.Text = $"{reading.MemoryUsedGb:F1} GB";
            ram.detail.Text = T($"z {reading.MemoryTotalGb:F1} GB · próbka co 2 s");
            // Math.Max(1, …) keeps the divisor at least 1. For example, 6.2 GB used of 16 GB gives
            // a bar value of 0.3875.
            ram.bar.Value = reading.MemoryUsedGb / Math.Max(1, reading.MemoryTotalGb);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the detail text changes here, so the CPU value and both bars keep their last
            // readings.
            cpu.detail.Text = T("Odczyt niedostępny");
        }

        try
        {
            // This is the root of the system directory's path, such as "C:\".
            DriveInfo drive = new(Path.GetPathRoot(Environment.SystemDirectory)!);
            // The divisor is 2^30, so 53,687,091,200 free bytes show as "50 GB".
            disk.value.Text = $"{drive.AvailableFreeSpace / 1_073_741_824.0:F0} GB";
            disk.detail.Text = T("wolne · ") + drive.Name;
            // The bar shows the used fraction, so 50 GB free of 200 GB gives 0.75.
            disk.bar.Value = 1 - (double)drive.AvailableFreeSpace / drive.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these three exception types are caught, and any other type propagates out of
            // Sample.
            disk.value.Text = "—";
            disk.detail.Text = T("Odczyt dysku niedostępny");
        }
    }

    private Border CheckRow(DiagnosticCheck check)
    {
        // Attention gets a fixed RGB brush, Unavailable gets the muted brush, and every other
        // state gets the accent brush. The label is chosen the same way.
        Brush tone = check.State == DiagnosticState.Attention
            ? new SolidColorBrush(Color.FromRgb(217, 119, 6))
            : check.State == DiagnosticState.Unavailable ? B("OptiMuted") : B("OptiAccent");
        string label = check.State == DiagnosticState.Attention ? "SPRAWDŹ"
            : check.State == DiagnosticState.Unavailable ? "BRAK ODCZYTU" : "ODCZYTANO";
        StackPanel actions = new() { Orientation = Orientation.Horizontal };
        actions.Children.Add(Pill(label, tone));
        // The button navigates to the page key the check carries, and the check's full detail goes
        // into the row tooltip.
        Button detail = Btn("Szczegóły", () => Shell.Navigate(check.Page));
        detail.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(detail);
        Border row = Row(check.Title, check.Value, actions, "\uE946");
        row.ToolTip = T(check.Detail);
        return row;
    }

    private Button QuickAction(string title, string detail, string glyph, string key)
    {
        StackPanel body = new();
        body.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 20, Foreground = B("OptiAccent") });
        body.Children.Add(new TextBlock { Text = T(title), FontWeight = FontWeights.SemiBold,
            Foreground = B("OptiText"), Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(Muted(detail, 12));
        Button button = new() { Content = body, Style = S("GlassButton"),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 10, 0) };
        // The click navigates with the same key the shell uses elsewhere on this page, such as
        // "debloat".
        button.Click += (_, _) => Shell.Navigate(key);
        // The button's content is a panel, so it is given the translated title as its automation
        // name.
        AutomationProperties.SetName(button, T(title));
        return button;
    }
}
