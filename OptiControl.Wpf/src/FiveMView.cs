/*
 * Builds a WPF page with three tabs for a game client: a session profile tab that lists processes
 * and starts or stops a game session through Classic, a network tab that samples one adapter's
 * traffic every second, and a measurement tab whose buttons copy console commands to the
 * clipboard. The chosen tab lives in a static field. Changing it stores the index and navigates
 * the shell to "fivem", and the constructor builds only the cards of the tab that field names.
 * FpsHistoryRow turns one FpsResult into ready-made display strings.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace OptiControl.Wpf;
public sealed class FiveMView : GlassPage
{
    /// <summary>
    /// Static, so the selected tab survives across page instances: 1 is network, 2 is measurements,
    /// and every other value builds the profile tab.
    /// </summary>
    static int section;
    /// <summary>
    /// Per-instance timer; only NetworkTab attaches a Tick handler, and Unloaded stops it.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Task of the first process refresh in the profile tab, exposed so callers can await it; it
    /// stays completed when another tab is built.
    /// </summary>
    internal Task Loading { get; private set; } = Task.CompletedTask;
    internal FiveMView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Optymalizacja / FiveM", "FiveM", "Profil pod FPS, kontrola transferu oraz pomiary w grze.");
        var tabs = new ListBox { Style = S("Segments"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new(0, 0, 0, 14) };
        foreach (var item in new[] { "Profil FPS", "Sieć i transfer", "Pomiary" }) tabs.Items.Add(new ListBoxItem { Content = T(item) });
        tabs.SelectedIndex = section;
        // SelectedIndex is -1 when the selection is cleared; Math.Max turns that into 0, the
        // profile tab.
        tabs.SelectionChanged += (_, _) => { section = Math.Max(0, tabs.SelectedIndex); Shell.Navigate("fivem"); };
        Add(tabs);
        if (section == 1) NetworkTab(); else if (section == 2) MeasureTab(); else ProfileTab();
        Unloaded += (_, _) => timer.Stop();
        WpfText.Translate(this);
    }

    void ProfileTab()
    {
        var games = new ComboBox { MinWidth = 360, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, DisplayMemberPath = nameof(ProcessRow.Display) };
        var found = Strong("Wykrywanie procesu gry…");
        var path = Mono("");
        games.SelectionChanged += (_, _) => path.Text = (games.SelectedItem as ProcessRow)?.Path ?? "";
        var background = new StackPanel();
        var plans = new ComboBox { MinWidth = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ItemTemplate = TranslatedItemTemplate() };
        try
        {
            // Reads the active plan id and selects the matching plan; if no listed plan has that
            // id, FirstOrDefault leaves nothing selected. A Win32Exception goes to the status line
            // and may leave the list partly filled.
            var active = Json.Decode<Guid>(new PowerTarget().Read());
            foreach (var plan in PowerTarget.Plans()) plans.Items.Add(plan);
            plans.SelectedItem = plans.Items.OfType<PowerPlan>().FirstOrDefault(p => p.Id == active);
        }
        catch (Win32Exception ex) { Status(ex.Message); }
        var useTimer = new CheckBox { Content = T("Timer 0,5 ms tylko na czas tej sesji (opcjonalnie)"), Margin = new(0, 10, 0, 0) };
        var sessionState = Strong(Classic.SessionText);
        Add(Card("Uruchom i wybierz grę", "Uruchom FiveM i wybierz proces gry. Nic się nie zmienia przed kliknięciem Start.", found, games, path,
            Buttons(Btn("Uruchom FiveM", () =>
            {
                try
                {
                    var launcher = FiveMClient.DefaultLauncher;
                    // When the default launcher path is missing, the user picks FiveM.exe;
                    // cancelling the dialog returns without any status message.
                    if (!File.Exists(launcher))
                    {
                        var dialog = new OpenFileDialog { Filter = "FiveM|FiveM.exe", Title = T("Wybierz zainstalowany klient FiveM") };
                        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
                        launcher = dialog.FileName;
                    }
                    FiveMClient.Launch(launcher);
                    Status("Uruchomiono klient. Po wejściu do gry odśwież procesy.");
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { Status(T("Nie uruchomiono FiveM: ") + ex.Message); }
            }, true), Btn("Odśwież procesy", Refresh))));
        // After Stop, the text still shows Classic.SessionText if the session reports itself
        // active; otherwise it shows the restored-state message.
        Add(Card("Profil sesji FPS", "Na czas gry: wyższy priorytet gry i wybrany plan zasilania. Po Stop lub wyjściu z gry wszystko wraca.",
            Muted("Plan zasilania na czas sesji", 12), plans, useTimer, sessionState,
            Buttons(Btn("Start profilu FiveM", async () =>
            {
                var game = games.SelectedItem as ProcessRow;
                var plan = plans.SelectedItem as PowerPlan;
                // Both a detected game and a plan are required; without them nothing is started
                // and the card says why.
                if (game is null || plan is null) { sessionState.Text = T("Najpierw wybierz wykryty proces gry i plan."); return; }
                // Refresh sets each checkbox's Tag to its ProcessRow, so ticked boxes map straight
                // back to the processes to lower.
                var chosen = background.Children.OfType<CheckBox>().Where(c=>c.IsChecked==true).Select(c=>(ProcessRow)c.Tag).ToArray();
                try
                {
                    await Classic.StartGameSessionFromShell(game, plan.Id, useTimer.IsChecked == true, chosen);
                    sessionState.Text = T(Classic.SessionText);
                }
                catch (InvalidOperationException ex) { sessionState.Text = T(ex.Message); }
            }, true), Btn("Stop i przywróć", async () => { await Classic.StopGameSessionFromShell(); sessionState.Text = T(Classic.SessionActive ? Classic.SessionText : "Sesja zakończona. Poprzedni stan przywrócony."); }))));
        Add(Card("Więcej czasu CPU dla gry", "Zaznacz programy, które mogą działać wolniej na czas gry (BelowNormal). Nie są zamykane.", new ScrollViewer { MaxHeight = 220, Content = background, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        Add(HeroCard("\uE9D9", "Sprawdź efekt", "Zmierz FPS przed i po włączeniu profilu, na tym samym serwerze i tej samej trasie.", Btn("Pomiar FPS", () => Shell.Navigate("fps"), true)));
        // Starts the first process scan without awaiting it, so the constructor returns while the
        // lists fill.
        Loading = Refresh();

        async Task Refresh()
        {
            try
            {
                // Enumerates processes on the thread pool; the await resumes on the UI thread,
                // where the combo box and checkboxes are filled.
                var list = await Task.Run(PriorityTarget.List);
                // Both lists are cleared so repeated refreshes do not duplicate entries; ticks on
                // background checkboxes are lost.
                games.Items.Clear(); background.Children.Clear();
                foreach (var p in list)
                {
                    // Game processes go to the combo box. Other names starting with "FiveM" are
                    // left out of the background list, so the client's own processes cannot be
                    // lowered; such a process appears in neither list.
                    if (FiveMClient.IsGameProcess(p.Name)) games.Items.Add(p);
                    else if (!p.Name.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase))
                        background.Children.Add(new CheckBox { Content = new TextBlock { Text = p.Display, Foreground = B("OptiText") }, Tag = p, Margin = new(0, 2, 0, 2) });
                }
                // Picking the first game fires SelectionChanged, which fills the path line.
                if (games.Items.Count > 0) games.SelectedIndex = 0;
                found.Text = games.Items.Count > 0 ? $"{T("Wykryto procesy gry: ")}{games.Items.Count}{T(". Wybierz właściwy PID.")}" : T("Brak procesu rozgrywki. Uruchom FiveM, wejdź do gry i odśwież. Launcher i przeglądarka klienta nie są procesem gry.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { found.Text = T("Nie udało się odczytać procesów: ") + ex.Message; }
        }
    }

    void NetworkTab()
    {
        var adapters = new ComboBox { MinWidth = 360, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, DisplayMemberPath = nameof(AdapterRow.Name) };
        var state = Strong("Wybierz kartę sieciową.");
        try { foreach (var a in DnsTarget.Adapters()) adapters.Items.Add(a); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { state.Text = ex.Message; }
        // The previous sample is shared by Sample and the selection handler; it is reset on
        // adapter change so a rate is never computed across two different adapters.
        AdapterSample? previous = null;
        adapters.SelectionChanged += (_, _) => { previous = null; Sample(); };
        // Selecting the first adapter triggers one immediate Sample, even when SilentChecks keeps
        // the timer off.
        if (adapters.Items.Count > 0) adapters.SelectedIndex = 0;
        timer.Tick += (_, _) => Sample();
        if (!Classic.SilentChecks) timer.Start();
        // Unload stops the timer; a page loaded again samples again.
        Loaded += (_, _) => { if (!Classic.SilentChecks) timer.Start(); };
        Add(Card("Transfer na żywo", "Bieżący ruch sieciowy wybranej karty, odświeżany co sekundę.", adapters, state));
        var host = new TextBox { MinWidth = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, ToolTip = T("IP lub nazwa hosta serwera, bez portu i cfx.re/join/…") };
        var result = Mono(T("Pomiar rozpocznie się dopiero po kliknięciu."));
        Add(Card("Opóźnienie połączenia", "Ping do adresu serwera. Ping w grze sprawdzisz komendą cl_drawperf.", Muted("Adres serwera", 12), host, result,
            Buttons(Btn("Wykonaj 8 prób ICMP", () => Classic.WorkFromShell(async () => result.Text = await NetworkProbe.Measure(host.Text), "Pomiar ICMP zakończony."), true))));
        // Sets the section to 2 before navigating, so the page opens on the measurement tab.
        Add(Card("Przepustowość a FPS", "Szybsze łącze pomaga tylko przy pobieraniu. FPS zależy głównie od CPU i GPU.",
            Buttons(Btn("Pomiary w FiveM", () => { section = 2; Shell.Navigate("fivem"); }),
            Btn("Ustawienia DNS", () => Shell.Navigate("network")))));
        void Sample()
        {
            if (adapters.SelectedItem is not AdapterRow row) return;
            // On a failed read, previous is cleared, so the next good read starts a fresh pair
            // instead of spanning the gap.
            try
            {
                var current = AdapterSample.Read(row.Id);
                // Between gets null as the previous sample right after a selection, so the first
                // tick shows "collecting" and rates appear from the second tick on.
                var rate = AdapterRate.Between(previous, current);
                previous = current;
                // Converts bits per second to megabits, e.g. 1_000_000_000 gives "1000 Mb/s"; zero
                // or a negative value shows "no reading".
                var link = current.LinkBitsPerSecond > 0 ? $"{current.LinkBitsPerSecond / 1_000_000d:F0} Mb/s" : T("brak odczytu");
                state.Text = T("Połączenie karty: ") + link + "\n" + (rate is null ? T("Zbieranie kolejnej próbki…") : T("Pobieranie: ") + $"{rate.DownloadMbps:F2} Mb/s\n" + T("Wysyłanie: ") + $"{rate.UploadMbps:F2} Mb/s") + "\n" + T("Zakres: cały interfejs, wszystkie aplikacje.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { previous = null; state.Text = T("Odczyt sieci niedostępny: ") + ex.Message; }
        }
    }

    void MeasureTab()
    {
        // Local factory: the button's label is the command itself, and a click copies it. Only
        // COMException and InvalidOperationException from the clipboard are caught; other
        // exceptions propagate.
        Button Copy(string command) => Btn(command, () =>
        {
            try { System.Windows.Clipboard.SetText(command); Status(T("Skopiowano. Wklej ręcznie do konsoli F8 FiveM: ") + command); }
            catch (Exception ex) when (ex is COMException or InvalidOperationException) { Status(T("Nie skopiowano: ") + ex.Message); }
        });
        Add(Card("FPS i połączenie w grze", "Kliknij, aby skopiować komendę, i wklej ją w konsoli F8 FiveM.",
            Buttons(Copy("cl_drawperf true"), Copy("cl_drawperf false"), Copy("netgraph true"), Copy("netgraph false"))));
        Add(Card("Zasoby i przycięcia", "Komendy konsoli F8 do sprawdzenia zasobów i pamięci gry.",
            Buttons(Copy("resmon true"), Copy("resmon false"), Copy("strmem true"), Copy("strmem false"))));
        Add(Card("Krótki profil klatek", "Profiler FiveM pokazuje skrypty, które obciążają procesor.",
            Buttons(Copy("profiler record 500"), Copy("profiler status"), Copy("profiler view"))));
        Add(HeroCard("\uE9D9", "Porównanie przed / po", "Zmierz FPS 3 razy na tej samej trasie przed i po zmianie, potem porównaj serie.",
            Btn("Pomiar FPS", () => Shell.Navigate("fps"), true)));
    }
}

/// <summary>
/// Immutable row: every display string is computed once in the constructor from the result.
/// </summary>
public sealed class FpsHistoryRow
{
    public FpsHistoryRow(FpsResult r) { Result = r;
    Title = r.Process + (r.Scenario.Length > 0 ? " · " + r.Scenario : "");
    // Only the first line of Configuration is shown, and null counts as empty; e.g. "GPU X\r\nCPU
    // Y" gives "GPU X".
    var game = (r.Configuration ?? "").Split(['\r', '\n'])[0];
    // The stored UTC time is shown in local time. The game segment is added only when that first
    // line is non-empty.
    Subtitle = $"{r.Utc.ToLocalTime():yyyy-MM-dd HH:mm} · {r.DurationSeconds:F0} s · {r.Frames} {UiText.Translate("klatek")}{(game.Length > 0 ? " · " + game : "")} · P99 {r.P99Ms:F2} ms";
    Tail = UiText.Translate(r.TailDescription);
    Fps = $"{r.AverageFps:F0} FPS";
    Low = $"1% low {r.Low1Percent:F0}";}
    public FpsResult Result { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public string Tail { get; }
    public string Fps { get; }
    public string Low { get; }
    /// <summary>
    /// A one-line summary without the frame count or P99: local time, process, average FPS, and the
    /// scenario only when it is non-empty.
    /// </summary>
    public override string ToString() => $"{Result.Utc.ToLocalTime():yyyy-MM-dd HH:mm} · {Result.Process} · {Result.AverageFps:F0} FPS{(Result.Scenario.Length > 0 ? " · " + Result.Scenario : "")}";
}
