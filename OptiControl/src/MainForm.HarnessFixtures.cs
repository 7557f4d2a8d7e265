/*
 * Part of the main window: a modal dialog for picking the gamer module's options, static tables
 * for navigation, cleanup groups and the command palette, titlebar layout, small text helpers, and
 * test fixtures. ChooseGamerOptions loads the wizard settings, edits the "gamer" selection in a
 * checklist and saves only when the user confirms. The fixtures supply fixed crash logs, security
 * evidence and in-memory change targets, so code that consumes them runs without reading or
 * changing the machine. Each Assert helper throws InvalidOperationException with its message when
 * its condition is false.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private bool ChooseGamerOptions()
    {
        // The same settings object is edited and later saved, so the new selection and every other
        // module's data are written back together.
        var settings = WizardStore.Load();
        var config = settings.Module("gamer");
        using var dialog = new Form { ShowInTaskbar = false, Text = "Zakres pakietu gracza", Size = new Size(820, 660), StartPosition = FormStartPosition.CenterParent, BackColor = Background, ForeColor = TextColor, Font = UiFont(9.75f) };
        // Session options are left out, and list positions match this array one to one; the detail
        // handler and the save step both index options by list position.
        var options = WizardCatalog.Options.Where(o => !o.Session).ToArray();
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = Background, ForeColor = TextColor, IntegralHeight = false };
        // Each row starts checked when its id is already in the stored selection.
        foreach (var option in options) list.Items.Add(option.Title, config.Selected.Contains(option.Id));
        var detail = new TextBox { Dock = DockStyle.Bottom, Height = 110, Multiline = true, ReadOnly = true, BackColor = Background, ForeColor = TextColor, Text = "Zaznaczenie wybiera opcję do profilu. Dopiero osobny podgląd i zatwierdzenie zmienia system." };
        // SelectedIndex is -1 when no row is selected, so the guard prevents an out-of-range index
        // into options.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedIndex >= 0) detail.Text = options[list.SelectedIndex].Description; };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft };
        // Its Cancel result closes the dialog, and CancelButton below lets Escape do the same, so
        // ShowDialog then returns false.
        var cancel = new NativeButton { Text = "Anuluj", Width = 120, Height = 36, DialogResult = DialogResult.Cancel };
        actions.Controls.Add(cancel);
        dialog.CancelButton = cancel;
        actions.Controls.Add(Button("Zapisz wybór", () =>
        {
            try
            {
                // The stored set is replaced by the checked ids only, so any previously stored id
                // that is not among these non-session options is dropped on save.
                config.Selected = list.CheckedIndices.Cast<int>().Select(i => options[i].Id).ToHashSet(StringComparer.Ordinal);
                WizardStore.Save(settings);
                dialog.DialogResult = DialogResult.OK;
                // If building the set or saving throws, the dialog stays open and the exception
                // message replaces the detail text.
                dialog.Close();
            }
            catch (Exception ex) { detail.Text = ex.Message; }
        }, primary: true));
        // The Fill list is added first, so WinForms docks it last: actions take the bottom edge,
        // detail sits above them, and the list fills what remains.
        dialog.Controls.Add(list);
        dialog.Controls.Add(detail);
        dialog.Controls.Add(actions);
        // Returns true only after a successful save set the result to OK.
        return dialog.ShowDialog(DialogOwner) == DialogResult.OK;
    }
    /// <summary>
    /// Default is true for all five groups; Kinds lists the cleanup kinds that one checkbox covers,
    /// for example the NVIDIA group covers two caches and the AMD group three.
    /// </summary>
    internal static readonly (string Name, string Description, bool Default, string[] Kinds)[] CockpitCleanupGroups =
    [
        ("Pliki tymczasowe (TEMP)", "Pliki starsze niż 7 dni, które Windows i programy zostawiają po sobie.", true, ["TEMP użytkownika"]),
        ("Cache shaderów DirectX", "Windows odbuduje go sam przy następnym uruchomieniu gry.", true, ["DirectX cache"]),
        ("Cache shaderów NVIDIA", "DirectX i OpenGL. Pierwsze uruchomienie gry może trwać chwilę dłużej.", true, ["NVIDIA DXCache", "NVIDIA GLCache"]),
        ("Cache shaderów AMD", "DirectX i Vulkan. Pierwsze uruchomienie gry może trwać chwilę dłużej.", true, ["AMD DxCache", "AMD DxcCache", "AMD VkCache"]),
        ("Cache shaderów Intel", "Pierwsze uruchomienie gry może trwać chwilę dłużej.", true, ["Intel ShaderCache"])
    ];
    // Strony widoczne w uproszczonym trybie: startowa oraz moduły zbiorcze.
    internal static readonly HashSet<string> SimpleViewPages = new(StringComparer.Ordinal) { "gamer", "basic-opt", "fivem", "fps", "safety", "dashboard" };
    /// <summary>
    /// Categories and items appear in this order; each item pairs a page id with an icon glyph and
    /// a label, and several ids also appear in SimpleViewPages.
    /// </summary>
    internal static readonly (string Category, (string Page, string Icon, string Label)[] Items)[] NavigationLayout = [
        ("GŁÓWNE", [("gamer", "\uE80F", "Kokpit"), ("dashboard", "\uE9D9", "Przegląd"), ("fps", "\uE9D2", "FPS"), ("addons", "\uE81D", "Nakładka")]),
        ("OPTYMALIZACJA", [("basic-opt", "\uE8FB", "Podstawowa"), ("pro-opt", "\uE734", "Optymalizacja Premium"), ("fivem", "\uE7FC", "FiveM"), ("debloat", "\uE7B8", "Aplikacje"), ("app-tweaks", "\uE74C", "Optymalizuj aplikacje"), ("tweaks", "\uE713", "System"), ("hardware", "\uE950", "BIOS i Ekran"), ("power", "\uE945", "GPU i Zasilanie")]),
        ("URZĄDZENIA", [("peripherals", "\uE962", "Peryferia"), ("storage", "\uEDA2", "Twój komputer"), ("network", "\uE774", "Sieć i DNS"), ("safety", "\uE81C", "Historia zmian")])
    ];
    /// <summary>
    /// Page values are page ids; the two "gamer:" entries add a suffix after a colon to the same
    /// page id.
    /// </summary>
    internal static readonly (string Label, string Area, string Page)[] PaletteShortcuts =
    [
        ("Klawiatura — opóźnienie i szybkość powtarzania klawiszy, Filter Keys", "WEJŚCIE", "keyboard"),
        ("Mysz — szybkość wskaźnika, akceleracja, czułość", "WEJŚCIE", "mouse"),
        ("Timer 0,5 ms — rozdzielczość zegara systemowego", "GRACZ", "timer"),
        ("Procesy — priorytet i rdzenie CPU dla gry (affinity)", "GRACZ", "processes"),
        ("Autostart — programy uruchamiane z Windows", "SYSTEM", "startup"),
        ("Plan zasilania i karta graficzna NVIDIA / AMD", "ZASILANIE", "power"),
        ("Sieć — DNS, ping i benchmark serwerów", "SIEĆ", "network"),
        ("Czyszczenie plików TEMP i cache, kwarantanna", "PLIKI", "storage"),
        ("Usuń aplikacje Windows (debloat)", "APLIKACJE", "debloat"),
        ("Prywatność, usługi Windows i ustawienia systemu", "SYSTEM", "tweaks"),
        ("Celownik, nakładka HUD i trening celowania", "DODATKI", "addons"),
        ("Pomiar FPS przed i po (PresentMon)", "GRACZ", "fps"),
        ("Sprawdzenie komputera do gier — co poprawić", "GRACZ", "gamer"),
        ("Grafika w grze — wydajna karta, pełny ekran, gry w oknie", "GRACZ", "gamer:4"),
        ("Kopie ustawień gier — zapisz i przywróć", "GRACZ", "gamer:5"),
        ("Sprzęt, BIOS, Resizable BAR (ReBAR, SAM) i temperatura GPU", "SPRZĘT", "hardware"),
        ("Pamięć RAM — wykorzystanie i historia", "PAMIĘĆ", "memory"),
        ("Narzędzia Windows — SFC, DISM, punkt przywracania", "NAPRAWA", "tools"),
        ("Historia zmian — cofnij ustawienia", "BEZPIECZEŃSTWO", "safety"),
        ("Ustawienia aplikacji — język, widok uproszczony, animacje", "APLIKACJA", "settings")
    ];

    /// <summary>
    /// ToString supplies the list text and shows one of three states: detected when a candidate
    /// exists, absent after a scan found none, otherwise a prompt to scan.
    /// </summary>
    private sealed record DebloatChoice(DebloatSpec Spec, DebloatCandidate Candidate, bool Scanned)
    {
        public override string ToString() => Spec.Title + (Candidate != null ? "  ·  wykryto" : Scanned ? "  ·  nieobecna" : "  ·  wykonaj skan");
    }

    private sealed record RemovedChoice(DebloatService.RemovedApp App)
    {
        /// <summary>
        /// Falls back to the package name when there is no spec, and formats the local removal time
        /// with the invariant culture.
        /// </summary>
        public override string ToString() => (App.Spec?.Title ?? App.Entry.Package.Name) + "  ·  " + UiText.Translate("Usunięto ") + App.Run.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "  ·  " + UiText.Translate(App.Entry.Scope == DebloatScope.CurrentUser ? "bieżące konto" : "nowe konta");
    }

    private int ScalePx(int v) => UiTheme.Px(this, v);
    /// <summary>
    /// Width is capped at 500 scaled pixels with unlimited height, so AutoSize wraps long text;
    /// UseMnemonic off shows '&amp;' literally.
    /// </summary>
    private Label InfoLabel(string text, bool bold = false, Color? color = null) => new()
    {
        Text = UiText.Translate(text),
        AutoSize = true,
        MaximumSize = new Size(ScalePx(500), 0),
        Font = bold ? UiFont(10f, FontStyle.Bold) : UiFont(9.2f),
        ForeColor = color ?? UiTheme.Text,
        Margin = new Padding(0, 0, 0, ScalePx(6)),
        UseMnemonic = false
    };
    /// <summary>
    /// Three states: null gives "Nie odczytano", otherwise the on or off text.
    /// </summary>
    internal static string OnOffText(bool? v, string on = "Włączone", string off = "Wyłączone") => v == null ? "Nie odczytano" : v == true ? on : off;
    /// <summary>
    /// Runs the real planner with fixed inputs: a predicate that returns true for every argument,
    /// an identity string mapping, a fixed System32 path and false, so the review depends only on
    /// the app passed in.
    /// </summary>
    internal static UninstallReview ReviewFixtureUninstall(InstalledApp app) => AppUninstallPlanner.Review(app, _ => true, s => s, @"C:\Windows\System32", false);
    internal static void AssertUninstallFixture(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Throwing from CreateHandle lets callers exercise the path where a native control cannot be
    /// created.
    /// </summary>
    private sealed class FailingHandleControl : Control
    {
        protected override void CreateHandle() => throw new InvalidOperationException("fixture native control unavailable");
    }

    /// <summary>
    /// Every Read calls the supplied delegate again; Write always throws, so any attempt to change
    /// this target fails at once.
    /// </summary>
    private sealed class TweakReadFixture(string id, Func<string> read) : IChangeTarget
    {
        public string Kind => "user-setting";
        public string Target { get; } = id;
        public string Title => Target;
        public bool RequiresAdmin => false;
        public bool HasEnded => false;
        public string Read() => read();
        public void Write(string value) => throw new InvalidOperationException("Read-only fixture must not write");
        public bool Equivalent(string a, string b) => a == b;
    }

    /// <summary>
    /// With partial set, reading the Application log throws UnauthorizedAccessException while the
    /// System log still returns its single event 41. Without it, other logs return two events, the
    /// second one second before until. The dumps return one 1024-byte file dated an hour before
    /// until.
    /// </summary>
    internal static CrashFixtureSource CreateCrashFixtureSource(bool partial = false) => new()
    {
        OnLog = (log, _, until, _) => partial && log == "Application"
            ? throw new UnauthorizedAccessException("fixture application denied")
            : new CrashLogRead(log, CrashReadState.Read, log == "System"
                ? [new CrashEventRow(log, 41, "Microsoft-Windows-Kernel-Power", until, 1, "fixture restart", false, false)]
                : [
                    new CrashEventRow(log, 1000, "Application Error", until, 2, "fixture-game.exe crashed", false, false),
                    new CrashEventRow(log, 1001, "Windows Error Reporting", until.AddSeconds(-1), 3, "other.exe report", false, false)
                ]),
        OnDumps = (_, until, _) => new MinidumpRead(CrashReadState.Read, [new MinidumpFile("fixture.dmp", @"C:\Windows\Minidump\fixture.dmp", 1024, until.AddHours(-1))], "fixture metadata only", false)
    };
    internal static void AssertCrashFixture(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    internal static DiagnosticScanResult CreateSecurityScanFixture(bool available = true)
    {
        // When available is false, SecureBoot becomes null and an error text is set; the payload
        // goes through Json.Encode and then Parse, so the real parser handles it.
        var payload = new SystemSecurityEvidence
        {
            Version = 1,
            DeviceGuard = new DeviceGuardEvidence { VbsStatus = 2, ServicesConfigured = [2], ServicesRunning = [2] },
            SecureBoot = available ? true : null,
            SecureBootError = available ? "" : "fixture boot denied"
        };
        return SystemSecurityDiagnostics.Parse(Json.Encode(payload));
    }
    internal static void AssertSecurityFixture(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    internal static void AssertSessionMonitor(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Like the other Assert helpers, this differs only in name: it throws
    /// InvalidOperationException with the message when the value is false.
    /// </summary>
    internal static void AssertFixtureValue(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
    internal static void AssertFixtureFlag(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }
    internal static void AssertFixtureCondition(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    internal static void AssertFixtureState(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    internal static void AssertFixtureResult(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    internal static void AssertFixtureOutcome(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private void LayoutTitlebar()
    {
        // Widths below 100 leave all titlebar controls where they were.
        if (titlebar.ClientSize.Width < 100) return;
        var h = titlebar.ClientSize.Height;
        var w = titlebar.ClientSize.Width;
        titlebarBrand.Width = TitlebarPx(232);
        var bw = TitlebarPx(158); var bh = TitlebarPx(32);
        // Controls are placed from the right edge leftward: the admin button 14 px in, then the
        // memory label 8 px to its left, then the telemetry label 6 px further left, each centred
        // vertically.
        titlebarAdminButton.Bounds = new Rectangle(w - bw - TitlebarPx(14), (h - bh) / 2, bw, bh);
        titlebarMemoryLabel.Location = new Point(titlebarAdminButton.Left - titlebarMemoryLabel.Width - TitlebarPx(8), (h - titlebarMemoryLabel.Height) / 2);
        titlebarTelemetryLabel.Location = new Point(titlebarMemoryLabel.Left - titlebarTelemetryLabel.Width - TitlebarPx(6), (h - titlebarTelemetryLabel.Height) / 2);
        var left = titlebarBrand.Right + TitlebarPx(16);
        var right = titlebarTelemetryLabel.Left - TitlebarPx(16);
        // The search bar gets the gap between the brand and the telemetry label, at least 180
        // wide, at most 430, and centred. At scale 1 with left 248 and right 900, available is
        // 652, desired 430 and x is 359. A gap of 100 still yields width 180 starting at left.
        var available = Math.Max(TitlebarPx(180), right - left);
        var desired = Math.Min(TitlebarPx(430), available);
        var searchHeight = TitlebarPx(34);
        var x = left + ((available - desired) / 2);
        titlebarSearchBar.Bounds = new Rectangle(x, (h - searchHeight) / 2, desired, searchHeight);
    }
    /// <summary>
    /// Scales against the titlebar control rather than the form.
    /// </summary>
    private int TitlebarPx(int v) => UiTheme.Px(titlebar, v);
    /// <summary>
    /// Splits on commas, drops empty pieces, normalizes each name, then removes duplicates ignoring
    /// case and keeps the first occurrence.
    /// </summary>
    internal static string[] ParseProcessList(string text) => text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(WizardSettings.NormalizeProcess).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// An in-memory target: Write stores the value, counts the call and then invokes OnWrite, so a
    /// callback sees the value already stored.
    /// </summary>
    private sealed class SessionMonitorTarget : IChangeTarget
    {
        public string Value;
        public Action<string> OnWrite;
        public int Writes;
        public string Kind { get; }
        public string Target { get; }
        public string Title => Kind + " " + Target;
        public bool RequiresAdmin => false;
        public bool HasEnded => false;
        public SessionMonitorTarget(string kind, string target, string value) => (Kind, Target, Value) = (kind, target, value);
        public string Read() => Value;
        public bool Equivalent(string a, string b) => a == b;
        public void Write(string value)
        {
            Value = value;
            Writes++;
            OnWrite?.Invoke(value);
        }
    }
    private sealed partial class SessionMonitorFixture : IDisposable
    {
        public readonly MainForm Form;
        public readonly ChangeStore Store;
        public readonly ChangeManager Manager;
        public readonly WizardGameSessions Runtime;
        public IReadOnlyList<DetectedGame> Games;
        public Func<IReadOnlyList<ProcessRow>> Background;
        public SessionMonitorTarget GameTarget => Get("priority", Game.Identity);
        public SessionMonitorTarget BackgroundTarget => Get("priority", BackgroundProcess.Identity);
        public SessionMonitorTarget StaticTarget => Get("fixture", "static-pro");
        public SessionMonitorTarget ForeignTarget => Get("fixture", "foreign");
    }
    /// <summary>
    /// A row without an identity maps to a registration target keyed by name; otherwise the encoded
    /// identity selects an item target.
    /// </summary>
    internal static IChangeTarget StartupTarget(StartupDisplayRow row) => row.Identity is null
        ? new StartupRegistrationTarget(row.Name)
        : new StartupItemTarget(row.Identity.Encode());
    /// <summary>
    /// Always wraps the value in quotes and doubles inner quotes, so ab"c becomes "ab""c".
    /// </summary>
    internal static string QuoteCsv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
