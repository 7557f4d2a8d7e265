using System.Runtime.InteropServices;
using System.Text;

namespace OptiControl;

/// <summary>
/// Helpers shared by the pages of the classic window: theme colours and fonts, the control walk,
/// the silent mode of the UI checks, the window chrome and navigation, the saved appearance and
/// the switching of the wizard profiles.
/// </summary>
public sealed partial class MainForm
{
    // ---- Theme colours, read fresh so a theme switch applies on the next page build
    private static Color Background => UiTheme.Canvas;
    private static Color Surface => UiTheme.Panel;
    private static Color TextColor => UiTheme.Text;
    private static Color Muted => UiTheme.Muted;
    private static Color Accent => UiTheme.Accent;

    /// <summary>
    /// One shared Font per family, size and style. The form owns them and disposes them in
    /// Dispose, so controls never dispose a font they were given.
    /// </summary>
    private Font UiFont(float size = 9.75f, FontStyle style = FontStyle.Regular, string? family = null)
    {
        family ??= UiTheme.TextFamily;
        var key = (family, size, style);
        if (!uiFonts.TryGetValue(key, out var font)) uiFonts[key] = font = new Font(family, size, style);
        return font;
    }

    /// <summary>
    /// Every control below root, depth first, parents before their children; root itself is not
    /// included. The list is taken at the call, so controls may be added or removed while it is
    /// walked.
    /// </summary>
    private static IEnumerable<Control> Walk(Control root)
    {
        var found = new List<Control>();
        var pending = new Stack<Control>();
        for (int i = root.Controls.Count - 1; i >= 0; i--) pending.Push(root.Controls[i]);
        while (pending.Count > 0)
        {
            var control = pending.Pop();
            found.Add(control);
            for (int i = control.Controls.Count - 1; i >= 0; i--) pending.Push(control.Controls[i]);
        }
        return found;
    }

    /// <summary>
    /// Runs a small settings action that needs no progress or toast; a failure goes to the status
    /// line with the name of the setting, never into a dialog.
    /// </summary>
    private async void RunStatusQuiet(Func<Task> action, string setting)
    {
        try { await action(); }
        catch (Exception exception)
        {
            if (!IsDisposed) status.Text = UiText.Translate(setting) + ": " + exception.Message;
        }
    }

    // ---- Silent mode of the built-in UI checks
    /// <summary>
    /// Prepares the window for the UI checks: fully transparent, out of the taskbar, never
    /// activated, no global hotkey and no dialogs. The page, when given, is the one the first
    /// Shown opens.
    /// </summary>
    internal void ConfigureSilentChecks(string? page = null)
    {
        SilentChecks = true;
        Opacity = 0;
        ShowInTaskbar = false;
        if (page is not null) initialCheckPage = page;
        UnregisterOverlayHotkey();
        // A handle created before this call gets the no-activate style now.
        if (IsHandleCreated) UpdateStyles();
    }

