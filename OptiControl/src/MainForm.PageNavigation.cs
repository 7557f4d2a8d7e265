/*
 * Builds and swaps the pages shown in the main window's body and runs the work those pages start.
 * ShowPage cancels outstanding reads, disposes the old page, builds the new one and hands it to
 * PreparePageAsync, which creates window handles in time slices before showing the page.
 * ReadPageTaskAsync runs background reads tied to the current page's cancellation token and
 * presents the results on the UI thread. Work serialises user operations through the busy flag;
 * ShowPage calls made during an operation wait in pendingPage. Apply routes setting changes
 * through the change history and offers an undo.
 */
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    /// <summary>Ustawia dzieciom strony wspólną szerokość roboczą (okno − pionowy pasek przewijania),
    /// zachowuje ich wysokość jako minimalną i zawija tekst etykiet.</summary>
    void ResizePage(FlowLayoutPanel flow)
    {
        // The Add result guards against re-entry for the same flow, for example when FitContents
        // or a layout pass leads back here, so nested calls return at once. The finally block
        // removes the flow again.
        if (!fittingControls.Add(flow)) return;
        flow.SuspendLayout();
        try
        {
            // Converts the form width to 96-DPI units, so the wide-layout threshold of 1600 does
            // not depend on display scaling.
            double width = ClientSize.Width * 96.0 / this.Dpi;
            // On wide windows the page is centred in a scaled 1440 column. At 96 DPI with a flow
            // 2000 wide, each side gets (2000 − 1440) / 2 = 280. The gutter never drops below the
            // scaled 24 used on narrower windows.
            int sideGutter = width >= 1600 ? Math.Max(UiTheme.Px(this, 24), (flow.ClientSize.Width - UiTheme.Px(this, 1440)) / 2) : UiTheme.Px(this, 24);
            Padding gutter = new(sideGutter, UiTheme.Px(this, 24), sideGutter, UiTheme.Px(this, 24));
            // Padding is assigned only when it differs, which avoids an extra layout request on
            // every resize.
            if (flow.Padding != gutter) flow.Padding = gutter;
            // Example: a flow 1000 wide with 48 of padding and a 17-wide scrollbar gives 1000 − 48
            // − 17 − 2 = 933. The result never drops below 280.
            int contentWidth = Math.Max(280, flow.ClientSize.Width - flow.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
            foreach (Control child in flow.Controls)
            {
                // A maximum height of 0 leaves the height unlimited, so auto-sized labels wrap at
                // the content width instead of growing sideways.
                if (child is Label label) label.MaximumSize = new Size(contentWidth, 0);
                else
                {
                    // Nested flows and hero panels get no minimum height, so they can shrink to
                    // their content. Other children keep their current height as a floor.
                    int minimumHeight = child is FlowLayoutPanel || child is NativeDashboardHero || child is LiquidGamerHeroPanel ? 0 : child.Height;
                    child.MinimumSize = new Size(contentWidth, minimumHeight);
                    child.MaximumSize = new(contentWidth, int.MaxValue);
                    child.Width = contentWidth;
                    if (child is NativeDashboardHero || child is LiquidGamerHeroPanel) child.PerformLayout();
                    if (child is FlowLayoutPanel nested) FitContents(nested);
                }
            }
        }
        finally { flow.ResumeLayout(true); fittingControls.Remove(flow); }
    }

    /// <summary>
    /// Sizes the children, then resumes the flow's layout without forcing a pass. ShowPage later
    /// sets the bounds and performs the layout itself.
    /// </summary>
    void Finish(FlowLayoutPanel flow)
    {
        ResizePage(flow);
        flow.ResumeLayout(false);
    }

    /// <summary>
    /// Defers load until the owner first paints. The handler removes itself first, so load runs at
    /// most once. The returned task is discarded, so its failures are not observed here.
    /// </summary>
    void LoadWhenVisible(Control owner, Func<Task> load)
    {
        void OnOwnerPaint(object? sender, PaintEventArgs e)
        {
            owner.Paint -= OnOwnerPaint;
            if (IsDisposed || owner.IsDisposed) return;
            _ = load();
        }
        owner.Paint += OnOwnerPaint;
    }

    /// <summary>
    /// Wraps a synchronous read in Task.Run on the page token. The read is skipped when the page
    /// was left before the worker started.
    /// </summary>
    Task ReadPageAsync<T>(Control owner, Func<CancellationToken, T> read, Action<T> present, Action<Exception>? error = null)
        => ReadPageTaskAsync(owner, token => Task.Run(() => { token.ThrowIfCancellationRequested(); return read(token); }, token), present, error);

    Task ReadPageTaskAsync<T>(Control owner, Func<CancellationToken, Task<T>> read, Action<T> present, Action<Exception>? error = null)
    {
        // A second call for an owner whose read is still running returns that task, and its new
        // read and present callbacks are dropped.
        if (owner.IsDisposed || IsDisposed) return Task.CompletedTask;
        if (pageReads.TryGetValue(owner, out Task? running) && !running.IsCompleted) return running;
        // Captures the token of the page current at call time. ShowPage cancels it, so results
        // from a page already left are discarded.
        CancellationToken token = pageCancellation.Token;
        Task work = ReadAsync();
        // Entries stay here after completion until ShowPage clears the dictionary, so a completed
        // task lets the next call start a new read.
        pageReads[owner] = work;
        return work;

        async Task ReadAsync()
        {
            try
            {
                // ConfigureAwait(false) resumes on a pool thread, so presenting must be marshalled
                // back through OnUiThread.
                T value = await read(token).ConfigureAwait(false);
                if (token.IsCancellationRequested || owner.IsDisposed || IsDisposed || !owner.IsHandleCreated) return;
                await OnUiThread(owner, () =>
                {
                    // The checks are repeated inside the UI callback because navigation can cancel
                    // or dispose the owner while the callback waits in the queue.
                    if (token.IsCancellationRequested || owner.IsDisposed || IsDisposed) return;
                    present(value);
                    if (ReferenceEquals(body.Controls.Count > 0 ? body.Controls[0] : null, owner.FindForm())) FitContents(owner);
                });
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception)
            {
                if (token.IsCancellationRequested || owner.IsDisposed || IsDisposed || !owner.IsHandleCreated) return;
                await OnUiThread(owner, () =>
                {
                    if (token.IsCancellationRequested || owner.IsDisposed || IsDisposed) return;
                    // Without an error callback, the failure becomes the body's page error text
                    // rather than being rethrown.
                    if (error != null) error(exception);
                    else body.PageError = "Nie udało się odczytać części danych tego widoku.\r\n\r\n" + exception.Message;
                });
            }
        }
    }


    void ShowPage(string key)
    {
        // In embedded mode the shell can take over navigation. A true return means it handled the
        // key.
        if (EmbeddedActive && ShellRedirect != null && ShellRedirect(key)) return;
        // While an operation runs, only the last requested key is kept. Work's finally block shows
        // it.
        if (busy) { pendingPage = key; return; }
        body.PageError = null;
        // A timestamp is taken only when a listener is attached. Each measured phase reports the
        // time since the previous one.
        long phase = NavigationPhaseMeasured == null ? 0 : Stopwatch.GetTimestamp();
        void MeasureNavigationPhase(string phaseName)
        {
            if (NavigationPhaseMeasured == null) return;
            long now = Stopwatch.GetTimestamp();
            NavigationPhaseMeasured(phaseName, Stopwatch.GetElapsedTime(phase, now).TotalMilliseconds);
            phase = now;
        }
        body.SuspendLayout();
        // Anuluj wcześniejsze odczyty — inaczej wolny stary task może zapisać widok po
        // przejściu w inny moduł.
        pageCancellation.Cancel(); pageCancellation.Dispose(); pageCancellation = new();
        pageReads.Clear();
        initialPageLoad = Task.CompletedTask;
        lastPageError = null;
        // Clears fields that point into the old page, so later refreshes see null instead of
        // disposed controls.
        ReleasePageReferences();
        page = key;
        while (body.Controls.Count > 0)
        {
            Control old = body.Controls[0];
            // Removing before disposing keeps the index at 0 valid on each pass, until the body is
            // empty.
            body.Controls.Remove(old);
            old.Dispose();
        }
        SelectNavigationPage(key);
        RefreshModeStatus();
        if (status.Text.Length == 0) status.Text = "Ctrl+K: wyszukaj narzędzie · Ctrl+B: zwiń menu";
        MeasureNavigationPhase("release");
        try
        {
        // Locked keys get the licence page instead of their module, whatever the key.
        if (License.PageLocked(key))
        {
            var locked = Page("Licencja", "Ta funkcja wymaga licencji. Wpisz klucz w Ustawienia aplikacji → Licencja.");
            locked.Controls.Add(Card("Aktywacja", "Aktywuj klucz w nowym interfejsie: Ustawienia aplikacji → Licencja. Uruchom OptiControl bez opcji --classic.", Array.Empty<Control>()));
            Finish(locked);
        }
        else switch (key)
        {
            case "dashboard": SmartCareDashboardPage(); break;
            case "gamer": SimpleGamerDashboardPage(); break;
            case "basic-opt": BasicOptimizationPage(); break;
            case "pro-opt": ProOptimizationPage(); break;
            case "peripherals": PeripheralsPage(); break;
            case "storage": StorageDeepCleanPage(); break;
            case "debloat":
                // This is the one case built inline: DebloatPage fills a page created here, and
                // Finish is called on it here.
                var d=Page("Aplikacje Windows", "Usuń aplikacje Windows, których nie używasz."); DebloatPage(d); Finish(d); break;
            case "startup": StartupProcessManagerPage(); break;
            case "app-tweaks": AppTweaksPage(); break;
            case "tweaks": SystemTweaksPrivacyPage(); break;
            case "network": NetworkDnsBenchmarkPage(); break;
            case "safety": SafetyRollbackTimelinePage(); break;
            case "fivem": FiveMPage(); break;
            case "fps": FpsPage(); break;
            case "system": SystemPage(); break;
            case "tools": ToolsPage(); break;
            case "hardware": HardwarePage(); break;
            case "addons": AddonsPage(); break;
            case "mouse": MousePage(); break;
            case "keyboard": KeyboardPage(); break;
            case "timer": TimerPage(); break;
            case "processes": ProcessesPage(); break;
            case "power": PowerPage(); break;
            case "memory": MemoryPage(); break;
            case "settings": SettingsPage(); break;
            // "history" opens the same page as "safety". Any unknown key falls through to the
            // About page.
            case "history": SafetyRollbackTimelinePage(); break;
            default: AboutPage(); break;
        }
        }
        catch (Exception exception)
        {
            lastPageError = exception.Message;
            // Clears whatever the failing builder had already added before putting up the fallback
            // page.
            while (body.Controls.Count > 0) { Control old = body.Controls[0]; body.Controls.RemoveAt(0); old.Dispose(); }
            var fallback = Page("Widok niedostępny", "Nie udało się odczytać danych tego modułu.");
            // The retry button simply navigates to the same key again, running the whole sequence
            // anew.
            fallback.Controls.Add(Card("Szczegóły", exception.Message, Button("Spróbuj ponownie", () => ShowPage(key), false)));
            Finish(fallback);
        }
        finally
        {
            MeasureNavigationPhase("construct");
        // Layout is resumed before the first child is inspected, whichever branch built it.
        body.ResumeLayout(false);
        if (body.Controls.Count > 0 && body.Controls[0] is FlowLayoutPanel p)
        {
            // Texts are applied before sizing, because translated label lengths change how they
            // wrap.
            UiText.Apply(p);
            MeasureNavigationPhase("translation");
            p.Bounds = body.ClientRectangle;
            ResizePage(p);
            MeasureNavigationPhase("resize");
            p.PerformLayout();
            MeasureNavigationPhase("perform-layout");
            // Marks the body as preparing. PreparePageAsync clears the mark once the page is
            // shown, and only for the page that is still current.
            body.PreparingPage = true;
            body.Invalidate();
            initialPageLoad = PreparePageAsync(p, pageCancellation.Token);
        }
        MeasureNavigationPhase("layout");
    }
    }

    /// <summary>
    /// The Task.Yield lets ShowPage return before any handles are created.
    /// </summary>
    async Task PreparePageAsync(FlowLayoutPanel flow, CancellationToken token)
    {
        // Najpierw tworzymy handle całego, jeszcze niewidocznego drzewa strony, a dopiero
        // potem ją pokazujemy.
        await Task.Yield();
        try
        {
            // Takes a fixed snapshot of the flow and the controls Walk yields, so the loop does
            // not depend on the tree changing underneath it.
            var controls = new[] { flow }.Concat(Walk(flow)).ToArray();
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch slice = Stopwatch.StartNew();
            foreach (Control control in controls)
            {
                token.ThrowIfCancellationRequested();
                if (flow.IsDisposed || control.IsDisposed) return;
                // Reading Handle forces creation of the window handle while the page is still
                // hidden.
                _ = control.Handle;
                // Co 8 ms oddaj wątek UI.
                if (slice.ElapsedMilliseconds >= 8) { await Task.Delay(1, token); slice.Restart(); }
            }
            token.ThrowIfCancellationRequested();
            // Stops if a newer navigation has already removed this flow from the body.
            if (flow.IsDisposed || flow.Parent != body) return;
            NavigationPhaseMeasured?.Invoke("prepare-handles", total.Elapsed.TotalMilliseconds);
            flow.Bounds = body.ClientRectangle;
            ResizePage(flow);
            Stopwatch showReady = Stopwatch.StartNew();
            // Containers are suspended, the page is shown, and they are resumed in reverse order,
            // so making the page visible triggers one layout per container instead of cascading
            // passes.
            Control[] containers = controls.Where(c => c.HasChildren).ToArray();
            foreach (Control control in containers) control.SuspendLayout();
            try { flow.Visible = true; }
            finally { foreach (Control control in Enumerable.Reverse(containers)) if (!control.IsDisposed) control.ResumeLayout(true); }
            NavigationPhaseMeasured?.Invoke("show-ready", showReady.Elapsed.TotalMilliseconds);
            await Task.Delay(1, token);
            Stopwatch painted = Stopwatch.StartNew();
            // Refresh paints synchronously, so the timing measures the page's first full paint.
            flow.Refresh();
            NavigationPhaseMeasured?.Invoke("first-paint", painted.Elapsed.TotalMilliseconds);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Preparation failures on a page already left are dropped. Otherwise they are shown in
            // the status bar and as the body's page error.
            if (token.IsCancellationRequested || flow.IsDisposed || IsDisposed) return;
            lastPageError = exception.Message;
            status.Text = "Nie udało się przygotować widoku: " + exception.Message;
            body.PageError = "Nie udało się przygotować widoku. Wybierz go ponownie z menu.\r\n\r\n" + exception.Message;
        }
        finally
        {
            // The preparing mark is cleared only when this flow is still the current page, because
            // a newer navigation owns the flag otherwise.
            if (!IsDisposed && !flow.IsDisposed && ReferenceEquals(flow.Parent, body) && !token.IsCancellationRequested)
            {
                body.PreparingPage = false;
                body.Invalidate();
            }
        }
    }

    /// <summary>
    /// Every field cleared here referred to a control or list of the page being disposed.
    /// </summary>
    void ReleasePageReferences() { fpsCaptureOutput = null; fpsCaptureProgress = null; fpsCaptureStart = fpsCaptureStop = null; fpsCaptureReload = null; timerReadout = null; sessionStatus = null; fiveMNetworkStatus = null; fiveMAdapter = null; fiveMPrevious = null; cpuTile = ramTile = gpuTile = diskTile = null; memoryChart = null; memoryGauge = null; memorySummary = null; dashboardHero = null; gamerHero = null; gamerBoostBtn = null; gamerTechList = null; activeGamesList = null; refreshWizardGuidance = null;
        processRows.Clear();
        _hardwareFlow = null!;
        // Removing all tooltips also removes those on the navigation buttons, so each button gets
        // its accessible name back as its tooltip.
        techToolTip.RemoveAll(); foreach (Button button in navigation) techToolTip.SetToolTip(button, button.AccessibleName); }
    void NotifyOperation(string message, bool error)
    {
        // An attached feedback callback takes precedence over every other route. Silent mode
        // suppresses the rest. Under the shell only errors are shown, as a dialog.
        if (OperationFeedback != null) { OperationFeedback(message, error); return; }
        if (SilentChecks) return;
        if (HostedByShell) { if (error) NativeDialog.Show(DialogOwner, message, "Operacja wymaga uwagi", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        toast.ShowMessage(this, message, error);
        if (error) NativeDialog.Show(DialogOwner, message, "Operacja wymaga uwagi", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Runs one operation at a time. A call made while busy returns at once and is not queued. The
    /// body stays disabled for the duration.
    /// </summary>
    async Task Work(Func<Task> action, string success, bool background = false)
    {
        if (busy) return;
        // Operations are refused while an FPS measurement is active. Only the status bar explains
        // why.
        if (fpsJob?.Snapshot().Active == true)
        {
            status.Text = "Trwa pomiar FPS. Przed zmianą ustawień przerwij pomiar albo poczekaj na zakończenie.";
            return;
        }
        busy = true;
        body.Enabled = false;
        status.Text = "⏳ Wykonywanie operacji…";
        // With background set, the notifications are skipped but the status bar still shows the
        // outcome.
        try { await action(); status.Text = "✔ " + success; if (!background) NotifyOperation(success, false); }
        catch (Exception exception)
        {
            // Dokładna przyczyna pozostaje widoczna na pasku stanu.
            status.Text = "⚠ Nie wykonano całej operacji: " + exception.Message;
            if (!background) NotifyOperation(exception.Message, true);
        }
        finally
        {
            busy = false;
            body.Enabled = true;
            // Pages requested during the operation, including refresh callbacks that call
            // ShowPage, are shown only here, after the busy flag is cleared.
            if (pendingPage != null) { string next = pendingPage; pendingPage = null; ShowPage(next); }
            RefreshTitlebarTelemetry();
            RefreshModeStatus();
        }
    }
    void RefreshModeStatus() => modeStatus.Text = (Platform.IsAdmin ? "Administrator" : "Tryb standardowy") + $" · Historia: {changes.Store.Records.Count} wpisów";

    protected override void OnSystemColorsChanged(EventArgs e)
    {
        base.OnSystemColorsChanged(e);
        // Colour changes can arrive before the sidebar exists. Rebuilding the current page lets
        // its controls pick up the new colours.
        if (!IsHandleCreated || sidebar == null) return;
        BackColor = Background; ForeColor = TextColor;
        sidebar.BackColor = Surface; titlebar.BackColor = Surface;
        modeStatus.ForeColor = status.ForeColor = Muted; status.BackColor = Background;
        ApplyWindowBackdrop(); ShowPage(page); Invalidate(true);
    }

    /// <summary>Stosuje zmianę przez historię zmian; po zapisie proponuje cofnięcie do poprzedniego stanu.</summary>
    async Task Apply(IChangeTarget target, string desired, Action? refresh = null)
    {
        ChangeRecord? applied = null;
        await Work(async () =>
        {
            RestorePoint? restore = null;
            // A Windows restore point is attempted only for these four target kinds, and never
            // while the application shows the wait cursor.
            if (target is PowerTarget or IfeoPriorityTarget or WindowsServiceTarget or TimerLeaseTarget)
            {
                restore = System.Windows.Forms.Application.UseWaitCursor ? null : new RestorePoint().Create("OptiControl: " + target.Title);
                if (restore == null) ShowSafetyNotice("Nie utworzono punktu Przywracania Windows; kontynuacja używa wyłącznie baseline i cofnięcia OptiControl.");
            }
            string observed = target.Read();
            // applied is assigned inside the lambda and read afterwards; it stays null if Work
            // skipped the action, Apply threw, or the value was already active. A value this
            // window applied earlier is replaced, keeping the original for the undo.
            applied = changes.SetDesired(target, () => desired);
            // refresh runs while busy is still true. A refresh that calls ShowPage is therefore
            // stored as pendingPage and rebuilt in Work's finally block.
            RunSafetyHealthCheck();
            refresh?.Invoke();
        }, "Zastosowano i potwierdzono odczytem kontrolnym. Poprzedni stan zapisany w Historii.");
        // The undo action in the toast runs the restore through Work in background mode, so it is
        // subject to the same busy and FPS checks.
        if (applied != null && applied.Pending && !SilentChecks && !HostedByShell)
            toast.ShowMessage(this, "Zapisano zmianę. Poprzedni stan jest w Historii.", false, () => Work(() => Task.Run(() => changes.Restore(applied)), "Przywrócono poprzedni stan.", true));
    }

    void MousePage()
    {
        var flow = Page("Mysz", "Prędkość i przyspieszenie wskaźnika Windows.");
        var current = MonoLabel("", 10f);
        var target = new MouseTarget();
        MouseState? mouse;
        // When the read or decode fails, the page shows only the error card and is finished early.
        try { mouse = Json.Decode<MouseState>(target.Read())!; }
        catch (Exception exception) { flow.Controls.Add(Card("Brak odczytu", exception.Message)); Finish(flow); return; }
        current.Text = "Obecnie: " + mouse;
        // The TrackBar throws if the stored speed is outside 1–20. ShowPage turns that into its
        // fallback page.
        var speed = new TrackBar { Minimum = 1, Maximum = 20, Value = mouse.Speed, TickFrequency = 1, Height = 45 };
        var speedLabel = MonoLabel("Wybrana prędkość: " + speed.Value + "/20");
        speed.ValueChanged += (_, _) => speedLabel.Text = "Wybrana prędkość: " + speed.Value + "/20";
        var acceleration = new CheckBox { Text = "Wyłącz przyspieszenie wskaźnika (progi 0/0, tryb 0)", Checked = mouse.Acceleration == 0, AutoSize = true, Margin = new Padding(0, 8, 0, 12) };
        // A checked box writes 0, 0 and 0 after the speed. An unchecked box writes 6, 10 and 1.
        var apply = Button("Zastosuj ustawienia myszy", () => Apply(target, Json.Encode(new MouseState(speed.Value, acceleration.Checked ? 0 : 6, acceleration.Checked ? 0 : 10, acceleration.Checked ? 0 : 1)), () => ShowPage("mouse")), true);
        flow.Controls.Add(Card("Prędkość i przyspieszenie", "Wyłączenie przyspieszenia usuwa nieliniową krzywą Windows. Cofnięcie przywraca dokładny zapisany stan.", current, speedLabel, speed, acceleration, apply));
        var curveTarget = new MouseCurveTarget();
        var curveStatus = MonoLabel("Odczytywanie krzywych SmoothMouseXCurve / SmoothMouseYCurve…", 9.5f);
        // Reports linear only when the stored curves are equivalent to the linear state. Any other
        // content counts as the Windows or a custom curve.
        void RefreshCurves() { try { curveStatus.Text = "Aktualnie: " + (curveTarget.Equivalent(curveTarget.Read(), MouseCurveTarget.LinearState()) ? "liniowa 1:1" : "krzywa Windows lub własna"); } catch (Exception e) { curveStatus.Text = "Odczyt krzywych niedostępny: " + e.Message; } }
        RefreshCurves();
        var linear = Button("Zastosuj krzywą liniową 1:1", () => Apply(curveTarget, MouseCurveTarget.LinearState(), RefreshCurves), true);
        var windows = Button("Domyślna krzywa Windows", () => Apply(curveTarget, MouseCurveTarget.DefaultWindowsState(), RefreshCurves));
        flow.Controls.Add(Card("Tablice krzywych SmoothMouseXCurve / SmoothMouseYCurve (40 B REG_BINARY)", "Zapisuje 5-punktowe tablice 40-bajtowe w HKCU\\Control Panel\\Mouse. Uwaga: Windows używa tych tablic głównie wtedy, gdy akceleracja wskaźnika jest włączona, a gry korzystające z Raw Input odczytują ruch bezpośrednio z urządzenia. Wymaga przelogowania, a cofnięcie odtwarza dokładne wcześniejsze bajty.", curveStatus, Row(linear, windows)));
        Finish(flow);
    }

    void KeyboardPage()
    {
        var flow = Page("Klawiatura", "Powtarzanie znaków i skróty funkcji dostępności.");
        try
        {
            var target = new KeyboardRepeatTarget();
            var current = Json.Decode<KeyboardRepeatState>(target.Read());
            var currentLabel = MonoLabel("Obecnie: " + current);
            // The stored delay is used directly as the list index. A value outside 0–3 throws and
            // is shown through the catch below.
            var delay = Combo(); delay.Items.AddRange(["0 · najkrótsze (~250 ms)", "1", "2", "3 · najdłuższe (~1000 ms)"]); delay.SelectedIndex = current!.Delay;
            var speed = new TrackBar { Minimum = 0, Maximum = 31, Value = current.Speed, TickFrequency = 4, Height = 45 };
            var speedText = MonoLabel("Tempo: " + speed.Value + "/31");
            speed.ValueChanged += (_, _) => speedText.Text = "Tempo: " + speed.Value + "/31";
            flow.Controls.Add(Card("Powtarzanie przy przytrzymaniu", "Zmienia czas rozpoczęcia i tempo powtarzania znaków w Windows.", currentLabel, Label("Opóźnienie powtarzania"), delay, speedText, speed,
                Row(Button("Najszybsze (0 / 31)", () => { delay.SelectedIndex = 0; speed.Value = 31; }), Button("Zastosuj powtarzanie", () => Apply(target, Json.Encode(new KeyboardRepeatState { Delay = delay.SelectedIndex, Speed = speed.Value }), () => ShowPage("keyboard")), true))));

            var access = new KeyboardAccessTarget();
            var accessCurrent = MonoLabel("Obecnie:\r\n" + Json.Decode<KeyboardAccessState>(access.Read()));
            CheckBox Choice(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(0, 7, 0, 7) };
            var filter = Choice("Wyłącz Filter Keys i skrót prawego Shift");
            var sticky = Choice("Wyłącz Sticky Keys i skrót 5x Shift");
            var toggle = Choice("Wyłącz Toggle Keys i skrót Num Lock");
            flow.Controls.Add(Card("Funkcje dostępności i ich skróty", "Usuwa wyłącznie bity ON=1 i HOTKEYACTIVE=4.", accessCurrent, filter, sticky, toggle,
                Button("Wyłącz zaznaczone funkcje", () => Apply(access, Json.Encode(Json.Decode<KeyboardAccessState>(access.Read()).Without(filter.Checked, sticky.Checked, toggle.Checked)), () => ShowPage("keyboard")), true)));
        }
        catch (Exception exception) { flow.Controls.Add(Card("Odczyt klawiatury niedostępny", exception.Message)); }

        // These cards are added even when the keyboard reads above failed.
        flow.Controls.Add(Card("Skróty języka i ustawienia HKCU", "Szybkość i czułość myszy oraz skróty zmiany języka. Wymaga przelogowania.",
            Button("Otwórz Mysz / Klawiatura (HKCU)", () => { tweakSection = "input"; ShowPage("tweaks"); })));
        flow.Controls.Add(KeyboardResponseCard());
        Finish(flow);
    }

    void ShowSafetyNotice(string message)
    {
        if (IsDisposed || !IsHandleCreated || SilentChecks) return;
        // BeginInvoke lets this be called from worker threads. The warning dialog appears only for
        // the restore-point failure message.
        BeginInvoke(() => { var display = UiText.Translate(message); status.Text = display; if (message.StartsWith("Nie utworzono", StringComparison.Ordinal)) NativeDialog.Show(DialogOwner, display, "OptiControl", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
    }

    void TimerPage()
    {
        var flow = Page("Timer Windows", "Własne żądanie precyzji timera na czas działania OptiControl.");
        timerReadout = MonoLabel("Odczytuję…", 10.5f, true);
        flow.Controls.Add(Card("Stan timera Windows", "Pokazuje odczyt API ntdll.dll oraz dzierżawę należącą do tej instancji procesu.", timerReadout,
            Row(Button("Włącz żądanie 0,5 ms", async () => await Apply(new TimerLeaseTarget(Platform.TimerService), Json.Encode(true), RefreshTimerView), true),
                Button("Wyłącz nasze żądanie", () => Work(async () => { await Task.Run(ReleaseTimerChange); RefreshTimerView(); }, "Zwolniono żądanie OptiControl."))))); Finish(flow);
        RefreshTimerView();
    }

    void RefreshTimerView()
    {
        if (timerReadout == null || timerReadout.IsDisposed) return;
        try
        {
            TimerReading reading = Platform.TimerService.Query();
            // RequestedUnits are converted by dividing by 10000, so a request of 5000 units shows
            // as 0.500 ms.
            string owned = Platform.TimerService.IsActive ? $"AKTYWNE · {Platform.TimerService.RequestedUnits / 10000d:F3} ms" : "wyłączone";
            timerReadout.Text = $"Odczyt Windows : {reading.CurrentMs:F3} ms\r\nZakres sprzętu : {reading.FinestMs:F3} – {reading.CoarsestMs:F3} ms\r\nŻądanie aplikacji: {owned}";
            // The scope warning line is appended only when it is non-empty. The scope note is
            // always appended.
            string scope = TimerScope.Warning(reading, Platform.TimerService.IsActive, Platform.TimerService.RequestedUnits);
            if (scope.Length > 0) timerReadout.Text += "\r\n" + scope;
            timerReadout.Text += "\r\n" + TimerScope.Note(TimerScope.Current());
        }
        catch (Exception exception) { timerReadout.Text = "Odczyt niedostępny: " + exception.Message; }
    }

    void ReleaseTimerChange()
    {
        // Restores this owner's pending timer-lease records in reverse of stored order. ToList
        // fixes the set before any restore runs.
        foreach (ChangeRecord record in changes.Store.Records.Where(r => r.Pending && r.Kind == "timer-lease" && r.Target == TimerLeaseTarget.CurrentOwner).Reverse().ToList()) changes.Restore(record);
        // The service is disabled even when no matching record was found.
        Platform.TimerService.Disable();
    }
}
