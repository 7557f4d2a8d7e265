/*
 * Builds one of four tool pages, chosen by the section string given to the constructor: keyboard
 * response, settings profiles, advanced machine settings, or a picker of services, BCD entries and
 * TCP parameters. Picker pages keep the chosen option id in a static field and rebuild the detail
 * panel whenever the selection changes. Each setting card reads the target's state as JSON,
 * applies a new state through Classic or Changes, and then reads it again. Undo goes through
 * Restore. Loading exposes the startup read of the service or TCP card.
 */
using Microsoft.Win32;
using OptiControl;
using OptiControl;
using System.Windows;
using System.Windows.Controls;
namespace OptiControl.Wpf;

public sealed class SystemToolSections : GlassPage
{
    readonly string section;
    /// <summary>
    /// These choices are static, so the last selection survives when the page is recreated. The
    /// services default only yields a card if WindowsServiceTarget.Services contains that name,
    /// because Services() builds cards only for matching ids.
    /// </summary>
    static string advancedChoice = MachineSettingTarget.Settings[0].Id;
    static string serviceChoice = "service:DiagTrack";
    /// <summary>
    /// Holds the cards for the currently picked option. Picker clears it before each rebuild.
    /// </summary>
    readonly StackPanel detail = new();
    /// <summary>
    /// Only Services() assigns this, to the read task started for a service or TCP card. Other
    /// sections leave it as an already-completed task.
    /// </summary>
    internal Task Loading { get; private set; } = Task.CompletedTask;
    internal SystemToolSections(ShellWindow shell, MainForm classic, ChangeManager changes, string section)
        : base(shell, classic, changes)
    {
        this.section = section;
        // Any section other than "input", "profiles" or "advanced" falls through to the services
        // picker. Option ids carry a prefix ("ifeo:", "service:", "bcd:", "tcp:"), so one string
        // encodes both the kind of target and its key. Machine-setting ids have no prefix, and
        // MMCSS uses the literal "mmcss".
        if (section == "input") KeyboardResponse();
        else if (section == "profiles") Profiles();
        else if (section == "advanced") Picker(MachineSettingTarget.Settings.Select(s => (s.Id, s.Title)).Concat(new[] { ("mmcss", "Profil multimedialny MMCSS Games") }).Concat(IfeoPriorityTarget.SupportedExecutables.Select(p => ("ifeo:" + p.Key, "Stały priorytet — " + p.Value))).ToArray(), () => advancedChoice, id => advancedChoice = id, Advanced);
        else Picker(WindowsServiceTarget.Services.Select(s => ("service:" + s.ServiceName, s.DisplayName)).Concat(BcdSettingTarget.Settings.Select(s => ("bcd:" + s.ElementName, s.Title))).Concat(NetshTcpGlobalTarget.Parameters.Select(s => ("tcp:" + s.ParameterName, s.Title))).ToArray(), () => serviceChoice, id => serviceChoice = id, Services);
        // Runs after the section builder has added its controls.
        WpfText.Translate(this);
    }
    void Picker((string Id, string Label)[] options, Func<string> current, Action<string> choose, Action build)
    {
        // FindIndex returns -1 when the stored id is not among the options. Math.Max turns that
        // into 0, so the combo shows the first entry.
        var picker = Combo(options.Select(o => T(o.Label)!), Math.Max(0, Array.FindIndex(options, o => o.Id == current())), "Wybierz ustawienie");
        picker.MinWidth = 420;
        // SelectedIndex can be -1 while items change, so it is clamped before indexing. The id is
        // stored through choose first, because build reads the static field to decide which card
        // to create.
        picker.SelectionChanged += (_, _) => { choose(options[Math.Max(0, picker.SelectedIndex)].Id); detail.Children.Clear(); build(); };
        Add(Card("Wybierz ustawienie", "Każde ustawienie ma odczyt bieżącego stanu, zastosowanie i cofnięcie z Historii.", picker));
        Add(detail);
        // Builds the initial card for the stored choice before any selection event fires.
        build();
    }
    void AddDetail(UIElement e) => detail.Children.Add(e);

