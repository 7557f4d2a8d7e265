/*
 * Builds three system pages of the main window and the section classes behind them: the hardware
 * page ("BIOS i Ekran"), the FPS page and the Windows repair tools, plus a System tweaks section.
 * HardwarePage and FpsPage get a panel from Page, add their cards, call Finish and pass slow reads
 * to LoadWhenVisible so they start only once the page is shown. Each section keeps a reference to
 * the form and forwards work, page reads, dialogs and the change manager to it. The state that
 * outlives one page build therefore stays on the form, such as the FPS capture controls,
 * tweakSection and processRows. HardwareSection and RepairSection hand out the form's window
 * handle as IWin32Window. ControlSetup.Tap lets a control be configured inside an expression.
 */
namespace OptiControl;

/// <summary>
/// The system pages of the classic window: "BIOS i Ekran" (hardware overview of MainForm.HardwareInventory with
/// the screen, platform, security and specification cards of HardwareSection), the FPS page
/// (capture, history and comparisons of FpsSection) and Narzędzia → Windows (RepairSection).
/// The sections keep the controls of one page build; each page builds a new section.
/// </summary>
public sealed partial class MainForm
{
    // ---- Hardware overview of the "BIOS i Ekran" page (MainForm.HardwareInventory)
    /// <summary>Read state of the overview; hidden while empty.</summary>
    private Label _status = null!;
    /// <summary>Rows of the selected overview tab, rebuilt by BuildInventory.</summary>
    private FlowLayoutPanel _inventory = null!;
    /// <summary>The page panel of the hardware page on screen.</summary>
    private FlowLayoutPanel _hardwareFlow = null!;

