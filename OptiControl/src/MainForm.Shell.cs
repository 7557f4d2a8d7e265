using System.ComponentModel;
using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// Parts of the window's shell and of its main pages: operation reporting (Show, Confirm,
/// SetBusy, RunSafe, StartOperation), the FiveM process lists, the FPS overlay state, the cockpit
/// cards (PC check, quick cleanup), debloat restore, the installed-programs view (InstalledAppsView) and the
/// process reload of the startup view (jq).
/// </summary>
public sealed partial class MainForm
{
    // ---- Operations of the window
    /// <summary>How an operation reported with Show ended.</summary>
    internal enum OperationPhase { Done, Error }

    /// <summary>Reports an outcome in the status line and through the toast or dialog of the window.</summary>
    private void Show(string subject, string detail, OperationPhase phase)
    {
        var text = UiText.Translate(subject) + " — " + UiText.Translate(detail);
        status.Text = (phase == OperationPhase.Error ? "⚠ " : "✔ ") + text;
        NotifyOperation(text, phase == OperationPhase.Error);
    }

    /// <summary>
    /// Asks before a change. Without typed it is a Yes/No question with No as the default; with
    /// typed the user must type that word before the confirming button unlocks, and Enter never
    /// confirms. Silent checks always decline.
    /// </summary>
    private bool Confirm(string title, string message, string? typed = null)
    {
        if (SilentChecks) return false;
        if (typed is null)
            return NativeDialog.Show(DialogOwner, UiText.Translate(message), UiText.Translate(title), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        using var dialog = new Form
        {
            Text = UiText.Translate(title), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(560, 290), Padding = new Padding(22),
            BackColor = UiTheme.Canvas, ForeColor = UiTheme.Text, Font = UiFont(10f)
        };
        var text = new Label { Dock = DockStyle.Fill, UseMnemonic = false, Text = UiText.Translate(message) + "\r\n\r\n" + UiText.Translate("Aby potwierdzić, wpisz: ") + typed };
        var input = new TextBox { Dock = DockStyle.Bottom, BackColor = UiTheme.Panel, ForeColor = UiTheme.Text, BorderStyle = BorderStyle.FixedSingle, AccessibleName = UiText.Translate("Słowo potwierdzenia") };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
        var cancel = new NativeButton { Text = UiText.Translate("Anuluj"), DialogResult = DialogResult.Cancel, Width = 120, Height = 38 };
        var accept = new NativeButton { Text = typed, DialogResult = DialogResult.OK, Width = 150, Height = 38, Primary = true, Danger = true, Enabled = false };
        input.TextChanged += (_, _) => accept.Enabled = input.Text.Trim() == typed;
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(accept);
        // Docked controls lay out from the last added: the buttons take the bottom edge, the
        // input sits above them and the text fills the rest.
        dialog.Controls.Add(text);
        dialog.Controls.Add(input);
        dialog.Controls.Add(buttons);
        dialog.CancelButton = cancel;
        dialog.Shown += (_, _) => input.Select();
        return dialog.ShowDialog(DialogOwner) == DialogResult.OK && input.Text.Trim() == typed;
    }

    /// <summary>
    /// Marks the window busy around work that reports by itself: buttons ignore clicks and the
    /// page is disabled. Clearing it shows a page asked for in the meantime.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        body.Enabled = !value;
        UseWaitCursor = value;
        if (value) return;
        RefreshModeStatus();
        if (pendingPage != null) { var next = pendingPage; pendingPage = null; ShowPage(next); }
    }