    protected override bool ShowWithoutActivation => SilentChecks;

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            // WS_EX_NOACTIVATE: clicks and Show never take the focus from the user's window.
            if (SilentChecks) parameters.ExStyle |= 0x08000000;
            return parameters;
        }
    }

    /// <summary>
    /// WM_HOTKEY of the emergency stop (Ctrl+Shift+F12) reaches the form here; every other
    /// message takes the normal path.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (HandleEmergencyMessage(ref m)) return;
        // WM_HOTKEY of the overlay toggle key chosen in the crosshair settings.
        if (m.Msg == 0x0312 && m.WParam.ToInt32() == OverlayHotkeyId)
        {
            ToggleCrosshair();
            return;
        }
        base.WndProc(ref m);
    }

    // ---- Global hotkey of the overlay
    private const int OverlayHotkeyId = 0x4F43;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);

    /// <summary>
    /// Registers the overlay toggle key from the crosshair settings as a global hotkey of this
    /// window, so it works while a game has the focus. Silent checks never take a global key.
    /// A key that is taken by another program or cannot be read is reported in the status line.
    /// </summary>
    private void RegisterOverlayHotkey()
    {
        UnregisterOverlayHotkey();
        if (SilentChecks || !IsHandleCreated) return;
        var text = crosshairSettings.ToggleHotkey;
        if (string.IsNullOrWhiteSpace(text)) return;
        Keys keys;
        try { keys = (Keys)new KeysConverter().ConvertFromInvariantString(text)!; }
        catch (Exception error) when (error is ArgumentException or FormatException or NotSupportedException)
        {
            status.Text = UiText.Translate("Nie rozpoznano skrótu nakładki: ") + text;
            return;
        }
        // MOD_NOREPEAT keeps a held key from toggling the overlay over and over.
        uint modifiers = 0x4000;
        if ((keys & Keys.Alt) != 0) modifiers |= 0x1;
        if ((keys & Keys.Control) != 0) modifiers |= 0x2;
        if ((keys & Keys.Shift) != 0) modifiers |= 0x4;
        try
        {
            overlayHotkey = RegisterHotKey(Handle, OverlayHotkeyId, modifiers, (uint)(keys & Keys.KeyCode));
            if (!overlayHotkey)
                status.Text = UiText.Translate("Skrót nakładki jest zajęty przez inny program: ") + text + " (" + Marshal.GetLastWin32Error() + ")";
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            overlayHotkey = false;
            status.Text = UiText.Translate("Nie zarejestrowano skrótu nakładki: ") + error.Message;
        }
    }

    /// <summary>Releases the overlay hotkey; called before the window handle goes away.</summary>
    private void UnregisterOverlayHotkey()
    {
        if (!overlayHotkey) return;
        overlayHotkey = false;
        if (IsHandleCreated) UnregisterHotKey(Handle, OverlayHotkeyId);
    }

    // ---- Window chrome
    /// <summary>
    /// Fills the title bar under the Windows caption: the brand, the search pill that opens the
    /// command palette, the CPU and RAM readings and the administrator button. LayoutTitlebar
    /// places them on every resize.
    /// </summary>
    private void BuildWindowChrome()
    {
        titlebarBrand = new NativeBrand(UiFont(11.5f, FontStyle.Bold, UiTheme.DisplayFamily), UiFont(8f),
            UiFont(13f, 0, "Segoe Fluent Icons")) { Dock = DockStyle.Left, Width = 232 };
        titlebarSearchBar = new LiquidSearchBar { Font = UiFont(9.5f) };
        titlebarSearchBar.Click += (_, _) => OpenCommandPaletteModal();
        titlebarAdminButton = new LiquidGlassButton
        {
            Text = Platform.IsAdmin ? "Administrator" : "Tryb administratora",
            Glyph = "\uE7EF",
            Font = UiFont(9f),
            AccessibleName = Platform.IsAdmin ? "Działa jako administrator" : "Uruchom ponownie jako administrator"
        };
        titlebarAdminButton.Click += (_, _) => { if (!Platform.IsAdmin) Elevate(); };
        titlebarTelemetryLabel = new Label
        {
            AutoSize = true, UseMnemonic = false, BackColor = Color.Transparent, ForeColor = Muted,
            Font = UiFont(8.5f, FontStyle.Bold, UiTheme.NumberFamily), Text = "CPU —%"
        };
        titlebarMemoryLabel = new Label
        {
            AutoSize = true, UseMnemonic = false, BackColor = Color.Transparent, ForeColor = Muted,
            Font = UiFont(8.5f, FontStyle.Bold, UiTheme.NumberFamily), Text = "RAM — MB"
        };
        techToolTip.SetToolTip(titlebarSearchBar, titlebarSearchBar.AccessibleName);
        techToolTip.SetToolTip(titlebarAdminButton, titlebarAdminButton.AccessibleName);
        titlebar.Controls.AddRange(new Control[] { titlebarBrand, titlebarSearchBar, titlebarTelemetryLabel, titlebarMemoryLabel, titlebarAdminButton });
        titlebar.Resize += (_, _) => LayoutTitlebar();
        titlebarTelemetryLabel.SizeChanged += (_, _) => LayoutTitlebar();
        titlebarMemoryLabel.SizeChanged += (_, _) => LayoutTitlebar();
    }

    /// <summary>
    /// Builds the sidebar menu from NavigationLayout: a collapsible header per group and one button
    /// per page. Simple view keeps only the SimpleViewPages buttons.
    /// </summary>
    private void BuildNavigation(FlowLayoutPanel area)
    {
        foreach (var (category, items) in NavigationLayout)
        {
            var header = new NavigationGroupHeader
            {
                Text = category, Width = 204, Height = 30, Margin = new Padding(0, 8, 0, 2),
                Font = UiFont(7.5f, FontStyle.Bold, UiTheme.DisplayFamily),
                ChevronFont = UiFont(8f, 0, "Segoe Fluent Icons")
            };
            var group = new NavigationGroup(header, () => SimpleView);
            area.Controls.Add(header);
            foreach (var (key, icon, label) in items)
            {
                var button = new NavigationButton
                {
                    Text = label, Glyph = icon, GlyphFont = UiFont(13f, 0, "Segoe Fluent Icons"), Font = UiFont(9f),
                    Width = 204, Height = 40, Tag = key, AccessibleName = label, Margin = new Padding(0, 1, 0, 1)
                };
                button.Click += (_, _) => ShowPage(key);
                navigation.Add(button);
                navLabels[button] = (icon, label);
                group.Items.Add(button);
                techToolTip.SetToolTip(button, label);
                area.Controls.Add(button);
            }
            header.StateChanged += (_, _) => group.ApplyVisibility();
            navigationGroups.Add(group);
            group.ApplyVisibility();
        }
    }

    /// <summary>
    /// Switches the menu between the simple list and every group. With save the choice is kept
    /// in the data folder for the next start.
    /// </summary>
    internal void SetSimpleView(bool simple, bool save)
    {
        SimpleView = simple;
        foreach (var group in navigationGroups) group.ApplyVisibility();
        if (save) SaveAppearance();
    }

    private sealed class AppearanceFile
    {
        public bool SimpleView { get; set; } = true;
        public bool Animations { get; set; } = true;
    }

    private string AppearancePath => Path.Combine(changes.Store.DirectoryPath, "appearance.json");

    /// <summary>
    /// Reads the simple view and animation choices. A missing or unreadable file keeps the
    /// defaults, so the window always opens.
    /// </summary>
    private void LoadAppearance()
    {
        try
        {
            if (!File.Exists(AppearancePath)) return;
            var saved = Json.Decode<AppearanceFile>(File.ReadAllText(AppearancePath));
            SimpleView = saved.SimpleView;
            UiTheme.UserAnimations = saved.Animations;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            status.Text = UiText.Translate("Nie odczytano ustawień wyglądu: ") + error.Message;
        }
    }

    /// <summary>
    /// Saves the simple view and animation choices through a temporary file, so a failed write
    /// never leaves half a file. A failure is shown in the status line.
    /// </summary>
    private void SaveAppearance()
    {
        try
        {
            Directory.CreateDirectory(changes.Store.DirectoryPath);
            var temporary = AppearancePath + ".tmp";
            File.WriteAllText(temporary, Json.Encode(new AppearanceFile { SimpleView = SimpleView, Animations = UiTheme.UserAnimations }));
            File.Move(temporary, AppearancePath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            status.Text = UiText.Translate("Nie zapisano ustawień wyglądu: ") + error.Message;
        }
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Asks Windows 11 for the chosen frame glass (DWMWA_SYSTEMBACKDROP_TYPE) and a caption that
    /// matches the light or dark palette (DWMWA_USE_IMMERSIVE_DARK_MODE). Older Windows keeps its
    /// plain frame.
    /// </summary>
    private void ApplyWindowBackdrop()
    {
        if (!IsHandleCreated || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
        int dark = UiTheme.Dark ? 1 : 0;
        int backdrop = Array.Find(AppTheme.Glasses, glass => glass.Id == AppTheme.Glass).Mica;
        if (backdrop == 0) backdrop = 2;
        int result = DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
        if (result == 0) result = DwmSetWindowAttribute(Handle, 38, ref backdrop, sizeof(int));
        if (result != 0) techToolTip.SetToolTip(titlebar, UiText.Translate("Windows nie przyjął efektu ramki okna: 0x") + result.ToString("X8"));
    }

    // ---- Results kept outside the pages
    /// <summary>
    /// Saves the whole crash report. A hook set by the checks receives it instead of the file
    /// dialog. False means the user cancelled the dialog.
    /// </summary>
    private async Task<bool> ExportCrashReportAsync(CrashReport report)
    {
        if (CrashExportRequested is { } requested)
        {
            await requested(report);
            return true;
        }
        using var dialog = new SaveFileDialog { Filter = "Raport JSON|*.json", FileName = "OptiControl-awarie.json" };
        if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return false;
        await File.WriteAllTextAsync(dialog.FileName, Json.Encode(report), new UTF8Encoding(false));
        return true;
    }

    /// <summary>
    /// Undoes every desktop colour effect still pending in the journal, newest first, so the
    /// screen returns to the colours it had before the first effect. Runs off the UI thread.
    /// </summary>
    private void RestoreDesktopColor()
    {
        var kind = new DesktopColorTarget().Kind;
        foreach (var record in changes.SnapshotRecords().Where(r => r.Pending && r.Kind == kind).Reverse())
            changes.Restore(record);
    }

    // ---- Wizard profiles
    private static readonly string[] WizardModules = ["basic", "pro", "peripherals", "gamer"];

    internal static string ModuleTitle(string module) => module switch
    {
        "basic" => "Optymalizacja podstawowa",
        "pro" => "Optymalizacja Premium",
        "peripherals" => "Peryferia",
        "gamer" => "Pakiet gracza",
        _ => module
    };

    /// <summary>The page that holds a module's profile, or null for an unknown module.</summary>
    internal static string? ModulePage(string module) => module switch
    {
        "basic" => "basic-opt",
        "pro" => "pro-opt",
        "peripherals" => "peripherals",
        "gamer" => "gamer",
        _ => null
    };

    /// <summary>
    /// A module runs while it is switched on, while the Premium session runtime is on, or while
    /// it still holds its own changes in the journal.
    /// </summary>
    private bool ModuleRunning(string module, WizardSettings settings) =>
        settings.Module(module).Enabled
        || module == "pro" && wizardGameSessions?.Enabled == true
        || changes.SnapshotRecords().Any(r => r.Pending && WizardReadiness.Owns(module, r));

    /// <summary>
    /// Turns a profile on (review, then apply) or off (restore its own changes) as one window
    /// operation. fromAutostart skips the review; notice replaces the success text, and an empty
    /// notice keeps the result in the status line only. Failures are reported, not thrown.
    /// </summary>
    internal async Task SetWizardModuleAsync(string module, bool enabled, bool fromAutostart = false, string? notice = null)
    {
        // A session pass started before this switch gives up instead of writing stale state.
        wizardRuntimeRevision++;
        var success = notice is { Length: > 0 } ? notice
            : enabled ? ModuleTitle(module) + ": profil zastosowany. Zmiany są w Historii."
            : ModuleTitle(module) + ": profil wyłączony, jego zmiany cofnięte.";
        await Work(() => MaterializeWizardAsync(module, enabled, fromAutostart), success, background: notice == "");
        refreshWizardGuidance?.Invoke();
    }

    /// <summary>
    /// Starts a profile at logon or stops doing so. Turning it on needs a profile ready for
    /// preview with no recovery pending; the Run entry is added through the journal under the
    /// wizard:startup owner and removed when no profile asks for it any more.
    /// </summary>
    internal async Task SetWizardAutostartAsync(string module, bool enabled)
    {
        await Work(async () =>
        {
            var settings = WizardStore.Load();
            var config = settings.Module(module);
            if (enabled)
            {
                if (License.ModuleLocked(module))
                    throw new InvalidOperationException(UiText.Translate("Ta funkcja wymaga licencji. Wpisz klucz w Ustawienia aplikacji → Licencja."));
                var records = changes.SnapshotRecords();
                WizardReadiness.RequireRecovered(module, records);
                var readiness = WizardReadiness.Assess(settings, module, records, wizardGameSessions?.Enabled ?? false);
                if (!readiness.CanEnableAutostart) throw new InvalidOperationException(readiness.Caption);
                var target = new ApplicationStartupTarget(changes.Store.DirectoryPath);
                if (!target.Equivalent(target.Read(), target.EnabledState()))
                    await Task.Run(() => changes.Apply(target, target.EnabledState(), "wizard:startup"));
                config.Autostart = true;
                WizardStore.Save(settings);
            }
            else
            {
                config.Autostart = false;
                WizardStore.Save(settings);
                // The Run entry stays while another profile or the app's own autostart still uses it.
                if (!settings.AppAutostart && !settings.Modules.Values.Any(m => m.Autostart))
                    await Task.Run(() => changes.RestoreOwned("wizard:startup"));
            }
        }, enabled ? ModuleTitle(module) + ": profil uruchomi się przy logowaniu." : ModuleTitle(module) + ": wyłączono uruchamianie przy logowaniu.");
        refreshWizardGuidance?.Invoke();
    }

    /// <summary>
    /// Runs once after the window first appears: a Premium profile left on by the last run gets
    /// its session runtime back, and with --wizard-autostart the profiles marked for logon start.
    /// The checks drive the runtime themselves, so silent mode starts nothing.
    /// </summary>
    private async Task InitializeWizardRuntimeAsync()
    {
        if (SilentChecks) return;
        var settings = WizardStore.Load();
        var pro = settings.Module("pro");
        if (pro.Enabled && !License.ModuleLocked("pro"))
        {
            EnsureGameDetectorStarted();
            wizardGameSessions ??= new WizardGameSessions(changes);
            wizardRuntimeRevision++;
            wizardGameSessions.Configure(pro);
            await ReconcileWizardGamesAsync();
        }
        if (WizardAutostartRequested)
        {
            foreach (var module in WizardModules)
            {
                var config = settings.Module(module);
                if (config.Autostart && !config.Enabled) await SetWizardModuleAsync(module, true, true, "");
            }
        }
        refreshWizardGuidance?.Invoke();
    }

    /// <summary>
    /// Adds the guidance card of a profile page: the readiness caption, the counters and one fix
    /// button per missing requirement. The returned action refreshes it in place; it is also kept
    /// in refreshWizardGuidance while the card is on screen.
    /// </summary>
    private Action AddWizardGuidance(FlowLayoutPanel page, string module, WizardMasterCard? master, Action<WizardReadiness>? present)
    {
        var heading = Label("", true);
        heading.Name = "wizard-guide-state";
        var count = Label("");
        count.Name = "wizard-guide-count";
        var steps = new FlowLayoutPanel
        {
            Name = "wizard-guide-steps", AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true, BackColor = Color.Transparent, Margin = new Padding(0)
        };
        var card = Card("Co dalej", "Przyciski prowadzą do brakujących wyborów. Same niczego nie zmieniają w Windows.", heading, count, steps);
        card.Name = "wizard-guidance";
        page.Controls.Add(card);
        Action refresh = () => RefreshWizardStatuses(card, module, heading, count, steps, master, page, present);
        refreshWizardGuidance = refresh;
        card.Disposed += (_, _) => { if (refreshWizardGuidance == refresh) refreshWizardGuidance = null; };
        refresh();
        return refresh;
    }

    /// <summary>
    /// Leads to what a requirement needs: the settings section for a missing value, the options
    /// dialog of the gamer package, or the profile tab that holds the option to choose.
    /// </summary>
    private void OpenWizardRequirement(string module, WizardSetupIssue issue)
    {
        if (issue.Action == WizardSetupAction.Settings)
        {
            EditWizardSettings(module, issue.Section);
            return;
        }
        if (module == "gamer")
        {
            if (ChooseGamerOptions()) refreshWizardGuidance?.Invoke();
            return;
        }
        if (issue.OptionId is { } option)
        {
            var tab = WizardCatalog.Get(option).Tab;
            if (module == "basic") basicOptTab = tab;
            else if (module == "pro") proOptTab = tab;
            else if (module == "peripherals") peripheralsTab = tab;
        }
        if (ModulePage(module) is { } key) ShowPage(key);
        status.Text = UiText.Translate(issue.Message);
    }

    /// <summary>
    /// The review shown before a profile is applied: the whole plan, unwrapped and scrollable, with
    /// Enter and Escape both cancelling, so only the explicit apply button applies.
    /// </summary>
    internal static Form CreateWizardReview(string review, Font font)
    {
        var dialog = new Form
        {
            Text = "Podgląd profilu", Size = new Size(780, 620), MinimumSize = new Size(520, 360),
            StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false,
            BackColor = UiTheme.Canvas, ForeColor = UiTheme.Text, Font = font
        };
        var text = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
            MaxLength = int.MaxValue, BorderStyle = BorderStyle.None, BackColor = UiTheme.Panel, ForeColor = UiTheme.Text,
            Font = font, Text = review
        };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var cancel = new NativeButton { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 120, Height = 36 };
        var apply = new NativeButton { Text = "Zastosuj profil", Primary = true, DialogResult = DialogResult.OK, Width = 170, Height = 36 };
        actions.Controls.Add(cancel);
        actions.Controls.Add(apply);
        dialog.Controls.Add(text);
        dialog.Controls.Add(actions);
        dialog.AcceptButton = cancel;
        dialog.CancelButton = cancel;
        UiText.Apply(dialog);
        return dialog;
    }
}
