/*
 * Builds the gamer cockpit page of the main form and the cards it embeds: an in-game FPS counter,
 * local backups of game settings files, per-game and global Windows graphics preferences, a list
 * of running games with manual priority buttons, and a three-step quick start. The dashboard is
 * rebuilt whenever a tab is picked, so gamerBoostBtn, gamerHero, gamerTechList and activeGamesList
 * are reassigned on each build, and the refresh methods write to whichever controls are current
 * and return early once those are disposed. Graphics writes pass through changes.Apply with a
 * "graphics:" owner tag, which is how the revert button later finds them. The game detector is
 * created lazily on first use, and its events redraw the active game list.
 */
using System.Diagnostics;
namespace OptiControl;

public sealed partial class MainForm
{
    /// <summary>
    /// Card that starts or stops the FPS overlay for a program the user picks; the state label
    /// shows the outcome or the error text.
    /// </summary>
    private Control FpsOverlayCard()
    {
        var state = Label(FpsOverlayRunning ? UiText.Translate("Licznik działa.") : "", false);
        var showButton = Button("Pokaż licznik FPS w grze", () =>
        {
            // PickProgram returns null when the user cancels, and then nothing starts.
            var app = PickProgram("Licznik FPS w grze", "Uruchom grę, a potem wybierz ją tutaj. Licznik pojawi się w lewym górnym rogu ekranu i zniknie po zamknięciu gry.");
            if (app is null) return;
            // Only the listed I/O, data, Win32 and invalid-operation exceptions are caught and
            // shown in the label; any other exception propagates out of the click handler.
            try { StartFpsOverlay(app.Main); state.Text = UiText.Translate("Licznik działa: ") + app.Title; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.ComponentModel.Win32Exception or InvalidOperationException) { state.Text = ex.Message; }
        }, true);
        var hideButton = Button("Ukryj licznik", () => { StopFpsOverlay(); state.Text = UiText.Translate("Licznik ukryty."); }, false);
        return Card("Licznik FPS w grze", "Średnie FPS z ostatniej sekundy i 1% low z ostatnich 10 sekund, na wierzchu gry. Nie wstrzykuje kodu do gry (PresentMon, ETW) — może wymagać uruchomienia OptiControl jako administrator. Działa w trybie okna bez ramki i pełnoekranowym z optymalizacjami Windows.", Row(showButton, hideButton), state);
    }

    /// <summary>
    /// Settable confirmation callback, declared next to the game settings card.
    /// </summary>
    internal Func<string, bool>? GameConfigConfirmation { get; set; }

