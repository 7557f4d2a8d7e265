/*
 * Builds and wires the main window. The fields hold UI state, cached fonts, timers and replaceable
 * reader delegates. The constructor assembles the titlebar, a collapsible sidebar, the status
 * strip and the page body, then hooks lifecycle events and three timers. Sidebar width changes
 * either jump at once or run as a 150 ms eased animation, and the body's layout stays suspended
 * until that animation ends. The remaining helpers are factories for consistently styled controls,
 * and FitContents stretches a panel's children to its width whenever a card or page resizes.
 */
using System.Diagnostics;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private CrosshairSettings crosshairSettings = new();
    /// <summary>
    /// Fonts are cached per (string, size, style) key.
    /// </summary>
    private readonly Dictionary<(string, float, FontStyle), Font> uiFonts = new();
    private string addonSection = "overlay";
    private AppUninstallCatalog appCatalog = new();
    /// <summary>
    /// The readers and checks are held as delegates so each field can be reassigned to another
    /// implementation.
    /// </summary>
    private Func<InstalledApp, UninstallReview> appReview = app => AppUninstallPlanner.Review(app);
    private Func<int, CancellationToken, Task<CrashReport>> crashReader = new CrashDiagnostics().ReadAsync;
    private string fiveMSection = "profile";
    private long fpsCaptureSeen = -1;
    internal Func<GamingCheck.ISource> GamingCheckSource = () => new GamingCheck.WindowsSource();
    internal bool SimpleView { get; private set; } = true;
    private readonly NativePageHost body = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Canvas };
    private readonly Label status = new()
    {
        AutoSize = false,
        Dock = DockStyle.Bottom,
        Height = 32,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(18, 0, 0, 0),
        AutoEllipsis = true
    };
    private readonly Label modeStatus = new()
    {
        Dock = DockStyle.Right,
        Width = 300,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(14, 0, 0, 0),
        UseMnemonic = false
    };
    private readonly List<Button> navigation = [];
    private readonly Dictionary<Button, (string Glyph, string Text)> navLabels = new();
    /// <summary>
    /// Session checks run every 1.5 s, the page and titlebar poll runs every 2 s, and the sidebar
    /// animation ticks every 16 ms (about 60 frames per second).
    /// </summary>
    private readonly System.Windows.Forms.Timer sessionTimer = new() { Interval = 1500 };
    private readonly System.Windows.Forms.Timer timerPoll = new() { Interval = 2000 };
    private readonly System.Windows.Forms.Timer sidebarMotion = new() { Interval = 16 };
    private readonly Stopwatch sidebarMotionTime = new();
    private string page = "dashboard";
    private CancellationTokenSource pageCancellation = new();
    /// <summary>
    /// Initial and maximum count are both 2, so at most two holders of this semaphore run at once.
    /// </summary>
    private readonly SemaphoreSlim pageReadSlots = new(2, 2);
    private readonly Dictionary<Control, Task> pageReads = new();
    private readonly HashSet<Control> fittingControls = new();
    private readonly NativeToast toast = new();
    private Task initialPageLoad = Task.CompletedTask;
    private List<ProcessRow> processRows = [];
    private readonly Queue<SystemLoadReading> telemetryHistory = new();
    private readonly Stopwatch telemetryHistoryClock = new();
    /// <summary>
    /// Each of these two defaults creates its own PlatformReadWorker instance.
    /// </summary>
    private Func<CancellationToken, Task<FirmwareSnapshot>> firmwareReader = new PlatformReadWorker().ReadFirmwareAsync;
    private Func<CancellationToken, Task<GpuMemoryReport>> gpuMemoryReader = new PlatformReadWorker().ReadGpuAsync;
    private Func<bool> firmwareAdmin = () => Platform.IsAdmin;
    private readonly ToolTip techToolTip = new NativeToolTip();
    private Func<CancellationToken, Task<DiagnosticScanResult>> securityReader = SystemSecurityDiagnostics.ReadAsync;
    private readonly List<NavigationGroup> navigationGroups = [];
    private string tweakSection = "games";
    /// <summary>
    /// Reading element 0 requires MachineSettingTarget.Settings to be non-empty when the form is
    /// constructed.
    /// </summary>
    private string advancedChoiceId = MachineSettingTarget.Settings[0].Id;
    private string serviceChoiceId = "service:DiagTrack";
    private string historyFilter = "Wszystkie";
    private readonly GameSessionReporter reporter = new();
    private string startupSection = "processes", toolsSection = "files";
    /// <summary>
    /// The order matters: appearance is loaded before any colour or font is used, and layout is
    /// suspended while the control tree is built, then resumed once at the end.
    /// </summary>
    public MainForm(ChangeManager manager)
    {
        changes = manager;
        changes.Notice += ShowSafetyNotice;
        LoadAppearance();
        SuspendLayout();
        DoubleBuffered = true;
        Text = "OptiControl";
        Font = UiFont(9.75f);
        BackColor = Background;
        ForeColor = TextColor;
        // Scaling is declared against a 96 DPI baseline, so sizes written here are in 96 DPI
        // units.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        MinimumSize = new Size(1000, 680);
        Size = new Size(1380, 900);
        StartPosition = FormStartPosition.CenterScreen;
        // Whether the icon file is missing or fails to load, the window falls back to the stock
        // application icon.
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "app_icon.ico");
            Icon = File.Exists(iconPath) ? new Icon(iconPath) : SystemIcons.Application;
        }
        catch { Icon = SystemIcons.Application; }
        KeyPreview = true;
        // Both dimensions are clamped to the working area of the screen under the cursor, less 24
        // px. With a 1366×728 working area, 1380×900 becomes 1342×704.
        var desktop = Screen.FromPoint(Cursor.Position).WorkingArea;
        Size = new Size(Math.Min(Width, desktop.Width - 24), Math.Min(Height, desktop.Height - 24));
        FormBorderStyle = FormBorderStyle.Sizable;

        titlebar = new NativeGradientPanel { Dock = DockStyle.Top, Height = 56, BackColor = Surface,
            Padding = new Padding(12, 3, 0, 3) };
        BuildWindowChrome();
        sidebar = new NativeGradientPanel { Dock = DockStyle.Left, Width = 240, BackColor = Surface,
            Padding = new Padding(8, 12, 8, 8) };
        var menuTop = new Panel { Dock = DockStyle.Top, Height = 38 };
        brandLabel = new Label
        {
            Text = "OBSZAR ROBOCZY", Font = UiFont(7.5f, FontStyle.Bold), ForeColor = Muted,
            AutoSize = true, Location = new Point(12, 9), UseMnemonic = false
        };
        var menuToggle = new NativeButton
        {
            Text = "\uE700", Width = 32, Height = 30, Dock = DockStyle.Right,
            BackColor = UiTheme.Raised, ForeColor = Muted, Font = UiFont(11f, 0, "Segoe Fluent Icons"),
            AccessibleName = "Zwiń lub rozwiń menu (Ctrl+B)"
        };
        menuToggle.Click += (_, _) => ToggleSidebarCollapse();
        menuTop.Controls.AddRange(new Control[] { brandLabel, menuToggle });
        var navArea = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Surface,
            Padding = new Padding(0, 8, 0, 8) };
        BuildNavigation(navArea);
        var options = new Panel { Dock = DockStyle.Bottom, Height = 48 };
        var settings = new NavigationButton
        {
            Text = "Ustawienia aplikacji", Glyph = "\uE713", GlyphFont = UiFont(13f, 0, "Segoe Fluent Icons"),
            Font = UiFont(9f), Width = 204, Height = 40, Tag = "settings", AccessibleName = "Ustawienia aplikacji"
        };
        settings.Click += (_, _) => ShowPage("settings");
        options.Controls.Add(settings);
        // Registering the settings button here lets SetSidebarCollapsed resize it and the language
        // handler refresh its tooltip, like the other navigation buttons.
        navigation.Add(settings);
        navLabels[settings] = (settings.Glyph, settings.Text);
        // WinForms docks from the back of the z-order forward. menuTop, added last, takes the top
        // and options takes the bottom. BringToFront then makes navArea dock last, so its Fill
        // gets only the remaining space.
        sidebar.Controls.Add(navArea);
        sidebar.Controls.Add(options);
        sidebar.Controls.Add(menuTop);
        navArea.BringToFront();
        status.BackColor = Background; status.ForeColor = Muted; status.Font = UiFont(8f);
        // Dock is overridden from Bottom to Fill, so status fills whatever width of the strip
        // modeStatus, docked right, leaves.
        status.Dock = DockStyle.Fill; status.UseMnemonic = false;
        modeStatus.Font = UiFont(8f); modeStatus.ForeColor = Muted;
        var statusStrip = new NativeGradientPanel { Dock = DockStyle.Bottom, Height = 28, BackColor = Background };
        statusStrip.Controls.Add(status);
        statusStrip.Controls.Add(modeStatus);
        Controls.Add(body);
        Controls.Add(statusStrip);
        Controls.Add(sidebar);
        Controls.Add(titlebar);
        // Moving body to the front makes its Fill dock last, inside the titlebar, sidebar and
        // status strip.
        body.BringToFront();
        // After a language switch, every text is reapplied and each navigation tooltip is reset to
        // the button's AccessibleName.
        UiText.LanguageChanged += () =>
        {
            UiText.Apply(this);
            foreach (var button in navigation) techToolTip.SetToolTip(button, button.AccessibleName);
        };
        Shown += async (_, _) =>
        {
            UiText.Apply(this);
            // An explicit initialCheckPage wins. Otherwise the window opens on "gamer" when it
            // shows in the taskbar, and on "dashboard" when it does not.
            ShowPage(initialCheckPage ?? (ShowInTaskbar ? "gamer" : "dashboard"));
            RefreshTitlebarTelemetry();
            // backgroundStarted ensures the two background routines start only once. They run one
            // after the other, and a failure in the first is reported in the status bar without
            // stopping the second.
            if (backgroundStarted) return;
            backgroundStarted = true;
            try { await RunSystemGuardianAsync(); } catch (Exception ex) { status.Text = "Strażnik systemu: " + ex.Message; }
            try { await InitializeWizardRuntimeAsync(); }
            catch (Exception ex) { status.Text = "Nie uruchomiono profili automatycznych: " + ex.Message; }
        };
        FormClosing += OnClosing;
        // Hotkeys and the backdrop are applied whenever a window handle is created, so they are
        // applied again if the handle is recreated.
        HandleCreated += (_, _) =>
        {
            RegisterOverlayHotkey();
            RegisterEmergencyHotkey();
            ApplyWindowBackdrop();
        };
        HandleDestroyed += (_, _) => UnregisterOverlayHotkey();
        sessionTimer.Tick += async (_, _) =>
        {
            // Ticks are skipped while another operation holds busy.
            if (busy) return;
            try
            {
                // A session whose process has ended is stopped automatically. Without a licence,
                // the enabled "pro" wizard game sessions module is switched off.
                if (session?.Active == true && session.Process.HasEnded) await StopSession(automatic: true);
                if (!License.Unlocked && wizardGameSessions?.Enabled == true)
                    await SetWizardModuleAsync("pro", false);
                await ReconcileWizardGamesAsync();
            }
            catch (Exception exception)
            {
                status.Text = "Sesja wymaga uwagi: " + exception.Message;
                // The timer stays stopped after an error, so the failure is not repeated every 1.5
                // s; nothing in this file restarts it.
                sessionTimer.Stop();
            }
        };
        sessionTimer.Start();
        timerPoll.Tick += (_, _) =>
        {
            if (busy) return;
            // While minimized, only the overlay refreshes and page and titlebar work is skipped.
            if (WindowState == FormWindowState.Minimized) { RefreshOverlay(); return; }
            if (page == "timer") RefreshTimerView();
            if (page == "fivem") RefreshFiveMNetwork();
            RefreshTitlebarTelemetry();
            RefreshOverlay();
        };
        timerPoll.Start();
        sidebarMotion.Tick += (_, _) =>
        {
            // Cubic ease-out over 150 ms. At 75 ms progress is 0.5 and eased is 1 − 0.5³ = 0.875,
            // so collapsing from 240 to 64 gives 240 − 176 × 0.875 = 86 px.
            var progress = Math.Min(1, sidebarMotionTime.Elapsed.TotalMilliseconds / 150.0);
            var eased = 1 - Math.Pow(1 - progress, 3);
            sidebar.Width = (int)Math.Round(sidebarFrom + (sidebarTo - sidebarFrom) * eased);
            if (progress >= 1)
            {
                sidebarMotion.Stop();
                // This resume balances the body.SuspendLayout in SetSidebarCollapsed, and the
                // current page is re-fitted to its final width.
                body.ResumeLayout(true);
                if (body.Controls.Count > 0 && body.Controls[0] is FlowLayoutPanel flow) ResizePage(flow);
            }
        };
        Resize += (_, _) =>
        {
            // Width is converted to 96 DPI units before comparing with 1200. At 144 DPI, 1700 px
            // counts as 1133 and is compact.
            var compact = ClientSize.Width * 96.0 / this.Dpi < 1200;
            // The sidebar reacts only when the threshold is crossed, so a manual toggle is not
            // undone by every resize.
            if (compact == compactLayout) return;
            compactLayout = compact;
            SetSidebarCollapsed(compact, animate: false);
        };
        ResumeLayout(true);
    }

    /// <summary>
    /// This is used by the menu button and Ctrl+B, and it animates by default.
    /// </summary>
    private void ToggleSidebarCollapse(bool animate = true) => SetSidebarCollapsed(!sidebarCollapsed, animate);

    private void SetSidebarCollapsed(bool collapsed, bool animate)
    {
        // A running animation is stopped first and body layout resumed, keeping suspend and resume
        // calls balanced before a new target is set.
        if (sidebarMotion.Enabled)
        {
            sidebarMotion.Stop();
            body.ResumeLayout(true);
        }
        sidebarCollapsed = collapsed;
        sidebar.SuspendLayout();
        sidebar.Padding = sidebarCollapsed ? new Padding(0, 12, 0, 8) : new Padding(8, 12, 8, 8);
        // UiTheme.Px converts 64 or 240 logical pixels to the form's DPI. Buttons and group
        // headers get 44 or 204 the same way.
        var target = UiTheme.Px(this, sidebarCollapsed ? 64 : 240);
        brandLabel.Visible = !sidebarCollapsed;
        foreach (var entry in navLabels)
        {
            entry.Key.Width = UiTheme.Px(this, sidebarCollapsed ? 44 : 204);
            if (entry.Key is NavigationButton navigationButton)
            {
                navigationButton.Collapsed = sidebarCollapsed;
                navigationButton.Invalidate();
            }
        }
        foreach (var group in navigationGroups)
        {
            group.Header.Width = UiTheme.Px(this, sidebarCollapsed ? 44 : 204);
            group.Header.Collapsed = sidebarCollapsed;
            group.Header.Invalidate();
        }
        sidebar.ResumeLayout(true);
        // The animation runs only when motion is enabled and the window is visible. Otherwise the
        // width is set at once and the page is re-fitted immediately.
        if (animate && UiTheme.MotionEnabled && Visible)
        {
            sidebarFrom = sidebar.Width;
            sidebarTo = target;
            body.SuspendLayout();
            sidebarMotionTime.Restart();
            sidebarMotion.Start();
        }
        else
        {
            sidebar.Width = target;
            if (body.Controls.Count > 0 && body.Controls[0] is FlowLayoutPanel flow) ResizePage(flow);
        }
    }

    /// <summary>
    /// The CPU sample feeds the titlebar and the telemetry history, and the dashboard also
    /// refreshes when it is the current page.
    /// </summary>
    private void RefreshTitlebarTelemetry()
    {
        try
        {
            currentLoad = SystemLoad.Sample();
            RecordTelemetry();
            using var process = Process.GetCurrentProcess();
            // A null CPU reading is shown as "—" instead of a number.
            titlebarTelemetryLabel.Text = "CPU " + (currentLoad.CpuPercent?.ToString("F0") ?? "—") + "%";
            if (titlebarMemoryLabel != null)
                titlebarMemoryLabel.Text = $"RAM {process.WorkingSet64 / 1048576.0:F0} MB";
            if (page == "dashboard") RefreshDashboardTelemetry();
        }
        catch (Exception exception)
        {
            // On failure the label shows a short notice and the exception message moves into its
            // tooltip. The FPS capture UI is refreshed either way.
            titlebarTelemetryLabel.Text = "Odczyt niedostępny";
            techToolTip.SetToolTip(titlebarTelemetryLabel, exception.Message);
        }
        RefreshFpsCaptureUi();
    }

    // ---- General infrastructure
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.K))
        {
            OpenCommandPaletteModal();
            return true;
        }
        if (keyData == (Keys.Control | Keys.B))
        {
            ToggleSidebarCollapse();
            return true;
        }
        // Control is a high modifier bit and D1 through D6 are consecutive key codes, so this
        // range matches exactly Ctrl+1 through Ctrl+6.
        if (keyData is >= (Keys.Control | Keys.D1) and <= (Keys.Control | Keys.D6))
        {
            string[] shortcut = ["dashboard", "storage", "startup", "tweaks", "network", "safety"];
            // Masking with 0xffff strips the modifier bits and leaves the key code. Subtracting D1
            // gives an index from 0 to 5, so Ctrl+3 opens "startup".
            ShowPage(shortcut[((int)keyData & 0xffff) - (int)Keys.D1]);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private Button Button(string text, Action click, bool primary = true)
    {
        // The danger style is chosen from the untranslated text: labels starting with "Usuń" or
        // "Wyłącz i zatrzymaj".
        var button = new NativeButton
        {
            Danger = text.StartsWith("Usuń", StringComparison.Ordinal) || text.StartsWith("Wyłącz i zatrzymaj", StringComparison.Ordinal),
            Primary = primary,
            Text = text,
            AutoSize = false
        };
        // The width uses whichever is wider, the source text or its translation, plus 36 px,
        // clamped to 148–380. This keeps the button from resizing after a language switch.
        button.Width = Math.Clamp(Math.Max(TextRenderer.MeasureText(text, UiFont(9.5f)).Width,
                            TextRenderer.MeasureText(UiText.Translate(text), UiFont(9.5f)).Width) + 36, 148, 380);
        button.Height = 38;
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Accent : UiTheme.Raised;
        button.ForeColor = primary ? Background : TextColor;
        button.Font = UiFont(9.5f, primary ? FontStyle.Bold : FontStyle.Regular);
        button.Cursor = Cursors.Hand;
        button.Margin = new Padding(0, 6, 10, 6);
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = primary ? Color.FromArgb(90, 56, 189, 248) : Color.FromArgb(31, 255, 255, 255);
        button.AccessibleName = text;
        // Clicks are ignored while busy is set, so one operation cannot start while another is
        // running.
        button.Click += (_, _) => { if (!busy) click(); };
        return button;
    }

    /// <summary>
    /// Headings are bold 11.5 pt in the main text colour, and other labels are 9.8 pt in the muted
    /// colour.
    /// </summary>
    private Label Label(string text, bool heading = false) => new()
    {
        Text = text,
        AutoSize = true,
        UseMnemonic = false,
        BackColor = Color.Transparent,
        ForeColor = heading ? TextColor : Muted,
        Font = UiFont(heading ? 11.5f : 9.8f, heading ? FontStyle.Bold : FontStyle.Regular),
        Margin = new Padding(0, 4, 0, 6)
    };

    private TextBox TextInput(string text = "") => new()
    {
        Text = text,
        BackColor = UiTheme.Canvas,
        ForeColor = TextColor,
        BorderStyle = BorderStyle.FixedSingle,
        Font = UiFont(10f),
        Height = 30,
        Margin = new Padding(0, 6, 0, 8)
    };

    private ComboBox Combo() => new NativeComboBox
    {
        Font = UiFont(9.5f),
        Margin = new Padding(0, 6, 0, 8)
    };

    /// <summary>
    /// Rows size themselves and wrap their children. The final layout is left to the parent's next
    /// layout pass.
    /// </summary>
    private FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        row.SuspendLayout();
        row.Controls.AddRange(controls);
        row.ResumeLayout(performLayout: false);
        return row;
    }

    /// <summary>
    /// An empty description adds no second label. Each resize of the card re-fits its children to
    /// the new width.
    /// </summary>
    private FlowLayoutPanel Card(string title, string description, params Control[] controls)
    {
        var card = new NativeCard();
        card.SuspendLayout();
        card.Controls.Add(Label(title, true));
        if (description.Length > 0) card.Controls.Add(Label(description));
        card.Controls.AddRange(controls);
        card.SizeChanged += (_, _) => FitContents(card);
        card.ResumeLayout(performLayout: false);
        return card;
    }

    private void FitContents(Control parent)
    {
        // Card grids handle their own arrangement and are not stretched here.
        if (parent is NativeCardGrid grid)
        {
            grid.ArrangeCards();
            return;
        }
        // fittingControls blocks re-entry. Resizing children inside this method can raise
        // SizeChanged on the same parent, which would otherwise recurse.
        if (!fittingControls.Add(parent)) return;
        parent.SuspendLayout();
        try
        {
            // The usable width is never below 100 px, and each child gets at least 80 px after its
            // margins.
            var width = Math.Max(100, parent.ClientSize.Width - parent.Padding.Horizontal);
            foreach (Control control in parent.Controls)
            {
                var fitted = Math.Max(80, width - control.Margin.Horizontal);
                if (control is Label label)
                {
                    // A zero maximum height lets the label wrap at the fitted width and grow as
                    // tall as it needs.
                    label.MaximumSize = new Size(fitted, 0);
                    continue;
                }
                if (control is FlowLayoutPanel row)
                {
                    // Rows are pinned to the exact width and then fitted recursively, so nested
                    // labels and buttons wrap inside them.
                    row.MinimumSize = new Size(fitted, 0);
                    row.MaximumSize = new Size(fitted, int.MaxValue);
                    row.Width = fitted;
                    FitContents(row);
                    continue;
                }
                if (control is TableLayoutPanel table)
                {
                    table.Width = fitted;
                    continue;
                }
                if (control is Button button)
                {
                    var section = button is NativeButton native && !string.IsNullOrEmpty(native.Description);
                    // Buttons with a description get a fixed 78 px height. Plain buttons start at
                    // 38 px and may grow to 46 px.
                    var stable = UiTheme.Px(this, section ? 78 : 38);
                    button.MinimumSize = new Size(0, stable);
                    button.MaximumSize = new Size(fitted, UiTheme.Px(this, section ? 78 : 46));
                    button.Height = stable;
                    continue;
                }
                // Check boxes, numeric inputs and toggle switches keep their natural width. Any
                // other control is stretched to the full fitted width.
                if (control is CheckBox or NumericUpDown or FluentToggleSwitch) continue;
                control.Width = fitted;
            }
        }
        finally
        {
            // The finally block resumes layout and clears the re-entry guard even if fitting
            // throws.
            parent.ResumeLayout(performLayout: true);
            fittingControls.Remove(parent);
        }
    }

    /// <summary>
    /// The page starts hidden with the body's bounds, so it is already sized before it is shown. It
    /// is returned with its own layout still suspended.
    /// </summary>
    private FlowLayoutPanel Page(string title, string description)
    {
        var flow = new NativePage
        {
            Dock = DockStyle.Fill,
            Bounds = body.ClientRectangle,
            Visible = false, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Background, Padding = new Padding(30, 23, 30, 24)
        };
        flow.SuspendLayout();
        // The upper-case kicker repeats the title above the large heading, and the subtitle's 18
        // px bottom margin separates the header from the content.
        var kicker = Label("OBSZAR ROBOCZY / " + title.ToUpperInvariant());
        kicker.Font = UiFont(7.5f, FontStyle.Bold, UiTheme.DisplayFamily);
        kicker.ForeColor = LiquidGlass.RimMint;
        kicker.Margin = new Padding(0, 0, 0, 6);
        flow.Controls.Add(kicker);
        var heading = Label(title, true);
        heading.Font = UiFont(20.5f, FontStyle.Bold, UiTheme.DisplayFamily);
        flow.Controls.Add(heading);
        var subtitle = Label(description);
        subtitle.Margin = new Padding(0, 2, 0, 18);
        flow.Controls.Add(subtitle);
        flow.SizeChanged += (_, _) => ResizePage(flow);
        body.Controls.Add(flow);
        return flow;
    }
}
