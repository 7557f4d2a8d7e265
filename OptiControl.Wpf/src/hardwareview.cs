/*
 * A WPF control that shows a hardware report in four tabs (board and firmware, memory, processor,
 * GPU) and polls GPU sensors into live tiles. The constructor restores the saved tab and paints at
 * once, then LoadAsync reads the inventory into the cache on classic and calls Fill again. Fill
 * clears and rebuilds Sections for the selected tab from that cache. On the GPU tab it starts
 * Sense, plus a two-second timer unless silent checks are on. The generation counter and the tiles
 * dictionary are shared between Fill and Sense, so readings that finish after a rebuild are
 * dropped instead of landing on discarded tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;

namespace OptiControl.Wpf;

public partial class HardwareView : UserControl
{
    /// <summary>
    /// Order matters: Fill's switch treats indexes 0, 1 and 2 as board, memory and processor and
    /// the default branch as the GPU tab, and the saved tab index is clamped to this array's
    /// length.
    /// </summary>
    private static readonly string[] TabTitles = { "Info", "RAM", "Procesor", "GPU" };

    private readonly ShellWindow shell;
    /// <summary>
    /// Holds the state this view reads and writes: the selected tab, the inventory cache, the
    /// optional reader delegates and the SilentChecks flag.
    /// </summary>
    private readonly MainForm classic;
    /// <summary>
    /// Maps a translated caption to the value TextBlock of its tile; emptied on every Fill and
    /// filled lazily as Tile creates tiles.
    /// </summary>
    private readonly Dictionary<string, TextBlock> tiles = new();
    /// <summary>
    /// Set only while the GPU tab is built with polling enabled; StopGpuTimer nulls it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? gpuTimer;
    /// <summary>
    /// Incremented by every Fill; a Sense call remembers the value it started with and ignores its
    /// result if the number has moved on.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set by Unloaded and cleared by Loaded, which then rebuilds the page and so restarts GPU
    /// polling if that tab is selected.
    /// </summary>
    private bool unloaded;

    /// <summary>
    /// The most recent GPU read; replaced by the first read and by every timer tick, so awaiting it
    /// waits only for the latest one.
    /// </summary>
    internal Task Sensing { get; private set; } = Task.CompletedTask;

    internal HardwareView(ShellWindow shell, MainForm classic)
    {
        this.shell = shell;
        this.classic = classic;
        InitializeComponent();

        foreach (string title in TabTitles)
            Tabs.Items.Add(new ListBoxItem { Content = UiText.Translate(title) });
        // A stored index outside the range is pulled back into it, for example 7 becomes 3 and -1
        // becomes 0.
        Tabs.SelectedIndex = Math.Clamp(classic.HardwareTab, 0, TabTitles.Length - 1);
        Tabs.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected; skipping that keeps the saved tab from
            // being overwritten with -1.
            if (Tabs.SelectedIndex >= 0)
            {
                classic.HardwareTab = Tabs.SelectedIndex;
                Fill();
            }
        };
        Reread.Click += async (_, _) =>
        {
            // Clearing the cache forces LoadAsync to read again instead of reusing the old report;
            // until it finishes, any Fill sees no inventory.
            classic.InventoryCache = null;
            await LoadAsync();
        };
        ToUefi.Click += (_, _) =>
        {
            shell.Navigate("hardware-tools");
            // Navigate replaces the page after this handler returns, so scroll in
            // the dispatcher — otherwise the scroll lands on a view the user never sees.
            Dispatcher.InvokeAsync(() =>
                (shell.CurrentPage as HardwareToolsView)?.BootCardElement?.BringIntoView(),
                System.Windows.Threading.DispatcherPriority.Loaded);
        };
        MoreTools.Click += (_, _) => shell.Navigate("hardware-tools");
        // Stopping the timer here keeps the sensors from being polled while the view is off
        // screen.
        Unloaded += (_, _) => { unloaded = true; StopGpuTimer(); };
        Loaded += (_, _) =>
        {
            // Only a Loaded that follows an Unloaded repaints; the first Loaded skips this because
            // the constructor has already called Fill.
            if (unloaded)
            {
                unloaded = false;
                Fill();
            }
        };
        // First paint before the (possibly slow) WMI read and GPU polling: the
        // outgoing page stays on screen until the new one exists, so without this
        // the window looked frozen for a second. The async loads fill it in.
        WpfText.Translate(this);
        // A read starts only when nothing is cached. LoadAsync runs up to its first await here, so
        // its status text is already set when the Fill below paints the page.
        Loading = classic.InventoryCache is null ? LoadAsync() : Task.CompletedTask;
        Fill();
    }

    /// <summary>Finishes once the platform report has been read.</summary>
    internal Task Loading { get; private set; } = Task.CompletedTask;

    /// <summary>Text currently shown by the tile labelled <paramref name="caption"/>,
    /// or null when there is no such tile. Captions pass through the translator on
    /// the way in, exactly as they do when the tiles are built.</summary>
    internal string? TileValue(string caption) =>
        tiles.TryGetValue(UiText.Translate(caption), out TextBlock? tile) ? tile.Text : null;

    /// <summary>
    /// Shows a reading status, then stores the new report in the shared cache and clears the
    /// status. On any exception it shows the message and leaves the cache as it was. Fill runs in
    /// both cases so the page reflects the outcome.
    /// </summary>
    private async Task LoadAsync()
    {
        SetStatus(UiText.Translate("Odczyt z Windows…"));
        try
        {
            // An injected InventoryReader is used when present; if it is absent or returns no
            // task, the default PcInventory read runs.
            PcInventory found = await (classic.InventoryReader?.Invoke()
                ?? PcInventory.ReadAsync(CancellationToken.None));
            classic.InventoryCache = found;
            SetStatus("");
        }
        catch (Exception ex)
        {
            SetStatus(UiText.Translate("Nie odczytano: ") + ex.Message);
        }
        Fill();
    }

    private void SetStatus(string text)
    {
        Status.Text = text;
        // An empty text collapses the status line so it takes no space in the layout.
        Status.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void StopGpuTimer()
    {
        gpuTimer?.Stop();
        gpuTimer = null;
    }

    /// <summary>
    /// FindResource throws when the key is not found, so every key passed here must exist in the
    /// resources.
    /// </summary>
    private Brush Res(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Builds the top card of a tab. The eyebrow is translated and upper-cased. The title is shown
    /// as given, since callers pass hardware names. The lines are translated and left out entirely
    /// when empty.
    /// </summary>
    private Border Hero(string eyebrow, string title, string lines)
    {
        StackPanel body = new();
        body.Children.Add(new TextBlock
        {
            Text = UiText.Translate(eyebrow).ToUpperInvariant(),
            Style = (Style)FindResource("Eyebrow"),
            Margin = new Thickness(0, 0, 0, 4),
        });
        body.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = Res("OptiText"),
            TextWrapping = TextWrapping.Wrap,
        });
        if (lines.Length > 0)
            body.Children.Add(new TextBlock
            {
                Text = UiText.Translate(lines),
                Style = (Style)FindResource("Muted"),
                Margin = new Thickness(0, 4, 0, 0),
            });
        return new Border { Style = (Style)FindResource("GlassCard"), Child = body };
    }

    /// <summary>
    /// One informational row: title + explanation on the left, the value or an
    /// action on the right. On a 1920px window the text column stays readable
    /// and the value hugs the right edge instead of floating mid-card.
    /// </summary>
    private Border Row(string title, string description, string? value,
        string detail = "", Button? action = null)
    {
        // The star column takes the remaining width for the text; the auto column sizes to the
        // pill or button.
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel text = new() { Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock
        {
            Text = UiText.Translate(title),
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("OptiText"),
            TextWrapping = TextWrapping.Wrap,
        });
        text.Children.Add(new TextBlock
        {
            Text = UiText.Translate(description),
            Style = (Style)FindResource("Muted"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        if (detail.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = UiText.Translate(detail),
                Style = (Style)FindResource("Muted"),
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 11.5,
                Margin = new Thickness(0, 4, 0, 0),
            });
        grid.Children.Add(text);

        // When an action button is given it replaces the pill and value is ignored; a null value
        // without an action gives an empty pill.
        FrameworkElement side = (FrameworkElement?)action ?? new Border
        {
            Style = (Style)FindResource("Pill"),
            Child = new TextBlock
            {
                Text = UiText.Translate(value ?? ""),
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Foreground = Res("OptiAccent"),
            },
        };
        side.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(side, 1);
        grid.Children.Add(side);

        return new Border { Style = (Style)FindResource("GlassRow"), Child = grid };
    }

    private TextBlock Note(string text) => new()
    {
        Text = UiText.Translate(text),
        Style = (Style)FindResource("Muted"),
        Margin = new Thickness(4, 6, 0, 10),
    };

    /// <summary>Live-sensor tile. A WrapPanel lets tiles flow to the next row on a
    /// narrow window instead of pushing the page sideways.</summary>
    private Border Tile(WrapPanel host, string caption)
    {
        string key = UiText.Translate(caption);
        // Shows a dash until Sense writes the first reading into it.
        TextBlock value = new()
        {
            Text = "—",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = Res("OptiText"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        StackPanel stack = new();
        stack.Children.Add(new TextBlock
        {
            Text = key,
            Style = (Style)FindResource("Muted"),
            FontSize = 12,
        });
        stack.Children.Add(value);
        // Keyed on the TRANSLATED caption, the same key the lookups use.
        tiles[key] = value;
        // The fixed width keeps tiles uniform so the WrapPanel lines them up in a grid.
        Border tile = new()
        {
            Style = (Style)FindResource("GlassRow"),
            Child = stack,
            Width = 200,
            Margin = new Thickness(0, 0, 10, 10),
        };
        host.Children.Add(tile);
        return tile;
    }

    /// <summary>
    /// A null flag means the value could not be read, so OnOff(null) returns that text, while true
    /// and false return the given labels. Row translates the result.
    /// </summary>
    private static string OnOff(bool? v, string on = "Włączone", string off = "Wyłączone")
        => v switch { true => on, false => off, _ => "Nie odczytano" };

    /// <summary>Rebuild every tab from the cached inventory. Called on tab change
    /// and after a fresh read, because the report arrives asynchronously and
    /// the page is usually already on screen when it lands.</summary>
    private void Fill()
    {
        // The timer is stopped and generation bumped before anything is rebuilt, so neither ticks
        // nor pending reads from the previous build write into the new page.
        StopGpuTimer();
        tiles.Clear();
        generation++;
        Sections.Children.Clear();
        PcInventory? inv = classic.InventoryCache;
        // A SelectedIndex of -1 falls back to the first tab.
        int tab = Math.Max(0, Tabs.SelectedIndex);
        // Without a cached report, only the GPU tab is drawn; the others stay empty until
        // LoadAsync finishes and calls Fill again.
        if (inv is null && tab != 3)
            return;

        switch (tab)
        {
            case 0:
            {
                PcInventory i = inv!;
                // Trimming spaces and dots removes the separator when maker or model is empty,
                // e.g. maker "" and model "X" give " · X", which becomes "X". Empty BIOS fields
                // are dropped from the subtitle, and the CPU name goes on a second line.
                Sections.Children.Add(Hero("Płyta i firmware",
                    (i.BoardMaker + " · " + i.BoardModel).Trim(' ', '·'),
                    string.Join(" · ", new[] { i.BiosMaker, i.BiosVersion.Length > 0 ? "BIOS " + i.BiosVersion : "", i.BiosDate }.Where(s => s.Length > 0)) + "\n" + i.CpuName));
                Button biosSearch = new()
                {
                    Content = UiText.Translate("Szukaj aktualizacji BIOS"),
                    Style = (Style)FindResource("GlassButton"),
                };
                biosSearch.Click += (_, _) =>
                {
                    // EscapeDataString makes maker and model safe in the query string, and
                    // UseShellExecute opens the URL in the default browser; launch failures only
                    // show in the status line.
                    string q = Uri.EscapeDataString(i.BoardMaker + " " + i.BoardModel + " BIOS");
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            "https://www.bing.com/search?q=" + q) { UseShellExecute = true });
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        SetStatus(ex.Message);
                    }
                };
                Sections.Children.Add(Row("Aktualizacja BIOS",
                    "Plik BIOS dla tej płyty jest u producenta. Przycisk wyszukuje "
                    + "Twój model; aktualizację robisz narzędziem producenta.",
                    null, "", biosSearch));
                // Only a confirmed true gets the positive description; false and unknown both get
                // the how-to-enable text, and the value pill tells them apart.
                Sections.Children.Add(Row("Secure Boot",
                    i.SecureBoot == true
                        ? "Firmware sprawdza ścieżkę startu, zanim ruszy Windows. Wymagany przez część gier z anticheatem."
                        : "Część gier (np. z anticheatem Vanguard / FACEIT) wymaga Secure Boot. Włączysz go w UEFI.",
                    OnOff(i.SecureBoot)));
                // An active hypervisor takes precedence, so the firmware flag is shown only when
                // Windows is not using virtualization.
                Sections.Children.Add(Row("Wirtualizacja",
                    i.Hypervisor == true
                        ? "Windows korzysta z wirtualizacji (np. izolacja pamięci, WSL). Ustawienie Windows, nie tylko przełącznik BIOS."
                        : "Wirtualizacja procesora w UEFI (SVM / VT-x).",
                    i.Hypervisor == true ? "Włączona (Windows jej używa)" : OnOff(i.VirtualizationFirmware, "Włączona w UEFI", "Wyłączona w UEFI")));
                // Takes the highest configured speed of all modules; DefaultIfEmpty yields 0 for
                // an empty list so Max does not throw.
                uint mts = i.Memory.Select(m => m.ConfiguredMts).DefaultIfEmpty(0u).Max();
                Sections.Children.Add(Row("XMP / EXPO",
                    i.MemoryProfileOn == true
                        ? "Profil jest aktywny — pamięć pracuje powyżej prędkości bazowej (JEDEC)."
                        : i.MemoryProfileOn == false
                            ? "Pamięć pracuje z prędkością bazową. Jeśli kości są szybsze, włącz XMP / EXPO w UEFI."
                            : "Windows nie podał wystarczających danych o pamięci.",
                    i.MemoryProfileOn == true ? $"Profil włączony ({mts} MT/s)"
                        : i.MemoryProfileOn == false ? $"Prędkość bazowa ({mts} MT/s)" : "Nie odczytano"));
                // Relies on HasIntegratedGpu meaning Gpus holds at least one entry that
                // IsIntegrated accepts, otherwise First throws.
                Sections.Children.Add(Row("Zintegrowana grafika (iGPU)",
                    "Widać ją tylko, gdy procesor ma grafikę i jest włączona w UEFI. Komputer z kartą graficzną jej nie potrzebuje.",
                    i.HasIntegratedGpu ? "Jest: " + i.Gpus.First(PcInventory.IsIntegrated) : "Tylko karta graficzna"));
                Sections.Children.Add(Note(
                    "Integralność pamięci (VBS) to ustawienie Windows, nie BIOS-u — "
                    + "sprawdzisz ją w Więcej narzędzi → Stan zabezpieczeń."));
                break;
            }
            case 1:
            {
                PcInventory i = inv!;
                // With no module data only a note is shown, with no hero card and no rows.
                if (i.Memory.Count == 0)
                {
                    Sections.Children.Add(Note("Windows nie podał danych o modułach pamięci."));
                    break;
                }
                // Total capacity is shown without decimals and the noun is picked on the count,
                // e.g. two 16 GB modules give "32 GB · 2" followed by the plural form.
                Sections.Children.Add(Hero("Pamięć RAM",
                    $"{i.Memory.Sum(m => m.CapacityGb):0} GB · {i.Memory.Count} " + UiText.Translate(i.Memory.Count == 1 ? "kość" : "kości"),
                    i.Memory.Count >= 2 ? "Praca dwukanałowa możliwa." : "Jedna kość — druga taka sama zwykle podnosi 1% low."));
                foreach (RamModule m in i.Memory)
                {
                    // Falls back to a generic label when the slot name is empty. The detail line,
                    // comparing rated and current speed, appears only when a rated speed was
                    // reported.
                    Sections.Children.Add(Row(m.Slot.Length > 0 ? m.Slot : "Moduł",
                        string.Join(" · ", new[] { m.Maker, m.Part, $"{m.CapacityGb:0} GB", m.Generation }
                            .Where(s => s.Length > 0)),
                        m.ConfiguredMts > 0 ? $"{m.ConfiguredMts} MT/s" : "—",
                        m.RatedMts > 0
                            ? $"Bazowo (JEDEC) {m.RatedMts} MT/s · teraz {m.ConfiguredMts} MT/s"
                            : ""));
                }
                Sections.Children.Add(Note(
                    "Timingi i napięcia zmienia się w UEFI. OptiControl ich nie zapisuje — "
                    + "zła wartość może sprawić, że komputer nie wystartuje."));
                break;
            }
            case 2:
            {
                PcInventory i = inv!;
                List<string> facts = new() { $"{i.Cores} rdzeni / {i.Threads} wątków" };
                if (i.L3Mb > 0) facts.Add($"L3 {i.L3Mb} MB");
                // A case-insensitive substring test on the CPU name decides whether the
                // cache-stacking fact is added.
                if (i.CpuName.Contains("X3D", StringComparison.OrdinalIgnoreCase))
                    facts.Add("3D V-Cache");
                Sections.Children.Add(Hero("Procesor",
                    i.CpuName.Length > 0 ? i.CpuName : "Procesor",
                    string.Join(" · ", facts)));
                Sections.Children.Add(Row("Taktowanie bazowe",
                    "Wartość, którą podaje procesor. W grach pracuje szybciej (boost), " +
                    "zależnie od temperatury i zasilania.",
                    i.BaseMhz > 0 ? $"{i.BaseMhz} MHz" : "—"));
                Sections.Children.Add(Row("Rdzenie i wątki",
                    "Gry korzystają głównie z kilku szybkich rdzeni; więcej wątków pomaga przy nagrywaniu i streamie.",
                    $"{i.Cores} / {i.Threads}"));
                Sections.Children.Add(Note(
                    "Napięć i limitów procesora (PBO, Curve Optimizer) OptiControl nie zmienia — to ustawienia UEFI."));
                break;
            }
            default:
            {
                // The inventory may be null on this tab, so the name falls back to a translated
                // generic caption; the first non-integrated adapter is used when one exists.
                string gpuName = inv?.Gpus.FirstOrDefault(g => !PcInventory.IsIntegrated(g))
                    ?? UiText.Translate("Karta graficzna");
                Sections.Children.Add(Hero("Karta graficzna", gpuName,
                    "Zegary, obciążenie, temperatura, moc i wentylator z czujników karty. "
                    + "Odświeżane co 2 sekundy."));
                WrapPanel host = new();
                Sections.Children.Add(host);
                Sections.Children.Add(Note(
                    "Podkręcania, limitu mocy i sterowania wentylatorem OptiControl "
                    + "świadomie nie zmienia — zła wartość może spowodować "
                    + "niestabilność lub przegrzanie."));

                // Captures this build's generation for the first read and for every tick, so all
                // of them are ignored once Fill runs again.
                int mine = generation;
                // The first reading starts immediately instead of waiting for the first two-second
                // tick.
                Sensing = Sense(host, mine);
                // With silent checks only the single read above runs; no timer is created,
                // so the tiles keep that one reading.
                if (!classic.SilentChecks && !unloaded)
                {
                    // A DispatcherTimer raises Tick on the UI thread, so Sense can touch the tiles
                    // directly. The unloaded test above keeps a Fill that runs while off screen
                    // from starting polling.
                    gpuTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(2),
                    };
                    gpuTimer.Tick += (_, _) => Sensing = Sense(host, mine);
                    gpuTimer.Start();
                }
                break;
            }
        }
    }

    /// <summary>
    /// Reads the GPU sensors once. The generation check drops readings from a
    /// view that is no longer on screen.
    /// </summary>
    private async Task Sense(WrapPanel host, int mine)
    {
        try
        {
            // Same fallback as the inventory read: an injected GpuSensorReader if it yields a
            // task, otherwise the default read.
            IReadOnlyList<GpuSensors> sensors = await (classic.GpuSensorReader?.Invoke()
                ?? GpuSensors.ReadAsync(CancellationToken.None));
            // Checked after the await: if Fill ran meanwhile, host is no longer on the page and
            // the reading is discarded.
            if (mine != generation)
                return;
            // An empty result shows a single status tile instead of the sensor tiles.
            if (sensors.Count == 0)
            {
                TileText("Czujniki", UiText.Translate("Tylko karty NVIDIA"));
                return;
            }
            // Only the first card in the list is displayed.
            GpuSensors s = sensors[0];
            TileText("Zegar rdzenia", $"{s.CoreMhz} MHz");
            TileText("Zegar pamięci", $"{s.MemoryMhz} MHz");
            TileText("Obciążenie", $"{s.LoadPercent}%");
            TileText("Temperatura", $"{s.TemperatureC} °C");
            TileText("Moc", $"{s.PowerW:0} / {s.PowerLimitW:0} W");
            TileText("Wentylator", s.FanPercent is { } f ? f + "%" : "—");
            TileText("VRAM", $"{s.VramUsedGb:0.0} / {s.VramTotalGb:0.0} GB");
            TileText("Sterownik", s.Driver);

            // Finds the tile by its translated caption or creates it on first use, so tiles appear
            // in the order they are first written. The cast chain depends on Tile's layout: a
            // Border holding a StackPanel whose second child is the value TextBlock.
            void TileText(string caption, string text)
            {
                if (!tiles.TryGetValue(UiText.Translate(caption), out TextBlock? tile))
                    tile = (TextBlock)((StackPanel)((Border)Tile(host, caption)).Child).Children[1];
                tile.Text = text;
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException
            or System.ComponentModel.Win32Exception or TimeoutException)
        {
            // A failure from an outdated build is ignored just like a stale reading.
            if (mine != generation)
                return;
            // Reuses the status tile when it exists, otherwise creates it the same way TileText
            // does.
            if (!tiles.TryGetValue(UiText.Translate("Czujniki"), out TextBlock? status))
                status = (TextBlock)((StackPanel)((Border)Tile(host, "Czujniki")).Child).Children[1];
            status.Text = UiText.Translate("Nie odczytano");
        }
    }
}
