/*
 * Builds several pages of the main form: a process table with priority, affinity, window-close and
 * per-process session actions, and a settings page split into sections for switch cards, HKCU
 * profiles, HKLM options, and services, BCD and TCP parameters. Each change goes through the
 * shared `changes` manager, always inside `Work` and mostly on a worker thread via `Task.Run`, so
 * the earlier state is journaled and can be restored. Windows state is read back after a page
 * becomes visible (`LoadWhenVisible`) and again after each change, so the controls show what was
 * read rather than what was requested. Tab and picker choices are kept in form fields
 * (`tweakSection`, `advancedChoiceId`, `serviceChoiceId`), and `ShowPage("tweaks")` rebuilds the
 * page around them.
 */
namespace OptiControl;

public sealed partial class MainForm
{
    /// <summary>
    /// Builds the process page. The grid, `displayRows`, `filter` and the local functions at the
    /// end all close over the same locals, so a reload, a filter change and the action buttons all
    /// work on one shared set of rows.
    /// </summary>
    private void StartupProcessManagerPage()
    {
        // When the startup tab is chosen, the entries page is built in place of the process table,
        // and nothing below runs.
        if (startupSection == "startup")
        {
            StartupEntriesPage();
            return;
        }

        var flow = Page("Autostart i procesy", "Rzeczywiste procesy, zużycie RAM i ustawienia wybranej instancji programu.");
        StartupTabs(flow);
        var grid = Grid(300);
        Column(grid, nameof(StartupProcessDisplayRow.Name), "Proces", 34);
        Column(grid, nameof(StartupProcessDisplayRow.Id), "PID", 14);
        Column(grid, nameof(StartupProcessDisplayRow.MemoryMb), "RAM [MB]", 16);
        Column(grid, nameof(StartupProcessDisplayRow.Priority), "Priorytet", 18);
        Column(grid, nameof(StartupProcessDisplayRow.Publisher), "Wydawca", 24);
        // Cells are looked up by column name below, so each column is named after its property.
        foreach (DataGridViewColumn column in grid.Columns) column.Name = column.DataPropertyName;
        grid.DefaultCellStyle.Font = UiFont(9.5F);

        var search = TextInput("");
        search.PlaceholderText = "Filtruj proces po nazwie (np. FiveM, Discord, chrome)…";
        // Holds the full, unfiltered result of the last load. `LoadProcessesAsync` swaps in a new
        // list, and because `filter` captures the variable rather than its value, the next filter
        // pass uses the new list.
        var displayRows = new List<StartupProcessDisplayRow>();

        // Clears the grid and adds back every row whose Name contains the trimmed search text,
        // ignoring case. Empty text keeps them all. For example, "disc" keeps "Discord" and drops
        // "chrome". Each grid row's Tag is set to its display row, which is how the buttons later
        // recover the process behind a selection.
        EventHandler filter = (_, _) =>
        {
            var f = search.Text.Trim();
            grid.Rows.Clear();
            foreach (var row in displayRows)
            {
                if (f.Length == 0 || row.Name.Contains(f, StringComparison.OrdinalIgnoreCase))
                {
                    grid.Rows[grid.Rows.Add(row.Name, row.Id, row.MemoryMb, row.Priority, row.Publisher)].Tag = row;
                }
            }
        };
        search.TextChanged += filter;

        var priorities = Combo();
        priorities.Items.AddRange(["AboveNormal (32768) · Priorytet wyższy", "Normal (32) · Domyślny", "BelowNormal (16384) · Tło / Ograniczony"]);
        priorities.SelectedIndex = 0;
        var priorityValues = new[] { 32768, 32, 16384 };

        flow.Controls.Add(Card("Aktywne procesy", "Każda zmiana priorytetu lub koligacji rdzeni sprawdza PID łącznie z czasem uruchomienia procesu i trafia do dziennika Rollback.",
            search, grid, priorities,
            Row(
                Button("Odśwież tabelę", RefreshProcesses),
                Button("Zastosuj priorytet", ApplySelectedPriority, true),
                Button("Ustaw rdzenie CPU (Affinity)", AskAndApplyAffinity),
                Button("Zamknij okno procesu", CloseSelectedWindow))));

        var sessionPlans = PlanPicker();
        var sessionTimerChoice = new CheckBox { Text = "Timer 0,5 ms na czas sesji", AutoSize = true, Margin = new Padding(0, 8, 0, 8) };
        // `sessionStatus` is a form field and `session` survives page rebuilds, so a reopened page
        // shows a session that is still running.
        sessionStatus = Label(session?.Active == true ? "Aktywna sesja: " + session.Name : "Brak aktywnej sesji.");

        flow.Controls.Add(Card("Sesja wybranego procesu", "Wybierz proces w tabeli oraz plan zasilania. Sesja ustawia AboveNormal i przywraca wcześniejszy stan po zakończeniu procesu lub po Stop.",
            sessionPlans, sessionTimerChoice, sessionStatus,
            Row(
                Button("Rozpocznij sesję", async () =>
                {
                    var name = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Cells[nameof(StartupProcessDisplayRow.Name)].Value?.ToString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        ShowToast("Wybierz proces z tabeli przed rozpoczęciem sesji.");
                        return;
                    }
                    // One session at a time, so the running one always stays reachable by Stop.
                    if (session?.Active == true)
                    {
                        ShowToast("Najpierw zakończ aktywną sesję.");
                        return;
                    }
                    // Needs both a selected `PowerPlan` and a selected row whose Tag carries a
                    // `RawProcess`. Either one missing ends the handler with the same toast.
                    if (sessionPlans.SelectedItem is not PowerPlan plan || grid.SelectedRows[0].Tag is not StartupProcessDisplayRow { RawProcess: { } process })
                    {
                        ShowToast("Wybierz plan zasilania sesji.");
                        return;
                    }
                    var timer = sessionTimerChoice.Checked;
                    // Start runs off the UI thread inside StartSession, which clears session again
                    // when the start left it inactive and starts the timer that ends the session
                    // with the process.
                    var next = new GameSession(changes, process);
                    await StartSession(next, () => next.Start(plan.Id, timer));
                    // Re-read after the await, because `StartSession` may have cleared `session`
                    // if the start left it inactive.
                    sessionStatus.Text = session?.Active == true ? "Aktywna sesja: " + session.Name : "Brak aktywnej sesji.";
                }, true),
                Button("Stop i przywróć", async () =>
                {
                    // Without a session there is nothing to stop or restore.
                    if (session == null) return;
                    // `Stop` runs on the thread pool. Clearing the field comes after the awaited
                    // `Stop`, so it only happens once `Stop` has returned without throwing.
                    await Work(async () => { await Task.Run(() => session.Stop()); session = null; }, "Sesja zakończona i stan poprzedni przywrócony.", false);
                    sessionStatus.Text = "Brak aktywnej sesji.";
                }))));

