namespace OptiControl;

/// <summary>
/// Shared state of the classic window: the change manager it was built with, the busy and silent
/// flags, the window chrome, the references the page builders keep for timers and refreshes, and
/// the hooks the built-in UI checks and the WPF shell set.
/// </summary>
public sealed partial class MainForm
{
    // ---- Core state
    /// <summary>Every change made from the window goes through this manager and its journal.</summary>
    private readonly ChangeManager changes;
    /// <summary>Set while one operation runs; buttons and navigation wait for it.</summary>
    private bool busy;
    /// <summary>
    /// Set for the built-in UI checks: the window stays invisible, never takes focus, takes no
    /// global hotkey and shows no dialog.
    /// </summary>
    internal bool SilentChecks { get; private set; }
    /// <summary>Page the first Shown opens; set by the checks and by the shell's first request.</summary>
    private string? initialCheckPage;
    private bool backgroundStarted;
    private bool shownOnce;
    private bool shellClosing;
    private bool statusForwarding;
    /// <summary>Navigation asked for while busy; shown once the running operation finishes.</summary>
    private string? pendingPage;
    /// <summary>Message of the last page that failed to build or prepare; null after a clean page.</summary>
    private string? lastPageError;
    /// <summary>Set while a page read of the current view runs.</summary>
    private bool loading;
    /// <summary>Last telemetry sample taken for the title bar, dashboard and memory views.</summary>
    private SystemLoadReading? currentLoad;
    /// <summary>Started with --wizard-autostart (logon start); profiles marked for autostart run then.</summary>
    internal bool WizardAutostartRequested { get; set; }

    // ---- Hooks for the checks and the shell
    /// <summary>Receives each navigation phase and its milliseconds.</summary>
    internal Action<string, double>? NavigationPhaseMeasured { get; set; }
    /// <summary>Replaces the toast and dialog that report an operation (message, error).</summary>
    internal Action<string, bool>? OperationFeedback { get; set; }
    /// <summary>Answers the profile review instead of the dialog; false cancels.</summary>
    internal Func<string, bool>? WizardReviewOverride { get; set; }
    /// <summary>Opens the profile settings instead of the built-in editor (module, section).</summary>
    internal Action<string, string?>? WizardSettingsRequested { get; set; }
    internal Func<Task<PcInventory>>? InventoryReader { get; set; }
    internal Func<Task<IReadOnlyList<GpuSensors>>>? GpuSensorReader { get; set; }
    /// <summary>Tells the app-tweaks views whether an app counts as installed, instead of the detector.</summary>
    internal Func<string, bool>? AppInstalledOverride { get; set; }
    internal Func<int, string, bool>? FirmwareRestartConfirmation { get; set; }
    internal Action? FirmwareRecoveryRequested { get; set; }
    internal Func<PlatformHardwareExport, Task>? PlatformExportRequested { get; set; }
    internal Func<CrashReport, Task>? CrashExportRequested { get; set; }
    internal Func<string, string, bool>? LeftoverConfirmation { get; set; }
    internal Func<LeftoverExport, Task>? LeftoverExportRequested { get; set; }
    internal Action<string>? LeftoverOpenRequested { get; set; }
    internal Func<InstalledApp, UninstallPlan, bool>? UninstallConfirmation { get; set; }
    internal Action? AppSettingsRequested { get; set; }

    // ---- Window chrome
    private NativeGradientPanel titlebar = null!;
    private NativeGradientPanel sidebar = null!;
    private Label brandLabel = null!;
    private NativeBrand titlebarBrand = null!;
    private LiquidSearchBar titlebarSearchBar = null!;
    private LiquidGlassButton titlebarAdminButton = null!;
    private Label titlebarTelemetryLabel = null!;
    private Label? titlebarMemoryLabel;
    private bool sidebarCollapsed;
    private bool compactLayout;
    private int sidebarFrom, sidebarTo;
    /// <summary>True while the overlay toggle key is registered as a global hotkey of this window.</summary>
    private bool overlayHotkey;

    // ---- Sessions, wizard profiles and games
    private GameSession? session;
    private Label? sessionStatus;
    private UniversalGameDetector? gameDetector;
    private WizardGameSessions? wizardGameSessions;
    /// <summary>Guards ReconcileWizardGamesAsync against overlapping passes.</summary>
    private bool wizardReconcileActive;
    /// <summary>Bumped when the session runtime is reconfigured, so a stale pass gives up.</summary>
    private int wizardRuntimeRevision;
    /// <summary>Refreshes the guidance card of the wizard page on screen; null when none is shown.</summary>
    private Action? refreshWizardGuidance;
    private int basicOptTab, proOptTab, peripheralsTab;
    private WizardSettingsStore? wizardStore;
    /// <summary>Profile settings of the wizard modules, kept in the data folder of the change journal.</summary>
    private WizardSettingsStore WizardStore => wizardStore ??= new WizardSettingsStore(changes.Store.DirectoryPath);

    // ---- FPS capture
    private FpsCaptureJob? fpsJob;
    private bool fpsStopping;
    private bool fpsClosing;
    private TextBox? fpsCaptureOutput;
    private Label? fpsCaptureProgress;
    private Button? fpsCaptureStart, fpsCaptureStop;
    private Action? fpsCaptureReload;

    // ---- Controls of the page on screen (released by ReleasePageReferences)
    private MetricTile? cpuTile, ramTile, gpuTile, diskTile;
    private NativeDashboardHero? dashboardHero;
    private LiquidGamerHeroPanel? gamerHero;
    private LiquidGlassButton? gamerBoostBtn;
    private FlowLayoutPanel? gamerTechList, activeGamesList;
    private MemoryHistoryChart? memoryChart;
    private NativeGauge? memoryGauge;
    private Label? memorySummary;
    private Label? fiveMNetworkStatus;
    private AdapterRow? fiveMAdapter;
    private AdapterSample? fiveMPrevious;

    // ---- Page choices kept across rebuilds
    private int gamerCockpitTab;
    private DebloatScope debloatScope;
    private int hardwareTab;
    private PcInventory? inventoryCache;
    private int historyOffset;

    // ---- Services created on first use
    private DashboardDiagnostics? dashboardDiagnostics;
    private LeftoverScanner? leftoverScanner;
    private AppUninstallService? appUninstallService;
    private AimTrainer? trainer;
    private FirmwareRestartService? firmwareService;
    /// <summary>Set once the confirmed UEFI restart command is handed to Windows.</summary>
    private bool firmwareRestartDispatching;
}
