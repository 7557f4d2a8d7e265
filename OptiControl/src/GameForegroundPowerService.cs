using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>What a power child seeded under a game's priority node carries: the plan to switch to and the CPU handoff owner it depends on.</summary>
public sealed class ProcessPriorityPowerGameSeedState
{
    public Guid? Plan { get; set; }
    public string? ParentOwner { get; set; }
}

/// <summary>
/// Switches to a boost power plan while a game is in the foreground and back afterwards. Each
/// switch is journaled (with a backup file of the plan to restore) under the game's priority
/// owner, as a child of the CPU handoff owner it depends on.
/// </summary>
public sealed class GameForegroundPowerService(ChangeManager manager, Action<PowerPlan> switched, Action<Guid> setActive, Func<Guid> getActive) : IDisposable
{
    public const string ID = "foreground-game-power";
    static string Owner(ProcessIdentity game) => $"{ChangeManagerAppProcessPriority.OperationOwner}:{game.ProcessId}:foreground-game:1";

    /// <summary>Journals and switches to the boost plan for the game; a game with a pending switch keeps it.</summary>
    public ChangeRecord Activate(ProcessIdentity game, PowerPlan boost, string parentOwner)
    {
        var owner = Owner(game);
        var existing = manager.SnapshotRecords().LastOrDefault(r => r.Pending && r.OptionId == ID && r.OperationOwner == owner);
        if (existing is not null) return existing;
        var before = getActive();
        var backup = Path.Combine(manager.Store.DirectoryPath, "power-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(backup, Json.Encode(before));
        var record = new ChangeRecord
        {
            Kind = "power", Target = "active-scheme", Title = "Plan zasilania na czas gry: " + boost.Name, OptionId = ID, OperationOwner = owner,
            SettingName = game.Name, Before = Json.Encode(before), Desired = Json.Encode(boost.Id), RestoreTarget = before.ToString(), TargetAfter = boost.Id.ToString(),
            BackupPath = backup, DependentParentOwner = parentOwner, Status = ModuleStates.Prepared,
        };
        manager.AddOrReplaceRecord(record);
        setActive(boost.Id);
        switched(boost);
        record.Status = ModuleStates.Applied; record.LastEvent = "ForegroundPowerApplied";
        manager.AddOrReplaceRecord(record);
        return record;
    }

    /// <summary>
    /// Puts back the plan saved before the switch, when the boost plan is still active or the
    /// caller expects the plan to have changed unexpectedly; a plan the user chose meanwhile is kept.
    /// </summary>
    public void Restore(Guid expectedRestore, bool unexpected)
    {
        foreach (var record in manager.SnapshotRecords().Where(r => r.Pending && r.OptionId == ID).Reverse().ToArray())
        {
            var restore = Guid.Parse(record.RestoreTarget!);
            if (expectedRestore != Guid.Empty && restore != expectedRestore) continue;
            var active = getActive();
            if (active.ToString() == record.TargetAfter || unexpected)
            {
                setActive(restore);
                switched(new PowerPlan(restore, PowerSchemeName(restore), true));
                record.LastEvent = "ForegroundPowerRestored";
            }
            else record.LastEvent = "ForegroundPowerKeptUserPlan";
            record.Status = ModuleStates.Restored;
            manager.AddOrReplaceRecord(record);
            if (record.BackupPath is { Length: > 0 } backup && File.Exists(backup)) File.Delete(backup);
        }
    }

    static string PowerSchemeName(Guid scheme)
    {
        try { return PowerSchemes.Name(scheme); }
        catch (Exception error) when (error is not OutOfMemoryException) { return scheme.ToString(); }
    }

    public void Dispose() => Restore(Guid.Empty, false);
}

/// <summary>
/// Watches the foreground window: when its process is a game and the foreground power service is
/// among the enabled services, the game's power child is seeded under its CPU handoff parent.
/// </summary>
public sealed class ProcessForegroundPowerService(GameForegroundPowerService power, Func<ProcessIdentity, bool> isGame, Func<IEnumerable<string>> enabledServices) : IDisposable
{
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint window, out int processId);

    readonly Dictionary<string, ProcessIdentity> games = new(StringComparer.Ordinal);
    Action<Guid, bool>? planned;
    WizardModuleSettings settings = new();
    /// <summary>Power children seeded so far.</summary>
    public int Count { get; private set; }
    /// <summary>Game processes currently tracked.</summary>
    public int ProcessCount => games.Count;

    /// <summary>Runs the first foreground poll; onPlanned gets each planned restore (plan, whether it is unexpected). Returns the games found.</summary>
    public int Enable(WizardModuleSettings module, Action<Guid, bool> onPlanned)
    {
        settings = module; planned = onPlanned;
        return Poll();
    }

    public int Poll()
    {
        var window = GetForegroundWindow();
        if (window == 0) return 0;
        GetWindowThreadProcessId(window, out var pid);
        using var process = System.Diagnostics.Process.GetProcessById(pid);
        var identity = new ProcessIdentity(pid, process.ProcessName, process.StartTime.ToUniversalTime());
        if (!isGame(identity) || !enabledServices().Contains(GameForegroundPowerService.ID)) return 0;
        games[identity.Key] = identity;
        return TrySeedDependent(identity, new ProcessPriorityPowerGameSeedState { Plan = settings.PowerPlan }) ? 1 : 0;
    }

    /// <summary>Seeds the power child of the game when a plan is chosen; the CPU isolation owner of the process is its parent.</summary>
    public bool TrySeedDependent(ProcessIdentity game, ProcessPriorityPowerGameSeedState seed)
    {
        var plan = seed.Plan ?? settings.PowerPlan;
        if (plan is not { } boost || boost == Guid.Empty) return false;
        // The power child hangs off the CPU handoff node, which must have been seeded first.
        if (!ProcessServiceSeeds.IsSeeded(ChangeManagerAppProcessCpu.IsolationOwner)) return false;
        var parent = seed.ParentOwner ?? $"{ChangeManagerAppProcessCpu.IsolationOwner}:{game.ProcessId}";
        var record = power.Activate(game, new PowerPlan(boost, boost.ToString(), false), parent);
        games[game.Key] = game;
        Count++;
        planned?.Invoke(Guid.Parse(record.RestoreTarget!), false);
        return true;
    }

    /// <summary>
    /// A replaced game process keeps no power child of its own: false while the process has no
    /// pending power child (its priority adoption stays the owner's), true once it has one.
    /// </summary>
    public bool ProcessReplacement(ChangeManager manager, ProcessIdentity game) =>
        manager.SnapshotRecords().Any(r => r.Pending && r.OptionId == GameForegroundPowerService.ID && r.OperationOwner.StartsWith($"{ChangeManagerAppProcessPriority.OperationOwner}:{game.ProcessId}:", StringComparison.Ordinal));

    public void Dispose() { games.Clear(); power.Restore(Guid.Empty, false); }
}
