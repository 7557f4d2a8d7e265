namespace OptiControl;

/// <summary>
/// The records one owner created in one operation, and the state of that operation
/// (ModuleStates.Prepared, Applied, RolledBack, Restored or NeedsRecovery).
/// </summary>
public class ChangeState(string owner, List<ChangeRecord> records)
{
    public string Owner { get; } = owner;
    public string Status { get; set; } = ModuleStates.StatusOf(records);
    public List<ChangeRecord> Records { get; set; } = records;
}

/// <summary>The change state of one wizard module or feature owner.</summary>
public sealed class ModuleState : ChangeState
{
    public ModuleState(string owner) : base(owner, []) { }
    /// <summary>Records of planned changes that are not applied yet; each keeps its live target.</summary>
    public ModuleState(IEnumerable<PlannedChange> changes, string owner) : base(owner, Operations.Records(changes.ToList(), owner)) { }
    /// <summary>Records read back from History (or a journal) for this owner.</summary>
    public ModuleState(List<ChangeRecord> records, string owner) : base(owner, records) { }
}

/// <summary>Statuses, owners and history checks of wizard modules.</summary>
public static class ModuleStates
{
    public const string Prepared = "Prepared";
    public const string Applied = "Applied";
    public const string NeedsRecovery = "NeedsRecovery";
    public const string Superseded = "Superseded";
    public const string Restored = "Restored";
    public const string RolledBack = "RolledBack";
    static readonly HashSet<string> Statuses = new(StringComparer.Ordinal) { Prepared, Applied, NeedsRecovery, Superseded, Restored, RolledBack };

    /// <summary>Owner of the active power scheme; one scheme change at a time across all modules.</summary>
    public const string PowerSchemeOwner = "power";
    public const string SharedServiceOwner = WizardProfileService.SharedServiceOwner;

    /// <summary>
    /// Options the session and runtime code carries out beyond the page catalogue
    /// (WizardCatalog.Options): display refresh, the rising-load benchmark, process priority and
    /// unregistering the startup entry after a session.
    /// </summary>
    public static readonly IReadOnlyCollection<string> RuntimeOptions = new[] { "display-refresh", "rising-load", "processor-priority", "unregister-after" };
    public static bool KnownOption(string id) =>
        WizardCatalog.Options.Any(option => option.Id == id) || RuntimeOptions.Contains(id, StringComparer.Ordinal);

    /// <summary>Name of one guide result, as the report of differing installations shows it.</summary>
    public static string GuideResultName(int pages) => $"przewodnik z {pages} stronami";

    public static string StatusOf(IReadOnlyCollection<ChangeRecord> records) =>
        records.Count == 0 ? Prepared
        : records.Any(r => r.Status == NeedsRecovery) ? NeedsRecovery
        : records.All(r => r.Status is Restored or Superseded) ? Restored
        : records.Any(r => r.Status == Applied) ? Applied
        : records.All(r => r.Status is RolledBack or Restored) ? RolledBack
        : Prepared;

    static bool Blocking(ChangeRecord record) => record.Status is Prepared or Applied or NeedsRecovery;

    /// <summary>True for the owner itself and any owner in its namespace ("owner:...").</summary>
    public static bool OwnedBy(string? recordOwner, string owner) =>
        !string.IsNullOrEmpty(owner) && (recordOwner == owner || (recordOwner ?? "").StartsWith(owner + ":", StringComparison.Ordinal));

    public static void EnsureNoPendingHistory(string module, IReadOnlyList<ChangeRecord> records, string owner) =>
        EnsureNoPendingHistory(module, records, new[] { owner });

    /// <summary>
    /// Refuses a start while history is unresolved: a pending record without an owner (its origin
    /// is unclear), a pending record of one of the given owners or their namespaces, or a pending
    /// record of the shared services, which every module uses.
    /// </summary>
    public static void EnsureNoPendingHistory(string module, IReadOnlyList<ChangeRecord> records, IEnumerable<string> owners)
    {
        var list = owners.ToArray();
        var blocking = records.FirstOrDefault(r => Blocking(r) && (string.IsNullOrEmpty(r.OperationOwner)
            || list.Any(owner => OwnedBy(r.OperationOwner, owner)) || OwnedBy(r.OperationOwner, SharedServiceOwner)));
        if (blocking is not null)
            throw new InvalidOperationException($"Moduł {module}: najpierw rozstrzygnij wcześniejszą zmianę w Historii ({blocking.Status}): {blocking.Title}\n{ChangeOwners.ChangedBy(blocking)}");
    }

