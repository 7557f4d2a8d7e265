/*
 * Builds a page of crosshair-overlay tools with one section per tab: the static Tab index decides
 * which single section the constructor builds, and picking another segment stores the index and
 * navigates the shell to this same page so it is rebuilt. Each section reads the live crosshair
 * settings through Classic and hands changes back as a JSON-copied settings object before applying
 * or saving. The nested PixelEditor keeps a sight as a flat, row-major array of packed ARGB ints
 * and mirrors it into a WriteableBitmap; the left mouse button paints and the right one erases.
 * Profiles are stored as a name-keyed JSON dictionary in the data directory, while the color
 * section passes a matrix to Classic and the eDPI section only computes a number.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace OptiControl.Wpf;

/// <summary>Narzędzia Nakładki: własny wzór celownika, filtry i profile, trening, kolory i czułość.</summary>
public sealed partial class OverlayToolsView : GlassPage
{
    /// <summary>
    /// Static, so the chosen tab survives the page being recreated by navigation.
    /// </summary>
    internal static int Tab;
    /// <summary>
    /// The order of the labels must match the case numbers of the switch in the constructor.
    /// </summary>
    private static readonly string[] Tabs = ["Edytor 2D", "Lista programów", "Profile celownika", "Trening", "Kolory i czułość"];

    internal OverlayToolsView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Główne / Nakładka / Narzędzia", "Narzędzia nakładki", "Własny wzór celownika, gdzie ma być widoczny, zapisane profile, trening celowania i kolor pulpitu.");
        var tabs = new ListBox { Style = S("Segments"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        foreach (var item in Tabs) tabs.Items.Add(new ListBoxItem { Content = T(item) });
        tabs.SelectedIndex = Math.Clamp(Tab, 0, Tabs.Length - 1);
        // SelectedIndex is -1 when the selection is cleared, and Math.Max turns that into the
        // editor tab; navigating rebuilds the whole page rather than swapping content in place.
        tabs.SelectionChanged += (_, _) => { Tab = Math.Max(0, tabs.SelectedIndex); shell.Navigate("overlay-tools"); };
        Add(tabs);
        // Only the chosen section is built, so the other sections' controls and handlers do not
        // exist until their tab is picked.
        switch (Tab)
        {
            case 1: Filter(); break;
            case 2: Profiles(); break;
            case 3: Training(); break;
            case 4: Colors(); break;
            default: Editor(); break;
        }
        Add(Buttons(Btn("← Wróć do Nakładki", () => shell.Navigate("addons"))));
        // Runs last, once the whole tree built above is in place.
        WpfText.Translate(this);
    }

    /// <summary>
    /// Returns the live settings object, so edits made through it (as the filter section does)
    /// change state before anything is applied.
    /// </summary>
    private CrosshairSettings Settings => Classic.CrosshairSettingsForShell;

    private void Editor()
    {
        var sights = Classic.CrosshairSightsForShell;
        // Picks the sight named in the settings, ignoring case, and falls back to the first sight,
        // so the list is expected to hold at least one entry.
        var source = sights.FirstOrDefault(s => string.Equals(s.Name, Settings.SelectedSight, StringComparison.OrdinalIgnoreCase)) ?? sights[0];
        // The editor works on a clone, so drawing leaves the catalog entry untouched until Save
        // writes the result back.
        var editor = new PixelEditor(source.Clone(null!));
        var readout = Mono("X=— Y=—");
        // Unpacks the packed ARGB int one byte at a time; 0xFF00FF00 reads as A:255 R:0 G:255 B:0,
        // and the & 255 also discards the sign bits of a negative int.
        editor.CursorMoved += (x, y, argb) => readout.Text = $"X={x} Y={y} · A:{(argb >> 24) & 255} R:{(argb >> 16) & 255} G:{(argb >> 8) & 255} B:{argb & 255}";
        // Built-in sights get a "-Custom" suffix because Save refuses to overwrite a built-in
        // name.
        var name = new TextBox { Text = source.IsBuiltIn ? source.Name + "-Custom" : source.Name, Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        var tools = new StackPanel();
        // Each pen slider replaces one byte of the packed pen: the mask clears that channel and
        // the shifted value fills it, so R=200 turns 0xFF00FF00 into 0xFFC8FF00.
        SliderRow(tools, "Pióro R", 0, 255, 0, v => editor.Pen = (editor.Pen & ~(0xFF << 16)) | (v << 16));
        SliderRow(tools, "Pióro G", 0, 255, 255, v => editor.Pen = (editor.Pen & ~(0xFF << 8)) | (v << 8));
        SliderRow(tools, "Pióro B", 0, 255, 0, v => editor.Pen = (editor.Pen & ~0xFF) | v);
        // Opacity goes into the top byte; values of 128 and above make the int negative, which the
        // byte masks used for reading handle.
        SliderRow(tools, "Pióro A (krycie)", 0, 255, 255, v => editor.Pen = (editor.Pen & 0x00FFFFFF) | (v << 24));
        // Resizing keeps the grid square (size × size) and keeps the old drawing centred.
        SliderRow(tools, "Rozmiar siatki", 8, 64, source.Width, size => editor.Resize(size));
        // Sets how many screen pixels one sight pixel takes; the Cell setter lays the control out
        // again.
        SliderRow(tools, "Powiększenie", 4, 20, 10, v => editor.Cell = v);
        tools.Children.Add(Muted("Nazwa dla „Zapisz jako”", 12));
        tools.Children.Add(name);

        var editorRow = new Grid();
        editorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
        left.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(18, 20, 26)), CornerRadius = new CornerRadius(10), Padding = new Thickness(8), Child = editor, HorizontalAlignment = HorizontalAlignment.Left });
        left.Children.Add(readout);
        editorRow.Children.Add(left);
        Grid.SetColumn(tools, 1);
        editorRow.Children.Add(tools);

        // Cleans the name (blank becomes "Custom-Sight", longer names are cut to 40 characters),
        // replaces a custom sight of the same name ignoring case or appends a new one, writes the
        // catalog, then selects the sight in a settings copy with UseSightImage on, applies that
        // copy and stores it as a preset under the same name.
        void Save(string target)
        {
            var clean = string.IsNullOrWhiteSpace(target) ? "Custom-Sight" : target.Trim();
            if (clean.Length > 40) clean = clean[..40];
            var sketch = editor.Export(clean);
            var index = sights.FindIndex(s => string.Equals(s.Name, clean, StringComparison.OrdinalIgnoreCase));
            // Checked before the list or any file is touched, so a blocked save changes nothing.
            if (index >= 0 && sights[index].IsBuiltIn) { Status(T("Wbudowanego wzoru nie nadpisujemy — użyj „Zapisz jako” z inną nazwą.")); return; }
            if (index >= 0) sights[index] = sketch; else sights.Add(sketch);
            try
            {
                CrosshairSightCatalog.SaveSights(Classic.DataDirectory, sights);
                // The JSON round trip yields a separate object, so setting SelectedSight does not
                // alter the live settings before the apply call.
                var next = Json.Decode<CrosshairSettings>(Json.Encode(Settings))!;
                next.SelectedSight = clean; next.UseSightImage = true;
                Classic.ApplyCrosshairFromShell(next);
                Classic.SaveCrosshairPresetFromShell(clean, next);
                Status(T("Zapisano wzór celownika: ") + clean);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { Status(ex.Message); }
        }
        // "Zapisz" overwrites a custom sight under its own name but saves a built-in one under the
        // text box name; "Zapisz jako" always uses the text box name.
        Add(Card("Edytor wzoru celownika", "Lewy przycisk myszy rysuje piórem, prawy wymazuje. Zielone linie to środek ekranu. Zapisany wzór od razu trafia do nakładki.", [
            editorRow,
            Buttons(Btn("Wyczyść siatkę", editor.Clear), Btn("Zapisz", () => Save(source.IsBuiltIn ? name.Text : source.Name), true), Btn("Zapisz jako", () => Save(name.Text)))]));
    }

    private void Filter()
    {
        var list = new StackPanel();
        // Filter edits are made directly on the live settings; this then applies a JSON copy and
        // also stores it as the "Default-Filter" preset.
        void ApplyMode()
        {
            var snapshot = Json.Decode<CrosshairSettings>(Json.Encode(Settings))!;
            try { Classic.ApplyCrosshairFromShell(snapshot); Classic.SaveCrosshairPresetFromShell("Default-Filter", snapshot); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { Status(ex.Message); }
        }
        void Refresh()
        {
            list.Children.Clear();
            // Iterates a copy of the list, and each row's button captures its own entry p.
            foreach (var p in Settings.FilteredProcesses.ToList())
            {
                var row = Row(p, "", Btn("Usuń", () =>
                {
                    var norm = CrosshairSettings.NormalizeProcessName(p);
                    // Removes every entry that normalizes to the same name, ignoring case, so
                    // duplicates that differ only in case or spelling form go together.
                    Settings.FilteredProcesses.RemoveAll(x => string.Equals(CrosshairSettings.NormalizeProcessName(x), norm, StringComparison.OrdinalIgnoreCase));
                    ApplyMode(); Refresh();
                }), "");
                list.Children.Add(row);
            }
            if (Settings.FilteredProcesses.Count == 0) list.Children.Add(Muted("Lista jest pusta."));
        }

        var mode = new ListBox { Style = S("Segments"), HorizontalAlignment = HorizontalAlignment.Left };
        mode.Items.Add(new ListBoxItem { Content = T("Ukrywaj w tych programach") });
        mode.Items.Add(new ListBoxItem { Content = T("Pokazuj tylko w tych programach") });
        // Index 1 means whitelist mode ("show only in these programs"); index 0 hides the overlay
        // in the listed programs.
        mode.SelectedIndex = Settings.WhitelistMode ? 1 : 0;
        mode.SelectionChanged += (_, _) => { Settings.WhitelistMode = mode.SelectedIndex == 1; ApplyMode(); };

        var running = new ComboBox { MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
        void FillRunning()
        {
            running.Items.Clear();
            foreach (var process in Process.GetProcesses())
            {
                // Only processes with a main window are listed; a process whose properties cannot
                // be read is skipped, and each Process object is disposed.
                using (process) try { if (process.MainWindowHandle != IntPtr.Zero) running.Items.Add(process.ProcessName + ".exe"); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            // Several processes can share one name, so names are made unique ignoring case and
            // sorted before the combo box is refilled.
            var names = running.Items.Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            running.Items.Clear();
            foreach (var n in names) running.Items.Add(n);
            if (running.Items.Count > 0) running.SelectedIndex = 0;
        }
        FillRunning();
        // Ignores empty names and names already on the list after normalization, then stores the
        // normalized name with ".exe" appended.
        void Add2(string? raw)
        {
            var norm = CrosshairSettings.NormalizeProcessName(raw);
            if (norm.Length == 0 || Settings.FilteredProcesses.Any(p => string.Equals(CrosshairSettings.NormalizeProcessName(p), norm, StringComparison.OrdinalIgnoreCase))) return;
            Settings.FilteredProcesses.Add(norm + ".exe"); ApplyMode(); Refresh();
        }
        var manual = new TextBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        Add(Card("Gdzie ma być widoczny celownik", "Celownik sprawdza aktywne okno (GetForegroundWindow) i chowa się albo pokazuje według listy.", [
            mode, Muted("Uruchomione programy z oknem", 12), running,
            Buttons(Btn("Dodaj do listy", () => Add2(running.SelectedItem as string), true), Btn("Odśwież", FillRunning), Btn("Wskaż plik .exe…", () =>
            {
                var d = new Microsoft.Win32.OpenFileDialog { Filter = "Program|*.exe" };
                // Only the file name is kept, because entries are compared by process name, not by
                // path.
                if (d.ShowDialog(Window.GetWindow(this)) == true) Add2(System.IO.Path.GetFileName(d.FileName));
            })),
            Muted("Albo wpisz nazwę procesu", 12), manual,
            Buttons(Btn("Dodaj wpisany", () => { Add2(manual.Text); manual.Text = ""; }))]));

        Refresh();
        Add(Card("Lista programów", "", [list, Buttons(Btn("Przywróć domyślną listę", () =>
        {
            // Replaces the whole list with five default names, then applies the change and shows
            // the new list.
            Settings.FilteredProcesses = ["explorer.exe", "discord.exe", "chrome.exe", "obs64.exe", "photoshop.exe"];
            ApplyMode(); Refresh();
        }))]));
    }

    private void Profiles()
    {
        var file = System.IO.Path.Combine(Classic.DataDirectory, "crosshair-presets.json");
        var profiles = new Dictionary<string, CrosshairSettings>(StringComparer.OrdinalIgnoreCase);
        // The decoded dictionary is copied into one with a case-insensitive comparer so profile
        // names match regardless of case; if reading or parsing fails, the list stays empty and
        // the error goes to the status line.
        try { if (File.Exists(file)) profiles = new Dictionary<string, CrosshairSettings>(Json.Decode<Dictionary<string, CrosshairSettings>>(File.ReadAllText(file)) ?? new Dictionary<string, CrosshairSettings>(), StringComparer.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { Status(ex.Message); }
        var list = new StackPanel();
        var name = new TextBox { Text = T("Mój celownik"), Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        // Writes the whole dictionary back to the file and then redraws the list.
        void Save() { File.WriteAllText(file, Json.Encode(profiles)); Rerender(); }
        void Rerender()
        {
            list.Children.Clear();
            // Rows are sorted by profile name.
            foreach (var (key, s) in profiles.OrderBy(p => p.Key))
            {
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                actions.Children.Add(Btn("Wczytaj", () =>
                {
                    // Validates before applying and applies a JSON copy, so later changes to the
                    // live settings do not alter the stored profile.
                    try { s.Validate(); Classic.ApplyCrosshairFromShell(Json.Decode<CrosshairSettings>(Json.Encode(s))!); Status(T("Wczytano profil celownika: ") + key); }
                    catch (ArgumentException ex) { Status(T(ex.Message)); }
                }, true));
                var del = Btn("Usuń", () => { profiles.Remove(key); Save(); }); del.Margin = new Thickness(8, 0, 0, 0);
                actions.Children.Add(del);
                list.Children.Add(Row(key, $"{s.SelectedSight} · {T("rozmiar")} {s.Size} · {T("skala")} {s.ScalePercent}% · {T("skrót")} {s.ToggleHotkey}", actions, ""));
            }
            if (profiles.Count == 0) list.Children.Add(Muted("Brak zapisanych profili."));
        }

        Add(Card("Profile celownika", "Pełna konfiguracja celownika (wzór, kolor, skala, przesunięcie, tryby i lista programów) w Data/crosshair-presets.json.", [
            Muted("Nazwa", 12), name,
            Buttons(Btn("Zapisz obecne ustawienia jako profil", () =>
            {
                // The length check uses the untrimmed text, while the key is trimmed; an existing
                // profile of the same name (ignoring case) is overwritten.
                if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Length > 40) { Status(T("Nazwa: 1–40 znaków.")); return; }
                profiles[name.Text.Trim()] = Json.Decode<CrosshairSettings>(Json.Encode(Settings))!;
                try { Save(); Status(T("Profil celownika zapisany.")); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status(ex.Message); }
            }, true)),
            list]));
        Rerender();
    }

    private void Training()
    {
        // Only "Mieszany" is translated, so the start handler passes the fixed untranslated word
        // for index 2 and the item text for the other modes.
        var mode = Combo(["Flick", "Tracking", T("Mieszany")], 0, "Tryb treningu");
        // The duration items are ints, which the start handler casts back to get seconds.
        var duration = Combo([30, 60, 90], 1, "Czas treningu");
        var level = Combo([T("Łatwy"), T("Średni"), T("Trudny")], 1, "Poziom");
        Add(Card("Trening celowania", "Pełnoekranowe ćwiczenie celowania: Flick (szybkie trafienia), Tracking (śledzenie) albo Mieszany. Esc kończy trening.", [
            Muted("Tryb", 12), mode, Muted("Czas (s)", 12), duration, Muted("Poziom", 12), level,
            Buttons(Btn("Rozpocznij trening", () => Classic.StartTrainerFromShell(mode.SelectedIndex == 2 ? "Mieszany" : (string)mode.SelectedItem!, (int)duration.SelectedItem!, level.SelectedIndex), true))]));
    }

    private void Colors()
    {
        var state = Strong("Efekt jest wyłączony, dopóki go nie zastosujesz.");
        // These locals are captured by the slider callbacks and read by the apply button when it
        // is clicked.
        var sat = 100; var warm = 0; var bright = 100;
        var stack = new StackPanel();
        var satS = SliderRow(stack, "Nasycenie %", 0, 200, sat, v => sat = v);
        var warmS = SliderRow(stack, "Ocieplenie", -100, 100, warm, v => warm = v);
        var brightS = SliderRow(stack, "Jasność %", 50, 150, bright, v => bright = v);
        // Presets only move the sliders and update the hint text; nothing reaches the desktop
        // until "Zastosuj kolor" is clicked.
        var presets = Buttons([.. new (string name, int s, int w, int br)[] {
            ("Neutralny", 100, 0, 100), ("Żywy", 135, 0, 100), ("Ciepły wieczór", 100, 35, 95), ("Chłodny kontrast", 115, -20, 105), ("Widoczność w cieniach", 125, 10, 112) }.Select<(string name, int s, int w, int br),UIElement>(
            p => Btn(p.name, () => { satS.Value = p.s; warmS.Value = p.w; brightS.Value = p.br; state.Text = T("Wybrano: ") + T(p.name) + T(". Kliknij „Zastosuj kolor”."); }))]);
        // Percent values are passed as fractions, for example saturation 135 → 1.35, warmth 35 →
        // 0.35, brightness 95 → 0.95; passing null restores the previous color.
        Add(Card("Kolor całego pulpitu", "Nasycenie, ciepło i jasność całego obrazu (Windows Magnification API). Cofane przy zamknięciu aplikacji i w Historii.", [
            presets, stack, state,
            Buttons(Btn("Zastosuj kolor", async () => { try { await Classic.ApplyDesktopColorFromShell(DesktopColorTarget.Matrix(sat / 100d, warm / 100d, bright / 100d)); state.Text = T("Efekt zastosowany i odczytany kontrolnie."); } catch (ArgumentException ex) { state.Text = T(ex.Message); } }, true),
            Btn("Przywróć poprzedni kolor", async () => { await Classic.ApplyDesktopColorFromShell(null); state.Text = T("Przywrócono stan sprzed efektu."); }))]));

        // Invalid input keeps the last accepted value, so the result always shows the most recent
        // valid pair.
        var dpi = 800; var sens = 1.0;
        var result = Strong("eDPI: 800");
        var dpiBox = new TextBox { Text = "800", Width = 120 }; var sensBox = new TextBox { Text = "1", Width = 120 };
        void Compute()
        {
            // Only DPI values from 50 to 32000 are accepted.
            if (int.TryParse(dpiBox.Text, out var d) && d is >= 50 and <= 32000) dpi = d;
            // A comma is turned into a dot and parsed with the invariant culture, so "0,5" and
            // "0.5" both give 0.5; with 800 DPI this shows eDPI 400.00.
            if (double.TryParse(sensBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) && s is > 0 and <= 100) sens = s;
            result.Text = $"eDPI: {dpi * sens:F2} · " + T("porównuj tylko w tej samej grze");
        }
        dpiBox.TextChanged += (_, _) => Compute(); sensBox.TextChanged += (_, _) => Compute();
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (label, box) in new[] { ("DPI myszy", dpiBox), ("Czułość w grze", sensBox) })
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            cell.Children.Add(Muted(label, 12)); cell.Children.Add(box); row.Children.Add(cell);
        }
        Add(Card("Kalkulator czułości (eDPI)", "eDPI = DPI × czułość w grze. Nie zmienia ustawień myszy.", [row, result]));
    }

    // Własny wzór celownika
    private sealed partial class PixelEditor : Grid
    {
        /// <summary>
        /// Pixels are row-major (index y*Width+x), and an alpha of 0 marks an empty cell.
        /// </summary>
        private CrosshairSight sight;
        /// <summary>
        /// Replaced by a new bitmap on every Rebuild, since its size must match the sight's size.
        /// </summary>
        private System.Windows.Media.Imaging.WriteableBitmap bitmap = null!;
        private readonly Image image;
        private readonly Canvas axes;
        private int cell;
        public int Pen { get; set; }
        public event Action<int, int, int>? CursorMoved;
        /// <summary>
        /// Setting Cell relays out the control straight away so the grid and the axes follow the
        /// new zoom.
        /// </summary>
        public int Cell { get => cell; set { cell = value; Layout(); } }

        public void Resize(int size)
        {
            var next = new CrosshairSight { Name = sight.Name, Width = size, Height = size, Pixels = new int[size * size] };
            // Integer division centres the old drawing: 16→24 gives offset 4, 24→16 gives −4 and
            // drops the border pixels, and 16→17 gives 0.
            int offsetX = (size - sight.Width) / 2, offsetY = (size - sight.Height) / 2;
            for (int y = 0; y < sight.Height; y++)
                for (int x = 0; x < sight.Width; x++)
                {
                    int nx = x + offsetX, ny = y + offsetY;
                    if (nx >= 0 && ny >= 0 && nx < size && ny < size) next.Pixels[ny * size + nx] = sight.Pixels[y * sight.Width + x];
                }
            sight = next; Rebuild();
        }

        public void Clear() { Array.Clear(sight.Pixels); Rebuild(); }

        public CrosshairSight Export(string name) => sight.Clone(name);

        private void Rebuild()
        {
            // If the array does not match the sight's size, the drawing is reset to a blank one of
            // the right length.
            if (sight.Pixels.Length != sight.Width * sight.Height) sight.Pixels = new int[sight.Width * sight.Height];
            // Bgra32 stores bytes as B,G,R,A, which is how a 0xAARRGGBB int lies in little-endian
            // memory, so pixel ints can be written directly.
            bitmap = new System.Windows.Media.Imaging.WriteableBitmap(sight.Width, sight.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            for (int i = 0; i < sight.Pixels.Length; i++) WritePixel(i % sight.Width, i / sight.Width);
            image.Source = bitmap;
            Layout();
        }

        private void Layout()
        {
            // The control is sized to sight size × cell, and the two axis lines are redrawn
            // through its centre.
            Width = sight.Width * cell; Height = sight.Height * cell;
            axes.Children.Clear();
            var brush = new SolidColorBrush(Color.FromArgb(160, 34, 197, 94));
            axes.Children.Add(new Line { X1 = Width / 2, X2 = Width / 2, Y1 = 0, Y2 = Height, Stroke = brush, StrokeThickness = 1 });
            axes.Children.Add(new Line { X1 = 0, X2 = Width, Y1 = Height / 2, Y2 = Height / 2, Stroke = brush, StrokeThickness = 1 });
        }

        private void WritePixel(int x, int y)
        {
            int argb = sight.Pixels[y * sight.Width + x];
            // Empty pixels show as a checkerboard of two dark shades chosen by the parity of x+y;
            // only the display changes, not the stored value.
            int color = ((argb >> 24) & 255) == 0 ? ((x + y) % 2 == 0 ? unchecked((int)0xFF23262E) : unchecked((int)0xFF1C1E25)) : argb;
            // Writes one pixel with a stride of 4 bytes, because the rectangle is a single pixel
            // wide.
            bitmap.WritePixels(new System.Windows.Int32Rect(x, y, 1, 1), new[] { color }, 4, 0);
        }

        private void Paint(System.Windows.Input.MouseEventArgs e)
        {
            // Dividing by cell gives grid coordinates, and the int cast truncates toward zero, so
            // positions slightly left of or above the grid still map to column or row 0.
            var p = e.GetPosition(this); int x = (int)(p.X / cell), y = (int)(p.Y / cell);
            if (x < 0 || y < 0 || x >= sight.Width || y >= sight.Height) return;
            // If both buttons are held, the left button wins and paints.
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) { sight.Pixels[y * sight.Width + x] = Pen; WritePixel(x, y); }
            else if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed) { sight.Pixels[y * sight.Width + x] = 0; WritePixel(x, y); }
            // Fires on every move, even without a button held, so the readout follows the hover
            // position.
            CursorMoved?.Invoke(x, y, sight.Pixels[y * sight.Width + x]);
        }

        private void OnMouseMoved(object sender, System.Windows.Input.MouseEventArgs e) => Paint(e);

        private void OnMousePressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move events coming while a stroke is dragged off the
            // control, until the release handler lets go.
            CaptureMouse();
            Paint(e);
        }

        private void OnMouseReleased(object sender, System.Windows.Input.MouseButtonEventArgs e) => ReleaseMouseCapture();
    }
}
