/*
 * Drives the wizard pages for the basic, pro and peripherals modules of the main form, plus a
 * background check that keeps the game session in step with the games that are running. Each page
 * is built from a fresh WizardStore snapshot: a master card with on/off and autostart toggles,
 * then the catalog options for the current tab, whose toggles save selections straight back to the
 * store. Selection, import, suggestion and settings-editor paths follow the same order: reload the
 * settings, refuse while the module is running, save, then rebuild the page with ShowPage or call
 * refreshWizardGuidance. Game reconciliation reads the detector on the calling thread, does the
 * heavier runtime work on the thread pool, and sends every read or apply failure to the session
 * rollback. Shared state that gates these paths includes busy, wizardReconcileActive and
 * wizardRuntimeRevision.
 */
#nullable enable

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm
{
    /// <summary>
    /// Re-entrant calls while a reconcile is in progress return at once, because
    /// wizardReconcileActive is checked before any await.
    /// </summary>
    private async Task ReconcileWizardGamesAsync()
    {
        // The `?.Enabled != true` test also covers a null session runtime; an active FPS job
        // blocks reconciliation entirely.
        if (IsDisposed || Disposing || busy || wizardReconcileActive ||
            wizardGameSessions?.Enabled != true || gameDetector is null ||
            fpsJob?.Snapshot().Active == true) return;
        // The flag is raised before the first await and cleared in finally, so every later return
        // path releases it.
        wizardReconcileActive = true;
        // The runtime instance and revision are captured here so that, after the await, the code
        // can tell whether the runtime was replaced or revised in the meantime.
        var runtime = wizardGameSessions;
        var revision = wizardRuntimeRevision;
        try
        {
            var games = gameDetector.GetActiveGames();
            var needed = false;
            // The read error is kept rather than rethrown so it can be routed into the same
            // rollback path as an apply failure.
            Exception? readError = null;
            try
            {
                needed = await Task.Run(() => runtime.NeedsReconcile(games));
            }
            catch (Exception error)
            {
                readError = error;
            }
            // This check drops stale work after the await. It also returns when no reconcile is
            // needed and the read succeeded. If needed is false but readError is set, execution
            // still continues so that the rollback runs.
            if (IsDisposed || Disposing || revision != wizardRuntimeRevision ||
                !ReferenceEquals(runtime, wizardGameSessions) || !runtime.Enabled ||
                !needed && readError is null) return;
            // The reconcile and any rollback run inside Work, which is given a status message to
            // show.
            await Work(async () =>
            {
                try
                {
                    // A failed read is not observed again here: it goes straight to the rollback
                    // below, like a failed apply, so a half-known session never stays active.
                    if (readError is not null) throw readError;
                    // The same games snapshot that NeedsReconcile judged is the one applied, so
                    // the decision and the action see identical input.
                    await Task.Run(() => runtime.Reconcile(games));
                }
                catch (Exception error)
                {
                    // Both failure kinds end here, handing the runtime and the error to
                    // RollBackProSessionAsync.
                    await RollBackProSessionAsync(runtime, error);
                }
            }, "Zaktualizowano sesję gier i jej historię.", true);
            // Reached only on paths that went through Work; the early returns above skip the
            // guidance refresh.
            refreshWizardGuidance?.Invoke();
        }
        finally { wizardReconcileActive = false; }
    }
    /// <summary>
    /// By the time this runs, the row already shows the new state. Each refusal therefore sets it
    /// back to !selected and repaints it: silently when busy, and with a message dialog when saving
    /// fails or the module is running.
    /// </summary>
    private void SaveWizardSelection(string module, string id, bool selected, WizardSettingRow row)
    {
        try
        {
            if (busy) { row.IsChecked = !selected; row.Invalidate(); return; }
            // Settings are reloaded for each toggle instead of reusing the page-build snapshot, so
            // the save writes on top of the current stored state.
            var settings = WizardStore.Load();
            if (ModuleRunning(module, settings))
                throw new InvalidOperationException("Najpierw wyłącz profil, aby zmienić jego zakres.");
            if (selected) settings.Module(module).Selected.Add(id); else settings.Module(module).Selected.Remove(id);
            WizardStore.Save(settings);
            refreshWizardGuidance?.Invoke();
        }
        catch (Exception error) { row.IsChecked = !selected; row.Invalidate(); NativeDialog.Show(DialogOwner, error.Message, "Wybór profilu"); }
    }
    /// <summary>
    /// The three pages differ only in module key, remembered tab field and tab captions. The
    /// callback writes the chosen tab back so that the rebuilt page opens on it.
    /// </summary>
    private void BasicOptimizationPage() => WizardModulePage("basic", basicOptTab, ["Windows", "Usługi", "Wyświetlanie", "Zasilanie"],
        i => basicOptTab = i);
    private void ProOptimizationPage() => WizardModulePage("pro", proOptTab, ["Najważniejsze", "Gry", "Listy programów", "Zaawansowane"],
        i => proOptTab = i);
    private void PeripheralsPage() => WizardModulePage("peripherals", peripheralsTab,
        ["Mysz", "Klawiatura", "Kolejki i Timer", "Suwaki precyzyjne"], i => peripheralsTab = i);

    /// <summary>
    /// The page is always rebuilt whole from stored settings; tab changes, imports and suggestions
    /// all call ShowPage instead of patching controls. Option rows are disabled while the module
    /// runs, matching the running checks in the save paths.
    /// </summary>
    private void WizardModulePage(string module, int tab, string[] tabs, Action<int> chooseTab)
    {
        var settings = WizardStore.Load();
        var config = settings.Module(module);
        var running = ModuleRunning(module, settings);
        var page = Page(ModuleTitle(module), "1. Wybierz zakres. 2. Przejrzyj dokładny plan. 3. Zastosuj profil i sprawdź wynik w grze.");
        var shownAutostart = false;
        try
        {
            // Autostart appears on only when the stored flag is set and the real startup entry
            // matches the enabled state. If reading the target throws, shownAutostart stays false
            // and the toggle shows off.
            var target = new ApplicationStartupTarget(changes.Store.DirectoryPath);
            shownAutostart = target.Equivalent(target.Read(), target.EnabledState());
        }
        catch { /* Settings UI remains readable even if the target is invalid. */ }
        // The badge counts the selected ids and the pending history records that WizardReadiness
        // assigns to this module.
        var guide = new WizardMasterCard
        {
            HeaderTitle = ModuleTitle(module),
            Description = "1) Poniżej zaznacz, co chcesz zmienić. 2) Włącz ten przełącznik — zobaczysz podgląd i dopiero wtedy zatwierdzisz. Wyłączenie przełącznika cofa wszystkie zmiany tego modułu.",
            MasterEnabled = running,
            AutostartEnabled = config.Autostart && shownAutostart,
            AutostartSubtitle = "Uruchamia OptiControl i wybrany profil przy logowaniu do tego konta.",
            TelemetryBadge = $"WYBRANO {config.Selected.Count} · W HISTORII {changes.SnapshotRecords().Count(r => r.Pending && WizardReadiness.Owns(module, r))}",
            FeaturePills = [("\uE73E", "Podgląd przed zapisem"), ("\uE81C", "Cofanie własnych zmian")],
            MasterToggled = enabled => enabled ? SetWizardModuleAsync(module, true) : SetWizardModuleAsync(module, false),
            AutostartToggled = enabled => SetWizardAutostartAsync(module, enabled)
        };
        page.Controls.Add(guide);
        // AddWizardGuidance returns a refresh callback; it is called at the end, once the options
        // card is in place.
        var refreshGuidance = AddWizardGuidance(page, module, guide, null);

        var card = new NativeCard();
        // Paired with ResumeLayout(false) further down, so adding the rows does not trigger a
        // layout pass for each control.
        card.SuspendLayout();
        var cardHeader = new WizardSectionHeader
        {
            HeaderTitle = "Co ma zostać zmienione",
            Subtitle = "Przełącznik w wierszu to Twój wybór, a nie stan Windows. Nic się nie zmienia przed zatwierdzeniem podglądu.",
            Tabs = tabs,
            SelectedTabIndex = tab,
            TabSelected = i => { chooseTab(i); this.ShowPage(ModulePage(module)); }
        };
        card.Controls.Add(cardHeader);
        // Only the catalog options of this module on the selected tab are listed; the tab captions
        // follow the catalog's tab numbers.
        foreach (var option in WizardCatalog.Options.Where(o => o.Module == module && o.Tab == tab))
        {
            // The initial check state comes from the saved selection, and Tag carries the catalog
            // id of the row.
            var row = new WizardSettingRow("\uE713", option.Title, option.Description, config.Selected.Contains(option.Id), false, false)
            {
                Enabled = !running,
                AccessibleName = option.Title,
                AccessibleDescription = "Wybór do profilu. " + option.Description,
                Tag = option.Id
            };
            // The row itself is captured so SaveWizardSelection can undo its visual state if
            // saving is refused.
            row.Toggled = selected => SaveWizardSelection(module, option.Id, selected, row);
            card.Controls.Add(row);
        }
        // Extra navigation appears only on pro tab 0 and peripherals tab 3; the latter opens the
        // system settings pages for mouse and keyboard.
        if (module == "pro" && tab == 0)
        {
            card.Controls.Add(Button("Rzeczywisty odczyt pamięci RAM →",
                () => ShowPage("memory"), false));
        }
        if (module == "peripherals" && tab == 3)
        {
            card.Controls.Add(Row(Button("Suwaki myszy", () => NativeSettingsLauncher.Open("mouse-buttons"), false),
                Button("Suwaki klawiatury", () => NativeSettingsLauncher.Open("keyboard-properties"), false)));
        }

        // The output box stays hidden until the preview button is pressed for the first time.
        var output = OutputBox(150);
        output.Visible = false;
        var preview = Button("Odczytaj stany wybranych ustawień",
            async () => {
                try
                {
                    output.Visible = true;
                    // A placeholder line is shown while the read runs; the inventory lines replace
                    // it when the task completes.
                    output.Lines = ["Podgląd nie zmienia ustawień, ponieważ wszystkie operacje tylko odczytują wartość."];
                    // Settings are reloaded at click time, so the preview covers selections
                    // toggled after the page was built.
                    output.Lines = await Task.Run(() => ReadInventory(module, WizardStore.Load().Module(module), null).ToArray());
                }
                catch (Exception error)
                {
                    output.Visible = true;
                    output.Lines = [error.Message, "Zachowaj ten komunikat; bez odczytu nie tworzymy profilu dla nieznanego ustawienia."];
                }
            }, false);
        preview.Name = "wizard-read-preview";
        card.Controls.Add(Row(preview,
            Button("Ustawienia i listy profilu", () => EditWizardSettings(module), false),
            Button("Zaproponuj zakres", () => SuggestWizardSettings(module), false)));
        card.Controls.Add(Row(
            Button("Eksport profilu JSON", () => ExportWizardSettings(module), false),
            Button("Import wyborów JSON", () => ImportWizardSettings(module), false)));
        card.Controls.Add(output);
        // Repaints the card on resize so its drawing follows the new size.
        card.SizeChanged += (_, _) => card.Invalidate();
        card.ResumeLayout(false);
        page.Controls.Add(card);
        if (module == "pro") page.Controls.Add(EmergencyCard());
        refreshGuidance();
        Finish(page);
    }
    /// <summary>
    /// The file holds only this module, with Enabled and Autostart cleared, so importing it never
    /// switches a profile on by itself. These flags are changed only on the loaded copy, which is
    /// not saved back to the store.
    /// </summary>
    private void ExportWizardSettings(string module)
    {
        using var dialog = new SaveFileDialog { Filter = "Profil OptiControl|*.json", FileName = $"OptiControl-{module}.json" };
        if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
        try
        {
            var export = new WizardSettings();
            export.Modules[module] = WizardStore.Load().Module(module);
            export.Modules[module].Enabled = false; export.Modules[module].Autostart = false;
            File.WriteAllText(dialog.FileName, Json.Encode(export));
        }
        catch (Exception error) { NativeDialog.Show(DialogOwner, error.Message); }
    }
    /// <summary>
    /// The import refuses while the module runs and rejects files over 1048576 bytes (1 MiB) before
    /// reading them. It then validates the file and requires this module's key; any other modules
    /// in the file are ignored.
    /// </summary>
    private void ImportWizardSettings(string module)
    {
        using var dialog = new OpenFileDialog { Filter = "Profil OptiControl|*.json" };
        if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
        try
        {
            var settings = WizardStore.Load();
            if (ModuleRunning(module, settings)) throw new InvalidOperationException("Najpierw wyłącz profil.");
            if (new FileInfo(dialog.FileName).Length > 1048576L) throw new InvalidDataException("Profil przekracza 1 MB.");
            var imported = Json.Decode<WizardSettings>(File.ReadAllText(dialog.FileName));
            imported.Validate();
            if (!imported.Modules.TryGetValue(module, out var config))
                throw new InvalidDataException("Brak właściwego modułu w pliku.");
            // The imported config replaces the stored one, but it is forced off and keeps the
            // current Autostart value, so an import changes only the selections and lists.
            config.Enabled = false; config.Autostart = settings.Module(module).Autostart;
            settings.Modules[module] = config;
            WizardStore.Save(settings);
            ShowPage(ModulePage(module));
        }
        catch (Exception error) { NativeDialog.Show(DialogOwner, error.Message, "Import profilu"); }
    }
    /// <summary>
    /// Suggestions come from fixed id lists: any module other than "basic" or "pro" gets the
    /// peripherals list. The processor count appears only in the message and does not affect the
    /// ids.
    /// </summary>
    private void SuggestWizardSettings(string module)
    {
        try
        {
            var settings = WizardStore.Load();
            if (ModuleRunning(module, settings)) throw new InvalidOperationException("Najpierw wyłącz profil.");
            var ids = module == "basic" ? new[] { "game-mode", "game-dvr" }
                : module == "pro" ? new[] { "auto-games" }
                : new[] { "mouse-no-accel", "keyboard-repeat" };
            var examples = string.Join("\r\n", ids.Select(id => WizardCatalog.Get(id).Title));
            var message = $"Wykryto {Environment.ProcessorCount} procesorów logicznych. Propozycja jest punktem wyjścia, nie wynikiem benchmarku.\r\n\r\n{examples}\r\n\r\nZastąpić wybór w profilu? Ustawienia Windows nie zostaną teraz zmienione.";
            // Button2 is the default, so pressing Enter cancels; only an explicit OK replaces the
            // selection.
            if (NativeDialog.Show(DialogOwner, message, "Propozycja zakresu",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                return;
            // The suggestion replaces the whole selection rather than merging with it, using
            // ordinal string comparison.
            settings.Module(module).Selected = ids.ToHashSet(StringComparer.Ordinal);
            WizardStore.Save(settings);
            ShowPage(ModulePage(module));
        }
        catch (Exception error) { NativeDialog.Show(DialogOwner, error.Message); }
    }
    /// <summary>
    /// When a WizardSettingsRequested handler is attached, the request goes to it and the built-in
    /// dialog is skipped. Otherwise the dialog edits the loaded config in place and writes it only
    /// on "Zapisz wybór"; Cancel just closes, and the next load discards the edits.
    /// </summary>
    private void EditWizardSettings(string module, string? section = null)
    {
        if (WizardSettingsRequested is not null) { WizardSettingsRequested(module, section); refreshWizardGuidance?.Invoke(); return; }
        try
        {
            var settings = WizardStore.Load();
            if (ModuleRunning(module, settings)) throw new InvalidOperationException("Najpierw wyłącz profil.");
            var config = settings.Module(module);
            using var dialog = new Form
            {
                ShowInTaskbar = false,
                Text = "Ustawienia: " + ModuleTitle(module),
                Size = new Size(760, 680), MinimumSize = new Size(640, 500), StartPosition = FormStartPosition.CenterParent,
                BackColor = Background, ForeColor = TextColor, Font = UiFont()
            };
            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Padding = new Padding(18)
            };
            var plans = Combo(); plans.Width = 640;
            plans.AccessibleName = "Plan zasilania profilu";
            // Index 0 is the "no change" entry. The loop picks the plan whose Id matches
            // PowerPlan, and stays at 0 if none matches. Saving with index 0 writes null, because
            // a string item is not a PowerPlan.
            plans.Items.Add("Nie zmieniaj / bieżący plan dla USB");
            foreach (var plan in PowerTarget.Plans()) plans.Items.Add(plan);
            plans.SelectedIndex = 0;
            for (var i = 1; i < plans.Items.Count; i++)
                if (plans.Items[i] is PowerPlan plan && plan.Id == config.PowerPlan) plans.SelectedIndex = i;
            content.Controls.Add(Label("Plan zasilania (wybór nie stosuje planu)"));
            content.Controls.Add(plans);
            var exclusions = TextInput(string.Join(", ", config.TimerExclusions)); exclusions.Width = 640;
            content.Controls.Add(Label("Gry bez timera — nazwy procesów oddzielone przecinkami"));
            exclusions.Width = 480;
            content.Controls.Add(ProgramListField(exclusions, "Gry bez dokładniejszego zegara",
                "Gry, w których żądanie timera 0,5 ms powoduje przycięcia. Lewa lista: działające programy, prawa: wyjątki."));
            var background = TextInput(string.Join(", ", config.BackgroundProcesses)); background.Width = 640;
            content.Controls.Add(Label("Programy do BelowNormal na czas gry — np. chrome, msedge, discord"));
            background.Width = 480;
            content.Controls.Add(ProgramListField(background, "Programy w tle na czas gry",
                "Te programy dostaną niższy priorytet, gdy grasz. Nie są zamykane. Lewa lista: działające programy, prawa: Twoja lista."));
            var cpus = new CheckedListBox { Width = 640, Height = 120, CheckOnClick = true,
                BackColor = Background, ForeColor = TextColor, AccessibleName = "Rdzenie CPU dla procesu gry" };
            // At most 64 CPUs are listed because the masks are 64-bit. Bit i maps to "CPU i": for
            // example, CpuMask 5 (binary 101) checks CPU 0 and CPU 2.
            for (var i = 0; i < Math.Min(Environment.ProcessorCount, 64); i++)
                cpus.Items.Add("CPU " + i, (config.CpuMask & (1UL << i)) != 0);
            content.Controls.Add(Label("Jawna maska CPU. Brak wyboru oznacza brak konfiguracji; opcja Affinity wymaga wyboru."));
            var topology = CpuTopology.Current();
            if (topology.AffinityAdvice.Length > 0) content.Controls.Add(Label(topology.AffinityAdvice));
            content.Controls.Add(cpus);
            var bgCpus = new CheckedListBox { Width = 640, Height = 120, CheckOnClick = true,
                BackColor = Background, ForeColor = TextColor, AccessibleName = "Rdzenie CPU dla programów w tle" };
            for (var i = 0; i < Math.Min(Environment.ProcessorCount, 64); i++)
                bgCpus.Items.Add("CPU " + i, (config.BackgroundMask & (1UL << i)) != 0);
            content.Controls.Add(Label("Rdzenie dla programów w tle (opcja „Programy w tle na wybranych rdzeniach”). Najlepiej inne niż rdzenie gry."));
            content.Controls.Add(bgCpus);
            var neverGames = TextInput(string.Join(", ", config.NeverGames)); neverGames.Width = 480;
            content.Controls.Add(Label("Programy, przy których Premium się nie włącza, nawet na pełnym ekranie"));
            content.Controls.Add(ProgramListField(neverGames, "Programy bez sesji Premium",
                "Te programy nigdy nie uruchomią sesji Premium, nawet gdy zajmują cały ekran. Lewa lista: działające programy, prawa: wykluczenia."));
            var gpu = new CheckedListBox { Width = 640, Height = 135, CheckOnClick = true,
                BackColor = Background, ForeColor = TextColor, AccessibleName = "Opcje GPU profilu" };
            var gpuInfo = Label("Odczytaj sterownik przed zmianą listy GPU. Nie wykrywamy lepszych ustawień przez benchmark.");
            var gpuRead = false;
            // GPU options are unknown until a probe succeeds, and gpuRead records that. Without a
            // probe, saving keeps the existing GpuKeys unchanged.
            var readGpu = Button("Odczytaj dostępne opcje NVIDIA / AMD", async () =>
            {
                try
                {
                    // Driver DLL loading and GPU enumeration can be slow; keep
                    // the editor dialog responsive.
                    var probed = await Task.Run(() => new WorkerGpuProfileApi().Probe());
                    // The dialog may have been closed while the probe ran on the thread pool; its
                    // controls are then disposed and are left alone.
                    if (gpu.IsDisposed) return;
                    gpu.Items.Clear();
                    // Items are pre-checked when their key is already in the saved GpuKeys.
                    foreach (var option in probed.Options) gpu.Items.Add(option, config.GpuKeys.Contains(option.Key));
                    gpuRead = true;
                    gpuInfo.Text = $"{probed.Options.Count} obsługiwanych opcji. " + string.Join(" ", probed.Messages);
                }
                catch (Exception error)
                {
                    // Leave GpuKeys untouched so Cancel returns the exact
                    // configuration that existed before this editor opened.
                    if (!gpuInfo.IsDisposed) gpuInfo.Text = error.Message;
                }
            }, false);
            content.Controls.Add(readGpu);
            content.Controls.Add(gpu);
            content.Controls.Add(gpuInfo);
            // RightToLeft flow puts Cancel, added first, at the right edge, with the save button
            // to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
            var cancel = new NativeButton { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 120,
                Height = 36 };
            buttons.Controls.Add(cancel);
            dialog.CancelButton = cancel;
            buttons.Controls.Add(Button("Zapisz wybór", () =>
            {
                try
                {
                    config.TimerExclusions = ParseProcessList(exclusions.Text).ToList();
                    config.BackgroundProcesses = ParseProcessList(background.Text).ToList();
                    config.PowerPlan = (plans.SelectedItem as PowerPlan)?.Id;
                    // Both masks are rebuilt from zero on each save, so unchecking every CPU
                    // stores 0, meaning no mask is configured.
                    config.CpuMask = 0;
                    foreach (int i in cpus.CheckedIndices) config.CpuMask |= 1UL << i;
                    config.BackgroundMask = 0;
                    foreach (int i in bgCpus.CheckedIndices) config.BackgroundMask |= 1UL << i;
                    config.NeverGames = ParseProcessList(neverGames.Text).ToList();
                    // Checked items are GpuOption instances added by the probe, and only their
                    // keys are stored.
                    if (gpuRead) config.GpuKeys = gpu.CheckedItems.Cast<GpuOption>().Select(o => o.Key).ToList();
                    // The dialog closes with OK only after the save succeeds. If any step throws,
                    // the message is shown and the dialog stays open with the user's edits.
                    WizardStore.Save(settings); dialog.DialogResult = DialogResult.OK; dialog.Close();
                }
                catch (Exception error)
                {
                    NativeDialog.Show(dialog, error.Message, "Nie zapisano profilu");
                }
            }, true));
            dialog.Controls.Add(content); dialog.Controls.Add(buttons);
            dialog.Shown += (_, _) =>
            {
                // An unknown or null section falls back to focusing the power-plan list.
                Control focus = section switch { "cpu" => cpus, "background" => background, "gpu" => readGpu, _ => plans };
                content.ScrollControlIntoView(focus); focus.Focus();
            };
            dialog.ShowDialog(DialogOwner);
        }
        catch (Exception error) { NativeDialog.Show(DialogOwner, error.Message, "Ustawienia profilu"); }
        finally { refreshWizardGuidance?.Invoke(); }
    }
}