    /// <summary>Runs a step that shows its own result; a failure goes to the status line and the error dialog.</summary>
    private async Task RunSafe(Func<Task> action)
    {
        if (busy) return;
        SetBusy(true);
        try { await action(); }
        catch (Exception error)
        {
            status.Text = "⚠ " + error.Message;
            NotifyOperation(error.Message, true);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Runs a session step as one window operation with its progress text in the status line;
    /// afterwards the session line of the page shows whether a session is active.
    /// </summary>
    private async void StartOperation(string title, string progress, bool background, Func<Task> action)
    {
        var running = Work(action, UiText.Translate(title) + ": " + UiText.Translate("operacja zakończona."), background);
        if (busy) status.Text = "⏳ " + UiText.Translate(progress);
        await running;
        if (sessionStatus is { IsDisposed: false } label)
            label.Text = session?.Active == true ? "Aktywna sesja: " + session.Name : "Brak aktywnej sesji.";
    }

    /// <summary>
    /// Runs work off the UI thread as one window operation; the text it returns is the success
    /// message. Null when the window was busy and nothing ran, or when the work failed.
    /// </summary>
    private async Task<string?> Work(Func<string> action)
    {
        string? message = null;
        Exception? failure = null;
        await Work(async () =>
        {
            try { message = await Task.Run(action); }
            catch (Exception error) { failure = error; throw; }
        }, "", background: true);
        if (failure is not null) NotifyOperation(failure.Message, true);
        else if (message is not null) { status.Text = "✔ " + message; NotifyOperation(message, false); }
        return failure is null ? message : null;
    }

    /// <summary>Opens a URI or folder through the Windows shell; false, with the reason in the status line, when it fails.</summary>
    private bool OpenShellTarget(string target, string failure)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception error) when (error is Win32Exception or FileNotFoundException or InvalidOperationException)
        {
            status.Text = UiText.Translate(failure) + error.Message;
            return false;
        }
    }

    // ---- Debloat
    /// <summary>The Microsoft Store, where removed apps are installed again.</summary>
    private void SearchStore() => OpenShellTarget("ms-windows-store://home", "Nie otwarto Sklepu Microsoft: ");

    /// <summary>Classic programs and their own uninstallers live in Narzędzia → Programy.</summary>
    private void OpenClassicSoftware()
    {
        toolsSection = "apps";
        ShowPage("tools");
    }

    /// <summary>
    /// Brings a removed app back: re-registers it from the files Windows kept, or, when they are
    /// gone, opens its Store page. Returns the text for the user; failures are described, not thrown.
    /// </summary>
    private async Task<string> RestoreDebloatAsync(DebloatService service, DebloatService.RemovedApp app)
    {
        var title = app.Spec?.Title ?? app.Entry.Package.Name;
        try
        {
            switch (await service.RestoreAsync(app))
            {
                case DebloatService.RestoreOutcome.Registered:
                    return title + ": przywrócono z plików zachowanych przez Windows.";
                case DebloatService.RestoreOutcome.AlreadyInstalled:
                    return title + ": aplikacja jest już zainstalowana na tym koncie.";
            }
            if (app.Spec is null) return title + ": Windows nie zachował plików pakietu. Zainstaluj aplikację ze Sklepu Microsoft.";
            return OpenShellTarget(app.Spec.StoreUri, "Nie otwarto Sklepu Microsoft: ")
                ? title + ": Windows nie zachował plików pakietu. Otwarto stronę aplikacji w Sklepie Microsoft — zainstaluj ją stamtąd."
                : title + ": Windows nie zachował plików pakietu, a strony w Sklepie nie udało się otworzyć. " + status.Text;
        }
        catch (Exception error) { return "Nie przywrócono " + title + ": " + error.Message; }
    }

    // ---- FiveM
    /// <summary>
    /// Reads the running processes off the UI thread: FiveM game processes fill the game list,
    /// every other process the background list. Earlier choices are dropped; nothing is selected
    /// in the background list.
    /// </summary>
    private Task LoadFiveM(FlowLayoutPanel flow, Label found, ComboBox games, CheckedListBox background)
    {
        found.Text = "Odczytywanie procesów…";
        return ReadPageAsync(games, _ => PriorityTarget.List(), rows =>
        {
            games.Items.Clear();
            background.Items.Clear();
            // The newest game process first: after a reconnect the old one may still be closing.
            foreach (var row in rows.Where(r => FiveMClient.IsGameProcess(r.Name)).OrderByDescending(r => r.StartedUtcTicks)) games.Items.Add(row);
            foreach (var row in rows.Where(r => !FiveMClient.IsGameProcess(r.Name))) background.Items.Add(row);
            found.Text = games.Items.Count == 0
                ? "Nie znaleziono procesu gry FiveM. Uruchom FiveM, poczekaj na wczytanie i kliknij „Odśwież procesy”."
                : $"Znaleziono proces gry FiveM: {games.Items.Count}. Sprawdź ścieżkę wybranego procesu.";
            if (games.Items.Count > 0) games.SelectedIndex = 0;
            ResizePage(flow);
        }, error => found.Text = "Nie odczytano procesów: " + error.Message);
    }