    /// <summary>
    /// Shows two readouts side by side: the values stored in the registry, and the live
    /// accessibility state reported by the native API. They can differ until the user signs in
    /// again.
    /// </summary>
    void KeyboardResponse()
    {
        var target = new KeyboardResponseTarget();
        var stored = Mono(""); var live = Mono("");
        void Read()
        {
            try
            {
                // A value name missing from snapshot.Values makes the indexer throw. That
                // exception is caught below and shown as a read error.
                var snapshot = Json.Decode<KeyboardResponseState>(target.Read());
                stored.Text = T("Zapis rejestru: ") + string.Join(" · ", KeyboardResponseTarget.ValueNames.Select(n => { var v = snapshot.Values[n]; return n + "=" + (v.Exists ? v.Data : T("brak wpisu")); }));
            }
            catch (Exception x) when (x is not OutOfMemoryException) { stored.Text = T("Nie odczytano rejestru: ") + x.Message; }
            // A separate try block, so a failed registry read does not hide the live state, and
            // the reverse.
            try
            {
                var a = new NativeKeyboardApi().ReadAccess();
                live.Text = T("Aktywny stan Windows: ") + $"FilterKeys {KeyboardAccessState.Describe(a.FilterFlags)} · start {a.DelayMs} ms · " + T("powtarzanie") + $" {a.RepeatMs} ms";
            }
            catch (Exception x) when (x is not OutOfMemoryException) { live.Text = T("Nie odczytano aktywnego stanu Windows: ") + x.Message; }
        }
        async Task Write()
        {
            // If the user declines the confirmation, nothing is written. Otherwise the optimized
            // state is applied and both readouts are refreshed.
            if (!Confirm("Zapis pięciu wartości REG_SZ w HKCU\\Control Panel\\Accessibility\\Keyboard Response:\nAutoRepeatDelay=150, AutoRepeatRate=15, Flags=27, BounceTime=0, DelayBeforeAcceptance=0.\n\nFlags=27 włącza FilterKeys i wyłącza skrót prawego Shift. Wymaga przelogowania. Poprzednie wartości trafią do Historii.")) return;
            await Classic.ApplyFromShell(target, Json.Encode(KeyboardResponseTarget.OptimizedState()));
            Read();
        }
        Read();
        // The undo button restores through Restore and then refreshes both readouts, just as Write
        // does after applying.
        Add(Card("Zaawansowane: FilterKeys 150/15 ms", "Eksperymentalne szybsze powtarzanie klawiszy przez funkcję dostępności FilterKeys (HKCU\\Control Panel\\Accessibility\\Keyboard Response). Nie jest to gwarancja mniejszego input lagu. Wymaga przelogowania.", Pill("ZAAWANSOWANE · WYMAGA PRZELOGOWANIA"), stored, live, Buttons(Btn("Zapisz profil 150/15 ms", Write, true), Btn("Cofnij zapis profilu", async () => { await Restore(target); Read(); }), Btn("Odczytaj ponownie", Read))));
    }
    /// <summary>
    /// Shared by built-in, saved and imported profiles. The preview runs on a worker thread. An
    /// empty plan ends with a message and no dialog, and a declined dialog ends with a cancel
    /// message. Any exception except OutOfMemoryException ends up in the state text instead of
    /// propagating.
    /// </summary>
    async Task ReviewAndApply(OptiProfileDocument doc, TextBlock state)
    {
        try
        {
            var plan = await Task.Run(() => OptiProfileManager.Preview(Changes, doc));
            if (plan.Count == 0) { state.Text = T("Wszystkie ustawienia profilu są już zgodne — nic do zmiany."); return; }
            if (!Confirm(T("Podgląd: ") + doc.Name + "\n\n" + T(MainForm.DescribeProfilePlan(plan)))) { state.Text = T("Anulowano — nie zastosowano profilu."); return; }
            int count = 0;
            // The worker lambda assigns count, and it is read only after WorkFromShell has been
            // awaited.
            await Classic.WorkFromShell(() => Task.Run(() => count = Changes.ApplyBatch(plan)), "Zastosowano profil. Każda zmiana jest w Historii.");
            state.Text = T($"Profil „{doc.Name}”: zastosowano {count} zmian (pozostałe były już zgodne).");
        }
        catch (Exception x) when (x is not OutOfMemoryException) { state.Text = T("Nie zastosowano profilu: ") + x.Message; }
    }

