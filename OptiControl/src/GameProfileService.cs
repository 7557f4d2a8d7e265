using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// The per-game settings a session applies: priority, CPU mask, timer request (100 ns units, 0 =
/// none) and background programs (full paths).
/// </summary>
public sealed record AutomaticGameProfile(DetectedGame Game, ProcessPriorityClass Priority, ulong CpuMask, int TimerResolution, IReadOnlyList<string> BackgroundProcesses);

/// <summary>Builds a game's profile from the module settings and applies it for that game run.</summary>
public static class GameProfileService
{
    /// <summary>0.5 ms in 100 ns units.</summary>
    public const int TimerRequest = 5000;

    /// <summary>
    /// High priority with "processor-priority", AboveNormal with a foreground boost, else Normal;
    /// the module's CPU mask with "cpu-affinity" (all logical CPUs when none is set); the timer when
    /// requested and the game is not excluded; background programs named without a folder are
    /// taken from the game's own folder.
    /// </summary>
    public static AutomaticGameProfile AutomaticProfile(WizardModuleSettings module, DetectedGame game)
    {
        var priority = module.Selected.Contains("processor-priority") ? ProcessPriorityClass.High
            : module.ForegroundBoost ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal;
        var all = Environment.ProcessorCount >= 64 ? ulong.MaxValue : (1UL << Environment.ProcessorCount) - 1;
        var mask = module.Selected.Contains("cpu-affinity") ? module.CpuMask != 0 ? module.CpuMask : all : 0;
        var excluded = module.Selected.Contains("timer-exclusions") && module.TimerExclusions.Select(WizardSettings.NormalizeProcess)
            .Contains(WizardSettings.NormalizeProcess(game.ProcessName), StringComparer.OrdinalIgnoreCase);
        var timer = (module.TimerResolution ?? module.Selected.Contains("timer")) && !excluded ? TimerRequest : 0;
        var folder = GameFolder(game);
        var background = module.Selected.Contains("background-priority")
            ? module.BackgroundProcesses.Select(name => name.IndexOfAny(['\\', '/']) >= 0 || folder is null ? name : folder + "\\" + name).ToArray()
            : [];
        return new AutomaticGameProfile(game, priority, mask, timer, background);
    }

    static string? GameFolder(DetectedGame game)
    {
        try
        {
            using var process = Process.GetProcessById(game.ProcessId);
            if (process.StartTime.ToUniversalTime().Ticks != game.StartTime.Ticks) return null;
            var path = process.MainModule?.FileName;
            var cut = path?.LastIndexOfAny(['\\', '/']) ?? -1;
            return cut > 0 ? path![..cut] : null;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Applies the profile to its game run under the owner "game-profile:pid:ticks" (records
    /// marked "GameProfileApplied"); disposing the result restores them.
    /// </summary>
    public static IDisposable Start(ChangeManager manager, WizardExecutionContext context, AutomaticGameProfile profile)
    {
        var owner = "game-profile:" + profile.Game.Identity;
        var plan = new List<(PlannedChange Change, string Option, string Active)>();
        void Add(IChangeTarget target, string desired, string option, string active, string effect)
        {
            target.Validate(desired);
            var current = target.Read();
            if (!target.Equivalent(current, desired)) plan.Add((new PlannedChange(target, current, desired, null, effect, "Zmiana na czas gry."), option, active));
        }
        if (profile.Priority != ProcessPriorityClass.Normal)
            Add(context.Target("priority", profile.Game.Identity), Json.Encode((int)profile.Priority), "process-priority", ProcessPriorityService.Baseline(profile.Priority), "Priorytet z profilu gry.");
        if (profile.CpuMask != 0)
            Add(context.Target("affinity", profile.Game.Identity), Json.Encode(profile.CpuMask), "cpu-affinity", profile.CpuMask.ToString(), "Rdzenie z profilu gry.");
        if (profile.TimerResolution > 0)
            Add(context.Target("timer-lease", TimerLeaseTarget.CurrentOwner), Json.Encode(true), "timer", profile.TimerResolution.ToString(), "Timer z profilu gry.");
        manager.ApplyBatch(plan.Select(p => p.Change).ToArray(), owner);
        foreach (var (change, option, active) in plan)
        {
            var record = manager.SnapshotRecords().Last(r => r.Pending && r.OperationOwner == owner && r.Kind == change.Target.Kind && r.Target == change.Target.Target);
            record.OptionId = option; record.ActiveTarget = active; record.LastEvent = "GameProfileApplied";
            manager.AddOrReplaceRecord(record);
        }
        return new Session(manager, owner);
    }

    sealed class Session(ChangeManager manager, string owner) : IDisposable
    {
        bool done;
        public void Dispose() { if (done) return; done = true; manager.RestoreOperation(owner); }
    }
}
