namespace OptiControl;

/// <summary>Runs wizard mutations one at a time across the process.</summary>
public static class WizardMutationGuard
{
    static readonly SemaphoreSlim gate = new(1, 1);
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Waits at most timeout (which must be positive) for the running mutation to finish, then runs this one.</summary>
    public static T Run<T>(Func<T> mutation, TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout), "Czas oczekiwania na inną zmianę kreatora musi być dodatni.");
        if (!gate.Wait(timeout)) throw new InvalidOperationException("Trwa inna zmiana kreatora. Spróbuj ponownie po jej zakończeniu.");
        try { return mutation(); }
        finally { gate.Release(); }
    }
}

/// <summary>
/// A wizard apply in progress: the owner and module, the reviewed plan, the options it prepares,
/// the records it created and the journal that keeps a copy of them.
/// </summary>
public sealed record WizardApplyResult(string Owner, string Module, IReadOnlyList<PlannedChange> Plan, IReadOnlyList<string>? PreparedOptions,
    IReadOnlyList<ChangeRecord> Records, string? Journal);

/// <summary>Checks the state of the rising-load benchmark records.</summary>
public static class RisingLoadService
{
    public const string OptionId = "rising-load";

    public static bool OperationalRecord(ChangeRecord record) => record.OptionId == OptionId;

    /// <summary>
    /// Every operational record must be applied and its target must still hold the applied state;
    /// returns those records as one state.
    /// </summary>
    public static ChangeState RequireOptimizationState(IEnumerable<ChangeRecord> records, WizardExecutionContext context)
    {
        var list = records.ToList();
        if (list.Count == 0) throw new InvalidOperationException("Brak aktywnych zmian testu narastającego obciążenia.");
        foreach (var record in list)
        {
            if (record.Status != ModuleStates.Applied) throw new InvalidOperationException($"Zmiana {record.Title} nie jest aktywna ({record.Status}).");
            var target = record.LiveTarget ?? context.Target(record.Kind, record.Target);
            if (!target.Equivalent(target.Read(), record.Desired)) throw new InvalidOperationException("Stan zmienił się poza testem: " + record.Title);
        }
        return new ModuleState(list, list[0].OperationOwner) { Status = ModuleStates.Applied };
    }
}

/// <summary>Shared services seeded for process handoffs (CPU isolation, foreground power, background priority).</summary>
public static class ProcessServiceSeeds
{
    static readonly HashSet<string> seeded = new(StringComparer.Ordinal);
    /// <summary>Seeds the service; true when it is seeded afterwards.</summary>
    public static bool Seed(string service) { lock (seeded) { seeded.Add(service); return true; } }
    public static bool IsSeeded(string service) { lock (seeded) return seeded.Contains(service); }
}