    /// <summary>
    /// Builds the hardware page from top to bottom: a row with the overview tabs and buttons, the
    /// hidden status label, the overview panel, and then the cards of a new HardwareSection.
    /// </summary>
    private void HardwarePage()
    {
        var flow = Page("BIOS i Ekran", "Płyta, firmware, pamięć, procesor i karta graficzna — odczyt bez instalowania sterowników i bez podkręcania.");
        // Kept in a field so other form methods can reach the page panel on screen; each visit
        // replaces it.
        _hardwareFlow = flow;
        // The boot card found on an earlier visit went away with its page.
        _bootCard = null;
        // OnHardwarePageDisposed runs when this page panel is disposed, for example when another
        // page replaces it.
        flow.Disposed += OnHardwarePageDisposed;
        // Math.Clamp keeps the stored hardwareTab inside the four tab indexes 0..3. A stored 7
        // opens GPU (3) and a stored -1 opens Info (0).
        var tabs = new SegmentedTabs(["Info", "RAM", "Procesor", "GPU"], Math.Clamp(hardwareTab, 0, 3), UiFont(9.2f, FontStyle.Bold))
        { AccessibleName = "Sekcje sprzętu" };
        tabs.TabSelected += SelectHardwareTab;
        _status = Label("");
        _status.Visible = false;
        // Every change of the status text goes through OnHardwareStatusChanged. The label starts
        // hidden, matching its rule of staying hidden while empty.
        _status.TextChanged += OnHardwareStatusChanged;
        // Auto-sized top-down panel with no wrapping, so the rows that BuildInventory adds stack
        // vertically and the panel grows with them.
        _inventory = new FlowLayoutPanel
        {
            Name = "hardware-overview", AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 12)
        };
        // Both buttons pass false, unlike the default that Button takes when this argument is left
        // out.
        flow.Controls.Add(Row(tabs, Button("Odczytaj ponownie", RefreshInventory, false), Button("Ustawienia UEFI", ShowBootCard, false)));
        flow.Controls.Add(_status);
        flow.Controls.Add(_inventory);
        // A fresh section on each visit; its controls belong to this page build only.
        new HardwareSection(this).Build(flow);
        // Finish runs after every control is added, so it sees the whole page.
        Finish(flow);
        // A cached inventory is shown at once; otherwise the read starts once the page is painted.
        if (inventoryCache is null) LoadWhenVisible(flow, LoadInventoryAsync);
        else BuildInventory();
    }

    /// <summary>
    /// The overlay card goes in first, so it sits above all cards of the FpsSection.
    /// </summary>
    private void FpsPage()
    {
        var flow = Page("Pomiar FPS", "Średnie FPS, 1% low, 0,1% low i P99 liczone z czasów klatek (PresentMon).");
        flow.Controls.Add(FpsOverlayCard());
        var section = new FpsSection(this, flow);
        section.Build();
        Finish(flow);
        // The buttons take the state of a capture that may still run from an earlier visit.
        RefreshFpsCaptureUi();
        // section.Load reads processes and history only after the page is painted, so building the
        // page does not wait on those reads.
        LoadWhenVisible(flow, section.Load);
    }

    /// <summary>
    /// Unlike the other two pages, this one fills a panel supplied by its caller and calls neither
    /// Page nor Finish itself.
    /// </summary>
    private void RepairPage(FlowLayoutPanel flow) => new RepairSection(this).Build(flow);

    /// <summary>
    /// Screens and refresh rate, security state and the full specification of the hardware page.
    /// Dialogs are owned by the window.
    /// </summary>
    private sealed partial class HardwareSection : IWin32Window
    {
        private readonly MainForm form;
        /// <summary>
        /// The screen and refresh-rate card talks to Windows through this instance, created
        /// together with the section.
        /// </summary>
        private readonly IDisplayModeApi api = new NativeDisplayModeApi();
        private ComboBox screens = null!, rates = null!;
        private Label current = null!;
        private Button apply = null!;
        /// <summary>
        /// Nullable and unset at construction.
        /// </summary>
        private DisplaySnapshot? snapshot;
        /// <summary>Set while the screen list is refilled, so selection events start no mode read.</summary>
        private bool loading;
        /// <summary>Bumped by every mode read; an older read's result is dropped.</summary>
        private int refreshGeneration;
        private Button readSecurity = null!;
        private Label securityStatus = null!;
        private FlowLayoutPanel securityResults = null!;
        private bool readingSecurity;
        /// <summary>Security part of the CSV export: the last successful read or the last failure.</summary>
        private string securityExport = "Nie wykonano odczytu.";
        private TextBox output = null!, gpu = null!;
        /// <summary>Serialises the latest boot and GPU memory readings of the platform cards.</summary>
        private Func<string> platformExport = () => "";

        internal HardwareSection(MainForm form) => this.form = form;

        /// <summary>
        /// Passing the section where an IWin32Window is expected makes the main window the owner of
        /// the dialog.
        /// </summary>
        public nint Handle => form.Handle;

        /// <summary>
        /// Adds four kinds of content in this order: screens and refresh rate, the platform cards
        /// from PlatformDiagnosticsCards, the security state, and the full specification with the
        /// NVIDIA output.
        /// </summary>
        internal void Build(FlowLayoutPanel flow)
        {
            screens = form.Combo();
            screens.AccessibleName = "Wybierz ekran";
            rates = form.Combo();
            rates.AccessibleName = "Częstotliwość ekranu";
            // Both lists report selection changes. The loading flag lets a refill of the screen
            // list happen without starting a mode read.
            screens.SelectedIndexChanged += DisplayScreenChanged;
            rates.SelectedIndexChanged += DisplayRateChanged;
            current = form.Label("Odczyt ekranów uruchamiasz przyciskiem. Żadne Hz nie zostaną wybrane automatycznie.");
            apply = form.Button("Zastosuj wybrane Hz", ApplyDisplayMode);
            // The apply button starts disabled, so no rate can be written before a rate is shown.
            apply.Enabled = false;
            flow.Controls.Add(form.Card("Ekrany i odświeżanie",
                "Wybierz monitor i nominalne Hz zgodne z obecną rozdzielczością. Zapis ma odczyt kontrolny i Historię; brak potwierdzenia uruchamia cofanie. Większe Hz mogą poprawić płynność wyświetlania, ale nie zwiększają automatycznie FPS gry i mogą zwiększyć zużycie energii.",
                form.Row(form.Button("Odczytaj ekrany i dostępne Hz", ShowDisplaySettings, false)),
                screens, current, form.Label("Dostępne nominalne Hz — wybierz świadomie"), rates,
                form.Row(apply, form.Button("Cofnij Hz wybranego ekranu", RestoreDisplayMode, false), form.Button("Zaawansowane ustawienia ekranu", OpenWindowsDisplaySettings, false)),
                form.Label("Nominalne Hz z Windows nie są pomiarem FPS ani rzeczywistego ułamkowego timingu (np. 59,94 Hz). VRR, G-SYNC, FreeSync, HDR i DRR sprawdź w panelach Windows/sterownika.")));

            // PlatformDiagnosticsCards adds its own cards to the page and returns the serializer
            // of their readings. Until this line runs, platformExport returns an empty string.
            platformExport = form.PlatformDiagnosticsCards(flow);

            readSecurity = form.Button("Sprawdź VBS, HVCI i Secure Boot", ReadSecurity);
            // The fixed Name values ("security-read", "security-status", "security-results",
            // "hardware-spec", "hardware-gpu") let these controls be found by name.
            readSecurity.Name = "security-read";
            securityStatus = form.Label("Odczyt na żądanie. Szczegóły ochrony znajdziesz także w Zabezpieczeniach Windows → Zabezpieczenia urządzenia.");
            securityStatus.Name = "security-status";
            // The security checks are shown in this top-down panel below the status label.
            securityResults = new FlowLayoutPanel
            {
                Name = "security-results", AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                BackColor = Color.Transparent, Margin = new Padding(0)
            };
            flow.Controls.Add(form.Card("Stan zabezpieczeń systemu",
                "Rzeczywiste dane Win32_DeviceGuard i Secure Boot. Rozróżniamy konfigurację od działania. Brak uprawnień lub obsługi nie oznacza wyłączonej ochrony. Diagnostyka nie zmienia zabezpieczeń i nie mierzy ich wpływu na FPS.",
                form.Row(readSecurity), securityStatus, securityResults));

            // The specification box is 220 high and the GPU box 140, both inside the same card.
            output = form.OutputBox(220);
            output.Name = "hardware-spec";
            gpu = form.OutputBox(140);
            gpu.Name = "hardware-gpu";
            flow.Controls.Add(form.Card("Pełna specyfikacja i czujniki NVIDIA",
                "Płyta, BIOS, RAM i dyski oraz temperatura, obciążenie, moc i Resizable BAR karty NVIDIA. Tylko odczyt.",
                form.Row(form.Button("Odczytaj specyfikację", () => _ = RefreshHardwareAsync(), false),
                    form.Button("Odczytaj GPU (NVIDIA)", () => _ = RefreshGpuAsync(), false),
                    form.Button("Eksportuj CSV", ExportHardware, false)),
                output, gpu));
        }

        /// <summary>
        /// These members forward to the form, so the section's code can use the same names as the
        /// form's methods.
        /// </summary>
        private ChangeManager changes => form.changes;
        private IWin32Window DialogOwner => form.DialogOwner;
        /// <summary>Read at each click, so a reader swapped in by the checks applies to the next read.</summary>
        private Func<CancellationToken, Task<DiagnosticScanResult>> securityReader => form.securityReader;
        private Task Work(Func<Task> action, string success, bool background = false) => form.Work(action, success, background);
        private Task ReadPageAsync<T>(Control owner, Func<CancellationToken, T> read, Action<T> present, Action<Exception>? error = null)
            => form.ReadPageAsync(owner, read, present, error);
        private Task ReadPageTaskAsync<T>(Control owner, Func<CancellationToken, Task<T>> read, Action<T> present, Action<Exception>? error = null)
            => form.ReadPageTaskAsync(owner, read, present, error);
        private Task RestorePendingTarget(string kind, string targetId, Action? refresh = null, Func<Task>? refreshAsync = null)
            => form.RestorePendingTarget(kind, targetId, refresh, refreshAsync);
        /// <summary>
        /// Draws the checks of a security read into the given panel through the form's shared
        /// presenter.
        /// </summary>
        private void PresentDiagnosticChecks(FlowLayoutPanel owner, DiagnosticScanResult result) => form.PresentDiagnosticChecks(owner, result);
        /// <summary>One quoted CSV field (RFC 4180).</summary>
        private static string Csv(string value) => QuoteCsv(value);
    }

    /// <summary>
    /// The FPS page: a PresentMon capture of a chosen game, the history of saved measurements,
    /// the comparison of two sessions and the optional comparison of two series.
    /// </summary>
    private sealed partial class FpsSection
    {
        /// <summary>
        /// The panel given by FpsPage; every card of this section is added to it.
        /// </summary>
        private readonly MainForm form;
        private readonly FlowLayoutPanel flow;
        /// <summary>Folder of the saved summaries and raw CSV files.</summary>
        private readonly string folder;
        private ComboBox processes = null!, seconds = null!, beforePicker = null!, afterPicker = null!;
        private TextBox scenarioBox = null!, noteBox = null!, comparisonOutput = null!, seriesOutput = null!, history = null!;
        private CheckedListBox seriesBefore = null!, seriesAfter = null!;
        private FlowLayoutPanel seriesCard = null!;
        private FpsComparison? comparison;
        private FpsSeriesComparison? seriesComparison;

        internal FpsSection(MainForm form, FlowLayoutPanel flow)
        {
            this.form = form;
            this.flow = flow;
            // The folder path is taken from the form once, when the section is created.
            folder = form.FpsFolder;
        }

        internal void Build()
        {
            processes = form.Combo();
            // The combo shows each ProcessRow's Display value rather than its ToString.
            processes.DisplayMember = nameof(ProcessRow.Display);
            processes.AccessibleName = "Wybierz grę do pomiaru";
            seconds = form.Combo();
            seconds.AccessibleName = "Czas pomiaru";
            // The length choices are 30, 60 and 120 seconds; index 1 preselects 60.
            foreach (var length in new[] { 30, 60, 120 }) seconds.Items.Add(length);
            seconds.SelectedIndex = 1;
            scenarioBox = form.TextInput("");
            scenarioBox.AccessibleName = "Scenariusz pomiaru FPS";
            scenarioBox.PlaceholderText = "Scenariusz, np. ta sama trasa i ustawienia grafiki";
            noteBox = form.TextInput("");
            noteBox.AccessibleName = "Notatka do pomiaru";
            noteBox.PlaceholderText = "Notatka: co zmieniono przed pomiarem";
            var start = form.Button("Start pomiaru FPS", StartFps);
            // The stop button starts disabled; RefreshFpsCaptureUi in FpsPage then matches both
            // buttons to any capture still running.
            var stop = form.Button("Przerwij pomiar FPS", () => _ = StopFpsAsync(), false);
            stop.Enabled = false;
            var progress = form.Label("");
            var result = form.OutputBox(160);
            result.Text = "Uruchom pomiar, aby zobaczyć wyniki.";
            // The capture controls are stored on the form rather than the section, so the form's
            // capture code drives the buttons of the current page build even while other pages are
            // shown.
            form.fpsCaptureStart = start;
            form.fpsCaptureStop = stop;
            form.fpsCaptureProgress = progress;
            form.fpsCaptureOutput = result;
            // The form can reload this page's history through this delegate, for example after a
            // capture ends.
            form.fpsCaptureReload = () => _ = LoadHistoryAsync();
            flow.Controls.Add(form.Card("Pomiar FPS przed i po (PresentMon)",
                "Wybierz grę i czas, kliknij Start, następnie wróć do gry. Możesz czytać inne moduły i wrócić do pomiaru. Zmiany ustawień przez OptiControl są w tym czasie wstrzymane. ETW może wymagać administratora. Przerwanie zachowuje częściowy CSV, bez udanego wyniku JSON.",
                processes,
                form.Row(form.Button("Wybierz grę…", AddGameProcess, false), form.Button("Odśwież procesy", () => RefreshProcesses(null, EventArgs.Empty), false)),
                form.Label("Czas pomiaru"), seconds, scenarioBox, noteBox,
                form.Row(start, stop), progress, result));

            beforePicker = form.Combo();
            beforePicker.AccessibleName = "Pomiar przed";
            afterPicker = form.Combo();
            afterPicker.AccessibleName = "Pomiar po";
            // Picking a session in either list goes to its own handler, so a before and an after
            // session can be picked on their own.
            beforePicker.SelectedIndexChanged += BeforePicker_SelectedIndexChanged;
            afterPicker.SelectedIndexChanged += AfterPicker_SelectedIndexChanged;
            comparisonOutput = form.OutputBox(150);
            comparisonOutput.Text = "Wybierz dwa pomiary tej samej gry, aby porównać FPS przed i po.";
            flow.Controls.Add(form.Card("Porównanie przed i po",
                "Wybierz dwie sesje tej samej gry i scenariusza. Dodatni wynik FPS jest lepszy; dla P99 lepszy jest spadek. Eksport zawiera oba pomiary i opis konfiguracji.",
                form.Label("Pomiar przed"), beforePicker, form.Label("Pomiar po"), afterPicker,
                form.Row(form.Button("Porównaj sesje", () => CompareFpsButton_Click(null, EventArgs.Empty)),
                    form.Button("Eksportuj porównanie JSON", () => ExportComparisonButton_Click(null, EventArgs.Empty), false)),
                comparisonOutput,
                form.Button("Pokaż / ukryj porównanie wielu pomiarów", ToggleSeriesCard, false)));

            // Both series lists use the same style; one click checks an item.
            seriesBefore = SeriesList("Seria przed");
            seriesAfter = SeriesList("Seria po");
            // ItemCheck fires before an item's check state changes, so the handlers see the state
            // from before the click.
            seriesBefore.ItemCheck += SeriesBefore_ItemCheck;
            seriesAfter.ItemCheck += SeriesAfter_ItemCheck;
            seriesOutput = form.OutputBox(150);
            seriesCard = form.Card("Porównanie serii powtórzeń",
                "Zmierz FPS 3 razy na tej samej trasie przed i po zmianie, potem porównaj serie.",
                form.Label("Seria przed"), seriesBefore, form.Label("Seria po"), seriesAfter,
                form.Row(form.Button("Porównaj serie", () => CompareSeriesButton_Click(null, EventArgs.Empty)),
                    form.Button("Eksportuj serie JSON", () => ExportSeriesButton_Click(null, EventArgs.Empty), false)),
                seriesOutput);
            // The series comparison is optional; it opens with its button.
            seriesCard.Visible = false;
            // The card is added while hidden, so it keeps its place in the page order when
            // ToggleSeriesCard shows it.
            flow.Controls.Add(seriesCard);

            history = form.OutputBox(220);
            history.AccessibleName = "Historia pomiarów";
            // The history card has an empty description.
            flow.Controls.Add(form.Card("Historia pomiarów", "",
                form.Button("Odśwież historię", () => RefreshFpsButton_Click(null, EventArgs.Empty), false), history));
        }

        /// <summary>Reads the running programs and the saved history once the page is shown.</summary>
        internal Task Load() => RefreshFpsPageAsync();

        /// <summary>
        /// IntegralHeight false keeps the list exactly 150 high instead of shrinking it to a whole
        /// number of items.
        /// </summary>
        private CheckedListBox SeriesList(string name) => new()
        {
            Height = 150, CheckOnClick = true, IntegralHeight = false, AccessibleName = name,
            BackColor = Background, ForeColor = TextColor, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 4, 0, 8)
        };

        private ChangeManager changes => form.changes;
        private IWin32Window DialogOwner => form.DialogOwner;
        private Task ReadPageAsync<T>(Control owner, Func<CancellationToken, T> read, Action<T> present, Action<Exception>? error = null)
            => form.ReadPageAsync(owner, read, present, error);
        private RunningApp? PickProgram(string title, string description) => form.PickProgram(title, description);
        /// <summary>
        /// The nullable row is forwarded to the form unchanged.
        /// </summary>
        private void StartFpsFromUi(ProcessRow? process, int length, string? scenario, string? configuration)
            => form.StartFpsFromUi(process!, length, scenario, configuration);
        private Task StopFpsFromUi() => form.StopFpsFromUi();
        private void ResizePage(FlowLayoutPanel page) => form.ResizePage(page);
    }

    /// <summary>
    /// Narzędzia → Windows: SFC and DISM, the services that tuning tools usually switch off, the DNS
    /// cache and the Task Manager. Every result goes to one output box.
    /// </summary>
    private sealed partial class RepairSection : IWin32Window
    {
        private readonly MainForm form;
        private TextBox output = null!;

        internal RepairSection(MainForm form) => this.form = form;

        public nint Handle => form.Handle;

        /// <summary>
        /// Builds four cards that share one output box, so each tool writes to the same box.
        /// </summary>
        internal void Build(FlowLayoutPanel flow)
        {
            output = form.OutputBox(220);
            output.Name = "windows-tools-output";
            output.Text = "Wynik narzędzia pojawi się tutaj. Naprawa może potrwać kilkanaście minut.";
            // The two flags of Repair pair as the labels show: (false,false) SFC verify,
            // (false,true) SFC scannow, (true,false) DISM ScanHealth, (true,true) DISM
            // RestoreHealth.
            flow.Controls.Add(form.Card("Pliki Windows — SFC i DISM",
                "Sprawdzanie i naprawa plików Windows (SFC, DISM). Wymaga administratora.",
                form.Row(form.Button("SFC /verifyonly (sprawdź)", () => _ = Repair(false, false), false),
                    form.Button("SFC /scannow (napraw)", () => _ = Repair(false, true)),
                    form.Button("DISM /ScanHealth (sprawdź)", () => _ = Repair(true, false), false),
                    form.Button("DISM /RestoreHealth (napraw)", () => _ = Repair(true, true))),
                output));
            flow.Controls.Add(form.Card("Usługi systemowe",
                "Odczyt usług, które programy do optymalizacji najczęściej wyłączają. Nie wyłączamy usług zbiorczo — pojedyncze usługi zmienisz w System → Usługi i sieć.",
                form.Row(form.Button("Odczytaj usługi", ConfirmServices, false),
                    form.Button("Usługi i sieć", () => { form.tweakSection = "services"; form.ShowPage("tweaks"); }, false))));
            flow.Controls.Add(form.Card("DNS — naprawa cache",
                "Czyści pamięć DNS Windows. Pomaga, gdy strona albo serwer gry nie chce się połączyć.",
                form.Button("Wyczyść cache DNS", FlushDns, false)));
            flow.Controls.Add(form.Card("Menedżer zadań",
                "Standardowy Menedżer zadań Windows: obciążenie, autostart i procesy.",
                form.Button("Otwórz", OpenProcesses, false)));
        }

        private Task Work(Func<Task> action, string success, bool background = false) => form.Work(action, success, background);
        private Task ReadPageTaskAsync<T>(Control owner, Func<CancellationToken, Task<T>> read, Action<T> present, Action<Exception>? error = null)
            => form.ReadPageTaskAsync(owner, read, present, error);
    }
    /// <summary>
    /// The classic System page built on the Core's switch catalogue (SystemTweaks): section tabs,
    /// the recommendation and active counters, one switch card per setting of the section, the
    /// keyboard response card of the input section and the HKCU profiles; BuildProcesses adds the
    /// process list with the game session start and stop. The window's own System page is
    /// SystemTweaksPrivacyPage; nothing creates this section yet.
    /// </summary>
    private sealed partial class TweaksSection
    {
        private readonly MainForm form;
        private readonly FlowLayoutPanel flow;
        /// <summary>
        /// SectionKeys and SectionTitles are matched by index: the tab at position i stands for the
        /// key tabKeys[i].
        /// </summary>
        private readonly string[] tabKeys = SystemTweaks.SectionKeys;
        private SegmentedTabs tweakSectionTabs = null!;
        /// <summary>Switch list of the section; null for the sections that host their own panels.</summary>
        private Control? tweakCards;
        private readonly List<SettingRow> rows = [];
        private readonly List<Func<Task>> readTweakCards = [];
        /// <summary>Status labels waiting for the next action card, which takes them into its hover area.</summary>
        private readonly List<Control> hoverPart = [];
        private ComboBox presetCombo = null!, savedCombo = null!;
        private TextBox nameInput = null!;
        private string profilesFile = "";
        /// <summary>
        /// Profile names are matched with the ordinal comparer, so "Gra" and "gra" are two
        /// profiles.
        /// </summary>
        private Dictionary<string, OptiProfileDocument> saved = new(StringComparer.Ordinal);
        private TextBox search = null!;
        private DataGridView grid = null!;
        private List<StartupProcessDisplayRow> displayRows = [];

        internal TweaksSection(MainForm form, FlowLayoutPanel flow)
        {
            this.form = form;
            this.flow = flow;
        }

        internal void Build()
        {
            // Array.IndexOf returns -1 for a key not in tabKeys, and Math.Max turns that into tab
            // 0. An unknown section therefore shows the first tab.
            tweakSectionTabs = new SegmentedTabs(SystemTweaks.SectionTitles, Math.Max(0, Array.IndexOf(tabKeys, tweakSection)), UiFont(9.2f, FontStyle.Bold))
            { AccessibleName = "Sekcje ustawień" };
            compliance = form.Label("");
            activeCounter = form.Label("");
            flow.Controls.Add(form.Row(tweakSectionTabs, compliance, activeCounter));
            // Only switch-list sections get a SettingList. Other sections leave tweakCards null
            // and host their own panels.
            if (SystemTweaks.IsSwitchList(tweakSection))
            {
                tweakCards = new SettingList();
                flow.Controls.Add(tweakCards);
            }
            // PopulateTweaks runs after tweakCards may exist, so switch cards have a list to go
            // into.
            PopulateTweaks();
            if (tweakSection == "profiles")
            {
                presetCombo = form.Combo();
                presetCombo.AccessibleName = "Wbudowane profile HKCU";
                savedCombo = form.Combo();
                savedCombo.AccessibleName = "Zapisane profile";
                nameInput = form.TextInput("Mój profil HKCU");
                // The saved profiles file sits in the change store's directory, next to the
                // Historia data.
                profilesFile = Path.Combine(changes.Store.DirectoryPath, "user-profiles.json");
                try
                {
                    // A missing file leaves saved as the empty ordinal dictionary. The decoded
                    // dictionary is copied into a new one with the ordinal comparer.
                    if (File.Exists(profilesFile)) saved = new(Json.Decode<Dictionary<string, OptiProfileDocument>>(File.ReadAllText(profilesFile)), StringComparer.Ordinal);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    status.Text = "Nie odczytano zapisanych profili: " + error.Message;
                }
                flow.Controls.Add(form.Card("Wbudowane profile ustawień użytkownika (HKCU)",
                    "Zastosowanie profilu sprawdza stan każdego ustawienia HKCU i zapisuje stan początkowy w Historii zmian. Nie zmienia opcji zaawansowanych HKLM, BCD ani usług.",
                    presetCombo, form.Button("Historia zmian", ShowSafetyPage, false)));
                flow.Controls.Add(form.Card("Własne profile", "Zapisuje bieżące ustawienia HKCU pod nazwą, stosuje je ponownie albo eksportuje do pliku JSON.",
                    nameInput, savedCombo,
                    form.Row(form.Button("Zapisz bieżące jako profil", SaveNamedProfile), form.Button("Zastosuj zapisany profil", ApplySavedProfile, false),
                        form.Button("Usuń zapisany profil", DeleteSavedProfile, false), form.Button("Eksportuj profil JSON", SaveOptiProfileFile, false))));
                // Fills both lists and reviews the first built-in preset, as SetupOptiProfiles describes.
                SetupOptiProfiles();
            }
            // A refresh is scheduled only when card builders registered reads in readTweakCards;
            // with none, nothing loads when the page is shown.
            if (readTweakCards.Count > 0) form.LoadWhenVisible(flow, RefreshTweaksAsync);
        }

        /// <summary>The running processes with their publisher, a name filter and the game session of the selected one.</summary>
        internal void BuildProcesses()
        {
            // The filter runs on every text change and rebinds the grid from displayRows.
            search = form.TextInput("");
            search.PlaceholderText = "Filtruj proces po nazwie (np. FiveM, Discord, chrome)…";
            search.TextChanged += (_, _) => FilterDisplayRows();
            grid = form.Grid(300);
            // Column binds each column to a StartupProcessDisplayRow property by name and gives it
            // a header and a width.
            form.Column(grid, nameof(StartupProcessDisplayRow.Name), "Proces", 34);
            form.Column(grid, nameof(StartupProcessDisplayRow.Id), "PID", 14);
            form.Column(grid, nameof(StartupProcessDisplayRow.MemoryMb), "RAM [MB]", 16);
            form.Column(grid, nameof(StartupProcessDisplayRow.Priority), "Priorytet", 18);
            form.Column(grid, nameof(StartupProcessDisplayRow.Publisher), "Wydawca", 24);
            var plans = form.PlanPicker();
            var timer = new CheckBox { Text = "Timer 0,5 ms na czas sesji", AutoSize = true, Margin = new Padding(0, 8, 0, 8) };
            flow.Controls.Add(form.Card("Aktywne procesy", "Rzeczywiste procesy, zużycie RAM i wydawca pliku programu.",
                search, grid, plans, timer,
                form.Row(form.Button("Odśwież tabelę", () => _ = RefreshProcessPage(), false),
                    form.Button("Start sesji gry", () =>
                    {
                        // The session starts only when the current row is bound to a row with a
                        // non-null RawProcess and a power plan is chosen. Otherwise the click does
                        // nothing. The timer checkbox decides the 0.5 ms timer for that session.
                        if (grid.CurrentRow?.DataBoundItem is StartupProcessDisplayRow { RawProcess: { } process } && plans.SelectedItem is PowerPlan plan)
                            _ = ExecutePresetAsync(new GameSession(changes, process), plan, timer.Checked);
                    }),
                    form.Button("Zakończ sesję", StopCurrentSession, false))));
            // The process list is read once the page is shown, not while it is being built.
            form.LoadWhenVisible(flow, RefreshProcessPage);
        }

        private void FilterDisplayRows()
        {
            // The query is trimmed, so an input of only spaces counts as empty and shows every
            // row.
            var query = search.Text.Trim();
            // The match is a case-insensitive substring of the name: "disc" matches "Discord".
            // Each call binds a new list.
            grid.DataSource = displayRows.Where(r => query.Length == 0 || r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// A card with the pending status labels (hoverPart), an apply and a restore button and a
        /// re-read button; load fills the labels at once.
        /// </summary>
        private void AddActionCard(string title, string description, string technical, Action load, Func<Task> apply, Action reread, string restoreText, Func<Task> restore)
        {
            // The pending labels are copied and the list cleared, so they go into this card only
            // and the next card starts empty.
            var parts = hoverPart.ToArray();
            hoverPart.Clear();
            // The labels come first, then the button row: Zastosuj, the restore button and
            // Odczytaj ponownie.
            var card = form.Card(title, description, [.. parts,
                form.Row(form.Button("Zastosuj", () => _ = apply()), form.Button(restoreText, () => _ = restore(), false), form.Button("Odczytaj ponownie", reread, false))]);
            // The technical text is shown as the card's tooltip, not as visible text.
            techToolTip.SetToolTip(card, technical);
            flow.Controls.Add(card);
            // load runs after the card is on the page, so the labels are filled in place.
            load();
        }

        /// <summary>Reads every switch of the section again after a profile was applied.</summary>
        private void RefreshSystemPage() => _ = RefreshTweaksAsync();

        private ChangeManager changes => form.changes;
        private IWin32Window DialogOwner => form.DialogOwner;
        private Label status => form.status;
        private ToolTip techToolTip => form.techToolTip;
        /// <summary>
        /// A proxy to the form's field, so the chosen section outlives this section object and
        /// reaches the next page build.
        /// </summary>
        private string tweakSection { get => form.tweakSection; set => form.tweakSection = value; }
        /// <summary>
        /// Also stored on the form, so the process rows outlive this section object.
        /// </summary>
        private List<ProcessRow> processRows { get => form.processRows; set => form.processRows = value; }
        private Font UiFont(float size = 9.75f, FontStyle style = FontStyle.Regular) => form.UiFont(size, style);
        private Label MonoLabel(string text, float size = 10F, bool bold = false, Color? color = null) => form.MonoLabel(text, size, bold, color);
        private Func<Task> BindTweakState(Control owner, FluentToggleSwitch toggle, Label detail, Func<(bool Applied, string Summary)> read, Action<bool?>? changed = null)
            => form.BindTweakState(owner, toggle, detail, read, changed);
        private void RefreshTitlebarTelemetry() => form.RefreshTitlebarTelemetry();
        private Task ToggleSystemTweakAsync(SystemTweak tweak, bool on, bool fromShell = false) => form.ToggleSystemTweakAsync(tweak, on, fromShell);
        private Task Work(Func<Task> action, string success, bool background = false) => form.Work(action, success, background);
        private Task Apply(IChangeTarget target, string desired, Action? refresh = null) => form.Apply(target, desired, refresh);
        private Task RestorePendingTarget(string kind, string targetId, Action? refresh = null, Func<Task>? refreshAsync = null)
            => form.RestorePendingTarget(kind, targetId, refresh, refreshAsync);
        private Task StopSession(bool automatic = false) => form.StopSession(automatic);
        private void ShowPage(string key) => form.ShowPage(key);
        private Task ReadPageAsync<T>(Control owner, Func<CancellationToken, T> read, Action<T> present, Action<Exception>? error = null)
            => form.ReadPageAsync(owner, read, present, error);
    }
}

internal static class ControlSetup
{
    /// <summary>Runs the setup on a control and returns it, so a control can be built inside an expression.</summary>
    internal static T Tap<T>(this T control, Action<T> setup) where T : Control
    {
        // The setup runs on the same control that is then returned, so a call such as
        // Label("x").Tap(l => l.Visible = false) can sit inside Controls.Add.
        setup(control);
        return control;
    }
}