    /// <summary>
    /// Card or embedded section for copying and restoring a game's settings files; embedded drops
    /// the card title so the content fits inside a dashboard tab.
    /// </summary>
    private Control GameConfigCard(bool embedded = false)
    {
        // Backups live in a GameConfigs folder inside the directory of the change store.
        var service = new GameConfigBackup(Path.Combine(changes.Store.DirectoryPath, "GameConfigs"));
        var games = new NativeComboBox { Width = UiTheme.Px(this, 260), Font = UiFont() };
        var snapshots = new NativeComboBox { Width = UiTheme.Px(this, 420), Font = UiFont() };
        var info = Label("Wybierz grę.");
        // Only catalog games with at least one settings file found on this machine are listed, so
        // combo box index i always refers to detected[i].
        var detected = GameConfigBackup.Catalog.Where(g => service.Find(g).Count > 0).ToList();
        foreach (var g in detected) games.Items.Add(g.Name);
        // Reloads the snapshot list for the selected game and preselects the first entry, so the
        // restore button has a selection whenever at least one snapshot exists.
        void ShowSnapshots()
        {
            snapshots.Items.Clear();
            foreach (var s in service.List(detected[games.SelectedIndex])) snapshots.Items.Add(s.CreatedLocal.ToString("dd.MM.yyyy HH:mm") + " — " + UiText.Translate(s.Reason));
            if (snapshots.Items.Count > 0) snapshots.SelectedIndex = 0;
        }
        // The handler is attached before SelectedIndex is set below, so selecting the first game
        // also loads its snapshots on startup.
        games.SelectedIndexChanged += (_, _) => ShowSnapshots();
        if (games.Items.Count > 0) games.SelectedIndex = 0; else info.Text = UiText.Translate("Nie wykryto wspieranych gier zainstalowanych na tym komputerze.");
        var save = Button("Zapisz kopię ustawień", async () =>
        {
            // The confirmation names every settings file Find returns for the game, and the copy
            // runs on a worker thread through Work.
            var game = detected[games.SelectedIndex];
            string description = UiText.Translate("Zostanie skopiowany plik ") + string.Join(", ", service.Find(game).Select(Path.GetFileName)) + UiText.Translate(": ") + game.Name + UiText.Translate(". Plik lokalny pozostaje na tym komputerze.");
            if (!Confirm(UiText.Translate("Kopia ustawień gry"), description)) return;
            await Work(() => Task.Run(() => service.Backup(game)), UiText.Translate("Zapisano kopię ustawień gry."));
            // Refreshing afterwards makes the new copy appear in the snapshot list.
            ShowSnapshots();
        }, true);
        var restore = Button("Przywróć wybraną kopię", async () =>
        {
            var game = detected[games.SelectedIndex];
            // No snapshot is selected when the game has no copies yet; the status bar then asks
            // for a choice.
            if (snapshots.SelectedIndex < 0) { status.Text = UiText.Translate("Wybierz kopię w pierwszym okienku."); return; }
            // Replace fills a {0} placeholder only if the translated text contains one; otherwise
            // the string is left unchanged.
            if (!Confirm(UiText.Translate("Przywracanie ustawień gry"), UiText.Translate("Poprzedni plik gry zostanie zapisany jako nowa kopia przed jego zastąpieniem. Przywrócić ").Replace("{0}", string.Join(", ", service.Find(game).Select(Path.GetFileName))) + snapshots.Text + UiText.Translate("?"))) return;
            // The chosen index is mapped into a fresh List call, which relies on List returning
            // snapshots in the same order as when ShowSnapshots filled the box.
            var chosen = service.List(game)[snapshots.SelectedIndex];
            await Work(() => Task.Run(() => service.Restore(game, chosen)), UiText.Translate("Przywrócono wybrane ustawienia gry."));
            // The restore also saves the current file as a new copy, so the list is reloaded to
            // show it.
            ShowSnapshots();
        }, false);
        if (embedded) return Section("Zapisz działające ustawienia grafiki i sterowania, zanim gra je zresetuje po aktualizacji. Kopie są lokalne, w folderze Data — nic nie jest pobierane ani wysyłane.", Row(games, save), info, Row(snapshots, restore));
        return Card("Kopie ustawień gier", "Zapisz działające ustawienia grafiki i sterowania, zanim gra je zresetuje po aktualizacji. Kopie są lokalne, w folderze Data — nic nie jest pobierane ani wysyłane.", Row(games, save), info, Row(snapshots, restore));
    }

    /// <summary>
    /// When set, this callback receives the preview text and replaces the Windows graphics dialog;
    /// its return value alone decides whether the settings are written.
    /// </summary>
    internal Func<string, bool>? GraphicsConfirmation { get; set; }

    /// <summary>
    /// Titleless vertical stack used when a card is embedded in a dashboard tab: description label
    /// first, then the given controls in order.
    /// </summary>
    private Control Section(string description, params Control[] controls)
    {
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        panel.Controls.Add(Label(description));
        panel.Controls.AddRange(controls);
        return panel;
    }

