/*
 * Lets a separate shell UI reach features that MainForm already hosts: undoing every pending
 * change, game sessions, the crosshair overlay and preview, desktop colour, the UEFI restart,
 * uninstalls, crash reports and app autostart, and it also builds several classic pages (startup
 * entries, power timeouts, CPU affinity, tools). Most shell members forward to MainForm's private
 * helpers or delegate fields, and several call ForwardStatus before doing anything. Shared state
 * lives in MainForm fields such as the changes journal, session, crosshairSettings, fpsJob and the
 * section strings that tell a page rebuild which sub-view to draw. Long operations go through Work
 * or WorkFromShell, which receive the action together with the status text for success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OptiControl;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Winds everything back in a fixed order: it refuses while an FPS measurement runs, ends the
    /// game session, turns off the wizard modules, hides the crosshair and FPS overlay, then
    /// restores every pending journal record on the thread pool. Returns a multi-line message whose
    /// first line also goes to the status bar.
    /// </summary>
    internal async Task<string> RestoreEverythingAsync()
    {
        ForwardStatus();
        // Checked before anything is touched, so a refusal leaves sessions, modules and overlays
        // exactly as they were.
        if (fpsJob?.Snapshot().Active == true)
            return "Trwa pomiar FPS. Przerwij go albo poczekaj na koniec, potem spróbuj ponownie.";

        var notes = new List<string>();

        if (session?.Active == true)
        {
            // The session is ended before modules are switched off and before the journal restore
            // runs below.
            await StopSession(false);
        }

        var settings = WizardStore.Load();
        foreach (var key in new[] { "pro", "basic", "peripherals" })
        {
            // A module is skipped only when it is both disabled in the stored settings and not
            // running, so a module that is still running is stopped even if its setting is already
            // off.
            if (!settings.Module(key).Enabled && !ModuleRunning(key, settings)) continue;
            try
            {
                // Only the three listed exception types are collected as notes; any other
                // exception leaves this method and the remaining modules and the restore are not
                // reached.
                await SetWizardModuleAsync(key, false, true, "");
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                notes.Add(ex.Message);
            }
        }

        if (crosshair?.Visible == true)
        {
            crosshair.UserEnabled = false;
            crosshair.Hide();
        }

        StopFpsOverlay();

        (int, IReadOnlyList<string>) result = (0, Array.Empty<string>());
        // result keeps (0, empty) unless the lambda assigns it; Item1 is the number of restored
        // changes and Item2 holds the messages shown as bullets below.
        await Work(async () => result = await Task.Run(changes.RestoreAllPending), "Przywrócono stan sprzed zmian OptiControl.");
        // The count of unresolved records is read from the journal after the restore rather than
        // taken from result, so it also covers records that were already pending before this call.
        int unresolved = changes.SnapshotRecords().Count(r => r.Pending);
        string message = unresolved == 0
            ? $"Gotowe. Przywrócono {result.Item1} zmian — ustawienia są takie jak przed OptiControl."
            : $"Przywrócono {result.Item1} zmian. {unresolved} wymaga uwagi (np. uprawnień administratora) — szczegóły w Historii zmian.";
        if (result.Item2.Count > 0 || notes.Count > 0)
        {
            // Restore messages come before module notes and at most 8 bullets are kept; for
            // example 6 restore messages and 4 notes give 8 bullets and drop the last 2 notes.
            message += "\n\n" + string.Join("\n", result.Item2.Concat(notes).Take(8).Select(e => "• " + e));
        }
        // The status bar shows just the summary line, never the bullet list.
        status.Text = message.Split('\n')[0];
        return message;
    }

    internal bool SessionActive => session?.Active == true;
    internal string SessionText => session?.Active == true ? "Aktywna sesja: " + session.Name : "Brak aktywnej sesji.";

    /// <summary>
    /// Refuses with an exception while a session is active; otherwise the new GameSession shares
    /// the changes journal and its Start call is handed to StartSession as a delegate.
    /// </summary>
    internal async Task StartGameSessionFromShell(ProcessRow game, Guid plan, bool timer,
        ProcessRow[] background)
    {
        ForwardStatus();
        if (session?.Active == true) throw new InvalidOperationException("Najpierw zakończ aktywną sesję.");
        var next = new GameSession(changes, game);
        await StartSession(next, () => next.Start(plan, timer, background));
    }

    internal Task StopGameSessionFromShell()
    {
        ForwardStatus();
        return StopSession();
    }

    internal CrosshairSettings CrosshairSettingsForShell => crosshairSettings;
    internal List<CrosshairSight> CrosshairSightsForShell => EnsureCrosshairSights();

    // Whether the sight overlay is currently shown.
    internal bool CrosshairVisible => crosshair?.Visible == true;

    /// <summary>
    /// Validate runs before the field is replaced, so if it throws the previous settings stay in
    /// place. The hotkey is re-registered only when its text changed, compared case-insensitively,
    /// and the new settings are assigned before RegisterOverlayHotkey runs.
    /// </summary>
    internal void ApplyCrosshairFromShell(CrosshairSettings next)
    {
        next.Validate();
        bool hotkeyChanged = !string.Equals(crosshairSettings.ToggleHotkey, next.ToggleHotkey,
            StringComparison.OrdinalIgnoreCase);
        crosshairSettings = next;
        if (hotkeyChanged)
        {
            RegisterOverlayHotkey();
        }

        // A hidden overlay is not reconfigured here; only a visible one is rebuilt, on the primary
        // screen or on the first screen when no primary is reported.
        if (crosshair?.Visible == true)
        {
            crosshair.Configure(crosshairSettings, Screen.PrimaryScreen ??
                Screen.AllScreens[0], GetSelectedSight(null));
            RefreshOverlay();
        }
    }

    internal void ToggleCrosshairFromShell() => ToggleCrosshair();
    internal void SaveCrosshairPresetFromShell(string name, CrosshairSettings settings) => SaveCrosshairPreset(name, settings);
    internal string DataDirectory => changes.Store.DirectoryPath;

    /// <summary>
    /// An existing, undisposed trainer window is only brought to the front, and the mode, seconds
    /// and level passed in are then ignored.
    /// </summary>
    internal void StartTrainerFromShell(string mode, int seconds, int level)
    {
        if (trainer?.IsDisposed == false) trainer.Activate();
        else
        {
            trainer = new AimTrainer(mode, seconds, level);
            trainer.Show(this);
        }
    }

    /// <summary>
    /// A null matrix restores the earlier desktop colour; otherwise the encoded matrix is applied
    /// through the journal. Both paths run under the restartable key "wizard-color", and the
    /// success text depends on which path was taken.
    /// </summary>
    internal Task ApplyDesktopColorFromShell(ColorMatrixState? desired) => WorkFromShell(async () =>
    {
        var target = new DesktopColorTarget();
        try
        {
            // No matrix means the screen goes back to the colours it had before the first effect.
            await RunRestartable("wizard-color", () => { if (desired is null) RestoreDesktopColor(); else changes.Apply(target, Json.Encode(desired)); });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            // The four caught exception types are rethrown as one InvalidOperationException
            // carrying the Magnification hint, with the original kept as its inner exception.
            throw new InvalidOperationException("Prosty tryb kolorów kontroluje Magnification. Wyłącz najpierw tryb koloru filtra / daltonizm w Windows, potem użyj Suwaków.", ex);
        }
    }, desired is null ? "Przywrócono poprzedni kolor." : "Kolor zastosowany. Cofnięcie w Historii lub przy zamknięciu.");

    /// <summary>
    /// The preview control exists only for this call and is disposed by the using declaration; the
    /// returned Bitmap belongs to the caller. A width or height of zero makes the Bitmap
    /// constructor throw ArgumentException.
    /// </summary>
    internal Bitmap RenderCrosshairPreview(CrosshairSettings settings, int width, int height, float lean = 0)
    {
        using var s = new CrosshairPreview
        {
            Settings = settings,
            Sight = GetSelectedSight(settings.SelectedSight),
            PreviewLeanAngle = lean,
            Width = width,
            Height = height
        };

        var bitmap = new Bitmap(width, height);
        var bounds = new Rectangle(0, 0, width, height);

        s.DrawToBitmap(bitmap, bounds);
        return bitmap;
    }

    /// <summary>
    /// These readers call delegate fields of MainForm, so their behaviour is whatever those fields
    /// were set to.
    /// </summary>
    internal Task<FirmwareSnapshot> ReadFirmwareFromShell(CancellationToken token) => firmwareReader(token);
    internal Task<GpuMemoryReport> ReadGpuMemoryFromShell(CancellationToken token) => gpuMemoryReader(token);
    internal Task<DiagnosticScanResult> ReadSecurityFromShell(CancellationToken token) => securityReader(token);
    internal bool FirmwareAdminForShell => firmwareAdmin();
    internal bool FirmwareRestartAttempted => firmwareService?.Attempted == true;
    /// <summary>
    /// The display-mode confirmation waits 15 seconds.
    /// </summary>
    internal bool ConfirmDisplayModeFromShell() => ConfirmDisplayMode(DialogOwner, TimeSpan.FromSeconds(15));

    /// <summary>
    /// Every refusal comes back as text rather than an exception: during an FPS measurement, when
    /// the firmware evidence cannot enter setup, without administrator rights, or while the form is
    /// busy.
    /// </summary>
    internal async Task<string> RestartToUefiFromShell(FirmwareSnapshot approved)
    {
        ForwardStatus();
        if (fpsJob?.Snapshot().Active == true) return "Przed restartem zakończ pomiar FPS.";
        if (!approved.Evidence.CanEnterSetup || !firmwareAdmin() || busy) return "Restart do UEFI jest teraz niedostępny (wymaga administratora i obsługi firmware).";
        var message = "";
        // The request is the same audited one the classic platform card sends; its message
        // (the audit id, or why Windows did not confirm) is returned to the shell.
        var request = new FirmwareRestartRequest { owner = this, approved = approved };
        await Work(request.RequestRestartAsync, "Zakończono obsługę żądania UEFI. Sprawdź wynik.");
        return request.message ?? message;
    }
    internal AppUninstallCatalog? AppCatalogForShell => appCatalog;
    internal UninstallReview? ReviewAppFromShell(InstalledApp app) => appReview!(app);
    /// <summary>
    /// The uninstall service is created on the first call and reused afterwards; the shell receives
    /// only the Id of the launched operation as a string.
    /// </summary>
    internal async Task<string> LaunchUninstallFromShell(InstalledApp app, UninstallPlan plan) => (await (appUninstallService ??= new AppUninstallService(changes.Store.DirectoryPath, appCatalog, null, appReview, null, null)).LaunchAsync(app, plan)).Id.ToString();
    internal Task<CrashReport> ReadCrashesFromShell(int days, CancellationToken token) => crashReader!(days, token);
    internal Task<bool> ExportCrashFromShell(CrashReport report) => ExportCrashReportAsync(report);
    /// <summary>
    /// Created lazily once and then shared by every later shell call.
    /// </summary>
    internal LeftoverScanner LeftoverScannerForShell => leftoverScanner ??= new LeftoverScanner(changes.Store.DirectoryPath);
    /// <summary>
    /// The section string is set before the page is shown because the classic tools and addons
    /// pages read it while they are built.
    /// </summary>
    internal void ShowToolsSectionClassic(string section) { toolsSection = section; ShowClassicPage("tools"); }
    internal void ShowAddonSectionClassic(string section) { addonSection = section; ShowClassicPage("addons"); }
    /// <summary>
    /// Autostart is reported as on only when the stored setting is on and the actual startup entry
    /// is equivalent to the enabled state; a failed read of the entry counts as off. StartMinimized
    /// is taken from the stored settings alone.
    /// </summary>
    internal (bool Autostart, bool StartMinimized) AppAutostartState()
    {
        var settings = WizardStore.Load();
        bool actual;
        try
        {
            var target = new ApplicationStartupTarget(changes.Store.DirectoryPath);
            actual = target.Equivalent(target.Read(), target.EnabledState());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { actual = false; }
        return (settings.AppAutostart && actual, settings.StartMinimized);
    }
    /// <summary>
    /// True only when the wizard autostart was requested and the stored settings ask for minimized
    /// start; a settings load that throws one of the listed exceptions yields false.
    /// </summary>
    internal bool StartMinimizedRequested
    {
        get
        {
            try { return WizardAutostartRequested && WizardStore.Load().StartMinimized; }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or ArgumentException) { return false; }
        }
    }
    /// <summary>
    /// Runs under the restartable key "wizard-app-autostart", and the success text reflects whether
    /// autostart was turned on or off.
    /// </summary>
    internal async Task SetAppAutostartFromShellAsync(bool enabled, bool minimized)
        => await WorkFromShell(() => RunRestartable("wizard-app-autostart", new StartupSettingsUpdate { owner = this, enabled = enabled, minimized = minimized }.ApplyAsync, false), enabled ? "OptiControl będzie uruchamiany razem z Windows." : "Wyłączono uruchamianie z Windows.");
    /// <summary>
    /// Loads, changes one flag and saves the whole settings object, so any other field changed in
    /// between by another writer would be overwritten.
    /// </summary>
    internal void SetStartMinimizedFromShell(bool minimized) { var settings = WizardStore.Load(); settings.StartMinimized = minimized; WizardStore.Save(settings); }
    internal void SetAnimationsFromShell(bool on) { UiTheme.UserAnimations = on; SaveAppearance(); }
    internal List<string> EditProgramListFromShell(string title, string description, IEnumerable<string> current) => EditProgramList(title, description, current);
    internal RunningApp? PickProgramFromShell(string title, string description) => PickProgram(title, description);

    /// <summary>
    /// After the hardware page is built, it climbs the parents of the platform boot card to the
    /// first auto-scrolling container and scrolls the card into view; when the card is not found
    /// the loop does not run.
    /// </summary>
    internal void ShowUefiRestartClassic()
    {
        ShowClassicPage("hardware");
        var card = body.Controls.Find("platform-boot-card", true).FirstOrDefault();
        for (var parent = card?.Parent; parent is not null; parent = parent.Parent)
            if (parent is ScrollableControl scroller && scroller.AutoScroll) { scroller.ScrollControlIntoView(card!); break; }
    }

    /// <summary>
    /// Both buttons only set startupSection and rebuild the startup page, which then picks the view
    /// from that field.
    /// </summary>
    private void StartupTabs(FlowLayoutPanel flow) => flow.Controls.Add(Row(
        Button("Autostart", () => { startupSection = "startup"; ShowPage("startup"); }, false),
        Button("Procesy", () => { startupSection = "processes"; ShowPage("startup"); }, false)));

    /// <summary>
    /// The rows and icons lists are shared with StartupPage, which fills them. Row loading is
    /// deferred until the page becomes visible, and the icons are released when the flow panel is
    /// disposed.
    /// </summary>
    private void StartupEntriesPage()
    {
        var flow = Page("Autostart i procesy", "Przejrzyj wpisy uruchamiane przy logowaniu i zachowaj możliwość cofnięcia zmiany.");
        StartupTabs(flow);
        var grid = Grid(360);
        grid.Columns.Add(new DataGridViewImageColumn { DataPropertyName = "Icon", HeaderText = "", FillWeight = 6, ImageLayout = DataGridViewImageCellLayout.Zoom, DefaultCellStyle = new DataGridViewCellStyle { NullValue = null } });
        Column(grid, "Name", "Program", 24);
        Column(grid, "Source", "Źródło", 30);
        Column(grid, "Registration", "Stan wpisu", 24);
        Column(grid, "Impact", "Wpływ na start", 20);
        var search = TextInput(""); search.PlaceholderText = "Szukaj programu, źródła lub polecenia…";
        var detail = Label("Wybierz wpis, aby zobaczyć polecenie uruchomienia.", false);
        var registration = new FluentToggleSwitch { AccessibleName = "Obecność wybranego wpisu Run w autostarcie" };
        var rows = new List<StartupDisplayRow>(); var icons = new List<Image>();
        // Reading the list, the filter, the state of the selected entry and the switch run in
        // StartupPage; this method builds the page and wires it.
        var view = new StartupPage { owner = this, grid = grid, rows = rows, icons = icons, search = search, registration = registration, detail = detail };
        // A failure while releasing icons is reported instead of being thrown from the Disposed
        // handler.
        flow.Disposed += (_, _) => { try { view.DisposeIcons(flow, EventArgs.Empty); } catch (Exception ex) { ProcessTools.Report("zwolnienie ikon autostartu", ex); } };
        search.TextChanged += view.SearchChanged;
        // Each selection reads the state of its own entry; a read for an earlier selection that
        // finishes later is dropped.
        grid.SelectionChanged += (_, _) => view.Reload();
        // Programmatic changes of the switch while a state is shown set syncing in StartupPage, so
        // they never count as a user choice; disabling an entry asks first.
        registration.UserToggled += view.RegistrationChanged;
        Card(flow, "Autostart użytkownika i systemu", "Programy uruchamiane z Windows. Wyłączenie można cofnąć.", search, grid, Row(Label("Wybrany wpis włączony", false), registration), detail, Row(Button("Odśwież", () => view.RefreshClicked(flow, EventArgs.Empty), false), Button("Autostart w Windows", view.OpenSettings, false)));
        Finish(flow);
        LoadWhenVisible(flow, () => ReadPageTaskAsync(grid, view.LoadRowsAsync, view.ShowRows, view.ShowLoadError));
    }
    /// <summary>
    /// Does nothing unless the guardian is enabled and at least one interrupted step exists.
    /// Recovery runs on the thread pool; the status bar always gets the restored count, while the
    /// dialog is skipped when SilentChecks is set and shows a warning icon when any step failed.
    /// </summary>
    private async Task RunSystemGuardianAsync()
    {
        if (!SystemGuardian.IsEnabled(changes.Store.DirectoryPath) || SystemGuardian.Interrupted(changes).Count == 0) return;
        var result = await Task.Run(() => SystemGuardian.Recover(changes));
        var text = UiText.Translate("Strażnik systemu: poprzednie działanie zostało przerwane (zawieszenie, restart albo awaria). Przywrócono stan sprzed przerwanych kroków:") + "\n\n" + string.Join("\n", result.Titles.Select(t => "• " + t))
            + (result.Failures.Count > 0 ? "\n\n" + UiText.Translate("Nie udało się przywrócić (sprawdź Historię zmian):") + "\n" + string.Join("\n", result.Failures.Select(f => "• " + f)) : "");
        status.Text = UiText.Translate("Strażnik systemu przywrócił przerwane kroki: ") + result.Restored;
        if (!SilentChecks) NativeDialog.Show(DialogOwner, text, UiText.Translate("Strażnik systemu"), MessageBoxButtons.OK, result.Failures.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    internal Action? ThemeRestart { get; set; }

    /// <summary>
    /// An unknown name throws KeyNotFoundException inside the try, so it ends up in the same error
    /// dialog as a failed launch.
    /// </summary>
    private void OpenWindows(string name)
    {
        var targets = new Dictionary<string, string>
        {
            ["apps"] = "ms-settings:appsfeatures",
            ["startup"] = "ms-settings:startupapps",
            ["power"] = "ms-settings:powersleep",
            ["game-mode"] = "ms-settings:gaming-gamemode",
            ["capture"] = "ms-settings:gaming-gamedvr",
            ["graphics"] = "ms-settings:display-advancedgraphics",
            ["recovery"] = "ms-settings:recovery",
            ["mixer"] = "ms-settings:apps-volume"
        };
        try { Process.Start(new ProcessStartInfo(targets[name]) { UseShellExecute = true }); }
        catch (Exception ex) { NativeDialog.Show(DialogOwner, ex.Message); }
    }

    private TextBox OutputBox(int height = 200) => new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        Height = height,
        BackColor = Background,
        ForeColor = TextColor,
        BorderStyle = BorderStyle.FixedSingle
    };

    /// <summary>
    /// The value is clamped into [min, max] before assignment, so NumericUpDown never receives an
    /// out-of-range Value from this helper.
    /// </summary>
    private NumericUpDown Number(decimal min, decimal max, decimal value) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = Math.Clamp(value, min, max),
        BackColor = Background,
        ForeColor = TextColor,
        Width = 150
    };

    private void SystemPage() => SystemTweaksPrivacyPage();

    /// <summary>
    /// Each timeout row gets its own controls and its own target variable captured by both button
    /// handlers, so reading one row never changes what another row saves. The USB card follows the
    /// same read-then-save pattern with the "usb-suspend" key.
    /// </summary>
    private void PowerTimeoutCards(FlowLayoutPanel flow, ComboBox plans)
    {
        var timeoutRows = new[]
        {
            ("screen", "Wyłączenie ekranu"), ("sleep", "Uśpienie"), ("disk", "Wyłączenie dysku")
        };
        foreach (var item in timeoutRows)
        {
            // The upper limit is uint.MaxValue so any read timeout fits, and the value is cast
            // back to uint when saving.
            var ac = Number(0, uint.MaxValue, 0);
            var dc = Number(0, uint.MaxValue, 0);
            var label = Label("Wybierz plan u góry, następnie odczytaj jego czasy.", false);
            PowerTimeoutTarget? target = null;
            Card(flow, item.Item2, "Sekundy bezczynności: 0 = nigdy. AC = zasilacz, DC = bateria. Zmieniamy wyłącznie wskazany istniejący plan; poprzednie wartości są w Historii.",
                label, Label("AC / DC — sekundy", false), Row(ac, dc),
                Row(Button("Odczytaj czasy", () => {
                    try
                    {
                        if (plans.SelectedItem is not PowerPlan plan)
                            return;
                        // The target key is the plan id, a colon and the row key, for example
                        // "<plan id>:sleep"; saving checks this prefix against the plan selected
                        // at save time.
                        target = new PowerTimeoutTarget(plan.Id + ":" + item.Item1);
                        var state = Json.Decode<TimeoutState>(target.Read());
                        ac.Value = state.AcSeconds;
                        dc.Value = state.DcSeconds;
                        label.Text = "Odczytany plan: " + plan.Name;
                    }
                    catch (Exception ex) { NativeDialog.Show(DialogOwner, ex.Message); }
                }, false), Button("Zapisz czasy", async () => {
                    // Saving needs a prior read of the plan that is still selected; if the user
                    // read plan A and then switched to plan B, the prefix check fails and nothing
                    // is written.
                    if (target is null || plans.SelectedItem is not PowerPlan current || !target.Target.StartsWith(current.Id.ToString(), StringComparison.OrdinalIgnoreCase)) { NativeDialog.Show(DialogOwner, "Najpierw odczytaj czasy wybranego planu."); return; }
                    await Apply(target, Json.Encode(new TimeoutState { AcSeconds = (uint)ac.Value, DcSeconds = (uint)dc.Value }));
                }, true)));
        }
        var usbLabel = Label("Wyłącza usypianie portów USB tylko w wybranym planie zasilania.", false);
        var usbAc = Number(0, 1, 0);
        var usbDc = Number(0, 1, 1);
        PowerTimeoutTarget? usbTarget = null;
        Card(flow, "Wstrzymywanie selektywne USB (w wybranym planie zasilania)", "AC (zasilacz) / DC (bateria): 0 = Wyłączone (brak usypiania portów USB), 1 = Włączone (domyślne oszczędzanie energii).",
            usbLabel, Label("AC / DC (0 = Wyłączone, 1 = Włączone)", false), Row(usbAc, usbDc),
            Row(Button("Odczytaj stan USB planu", () => {
                try
                {
                    if (plans.SelectedItem is not PowerPlan plan)
                        return;

                    usbTarget = new PowerTimeoutTarget(plan.Id + ":usb-suspend");
                    var usbState = Json.Decode<TimeoutState>(usbTarget.Read());
                    // Read values are clamped to 0..1 so the controls accept them, while the label
                    // below treats any non-zero raw value as enabled.
                    usbAc.Value = Math.Clamp(usbState.AcSeconds, 0u, 1u);
                    usbDc.Value = Math.Clamp(usbState.DcSeconds, 0u, 1u);
                    usbLabel.Text = $"Plan {plan.Name}: AC={(usbState.AcSeconds == 0 ? "Wyłączone (0)" : "Włączone (1)")}, DC={(usbState.DcSeconds == 0 ? "Wyłączone (0)" : "Włączone (1)")}";
                }
                catch (Exception ex) { NativeDialog.Show(DialogOwner, ex.Message); }
            }, false), Button("Zapisz USB w planie", async () => {
                if (usbTarget is null || plans.SelectedItem is not PowerPlan current || !usbTarget.Target.StartsWith(current.Id.ToString(), StringComparison.OrdinalIgnoreCase)) { NativeDialog.Show(DialogOwner, "Najpierw kliknij „Odczytaj stan USB planu”."); return; }
                await Apply(usbTarget, Json.Encode(new TimeoutState { AcSeconds = (uint)usbAc.Value, DcSeconds = (uint)usbDc.Value }));
            }, true)));
    }

    /// <summary>
    /// Shows the logical processors permitted for the process, with those in the current mask
    /// pre-checked, and applies the checked set as a new mask through the journal. The third value
    /// returned by Masks is not used.
    /// </summary>
    private async Task AffinityPicker(ProcessRow row)
    {
        try
        {
        var target = new AffinityTarget(row.Identity);
        var (mask, allowed, _) = target.Masks();
        using var dialog = new Form { ShowInTaskbar = false, Text = "Procesory logiczne · " + row.Name, Size = new Size(470, 580), StartPosition = FormStartPosition.CenterParent, BackColor = Background, ForeColor = TextColor };
        var list = new CheckedListBox { Dock = DockStyle.Fill, BackColor = Surface, ForeColor = TextColor, CheckOnClick = true };
        var indexes = new List<int>();
        // Only the 64 bits of a ulong are examined, so bit i stands for CPU i and higher
        // processors never appear.
        for (var i = 0; i < 64; i++)
        {
            if ((allowed & (1UL << i)) != 0)
            {
                // indexes maps a list position to its CPU number; for allowed = 0b1011 the list
                // shows CPU 0, 1 and 3 and indexes is [0, 1, 3].
                indexes.Add(i);
                list.Items.Add("CPU " + i, (mask & (1UL << i)) != 0);
            }
        }

        var ok = new Button { Text = "Zastosuj wybrane", Dock = DockStyle.Bottom, Height = 45, DialogResult = DialogResult.OK };
        var all = new Button { Text = "Zaznacz wszystkie", Dock = DockStyle.Bottom, Height = 40 };
        all.Click += (_, _) => { for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true); };
        dialog.Controls.Add(list);
        var topology = CpuTopology.Current().AffinityAdvice;
        // The advice label is added only when the topology returns non-empty text.
        if (topology.Length > 0)
        {
            dialog.Controls.Add(new Label { Text = UiText.Translate(topology), Dock = DockStyle.Top, Height = 84, Padding = new Padding(10, 8, 10, 4), ForeColor = TextColor, UseMnemonic = false });
        }
        dialog.Controls.Add(all); dialog.Controls.Add(ok); dialog.AcceptButton = ok;
        if (dialog.ShowDialog(DialogOwner) != DialogResult.OK) return;
        ulong next = 0;
        // Continuing the example, checking list items 0 and 2 gives next = (1 << 0) | (1 << 3) =
        // 9.
        foreach (int item in list.CheckedIndices) next |= 1UL << indexes[item];
        await Apply(target, Json.Encode(next));
        }
        catch (Exception ex)
        {
            // Report a failure to show this dialog instead of crashing the click.
            NativeDialog.Show(DialogOwner, ex.Message, "Przypisanie CPU niedostępne", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
    }

    #region Remaining tools
    /// <summary>
    /// Draws the section named by toolsSection, and any value not matched below, including one that
    /// was never set, falls through to the diagnostics view. The leftovers section is reached only
    /// through the extra button shown in the files section.
    /// </summary>
    private void ToolsPage()
    {
        var flow = Page("Narzędzia", "Porządkowanie plików, naprawa Windows i diagnostyka.");
        flow.Controls.Add(Row(
            Button("Pliki", () => { toolsSection = "files"; ShowPage("tools"); }, false),
            Button("Debloat Windows", () => { toolsSection = "debloat"; ShowPage("tools"); }, false),
            Button("Programy", () => { toolsSection = "apps"; ShowPage("tools"); }, false),
            Button("Windows", () => { toolsSection = "windows"; ShowPage("tools"); }, false),
            Button("Diagnostyka", () => { toolsSection = "diagnostics"; ShowPage("tools"); }, false)));
        if (toolsSection == "files")
        {
            flow.Controls.Add(Row(Button("Przegląd pozostałości AppData", () => { toolsSection = "leftovers"; ShowPage("tools"); }, false)));
            CleanupPage(flow);
        }
        else if (toolsSection == "debloat") DebloatPage(flow);
        else if (toolsSection == "apps") InstalledAppsPage(flow);
        else if (toolsSection == "leftovers") LeftoverPage(flow);
        else if (toolsSection == "windows") RepairPage(flow);
        else DiagnosticTools(flow);
        Finish(flow);
    }

    /// <summary>
    /// Only a forced close asks for confirmation. ThrowIfFailed turns a failed close into an
    /// exception inside Work, so the success text is shown only when the close request went
    /// through.
    /// </summary>
    private async Task CloseSelectedProcess(ProcessRow row, bool force)
    {
        if (force && NativeDialog.Show(DialogOwner, "Zakończyć " + row.Display + "? Niezapisane dane mogą zostać utracone.", "Zakończenie procesu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        await Work(async () =>
        {
            (await ProcessTools.CloseAsync(row, force)).ThrowIfFailed();
        }, force ? "Wysłano zakończenie wskazanej instancji." : "Wysłano żądanie zamknięcia. Program może oczekiwać zapisania plików.");
    }
    #endregion
}