        flow.Controls.Add(Card("Dlaczego sesja BelowNormal zamiast EmptyWorkingSet i NtSuspendProcess?",
            "Wywołanie EmptyWorkingSet („RAM Cleaner”) nie usuwa wycieków pamięci — jedynie wypycha strony robocze procesów do pliku stronicowania lub listy Standby, powodując błędy stron (page faults) i przycięcia przy kolejnym przełączeniu okna. "
            + "Z kolei zamrażanie procesów (NtSuspendProcess) grozi zakleszczeniem współdzielonych blokad IPC/audio. Obniżenie priorytetu tła do BelowNormal na czas sesji gry oddaje czas CPU grze bez ryzyka zawieszenia systemu."));

        Finish(flow);
        // The process list is read only after the page becomes visible. The search box gets focus
        // once the first load has filled the grid.
        LoadWhenVisible(flow, async () =>
        {
            await LoadProcessesAsync();
            search.Focus();
        });

        // Lists the processes off the UI thread (publisher read once per executable path), then
        // replaces displayRows and rebuilds the grid through the current filter.
        Task LoadProcessesAsync() => ReadPageAsync(grid, token =>
        {
            // Runs inside the worker callback of `ReadPageAsync`. Rows that failed to load reach
            // the error handler below, which writes to the form's status text instead of the grid.
            var list = PriorityTarget.List();
            // Caches publishers by executable path, ignoring case, so several processes from one
            // executable (for example several chrome.exe) cost one lookup. An empty path maps to
            // an empty publisher without any lookup. The path is passed in double quotes.
            var publishers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return list.Select(p =>
            {
                // Checked for each process, so a cancelled read stops partway through the list
                // rather than after it.
                token.ThrowIfCancellationRequested();
                if (!publishers.TryGetValue(p.Path, out var publisher))
                    publishers[p.Path] = publisher = p.Path.Length == 0 ? "" : StartupRegistrationTarget.Publisher("\"" + p.Path + "\"");
                // `Identity` and `RawProcess` are kept on the row: the priority action uses
                // `Identity`, while affinity, close and session use the process object.
                return new StartupProcessDisplayRow { Name = p.Name, Id = p.Id, MemoryMb = p.MemoryMb, Priority = p.Priority, Publisher = publisher, Identity = p.Identity, RawProcess = p };
            }).ToList();
        }, rows =>
        {
            // Runs once the read succeeds. Re-running `filter` keeps the current search text
            // applied to the fresh rows.
            displayRows = rows;
            filter(search, EventArgs.Empty);
        }, error => status.Text = "Nie odczytano listy procesów: " + error.Message);

        // The row under the grid selection; null when nothing is selected.
        StartupProcessDisplayRow? SelectedProcess() => grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as StartupProcessDisplayRow : null;

        // Fire-and-forget, so it can be passed as an `Action` to buttons and to `Apply` as the
        // after-change refresh.
        void RefreshProcesses() => _ = LoadProcessesAsync();

        // The priority goes through the journal for this exact process run (PID + start time).
        async void ApplySelectedPriority()
        {
            if (SelectedProcess() is not { } row)
            {
                ShowToast("Wybierz proces z tabeli.");
                return;
            }
            // The selected combo index picks the encoded priority value. `RefreshProcesses` is
            // passed in so the table is reloaded after the change.
            await Apply(new PriorityTarget(row.Identity), Json.Encode(priorityValues[priorities.SelectedIndex]), RefreshProcesses);
        }

        async void AskAndApplyAffinity()
        {
            // Without a selected row that carries a process, only a toast is shown.
            if (SelectedProcess()?.RawProcess is { } process) await AffinityPicker(process);
            else ShowToast("Wybierz proces z tabeli.");
        }

