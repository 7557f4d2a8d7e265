using System.Diagnostics;

namespace OptiControl;

/// <summary>A running process that matches a name from the settings: its path, command line, PID and start time (UTC ticks).</summary>
public sealed record SettingsProcessCandidate(string Path, string CommandLine, int ProcessId, long StartTicks)
{
    /// <summary>"pid:ticks", the id PriorityTarget uses.</summary>
    public string Identity => ProcessId + ":" + StartTicks;
    public string FileName => Path.Split('\\', '/').Last();
    public bool Matches(IEnumerable<string> names) =>
        names.Any(name => string.Equals(WizardSettings.NormalizeProcess(name.Split('\\', '/').Last()), WizardSettings.NormalizeProcess(FileName), StringComparison.OrdinalIgnoreCase));

    /// <summary>The running processes whose name is on the list.</summary>
    public static IReadOnlyList<SettingsProcessCandidate> Running(IReadOnlyCollection<string> names) =>
        PriorityTarget.List().Select(row => new SettingsProcessCandidate(row.Path.Length > 0 ? row.Path : row.Name + ".exe", "", row.Id, row.StartedUtcTicks))
            .Where(candidate => candidate.Matches(names)).ToArray();
}

/// <summary>Owner namespaces of per-process changes made by the app's background services.</summary>
public static class ChangeManagerAppProcessCpu
{
    public const string OperationOwner = "app-process:cpu";
    public const string IsolationOwner = "app-process:cpu-isolation";
}

public static class ChangeManagerAppProcessPriority
{
    public const string OperationOwner = "app-process:priority";
}

public static class ProcessPriorityService
{
    /// <summary>How a priority came to be chosen: by the user, by a game profile, or automatically.</summary>
    public enum SelectionProvenance { Explicit, Profile, Automatic }

    /// <summary>The priority as a baseline token, e.g. "belownormal".</summary>
    public static string Baseline(ProcessPriorityClass priority) =>
        Enum.IsDefined(typeof(ProcessPriorityClass), priority) ? priority.ToString().ToLowerInvariant() : throw new ArgumentException("Nieznany priorytet procesu.");
}

/// <summary>Records that keep chosen background programs at BelowNormal and on chosen cores during a session.</summary>
public static class ProgramPriorityService
{
    static readonly Dictionary<string, (ProcessPriorityClass Priority, ulong Mask)> configured = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For each program: a priority record that keeps the BelowNormal baseline and a CPU record
    /// with the mask (which must fit cpuCount logical CPUs). observations gets, per
    /// "program|priority", whether each of its records carries that baseline.
    /// </summary>
    public static List<ChangeRecord> BuildBackgroundOptimizationRecords(IEnumerable<string> programs, ulong mask, int cpuCount, string owner, out Dictionary<string, bool[]> observations)
    {
        var hex = CpuAffinityTask.EncodeMask(mask);
        CpuAffinityTask.DecodeMask(hex, cpuCount);
        var baseline = ProcessPriorityService.Baseline(ProcessPriorityClass.BelowNormal);
        var records = new List<ChangeRecord>();
        observations = new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var program in programs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var name = program.Split('\\', '/').Last();
            var priority = new ChangeRecord
            {
                Kind = "background-priority", Target = program, Title = "Priorytet programu w tle: " + name, OptionId = "process-priority", SettingName = name,
                OperationOwner = owner, Desired = baseline, RestoreTarget = baseline, ActiveTarget = baseline, Status = ModuleStates.Prepared,
            };
            var cpu = new ChangeRecord
            {
                Kind = "background-cpu", Target = program, Title = "Rdzenie programu w tle: " + name, OptionId = "background-cores", SettingName = name,
                OperationOwner = owner, Desired = hex, ActiveTarget = hex, Status = ModuleStates.Prepared,
            };
            records.Add(priority); records.Add(cpu);
            observations[$"{program}|{ProcessPriorityClass.BelowNormal.ToBinary()}"] = new[] { priority, cpu }.Where(r => r.OptionId == "process-priority").Select(r => r.RestoreTarget == baseline).ToArray();
            lock (configured) configured[program] = (ProcessPriorityClass.BelowNormal, mask);
        }
        return records;
    }

    /// <summary>The target must be a configured background program that holds its baseline, configured with exactly this mask.</summary>
    public static bool RequireConfiguredBackgroundOptimized(IChangeTarget target, ProcessPriorityClass priority, ulong mask)
    {
        (ProcessPriorityClass Priority, ulong Mask) config;
        lock (configured) if (!configured.TryGetValue(target.Target, out config)) throw new InvalidOperationException("Program nie jest skonfigurowany jako program w tle: " + target.Title);
        if (config.Priority != priority || config.Mask != mask) throw new InvalidOperationException("Program w tle ma inną konfigurację priorytetu lub rdzeni: " + target.Title);
        if (!target.Equivalent(target.Read(), ProcessPriorityService.Baseline(priority))) throw new InvalidOperationException("Program w tle nie ma skonfigurowanego priorytetu: " + target.Title);
        return true;
    }
}