    // ---- FPS overlay (StartFpsOverlay / StopFpsOverlay)
    /// <summary>The PresentMon process feeding the overlay; null while no overlay runs.</summary>
    private Process? fpsLiveProcess;
    private FpsLiveStats? fpsLive;
    private FpsOverlayWindow? fpsOverlay;
    private System.Windows.Forms.Timer? fpsOverlayTimer;

    // ---- Cockpit cards
    /// <summary>A transparent top-down panel sized to its contents.</summary>
    private static FlowLayoutPanel Panel() => new()
    {
        AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        BackColor = Color.Transparent, Margin = Padding.Empty
    };

    private static readonly Dictionary<(float, bool), Font> cardFonts = new();

    /// <summary>A wrapping label of the given size; bold ones use the text colour, others the muted one.</summary>
    private static Label Label(string text, float size, bool bold = false)
    {
        if (!cardFonts.TryGetValue((size, bold), out var font))
            cardFonts[(size, bold)] = font = new Font(UiTheme.TextFamily, size, bold ? FontStyle.Bold : FontStyle.Regular);
        return new Label
        {
            Text = text, AutoSize = true, UseMnemonic = false, BackColor = Color.Transparent,
            ForeColor = bold ? UiTheme.Text : UiTheme.Muted, Font = font, Margin = new Padding(0, 2, 0, 4)
        };
    }

    /// <summary>
    /// The PC check of the cockpit: score ring and verdict, the check button, "apply recommended"
    /// and one row per item. Nothing is read before the button is pressed.
    /// </summary>
    private Control GamingCheckCard()
    {
        // The controls belong to one build of the page and ShowPage disposes them with it, so a
        // rebuild makes them anew.
        if (header.IsDisposed)
        {
            header = new() { Name = "dashboard-header" };
            texts = Panel();
            check = new() { Text = "Sprawdź komputer", Name = "gaming-check", TabStop = true, AccessibleName = UiText.Translate("Sprawdź komputer") };
            scoreText = Label("", 9.4f);
            scoreTitle = Label("", 10f, true);
            results = Panel();
        }
        lastItems = null;
        scoreRing = new ScoreRing { Name = "gaming-check-score", Size = new Size(UiTheme.Px(this, 88), UiTheme.Px(this, 88)) };
        scoreTitle.Text = UiText.Translate("Czy komputer jest gotowy do gry?");
        scoreText.Text = UiText.Translate("Sprawdzenie tylko odczytuje ustawienia Windows. Żadna zmiana nie nastąpi bez podglądu.");
        texts.Controls.Add(scoreTitle);
        texts.Controls.Add(scoreText);
        header.Controls.Add(scoreRing);
        header.Controls.Add(texts);
        header.Height = UiTheme.Px(this, 96);
        header.Resize += (_, _) => Arrange();
        check.AutoSize = false;
        check.FlatStyle = FlatStyle.Flat;
        check.FlatAppearance.BorderSize = 1;
        check.BackColor = Accent;
        check.ForeColor = Background;
        check.Font = UiFont(9.5f, FontStyle.Bold);
        check.Cursor = Cursors.Hand;
        check.Margin = new Padding(0, 6, 10, 6);
        check.Size = new Size(Math.Max(180, TextRenderer.MeasureText(UiText.Translate("Sprawdź ponownie"), check.Font).Width + 40), 38);
        check.Click += (_, _) => { if (!busy) RunGamingCheckAsync(); };
        recommend = Button("Wykonaj zalecane", async () => await RunGamingCheckOptionsAsync(), false);
        recommend.Name = "gaming-check-select-all";
        recommend.Visible = false;
        var card = Card("Sprawdzenie komputera do gier", "Dwadzieścia ustawień Windows i sprzętu, które wpływają na płynność gry. Przy każdej pozycji zobaczysz, co i gdzie poprawić.",
            header, Row(check, recommend), results);
        card.Name = "gaming-check-card";
        return card;
    }

