/*
 * Hosts the main form's network, history and emergency pages and lets an outer shell drive the
 * same form. The page builders put together controls whose handlers run system reads and writes on
 * the thread pool, send them through the shared `changes` manager and write results to `status` or
 * dialogs. The shell-facing members let a host window own dialogs, embed the page body, forward
 * status text and turn modules, tweaks and FPS capture on or off. The host calls `AttachToShell`
 * and sets `HostedByShell` before using these members, and ends with `CloseFromShell`.
 * Game-session reporting runs on a detector plus a 10-second timer and posts finished reports back
 * to the UI thread.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OptiControl;

public sealed partial class MainForm
{
    /// <summary>
    /// Builds the DNS page: an adapter picker with a live readout of its DNS, a provider picker, a
    /// benchmark with a chart, apply and flush buttons, and a separate 8-probe ICMP card.
    /// </summary>
    private void NetworkDnsBenchmarkPage()
    {
        var root = Page("Sieć i DNS", "Konfiguracja wybranej karty i pomiary ICMP na żądanie.");
        var adapters = Combo();
        foreach (var item in DnsTarget.Adapters()) adapters.Items.Add(item);
        var currentDns = MonoLabel("Wybierz aktywną kartę IPv4…", 10F, true, Accent);
        // Each adapter selection reads that adapter's DNS state on the thread pool. Read failures
        // of the three listed kinds replace the readout with the exception message instead of
        // ending the handler.
        adapters.SelectedIndexChanged += async (_, _) =>
        {
            if (adapters.SelectedItem is not AdapterRow adapter) return;
            var target = TryGetDnsTarget(adapter);
            if (target is null) return;
            currentDns.Text = "Odczytuję…";
            try
            {
                var state = await Task.Run(target.Read);
                currentDns.Text = UiText.Translate("Bieżący DNS: ") + FormatDnsState(state);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { currentDns.Text = ex.Message; }
        };
        // Selecting index 0 only after the handler is attached makes the first adapter's DNS load
        // at once.
        if (adapters.Items.Count > 0) adapters.SelectedIndex = 0;
        var providers = DnsProviders;
        var providerPicker = Combo();
        foreach (var provider in providers)
            providerPicker.Items.Add(provider.Automatic ? provider.Name : $"{provider.Name} ({provider.Primary}, {provider.Secondary})");
        providerPicker.SelectedIndex = 0;
        var domains = TextInput("example.com, microsoft.com, wikipedia.org");
        domains.AccessibleName = "Domeny do benchmarku DNS";
        var output = OutputBox(180);
        output.Text = UiText.Translate("Brak pomiaru DNS. Zapytania A wysyłamy bezpośrednio do wybranych operatorów, z pominięciem cache systemu.");
        var chart = new NativeBarChart();
        // Filled by the benchmark and keyed by position in `providers`. The pick button uses each
        // key both as the picker index and as the `providers` index.
        var averages = new Dictionary<int, double>();
        var run = Button("Zmierz odpowiedzi DNS", async () => await BenchmarkDnsAsync(adapters, domains, output, chart, averages), true);
        // Picks the entry with the lowest average. For averages {1: 21.4, 3: 12.9} it selects
        // provider 3 and names it in the dialog.
        var pick = Button("Zaznacz najniższy czas DNS", () =>
        {
            if (averages.OrderBy(p => p.Value).FirstOrDefault() is { } winner)
            {
                providerPicker.SelectedIndex = winner.Key;
                _ = NativeDialog.Show(DialogOwner, UiText.Translate("Najlepszy wynik zmierzonych: ") + providers[winner.Key].Name + ".", UiText.Translate("Wybrano operatora DNS"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        }, false);
        var apply = Button("Zastosuj wybrany DNS IPv4", async () =>
        {
            if (adapters.SelectedItem is not AdapterRow adapter) return;
            var selected = providers[providerPicker.SelectedIndex];
            // An automatic provider becomes a DHCP state with no servers. Any other provider
            // becomes a manual state listing its primary and then its secondary address.
            var desired = selected.Automatic
                ? new DnsState { Automatic = true }
                : new DnsState { Automatic = false, Servers = [selected.Primary, selected.Secondary] };
            var prompt = selected.Automatic ? "DHCP" : $"{selected.Name}: {selected.Primary}, {selected.Secondary}";
            // Cancel is the default button, so pressing Enter by accident leaves the adapter
            // unchanged.
            if (NativeDialog.Show(DialogOwner, UiText.Translate("Zastosować ") + prompt + UiText.Translate(" dla karty ") + adapter.Name + "?\r\n\r\nPoprzednia konfiguracja całej karty zostanie zapisana i przywrócona jednym kliknięciem.",
                UiText.Translate("Potwierdź zmianę DNS"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            IChangeTarget target;
            // A vanished adapter is turned into an exception so it reaches the same error dialog
            // as lookup failures.
            try { target = TryGetDnsTarget(adapter) ?? throw new InvalidOperationException("Nie znaleziono wybranej karty sieciowej."); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { NativeDialog.Show(DialogOwner, ex.Message, UiText.Translate("DNS"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1); return; }
            // `SetDesired` gets the encoder as a delegate, and `Work` shows the success text.
            // Afterwards the readout is refreshed from a fresh read, not from `desired`.
            await Work(() => Task.Run(() => changes.SetDesired(target, () => Json.Encode(desired))), UiText.Translate("Zastosowano i potwierdzono odczytem kontrolnym. Poprzedni stan zapisany w Historii."));
            try { currentDns.Text = UiText.Translate("Bieżący DNS: ") + FormatDnsState(await Task.Run(target.Read)); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException) { currentDns.Text = ex.Message; }
        }, true);
        var flush = Button("Wyczyść cache DNS", async () =>
        {
            // Starts ipconfig by full path from the system folder, so a same-named file elsewhere
            // on the search path is not run.
            var executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ipconfig.exe");
            using var process = new Process { StartInfo = new() { FileName = executable, Arguments = "/flushdns", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true } };
            process.Start();
            // Draining the redirected output before waiting keeps a full pipe from stalling the
            // child process.
            _ = process.StandardOutput.ReadToEnd();
            await process.WaitForExitAsync();
            // Exit code 0 gives an information dialog. Any other code is shown in the text with an
            // error icon.
            NativeDialog.Show(DialogOwner, process.ExitCode == 0
                ? "Cache DNS klienta został wyczyszczony."
                : UiText.Translate("ipconfig /flushdns zakończył działanie kodem ") + process.ExitCode + ".",
                UiText.Translate("Cache DNS"), MessageBoxButtons.OK, process.ExitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        });
        root.Controls.Add(Card("Karta sieciowa i serwery DNS",
            "Podane domeny zostaną wysłane do pięciu operatorów DNS przez UDP/53, z TCP po obcięciu odpowiedzi. Cache operatora i filtrowanie wpływają na wyniki. Zastosowanie DNS wymaga administratora. Poprzednia konfiguracja karty trafia do dziennika zmian i może zostać cofnięta jednym kliknięciem.",
            adapters, currentDns, providerPicker, domains, Row(run, pick, apply, flush),
            Label("Średni czas zapytania A [ms]. Dwie serie; cache operatora może wpływać na wynik. Wynik nie mierzy pingu w grze ani DoH.", false), chart, output));

        var customHost = TextInput("1.1.1.1");
        var liveChart = new NativeSeriesChart();
        var probeResult = MonoLabel("Pełny test 8 prób ICMP (NetworkProbe.Measure):", 9.5F, false, Muted);
        root.Controls.Add(Card("Dokładny pomiar 8 prób ICMP do wybranego hosta", "Oblicza RTT min/średni/max oraz średnią różnicę kolejnych pakietów (Jitter).", customHost,
            Button("Wykonaj 8 prób ICMP", async () =>
            {
                // A blank host does nothing. Otherwise the chart is cleared before the measurement
                // so old samples do not mix with the new series.
                var host = customHost.Text.Trim();
                if (host.Length == 0) return;
                liveChart.Clear();
                probeResult.Text = UiText.Translate("Wykonuję 8 pomiarów ICMP do: ") + host + "...";
                // `Measure` runs off the UI thread, and its out value is not used here.
                // `CompleteProbe` fills the chart and label.
                var speed = await Task.Run(() => NetworkProbe.Measure(host, out _));
                CompleteProbe(speed, liveChart, UiText.Translate("Host: ") + host, probeResult);
            }, false), liveChart, probeResult));
        Finish(root);
    }

    /// <summary>
    /// Builds the history page: a restore-point card, a status filter, up to 15 change records per
    /// screen grouped under date headers, paging buttons and a file-check card.
    /// </summary>
    private void SafetyRollbackTimelinePage()
    {
        var root = Page("Historia i przywracanie", "Sprawdź stan przed i po zmianie. Cofanie chroni ustawienia zmienione poza OptiControl.");
        var output = OutputBox(85);
        output.Visible = false;
        root.Controls.Add(Card("Punkt przywracania Windows",
            "Dodatkowa ochrona przed zmianami systemowymi. Wymaga administratora i włączonej ochrony systemu. Nie zastępuje kopii plików użytkownika.",
            Row(Button("Utwórz punkt przywracania", async () => await Work(async () => { output.Visible = true; output.Text = await Maintenance.RestorePoint(); }, "Sprawdzono wynik tworzenia punktu przywracania."), true), Button("Odzyskiwanie Windows", () => Platform.OpenExecutable("RecoveryDrive.exe", ""), false)), output));

        var filter = Combo();
        filter.Items.AddRange(["Wszystkie", "Otwarte", "Do odzyskania", "Przywrócone"]);
        filter.SelectedItem = historyFilter;
        // Changing the filter returns to the first screen and rebuilds the whole page through
        // `ShowPage`, which reads `historyFilter` again.
        filter.SelectedIndexChanged += (_, _) => { historyFilter = filter.SelectedItem as string ?? "Wszystkie"; historyOffset = 0; ShowPage("history"); };
        root.Controls.Add(Row(filter, Button("Eksportuj raport JSON", ExportReport), Button("Odśwież", () => ShowPage("history"))));
        // Reverses the store's record order and then applies the current filter through
        // `ShowChangeRecord`.
        var records = changes.Store.Records.AsEnumerable().Reverse().Where(ShowChangeRecord).ToList();
        // Keeps the offset on a 15-record boundary that still has rows. With 37 records the
        // highest allowed offset is (36/15)*15 = 30, so a stale offset of 45 becomes 30.
        historyOffset = Math.Clamp(historyOffset, 0, Math.Max(0, (records.Count - 1) / 15 * 15));
        if (records.Count == 0) root.Controls.Add(Card("◷  Brak zmian w tym widoku", "Zapisane operacje pojawią się tutaj wraz z poprzednim stanem i wynikiem weryfikacji.", Button("Przejdź do ustawień", () => ShowPage("tweaks"))));
        DateTime? day = null;
        foreach (var record in records.Skip(historyOffset).Take(15))
        {
            var local = record.CreatedUtc.ToLocalTime().Date;
            // A header is added only when the local date differs from the previous row's date, so
            // the records of one day share one header.
            if (day != local)
            {
                root.Controls.Add(Label(local == DateTime.Today ? "DZISIAJ" : local.ToString("dd MMMM yyyy"), true));
                day = local;
            }
            // Row colour goes by priority: `NeedsRecovery` is danger, any other pending record is
            // amber, and everything else is good.
            var row = new NativeHistoryRow(record.Title, $"{record.CreatedUtc.ToLocalTime():HH:mm} · {ChangeStatus(record.Status)}",
                SummarizeChange(record.Before) + "  →  " + SummarizeChange(record.Desired), record.Status == "NeedsRecovery" ? UiTheme.Danger : record.Pending ? UiTheme.Amber : UiTheme.Good, UiFont(10F, FontStyle.Bold))
            {
                AccessibleName = record.Title,
                AccessibleDescription = record.Detail,
                ShowDetails = () => NativeDialog.Show(DialogOwner,
                    record.Title + Environment.NewLine + record.CreatedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + Environment.NewLine + ChangeStatus(record.Status) + Environment.NewLine + Environment.NewLine + record.Detail + UiText.Translate(" Obecnie: ") + record.Before + UiText.Translate(". Zapisane: ") + record.Desired + ".",
                    "Szczegóły zmiany", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1)
            };
            // Only pending records get an undo action.
            if (record.Pending) row.Undo = async () =>
            {
                try
                {
                    // `ConfigureAwait(true)` brings the continuation back to the UI thread, which
                    // the `status` update and `ShowPage` need.
                    await Task.Run(() => changes.Restore(record)).ConfigureAwait(true);
                    status.Text = UiText.Translate("✓ Cofnięto zmianę: ") + record.Title + ".";
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    NativeDialog.Show(DialogOwner,
                        ex.Message,
                        UiText.Translate("Nie udało się cofnąć zmiany"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                }
                // The page is rebuilt after both success and failure so each row shows its current
                // status.
                ShowPage("history");
            };
            root.Controls.Add(row);
        }
        // Paging appears only when there are more than 15 records. At offset 30 of 37 the label
        // reads "31–37 z 37", and "Następne" stays clamped at 30.
        if (records.Count > 15) root.Controls.Add(Row(Button("Poprzednie", () => { historyOffset = Math.Max(0, historyOffset - 15); ShowPage("history"); }),
            Label($"{historyOffset + 1}–{Math.Min(historyOffset + 15, records.Count)} z {records.Count}", false),
            Button("Następne", () => { historyOffset = Math.Min(historyOffset + 15, Math.Max(0, (records.Count - 1) / 15 * 15)); ShowPage("history"); })));
        root.Controls.Add(Card("Weryfikacja plików Windows", "SFC /verifyonly i DISM /ScanHealth są dostępne w Narzędziach Windows. Uruchamiaj je przy konkretnym problemie, nie jako codzienny benchmark.", Button("Otwórz narzędzia Windows", () => Platform.OpenExecutable("CLEANMGR.exe", ""))));
        Finish(root);
    }

    /// <summary>
    /// Flattens line breaks into spaces and caps the result at 110 characters. A 150-character
    /// string becomes its first 107 characters plus "…", and an empty string becomes "brak".
    /// </summary>
    internal static string SummarizeChange(string json)
    {
        if (json.Length == 0) return "brak";
        string compact = json.Replace("\r", "").Replace("\n", " ");
        return compact.Length <= 110 ? compact : compact[..107] + "…";
    }

    /// <summary>
    /// Registers Ctrl+Shift+F12 once, after the window handle exists. Silent checks skip it. The
    /// result is kept so the emergency card can say whether the shortcut works.
    /// </summary>
    private void RegisterEmergencyHotkey()
    {
        if (SilentChecks || !IsHandleCreated || emergencyHotkey) return;
        emergencyHotkey = RegisterEmergencyKey(Handle, EmergencyHotkeyId,
            0x4006 /* Ctrl + Shift, no repeat */, 0x7B /* F12 */);
    }

    /// <summary>
    /// 0x0312 is WM_HOTKEY, and only a message carrying this form's hotkey id is handled. The stop
    /// task is started and not awaited, so the message loop goes on at once.
    /// </summary>
    private bool HandleEmergencyMessage(ref Message message)
    {
        if (message.Msg != 0x0312 || message.WParam.ToInt32() != EmergencyHotkeyId) return false;
        _ = EmergencyStopAsync();
        return true;
    }

    /// <summary>
    /// Disables Optimization Premium and restores every one of its changes.
    /// </summary>
    internal async Task EmergencyStopAsync()
    {
        try
        {
            // Switches the "pro" module off, with the third argument set to true.
            await SetWizardModuleAsync("pro", false, true, null);
            status.Text = UiText.Translate("Przycisk awaryjny: wyłączono Optymalizację Premium i cofnięto jej zmiany.");
            // A minimized window is restored so the user sees the result. Silent checks leave the
            // window state alone.
            if (!SilentChecks && WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            status.Text = UiText.Translate("Przycisk awaryjny: ") + ex.Message;
        }
    }

    /// <summary>
    /// Builds the card with the stop button. The note below it reflects whether the hotkey was
    /// registered when the card was built, and silent checks always count as active.
    /// </summary>
    private Control EmergencyCard()
    {
        Button stop = Button("Wyłącz teraz i cofnij zmiany", async () => await EmergencyStopAsync(), true);
        stop.Name = "premium-emergency";
        return Card("Przycisk awaryjny",
            "Gdy coś działa źle w trakcie gry, naciśnij Ctrl+Shift+F12 (działa także w grze) albo ten przycisk. Optymalizacja Premium wyłączy się od razu i cofnie wszystkie swoje zmiany.",
            stop, Label(emergencyHotkey || SilentChecks
                ? UiText.Translate("Skrót jest aktywny.")
                : UiText.Translate("Skrót zajęty przez inny program — użyj przycisku."), false));
    }

    /// <summary>
    /// When set, this delegate replaces the program-list dialog and gets a copy of the current
    /// items. `PickProgram` has a matching override.
    /// </summary>
    internal Func<IReadOnlyList<string>, List<string>?>? ProgramListOverride { get; set; }
    internal Func<RunningApp?>? ProgramPickOverride { get; set; }

    private List<string>? EditProgramList(string title, string description, IEnumerable<string> current)
    {
        // The items are copied into a new list, so the dialog or override works on its own list.
        // Null means the user cancelled.
        List<string> items = [.. current];
        if (ProgramListOverride is not null) return ProgramListOverride(items);
        using var dialog = new ProgramListDialog(title, description, items, false, UiFont(9.5F, FontStyle.Regular));
        dialog.ShowInTaskbar = false;
        // Owned by the active form if there is one, so the dialog stays above any other open
        // window. Otherwise it is owned by the shell or this form.
        return dialog.ShowDialog(Form.ActiveForm ?? DialogOwner) == DialogResult.OK ? dialog.Result : null;
    }

    private RunningApp? PickProgram(string title, string description)
    {
        if (ProgramPickOverride is not null) return ProgramPickOverride();
        using var dialog = new ProgramListDialog(title, description, null, true, UiFont(9.5F, FontStyle.Regular));
        dialog.ShowInTaskbar = false;
        return dialog.ShowDialog(Form.ActiveForm ?? DialogOwner) == DialogResult.OK ? dialog.Picked : null;
    }

    /// <summary>
    /// Pairs a text box with a list editor. `"a.exe, ,b.exe"` splits into two trimmed entries, and
    /// after OK the text is rewritten as the result joined by ", ".
    /// </summary>
    private Control ProgramListField(TextBox input, string title, string description)
        => Row(input, Button("Wybierz z listy…", () =>
        {
            string[] current = input.Text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (EditProgramList(title, description, current) is { } result)
                input.Text = string.Join(", ", result);
        }, false));

    /// <summary>
    /// Only `user-setting` targets hold registry JSON. These are shown as value kind plus data, or
    /// as a missing value. Other kinds return the raw state string.
    /// </summary>
    private static string ProfileStateText(PlannedChange step, string state)
    {
        if (step.Target.Kind != "user-setting") return state;
        var parsed = Json.Decode<RegistryState>(state);
        return parsed.Exists ? ((RegistryValueKind)parsed.Kind) + " · " + parsed.Data : "Brak wartości w rejestrze";
    }

    /// <summary>
    /// Numbers the steps from 1 and separates them with blank lines. Each step lists its current
    /// and target state, effect, activation note and admin need, and the text ends with the
    /// rollback note. An empty plan gives a single line only.
    /// </summary>
    internal static string DescribeProfilePlan(IReadOnlyList<PlannedChange> plan)
        => plan.Count == 0 ? "Wszystkie ustawienia są już zgodne. Nie ma zmian do zastosowania."
        : string.Join("\r\n\r\n", plan.Select((s, i) => $"{i + 1}. {s.Target.Title}\r\nObecnie: {ProfileStateText(s, s.Before)}\r\nPo zmianie: {ProfileStateText(s, s.Desired)}\r\nSkutek: {s.Effect}\r\nAktywacja: {s.RestartNote}\r\nAdministrator: {(s.Target.RequiresAdmin ? "tak" : "nie")} · Cofanie: dokładny stan z dziennika."))
          + "\r\n\r\nBłąd zatrzyma profil i uruchomi cofanie wykonanych kroków. Obce zmiany nie zostaną nadpisane. Nieudane cofnięcia pozostają w Historii do odzyskania.";

    /// <summary>
    /// Returns null if the form was disposed or the user cancelled, 0 when nothing differs, and
    /// otherwise the value from `ApplyBatch`.
    /// </summary>
    private async Task<int?> ReviewAndApplyProfile(OptiProfileDocument document)
    {
        IReadOnlyList<PlannedChange> plan = await Task.Run(() => OptiProfileManager.Preview(changes, document));
        // The preview runs on the thread pool, so the form may have been closed before it returns.
        if (IsDisposed) return null;
        if (plan.Count == 0)
        {
            NativeDialog.Show(DialogOwner, DescribeProfilePlan(plan), "Podgląd profilu", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            return 0;
        }
        if (NativeDialog.Show(DialogOwner, DescribeProfilePlan(plan), "Podgląd: " + document.Name, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
            != DialogResult.OK) return null;
        return await Task.Run(() => changes.ApplyBatch(plan, ""));
    }

    /// <summary>
    /// When true, a user close only hides the form (see `HideInsteadOfClosing`).
    /// </summary>
    internal bool HostedByShell { get; set; }

    internal void ConfigureForChecks() => ConfigureSilentChecks("dashboard");

    /// <summary>
    /// Can run only once. The flag is set before the first await, so a second call during start-up
    /// returns at once.
    /// </summary>
    internal async Task StartBackgroundServicesAsync()
    {
        if (backgroundStarted) return;
        backgroundStarted = true;
        // Reading `Handle` creates the window handle, so later `BeginInvoke` calls and the hotkey
        // registration have a window.
        _ = Handle;
        // Each stage catches its own failure and writes it to `status`, so a guardian error does
        // not stop the wizard runtime or session reports.
        try { await RunSystemGuardianAsync(); }
        catch (Exception ex) { status.Text = "Strażnik systemu: " + ex.Message; }
        try { await InitializeWizardRuntimeAsync(); }
        catch (Exception ex) { status.Text = "Nie uruchomiono profili automatycznych: " + ex.Message; }
        StartSessionReports();
    }

    internal event Action<GameSessionReport>? SessionReportReady;

    /// <summary>
    /// Does nothing if reporting already runs or in silent checks. `StopSessionReports` must clear
    /// `reportDetector` before it can run again.
    /// </summary>
    private void StartSessionReports()
    {
        if (reportDetector is not null || SilentChecks) return;
        reportDetector = new UniversalGameDetector();
        reportDetector.GameDetected += game =>
        {
            // A new session starts only when none is active, so a second game found during a
            // session is not tracked.
            if (!reporter.Active) _ = Task.Run(() => { reporter.Begin(game); });
        };
        // On close, the session for that process id is ended on the thread pool. A missing report,
        // or a save that fails with an IO or access error, ends quietly without a UI update.
        reportDetector.GameClosed += game => _ = Task.Run(() =>
        {
            var report = reporter.End(game.ProcessId);
            if (report is null) return;
            try { GameSessionReport.Save(changes.Store.DirectoryPath, report); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
            // Status and the event are raised through `BeginInvoke`, on the UI thread.
            if (!IsDisposed) BeginInvoke(new Action(() =>
            {
                status.Text = UiText.Translate("Raport po grze gotowy: ") + report.Game + UiText.Translate(" — zobacz w FPS.");
                SessionReportReady?.Invoke(report);
            }));
        });
        // Samples the active session every 10 seconds, first after 10 seconds. Failures while
        // sampling skip that tick only.
        reportTimer = new System.Threading.Timer(_ =>
        {
            if (!reporter.Active) return;
            try { reporter.Sample(); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        }, null, 10000, 10000);
        reportDetector.Start();
    }

    /// <summary>
    /// Disposes the timer and detector, and clears the fields so a later start can create new ones.
    /// </summary>
    private void StopSessionReports()
    {
        reportTimer?.Dispose();
        reportTimer = null;
        reportDetector?.Dispose();
        reportDetector = null;
    }

    internal Action<string>? ShellOpen { get; set; }

    /// <summary>
    /// In shell mode the request goes to the host as "classic:" plus the key. Otherwise a suffix
    /// such as "gamer:2" picks cockpit tab 2 and is cut to "gamer".
    /// </summary>
    internal void ShowClassicPage(string key)
    {
        if (ShellOpen is not null)
        {
            ShellOpen("classic:" + key);
            return;
        }
        int colon = key.IndexOf(':');
        // The tab number is stored only for "gamer". For any other key with a numeric suffix the
        // suffix is dropped. A leading colon or a non-numeric suffix leaves the key as it is.
        if (colon > 0 && int.TryParse(key[(colon + 1)..], out int tab))
        {
            if (key[..colon] == "gamer") gamerCockpitTab = tab;
            key = key[..colon];
        }
        // On the first show the page is passed through `initialCheckPage` for the show path to
        // use. Later calls switch the page directly.
        if (!shownOnce)
        {
            initialCheckPage = key;
            shownOnce = true;
            Show();
        }
        else
        {
            ShowPage(key);
            if (!Visible) Show();
        }
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    internal bool EmbeddedActive { get; set; }

    internal Func<string, bool>? ShellRedirect { get; set; }

    /// <summary>
    /// Removes the body panel from the form if it is a direct child and sets it to fill, ready for
    /// a shell container to take it.
    /// </summary>
    internal Control EmbedBody()
    {
        if (body.Parent == this) Controls.Remove(body);
        body.Dock = DockStyle.Fill;
        return body;
    }

    internal Control EmbeddedBody => body;

    /// <summary>
    /// Handles the ":tab" suffix like `ShowClassicPage`, but always switches the page in place,
    /// with no window handling.
    /// </summary>
    internal void ShowEmbeddedPage(string key)
    {
        int colon = key.IndexOf(':');
        if (colon > 0 && int.TryParse(key[(colon + 1)..], out int tab))
        {
            if (key[..colon] == "gamer") gamerCockpitTab = tab;
            key = key[..colon];
        }
        ShowPage(key);
    }

    /// <summary>
    /// Stores the shell window and makes it the owner of this form's window. `_ = Handle` makes
    /// sure the handle exists before the call.
    /// </summary>
    internal void AttachToShell(nint shellWindow)
    {
        ShellHandle = shellWindow;
        _ = Handle;
        SetWindowLongPtr(Handle, -8 /* owner window */, shellWindow);
    }

    internal nint ShellHandle { get; private set; }

    /// <summary>
    /// Without a shell handle the form itself owns dialogs. Otherwise a new wrapper around the
    /// shell window is made on each access.
    /// </summary>
    internal IWin32Window DialogOwner
        => ShellHandle == IntPtr.Zero ? this : new ShellOwnerWindow(ShellHandle);

    /// <summary>
    /// `shellClosing` is set before `Close`, so `HideInsteadOfClosing` lets this close go ahead.
    /// </summary>
    internal void CloseFromShell()
    {
        shellClosing = true;
        StopSessionReports();
        Close();
    }

    /// <summary>
    /// Cancels and hides only a user close while hosted and not closing from the shell. Returns
    /// whether the close was taken over.
    /// </summary>
    private bool HideInsteadOfClosing(FormClosingEventArgs args)
    {
        if (!HostedByShell || shellClosing || args.CloseReason != CloseReason.UserClosing) return false;
        args.Cancel = true;
        Hide();
        return true;
    }

    internal event Action<string>? StatusChanged;

    /// <summary>
    /// Attaches the forwarding handler once. Any later change to `status` text is raised as
    /// `StatusChanged`.
    /// </summary>
    private void ForwardStatus()
    {
        if (statusForwarding) return;
        statusForwarding = true;
        status.TextChanged += (_, _) => StatusChanged?.Invoke(status.Text);
    }

    /// <summary>
    /// Uses the shell's review callback only for this call. The previous override is put back in
    /// `finally`, even if the change throws.
    /// </summary>
    internal async Task SetModuleFromShellAsync(string module, bool enabled, Func<string, bool> review)
    {
        ForwardStatus();
        var previous = WizardReviewOverride;
        WizardReviewOverride = review;
        try
        {
            await SetWizardModuleAsync(module, enabled, false, "");
        }
        finally
        {
            WizardReviewOverride = previous;
        }
    }

    internal async Task SetAutostartFromShellAsync(string module, bool enabled)
    {
        ForwardStatus();
        await SetWizardAutostartAsync(module, enabled);
    }

    internal void EditModuleSettingsFromShell(string module)
    {
        ForwardStatus();
        EditWizardSettings(module, null);
    }

    internal void SuggestModuleFromShell(string module)
    {
        ForwardStatus();
        SuggestWizardSettings(module);
    }

    internal bool ModuleRunningNow(string module) => ModuleRunning(module, WizardStore.Load());

    /// <summary>
    /// The timer tweak has its own paths: off releases the timer request, and on uses `Apply` from
    /// the UI or a direct `SetDesired` from the shell. Any other tweak needs both a target and a
    /// desired value, or it throws.
    /// </summary>
    internal async Task ToggleSystemTweakAsync(SystemTweak tweak, bool on, bool fromShell = false)
    {
        if (fromShell) ForwardStatus();
        if (tweak.IsTimer)
        {
            if (!on)
            {
                await Work(async () => await Task.Run(() => ReleaseTimerChange()), "Zwolniono żądanie timera 0.50 ms.", false);
                return;
            }
            if (!fromShell)
            {
                await Apply(new TimerLeaseTarget(Platform.TimerService, null), Json.Encode(true), null);
                return;
            }
            await Work(async () => await Task.Run(() => changes.SetDesired(new TimerLeaseTarget(Platform.TimerService, null), () => Json.Encode(true))),
                "Zastosowano i potwierdzono odczytem kontrolnym. Poprzedni stan zapisany w Historii.", false);
            return;
        }
        if (tweak.Target is null || tweak.Desired is null)
            throw new InvalidOperationException("Brak opisu zmiany dla " + tweak.Title);
        await SetTweak(tweak.Target, on, tweak.Desired);
    }

    internal void ShowSystemSectionClassic(string section)
    {
        tweakSection = section;
        ShowClassicPage("tweaks");
    }

    internal string SystemSection
    {
        get => tweakSection;
        set => tweakSection = value;
    }

    internal PcInventory? InventoryCache
    {
        get => inventoryCache;
        set => inventoryCache = value;
    }

    internal int HardwareTab
    {
        get => hardwareTab;
        set => hardwareTab = value;
    }

    internal FpsCaptureJob FpsJobForShell => EnsureFpsJob();

    internal string FpsFolder => Path.Combine(changes.Store.DirectoryPath, "Fps");

    /// <summary>
    /// Returns null when the capture starts, or an error text that is also written to `status`. It
    /// refuses while another operation, a stop or a close is in progress.
    /// </summary>
    internal string? StartFpsFromShell(ProcessRow? process, int seconds, string scenario, string configuration)
    {
        if (busy || fpsStopping || fpsClosing) return "Trwa inna operacja. Spróbuj za chwilę.";
        try
        {
            if (process is null) throw new InvalidOperationException("Najpierw wybierz proces gry.");
            EnsureFpsJob().Start(new FpsCaptureRequest(process.Id, process.StartedUtcTicks, process.Name, seconds, FpsFolder, scenario, configuration));
            return null;
        }
        catch (Exception ex)
        {
            status.Text = ex.Message;
            return ex.Message;
        }
    }

    internal Task StopFpsFromShellAsync() => StopFpsFromUi();

    /// <summary>
    /// Start is allowed only while nothing is active or in recovery. Stop is allowed while active
    /// or in recovery. Both are blocked while stopping or closing, and recovery changes the stop
    /// label to a retry.
    /// </summary>
    internal (bool CanStart, bool CanStop, string StopText) FpsButtons()
    {
        var state = EnsureFpsJob().Snapshot();
        return (!state.Active && !state.Recovery && !fpsStopping && !fpsClosing,
            (state.Active || state.Recovery) && !fpsStopping && !fpsClosing,
            state.Recovery ? "Ponów zatrzymanie pomiaru" : "Przerwij pomiar FPS");
    }

    internal Task WorkFromShell(Func<Task> action, string success)
    {
        ForwardStatus();
        return Work(action, success, false);
    }

    /// <summary>
    /// The desired value is passed as an already encoded string and returned unchanged by the
    /// delegate.
    /// </summary>
    internal Task ApplyFromShell(IChangeTarget target, string desired)
        => WorkFromShell(() => Task.Run(() => changes.SetDesired(target, () => desired)),
            "Zastosowano i potwierdzono odczytem kontrolnym. Poprzedni stan zapisany w Historii.");

    internal Task RestoreFromShell(IChangeTarget target)
        => WorkFromShell(() => Task.Run(() => { changes.RestoreTarget(target); }),
            "Przywrócono dokładny stan sprzed zmiany.");

    internal bool IsBusy => busy;

    /// <summary>
    /// Takes a snapshot, keeps pending records and reverses their order, the same order the history
    /// page uses.
    /// </summary>
    internal IReadOnlyList<ChangeRecord> PendingChanges()
        => changes.SnapshotRecords().Where(r => r.Pending).Reverse().ToList();
}