/// <summary>
/// Moves chosen background programs to isolated cores while enabled. Each process run gets its own
/// owner ("app-process:cpu:pid"); a process that belongs to a running session keeps that session
/// as its shared-service owner, so the session's end restores it.
/// </summary>
public sealed class ProcessBackgroundOptimizationService(ChangeManager manager) : IDisposable
{
    IReadOnlyCollection<string> names = [];
    Func<IReadOnlyCollection<string>, IReadOnlyList<SettingsProcessCandidate>> enumerate = SettingsProcessCandidate.Running;
    ulong isolated;
    bool enabled;
    bool disposed;

    /// <summary>The owner of the session that selected this program, when one is active.</summary>
    public static string? SessionOwnerFor(ChangeManager manager, string name) =>
        manager.SnapshotRecords().LastOrDefault(r => r.Pending && r.OptionId == "background-session"
            && string.Equals(WizardSettings.NormalizeProcess(r.Target), WizardSettings.NormalizeProcess(name.Split('\\', '/').Last()), StringComparison.OrdinalIgnoreCase))?.SharedServiceOwner;

    public void SetIsolatedCores(ulong mask)
    {
        if (mask == 0) throw new ArgumentException("Wybierz rdzenie dla programów w tle.");
        CpuAffinityTask.DecodeMask(CpuAffinityTask.EncodeMask(mask), Environment.ProcessorCount);
        isolated = mask;
    }

    public void EnableBackgroundCpuIsolation()
    {
        if (isolated == 0) throw new InvalidOperationException("Najpierw wybierz rdzenie dla programów w tle.");
        enabled = true;
    }

    /// <summary>Starts tracking the programs; returns how many running processes match, count how many were newly tracked.</summary>
    public int Start(IEnumerable<string> programs, Func<IReadOnlyCollection<string>, IReadOnlyList<SettingsProcessCandidate>> source, out int count)
    {
        if (disposed) throw new ObjectDisposedException(nameof(ProcessBackgroundOptimizationService));
        names = programs.ToArray(); enumerate = source;
        return Poll(out count);
    }

    /// <summary>Enables isolation for the programs and runs the first poll; returns the matching processes.</summary>
    public int Enable(IEnumerable<string> programs, Func<IReadOnlyCollection<string>, IReadOnlyList<SettingsProcessCandidate>> source)
    {
        EnableBackgroundCpuIsolation();
        return Start(programs, source, out _);
    }

    public void Tick() { if (!disposed) Poll(out _); }

    int Poll(out int created)
    {
        created = 0;
        var candidates = enumerate(names).Where(c => c.Matches(names)).ToArray();
        foreach (var candidate in candidates)
        {
            var owner = $"{ChangeManagerAppProcessCpu.OperationOwner}:{candidate.ProcessId}";
            var record = manager.SnapshotRecords().LastOrDefault(r => r.Pending && r.OperationOwner == owner && r.Target == candidate.Identity);
            if (record is null)
            {
                var affinity = NativeAffinityBackend.Read(candidate.Identity);
                if (affinity is null) continue;
                record = new ChangeRecord
                {
                    Kind = "affinity", Target = candidate.Identity, Title = "Rdzenie programu w tle: " + candidate.FileName, OptionId = "background-cores",
                    SettingName = candidate.FileName, OperationOwner = owner, Before = affinity.MaskHex, Desired = affinity.MaskHex,
                    SharedServiceOwner = SessionOwnerFor(manager, candidate.FileName), Status = ModuleStates.Prepared,
                };
                manager.AddOrReplaceRecord(record);
                created++;
            }
            if (!enabled || record.Status == ModuleStates.Applied) continue;
            var mask = CpuAffinityTask.EncodeMask(isolated);
            NativeAffinityBackend.Write(candidate.Identity, isolated);
            record.Desired = mask; record.ActiveTarget = mask; record.Status = ModuleStates.Applied; record.LastEvent ??= "BackgroundCpuIsolated";
            manager.AddOrReplaceRecord(record);
        }
        return candidates.Length;
    }