    /// <summary>
    /// Quick cleanup of the cockpit: TEMP and shader caches by group (CockpitCleanupGroups),
    /// previewed first and moved to the quarantine only after a confirmation. Restoring and
    /// purging live in Narzędzia → Pliki (CleanupService does the file work).
    /// </summary>
    private Control CockpitCleanupCard()
    {
        var service = new CleanupService(changes.Store.DirectoryPath);
        List<CleanupFile>? preview = null;
        var summary = Label("Zaznacz grupy i sprawdź, ile miejsca zajmują. Podgląd niczego nie przenosi.");
        summary.Name = "cockpit-cleanup-summary";
        var groups = Panel();
        var choices = new List<(string[] Kinds, CheckBox Box)>();
        foreach (var group in CockpitCleanupGroups)
        {
            var box = new CheckBox
            {
                Text = group.Name, Checked = group.Default, AutoSize = true, UseMnemonic = false, Font = UiFont(9.5f, FontStyle.Bold),
                ForeColor = TextColor, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0)
            };
            // A changed scope makes the last preview stale, so it can no longer be moved.
            box.CheckedChanged += (_, _) => { preview = null; summary.Text = "Zakres zmieniony — sprawdź ponownie."; };
            groups.Controls.Add(box);
            groups.Controls.Add(Label(group.Description, 9f));
            choices.Add((group.Kinds, box));
        }
        var scan = Button("Sprawdź, ile można zwolnić", async () =>
        {
            var kinds = choices.Where(c => c.Box.Checked).SelectMany(c => c.Kinds).Distinct().ToArray();
            if (kinds.Length == 0) { summary.Text = "Zaznacz co najmniej jedną grupę."; return; }
            preview = null;
            summary.Text = "Skanowanie…";
            await ReadPageTaskAsync(summary, token => Task.Run(() =>
            {
                // A file reached from two groups counts once; the preview stops at 20000 files.
                var merged = new Dictionary<string, CleanupFile>(StringComparer.OrdinalIgnoreCase);
                foreach (var kind in kinds)
                {
                    token.ThrowIfCancellationRequested();
                    foreach (var file in service.Preview(kind))
                    {
                        if (merged.Count >= 20000) break;
                        merged.TryAdd(file.Original, file);
                    }
                }
                return merged.Values.ToList();
            }, token), files =>
            {
                preview = files;
                summary.Text = $"Do kwarantanny: {files.Count} plików · {files.Sum(f => f.Bytes) / 1_048_576.0:F1} MB" + (files.Count == 20000 ? " · osiągnięto limit podglądu" : "") + ".";
            }, error => summary.Text = "Skan nie został zakończony: " + error.Message);
        }, false);
        var move = Button("Przenieś do kwarantanny", async () =>
        {
            if (preview is null || preview.Count == 0) { summary.Text = "Najpierw sprawdź zaznaczone grupy."; return; }
            if (SilentChecks || NativeDialog.Show(DialogOwner, $"Przenieść {preview.Count} plików ({preview.Sum(f => f.Bytes) / 1_048_576.0:F1} MB) do kwarantanny?\r\n\r\nOdtworzysz je w Narzędzia → Pliki. Gry odbudują cache shaderów przy pierwszym uruchomieniu.", "Szybkie czyszczenie", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The reviewed list is captured, so a scope change during the move cannot swap it.
            var selected = preview;
            await Work(async () =>
            {
                var batch = await Task.Run(() => service.Move(selected));
                preview = null;
                summary.Text = $"Przeniesiono {batch.Files.Count(f => f.State == "Moved")}; pominięto {batch.Files.Count(f => f.State == "Skipped")}.";
            }, "Pliki są w kwarantannie. Odtworzysz je w Narzędzia → Pliki.");
        });
        var open = Button("Kwarantanna i odtwarzanie", () => { toolsSection = "files"; ShowPage("tools"); }, false);
        return Card("Szybkie czyszczenie", "Pliki tymczasowe starsze niż 7 dni i cache shaderów. Zamknij gry przed sprawdzeniem.", groups, summary, Row(scan, move, open));
    }

    // ---- Optymalizuj aplikacje
    /// <summary>
    /// Settings of the programs that run beside a game (AppTweakCatalog), one switch each, grouped
    /// by detected app; apps not detected are only named. Switching on applies the catalog value
    /// through the History (AppTweakTarget: the app's settings file or HKCU policy), switching off
    /// restores the exact earlier value. States are read after the page shows.
    /// </summary>
    private void AppTweaksPage()
    {
        var flow = Page("Optymalizuj aplikacje", "Programy działające obok gry: autostart, praca w tle i nakładki. Każdą zmianę cofniesz jednym przełącznikiem.");
        var found = AppTweakCatalog.Apps.Where(app =>
        {
            if (AppInstalledOverride != null) return AppInstalledOverride(app.Name);
            // An app whose detection fails on I/O or access errors counts as not installed.
            try { return app.Installed(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
        }).ToList();
        var missing = AppTweakCatalog.Apps.Where(app => !found.Contains(app)).ToList();
        flow.Controls.Add(Label($"Wykryto {found.Count} z {AppTweakCatalog.Apps.Length} obsługiwanych programów."));
        var reads = new List<Func<Task>>();
        foreach (var app in found)
        {
            var rows = new List<Control>();
            foreach (var tweak in AppTweakCatalog.Tweaks.Where(t => t.App == app.Name))
            {
                var target = new AppTweakTarget(tweak.Id);
                var toggle = new FluentToggleSwitch { AccessibleName = tweak.Title, AccessibleDescription = tweak.Description };
                // Hidden relay: the text BindTweakState writes here becomes the row's detail line.
                var detail = new Label { Visible = false, UseMnemonic = false };
                var location = tweak.Kind == AppTweakKind.UserRegistryDword
                    ? @"HKCU\" + tweak.Location + @"\" + tweak.Key + " = " + tweak.Value
                    : tweak.Location + " → " + tweak.Key + " = " + tweak.Value;
                var row = new SettingRow(tweak.Title, tweak.Description, toggle, location + "\r\nCofnięcie przywraca dokładną poprzednią wartość (albo jej brak).", techToolTip,
                    UiFont(10f, FontStyle.Bold), UiFont(9.2f), UiFont(8.6f)) { RecommendedOn = true };
                row.Controls.Add(detail);
                detail.TextChanged += (_, _) => row.Detail = detail.Text;
                var refresh = BindTweakState(row, toggle, detail, () =>
                {
                    var raw = target.Read();
                    var state = Json.Decode<AppTweakState>(raw);
                    return (target.IsOptimized(raw), state.Exists ? tweak.Key + " = " + state.Value : "Brak wpisu — obowiązuje ustawienie programu.");
                }, value => row.CurrentOn = value);
                reads.Add(refresh);
                // The state is read back even when the change fails (for example while the app runs).
                toggle.UserToggled += async (_, _) =>
                {
                    var on = toggle.Checked;
                    try { await SetTweak(target, on, target.Optimized); }
                    finally { await refresh(); }
                };
                rows.Add(row);
            }
            flow.Controls.Add(Card(app.Name, app.What, rows.ToArray()));
        }
        if (missing.Count > 0)
            flow.Controls.Add(Card("Nie wykryto", "Tych programów nie ma na tym koncie albo nie utworzyły jeszcze swoich ustawień. Ich przełączniki pojawią się po instalacji.",
                Label(string.Join(" · ", missing.Select(app => app.Name)))));
        flow.Controls.Add(Card("Powiadomienia i autostart", "Powiadomienia Windows i programy uruchamiane przy logowaniu ustawisz osobno.",
            Row(Button("Powiadomienia Windows", () => OpenShellTarget("ms-settings:notifications", "Nie otwarto ustawień powiadomień: "), false),
                Button("Autostart programów", () => { startupSection = "startup"; ShowPage("startup"); }, false))));
        Finish(flow);
        if (reads.Count > 0) LoadWhenVisible(flow, () => Task.WhenAll(reads.Select(read => read())));
    }

    // ---- Installed programs (Narzędzia → Programy)
    private void InstalledAppsPage(FlowLayoutPanel flow) => flow.Controls.Add(new InstalledAppsView(this).card);

    /// <summary>
    /// The installed-programs view: the uninstall catalog read on request, a local filter, the
    /// details of one chosen program and its own uninstaller started after a confirmation.
    /// </summary>
    private sealed partial class InstalledAppsView
    {
        private readonly MainForm erm;
        internal readonly FlowLayoutPanel card;
        private readonly DataGridView table;
        private readonly Label summary, sources, count, details;
        private readonly TextBox search;
        private readonly CheckBox showProtected;
        private readonly Button read, stop, remove;
        private AppCatalogReport? report;
        private InstalledApp? selected;
        private UninstallPlan? plan;
        private CancellationTokenSource? cancellation;
        private bool loading, binding;

        internal InstalledAppsView(MainForm form)
        {
            erm = form;
            read = form.Button("Odczytaj programy", Reload);
            read.Name = "apps-read";
            stop = form.Button("Przerwij odczyt", CancelRead, false);
            stop.Name = "apps-stop";
            stop.Enabled = false;
            summary = form.Label("Lista nie jest odczytywana automatycznie. Kliknij „Odczytaj programy”; nic nie zostanie zaznaczone ani usunięte.");
            summary.Name = "apps-status";
            sources = form.Label("");
            sources.Name = "apps-sources";
            sources.Visible = false;
            search = form.TextInput("");
            search.Name = "apps-filter";
            search.PlaceholderText = "Filtruj po nazwie, wersji, wydawcy, zakresie lub źródle…";
            search.Enabled = false;
            search.TextChanged += SearchChanged;
            showProtected = new CheckBox
            {
                Name = "apps-protected", Text = "Pokaż składniki systemu i pozycje chronione", AutoSize = true, Enabled = false,
                UseMnemonic = false, ForeColor = TextColor, BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 6)
            };
            showProtected.CheckedChanged += ShowProtectedChanged;
            count = form.Label("");
            table = form.Grid(340);
            table.Name = "apps-list";
            table.AccessibleName = "Zainstalowane programy";
            AddColumn("Nazwa", nameof(InstalledApp.Name), 30);
            AddColumn("Wersja", nameof(InstalledApp.Version), 13);
            AddColumn("Wydawca", nameof(InstalledApp.Publisher), 21);
            AddColumn("Typ", nameof(InstalledApp.Type), 14);
            AddColumn("Zakres", nameof(InstalledApp.Scope), 12);
            AddColumn("Rozmiar", nameof(InstalledApp.Size), 10);
            table.SelectionChanged += SelectionChanged;
            details = form.Label("Wybierz pojedynczą aplikację, aby sprawdzić szczegóły i deinstalator.");
            details.Name = "apps-detail";
            remove = form.Button("Uruchom deinstalator", LaunchUninstall);
            remove.Name = "apps-uninstall";
            remove.Enabled = false;
            var windows = form.Button("Aplikacje w Ustawieniach Windows", OpenAppSettings, false);
            windows.Name = "apps-windows";
            card = form.Card("Zainstalowane programy", "Wpisy deinstalacji z rejestru (bieżące konto i komputer, 32 i 64 bit). Deinstalator programu uruchamiasz sam, po podglądzie polecenia; OptiControl nie cofnie jego działania.",
                form.Row(read, stop), summary, sources, search, showProtected, count, table, details, form.Row(remove, windows));
            card.Name = "apps-catalog";
        }
    }

    // ---- Processes of the startup view
    private sealed partial class jq
    {
        /// <summary>
        /// Reads the processes and their publishers off the UI thread, then refilters the grid
        /// with the new rows. Publishers are looked up once per executable.
        /// </summary>
        private Task eso() => form.ReadPageAsync(grid, token =>
        {
            var publishers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return PriorityTarget.List().Select(p =>
            {
                token.ThrowIfCancellationRequested();
                if (!publishers.TryGetValue(p.Path, out var publisher))
                    publishers[p.Path] = publisher = StartupRegistrationTarget.Publisher("\"" + p.Path + "\"");
                return new StartupProcessDisplayRow { Name = p.Name, Id = p.Id, MemoryMb = p.MemoryMb, Priority = p.Priority, Publisher = publisher, Identity = p.Identity, RawProcess = p };
            }).ToList();
        }, rows =>
        {
            displayRows = rows;
            ApplyFilter();
        });
    }
}