    /// <summary>
    /// Card for the Windows graphics preferences: two per-game switches that need a chosen .exe and
    /// two global switches that apply to all games.
    /// </summary>
    private Control GameGraphicsCard(bool embedded = false)
    {
        string? gamePath = null;
        var chosen = Label("Nie wybrano gry.");
        var gpu = new CheckBox { Text = "Używaj wydajnej karty graficznej (ważne w laptopach z dwiema kartami)", Checked = true, AutoSize = true, UseMnemonic = false };
        var fso = new CheckBox { Text = "Wyłącz optymalizacje pełnoekranowe dla tej gry", Checked = false, AutoSize = true, UseMnemonic = false };
        var windowed = new CheckBox { Text = "Optymalizacje dla gier w oknie — dotyczy wszystkich gier (Windows 11)", Checked = false, AutoSize = true, UseMnemonic = false };
        var vrr = new CheckBox { Text = "Optymalizacje VRR (G-SYNC / FreeSync) dla starszych gier DirectX — dotyczy wszystkich gier", Checked = false, AutoSize = true, UseMnemonic = false };
        try
        {
            // The global checkboxes start from the state Windows already has, so they show what is
            // currently on.
            windowed.Checked = new GraphicsPreferenceTarget("global-windowed").IsOn();
            vrr.Checked = new GraphicsPreferenceTarget("global-vrr").IsOn();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Odczyt bieżącego stanu jest pomocniczy; nie blokuje zapisu.
        }
        var pick = Button("Wybierz grę (.exe)…", () =>
        {
            // The using statement disposes the dialog once the handler returns.
            using var dialog = new OpenFileDialog { Filter = "Gra|*.exe", Title = "Wybierz plik uruchamiający grę" };
            if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
            gamePath = dialog.FileName;
            chosen.Text = "Gra: " + Path.GetFileName(gamePath);
            try
            {
                // Odzwierciedl to, co Windows już ustawił dla tej konkretnej gry.
                gpu.Checked = new GraphicsPreferenceTarget("gpu-high:" + gamePath).IsOn() || gpu.Checked;
                fso.Checked = new GraphicsPreferenceTarget("fso-off:" + gamePath).IsOn();
            }
            catch (Exception ex) { status.Text = "Nie odczytano ustawień gry: " + ex.Message; }
        });
        var apply = Button("Zastosuj ustawienia grafiki", async () =>
        {
            // Targets are built only from ticked boxes; an unticked box never switches a setting
            // off here, since that is done by the revert button.
            var targets = new List<GraphicsPreferenceTarget>();
            if (gamePath is not null && gpu.Checked) targets.Add(new GraphicsPreferenceTarget("gpu-high:" + gamePath));
            if (gamePath is not null && fso.Checked) targets.Add(new GraphicsPreferenceTarget("fso-off:" + gamePath));
            if (windowed.Checked) targets.Add(new GraphicsPreferenceTarget("global-windowed"));
            if (vrr.Checked) targets.Add(new GraphicsPreferenceTarget("global-vrr"));
            // Settings that are already on are dropped, so the preview lists only real changes and
            // nothing is written twice.
            targets.RemoveAll(t => t.IsOn());
            if (targets.Count == 0)
            {
                // Distinguishes "nothing chosen" from "everything already on"; for example, with
                // no game picked and both global boxes clear, the first message appears.
                status.Text = gamePath is null && !windowed.Checked && !vrr.Checked ? "Najpierw wybierz grę albo zaznacz opcję dla wszystkich gier." : "Zaznaczone ustawienia są już włączone.";
                return;
            }
            string description = "Zostaną zapisane ustawienia grafiki Windows (konto użytkownika, bez administratora):\n\n" + string.Join("\n", targets.Select(t => "• " + t.Title)) + "\n\nKażdą zmianę cofniesz w Historii zmian. Uruchom grę ponownie, aby zadziałały.";
            // Because && binds tighter than ??, the callback decides when it is set; otherwise
            // SilentChecks blocks the write, and without it the dialog must return OK.
            bool approved = GraphicsConfirmation?.Invoke(description) ?? !SilentChecks && NativeDialog.Show(DialogOwner, description, "Podgląd zmian", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
            if (!approved) return;
            // Each target gets its own owner, "graphics:" plus its target string, so the revert
            // button can collect them by prefix and undo each one separately.
            await Work(() => Task.Run(() => { foreach (var t in targets) changes.Apply(t, t.Desired(), owner: "graphics:" + t.Target); }), "Zapisano ustawienia grafiki. Cofniesz je w Historii zmian.", false);
            RefreshModeStatus();
        }, true);
        var revert = Button("Cofnij ustawienia grafiki", async () =>
        {
            // Only records still pending with a "graphics:" owner count; Distinct makes
            // RestoreOwned run once per owner even when several records share it.
            var owners = changes.SnapshotRecords().Where(r => r.Pending && r.OperationOwner.StartsWith("graphics:", StringComparison.Ordinal)).Select(r => r.OperationOwner).Distinct().ToList();
            if (owners.Count == 0) { status.Text = "Brak ustawień grafiki zapisanych przez OptiControl."; return; }
            await Work(() => Task.Run(() => { foreach (var owner in owners) changes.RestoreOwned(owner); }), "Przywrócono poprzednie ustawienia grafiki Windows.", false);
            RefreshModeStatus();
        }, false);
        if (embedded) return Section("Te same przełączniki, które Windows ma w Ustawienia → Ekran → Grafika — zebrane w jednym miejscu. Podgląd przed zapisem, cofanie jednym kliknięciem.", Row(pick, apply, revert), chosen, gpu, fso, windowed, vrr);
        return Card("Grafika w grze", "Te same przełączniki, które Windows ma w Ustawienia → Ekran → Grafika — zebrane w jednym miejscu. Podgląd przed zapisem, cofanie jednym kliknięciem.", Row(pick, apply, revert), chosen, gpu, fso, windowed, vrr);
    }

    /// <summary>
    /// Idempotent: a second call returns at once, so handlers are never attached twice. A detector
    /// passed in is used in place of a new one.
    /// </summary>
    private void EnsureGameDetectorStarted(UniversalGameDetector? detector = null)
    {
        if (gameDetector is not null) return;
        gameDetector = detector ?? new UniversalGameDetector();
        gameDetector.GameDetected += game =>
        {
            // The IsDisposed checks keep detector events from touching controls after the form is
            // closed.
            if (!IsDisposed) { status.Text = "Wykryto grę: " + game.DisplayName + ". Stan zmian sprawdzisz w profilu Premium i Historii."; RefreshActiveGamesUi(true); }
        };
        gameDetector.GameClosed += _ => { if (!IsDisposed) RefreshActiveGamesUi(true); };
        gameDetector.ScanFailed += ex => { if (!IsDisposed) status.Text = "Nie odczytano gier: " + ex.Message; };
        gameDetector.Start();
    }

    /// <summary>
    /// Rebuilds the active game list from the detector's current snapshot; relayoutPage also
    /// resizes the page when the list height may have changed.
    /// </summary>
    private void RefreshActiveGamesUi(bool relayoutPage = false)
    {
        var list = activeGamesList;
        if (list is null || list.IsDisposed) return;
        list.SuspendLayout();
        // ToArray takes a copy first, because disposing a child removes it from Controls while the
        // loop is running.
        foreach (var control in list.Controls.Cast<Control>().ToArray()) control.Dispose();
        // With no detector yet, the list is empty and the hint says detection has to be started
        // with the button.
        var games = gameDetector?.GetActiveGames() ?? [];
        if (games.Count == 0) list.Controls.Add(Label(gameDetector is null ? "Odczyt gier uruchomisz przyciskiem. Detekcja nie zmienia priorytetów." : "Nie znaleziono procesu rozgrywki. Uruchom grę i odśwież listę."));
        {
            // The process is looked up by PID only at click time. If the game has exited or denies
            // access, the status says so.
            void SetPriority(int id, ProcessPriorityClass priority)
            {
                try { using var process = Process.GetProcessById(id); process.PriorityClass = priority; }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { status.Text = "Nie zmieniono priorytetu gry: " + ex.Message; }
            }
            // Each game gets a status row whose action raises its priority to High, plus a button
            // that sets it back to Normal.
            foreach (var item in games)
            {
                // The foreach variable is fresh on every iteration, so each row's lambda keeps its
                // own process id.
                list.Controls.Add(new LiquidGameStatusRow(item.DisplayName + " (PID " + item.ProcessId + ")", "Odczytany priorytet: " + item.CurrentPriority, true, item.IsBoosted, () => SetPriority(item.ProcessId, ProcessPriorityClass.High)));
                list.Controls.Add(Button("Cofnij ręczny priorytet tej gry", () => SetPriority(item.ProcessId, ProcessPriorityClass.Normal), false));
            }
            list.ResumeLayout(true);
            // Only a FlowLayoutPanel in the first body slot is treated as the page to resize.
            if (relayoutPage && body.Controls.Count > 0 && body.Controls[0] is FlowLayoutPanel page) ResizePage(page);
        }
    }

    /// <summary>
    /// Builds the whole gamer dashboard. Selecting a tab stores its index in gamerCockpitTab and
    /// calls ShowPage("gamer"), which rebuilds this page with that tab's content.
    /// </summary>
    private void SimpleGamerDashboardPage()
    {
        var page = Page("Kokpit gracza", "Tu zaczynasz: sprawdź komputer i popraw jednym kliknięciem. Zawsze zobaczysz podgląd, a każdą zmianę cofniesz.");
        gamerBoostBtn = new LiquidGlassButton { Text = "Przejrzyj i zastosuj pakiet", Glyph = "\uE945", Width = 326, Height = 36, PrimaryGlow = true, Font = UiFont(9.2f, FontStyle.Bold) };
        gamerBoostBtn.Click += async (_, _) =>
        {
            // Ignores clicks while another operation is busy.
            if (busy) return;
            try
            {
                // Readiness decides the route: a running module opens the safety page, an unmet
                // requirement opens the wizard for its first issue, and only otherwise is the
                // module applied.
                var readiness = WizardReadiness.Assess(WizardStore.Load(), "gamer", changes.SnapshotRecords(), false);
                if (readiness.SwitchOn)
                {
                    ShowPage("safety");
                    return;
                }
                if (readiness.Issues.Count > 0)
                {
                    OpenWizardRequirement("gamer", readiness.Issues[0]);
                    return;
                }
                await SetWizardModuleAsync("gamer", true);
            }
            catch (Exception ex) { NativeDialog.Show(DialogOwner, ex.Message); }
        };
        var revertBoost = new LiquidGlassButton { Text = "Cofnij ten pakiet", Glyph = "\uE777", Width = 196, Height = 36, Font = UiFont(9f) };
        revertBoost.Click += async (_, _) => await SetWizardModuleAsync("gamer", false);
        page.Controls.Add(GamingCheckCard());
        gamerHero = new LiquidGamerHeroPanel(gamerBoostBtn, revertBoost);
        page.Controls.Add(gamerHero);
        page.Controls.Add(CockpitCleanupCard());
        page.Controls.Add(QuickStartCard());
        AddWizardGuidance(page, "gamer", null, readiness =>
        {
            if (gamerBoostBtn is null || gamerBoostBtn.IsDisposed) return;
            gamerBoostBtn.Enabled = true;
            // The conditions are checked in order, so a running module shows the history label
            // even if setup issues remain.
            gamerBoostBtn.Text = readiness.SwitchOn ? "Otwórz historię pakietu" : readiness.State == WizardSetupState.NeedsSelection ? "Wybierz opcje pakietu" : readiness.State == WizardSetupState.NeedsSetup ? "Uzupełnij konfigurację" : "Przejrzyj i zastosuj pakiet";
            gamerBoostBtn.AccessibleDescription = readiness.Caption;
        });

        var details = new NativeCard();
        details.SuspendLayout();
        var cockpitTabs = new WizardSectionHeader
        {
            HeaderTitle = "Więcej dla gier",
            Subtitle = "Grafika, kopie ustawień, gry, RAM i DNS.",
            Tabs = ["Zmiany pakietu", "Pamięć RAM", "Gry i sesje", "Pomiary DNS", "Grafika w grze", "Kopie ustawień"],
            SelectedTabIndex = gamerCockpitTab
        };
        cockpitTabs.TabSelected = index => { gamerCockpitTab = index; ShowPage("gamer"); };
        details.Controls.Add(cockpitTabs);
        gamerTechList = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        activeGamesList = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        // Tab index 3, DNS measurements, has no case of its own and uses the default branch.
        switch (gamerCockpitTab)
        {
            case 0:
                details.Controls.Add(Label("Wyłącznie zapisy należące do tego pakietu. Nie jest to ocena FPS ani input lagu."));
                details.Controls.Add(gamerTechList);
                break;
            case 1:
                var load = SystemLoad.Sample();
                // Clamped at zero so a used value above the total cannot show negative free
                // memory; for example, 16.0 GB total and 11.5 GB used gives 4.5, formatted to one
                // decimal.
                var free = Math.Max(0, load.MemoryTotalGb - load.MemoryUsedGb);
                details.Controls.Add(Label($"Dostępne {free:F1} GB z {load.MemoryTotalGb:F1} GB. Windows zarządza pamięcią roboczą i cache; aplikacja nie odchudza obcych procesów."));
                details.Controls.Add(Button("Historia i rzeczywiste odczyty RAM →", () => ShowPage("memory"), false));
                break;
            case 2:
                details.Controls.Add(Label("Odczytowy detektor. Automatyzację włączasz jawnie w profilu Premium; sesja sprawdza PID i czas startu oraz przywraca własne ustawienia."));
                // Reading games starts the detector if needed, waits for a scan, then redraws the
                // list and resizes the page.
                details.Controls.Add(Row(Button("Odczytaj gry", async () => { EnsureGameDetectorStarted(); await gameDetector!.ScanAsync(); RefreshActiveGamesUi(true); }, false), Button("Ustawienia sesji Premium", () => ShowPage("pro-opt"), false), Button("Twoje gry…", () =>
        {
            try
            {
                var settings = WizardStore.Load();
                var values = EditProgramList("Twoje gry", "Lewa lista: działające programy. Prawa: gry, które OptiControl ma rozpoznawać. Plus dodaje, minus usuwa; możesz też wpisać nazwę i nacisnąć Enter.", settings.CustomGames);
                if (values is null) return;
                settings.CustomGames = values;
                // The list is saved to settings first and then copied into the detector's shared
                // static collection.
                WizardStore.Save(settings);
                // The lock guards that collection while it is cleared and refilled; other code
                // reading it under the same lock never sees a half-filled list.
                lock (UniversalGameDetector.CustomGames) { UniversalGameDetector.CustomGames.Clear(); foreach (var value in values) UniversalGameDetector.CustomGames.Add(value); }
                status.Text = "Zapisano listę gier: " + values.Count + ".";
            }
            catch (Exception ex) { NativeDialog.Show(DialogOwner, ex.Message); }
        }, false)));
                details.Controls.Add(activeGamesList);
                break;
            case 4:
                details.Controls.Add(GameGraphicsCard(true));
                break;
            case 5:
                details.Controls.Add(GameConfigCard(true));
                break;
            default:
                details.Controls.Add(Label("Zmierz rzeczywiste zapytania DNS, wybierz kartę i dopiero zastosuj serwery. Nie wybieramy automatycznie pierwszej karty ani rzekomo najszybszego operatora."));
                details.Controls.Add(Button("Porównaj DNS i wybierz kartę →", () => ShowPage("network"), false));
                break;
        }
        // Refits the card's children whenever the card is resized.
        details.SizeChanged += (_, _) => FitContents(details);
        details.ResumeLayout(false);
        page.Controls.Add(details);

        // Both lists are filled only after their panels exist; the active game list is not relaid
        // out here because Finish lays out the page.
        RefreshGamerScoreUi();
        RefreshActiveGamesUi();
        Finish(page);
    }

    /// <summary>
    /// Three-step guide for the gamer package: choose options, preview and apply, then measure and
    /// revert if needed.
    /// </summary>
    private Control QuickStartCard()
    {
        // Numbered step heading with extra top margin to separate the steps.
        Label Step(string number, string text)
        {
            var label = Label(number + "  " + text, true);
            label.Margin = new Padding(0, 8, 0, 0);
            return label;
        }

        var choose = Button("Wybierz opcje pakietu", () =>
        {
            try
            {
                // Changing the scope while the module runs is refused; the thrown exception is
                // caught below and shown as a dialog.
                if (ModuleRunning("gamer", WizardStore.Load())) throw new InvalidOperationException("Najpierw cofnij pakiet, aby zmienić jego zakres.");
                ChooseGamerOptions();
                // Refreshes the wizard guidance so the main button text reflects the new
                // selection.
                refreshWizardGuidance?.Invoke();
            }
            catch (Exception ex) { NativeDialog.Show(DialogOwner, ex.Message); }
        });
        // Reuses the hero button's click handler, so the same readiness routing applies; nothing
        // happens if that button has not been created.
        var apply = Button("Pokaż podgląd i zastosuj", () => gamerBoostBtn?.PerformClick(), true);
        var measure = Button("Zmierz FPS przed i po", () => ShowPage("fps"));
        var revert = Button("Cofnij wszystkie zmiany pakietu", async () => await SetWizardModuleAsync("gamer", false));
        return Card("Szybki start — 3 kroki", "Nie musisz znać ustawień Windows. Każda zmiana ma podgląd przed zapisem i można ją cofnąć jednym kliknięciem.",
            Step("1.", "Zaznacz, co ma zostać zmienione"),
            Label("Zaznaczone są tylko bezpieczne opcje. Zasilanie i kartę graficzną ustawisz osobno, jeśli chcesz."),
            Row(choose, Button("Ustawienia planu i GPU", () => EditWizardSettings("gamer"))),
            Step("2.", "Zastosuj — najpierw zobaczysz listę zmian"),
            Row(apply),
            Step("3.", "Zagraj i sprawdź efekt"),
            Label("Zmierz FPS w tej samej scenie gry przed i po zmianach. Jeśli coś działa gorzej, cofnij pakiet."),
            Row(measure, revert));
    }

    /// <summary>
    /// Shows the package state in the hero panel and rebuilds the per-change list of tab 0 when
    /// that list exists.
    /// </summary>
    private void RefreshGamerScoreUi(bool relayoutPage = false)
    {
        if (gamerHero is null || gamerHero.IsDisposed) return;
        var state = GamerOptimizer.GetStatus(changes);
        // TotalCount chooses between the two messages, and the hero is marked active only when at
        // least one change is active.
        gamerHero.SetHeroState(state.TotalCount == 0 ? "Pakiet gracza nie jest włączony. Zacznij od kroków poniżej — zobaczysz podgląd, zanim cokolwiek się zmieni." : "Pakiet gracza jest włączony: " + state.TotalCount + " zmian, każdą można cofnąć. Sprawdź efekt pomiarem FPS w tej samej scenie gry.", state.ActiveCount > 0, state.TotalCount, state.TotalCount);
        if (gamerTechList is not null && !gamerTechList.IsDisposed)
        {
            gamerTechList.SuspendLayout();
            // Disposing the old rows removes them from the panel before the new rows are added.
            foreach (var control in gamerTechList.Controls.Cast<Control>().ToArray()) control.Dispose();
            if (state.Details.Count == 0) gamerTechList.Controls.Add(Label("Brak otwartych zmian tego pakietu. Istniejących ustawień komputera nie zaliczamy do własnych optymalizacji."));
            foreach (var item in state.Details) gamerTechList.Controls.Add(new LiquidTechStatusRow(item.Name, item.IsActive, item.Impact));
            gamerTechList.ResumeLayout(true);
        }
        // Same page resize rule as in RefreshActiveGamesUi.
        if (relayoutPage && body.Controls.Count > 0 && body.Controls[0] is FlowLayoutPanel page) ResizePage(page);
    }
}
