/*
 * Builds several pages and cards of the main window: navigation highlighting, the boot and GPU
 * diagnostics cards, the Windows power mode cards, the global GPU driver profile card, the command
 * palette, the rendering of diagnostic checks, the dashboard and the storage page. Each builder
 * creates controls with the form's Card, Row, Button and Label helpers and adds them to a page
 * panel. Slow reads go to the thread pool through Task.Run, and their results are written back to
 * controls after the await. Shared form state ties the pages together: busy, the changes journal,
 * currentLoad, and the dashboard tiles that RefreshDashboardTelemetry updates after the dashboard
 * has been built.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;




namespace OptiControl;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Highlights the navigation button whose Tag equals key. A collapsed group that holds that
    /// button is expanded first, so the button can be seen. Items that are not NavigationButton are
    /// skipped. A key that matches nothing clears the selection on every button.
    /// </summary>
    void SelectNavigationPage(string key)
    {
        foreach (var group in navigationGroups)
            if (!group.Header.Expanded && group.Items.Exists(button => (string?)button.Tag == key)) group.Header.Expanded = true;
        foreach (var button in navigation)
        {
            if (button is not NavigationButton item) continue;
            var selected = (string?)item.Tag == key;

            // Only buttons whose state actually flips are repainted, so a page change invalidates
            // at most the old and the new button.
            if (item.Selected != selected)
            {
                item.Selected = selected;
                item.Invalidate();
            }
        }
    }

    /// <summary>
    /// Returns true only while an operation is busy, with one exception: the app's own firmware
    /// restart request during a Windows shutdown. Traced: (false, any, any) → false; (true, false,
    /// any) → true; (true, true, WindowsShutDown) → false; (true, true, any other reason) → true.
    /// </summary>
    internal static bool MustWaitBeforeClosing(
        bool operationBusy,
        bool ownFirmwareRequest,
        CloseReason reason) =>
        operationBusy && (!ownFirmwareRequest || reason != CloseReason.WindowsShutDown);

    /// <summary>
    /// Builds the boot mode card and the GPU memory access card, wires them to a FirmwarePageScope,
    /// and returns that scope's ExportJson. The caller can then fetch the JSON of the latest
    /// readings without holding the scope.
    /// </summary>
    private Func<string> PlatformDiagnosticsCards(FlowLayoutPanel flow)
    {
        Label bootStatus = Label(
            "Tryb rozruchu i obsługa wejścia do ustawień — odczyt na żądanie.",
            false);
        bootStatus.Name = "platform-boot-status";

        TextBox bootDetail = OutputBox(120);
        bootDetail.Name = "platform-boot-detail";
        bootDetail.WordWrap = true;
        bootDetail.ScrollBars = ScrollBars.Vertical;

        Label gpuStatus = Label("Odczyt DirectX na żądanie, osobno dla każdego adaptera.", false);
        gpuStatus.Name = "platform-gpu-status";

        TextBox gpuDetail = OutputBox(145);
        gpuDetail.Name = "platform-gpu-detail";
        gpuDetail.WordWrap = true;
        gpuDetail.ScrollBars = ScrollBars.Vertical;
        // Per-adapter detail stays hidden until a table row is selected, as handled by the
        // SelectionChanged handler further down.
        gpuDetail.Visible = false;

        DataGridView table = Grid(180);
        table.Name = "platform-gpu-list";
        table.AccessibleName = "Dostęp CPU do pamięci GPU";
        table.Visible = false;

        // The reads (through the form's firmware and GPU readers), the two confirmations of the
        // UEFI restart and the export run in FirmwarePageScope; this method builds the cards and
        // wires them.
        FirmwarePageScope view = new() { owner = this, bootStatus = bootStatus, bootDetail = bootDetail, gpuStatus = gpuStatus, gpuDetail = gpuDetail, table = table };

        // The column Name and DataPropertyName are both set to property, so bound rows must expose
        // Name, Memory, Architecture and UploadText. The weights are relative: 34 + 17 + 25 + 20 =
        // 96, so Adapter gets about 34/96 of the fill width.
        void AddColumn(string header, string property, float weight) =>
            table.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                DataPropertyName = property,
                Name = property,
                FillWeight = weight
            });

        AddColumn("Adapter", "Name", 34);
        AddColumn("Pamięć dedykowana", "Memory", 17);
        AddColumn("Architektura", "Architecture", 25);
        AddColumn("GPU Upload Heaps", "UploadText", 20);

        Button readBoot = Button("Odczytaj tryb i obsługę UEFI", view.ReadFirmware, false);
        readBoot.Name = "platform-boot-read";

        Button stopBoot = Button("Przerwij odczyt", view.StopFirmware, false);
        stopBoot.Name = "platform-boot-stop";

        // Restart stays disabled until a read shows that Windows can enter the firmware setup,
        // the app runs as administrator and no earlier request is pending.
        Button restart = Button("Uruchom ponownie do UEFI", view.RequestRestart, false);
        restart.Name = "platform-restart";

        Button recovery = Button("Odzyskiwanie Windows", view.OpenRecovery, false);
        recovery.Name = "platform-recovery";

        Button readGpu = Button("Sprawdź dostęp do VRAM", view.ReadGpu, false);
        readGpu.Name = "platform-gpu-read";

        Button stopGpu = Button("Przerwij odczyt", view.StopGpu, false);
        stopGpu.Name = "platform-gpu-stop";

        Button export = Button("Zapisz odczyty platformy JSON", view.Export, false);
        export.Name = "platform-export";

        // All seven buttons get the same sizing: each shrinks to its text, with 12 px of
        // horizontal padding.
        foreach (Button button in new[] { readBoot, stopBoot, restart, recovery, readGpu, stopGpu, export })
        {
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Padding = new Padding(12, 0, 12, 0);
        }

        FlowLayoutPanel bootCard = Card("Tryb rozruchu i wejście do UEFI",
            "Sprawdza tryb BIOS/UEFI i pozwala uruchomić komputer ponownie od razu do ustawień UEFI.",
            Row(readBoot, stopBoot), bootStatus, bootDetail, Row(restart, recovery));
        bootCard.Name = "platform-boot-card";
        flow.Controls.Add(bootCard);

        FlowLayoutPanel gpuCard = Card("ReBAR i dostęp CPU do pamięci GPU",
            "Sprawdza, czy procesor ma bezpośredni dostęp do pamięci karty graficznej.",
            Row(readGpu, stopGpu), gpuStatus, table, gpuDetail,
            Label("ReBAR włączysz w BIOS/UEFI (Above 4G Decoding + Re-Size BAR). Stan sprawdzisz też w panelu NVIDIA lub AMD Software.", false),
            export);
        gpuCard.Name = "platform-gpu-card";
        flow.Controls.Add(gpuCard);

        // The buttons are handed to the scope only after both cards exist. UpdateButtons, called
        // below, reads these fields, so it has to run after these assignments.
        view.readBoot = readBoot;
        view.stopBoot = stopBoot;
        view.restart = restart;
        view.readGpu = readGpu;
        view.stopGpu = stopGpu;
        view.export = export;
        view.gpuCard = gpuCard;

        // Handlers run in subscription order. ShowAdapter runs first, then the detail box is shown
        // or hidden and the card is refitted to its new height.
        table.SelectionChanged += view.ShowAdapter;
        table.SelectionChanged += (_, _) =>
        {
            gpuDetail.Visible = table.SelectedRows.Count > 0;
            FitContents(gpuCard);
        };

        view.UpdateButtons();
        return view.ExportJson;
    }

    /// <summary>
    /// Adds the Windows power mode card for the AC or DC scope and a grid with three mode cards.
    /// LoadMode reads the chosen mode off the UI thread and enables the choose buttons only after a
    /// read succeeds.
    /// </summary>
    private void PowerModeCards(FlowLayoutPanel flow)
    {
        ComboBox scope = Combo();
        scope.Items.AddRange(new object[] { "Zasilacz · AC", "Bateria · DC" });
        scope.SelectedIndex = 0;
        Label state = Label("Odczytuję wybrany tryb Windows…", false);
        List<Button> buttons = [];
        // generation is shared by every LoadMode call. Only the newest call may write to the label
        // or the buttons.
        int generation = 0;

        async Task LoadMode()
        {
            // Each load takes a new ticket. Example: switching from AC to DC quickly starts load 1
            // and then load 2. When load 1 finishes, generation is 2, not 1, so its result is
            // dropped and the buttons stay disabled until load 2 ends.
            int current = ++generation;
            bool battery = scope.SelectedIndex == 1;
            // The buttons stay disabled after a failed read, because only the success path enables
            // them again.
            foreach (var button in buttons) button.Enabled = false;
            state.Text = "Odczytuję wybrany tryb Windows…";

            try
            {
                Guid mode = await Task.Run(() => PowerModeTarget.Read(battery));
                if (current != generation) return;

                state.Text = "Wybrany tryb: " + PowerModeTarget.Describe(mode);
                foreach (var button in buttons) button.Enabled = true;
            }
            catch (Exception error)
            {
                if (current == generation) state.Text = error.Message;
            }
        }

        // Changing the AC/DC scope starts a fresh read, which overrides any read still running.
        scope.SelectedIndexChanged += async (_, _) => await LoadMode();
        flow.Controls.Add(Card("Tryb zasilania Windows",
            "Odpowiada wyborowi w Ustawienia → System → Zasilanie i bateria. Zasilacz i bateria mają niezależne ustawienia.",
            scope, state));

        NativeCardGrid grid = new()
        {
            MaxColumns = 3,
            NormalColumns = 3,
            CompactColumns = 1,
            FitCard = FitContents
        };
        // Three cards are built in this order. Guid.Empty stands for the middle, balanced mode
        // described in the text below.
        Guid[] modes = [PowerModeTarget.BestPerformance, Guid.Empty, PowerModeTarget.BestEfficiency];
        for (int i = 0; i < modes.Length; i++)
        {
            Guid mode = modes[i];
            string description = mode == PowerModeTarget.BestPerformance
                ? "Windows preferuje wydajność i szybszą reakcję pod obciążeniem. Możliwe wyższe zużycie prądu, temperatury, hałas i krótszy czas na baterii. Nie podkręca sprzętu ani nie gwarantuje wzrostu FPS."
                : mode == Guid.Empty
                    ? "Kompromis między wydajnością, temperaturą i zużyciem energii. Dobry do codziennej pracy."
                    : "Windows preferuje oszczędzanie energii. Pod obciążeniem komputer może reagować wolniej, za to działać ciszej i dłużej na baterii.";
            Button choose = Button("Wybierz ten tryb", async () =>
            {
                // Nothing is applied unless the user confirms with OK. The dialog title is the
                // mode's described name.
                if (MessageBox.Show(DialogOwner, description, PowerModeTarget.Describe(mode),
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;

                // The scope is read when the button is clicked, not when the card is built, so the
                // current AC/DC choice is the one written. The follow-up LoadMode refreshes the
                // label with what Windows now reports.
                await Apply(new PowerModeTarget(scope.SelectedIndex == 1), Json.Encode(mode));
                await LoadMode();
            }, mode == PowerModeTarget.BestPerformance);
            // Every choose button starts disabled. Only a successful LoadMode enables it.
            choose.Enabled = false;
            buttons.Add(choose);
            grid.Controls.Add(Card(PowerModeTarget.Describe(mode), description, choose));
        }

        flow.Controls.Add(grid);
        flow.Controls.Add(Card("Co oznacza ten wybór?", "Tryb zasilania Windows. Wyższa wydajność zwiększa pobór energii."));
        LoadWhenVisible(flow, LoadMode);
    }

    /// <summary>
    /// Builds the global GPU driver profile card. A probe button fills the checklist with the
    /// options the driver supports, and checking at least one option enables apply. selected holds
    /// the option keys, compared ordinally.
    /// </summary>
    private FlowLayoutPanel GpuProfilesCard()
    {
        WorkerGpuProfileApi api = new();
        CheckedListBox list = new()
        {
            Height = 200,
            CheckOnClick = true,
            BackColor = Background,
            ForeColor = TextColor,
            BorderStyle = BorderStyle.FixedSingle,
            Visible = false,
            AccessibleName = "Obsługiwane ustawienia globalnego profilu GPU"
        };
        Label status = Label("Sprawdź sterownik, aby zobaczyć obsługiwane opcje. Nic nie zmienia się podczas wykrywania.", false);
        Label detail = Label("Profil globalny obejmuje wszystkie aplikacje. Osobne profile gier mogą go nadpisywać.", false);
        HashSet<string> selected = new(StringComparer.Ordinal);
        // apply is declared as null first because the ItemCheck handler and the probe lambda
        // capture it before the button is created, so both test for null.
        Button? apply = null;

        // ItemCheck fires before the checkbox changes, so e.NewValue, not the list's current
        // state, decides whether the key is added or removed.
        list.ItemCheck += (_, e) =>
        {
            if (list.Items[e.Index] is not GpuOption option) return;

            if (e.NewValue == CheckState.Checked) selected.Add(option.Key);
            else selected.Remove(option.Key);
            if (apply != null) apply.Enabled = selected.Count > 0;
        };
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedItem is GpuOption option) detail.Text = option.Description;
        };

        apply = Button("Zastosuj wybrany profil globalny", async () =>
        {
            // The apply button can still be clicked with an empty selection through automation, so
            // an empty set does nothing.
            if (selected.Count == 0) return;

            // Each option goes through the change journal, so the previous driver value is kept in
            // History for undo.
            var choices = list.Items.Cast<GpuOption>().Where(o => selected.Contains(o.Key)).ToArray();
            // The chosen options keep the list's order, and the journal-backed Apply runs on the
            // thread pool through Work with its success message.
            await Work(() => Task.Run(() => GpuProfileService.Apply(changes, api, choices)), "Zastosowano wybrany profil globalny GPU.");
        }, true);
        apply.Enabled = false;

        return Card("Globalny profil GPU · NVIDIA / AMD",
            "Ustawia w sterowniku NVIDIA / AMD tryb maksymalnej wydajności. Nie zmienia zegarów ani napięć. Uruchom grę ponownie.",
            Button("Sprawdź dostępne opcje sterownika", async () =>
            {
                status.Text = "Sprawdzam sterownik…";

                try
                {
                    // Probe runs off the UI thread. If it throws, the old list and selection are
                    // left as they were, and only the status shows the error.
                    var options = (await Task.Run(api.Probe)).Options;
                    list.Items.Clear();
                    // The selection is cleared together with the items, so no key from an earlier
                    // probe can reach apply.
                    selected.Clear();
                    foreach (var option in options) list.Items.Add(option);
                    list.Visible = list.Items.Count > 0;
                    status.Text = list.Items.Count > 0
                        ? "Zaznacz opcje, które chcesz zastosować."
                        : "Sterownik nie udostępnia obsługiwanych opcji.";
                    // A new probe always starts with apply disabled, until an option is checked
                    // again.
                    if (apply != null) apply.Enabled = false;
                }
                catch (Exception error)
                {
                    status.Text = error.Message;
                }
            }, false),
            status, list, detail,
            Row(apply, Button("Historia i cofanie", () => ShowPage("history"), false)));
    }

    /// <summary>
    /// Uses the theme's number font family, for aligned digits.
    /// </summary>
    private Font MonoFont(float size = 10F, FontStyle style = FontStyle.Regular) =>
        UiFont(size, style, UiTheme.NumberFamily);

    private Label MonoLabel(string text, float size = 10F, bool bold = false, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        BackColor = Color.Transparent,
        ForeColor = color ?? TextColor,
        Font = MonoFont(size, bold ? FontStyle.Bold : FontStyle.Regular),
        Margin = new Padding(0, 4, 10, 6)
    };

    /// <summary>
    /// Pads the text with a space on each side in addition to the control padding.
    /// </summary>
    private Label BadgeLabel(string text, Color bg, Color fg) => new NativePill
    {
        Text = " " + text + " ",
        AutoSize = true,
        BackColor = bg,
        ForeColor = fg,
        Font = UiFont(8.25F, FontStyle.Bold),
        Padding = new Padding(5, 2, 5, 2),
        Margin = new Padding(0, 4, 8, 4)
    };

    /// <summary>
    /// Opens the command palette as a modal dialog and does nothing while an operation is busy. The
    /// entries are fixed commands first, then one per navigation button, then the palette
    /// shortcuts, then the report export and the sidebar toggle.
    /// </summary>
    void OpenCommandPaletteModal()
    {
        if (busy) return;

        List<CommandPaletteDialog.CommandEntry> entries =
        [
            new("Przejrzyj i zastosuj wybrany pakiet gracza", "GRACZ", async () =>
                await SetWizardModuleAsync("gamer", true, false, null)),
            new("Cofnij tylko pakiet gracza", "GRACZ", async () =>
                await SetWizardModuleAsync("gamer", false, false, null)),
            new("Odczyt wykorzystania pamięci RAM", "PAMIĘĆ", () => ShowPage("memory")),
            new("Awarie, BSOD i pliki minidump", "DIAGNOSTYKA", () =>
            {
                // The section is assigned before ShowPage runs. The same order is used in the next
                // two entries.
                toolsSection = "diagnostics"; ShowPage("tools");
            }),
            new("Zainstalowane programy i deinstalatory", "APLIKACJE", () =>
            {
                toolsSection = "apps"; ShowPage("tools");
            }),
            new("Przegląd pozostałości AppData i kwarantanna", "PLIKI", () =>
            {
                toolsSection = "leftovers"; ShowPage("tools");
            }),
            new("Tryb UEFI, ReBAR i dostęp do pamięci GPU", "SPRZĘT", () =>
                ShowPage("hardware")),
            new("Włącz precyzyjny Timer Windows 0.5 ms (NtSetTimerResolution)", "GRACZ", async () =>
                await Apply(new TimerLeaseTarget(Platform.TimerService, null), Json.Encode(true))),
            new("Wyczyść pamięć podręczną DNS (Flush DNS)", "SIEĆ", async () =>
                await Work(async () => await Maintenance.FlushDns(), "Wyczyszczono cache DNS."))
        ];

        // Each navigation button becomes an entry labelled by its AccessibleName, or by its Text
        // when that is null. The Tag is cast with !, so every navigation button is expected to
        // carry a string Tag.
        entries.AddRange(navigation.Select(button => new CommandPaletteDialog.CommandEntry(
            button.AccessibleName ?? button.Text,
            (string?)button.Tag == "gamer" ? "GRACZ" : "MODUŁ",
            () => ShowPage((string)button.Tag!))));
        entries.AddRange(PaletteShortcuts.Select(s => new CommandPaletteDialog.CommandEntry(
            s.Label, s.Area, () => OpenShortcut(s.Page))));
        entries.Add(new("Eksportuj raport historii zmian (JSON)", "POLECENIE", ExportReport));
        entries.Add(new("Zwiń lub rozwiń pasek boczny (Ctrl+B)", "UKŁAD",
            () => ToggleSidebarCollapse(true)));

        // using disposes the dialog once ShowDialog returns.
        using var palette = new CommandPaletteDialog(entries, UiFont(9.5F), UiFont(9F, family: UiTheme.NumberFamily),
            UiFont(9F, FontStyle.Bold));

        palette.ShowDialog(DialogOwner);
    }

    /// <summary>
    /// Accepts either a plain page key or "page:tab". Example: "gamer:2" finds the separator at
    /// index 5 and parses 2, stores it in gamerCockpitTab and shows "gamer". "fivem:1" shows
    /// "fivem" and ignores the tab. "tools:x" and ":3" fail the checks and are passed to ShowPage
    /// unchanged.
    /// </summary>
    void OpenShortcut(string target)
    {
        int separator = target.IndexOf(':');

        if (separator > 0 && int.TryParse(target[(separator + 1)..], out int tab))
        {
            if (target[..separator] == "gamer") gamerCockpitTab = tab;

            target = target[..separator];
        }

        ShowPage(target);
    }

    /// <summary>
    /// Replaces the panel's content with one badge and title row per check, then the value, with an
    /// optional Details button, then the detail text unless compact. Layout is suspended during the
    /// rebuild and resumed in finally, even if building throws.
    /// </summary>
    void PresentDiagnosticChecks(FlowLayoutPanel owner, DiagnosticScanResult result, bool compact = false,
        bool showActions = true)
    {
        owner.SuspendLayout();

        try
        {
            // The ToArray snapshot is needed because disposing a control removes it from the
            // collection being enumerated.
            foreach (var old in owner.Controls.Cast<Control>().ToArray()) old.Dispose();

            foreach (var check in result.Checks)
            {
                bool attention = check.State == DiagnosticState.Attention;
                // Attention maps to amber, Unavailable to muted, and any other state to the accent
                // color. The marker text follows the same three cases.
                var state = attention ? UiTheme.Amber : check.State == DiagnosticState.Unavailable ? Muted : Accent;
                var marker = attention ? "SPRAWDŹ" : check.State == DiagnosticState.Unavailable ? "BRAK ODCZYTU" : "ODCZYTANO";
                // The badge background is the state color at alpha 30 of 255, with the full color
                // for the text.
                Label badge = BadgeLabel(marker, Color.FromArgb(30, state), state);
                badge.AccessibleName = $"{check.Title}: {marker}";
                Label value = Label(check.Value, false);
                Label title = Label(check.Title, true);
                title.Name = "diagnostic-title-" + check.Id;
                value.Name = "diagnostic-value-" + check.Id;
                value.AccessibleDescription = check.Detail;
                techToolTip.SetToolTip(value, check.Detail);
                owner.Controls.Add(Row(badge, title));
                owner.Controls.Add(showActions ? Row(value, Button("Szczegóły", () => ShowPage(check.Page), false)) : value);
                // In compact mode the detail is not lost: it stays in the value's tooltip and
                // AccessibleDescription.
                if (!compact) owner.Controls.Add(Label(check.Detail, false));
            }

            FitContents(owner);
        }
        finally
        {
            owner.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Builds the dashboard: the load gauge, an on-demand diagnostic scan card, the CPU, GPU, RAM
    /// and disk tiles, quick-access tiles and the last five journal entries. It stores the tiles in
    /// form fields for RefreshDashboardTelemetry.
    /// </summary>
    void SmartCareDashboardPage()
    {
        var flow = Page("Przegląd", "Użycie procesora, pamięci i dysku, diagnostyka oraz skróty do najczęstszych zadań.");
        dashboardHero = new(Row(Button("Przejrzyj ustawienia  ↗", () => ShowPage("tweaks"), true),
            Button("Aplikacje Windows", () => ShowPage("debloat"), false)));
        // A reading Windows refuses leaves the gauge empty and says why in the status line; the
        // rest of the dashboard still opens.
        try { dashboardHero.SetReading(currentLoad ?? SystemLoad.Sample()); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or System.ComponentModel.Win32Exception)
        {
            status.Text = UiText.Translate("Odczyt procesora i pamięci niedostępny: ") + error.Message;
        }
        flow.Controls.Add(dashboardHero);

        FlowLayoutPanel diagnostic = new()
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty
        };
        Label diagnosticProgress = Label(
            "Sprawdź konfigurację, miejsce na dysku, dziennik i stan zabezpieczeń. Sam skan niczego nie zmienia.",
            false);
        diagnosticProgress.Name = "dashboard-scan-status";
        NativeSkeleton diagnosticSkeleton = new() { Height = 90, Visible = false };
        bool scanning = false;
        Button? scanButton = null;
        async void Scan()
        {
            // The scan is a page read, not a window operation: busy stays free, so navigation and
            // other actions remain available, and leaving the page cancels the scan and drops its
            // result. scanning guards against re-entry from this button and is cleared in
            // finally, so a failed scan does not leave the button locked.
            if (Equals(busy, true) || scanning) return;

            scanning = true;
            if (scanButton != null) scanButton.Enabled = false;
            diagnosticProgress.Text = "Trwa odczyt konfiguracji, dysku, dziennika i bezpieczeństwa.";
            diagnosticSkeleton.Visible = true;
            // Step messages of the scan; one arriving after the result is dropped.
            Progress<string> steps = new(message => { if (scanning && !diagnosticProgress.IsDisposed) diagnosticProgress.Text = message; });

            try
            {
                // The diagnostics object is created on the first scan and reused by later scans
                // through ??=. ReadPageTaskAsync receives the success callback and the error
                // callback.
                await ReadPageTaskAsync(diagnostic, token => (dashboardDiagnostics ??= DashboardDiagnostics.For(changes, securityReader)).ScanAsync(token, steps), result =>
                {
                    // scanning is cleared before the rows are drawn, so the step callback ignores
                    // any progress message that arrives afterwards.
                    scanning = false;
                    diagnosticSkeleton.Visible = false;
                    // The old result rows are disposed and replaced.
                    PresentDiagnosticChecks(diagnostic, result, compact: true);
                    // Example: 10 checks, 2 unavailable and 3 needing attention give "odczytano 8
                    // z 10", "Do sprawdzenia: 3", "brak odczytu: 2", plus the extra SPRAWDŹ note
                    // because 3 is not 0.
                    diagnosticProgress.Text = $"Diagnostyka zakończona: odczytano {result.Checks.Count - result.UnavailableCount} z {result.Checks.Count}. Do sprawdzenia: {result.AttentionCount} · brak odczytu: {result.UnavailableCount}."
                        + (result.AttentionCount == 0 ? "" : " Elementy ze statusem SPRAWDŹ są proponowane, nie zastosowane bez Twojej decyzji.");
                    Log("Scan zdrowia systemu zakończony.");
                }, error =>
                {
                    diagnosticSkeleton.Visible = false;
                    Label failed = Label("Diagnostyka nie zakończyła się: " + error.Message, false);
                    AccessibilityAnnouncer.Announce(failed, "Błąd diagnostyki: " + error.Message);
                    diagnosticProgress.Text = failed.Text;
                    Log(error.Message);
                });
            }
            finally
            {
                scanning = false;
                // The page may have been rebuilt while awaiting, so disposed controls are not
                // touched.
                if (!diagnosticSkeleton.IsDisposed) diagnosticSkeleton.Visible = false;
                if (scanButton is { IsDisposed: false }) scanButton.Enabled = true;
            }
        }
        scanButton = Button("Uruchom diagnostykę", Scan, true);
        scanButton.Name = "dashboard-scan";
        FlowLayoutPanel diagnosticCard = Card("Diagnostyka na żądanie",
            "Konfiguracja · dysk · historia · VBS / HVCI / Secure Boot",
            [diagnosticProgress, scanButton, diagnosticSkeleton, diagnostic]);

        NativeCardGrid tiles = new()
        {
            MaxColumns = 4,
            NormalColumns = 4,
            CompactColumns = 2
        };
        cpuTile = new() { Caption = "PROCESOR", Accent = Accent };
        gpuTile = new() { Caption = "KARTA GRAFICZNA", Accent = Accent };
        ramTile = new() { Caption = "PAMIĘĆ RAM", Accent = UiTheme.Accent };
        diskTile = new() { Caption = "DYSK SYSTEMOWY", Accent = Accent };
        // The GPU tile is not refreshed with the other tiles. It keeps this fixed text that points
        // to the hardware page.
        gpuTile.SetReading("—", "Odczyt na żądanie w Sprzęt i BIOS", null);
        tiles.Controls.AddRange([cpuTile, gpuTile, ramTile, diskTile]);
        flow.Controls.Add(tiles);

        NativeCardGrid dashboardCards = new()
        {
            FitCard = FitContents
        };

        List<Control> historyItems = new();
        // TakeLast(5) then Reverse lists up to five of the store's last records, the last record
        // first.
        foreach (var c in changes.Store.Records.TakeLast(5).Reverse())
        {
            historyItems.Add(Label(c.Title, true));
            historyItems.Add(Label( $"{c.CreatedUtc.ToLocalTime():dd.MM HH:mm} · {ChangeStatus(c.Status)}", false));
            // The undo button appears only for pending records. The foreach variable is fresh on
            // each pass, so each button restores its own record.
            if (c.Pending) historyItems.Add(Button("Cofnij tę zmianę", () => _ = Work(()=> Task.Run(() => changes.Restore(c)), "Pomoc!"), false));
        }
        // With no records, a hint takes the place of the list. The link to the full history is
        // appended in both cases.
        if (historyItems.Count == 0)
            historyItems.Add(Label("Brak zapisanych zmian. Zacznij od odczytu wybranego modułu.", false));

        historyItems.Add(Button("Cała historia", () => ShowPage("history"), false));

        // Quick-access tiles are buttons with the glyph and two spaces before the title. The
        // detail text goes to the accessible description and to the tooltip.
        Control Tile(string title, string detail, string glyph, string page)
        {
            Button tile = Button(glyph + "  " + title, () => ShowPage(page), false);
            tile.AccessibleName = title;
            tile.AccessibleDescription = detail;
            techToolTip.SetToolTip(tile, detail);
            return tile;
        }

        dashboardCards.Controls.Add(diagnosticCard);
        dashboardCards.Controls.Add(Card("Szybki dostęp", "Skróty do najczęściej używanych funkcji.",
            Row(Tile("Kokpit gracza", "Start, profil i pomiary", "\uE7FC", "gamer"),
                Tile("Uporządkuj pliki", "Kategorie i kwarantanna", "\uEDA2", "storage")),
            Row(Tile("Aplikacje Windows", "Ty wybierasz, co usunąć", "\uE7B8", "debloat"),
                Tile("Sesja FiveM", "Profil i pomiary", "\uE7FC", "fivem")),
            Button("Odczytaj GPU", () => ShowPage("hardware"), false)
            ));
        flow.Controls.Add(dashboardCards);

        flow.Controls.Add(Card("Ostatnie zmiany", "Każda operacja ma swoją historię. Ostatnie pięć wpisów z lokalnego dziennika.",
              [.. historyItems]));
        Finish(flow);
        RefreshTitlebarTelemetry();
    }

    /// <summary>
    /// Maps journal status codes to display text. Any unknown code is shown as it is, e.g. "Custom"
    /// stays "Custom".
    /// </summary>
    internal static string ChangeStatus(string status) => status switch
    {
        "Applied" => "Zastosowano",
        "Restored" => "Przywrócono",
        "Prepared" => "Przygotowano",
        "NeedsRecovery" => "Do odzyskania",
        "RolledBack" => "Cofnięto po błędzie",
        _ => status
    };

    /// <summary>
    /// Updates the dashboard from currentLoad. It returns when the dashboard has not been built,
    /// its tiles were disposed by a page change, or no sample exists yet.
    /// </summary>
    private void RefreshDashboardTelemetry()
    {
        if (cpuTile == null || cpuTile.IsDisposed || currentLoad == null) return;

        SystemLoadReading reading = currentLoad;
        dashboardHero?.SetReading(reading);
        // A missing CPU value shows "—" with no fill. Example: 42.6 gives "43%" and a fill of
        // 0.426.
        cpuTile.SetReading(reading.CpuPercent == null ? "—" : $"{reading.CpuPercent:F0}%",
            $"{Environment.ProcessorCount} procesorów logicznych",
            reading.CpuPercent == null ? null : reading.CpuPercent.Value / 100D);
        // Math.Max keeps the divisor at least 1. Example: 6.0 GB used of 16.0 GB gives a fill of
        // 0.375, while a reported total of 0 divides by 1 instead of 0.
        ramTile!.SetReading($"{reading.MemoryUsedGb:F1} GB", $"z {reading.MemoryTotalGb:F1} GB · próbka co 2 s",
            reading.MemoryUsedGb / Math.Max(1D, reading.MemoryTotalGb));
        try
        {
            DriveInfo drive = new(Path.GetPathRoot(Environment.SystemDirectory)!);
            // 1,073,741,824 bytes is 2^30, so sizes are shown in GiB. Example: 100 GiB free of 500
            // GiB shows "100 GB" with a used fill of 0.8.
            diskTile!.SetReading($"{drive.AvailableFreeSpace / 1_073_741_824D:F0} GB",
                "wolne · " + drive.Name,
                1D - (double)drive.AvailableFreeSpace / drive.TotalSize);
        }
        catch
        {
            diskTile!.SetReading("—", "Odczyt dysku niedostępny", null);
        }
    }

    /// <summary>
    /// Shows the system drive card with a used/free bar, then the cleanup content and the page
    /// finish. If the drive cannot be read, a card with the error takes the drive card's place, and
    /// the rest of the page is still built.
    /// </summary>
    void StorageDeepCleanPage()
    {
        var flow = Page("Pliki i porządki", "Sprawdź pliki przed zmianą. Kwarantanna pozwala je później odtworzyć.");
        try
        {
            DriveInfo drive = new(Path.GetPathRoot(Environment.SystemDirectory)!);
            double total = drive.TotalSize / 1_073_741_824D;
            double free = drive.AvailableFreeSpace / 1_073_741_824D;
            // AvailableFreeSpace is the space available to the current user, so the "Zajęte"
            // segment, computed as total minus free, also counts space held back by quotas.
            SegmentedStorageBar bar = new()
            {
                BackColor = Surface,
                TotalGigabytes = total,
                Segments =
                [
                    new("Zajęte", total - free, UiTheme.Blue),
                    new("Wolne", free, Accent)
                ]
            };
            flow.Controls.Add(Card("Dysk " + drive.Name, $"{drive.DriveFormat}  ·  {total:F1} GB pojemności  ·  {free:F1} GB dostępne",
                bar));
        }
        catch (Exception error)
        {
            flow.Controls.Add(Card("Dysk niedostępny", error.Message));
        }
        CleanupPage(flow);
        Finish(flow);
    }
}