    /// <summary>
    /// Builds two cards. One applies built-in presets; the other keeps user profiles in
    /// user-profiles.json in the change store's directory and handles JSON export and import.
    /// </summary>
    void Profiles()
    {
        var state = Strong("Każda zmiana z profilu tworzy osobny wpis w Historii zmian.");
        // Keys are boxed to object for the combo. The apply handler checks that the selected item
        // is a string before looking it up.
        var presets = Combo(OptiProfileManager.BuiltInPresets.Keys.Select(k => (object)k), 0, "Wbudowany profil");
        Add(Card("Wbudowane profile ustawień użytkownika (HKCU)", "Sprawdza stan każdego ustawienia i zapisuje stan początkowy w Historii. Nie zmienia opcji HKLM, BCD ani usług.", presets, Buttons(Btn("Zastosuj wybrany profil", async () => { if (presets.SelectedItem is string id && OptiProfileManager.BuiltInPresets.TryGetValue(id, out var doc)) await ReviewAndApply(doc, state); }, true), Btn("Historia zmian", () => Shell.Navigate("safety"))), state));

        var file = Path.Combine(Changes.Store.DirectoryPath, "user-profiles.json");
        var saved = new Dictionary<string, OptiProfileDocument>();
        // A missing file, or a file that decodes to null, leaves an empty dictionary. IO and JSON
        // errors are shown in the state text. Other exceptions are not caught here.
        try { if (File.Exists(file)) saved = Json.Decode<Dictionary<string, OptiProfileDocument>>(File.ReadAllText(file)) ?? new(); }
        catch (Exception x) when (x is IOException or System.Text.Json.JsonException) { state.Text = T("Nie odczytano zapisanych profili: ") + x.Message; }
        var name = new TextBox { Text = T("Mój profil"), Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        var savedCombo = new ComboBox { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
        void Refresh()
        {
            // Rebuilds the list from the dictionary keys and selects the first one, if there is
            // any.
            savedCombo.Items.Clear(); foreach (var n in saved.Keys) savedCombo.Items.Add(n);
            if (savedCombo.Items.Count > 0) savedCombo.SelectedIndex = 0;
        }
        // Rewrites the whole dictionary on every call and then refreshes the combo. It has no
        // catch of its own, so its exceptions go to whoever called it.
        void Save() { File.WriteAllText(file, Json.Encode(saved)); Refresh(); }

        void Capture()
        {
            try
            {
                // The length check uses the untrimmed text, so 41 characters including spaces are
                // rejected. The ArgumentException is caught below and its message is shown.
                if (string.IsNullOrWhiteSpace(name.Text) || name.Text.Length > 40) throw new ArgumentException("Podaj nazwę profilu (1–40 znaków).");
                var doc = OptiProfileManager.CaptureCurrent(name.Text.Trim());
                // The dictionary indexer means a capture under an existing name replaces that
                // profile.
                saved[doc.Name] = doc; Save(); state.Text = T("Zapisano profil: ") + doc.Name;
            }
            catch (Exception x) when (x is ArgumentException or IOException or UnauthorizedAccessException) { state.Text = T(x.Message); }
        }

        Refresh();
        // Export captures the current state under the raw name text, without the checks Capture
        // applies. Its ArgumentException, IO and access errors are shown in the state text.
        // ShowDialog returns a nullable bool, and anything other than true counts as a cancel.
        Add(Card("Własne profile oraz eksport / import JSON", $"Zapisuje dokładny bieżący stan {UserSettingTarget.Settings.Length} ustawień HKCU i klasycznego menu kontekstowego.", Muted("Nazwa nowego profilu"), name, Buttons(Btn("Zapisz bieżący stan jako profil", Capture, true)), Muted("Zapisane profile"), savedCombo, Buttons(Btn("Zastosuj zapisany profil", async () => { if (savedCombo.SelectedItem is string id && saved.TryGetValue(id, out var doc)) await ReviewAndApply(doc, state); }), Btn("Usuń profil", () => { if (savedCombo.SelectedItem is string id && saved.Remove(id)) { Save(); state.Text = T("Usunięto profil."); } }), Btn("Eksportuj do .json", () => { var dialog = new SaveFileDialog { Filter = "Profil OptiControl JSON|*.json", FileName = "OptiControl-profil.json" }; if (dialog.ShowDialog(Window.GetWindow(this)) != true) return; try { File.WriteAllText(dialog.FileName, Json.Encode(OptiProfileManager.CaptureCurrent(name.Text))); state.Text = T("Wyeksportowano profil do pliku JSON."); } catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException) { state.Text = x.Message; } }), Btn("Importuj i zastosuj .json", async () => {
            var dialog = new OpenFileDialog { Filter = "Profil OptiControl JSON|*.json" }; if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            // An imported file goes through the same preview and confirmation as a built-in or
            // saved profile.
            try { await ReviewAndApply(Json.Decode<OptiProfileDocument>(File.ReadAllText(dialog.FileName))!, state); } catch (Exception x) when (x is IOException or System.Text.Json.JsonException) { state.Text = T("Nie wczytano pliku: ") + x.Message; }
        }))));
    }
    /// <summary>
    /// InvalidOperationException from the restore is shown in the status bar. Other exceptions
    /// propagate to the button handler.
    /// </summary>
    async Task Restore(IChangeTarget target)
    {
        try { await Classic.RestoreFromShell(target); }
        catch (InvalidOperationException x) { Status(x.Message); }
    }

    /// <summary>
    /// Each of the three blocks compares advancedChoice with its own id form: a plain
    /// machine-setting id, "mmcss", or "ifeo:" plus the executable key.
    /// </summary>
    void Advanced()
    {
        foreach (var spec in MachineSettingTarget.Settings.Where(s => s.Id == advancedChoice))
        {
            var target = new MachineSettingTarget(spec.Id);
            var state = Mono("");
            var picker = new ComboBox { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
            void Read()
            {
                try
                {
                    var snapshot = Json.Decode<RegistryState>(target.Read())!;
                    state.Text = snapshot.Exists ? $"HKLM\\{spec.SubKey}\\{spec.ValueName} = {snapshot.Data} ({target.DescribeCurrent()})" : $"HKLM\\{spec.SubKey}\\{spec.ValueName}: " + T("brak wartości (domyślne zachowanie Windows)");
                    // When the value is absent, spec.DefaultValue preselects the picker. Data is
                    // decoded as a JSON int, and a value that is not among the options falls back
                    // to index 0.
                    var current = snapshot.Exists ? Json.Decode<int>(snapshot.Data) : spec.DefaultValue;
                    picker.SelectedIndex = Math.Max(0, spec.Options.ToList().FindIndex(o => o.Value == current));
                }
                catch (Exception x) when (x is not OutOfMemoryException) { state.Text = T("Odczyt: ") + x.Message; picker.SelectedIndex = 0; }
            }
            // Uses the clamped picker index as an index into spec.Options, which works because the
            // items are added in the same order.
            async Task Apply() { await Classic.ApplyFromShell(target, MachineSettingTarget.StateFor(spec.Options[Math.Max(0, picker.SelectedIndex)].Value)); Read(); }
            async Task Revert() { await Restore(target); Read(); }
            // The items must be added before Read runs, so that the SelectedIndex it sets refers
            // to an existing item.
            foreach (var option in spec.Options) picker.Items.Add(T(option.Label)!);
            Read();
            var riskRow = new WrapPanel(); riskRow.Children.Add(Pill(spec.RiskBadge)); riskRow.Children.Add(new Border { Width = 8 }); riskRow.Children.Add(Pill(spec.RestartNote));
            AddDetail(Card(spec.Title, spec.Description, riskRow, state, picker, Buttons(Btn("Zastosuj wybraną wartość", Apply, true), Btn("Cofnij zmianę z Historii", Revert))));
        }
        if (advancedChoice == "mmcss")
        {
            var target = new MmcssGamesTarget();
            var state = Mono("");
            void Read()
            {
                try
                {
                    var v = Json.Decode<MmcssGamesState>(target.Read())!;
                    // An absent registry value is shown as "brak" instead of its data.
                    state.Text = $"Tasks\\Games: GPU Priority={(v.GpuPriority.Exists ? v.GpuPriority.Data : "brak")}, Priority={(v.Priority.Exists ? v.Priority.Data : "brak")}, Scheduling={(v.SchedulingCategory.Exists ? v.SchedulingCategory.Data : "brak")}";
                }
                catch (Exception x) when (x is not OutOfMemoryException) { state.Text = T("Odczyt MMCSS: ") + x.Message; }
            }
            async Task Apply() { await Classic.ApplyFromShell(target, MmcssGamesTarget.OptimizedState()); Read(); }
            // Applies the Windows default state through the same ApplyFromShell path that Apply
            // uses.
            async Task Reset() { await Classic.ApplyFromShell(target, MmcssGamesTarget.DefaultWindowsState()); Read(); }
            async Task Revert() { await Restore(target); Read(); }
            Read();
            AddDetail(Card("Profil MMCSS Tasks\\Games (Priority 6, High, GPU Priority 8)", "Parametry profilu multimedialnego gier w HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\Tasks\\Games. O harmonogramowaniu decydują Priority i Scheduling Category; GPU Priority Microsoft opisuje jako nieużywane. Cofnięcie przywraca dokładne wcześniejsze wartości.", state, Buttons(Btn("Zastosuj profil MMCSS Games", Apply, true), Btn("Domyślny profil MMCSS", Reset), Btn("Cofnij z Historii", Revert))));
        }
        foreach (var pair in IfeoPriorityTarget.SupportedExecutables.Where(p => advancedChoice == "ifeo:" + p.Key))
        {
            var target = new IfeoPriorityTarget(pair.Key);
            var state = Mono("");
            void Read()
            {
                // Shows CpuPriorityClass only when both the PerfOptions key and the value exist.
                // Otherwise it reports the default priority.
                try { var v = Json.Decode<IfeoPriorityState>(target.Read())!; state.Text = v.PerfOptionsKeyPresent && v.CpuPriorityClass.Exists ? "IFEO " + pair.Value + ": CpuPriorityClass = " + v.CpuPriorityClass.Data : "IFEO " + pair.Value + ": " + T("brak klucza PerfOptions (domyślny priorytet)"); }
                catch (Exception x) when (x is not OutOfMemoryException) { state.Text = T("Odczyt IFEO: ") + x.Message; }
            }
            // The two buttons pass the fixed values 6 and 3 to PriorityState, then refresh the
            // readout.
            async Task SetHigh() { await Classic.ApplyFromShell(target, IfeoPriorityTarget.PriorityState(6)); Read(); }
            async Task SetNormal() { await Classic.ApplyFromShell(target, IfeoPriorityTarget.PriorityState(3)); Read(); }
            async Task Revert() { await Restore(target); Read(); }
            Read();
            AddDetail(Card($"IFEO PerfOptions — stały priorytet dla {pair.Value}", "Zalecamy najpierw sesję Premium albo profil gry (priorytet tylko na czas gry). Ta opcja zapisuje stały CpuPriorityClass w HKLM\\...\\Image File Execution Options; cofnięcie usuwa utworzony klucz PerfOptions.", state, Buttons(Btn("Ustaw AboveNormal (6)", SetHigh, true), Btn("Ustaw High (3)", SetNormal), Btn("Usuń wpis / cofnij", Revert))));
        }
    }
    /// <summary>
    /// For the current serviceChoice, builds a card for a Windows service, a BCD element or a TCP
    /// global parameter, matching on the "service:", "bcd:" or "tcp:" prefix.
    /// </summary>
    void Services()
    {
        foreach (var svc in WindowsServiceTarget.Services.Where(s => serviceChoice == "service:" + s.ServiceName))
        {
            var target = new WindowsServiceTarget(svc.ServiceName);
            var state = Mono(T("Odczytywanie stanu usługi…"));
            async Task Read()
            {
                // Runs target.Read on a worker thread and shows StartType and ServiceStatus.
                // Errors replace the status text.
                try { var now = await Task.Run(() => Json.Decode<WindowsServiceState>(target.Read())!); state.Text = $"{T("Usługa")} {svc.ServiceName}: {now.StartType} · {now.ServiceStatus}"; }
                catch (Exception x) when (x is not OutOfMemoryException) { state.Text = $"{T("Usługa")} {svc.ServiceName}: {x.Message}"; }
            }
            async Task Disable()
            {
                // Only Disable asks for confirmation and shows the impact warning. SetManual
                // applies directly.
                if (!Confirm(svc.DisplayName + "\n\n" + svc.ImpactWarning + "\n\nWyłączyć usługę? Poprzedni stan trafi do Historii.")) return;
                await Classic.ApplyFromShell(target, Json.Encode<WindowsServiceState>(new() { StartType = "Disabled", Running = false })); await Read();
            }
            async Task SetManual() { await Classic.ApplyFromShell(target, Json.Encode<WindowsServiceState>(new() { StartType = "Manual", Running = false })); await Read(); }
            async Task Revert() { await Restore(target); await Read(); }
            AddDetail(Card(svc.DisplayName, svc.Description + " " + svc.ImpactWarning, state, Buttons(Btn("Wyłącz i zatrzymaj (Disabled)", Disable), Btn("Tryb ręczny (Manual)", SetManual), Btn("Cofnij do stanu początkowego", Revert, true))));
            // Starts the service read as soon as the card is built and exposes the task through
            // Loading.
            Loading = Read();
        }
        foreach (var bcd in BcdSettingTarget.Settings.Where(b => serviceChoice == "bcd:" + b.ElementName))
        {
            var target = new BcdSettingTarget(bcd.ElementName);
            // Unlike the service and TCP cards, the BCD card starts no read on creation and does
            // not set Loading. Reads come from the check button and after each change.
            var state = Mono(T("Odczyt BCD na żądanie (wymaga administratora)."));
            async Task Read()
            {
                state.Text = T("Odczytywanie wpisu BCD…");
                try
                {
                    var v = await Task.Run(() => Json.Decode<BcdSettingState>(target.Read())!);
                    state.Text = v.Present ? $"BCD {{{v.EntryId:D}}} {bcd.ElementName} = {v.Value}" : $"BCD {{{v.EntryId:D}}} {bcd.ElementName}: " + T("brak wpisu (domyślne zachowanie rozruchu)");
                }
                catch (Exception x) when (x is not OutOfMemoryException) { state.Text = T("Odczyt BCD (wymaga administratora): ") + x.Message; }
            }
            async Task Set()
            {
                // Goes through Changes.SetDesired with a state factory instead of ApplyFromShell.
                // Both the factory and the write run on a worker thread inside WorkFromShell.
                await Classic.WorkFromShell(() => Task.Run(() => Changes.SetDesired(target, () => target.ValueState("yes"))), "Zapisano wpis BCD. Poprzedni stan jest w Historii.");
                await Read();
            }
            async Task Delete()
            {
                await Classic.WorkFromShell(() => Task.Run(() => Changes.SetDesired(target, () => target.AbsentState())), "Usunięto wpis BCD. Poprzedni stan jest w Historii.");
                await Read();
            }
            async Task Revert() { await Restore(target); await Read(); }
            AddDetail(Card(bcd.Title, bcd.Description, state, Buttons(Btn("Sprawdź w BCD", Read), Btn("Ustaw yes", Set), Btn("Usuń wpis (deletevalue)", Delete), Btn("Cofnij z Historii", Revert, true))));
        }
        foreach (var tcp in NetshTcpGlobalTarget.Parameters.Where(t => serviceChoice == "tcp:" + t.ParameterName))
        {
            var target = new NetshTcpGlobalTarget(tcp.ParameterName);
            var state = Mono(T("Odczytywanie parametrów TCP…"));
            // Stays disabled until a read succeeds. Set refuses to write while the combo is
            // disabled, so the default index 0 can never be applied before the current value is
            // known.
            var values = new ComboBox { MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
            foreach (var option in tcp.AllowedValues) values.Items.Add(T(option.Label)!);
            values.SelectedIndex = 0;
            async Task Read()
            {
                try
                {
                    var cur = await Task.Run(() => Json.Decode<string>(target.Read()));
                    state.Text = "TCP Global " + tcp.ParameterName + " = " + cur;
                    // The match ignores case. A value not found among AllowedValues selects index
                    // 0, though the readout still shows the real value.
                    values.SelectedIndex = Math.Max(0, tcp.AllowedValues.ToList().FindIndex(o => o.Value.Equals(cur, StringComparison.OrdinalIgnoreCase)));
                    values.IsEnabled = true;
                }
                catch (Exception x) when (x is not OutOfMemoryException) { state.Text = T("Odczyt netsh: ") + x.Message; }
            }
            async Task Set()
            {
                if (!values.IsEnabled) { state.Text = T("Najpierw odczytaj bieżący stan TCP."); return; }
                // The selected AllowedValues entry is encoded as a JSON string and applied, and
                // then the state is read again.
                await Classic.ApplyFromShell(target, Json.Encode(tcp.AllowedValues[Math.Max(0, values.SelectedIndex)].Value));
                await Read();
            }
            async Task Revert() { await Restore(target); await Read(); }
            AddDetail(Card(tcp.Title, tcp.Description, state, values, Buttons(Btn("Zastosuj parametr TCP", Set, true), Btn("Odśwież stan TCP", Read), Btn("Cofnij z Historii", Revert))));
            // Starts the first TCP read at once. Its success is what enables the value combo.
            Loading = Read();
        }
    }
}
