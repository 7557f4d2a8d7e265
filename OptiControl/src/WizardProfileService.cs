/*
 * Turns a module's selected wizard options into an ordered list of planned changes, and applies or
 * restores those changes under a per-module owner tag. `Preview` validates the settings and
 * prerequisites, refuses any option switched off remotely, then walks the selection and maps each
 * option to one or more change targets. Its local `Add` function is the single gate into the plan.
 * It drops changes already in effect, blocks targets held by a pending change, and merges
 * duplicates. Mouse pointer and temp cleanup options are planned after the main loop. `Apply` and
 * `Restore` pass the owner string from `Owner` to the change manager.
 */
using System.Runtime.InteropServices;

namespace OptiControl;

public static partial class WizardProfileService
{
    /// <summary>
    /// The owner string tags every change applied for a module, so `Restore` reverts only what that
    /// module's `Apply` recorded. An unknown module is rejected before any tag is built.
    /// </summary>
    public static string Owner(string module)
    {
        if (!WizardCatalog.ModuleKnown(module)) throw new ArgumentException("Nieznany profil.");
        return "wizard:" + module;
    }

    public static IReadOnlyList<PlannedChange> Preview(ChangeManager manager, WizardSettings settings, string module,
        WizardExecutionContext? context = null)
    {
        settings.Validate();
        WizardReadiness.RequireRecovered(module, manager.SnapshotRecords());
        // Without a supplied context, data lives in the change store's directory and targets
        // resolve through the manager.
        context ??= new WizardExecutionContext(manager.Store.DirectoryPath)
        { Target = manager.ResolveTarget };
        var config = settings.Module(module);
        // Empty selections are allowed here and simply yield an empty plan.
        WizardPrerequisites.Require(module, config, requireSelection: false);
        var selected = config.Selected;
        var plan = new List<PlannedChange>();
        var remote = context.Remote ?? RemoteSwitches.Load(context.DataDirectory);
        // Every selected option is checked against the remote switches before any target is read.
        // One disabled option therefore aborts the whole preview, not just its own entry.
        foreach (var id in selected)
        {
            var reason = remote.Disabled(id);
            if (reason != null) throw new InvalidOperationException(
                $"Opcja „{WizardCatalog.Get(id).Title}” jest wyłączona przez twórców OptiControl: {reason} Odznacz ją w profilu.");
        }

        // Ordinal ordering makes the plan order the same on every run, whatever order the
        // selection set has.
        foreach (var id in selected.Order(StringComparer.Ordinal))
        {
            // Session options are skipped because they are not planned here. The pointer options
            // `mouse-no-accel` and `mouse-sensitivity` are combined into one target after the
            // loop, while `mouse-linear` and `mouse-usb` stay in the switch.
            if (WizardCatalog.Get(id).Session || (id.StartsWith("mouse-", StringComparison.Ordinal)
                && id is not "mouse-linear" and not "mouse-usb")) continue;
            switch (id)
            {
                case "mouse-linear":
                    Add(context.Target("mouse-curve", "current-user"), MouseCurveTarget.LinearState(), WizardCatalog.Get(id).Description, "Wymaga przelogowania.");
                    break;
                case "keyboard-repeat":
                    Add(context.Target("keyboard-repeat", "current-user"), Json.Encode(new KeyboardRepeatState { Delay = 0, Speed = 31 }), WizardCatalog.Get(id).Description);
                    break;
                case "keyboard-access":
                    {
                        var target = context.Target("keyboard-access", "current-user");
                        var state = Json.Decode<KeyboardAccessState>(target.Read()).Without(true, true, true);
                        Add(target, Json.Encode(state), WizardCatalog.Get(id).Description);
                        break;
                    }
                case "keyboard-response":
                    Add(context.Target("keyboard-response", "current-user"), Json.Encode(KeyboardResponseTarget.OptimizedState()),
                        WizardCatalog.Get(id).Description, "Wymaga przelogowania. Eksperymentalne FilterKeys.");
                    break;
                case "input-timer":
                    Add(context.Target("timer-lease", TimerLeaseTarget.CurrentOwner), Json.Encode(true), WizardCatalog.Get(id).Description);
                    break;
                case "queue-mouse":
                    MachineSetting("mouse-queue-size", 100); break;
                case "queue-keyboard":
                    MachineSetting("keyboard-queue-size", 100); break;
                // `diagtrack` plans one service and `search-sysmain` plans two. Each name must
                // appear exactly once in `WindowsServiceTarget.Services`, otherwise `Single`
                // throws.
                case "diagtrack" or "search-sysmain":
                    foreach (var service in id == "diagtrack" ? new[] { "DiagTrack" } : new[] { "WSearch", "SysMain" })
                        Add(context.Target("windows-service", service),
                            Json.Encode(new WindowsServiceState { StartType = "Disabled", Running = false }),
                            WindowsServiceTarget.Services.Single(s => s.ServiceName == service).ImpactWarning);
                    break;
                case "delivery-p2p":
                    MachineSetting("delivery-optimization-p2p", 0); break;
                case "updates-pause":
                    {
                        var update = context.Target("updates-pause", "system");
                        // When the resolved target is not a `WindowsUpdatePauseTarget`, the
                        // desired state comes from a new instance's `Paused()`.
                        Add(update, update is WindowsUpdatePauseTarget target ? target.Paused() : new WindowsUpdatePauseTarget().Paused(), WizardCatalog.Get(id).Description);
                        break;
                    }
                case "hags":
                    MachineSetting("hags", 2); break;
                case "transparency":
                    UserSetting("taskbar-transparency"); break;
                case "game-dvr":
                    UserSetting("background-capture"); UserSetting("app-capture"); UserSetting("gameconfig-dvr"); break;
                case "power":
                    Add(context.Target("power", "active-scheme"), Json.Encode(Resolve()), WizardCatalog.Get(id).Description);
                    break;
                // Each option gets its own timeout target keyed by plan and option id. AC is set
                // to 100 and DC to `uint.MaxValue`.
                case "core-parking" or "min-cpu-state":
                    Add(context.Target("power-timeout", Resolve() + ":" + id),
                        Json.Encode(new TimeoutState { AcSeconds = 100, DcSeconds = uint.MaxValue }),
                        WizardCatalog.Get(id).Description);
                    break;
                // Both options map to the same `:usb-suspend` key with the same state. If both are
                // selected, the second `Add` finds an equivalent prior entry and is dropped.
                case "mouse-usb" or "usb-suspend":
                    Add(context.Target("power-timeout", Resolve() + ":usb-suspend"),
                        Json.Encode(new TimeoutState { AcSeconds = 0, DcSeconds = 0 }), WizardCatalog.Get(id).Description);
                    break;
                case "fast-startup":
                    MachineSetting("fast-startup", 0); break;
                case "background-apps":
                    UserSetting("background-apps-global"); break;
                case "priority-separation":
                    MachineSetting("win32-priority-separation", 38); break;
                case "mmcss":
                    Add(context.Target("mmcss-games", "tasks-games"), MmcssGamesTarget.OptimizedState(), WizardCatalog.Get(id).Description);
                    MachineSetting("system-responsiveness", 10); break;
                case "memory-compression":
                    Add(context.Target("memory-compression", "system"), Json.Encode(false), WizardCatalog.Get(id).Description);
                    break;
                case "disable-paging":
                    MachineSetting("disable-paging-executive", 1); break;
                case "network-mmcss":
                    MachineSetting("network-throttling", -1); break;
                case "cleanup-temp":
                    break;
                case "gpu-performance":
                    // The driver is probed once. Each distinct requested key must be among its
                    // reported options, otherwise the preview fails naming that key.
                    var snapshot = context.Gpu.Probe();
                    var options = snapshot.Options.ToDictionary(o => o.Key, StringComparer.Ordinal);
                    foreach (var key in config.GpuKeys.Distinct())
                    {
                        if (!options.TryGetValue(key, out var available))
                            throw new InvalidOperationException("Sterownik nie obsługuje pozycji: " + key);
                        var current = context.Gpu.Read(key);
                        // The current context values are copied into the desired state, so only
                        // the value and the user-override flag change.
                        var desired = new GpuSettingState
                        {
                            Value = available.Desired,
                            UserOverride = true,
                            Context = new Dictionary<string, uint>(current.Context)
                        };
                        Add(new GpuSettingTarget(key, context.Gpu), Json.Encode(desired), available.Description);
                    }
                    break;
                case "game-mode":
                    UserSetting("game-mode"); break;
                default:
                    throw new ArgumentException("Brak wykonawcy opcji: " + id);
            }
        }
        // Both pointer options edit one shared target. Starting from the current state keeps
        // untouched fields, so selecting only sensitivity sets speed to 10 and leaves acceleration
        // as read.
        if (selected.Contains("mouse-no-accel") || selected.Contains("mouse-sensitivity"))
        {
            var mouse = context.Target("mouse", "current-user");
            var state = Json.Decode<MouseState>(mouse.Read());
            if (selected.Contains("mouse-no-accel"))
            {
                state.Acceleration = 0;
                state.Threshold1 = state.Threshold2 = 0;
            }
            if (selected.Contains("mouse-sensitivity")) state.Speed = 10;
            Add(mouse, Json.Encode(state), "Wyłącznie wybrane parametry wskaźnika Windows; nie zmienia sensora i Raw Input w grze.");
        }
        if (selected.Contains("cleanup-temp"))
        {
        // Cleanup is planned last, and only when the preview finds candidates; with none, nothing
        // is added.
        var candidates = context.Cleanup.Preview("TEMP użytkownika");
        if (candidates.Count > 0)
        {
            var target = context.CleanupTarget?.Invoke()
                ?? new CleanupMoveTarget(Guid.NewGuid().ToString("N"), manager.Store.DirectoryPath, context.Cleanup);
            var desired = Json.Encode(new CleanupMoveState { Moved = true, Files = candidates });
            // Size is total bytes over 1048576. For example, 3145728 bytes shows as 3.0 MB.
            Add(target, desired, $"Do kwarantanny: {candidates.Count} plików TEMP starszych niż 7 dni, {candidates.Sum(f => f.Bytes) / 1048576.0:F1} MB. Bez trwałego usuwania.");
        }
        }
        return plan.AsReadOnly();

        void UserSetting(string id)
        {
            var setting = UserSettingTarget.Settings.Single(s => s.Id == id);
            Add(context.Target("user-setting", id), Json.Encode(setting.OptimizedState()), setting.Description, setting.RestartNote);
        }
        void MachineSetting(string id, int value)
        {
            var setting = MachineSettingTarget.Settings.Single(s => s.Id == id);
            Add(context.Target("machine-setting", id), MachineSettingTarget.StateFor(value), setting.Description, setting.RestartNote);
        }

        // Runs on each call, re-reading the plan list and active scheme. The configured plan wins,
        // and the active scheme is used when none is set. Either way the chosen plan must exist in
        // the list.
        Guid Resolve()
        {
            var plans = context.Plans();
            var active = Json.Decode<Guid>(context.Target("power", "active-scheme").Read());
            var wanted = config.PowerPlan ?? active;
            if (!plans.Any(p => p.Id == wanted))
                throw new InvalidOperationException("Wybrany plan zasilania nie istnieje. Wybierz go ponownie.");
            return wanted;
        }

        // Every planned change passes through here. The desired state is validated before the
        // current state is read.
        void Add(IChangeTarget target, string desired, string effect, string note = "Odczyt kontrolny po zapisie; cofanie w Historii.")
        {
            target.Validate(desired);
            var current = target.Read();
            // Changes already in effect are never planned, so re-previewing an applied profile can
            // give an empty plan.
            if (target.Equivalent(current, desired)) return;
            // A pending record on the same target, or on any target this one conflicts with, must
            // be undone in History first. This keeps two unresolved changes from touching the same
            // setting.
            var pending = manager.SnapshotRecords().FirstOrDefault(r => r.Pending
                && ((r.Kind == target.Kind && r.Target == target.Target)
                    || target.ConflictsWith.Contains((r.Kind, r.Target))));
            if (pending != null)
                throw new InvalidOperationException($"Najpierw cofnij nakładającą się zmianę w Historii: {pending.Title}\n{ChangeOwners.ChangedBy(pending)}");
            // A second request for a target already in the plan is kept only once if the states
            // are equivalent; differing states throw as contradictory settings.
            var prior = plan.FirstOrDefault(p => p.Target.Kind == target.Kind && p.Target.Target == target.Target);
            if (prior != null)
            {
                if (!target.Equivalent(prior.Desired, desired))
                    throw new ArgumentException("Sprzeczne ustawienia profilu: " + target.Title);
                return;
            }
            plan.Add(new PlannedChange(target, current, desired, null, effect, note));
        }
    }

    /// <summary>
    /// Returns whatever `ApplyBatch` reports, with the plan recorded under this module's owner tag.
    /// </summary>
    public static int Apply(ChangeManager manager, IReadOnlyList<PlannedChange> plan, string module) =>
        manager.ApplyBatch(plan, Owner(module));

    public static int Restore(ChangeManager manager, string module) =>
        manager.RestoreOwned(Owner(module));
}