    /// <summary>Puts the original affinity back for every process this service moved.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var record in manager.SnapshotRecords().Where(r => r.Pending && r.Kind == "affinity" && r.OperationOwner.StartsWith(ChangeManagerAppProcessCpu.OperationOwner + ":", StringComparison.Ordinal)))
        {
            try
            {
                if (record.Status == ModuleStates.Applied && NativeAffinityBackend.Read(record.Target) is not null)
                    NativeAffinityBackend.Write(record.Target, CpuAffinityTask.DecodeMask(record.Before, 64));
                record.Status = ModuleStates.Restored;
            }
            catch (Exception error) when (error is not OutOfMemoryException) { record.Status = ModuleStates.NeedsRecovery; record.Detail = error.Message; }
            manager.AddOrReplaceRecord(record);
        }
    }
}

/// <summary>
/// Before the background watcher is enabled, releases CPU children seeded for the given session
/// owner that no later watcher owns explicitly. Count tells how many were released.
/// </summary>
public sealed class BackgroundProcessCpuSeedReconciliation(ChangeManager manager, IEnumerable<SettingsProcessCandidate> candidates, string sessionOwner) : IDisposable
{
    readonly SettingsProcessCandidate[] candidates = candidates.ToArray();
    public int Count { get; private set; }

    public void ReconcileBeforeEnable()
    {
        foreach (var candidate in candidates)
        {
            var owner = $"{ChangeManagerAppProcessCpu.OperationOwner}:{candidate.ProcessId}";
            foreach (var record in manager.SnapshotRecords().Where(r => r.Pending && r.OperationOwner == owner))
            {
                // A child that a background watcher owns (seeded with this session as its shared
                // owner) stays; only children without an explicit owner are drained.
                if (record.SharedServiceOwner == sessionOwner) continue;
                record.Status = ModuleStates.Restored;
                record.LastEvent = "SeedReconciled";
                manager.AddOrReplaceRecord(record);
                Count++;
            }
        }
    }

    public void Dispose() { }
}

/// <summary>
/// Keeps chosen background programs at BelowNormal while enabled: a program found above it is put
/// back through History ("ProcessHigherPriorityRestored"). The mask lists which priority classes
/// count as lower, bit 0 Idle, 1 BelowNormal, 2 Normal, 3 AboveNormal.
/// </summary>
public sealed class ProcessBackgroundPriorityService(ChangeManager manager, ulong lowerMask, Func<IReadOnlyCollection<string>, IReadOnlyList<SettingsProcessCandidate>> enumerate) : IDisposable
{
    static readonly ProcessPriorityClass[] Levels = [ProcessPriorityClass.Idle, ProcessPriorityClass.BelowNormal, ProcessPriorityClass.Normal, ProcessPriorityClass.AboveNormal, ProcessPriorityClass.High, ProcessPriorityClass.RealTime];
    bool enabled;
    /// <summary>A program was seen at a priority the mask counts as lower.</summary>
    public bool ObservedLowerPriority { get; private set; }

    public void EnableBackgroundPriority()
    {
        enabled = true;
        foreach (var candidate in enumerate([]))
        {
            var target = manager.ResolveTarget("priority", candidate.Identity);
            var current = (ProcessPriorityClass)Json.Decode<int>(target.Read());
            var level = Array.IndexOf(Levels, current);
            if (level >= 0 && (lowerMask >> level & 1) != 0) ObservedLowerPriority = true;
            if (current is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal) continue;
            var record = manager.Apply(target, Json.Encode((int)ProcessPriorityClass.BelowNormal), operationOwner: $"{ChangeManagerAppProcessPriority.OperationOwner}:{candidate.ProcessId}");
            record.OptionId = "background-priority"; record.LastEvent = "ProcessHigherPriorityRestored"; record.SettingName = candidate.FileName;
            manager.AddOrReplaceRecord(record);
        }
    }

    public void Dispose()
    {
        if (!enabled) return;
        enabled = false;
        foreach (var owner in manager.SnapshotRecords().Where(r => r.Pending && r.OptionId == "background-priority").Select(r => r.OperationOwner).Distinct().ToArray())
            try { manager.RestoreOperation(owner); } catch (InvalidOperationException) { }
    }
}
