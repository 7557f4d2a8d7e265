/*
 * Builds several pages of the main window: an app-removal page that scans packages, lets the user
 * tick candidates, removes them through a service and lists journalled removals for restore; a
 * refresh-rate card that applies a display mode behind a timed confirmation dialog; a tabbed game
 * page with a session profile, live adapter throughput and copyable console commands; and the
 * wiring for a background frame capture job and a live FPS overlay fed by an external process.
 * Each page builder creates its controls and keeps its working state in locals captured by event
 * handlers, so that state belongs to one build of the page. Fields such as debloatScope and
 * fiveMSection survive a call to ShowPage. Fields such as session, fpsJob, fiveMAdapter and
 * fpsLiveProcess carry state between pages and timer ticks.
 */
using System.Diagnostics;
using System.Globalization;

namespace OptiControl;

public sealed partial class MainForm : Form {
    private void DebloatPage(FlowLayoutPanel flow) {
        flow.Controls.Add(Row([Button("Klasyczne programy i deinstalatory", OpenClassicSoftware)]));
        // One service instance, rooted at the change store directory, serves the scan, the
        // removal, the journal read and the restore for this build of the page.
        DebloatService service = new(changes.Store.DirectoryPath);
        ComboBox scope = Combo();
        scope.Items.AddRange(["Bieżące konto użytkownika", "Nowe konta użytkowników — administrator"]);
        // The cast relies on the enum order matching the two items just added, with the
        // current-user scope first.
        scope.SelectedIndex = (int)debloatScope;
        // Changing scope re-renders the page so the warning text and later service calls use the
        // new scope. Scan results and ticks held in this build's locals are not carried over.
        scope.SelectedIndexChanged += (_, _) => { debloatScope = (DebloatScope)scope.SelectedIndex; ShowPage("debloat"); };
        Label scopeWarning = Label(debloatScope == DebloatScope.CurrentUser
            ? "Usuwanie dotyczy tylko tego konta Windows. Inne istniejące konta pozostają bez zmian."
            : "Usuwa pakiety przygotowane dla nowych kont. Nie odinstalowuje aplikacji z istniejących kont. Wymaga administratora.");
        TextBox search = TextInput("");
        search.PlaceholderText = "Szukaj aplikacji…";
        CheckBox showAbsent = new() { Text = "Pokaż również aplikacje nieobecne w systemie", AutoSize = true, Checked = true };
        CheckedListBox list = new() {
            Height = 285, CheckOnClick = true, IntegralHeight = false,
            BackColor = Background, ForeColor = TextColor, BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Aplikacje do ręcznego wyboru — Debloat Windows"
        };
        Label impact = Label("Wybierz pozycję, aby zobaczyć jej funkcję i skutki usunięcia.");
        Label scanStatus = Label("Przeskanuj aplikacje, a następnie zaznacz tylko te, których nie używasz. Nic nie jest zaznaczone automatycznie.");
        TextBox results = OutputBox(120);
        results.Visible = false;
        ListBox removedBox = new() {
            Height = 140, IntegralHeight = false,
            BackColor = Background, ForeColor = TextColor, BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Usunięte wcześniej"
        };
        Label restoreStatus = Label("");
        Button? remove = null;
        bool scanned = false;
        List<DebloatCandidate> detected = [];
        // Ticks are tracked by package full name, ignoring case, rather than by list index. This
        // lets a tick survive search filtering and RebuildList, which re-checks every row whose
        // key is in this set.
        HashSet<string> selected = new(StringComparer.OrdinalIgnoreCase);
        bool rebuilding = false;
        // ItemCheck fires before the box changes, so e.NewValue is the state about to apply. The
        // rebuilding flag makes the handler ignore the checks RebuildList sets itself.
        list.ItemCheck += (_, e) => {
            if (rebuilding || e.Index < 0 || e.Index >= list.Items.Count) return;
            // Rows with no package behind them (entries not found or not yet scanned) are forced
            // back to unchecked, so they can never be ticked.
            if (list.Items[e.Index] is not DebloatChoice { Candidate: { } candidate }) { e.NewValue = CheckState.Unchecked; return; }
            string key = candidate.Package.PackageFullName;
            bool checkedNow = e.NewValue == CheckState.Checked;
            bool checkedBefore = e.CurrentValue == CheckState.Checked;
            // A notification that does not change the state is ignored, so the set and the counter
            // are not touched twice.
            if (checkedNow == checkedBefore) return;
            if (checkedNow) selected.Add(key); else selected.Remove(key);
            // remove is still null while the button has not been created further down, hence the
            // guard.
            if (remove is not null) remove.Text = $"Usuń zaznaczone ({selected.Count})";
        };
        list.SelectedIndexChanged += (_, _) => impact.Text = list.SelectedItem is DebloatChoice choice ? choice.Spec.Impact : "Wybierz pozycję, aby zobaczyć jej funkcję i skutki usunięcia.";
        // Clears the list and repopulates it from the catalog, crossed with the last scan. The
        // search text is matched against Title or Name in the current culture, ignoring case. A
        // catalog entry matched by two packages gets two rows.
        void RebuildList() {
            rebuilding = true;
            list.Items.Clear();
            string filter = search.Text.Trim();
            // Every catalog entry is listed; an entry the last scan did not find has no package.
            foreach (DebloatSpec spec in DebloatService.Catalog) {
                List<DebloatCandidate> found = detected.Where(c => c.Spec == spec).ToList();
                // With the absent box unchecked and no scan yet, detected is empty, so every entry
                // is skipped and the list stays empty.
                if (!showAbsent.Checked && found.Count == 0) continue;
                if (filter.Length > 0 && !spec.Title.Contains(filter, StringComparison.CurrentCultureIgnoreCase) && !spec.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)) continue;
                if (found.Count == 0) { list.Items.Add(new DebloatChoice(spec, null!, scanned)); continue; }
                foreach (DebloatCandidate item in found) {
                    int i = list.Items.Add(new DebloatChoice(spec, item, scanned));
                    // SetItemChecked raises ItemCheck here, but that handler returns at once
                    // because rebuilding is true.
                    if (selected.Contains(item.Package.PackageFullName)) list.SetItemChecked(i, true);
                }
            }
            rebuilding = false;
            // The counter is refreshed here because the ItemCheck handler was suppressed during
            // the rebuild.
            if (remove is not null) remove.Text = $"Usuń zaznaczone ({selected.Count})";
        }
        search.TextChanged += (_, _) => RebuildList();
        showAbsent.CheckedChanged += (_, _) => RebuildList();
        Button scan = Button("Przeskanuj aplikacje", async () => {
            scanStatus.Text = "Odczytywanie pakietów Windows…";
            // If the scan throws, the earlier detected list, ticks and rows stay as they were and
            // only the status text changes.
            try { detected = await service.ScanAsync(debloatScope); } catch (Exception ex) { scanStatus.Text = "Skan nie powiódł się: " + ex.Message; return; }
            scanned = true;
            // Ticks are cleared after every successful scan, so nothing is carried over and
            // pre-ticked from an older scan.
            selected.Clear();
            RebuildList();
            int installed = detected.Count;
            // The present count counts packages, while the absent count counts catalog entries.
            // Example: a catalog of 30, with 5 packages matching 4 entries, reads 5 present and 26
            // absent.
            scanStatus.Text = $"Przeskanowano: {installed} obecnych, {DebloatService.Catalog.Count(spec => detected.All(c => c.Spec != spec))} nieobecnych. Nic nie zostało zaznaczone automatycznie.";
        });
        remove = Button("Usuń zaznaczone (0)", async () => {
            // Only keys still backed by a package in the current detected list become removal
            // items.
            List<DebloatCandidate> items = detected.Where(item => selected.Contains(item.Package.PackageFullName)).ToList();
            if (items.Count == 0) { MessageBox.Show(this, "Najpierw zaznacz aplikację, którą chcesz usunąć.", "Debloat Windows"); return; }
            if (MessageBox.Show(this, $"Usunąć zaznaczone aplikacje? {debloatScope.Display()}\r\n\r\nUsunięte pakiety zainstalujesz ponownie ze Sklepu, jeśli będzie ich potrzebować. Dziennik otworzy folder C:\\ProgramData\\OptiControl\\Logs.", "Debloat Windows", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // A second confirmation comes after the warning box. Cancelling either one leaves the
            // ticks untouched.
            if (!Confirm("Usuwanie Windows Debloat", debloatScope.Display(), "USUŃ")) return;
            await RunSafe(async () => {
                DebloatRun result = await service.RemoveAsync(items);
                results.Text = result.Text;
                selected.Clear();
                // After removal, scan state is reset, so the rebuilt list shows every catalog
                // entry as unscanned and nothing can be ticked until the user scans again.
                scanned = false;
                detected = [];
                // The list of removed items is reloaded here from the service's run journal.
                RemovedChoice[] removed = service.Removed().Select(app => new RemovedChoice(app)).ToArray();
                removedBox.Items.Clear();
                foreach (RemovedChoice row in removed) removedBox.Items.Add(row);
                RebuildList();
                scanStatus.Text = "Usunięcie zakończone. Wybierz przycisk „Przeskanuj ponownie” nie zostało uruchomione automatycznie, aby uniknąć ponownego zaznaczenia.";
                MessageBox.Show(this, result.Text, "Debloat Windows");
            });
        }, true);
        // Clearing empties the set and rebuilds. The rows come back unchecked because RebuildList
        // only re-checks keys still in the set.
        flow.Controls.Add(Row([scan, remove, Button("Wyczyść zaznaczenia", () => { selected.Clear(); RebuildList(); })]));
        flow.Controls.Add(Card("Debloat Windows — Twój wybór", "Zaznacz aplikacje Windows, których nie używasz, i usuń je. Nic nie jest zaznaczone domyślnie.", [scope, scopeWarning]));
        flow.Controls.Add(Card("Wybierz aplikacje", "Aplikacje już usunięte są widoczne, ale nie można ich zaznaczyć.", [search, showAbsent, list, impact, scanStatus, results]));

        Button restore = Button("Przywróć zaznaczoną", async () => {
            if (removedBox.SelectedItem is not RemovedChoice removed) { restoreStatus.Text = "Najpierw zaznacz aplikację na liście."; return; }
            // The title falls back to the package name when the journal entry has no catalog spec.
            if (!Confirm("Przywracanie aplikacji", $"Przywrócić {removed.App.Spec?.Title ?? removed.App.Entry.Package.Name}? Windows najpierw spróbuje odtworzyć pakiet na tym komputerze, a gdy plików już nie ma, otworzy jego stronę w Sklepie. Dane aplikacji nie wrócą same.", "PRZYWRÓĆ")) return;
            string message = await RestoreDebloatAsync(service, removed.App);
            restoreStatus.Text = message;
            MessageBox.Show(this, restoreStatus.Text, "Debloat Windows");
        });
        // Reloads the removed list from the service journal and reports how many entries it holds.
        // An empty journal shows a dedicated message instead of a count.
        void RefreshRemoved() {
            removedBox.Items.Clear();
            RemovedChoice[] removed = service.Removed().Select(app => new RemovedChoice(app)).ToArray();
            foreach (RemovedChoice row in removed) removedBox.Items.Add(row);
            restoreStatus.Text = removed.Length == 0
                ? "Nie zarejestrowano usuniętych aplikacji z OptiControl."
                : $"W rejestrze OptiControl: {removed.Length}. Przywracane tylko te pozycje — zewnętrzne narzędzia nie są szukane.";
        }
        flow.Controls.Add(Card("Usunięte wcześniej", "Aplikacje usunięte przez OptiControl. „Przywróć” odzyskuje aplikację z plików, które Windows zachował, a gdy ich już nie ma, otwiera jej stronę w Sklepie Microsoft. Dane lokalne aplikacji nie wracają.", [removedBox, Row([restore]), restoreStatus]));
        RefreshRemoved();

        flow.Controls.Add(Card("Ponowna instalacja i dziennik", "Usunięte aplikacje zainstalujesz ponownie ze Sklepu Microsoft.", [
            Row([Button("Znajdź aplikację w Sklepie", SearchStore), Button("Otwórz dzienniki Debloat", () => { Directory.CreateDirectory(@"C:\ProgramData\OptiControl\Logs"); Process.Start(new ProcessStartInfo { FileName = @"C:\ProgramData\OptiControl\Logs", UseShellExecute = true }); })])
        ]));
        // The first fill runs with scanned false and the absent box checked, so every catalog
        // entry appears, none of them tickable.
        RebuildList();
    }

    /// <summary>
    /// Nothing is read from the system until the read button is pressed. The apply button stays
    /// disabled until a screen has been read and a rate chosen.
    /// </summary>
    private void DisplayModeCard(FlowLayoutPanel flow) {
        NativeDisplayModeApi api = new();
        ComboBox screens = Combo(), rates = Combo();
        screens.AccessibleName = "Wybierz ekran"; rates.AccessibleName = "Częstotliwość ekranu";
        Label current = Label("Odczyt ekranów uruchamiasz przyciskiem. Żadne Hz nie zostaną wybrane automatycznie.");
        Label warning = Label("Hz to częstotliwość monitora, nie FPS. VRR, G-SYNC i FreeSync ustawisz w panelu sterownika.");
        DisplayModeSnapshot? snapshot = null;
        // loading blocks apply while the combo boxes are being repopulated. generation lets
        // RefreshScreens discard the result of an older, overlapping read.
        bool loading = false; int generation = 0;
        Button apply = Button("Zastosuj wybrane Hz", async () => {
            // Returns silently when nothing has been read yet, a selection is missing, or a load
            // is in progress.
            if (snapshot is null || screens.SelectedItem is not DisplayScreen screen || rates.SelectedItem is not DisplayModeOption option || loading) return;
            if (!Confirm("Zmiana Hz", $"Zmienić {screen.DeviceName} z {screen.CurrentRefreshHz} Hz na {option.RefreshHz} Hz przy {option.Width}×{option.Height}? Otrzymasz 15 sekund na potwierdzenie. Bez potwierdzenia przywrócimy wcześniejsze wartości.", "ZMIEŃ")) return;
            loading = true; SetBusy(true);
            // The mode change runs off the UI thread. Its confirmation callback marshals
            // ConfirmDisplayMode back onto the UI thread through Invoke and returns the user's
            // answer, letting the API decide whether to roll back. The 15-second value is also the
            // largest timeout the dialog accepts.
            try { DisplayModeChangeResult result = await Task.Run(() => api.ApplyWithRollbackAsync(screen, option, TimeSpan.FromSeconds(15), () => (bool)Invoke(new Func<bool>(() => ConfirmDisplayMode(this, TimeSpan.FromSeconds(15)))))); current.Text = result.Message; }
            catch (Exception ex) { current.Text = "Nie ustawiono nowego Hz: " + ex.Message; }
            finally { loading = false; SetBusy(false); }
            DisplayModeSnapshot fresh;
            // The screens are re-read after every apply attempt, so the marked current rates
            // reflect the mode actually in effect. A failed read appends its error to the apply
            // message.
            try { fresh = await Task.Run(api.Discover); } catch (Exception ex) { current.Text = current.Text + "\r\nOdczyt Hz nie powiódł się: " + ex.Message; return; }
            // The form may have closed during the awaits above.
            if (IsDisposed) return;
            snapshot = fresh; screens.Items.Clear(); foreach (DisplayScreen item in fresh.Screens) screens.Items.Add(item); if (screens.Items.Count > 0) screens.SelectedIndex = 0;
        }, true); apply.Enabled = false;
        screens.SelectedIndexChanged += (_, _) => {
            // Repopulating rates raises rates.SelectedIndexChanged, which enables apply again once
            // an option is selected.
            loading = true; rates.Items.Clear(); apply.Enabled = false;
            if (snapshot is not null && screens.SelectedItem is DisplayScreen screen) {
                foreach (DisplayModeOption option in snapshot.OptionsFor(screen)) rates.Items.Add(option);
                // Preselects the mode marked Current. FindIndex yields -1 when none is marked, and
                // Math.Max turns that into the first option, so no rate is ever left unselected.
                if (rates.Items.Count > 0) rates.SelectedIndex = Math.Max(0, Array.FindIndex(snapshot.OptionsFor(screen).ToArray(), item => item.Current));
            }
            loading = false;
        };
        rates.SelectedIndexChanged += (_, _) => apply.Enabled = snapshot is not null && rates.SelectedItem is DisplayModeOption;
        async void RefreshScreens() {
            // Each call takes a new id. If the user clicks twice and the first read finishes last,
            // that read sees a newer generation and drops its result.
            int id = ++generation;
            loading = true; screens.Items.Clear(); rates.Items.Clear(); apply.Enabled = false;
            DisplayModeSnapshot discovered;
            try { discovered = await Task.Run(api.Discover); }
            catch (Exception ex) { if (generation == id) { loading = false; current.Text = "Odczyt ekranów nie powiódł się: " + ex.Message; } return; }
            if (IsDisposed || generation != id) return;
            snapshot = discovered; loading = false;
            foreach (DisplayScreen screen in discovered.Screens) screens.Items.Add(screen);
            if (screens.Items.Count > 0) screens.SelectedIndex = 0; else current.Text = "Nie znaleziono ekranów przez Display Settings API.";
        }
        flow.Controls.Add(Card("Ekrany i odświeżanie", "Zmienia częstotliwość odświeżania monitora. Bez potwierdzenia zmiana cofa się sama.", [
            Button("Odczytaj ekrany i dostępne Hz", RefreshScreens), Label("Ekran"), screens, current,
            Label("Dostępne nominalne Hz — wybierz świadomie"), rates,
            Row([apply, Button("Cofnij Hz wybranego ekranu", () => {
                if (!Confirm("Cofnięcie Hz", "Przywrócić wcześniejszy zapisany tryb wybranego ekranu?", "COFNIJ")) return;
                // `as` yields null when no screen is selected. Whatever RestoreLast returns or
                // throws is shown in the status label.
                try { current.Text = api.RestoreLast(screens.SelectedItem as DisplayScreen); } catch (Exception ex) { current.Text = ex.Message; }
            }), Button("Zaawansowane ustawienia ekranu", () => DisplaySettingsApi.OpenAdvancedDisplaySettings())]), warning]));
    }
    /// <summary>
    /// Shows a modal countdown dialog and returns true only when the user clicked keep before the
    /// timeout ran out. The timeout must be above zero and at most 15 seconds, otherwise the call
    /// throws.
    /// </summary>
    internal static bool ConfirmDisplayMode(IWin32Window owner, TimeSpan timeout) {
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(15)) throw new ArgumentOutOfRangeException(nameof(timeout));
        using Font dialogFont = new(UiTheme.TextFamily, 10F);
        using Form dialog = new() { Text = "Czy obraz jest prawidłowy?", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new(540,210), Padding = new(22), BackColor = UiTheme.Canvas, ForeColor = UiTheme.Text, Font = dialogFont };
        Label text = new() { Dock = DockStyle.Fill, UseMnemonic = false, Text = "Potwierdź czytelny obraz na zmienionym ekranie." };
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
        NativeButton cancel = new() { Text = "Przywróć", DialogResult = DialogResult.Cancel, Width = 125, Height = 38 };
        NativeButton keep = new() { Text = "Zachowaj Hz", DialogResult = DialogResult.OK, Width = 145, Height = 38, Primary = true };
        buttons.Controls.Add(cancel); buttons.Controls.Add(keep); dialog.Controls.Add(text); dialog.Controls.Add(buttons);
        // Both Enter and Escape map to the revert button, so a stray key press never keeps the new
        // mode. Keeping it requires clicking.
        dialog.AcceptButton = cancel; dialog.CancelButton = cancel;
        Stopwatch clock = Stopwatch.StartNew(); using System.Windows.Forms.Timer timer = new() { Interval = 100 };
        // Every 100 ms the remaining time is recomputed from the stopwatch and rounded up. For
        // example, 4.2 s left shows as 5 s. At zero the dialog closes with Cancel.
        timer.Tick += (_, _) => { double remaining = Math.Max(0, (timeout - clock.Elapsed).TotalSeconds); text.Text = $"Czy obraz na zmienionym ekranie jest prawidłowy?\r\n\r\nBez potwierdzenia przywrócimy wcześniejsze ustawienia za {Math.Ceiling(remaining):0} s. Enter / Escape przywraca; zachowanie wymaga kliknięcia „Zachowaj Hz”."; if (remaining <= 0) { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); } };
        // The countdown starts only once the dialog is shown, and focus goes to revert.
        dialog.Shown += (_, _) => { cancel.Select(); timer.Start(); };
        // The elapsed-time check also treats a keep click that lands after the deadline as a
        // revert.
        return dialog.ShowDialog(owner) == DialogResult.OK && clock.Elapsed < timeout;
    }
    /// <summary>
    /// Draws one of three tabs chosen by fiveMSection. Any value other than the network or
    /// measurement keys falls through to the profile section.
    /// </summary>
    private void FiveMPage() {
        Button Tab(string key, string caption) {
            Button button = Button(caption, () => { fiveMSection = key; ShowPage("fivem"); });
            // The tab matching the current section is drawn in the accent colour.
            if (key == fiveMSection) { button.BackColor = Accent; button.ForeColor = Background; }
            return button;
        }
        FlowLayoutPanel flow = Page("FiveM", "Profil pod FPS, kontrola transferu oraz pomiary w grze.");
        flow.Controls.Add(Row([Tab("profile", "Profil FPS"), Tab("network", "Sieć i transfer"), Tab("measure", "Pomiary")]));
        if (fiveMSection == "network") FiveMNetwork(flow); else if (fiveMSection == "measure") FiveMMeasurements(flow); else FiveMProfile(flow);
        Finish(flow);
    }

    private void FiveMProfile(FlowLayoutPanel flow) {
        ComboBox games = Combo();
        games.DisplayMember = nameof(ProcessRow.Display);
        Label found = Label("Wykrywanie procesu gry…");
        Label path = Label("");
        games.SelectedIndexChanged += (_, _) => {
            if (games.SelectedItem is ProcessRow row)
                path.Text = row.CommandLine is { Length: > 0 } raw ? (raw.Length <= 220 ? raw : raw[..217] + "…") : "Ścieżka procesu jest niedostępna.";
        };
        ComboBox plans = PlanPicker();
        CheckedListBox background = new() {
            Height = 160, CheckOnClick = true, BackColor = Background, ForeColor = TextColor, BorderStyle = BorderStyle.FixedSingle,
            DisplayMember = nameof(ProcessRow.Display),
            AccessibleName = "Programy w tle do priorytetu BelowNormal"
        };
        CheckBox timer = new() { Text = "Timer 0,5 ms tylko na czas tej sesji (opcjonalnie)", AutoSize = true, Margin = new Padding(0,8,0,8) };
        // The label is stored in a field so code outside this method can update it while a session
        // runs.
        sessionStatus = Label(session?.Active == true ? "Aktywna sesja: " + session.Name : "Brak aktywnej sesji.");
        flow.Controls.Add(Card("Uruchom i wybierz grę", "Uruchom FiveM i wybierz proces gry. Nic się nie zmienia przed kliknięciem Start.", [
            found, games, path, Row([Button("Uruchom FiveM", () => { try {
                if (NativeFpsCaptureRuntime.LaunchFiveM(this)) found.Text = "Uruchomiono FiveM. Gdy gra się wczyta, kliknij „Odśwież procesy”.";
            } catch (Exception ex) { Show(ex.Message, "nie uruchomiono FiveM", OperationPhase.Error); } }), Button("Odśwież procesy", () => LoadFiveM(flow, found, games, background))])
        ]));
        flow.Controls.Add(Card("Profil sesji FPS", "Na czas gry: wyższy priorytet gry i wybrany plan zasilania. Po Stop lub wyjściu z gry wszystko wraca.", [
            Label("Plan zasilania — obecnie wybrany aktywny plan:"), plans, timer, sessionStatus,
            Row([Button("Start profilu FiveM", () => {
                // Only one session may be active at a time. Stop must end the previous one first.
                if (session?.Active == true) { Show(session.Name, "najpierw zakończ poprzednią sesję", OperationPhase.Error); return; }
                if (games.SelectedItem is not ProcessRow selected) { Show("Najpierw wybierz proces gry", "Uruchom FiveM i odśwież procesy.", OperationPhase.Error); return; }
                if (!Confirm("Start profilu FiveM", "Podwyższę priorytet wybranej gry, zmienię wybrany plan zasilania" + (timer.Checked ? ", ustawię szczegółowość timera 0,5 ms" : "") + " i ustawię tło na BelowNormal.\r\n\r\nPo Stop lub wyjściu z gry wszystko zostanie przywrócone.", "START")) return;
                // Assess may return null when it finds nothing. A dangerous combination throws
                // here, aborting before any setting is changed.
                try { BackgroundPriorityRisk.Assess(selected, background.CheckedItems.OfType<ProcessRow>())?.ThrowIfDangerous(); } catch (Exception ex) { Show(ex.Message, "Program w tle wygląda na proces sesji FiveM", OperationPhase.Error); return; }
                Guid planId = ((PowerPlan)plans.SelectedItem!).Id;
                // Control values are copied into locals before the work moves to Task.Run, so the
                // worker does not read controls off the UI thread.
                List<ProcessRow> selectedBackground = background.CheckedItems.OfType<ProcessRow>().ToList();
                GameSession next = new(changes, selected); bool useTimer = timer.Checked;
                // The field is set before the start work runs, so Stop and the Active check act on
                // this session.
                session = next;
                StartOperation("FiveM", "Trwa uruchamianie sesji FiveM…", false, () => Task.Run(() => next.Start(planId, useTimer, selectedBackground)));
            }, true),
            Button("Stop i przywróć", () => StartOperation("FiveM", "Trwa przywracanie po FiveM…", false, async () => { if (session is { } running) await Task.Run(running.Stop); }))])
        ]));
        flow.Controls.Add(Card("Więcej czasu CPU dla gry", "Zaznacz programy, które mogą działać wolniej na czas gry. Nie są zamykane.", [background]));
        flow.Controls.Add(Card("Sprawdź efekt", "Zmierz FPS przed i po włączeniu profilu, na tym samym serwerze i tej samej trasie.", [
            Button("Przejdź do pomiarów", () => ShowPage("fps"))
        ]));
        // The process list loads through LoadWhenVisible. The refresh button calls the same
        // LoadFiveM.
        LoadWhenVisible(flow, () => LoadFiveM(flow, found, games, background));
    }

    private void FiveMNetwork(FlowLayoutPanel flow) {
        ComboBox adapters = Combo();
        adapters.DisplayMember = nameof(AdapterRow.Name);
        foreach (AdapterRow row in DnsTarget.Adapters()) adapters.Items.Add(row);
        // Both are reset on each build, so no rate is computed against an adapter or sample from
        // an earlier page.
        fiveMPrevious = null; fiveMAdapter = null;
        fiveMNetworkStatus = Label("Wybierz kartę sieciową.");
        fiveMNetworkStatus.ForeColor = TextColor;
        adapters.SelectedIndexChanged += (_,_) => {
            // Switching adapters discards the previous sample, so the next reading starts a new
            // pair instead of mixing two interfaces.
            fiveMAdapter = adapters.SelectedItem as AdapterRow; fiveMPrevious = null;
            if (fiveMAdapter is not null) fiveMNetworkStatus!.Text = $"Odczyt {fiveMAdapter.Name}…";
        };
        flow.Controls.Add(Card("Transfer na żywo", "Pokazuje bieżący ruch sieciowy wybranej karty.", [
            adapters, fiveMNetworkStatus, Button("Odśwież karty", () => { adapters.Items.Clear(); fiveMAdapter = null; fiveMPrevious = null; fiveMNetworkStatus!.Text = "Znajdowanie kart…"; foreach (AdapterRow row in DnsTarget.Adapters()) adapters.Items.Add(row); if (adapters.Items.Count == 0) fiveMNetworkStatus.Text = "Nie znaleziono upoważnionych kart Ethernet/Wi‑Fi."; else adapters.SelectedIndex = 0; })]));
        TextBox host = TextInput("");
        host.PlaceholderText = "IP lub nazwa hosta serwera, bez portu i cfx.re/join/…";
        Label result = Label("Pomiar rozpocznie się dopiero po kliknięciu.");
        flow.Controls.Add(Card("Opóźnienie połączenia", "Ping do adresu serwera. Ping w grze sprawdzisz komendą cl_drawperf.", [
            host, result, Button("Wykonaj 8 prób ICMP", async () => {
                // Eight ICMP attempts are made. With zero successes the averages are not
                // meaningful, so an explicit note says no latency was measured.
                SetBusy(true); try { result.Text = "Pomiar opóźnienia…"; PingSummary ping = await NetworkMeasurement.MeasurePingAsync(host.Text); result.Text = $"Średnio {ping.AverageMs:F0} ms, jitter {ping.JitterMs:F0} ms, 95. percentyl {ping.P95Ms:F0} ms, udane próby {ping.Successful}/8.{(ping.Successful == 0 ? "\r\nPing ICMP zablokowany/niedostępny — to potwierdza, że nie wykonano pomiaru opóźnienia." : "")}"; } catch(Exception ex){ result.Text = "Nie wykonano pomiaru ICMP: " + ex.Message; } finally { SetBusy(false); }}, true)]));
        flow.Controls.Add(Card("Przepustowość a FPS", "Szybsze łącze pomaga tylko przy pobieraniu. FPS zależy głównie od CPU i GPU.", [
            Row([Button("Pomiary w FiveM", () => ShowPage("fps")), Button("Ustawienia DNS", () => ShowPage("network"))])]));
        // Selecting the first adapter raises the handler above, which sets fiveMAdapter so
        // RefreshFiveMNetwork can start sampling.
        if (adapters.Items.Count > 0) adapters.SelectedIndex = 0;
    }

    /// <summary>
    /// Each call takes one counter sample and turns it into a rate against the previous one. It
    /// returns early unless the network tab is shown, its label is alive and an adapter is chosen.
    /// </summary>
    private void RefreshFiveMNetwork() {
        if (fiveMSection != "network" || fiveMNetworkStatus is null || fiveMNetworkStatus.IsDisposed || fiveMAdapter is null) return;
        try {
            AdapterSample sample = AdapterSample.Read(fiveMAdapter.Id);
            // When Between yields null, for example right after a reset, the label says it is
            // collecting another sample instead of showing a rate.
            AdapterRate? rate = AdapterRate.Between(fiveMPrevious, sample); fiveMPrevious = sample;
            // Link speed is shown in megabits: 1,000,000,000 bits per second reads as 1000 Mb/s.
            // Zero or less means no reading.
            string link = sample.LinkBitsPerSecond > 0 ? $"{sample.LinkBitsPerSecond/1_000_000.0:F0} Mb/s" : "brak odczytu";
            fiveMNetworkStatus.Text = $"Połączenie karty: {link}\r\n" + (rate is null ? "Zbieranie kolejnej próbki…" : $"Pobieranie: {rate.DownloadMbps:F2} Mb/s\r\nWysyłanie: {rate.UploadMbps:F2} Mb/s") + "\r\nZakres: cały interfejs, wszystkie aplikacje.";
        } catch (Exception ex) { fiveMPrevious = null; fiveMNetworkStatus.Text = "Odczyt sieci niedostępny: " + ex.Message; }
    }

    private void FiveMMeasurements(FlowLayoutPanel flow) {
        // Each button's caption is the command itself. Clicking copies it to the clipboard and
        // reports the result in the status bar.
        Button Copy(string command) => Button(command, () => { try { System.Windows.Forms.Clipboard.SetText(command); status.Text = "Skopiowano. Wklej ręcznie do konsoli F8 FiveM: " + command; } catch(Exception ex){ status.Text = "Nie skopiowano: " + ex.Message; } });
        flow.Controls.Add(Card("FPS i połączenie w grze", "Kopiuje komendę do wklejenia w konsoli F8 FiveM.", [
            Row([Copy("cl_drawperf true"), Copy("cl_drawperf false")]), Row([Copy("netgraph true"), Copy("netgraph false")])
        ]));
        flow.Controls.Add(Card("Zasoby i przycięcia", "Komendy konsoli F8 do sprawdzenia zasobów i pamięci gry.", [
            Row([Copy("resmon true"), Copy("resmon false")]), Row([Copy("strmem true"), Copy("strmem false")])
        ]));
        flow.Controls.Add(Card("Krótki profil klatek", "Profiler FiveM pokazuje skrypty, które obciążają procesor.", [
            Row([Copy("profiler record 500"), Copy("profiler status")]), Copy("profiler view")
        ]));
        flow.Controls.Add(Card("Porównanie przed / po", "Zmierz FPS 3 razy na tej samej trasie przed i po zmianie, potem porównaj.", []));
    }

    /// <summary>
    /// Creates the capture job lazily, once per form, under the change store's Fps folder.
    /// </summary>
    private FpsCaptureJob EnsureFpsJob() => fpsJob ??= new FpsCaptureJob(Path.Combine(changes.Store.DirectoryPath, "Fps"));

    private void StartFpsFromUi(ProcessRow process, int seconds, string? scenario, string? configuration) {
        // Refuses to start while another operation is busy or a capture is stopping or closing.
        if (busy || fpsStopping || fpsClosing) return;
        try {
            if (process is null) throw new InvalidOperationException("Najpierw wybierz proces gry.");
            // The request carries both the process id and its start time, along with duration,
            // output folder and the optional labels.
            EnsureFpsJob().Start(new FpsCaptureRequest(process.Id, process.StartedUtcTicks, process.Name, seconds, Path.Combine(changes.Store.DirectoryPath, "Fps"), scenario, configuration));
        }
        catch (Exception ex) { if (fpsCaptureOutput is not null && !fpsCaptureOutput.IsDisposed) fpsCaptureOutput.Text = "Nie rozpoczęto pomiaru: " + ex.Message; status.Text = ex.Message; return; }
        RefreshFpsCaptureUi();
    }

    private async Task StopFpsFromUi() {
        if (fpsStopping || fpsClosing || fpsJob is null) return;
        // fpsStopping disables both buttons for the whole await and blocks a second stop. finally
        // clears it even when StopAsync throws.
        fpsStopping = true; RefreshFpsCaptureUi();
        try { await fpsJob.StopAsync(); }
        catch (Exception ex) { status.Text = "Nie zatrzymano pomiaru FPS: " + ex.Message; }
        finally { fpsStopping = false; RefreshFpsCaptureUi(); }
    }

    /// <summary>
    /// Reads one job snapshot and derives button states, progress text and, once per job revision,
    /// the output box from it.
    /// </summary>
    private void RefreshFpsCaptureUi() {
        if (fpsJob is null || IsDisposed) return;
        FpsCaptureJobState job = fpsJob.Snapshot();
        if (fpsCaptureStart is not null && !fpsCaptureStart.IsDisposed) fpsCaptureStart.Enabled = !job.Active && !job.Recovery && !fpsStopping && !fpsClosing;
        // In recovery the stop button stays enabled and is relabelled as a retry.
        if (fpsCaptureStop is not null && !fpsCaptureStop.IsDisposed) { fpsCaptureStop.Enabled = (job.Active || job.Recovery) && !fpsStopping && !fpsClosing; fpsCaptureStop.Text = job.Recovery ? "Ponów zatrzymanie pomiaru" : "Przerwij pomiar FPS"; }
        string progress = job.Message;
        if (job.Phase == "Capturing" && job.Request is not null) {
            // The remaining time is clamped to the planned duration. Example: a 60-second capture
            // started 15.4 s ago shows about 45 s, never below 0 or above 60.
            double remaining = Math.Clamp(job.Request.Seconds - (DateTimeOffset.UtcNow - job.StartedUtc).TotalSeconds, 0, job.Request.Seconds);
            progress = $"Pomiar {job.Request.ProcessName}: około {Math.Ceiling(remaining):0} s planowanego czasu. Przejdź do gry; nie zmieniaj konfiguracji.";
        }
        if (fpsCaptureProgress is not null && !fpsCaptureProgress.IsDisposed) fpsCaptureProgress.Text = progress;
        // When the capture runs while another page is open, its progress is mirrored in the status
        // bar unless a busy operation owns it.
        if (job.Active && !busy && page != "fps") status.Text = "FPS: " + progress + " Zatrzymanie w module FPS.";
        // Output and reload run only when the job revision changed since the last refresh, so
        // repeated ticks do not rewrite the output box.
        if (job.Revision == fpsCaptureSeen) return;
        fpsCaptureSeen = job.Revision;
        if (fpsCaptureOutput is not null && !fpsCaptureOutput.IsDisposed) fpsCaptureOutput.Text = job.Result?.ToString() ?? job.Message;
        if (job.Phase == "Completed") fpsCaptureReload?.Invoke();
    }

    internal bool FpsOverlayRunning => fpsLiveProcess is not null;

    /// <summary>
    /// Replaces any running overlay, then starts the bundled capture tool for the given process,
    /// printing frame rows to standard output and exiting with the game. A reader thread feeds
    /// frame times into stats, and a 500 ms timer shows them in an overlay window.
    /// </summary>
    internal void StartFpsOverlay(ProcessRow game) {
        StopFpsOverlay();
        string executable = Path.Combine(AppContext.BaseDirectory, "tools", "PresentMon.exe");
        // A missing tool throws before any state is changed.
        if (!File.Exists(executable)) throw new FileNotFoundException("Brak dołączonego narzędzia PresentMon.");
        using FileStream? pinnedTool = NativeFpsCaptureRuntime.PinBundledTool(executable);
        ProcessStartInfo startInfo = new(executable) {
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true };
        // Each argument is added separately through ArgumentList, so no command-line quoting is
        // built by hand.
        foreach (string argument in new[]{"--process_id",game.Id.ToString(CultureInfo.InvariantCulture),"--output_stdout","--v1_metrics","--no_console_stats","--no_track_input","--terminate_on_proc_exit","--session_name","OptiControlLive","--stop_existing_session"})
            startInfo.ArgumentList.Add(argument);
        FpsLiveStats stats = new();
        // fpsLive is set before the process starts, so the reader thread and the timer share the
        // same stats object.
        fpsLive = stats;
        Process liveProcess = Process.Start(startInfo) ?? throw new IOException("Nie uruchomiono PresentMon.");
        pinnedTool?.Dispose();
        fpsLiveProcess = liveProcess;
        new Thread(() => {
            int frameColumn = -1;
            try {
                string? line;
                while ((line = liveProcess.StandardOutput.ReadLine()) is not null) {
                    // The first line read is treated as the header and only supplies the
                    // frame-time column index. Later lines are parsed against it.
                    if (frameColumn < 0) { frameColumn = FpsLiveStats.ColumnIndex(line); continue; }
                    if (FpsLiveStats.TryFrameTime(line, frameColumn, out double frameTime)) stats.Add(frameTime);
                }
            } catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
        }){IsBackground=true,Name="FPS overlay reader"}.Start();
        fpsOverlay = new FpsOverlayWindow();
        fpsOverlay.Show();
        fpsOverlayTimer = new System.Windows.Forms.Timer { Interval = 500 };
        fpsOverlayTimer.Tick += (_,_) => {
            if (fpsLiveProcess is null || fpsOverlay is null) return;
            // When the tool exits, its error output is read and the overlay is stopped. The status
            // then shows either that error or a game-closed message, plus a hint to elevate when
            // not running as administrator.
            if (fpsLiveProcess.HasExited) { string error=""; try { error=fpsLiveProcess.StandardError.ReadToEnd().Trim(); } catch(Exception ex) when (ex is IOException or InvalidOperationException){} StopFpsOverlay(); status.Text=string.IsNullOrEmpty(error)?UiText.Translate("Licznik FPS zakończony — gra została zamknięta."):UiText.Translate("Licznik FPS: ")+error+(Platform.IsAdmin?"":" "+UiText.Translate("Uruchom OptiControl jako administrator.")); return; }
            (double fps,double percentile) = stats.Snapshot(); fpsOverlay.SetText(fps>0?$"FPS {fps:0}  ·  1% low {percentile:0}":UiText.Translate("FPS — czekam na klatki…"));
        };
        fpsOverlayTimer.Start();
    }

    /// <summary>
    /// Tears down in a fixed order: the timer first, so a tick cannot run against a closed window,
    /// then the window, then the process tree. Each step checks for null, so a call with no overlay
    /// running does nothing.
    /// </summary>
    internal void StopFpsOverlay() {
        fpsOverlayTimer?.Dispose(); fpsOverlayTimer = null;
        fpsOverlay?.Close(); fpsOverlay?.Dispose(); fpsOverlay = null;
        if (fpsLiveProcess is not null) {
            // Errors from a process that exited in the meantime, or that cannot be killed, are
            // swallowed so disposal still runs.
            try { if (!fpsLiveProcess.HasExited) fpsLiveProcess.Kill(entireProcessTree: true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            fpsLiveProcess.Dispose(); fpsLiveProcess = null;
        }
        fpsLive = null;
    }
}