        // Asks the process to close its window; nothing is killed.
        async void CloseSelectedWindow()
        {
            if (SelectedProcess()?.RawProcess is { } process) await CloseSelectedProcess(process, false);
            else ShowToast("Wybierz proces z tabeli.");
        }
    }
    /// <summary>
    /// Puts the switch into a disabled "reading" state straight away and returns a refresh function
    /// that can be called again at any time. Each call disables the switch, reads the state on a
    /// worker thread, then applies the snapshot to the switch and detail label, or shows the error.
    /// The caller's `changed` gets null while reading or after a failed read, and the read
    /// `Applied` value on success. The original accessible description is captured once, so
    /// repeated refreshes append to it rather than stacking text.
    /// </summary>
    private Func<Task> BindTweakState(
        Control owner,
        FluentToggleSwitch toggle,
        Label detail,
        Func<(bool Applied, string Summary)> read,
        Action<bool?>? changed = null)
    {
        var accessDescription = toggle.AccessibleDescription ?? "";
        toggle.Enabled = false;
        detail.Text = "Odczytywanie stanu Windows…";
        toggle.AccessibleDescription = accessDescription + " Odczytywanie stanu Windows.";
        return () =>
        {
            // The page may have been rebuilt since the function was handed out. Disposed controls
            // are left alone, and the call completes at once.
            if (owner.IsDisposed || toggle.IsDisposed || detail.IsDisposed)
            {
                return Task.CompletedTask;
            }

            toggle.Enabled = false;
            detail.Text = "Odczytywanie stanu Windows…";
            toggle.AccessibleDescription = accessDescription + " Odczytywanie stanu Windows.";
            changed?.Invoke(null);
            return ReadPageTaskAsync(
                owner,
                async token =>
                {
                    // The read runs on the thread pool. The token can cancel the task before it
                    // starts and can cancel the short delay that follows it.
                    var snapshot = await Task.Run(read, token);
                    await Task.Delay(16, token);
                    return snapshot;
                },
                snapshot =>
                {
                    // Walks up from the card to just below `body` and suspends layout on each
                    // parent. That way the checked state, text and enabled changes below produce
                    // one reflow per parent instead of one per property.
                    var topLevelParents = new List<Control>();
                    for (Control? parent = owner;
                         parent != null && parent != body;
                         parent = parent.Parent)
                    {
                        topLevelParents.Add(parent);
                        parent.SuspendLayout();
                    }

                    try
                    {
                        // The switch shows the state that was read, not the one last requested.
                        // This is how a change Windows did not keep shows up as the switch
                        // flipping back.
                        toggle.Checked = snapshot.Applied;
                        detail.Text = "Stan kontrolny: " + snapshot.Summary;
                        toggle.AccessibleDescription = accessDescription + " " + detail.Text;
                        toggle.Enabled = true;
                        changed?.Invoke(snapshot.Applied);
                    }
                    finally
                    {
                        // Runs in a finally block, so every suspended parent is resumed even if a
                        // setter or the `changed` callback throws. Passing true performs the
                        // pending layout right away.
                        foreach (var parent in topLevelParents)
                        {
                            parent.ResumeLayout(true);
                        }
                    }
                },
                error =>
                {
                    // After a failed read the switch stays disabled, so it cannot be toggled from
                    // an unknown state. The error text goes to both the label and the accessible
                    // description.
                    toggle.Enabled = false;
                    detail.Text = "Brak odczytu: " + error.Message;
                    toggle.AccessibleDescription = accessDescription + " " + detail.Text;
                    changed?.Invoke(null);
                });
        };
    }
    private async Task SetTweak(IChangeTarget target, bool enabled, Func<string> desired)
    {
        // Turning a switch off restores the journaled state from before the first change of this
        // setting rather than a value computed by desired, so desired is only evaluated when
        // enabling. Enabling replaces a value this switch applied earlier without losing that
        // original.
        await Work(
            () => Task.Run(() => { if (enabled) changes.SetDesired(target, desired); else changes.RestoreTarget(target); }),
            enabled ? "Zastosowano i potwierdzono ustawienie." : "Przywrócono dokładny stan sprzed zmiany.",
            false);
    }
    /// <summary>
    /// Overload for a fixed desired state. It wraps the string in a lambda and forwards everything
    /// to the `Func&lt;string&gt;` version.
    /// </summary>
    private Task ApplyOrRestoreTarget(
        IChangeTarget target,
        string desiredState,
        Action? refresh = null,
        Func<Task>? refreshAsync = null)
        => ApplyOrRestoreTarget(target, () => desiredState, refresh, refreshAsync);
    /// <summary>
    /// Applies the desired state on the thread pool inside `Work`. The synchronous `refresh` is
    /// marshalled to the UI thread from that worker; `refreshAsync` is awaited afterwards, back on
    /// the calling context.
    /// </summary>
    private async Task ApplyOrRestoreTarget(
        IChangeTarget target,
        Func<string> desired,
        Action? refresh = null,
        Func<Task>? refreshAsync = null)
    {
        await Work(() => Task.Run(() =>
        {
            // An active value of this setting is replaced, keeping the original for the restore.
            changes.SetDesired(target, desired);
            // Runs right after `SetDesired` returns, still inside the worker task, so it is
            // skipped when `SetDesired` throws.
            if (refresh != null) InvokeIfNeeded(refresh);
        }), "Zastosowano i potwierdzono odczytem kontrolnym. Poprzedni stan zapisany w Historii.", false);
        if (refreshAsync != null)
        {
            await refreshAsync();
        }
    }
    private async Task RestorePendingTarget(string kind, string targetId, Action? refresh = null, Func<Task>? refreshAsync = null)
    {
        await Work(() => Task.Run(() =>
        {
            // The target is rebuilt from the recorded kind and id, not taken from the page's
            // current control. The pending change of this setting and every manual change it
            // replaced are restored, newest first, back to the state before the first one; with
            // no pending change the manager throws before anything is restored.
            var target = changes.ResolveTarget(kind, targetId);
            changes.RestoreTarget(target);
            // Like the apply path, this refresh runs only when `RestoreTarget` returns without
            // throwing, and it is marshalled to the UI thread.
            if (refresh != null) InvokeIfNeeded(refresh);
        }), "Przywrócono i zweryfikowano dokładny stan sprzed zmiany.", false);
        if (refreshAsync != null)
        {
            await refreshAsync();
        }
    }
    /// <summary>
    /// Builds the settings page for the section named by `tweakSection`. Switch-list sections get
    /// cards whose state is read after the page shows; profiles, advanced and services hand off to
    /// their own builders. Choosing a tab stores its key and rebuilds the whole page.
    /// </summary>
    private void SystemTweaksPrivacyPage()
    {
        var flow = Page("Ustawienia gry i systemu", "Pojedyncze ustawienia Windows dla gier. Każde można cofnąć.");
        var readTweakCards = new List<Func<Task>>();
        // Keys are in the same order as the tab labels. An unknown `tweakSection` gives IndexOf
        // −1, which `Math.Max` turns into the first tab, without changing `tweakSection` itself.
        string[] tabKeys = ["games", "input", "appearance", "profiles", "advanced", "services"];
        var tabs = new SegmentedTabs(
            ["Gra", "Mysz i klawiatura", "Wygląd", "Profile", "Zaawansowane", "Usługi i sieć"],
            Math.Max(0, Array.IndexOf(tabKeys, tweakSection)),
            UiFont(9.2F, FontStyle.Bold))
        { AccessibleName = "Sekcje ustawień" };
        tabs.TabSelected += index => { tweakSection = tabKeys[index]; ShowPage("tweaks"); };
        Label? compliance = null;
        var rows = new List<SettingRow>();
        Control? tweakCards = null;
        Label? activeCounter = null;
        // `countedSettings` and `observedSettings` are filled only for the games, appearance and
        // input sections. A key in `observedSettings` marks a setting whose switch feeds the
        // counters, and its value is the last read (null until read or after a failed read).
        var countedSettings = Array.Empty<UserSetting>();
        var observedSettings = new Dictionary<string, bool?>();
        void RefreshTweakCounters()
        {
            // Only a confirmed true is counted; false and null (unread or failed) are not. For
            // example, 5 settings with 3 read as applied shows "Aktywne: 3 z 5".
            var applied = countedSettings.Count(setting =>
                observedSettings.TryGetValue(setting.Id, out var value) && value == true);
            if (activeCounter != null)
            {
                activeCounter.Text = "Aktywne: " + applied + " z " + countedSettings.Length;
            }
            if (compliance != null)
            {
                compliance.Text = "Zastosowano " + applied + " z " + countedSettings.Length + " pojedynczych pozycji";
            }
        }
        // One switch card: the state is read after the page shows (readTweakCards) and again after
        // every flip, so the switch always shows what Windows reports, not what was asked for.
        void TweakCard(string title, string riskLevel, string description, string technical,
            Func<(bool Applied, string Summary)> read, Func<bool, Task> applyToggle, Action<bool?>? changed = null)
        {
            // Any risk level other than "Safe" gets a warning appended to the technical text and
            // no recommended position (`RecommendedOn` null). Safe settings are marked as
            // recommended on.
            var safe = riskLevel == "Safe";
            technical = description + "\r\n\r\n" + technical + (safe ? "" : "\r\n\r\nSprawdź przed zmianą — to ustawienie może mieć skutki uboczne.");
            var toggle = new FluentToggleSwitch { AccessibleName = title, AccessibleDescription = description };
            // Hidden relay: the text BindTweakState writes here becomes the card's detail line.
            var detail = MonoLabel("", 9.2F, bold: false, color: Muted);
            detail.Visible = false;
            // Descriptions over 170 characters are cut to the first 167 plus an ellipsis. A
            // 200-character description, for example, is shown as 168 characters.
            var card = new SettingRow(title, description.Length > 170 ? description[..167] + "…" : description, toggle, technical, techToolTip,
                UiFont(10F, FontStyle.Bold), UiFont(9.2F), UiFont(8.6F)) { RecommendedOn = safe ? true : null };
            card.Controls.Add(detail);
            detail.TextChanged += (_, _) => card.Detail = detail.Text;
            rows.Add(card);
            (tweakCards?.Controls ?? flow.Controls).Add(card);
            // Each read result is copied to the card's `CurrentOn` before reaching the caller's
            // `changed`, so the card and the counters see the same value, including null while
            // reading.
            var refresh = BindTweakState(card, toggle, detail, read, value => { card.CurrentOn = value; changed?.Invoke(value); });
            readTweakCards.Add(refresh);
            // The state is read back even when applying fails.
            toggle.UserToggled += async (_, _) =>
            {
                // Captured before the await, because the later refresh can overwrite
                // `toggle.Checked` with the state that was read.
                var on = toggle.Checked;
                try { await applyToggle(on); }
                finally { await refresh(); }
            };
        }
        // Each switch-list section counts the HKCU settings it shows as switches.
        if (tweakSection is "games" or "appearance" or "input")
        {
            // Every counted setting starts unread (null), so the badge reads "Aktywne: 0 z N"
            // until the reads finish.
            countedSettings = SystemTweaks.CountedSettings(tweakSection).ToArray();
            foreach (var setting in countedSettings)
            {
                observedSettings[setting.Id] = null;
            }
            activeCounter = BadgeLabel("", Color.FromArgb(30, UiTheme.Accent), Accent);
            RefreshTweakCounters();
        }
        // Same condition as the block above, so `activeCounter` has been set by the time it is
        // placed next to the tabs and the compliance badge.
        if (tweakSection is "games" or "appearance" or "input")
        {
            compliance = BadgeLabel("", Color.FromArgb(24, 16, 185, 129), Color.FromArgb(4, 120, 87));
            flow.Controls.Add(Row(tabs, compliance, activeCounter!));
            tweakCards = new SettingList();
            tweakCards.SuspendLayout();
            flow.Controls.Add(tweakCards);
        }
        else
        {
            flow.Controls.Add(tabs);
        }

        if (SystemTweaks.IsSwitchList(tweakSection))
        {
            foreach (var tweak in SystemTweaks.For(tweakSection, changes))
            {
                // Only a tweak whose Id is among the counted settings gets a `changed` callback
                // that updates `observedSettings` and the counters. Other switches are shown but
                // never counted.
                var observed = observedSettings.ContainsKey(tweak.Id);
                TweakCard(
                    tweak.Title,
                    tweak.Safe ? "Safe" : "Advanced",
                    tweak.Description,
                    tweak.Technical,
                    tweak.Read,
                    enabled => ToggleSystemTweakAsync(tweak, enabled),
                    observed ? applied => { observedSettings[tweak.Id] = applied; RefreshTweakCounters(); } : null);
            }
            if (tweakSection == "input")
            {
                flow.Controls.Add(Card("Skróty zmiany języka i układu",
                    "Wyłącza skróty zmiany języka i układu (Alt+Shift, Ctrl+Shift). Win+Spacja działa nadal. Wymaga przelogowania."));
                flow.Controls.Add(KeyboardResponseCard());
            }
        }
        else if (tweakSection == "profiles")
        {
            BuildTweaksProfilesSection(flow);
        }
        else if (tweakSection == "advanced")
        {
            BuildTweaksAdvancedHklmSection(flow);
        }
        else if (tweakSection == "services")
        {
            BuildTweaksServicesBcdTcpSection(flow);
        }
        // Null-conditional because only the switch-list sections create `tweakCards`. Passing
        // false defers the actual layout.
        tweakCards?.ResumeLayout(false);
        Finish(flow);
        // Every card's read starts together once the page becomes visible, so the page's reads
        // are all pending until the last state is shown.
        if (readTweakCards.Count > 0) LoadWhenVisible(flow, () => Task.WhenAll(readTweakCards.Select(read => read())));
    }
    /// <summary>
    /// Builds the FilterKeys card. `Refresh` reads both the stored registry summary and the live
    /// session value synchronously, once when the card is built and again on "Odczytaj ponownie".
    /// Saving applies the optimized state through `changes.Apply`, and the undo button restores the
    /// target through the manager.
    /// </summary>
    private FlowLayoutPanel KeyboardResponseCard()
    {
        var target = new KeyboardResponseTarget();
        var storedState = Label("");
        var liveState = Label("");
        var save = Button("Zapisz profil 150/15 ms", () => Work(
            () => Task.Run(() => changes.Apply(target, Json.Encode(KeyboardResponseTarget.OptimizedState()))),
            "Zapisano eksperymentalny profil klawiatury. Wymagane przelogowanie."));
        void Refresh()
        {
            var stored = target.ReadSummary();
            // When the live value cannot be read, a fixed message is shown in its place rather
            // than an empty label.
            var live = target.TryReadLiveSummary(out var liveSummary)
                ? liveSummary
                : "Aktywne ustawienie tej sesji nie jest dostępne.";
            storedState.Text = stored;
            liveState.Text = live;
        }
        Refresh();
        return Card(
            "Zaawansowane: FilterKeys 150/15 ms (rejestr)",
            "Eksperymentalne powtarzanie klawiszy. Wymaga przelogowania.",
            BadgeLabel("ZAAWANSOWANE · WYMAGA PRZELOGOWANIA", UiTheme.Raised, UiTheme.Amber),
            storedState,
            liveState,
            Row(save,
                Button("Cofnij zapis profilu", () => Work(() => Task.Run(() =>
                    changes.RestoreTarget(target)), "Przywrócono zapisany stan FilterKeys sprzed zmiany.")),
                Button("Odczytaj ponownie", Refresh)));
    }
    /// <summary>
    /// Builds the profiles section. Built-in presets and saved local profiles both go through
    /// `OptiProfileManager.Preview` and then `changes.ApplyBatch`. Local profiles live in a
    /// dictionary that is loaded from user-profiles.json in the store directory and written back in
    /// full after each save or delete.
    /// </summary>
    private void BuildTweaksProfilesSection(FlowLayoutPanel flow)
    {
        var presetCombo = Combo();
        // The combo lists the preset names in the order the dictionary enumerates its keys. Index
        // 0 is selected, so there is always a choice.
        foreach (var name in OptiProfileManager.BuiltInPresets.Keys) presetCombo.Items.Add(name);
        presetCombo.SelectedIndex = 0;
        var presetStatus = MonoLabel("Każda zmiana z profilu przechodzi przez ChangeManager i tworzy osobny wpis w Data/changes.json.", 9.4F, bold: false, color: Muted);
        flow.Controls.Add(Card("Wbudowane profile ustawień użytkownika (HKCU)",
            "Zastosowanie profilu sprawdza stan każdego ustawienia HKCU i zapisuje stan początkowy w Historii zmian. Nie zmienia opcji zaawansowanych HKLM, BCD ani usług.",
            presetCombo, presetStatus,
            Row(
                Button("Zastosuj wybrany preset", () => Work(() => Task.Run(() =>
                {
                    var name = presetCombo.SelectedItem?.ToString();
                    // A missing selection or a name that is not a preset key throws inside the
                    // worker task, and `Work` reports it instead of applying anything.
                    if (string.IsNullOrWhiteSpace(name) || !OptiProfileManager.BuiltInPresets.TryGetValue(name, out var procs))
                    {
                        throw new InvalidOperationException("Nieprawidłowy preset.");
                    }
                    // The preview checks the document and reads every setting before anything is
                    // written; settings already in the preset's state are left out.
                    var plan = OptiProfileManager.Preview(changes, procs);
                    presetStatus.Text = "Stosowanie ustawień: " + string.Join(", ", plan.Select(p => p.Target.Title)) + "...";
                    // The whole preset goes through ApplyBatch as one batch, so its changes are
                    // recorded in History together and stay manual (no owner).
                    changes.ApplyBatch(plan);
                    presetStatus.Text = "Preset zastosowany i potwierdzony.";
                }), "Preset został zastosowany i poprzedni stan zapisany w Historii.", false), true),
                Button("Przejrzyj Historię zmian", () => ShowPage("rollback")))));

        // --- Lokalne profile użytkownika ---
        var profilesFile = Path.Combine(changes.Store.DirectoryPath, "user-profiles.json");
        // If the file is missing, or reading or decoding it throws, the dictionary stays empty.
        // The next save then writes a file holding only the new entry.
        var saved = new Dictionary<string, OptiProfileDocument>();
        try
        {
            if (File.Exists(profilesFile))
            {
                saved = Json.Decode<Dictionary<string, OptiProfileDocument>>(File.ReadAllText(profilesFile));
            }
        }
        catch { }

        var nameInput = TextInput("Mój profil HKCU");
        var savedCombo = Combo();

        // Rebuilds the saved-profile combo from the dictionary keys and selects the first entry
        // when there is one. It is called through `InvokeIfNeeded` after saves and deletes,
        // because those run on a worker thread.
        void RefreshSavedCombo()
        {
            savedCombo.Items.Clear();
            foreach (var key in saved.Keys) savedCombo.Items.Add(key);
            if (savedCombo.Items.Count > 0) savedCombo.SelectedIndex = 0;
        }
        RefreshSavedCombo();

        flow.Controls.Add(Card(
            "Własne profile lokalne oraz Eksport / Import JSON",
            $"Zapisz dokładny bieżący stan wszystkich {UserSettingTarget.Settings.Length} ustawień HKCU oraz klasycznego menu kontekstowego do profilu lub wyeksportuj go do pliku .json.",
            nameInput, savedCombo,
            Row(
                Button("Zapisz bieżący profil", () => Work(() => Task.Run(() =>
                {
                    // A blank name falls back to a default name. Saving under an existing name
                    // replaces that profile, because the dictionary indexer overwrites.
                    var name = string.IsNullOrWhiteSpace(nameInput.Text) ? "Nowy profil HKCU" : nameInput.Text.Trim();
                    saved[name] = OptiProfileManager.CaptureCurrent(name);
                    // The whole dictionary is re-encoded and rewritten on each save, so the file
                    // always matches the in-memory set.
                    File.WriteAllText(profilesFile, Json.Encode(saved));
                    InvokeIfNeeded(RefreshSavedCombo);
                }), "Zapisano bieżący stan ustawień użytkownika.")),
                Button("Zastosuj zapisany profil", () => Work(() => Task.Run(() =>
                {
                    // The selection must still be a key in the dictionary, and the profile is read
                    // from there. Anything else throws for `Work` to report.
                    if (savedCombo.SelectedItem is not string name || !saved.TryGetValue(name, out var profile))
                    {
                        throw new InvalidOperationException("Wybierz zapisany profil.");
                    }
                    // The same preview-then-batch path as the built-in presets, so a saved profile
                    // is recorded in History the same way.
                    var plan = OptiProfileManager.Preview(changes, profile);
                    presetStatus.Text = $"Stosowanie zapisanego profilu HKCU ({plan.Count} ustawień)...";
                    changes.ApplyBatch(plan);
                    presetStatus.Text = "Profil został zastosowany i potwierdzony.";
                }), "Profil został zastosowany i poprzedni stan zapisany w Historii.", false), true),
                Button("Usuń profil", () => Work(() => Task.Run(() =>
                {
                    if (savedCombo.SelectedItem is not string name)
                    {
                        throw new InvalidOperationException("Wybierz profil do usunięcia.");
                    }
                    // Removing a name that is not present changes nothing. The file is rewritten
                    // either way.
                    saved.Remove(name);
                    File.WriteAllText(profilesFile, Json.Encode(saved));
                    InvokeIfNeeded(RefreshSavedCombo);
                }), "Profil usunięty."))),
            Row(
                Button("Eksportuj profil do .json", () =>
                {
                    // With no valid selection, the error is sent through `Work` by a function that
                    // throws, so it is reported like every other failure on this page.
                    if (savedCombo.SelectedItem is not string name || !saved.TryGetValue(name, out var profile))
                    {
                        _ = Work(() => throw new InvalidOperationException("Wybierz profil do eksportu."), "");
                        return;
                    }
                    using var dialog = new SaveFileDialog
                    {
                        Filter = "Profile JSON (*.json)|*.json",
                        FileName = (string.IsNullOrWhiteSpace(name) ? "NowyProfil" : name.Replace(' ', '_')) + ".json",
                        AddExtension = true
                    };
                    // The save dialog opens only while the form is visible. Writing the file
                    // happens on the thread pool inside `Work`.
                    if (Visible && dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        _ = Work(() => Task.Run(() => File.WriteAllText(dialog.FileName, Json.Encode(profile))), "Profil wyeksportowany do pliku .json.");
                    }
                }),
                Button("Importuj i zastosuj z .json", () =>
                {
                    using var dialog = new OpenFileDialog { Filter = "Profile JSON (*.json)|*.json" };
                    // Cancelling the dialog, or an invisible form, ends the import before anything
                    // is read.
                    if (!Visible || dialog.ShowDialog(this) != DialogResult.OK) return;
                    _ = Work(() => Task.Run(() =>
                    {
                        // The file is decoded as a single profile document, then previewed and
                        // applied as one batch like a saved profile. A decode or apply failure
                        // surfaces through `Work`.
                        var profile = Json.Decode<OptiProfileDocument>(File.ReadAllText(dialog.FileName));
                        var plan = OptiProfileManager.Preview(changes, profile);
                        presetStatus.Text = $"Importowanie ustawień: {plan.Count} procesów...";
                        changes.ApplyBatch(plan);
                        presetStatus.Text = "Profil z JSON zastosowany pomyślnie.";
                    }), "Profil .json zaimportowany i zastosowany pomyślnie.");
                }))));
    }
    /// <summary>
    /// Adds a combo of option labels in the same order as `options`, so the selected index maps
    /// back to an Id. An Id that is not found selects the first entry. The handler is attached
    /// after the initial selection, so building the picker does not rebuild the page.
    /// </summary>
    private void TweaksSettingPicker(FlowLayoutPanel flow, (string Id, string Label)[] options, string? selected, Action<string> choose)
    {
        var picker = Combo();
        picker.AccessibleName = "Wybierz ustawienie";
        foreach (var item in options)
        {
            picker.Items.Add(item.Label);
        }

        var selectedIndex = Array.FindIndex(options, item => item.Id == selected);
        picker.SelectedIndex = Math.Max(0, selectedIndex);
        picker.SelectedIndexChanged += (_, _) =>
        {
            // Stores the chosen Id through the caller's callback, then rebuilds the settings page,
            // which shows the card for the new choice.
            choose(options[picker.SelectedIndex].Id);
            ShowPage("tweaks");
        };
        flow.Controls.Add(picker);
    }
    /// <summary>
    /// Shows one advanced HKLM option at a time, picked by `advancedChoiceId`: either a machine
    /// setting Id, "mmcss", or "ifeo:" followed by an executable key. Each card loop skips every
    /// entry that does not match the stored choice.
    /// </summary>
    private void BuildTweaksAdvancedHklmSection(FlowLayoutPanel flow)
    {
        TweaksSettingPicker(flow, [..MachineSettingTarget.Settings.Select(s => (s.Id, s.Title)), ("mmcss", "Profil multimedialny MMCSS Games"),
            ..IfeoPriorityTarget.SupportedExecutables.Select(p => ("ifeo:" + p.Key, "Stały priorytet — " + p.Value))],
            advancedChoiceId, id => advancedChoiceId = id);
        foreach (var spec in MachineSettingTarget.Settings)
        {
            if (spec.Id != advancedChoiceId) continue;
            var target = new MachineSettingTarget(spec.Id);
            var risk = BadgeLabel(spec.RiskBadge, Color.FromArgb(40, 245, 158, 11), Color.FromArgb(251, 191, 36));
            var restart = BadgeLabel(spec.RestartNote, Color.FromArgb(35, 56, 189, 248), Color.FromArgb(56, 189, 248));
            var statusLabel = MonoLabel("", 9.2F, bold: false, color: Muted);
            var picker = Combo();
            foreach (var opt in spec.Options) picker.Items.Add(opt.Label);
            // Shows the description of the current value, then selects the first option whose
            // state the target considers equivalent to what was read. When no option matches, the
            // combo selection is left as it was.
            void Refresh()
            {
                statusLabel.Text = target.DescribeCurrent();
                var state = target.Read();
                var current = spec.Options.ToList().FindIndex(o => target.Equivalent(state, MachineSettingTarget.StateFor(o.Value)));
                if (current >= 0) picker.SelectedIndex = current;
            }
            Refresh();
            flow.Controls.Add(Card(spec.Title, spec.Description,
                Row(risk, restart),
                statusLabel,
                picker,
                Row(Button("Zastosuj wybraną wartość", () => Work(() => Task.Run(() => changes.Apply(target, MachineSettingTarget.StateFor(spec.Options[picker.SelectedIndex].Value))), "Zastosowano i potwierdzono wartość."), true),
                    Button("Cofnij zmianę z Historii", () => Work(() => Task.Run(() =>
                    {
                        // Undo picks the last record in the snapshot with this target's kind and
                        // target and status "Applied", then restores it. With no such record, it
                        // throws so `Work` reports that there is nothing to undo. The MMCSS, IFEO,
                        // service, BCD and TCP cards below use the same pattern.
                        var last = changes.SnapshotRecords().Where(c => c.Kind == target.Kind && c.Target == target.Target && c.Status == "Applied").LastOrDefault();
                        if (last != null) changes.Restore(last);
                        else throw new InvalidOperationException("Brak historii zmian do przywrócenia.");
                    }), "Przywrócono poprzednią wartość sprzed zmiany.")))));
        }
        // The MMCSS card is shown only for the "mmcss" choice. Its summary is read once when the
        // card is built.
        if (advancedChoiceId == "mmcss")
        {
            var mmcssTarget = new MmcssGamesTarget();
            var mmcssStatus = MonoLabel("", 9.2F, bold: false, color: Muted);
            void RefreshMmcss() => mmcssStatus.Text = mmcssTarget.ReadSummary();
            RefreshMmcss();
            flow.Controls.Add(Card(
                @"Profil MMCSS Tasks\Games (Priority = 6, High · GPU Priority = 8)",
                @"Ustawia parametry profilu multimedialnego gier w HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games. Według oficjalnej dokumentacji Microsoft MMCSS o harmonogramowaniu wątków decydują Priority (1–8) oraz Scheduling Category (High/Medium/Low), natomiast wartość GPU Priority jest udokumentowana jako nieużywana przez system Windows. Cofnięcie przywraca dokładne wcześniejsze wartości i typy wszystkich trzech pól.",
                mmcssStatus,
                Row(Button("Zastosuj profil MMCSS Games", () => Work(() => Task.Run(() => changes.Apply(mmcssTarget, MmcssGamesTarget.OptimizedState())), "Zastosowano i potwierdzono profil MMCSS Games."), true),
                    Button("Domyślny profil MMCSS", () => Work(() => Task.Run(() => changes.Apply(mmcssTarget, MmcssGamesTarget.DefaultWindowsState())), "Przywrócono wartości domyślne profilu MMCSS Games."), false),
                    Button("Cofnij z Historii", () => Work(() => Task.Run(() =>
                    {
                        var last = changes.SnapshotRecords().Where(c => c.Kind == mmcssTarget.Kind && c.Target == mmcssTarget.Target && c.Status == "Applied").LastOrDefault();
                        if (last != null) changes.Restore(last);
                        else throw new InvalidOperationException("Brak historii zmian MMCSS do przywrócenia.");
                    }), "Przywrócono dokładny stan profilu MMCSS sprzed zmiany.")))));
        }
        // One card per supported executable, shown only when the stored choice is "ifeo:" followed
        // by that executable's key.
        foreach (var pair in IfeoPriorityTarget.SupportedExecutables)
        {
            if (advancedChoiceId != "ifeo:" + pair.Key) continue;
            var ifeoTarget = new IfeoPriorityTarget(pair.Key);
            var ifeoStatus = MonoLabel("", 9.2F, bold: false, color: Muted);
            void RefreshIfeo() => ifeoStatus.Text = ifeoTarget.ReadSummary();
            RefreshIfeo();
            flow.Controls.Add(Card(
                "IFEO PerfOptions — stały priorytet dla " + pair.Value,
                "Zalecamy w pierwszej kolejności sesyjny profil w zakładce FiveM (AboveNormal tylko na czas gry). Ta opcja zaawansowana zapisuje stałe CpuPriorityClass w HKLM\\...\\Image File Execution Options, a przy cofnięciu usuwa utworzony klucz PerfOptions, jeśli wcześniej nie istniał.",
                ifeoStatus,
                Row(Button("Ustaw AboveNormal (6)", () => Work(() => Task.Run(() => changes.Apply(ifeoTarget, IfeoPriorityTarget.PriorityState(6))), "Ustawiono IFEO PerfOptions: AboveNormal."), true),
                    Button("Ustaw High (3)", () => Work(() => Task.Run(() => changes.Apply(ifeoTarget, IfeoPriorityTarget.PriorityState(3))), "Ustawiono IFEO PerfOptions: High."), false),
                    Button("Usuń wpis IFEO / Cofnij", () => Work(() => Task.Run(() =>
                    {
                        var last = changes.SnapshotRecords().Where(c => c.Kind == ifeoTarget.Kind && c.Target == ifeoTarget.Target && c.Status == "Applied").LastOrDefault();
                        if (last != null) changes.Restore(last);
                        else throw new InvalidOperationException("Brak historii zmian IFEO do przywrócenia.");
                    }), "Przywrócono stan rejestru sprzed zmiany.")))));
        }
    }
    /// <summary>
    /// Shows one service, BCD element or TCP parameter at a time, picked by `serviceChoiceId` with
    /// a "service:", "bcd:" or "tcp:" prefix. Reads are queued in `pendingReads` and started one
    /// after another once the page is visible. BCD is read only on demand.
    /// </summary>
    private void BuildTweaksServicesBcdTcpSection(FlowLayoutPanel flow)
    {
        var pendingReads = new List<Func<Task>>();
        TweaksSettingPicker(flow, [..WindowsServiceTarget.Services.Select(s => ("service:" + s.ServiceName, s.DisplayName)),
            ..BcdSettingTarget.Settings.Select(s => ("bcd:" + s.ElementName, s.Title)),
            ..NetshTcpGlobalTarget.Parameters.Select(s => ("tcp:" + s.ParameterName, s.Title))],
            serviceChoiceId, id => serviceChoiceId = id);
        foreach (var svc in WindowsServiceTarget.Services)
        {
            if (serviceChoiceId != "service:" + svc.ServiceName) continue;
            var svcTarget = new WindowsServiceTarget(svc.ServiceName);
            var svcStatus = MonoLabel("Odczytywanie stanu usługi…", 9.2F, bold: false, color: Muted);
            // Start type and state are read on a worker thread; a service missing from this system
            // shows the read's own error in the label.
            pendingReads.Add(WindowsServiceActions(svc, svcStatus, svcTarget).Refresh);
            flow.Controls.Add(Card(svc.DisplayName ?? "", svc.Description + " " + svc.ImpactWarning,
                svcStatus,
                Row(Button("Wyłącz i zatrzymaj (Disabled)", async () =>
                    {
                        const string msg = "Zmiana typu startu i zatrzymanie systemowej usługi może trwale wpłynąć na stabilność lub bezpieczeństwo Windows. Całkowite przywrócenie (Cofnij z Historii) zapewni wcześniejszy typ i stan działania.\n\nCzy zastosować tę zmianę?";
                        // The change is applied only after the user answers Yes in the warning
                        // dialog.
                        var res = MessageBox.Show(this, msg, "Ostrzeżenie o usłudze systemowej", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (res == DialogResult.Yes)
                        {
                            // The requested state is encoded as Disabled and not running. After
                            // `Work` finishes, the page is rebuilt so the status is read again.
                            await Work(() => Task.Run(() => changes.Apply(svcTarget, Json.Encode(new WindowsServiceState { StartType = "Disabled", Running = false }))), "Usługa wyłączona. Dokładny stan sprzed zmiany zapisano w Historii.");
                            RefreshPage();
                        }
                    }, false),
                    Button("Tryb ręczny (Manual)", async () =>
                    {
                        const string msg = "Zmiana usługi na tryb ręczny odłączy automatyczne uruchamianie. Jeśli zachodzi potrzeba, cofnij tę zmianę w Historii.\n\nKontynuować?";
                        var res = MessageBox.Show(this, msg, "Ostrzeżenie o usłudze systemowej", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (res == DialogResult.Yes)
                        {
                            await Work(() => Task.Run(() => changes.Apply(svcTarget, Json.Encode(new WindowsServiceState { StartType = "Manual", Running = false }))), "Usługa ustawiona na tryb ręczny.");
                            RefreshPage();
                        }
                    }, false),
                    Button("Cofnij do stanu początkowego", async () =>
                    {
                        // Restores the last "Applied" record for this service, then rebuilds the
                        // page whether or not a record was found.
                        await Work(() => Task.Run(() =>
                        {
                            var last = changes.SnapshotRecords().Where(c => c.Kind == svcTarget.Kind && c.Target == svcTarget.Target && c.Status == "Applied").LastOrDefault();
                            if (last != null) changes.Restore(last);
                            else throw new InvalidOperationException("Brak historii zmian usługi do przywrócenia.");
                        }), "Przywrócono poprzednie ustawienia usługi.");
                        RefreshPage();
                    }, true))));
        }
        foreach (var bcd in BcdSettingTarget.Settings)
        {
            if (serviceChoiceId != "bcd:" + bcd.ElementName) continue;
            var bcdTarget = new BcdSettingTarget(bcd.ElementName);
            // No BCD read is queued for the page. The status label keeps this text until "Sprawdź
            // w BCD" is pressed.
            var bcdStatus = MonoLabel("Odczyt BCD jest wykonywany na żądanie (wymaga uprawnień Administratora).", 9.2F, bold: false, color: Muted);
            flow.Controls.Add(Card(bcd.Title, bcd.Description,
                bcdStatus,
                Row(Button("Sprawdź w BCD", () =>
                    {
                        try
                        {
                            // Reads and decodes the BCD state synchronously in the click handler.
                            // Any exception from the read or decode is shown as an error toast
                            // rather than passed to `Work`.
                            var read = Json.Decode<BcdSettingState>(bcdTarget.Read());
                            var (exists, val) = (read.Present, read.Value);
                            // `Present` false means the element is absent, which is reported as
                            // the default rather than as a value.
                            bcdStatus.Text = exists ? "Bieżąca wartość w BCD: " + val : "Wpis nie istnieje w BCD (domyślne).";
                            ShowToast(bcdStatus.Text);
                        }
                        catch (Exception ex) { ShowToast(ex.Message, true); }
                    }, false),
                    Button("Ustaw yes", () => Work(() => Task.Run(() => changes.Apply(bcdTarget, bcdTarget.ValueState("yes"))), "Zastosowano i potwierdzono bcdedit: wartość yes."), false),
                    Button("Usuń wpis (deletevalue)", () => Work(() => Task.Run(() => changes.Apply(bcdTarget, bcdTarget.AbsentState())), "Zastosowano i potwierdzono bcdedit: wpis usunięty."), false),
                    Button("Cofnij z Historii", () => Work(() => Task.Run(() =>
                    {
                        var last = changes.SnapshotRecords().Where(c => c.Kind == bcdTarget.Kind && c.Target == bcdTarget.Target && c.Status == "Applied").LastOrDefault();
                        if (last != null) changes.Restore(last);
                        else throw new InvalidOperationException("Brak historii zmian BCD do przywrócenia.");
                    }), "Przywrócono poprzedni wpis BCD sprzed zmiany."), true))));
        }
        foreach (var tcp in NetshTcpGlobalTarget.Parameters)
        {
            if (serviceChoiceId != "tcp:" + tcp.ParameterName) continue;
            var tcpTarget = new NetshTcpGlobalTarget(tcp.ParameterName);
            var tcpStatus = MonoLabel("Odczytywanie parametrów TCP…", 9.2F, bold: false, color: Muted);
            var tcpCombo = Combo();
            foreach (var opt in tcp.AllowedValues) tcpCombo.Items.Add(opt.Label);
            tcpCombo.SelectedIndex = 0;
            tcpCombo.Enabled = false;
            // netsh is read on a worker thread; the read selects the current value and enables the
            // combo, and a failed read shows netsh's error and leaves the combo disabled.
            var tcpActions = NetshTcpActions(tcp, tcpStatus, tcpTarget, tcpCombo);
            // Wrapped as a local function so the same read serves both the page load queue and the
            // "Odśwież stan TCP" button.
            Task RefreshTcp() => tcpActions.Refresh();
            pendingReads.Add(RefreshTcp);
            flow.Controls.Add(Card(tcp.Title, tcp.Description,
                tcpStatus,
                tcpCombo,
                Row(Button("Zastosuj parametr TCP", () => Work(() => Task.Run(() => changes.Apply(tcpTarget, Json.Encode(tcp.AllowedValues[tcpCombo.SelectedIndex].Value))), "Zastosowano i potwierdzono parametr TCP globalny."), true),
                    Button("Odśwież stan TCP", async () => await RefreshTcp(), false),
                    Button("Cofnij z Historii", () => Work(() => Task.Run(() =>
                    {
                        var last = changes.SnapshotRecords().Where(c => c.Kind == tcpTarget.Kind && c.Target == tcpTarget.Target && c.Status == "Applied").LastOrDefault();
                        if (last != null) changes.Restore(last);
                        else throw new InvalidOperationException("Brak historii zmian TCP do przywrócenia.");
                    }), "Przywrócono poprzednie parametry TCP sprzed zmiany."), false))));
        }
        // Queued reads are awaited in sequence, in the order their cards were added, rather than
        // started together as on the switch-list page.
        LoadWhenVisible(flow, async () =>
        {
            foreach (var loadNext in pendingReads) await loadNext();
        });
    }
}