    /// <summary>Whether pending history of this option can be attributed to a stable owner.</summary>
    public static bool PendingHistoryOwnerExists(string option, IEnumerable<string> knownOwners) =>
        WizardProfileService.StableOwners(option).Length > 0 || knownOwners.Contains(option, StringComparer.Ordinal);

    /// <summary>
    /// A record must have a known status, a power record must belong to the power-scheme owner,
    /// and a claimed owner must be the record's owner or its namespace.
    /// </summary>
    public static void EnsureHistoryIntegrity(ChangeRecord record, string? claimedOwner = null)
    {
        if (!Statuses.Contains(record.Status)) throw new InvalidDataException("Nieznany stan wpisu Historii: " + record.Status);
        if (record.SchemeBefore is not null && record.OperationOwner is not (PowerSchemeOwner or ChangeService.ExistingPowerPlanOwner))
            throw new InvalidDataException("Wpis planu zasilania należy do innego właściciela: " + record.OperationOwner);
        if (claimedOwner is not null && !OwnedBy(record.OperationOwner, claimedOwner))
            throw new InvalidDataException($"Właściciel {claimedOwner} nie zgadza się z wpisem Historii ({record.OperationOwner}).");
    }

    /// <summary>
    /// Restoring needs the original state; without a known identity of the target the record
    /// must also name its kind and target.
    /// </summary>
    public static void EnsureTargetMetadata(ChangeRecord record, bool identityKnown)
    {
        if (!identityKnown && (string.IsNullOrEmpty(record.Kind) || string.IsNullOrEmpty(record.Target)))
            throw new InvalidDataException("Wpis Historii nie zawiera tożsamości zmienionego elementu.");
        if (string.IsNullOrEmpty(record.Before) && string.IsNullOrEmpty(record.TargetBefore))
            throw new InvalidDataException("Wpis Historii nie zawiera stanu sprzed zmiany.");
    }

    /// <summary>
    /// What a restore of this record may do now: "restore" (the target still holds the owner's
    /// value), "restored" (it is back at its original), "skip-foreign" (someone else changed it),
    /// "skip-owner" (another owner's record) or "skip-retired" (not restorable). The flag tells
    /// whether owned recovery can be offered.
    /// </summary>
    public static (string, bool) OwnedCompensationDecision(ChangeRecord record, string owner, bool readCurrent)
    {
        if (!OwnedBy(record.OperationOwner, owner)) return ("skip-owner", false);
        if (!record.CanRestore) return ("skip-retired", false);
        if (!readCurrent) return ("restore", true);
        var target = Operations.TargetOf(record);
        var current = target.Read();
        if (target.Equivalent(current, Operations.RestoreValue(record, target))) return ("restored", false);
        return target.Equivalent(current, record.Desired) ? ("restore", true) : ("skip-foreign", false);
    }

    /// <summary>
    /// After a failed apply, every record must be compensated (RolledBack or Restored), belong to
    /// one of the owners, and every batch must be complete, so a journal with a missing entry is
    /// never taken for a finished compensation.
    /// </summary>
    public static void EnsureCompleteCompensation(ChangeState state, IReadOnlyCollection<string> owners, string reason)
    {
        foreach (var record in state.Records)
        {
            if (!owners.Any(owner => OwnedBy(record.OperationOwner, owner)))
                throw new InvalidOperationException($"{reason}: wpis {record.Title} należy do innego właściciela ({record.OperationOwner}).");
            if (record.Status is not (RolledBack or Restored))
                throw new InvalidOperationException($"{reason}: wpis {record.Title} nie został skompensowany ({record.Status}).");
        }
        foreach (var batch in state.Records.Where(r => r.BatchId is not null).GroupBy(r => r.BatchId))
        {
            var size = batch.Select(r => r.BatchSize).Distinct().SingleOrDefault();
            var indexes = batch.Select(r => r.BatchIndex).Distinct().Count();
            if (size is null || batch.Count() != size || indexes != size)
                throw new InvalidOperationException($"{reason}: dziennik partii jest niepełny ({batch.Count()} z {size?.ToString() ?? "?"} wpisów).");
        }
    }
}
