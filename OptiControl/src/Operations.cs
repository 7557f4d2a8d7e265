namespace OptiControl;

/// <summary>
/// A target that takes part in owned operations: it carries the owner that claimed it, the
/// largest batch it accepts, a fixed original state when one is known (restores go back to it),
/// and the state a catalogue option sets when the plan leaves the desired state open.
/// </summary>
public interface IOwnedChangeTarget : IChangeTarget
{
    string? StateOwner { get; set; }
    int BatchSupport { get; }
    string? KnownOriginalState { get; }
    string? OptimizedState { get; }
}

public sealed class OperationResult
{
    public bool Ok { get; set; } = true;
    public List<string> Messages { get; } = [];
}

/// <summary>
/// Applies a list of changes under one owner in two phases (claim every target, then write) and
/// restores only what that owner still holds.
/// </summary>
public static class Operations
{
    internal static IChangeTarget TargetOf(ChangeRecord record) => record.LiveTarget ?? Platform.TargetFor(record);

    /// <summary>A known fixed original wins over the observed Before; a record may name its own restore state.</summary>
    internal static string RestoreValue(ChangeRecord record, IChangeTarget target) =>
        (target as IOwnedChangeTarget)?.KnownOriginalState ?? record.RestoreTarget ?? record.Before;

    internal static List<ChangeRecord> Records(IReadOnlyList<PlannedChange> changes, string owner)
    {
        var batch = Guid.NewGuid();
        return changes.Select((change, index) =>
        {
            var target = change.Target;
            var desired = change.Desired ?? (target as IOwnedChangeTarget)?.OptimizedState
                ?? throw new ArgumentException("Zmiana nie określa stanu docelowego: " + target.Title);
            return new ChangeRecord
            {
                Kind = target.Kind, Target = target.Target, Title = target.Title,
                Before = change.Before ?? target.Read(), Desired = desired, PreviousRecordId = change.PreviousId,
                Detail = string.IsNullOrEmpty(change.Effect) ? "Zapisano stan przed zmianą." : change.Effect,
                OperationOwner = owner, BatchId = batch, BatchSize = changes.Count, BatchIndex = index,
                TargetConfirmation = ChangeService.TargetWriteConfirmationDefault, TargetConfirmationTarget = target.Target,
                LiveTarget = target,
            };
        }).ToList();
    }

    /// <summary>
    /// Claims every target for the owner (running each change's setup callback after the claim),
    /// then writes in batches no larger than the targets accept, confirming each write by a read.
    /// A failure compensates the written prefix newest first and marks every record RolledBack.
    /// A two-phase plan (changes with a setup callback) returns that journaled state; a plain plan
    /// throws after compensating. An empty plan is refused, so no empty owner record can remain.
    /// </summary>
    public static ModuleState Apply(IEnumerable<PlannedChange> changes, string owner)
    {
        if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("Brak właściciela operacji.");
        var list = changes.ToList();
        if (list.Count == 0) throw new ArgumentException("Pusta lista zmian. Nie utworzono wpisu właściciela " + owner + ".");
        var state = new ModuleState(owner) { Records = Records(list, owner) };
        foreach (var record in state.Records) record.LiveTarget!.Validate(record.Desired);
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].Target is IOwnedChangeTarget owned) owned.StateOwner = owner;
            list[i].SetupOwner?.Invoke();
        }
        var size = list.Select(c => (c.Target as IOwnedChangeTarget)?.BatchSupport ?? 0).Where(n => n > 0).DefaultIfEmpty(list.Count).Min();
        var written = new List<ChangeRecord>();
        try
        {
            foreach (var chunk in state.Records.Select((record, index) => (record, index)).GroupBy(x => x.index / size))
            {
                foreach (var (record, _) in chunk)
                {
                    var target = record.LiveTarget!;
                    if (!target.Equivalent(target.Read(), record.Before)) throw new InvalidOperationException("Stan zmienił się od podglądu: " + record.Title);
                    written.Add(record);
                    target.Write(record.Desired);
                    var observed = target.Read();
                    if (!target.Equivalent(observed, record.Desired)) throw new IOException("Odczyt kontrolny nie potwierdził zapisu: " + record.Title);
                    record.ObservedTarget = observed;
                    record.Status = ModuleStates.Applied;
                    record.Detail = "Zastosowano i sprawdzono odczytem.";
                }
            }
            state.Status = ModuleStates.Applied;
            return state;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            var failures = new List<string>();
            foreach (var record in written.AsEnumerable().Reverse())
            {
                var target = record.LiveTarget!;
                try
                {
                    var current = target.Read();
                    if (target.Equivalent(current, record.Before)) continue;
                    if (!target.Equivalent(current, record.Desired)) { failures.Add(record.Title + ": wartość zmieniona poza operacją"); continue; }
                    target.Write(record.Before);
                    if (!target.Equivalent(target.Read(), record.Before)) failures.Add(record.Title + ": odczyt po cofnięciu się nie zgadza");
                }
                catch (Exception restoreError) when (restoreError is not OutOfMemoryException) { failures.Add(record.Title + ": " + restoreError.Message); }
            }
            // Completed, failed and unstarted records end in one status, and each keeps its own
            // confirmation policy while its observed state is refreshed.
            foreach (var record in state.Records)
            {
                var failed = failures.Any(f => f.StartsWith(record.Title + ":", StringComparison.Ordinal));
                record.Status = failed ? ModuleStates.NeedsRecovery : ModuleStates.RolledBack;
                record.Detail = "Operacja przerwana: " + error.Message;
                try { record.ObservedTarget = record.LiveTarget!.Read(); } catch (Exception readError) when (readError is not OutOfMemoryException) { }
            }
            state.Status = failures.Count == 0 ? ModuleStates.RolledBack : ModuleStates.NeedsRecovery;
            if (failures.Count == 0 && list.Any(c => c.SetupOwner is not null)) return state;
            throw new InvalidOperationException(failures.Count == 0
                ? "Operacja nie została zastosowana; cofnięto wykonane kroki. " + error.Message
                : "Operacja przerwana. Nie udało się cofnąć wszystkich kroków: " + string.Join("; ", failures), error);
        }
    }

    /// <summary>
    /// Restores the owner's records newest first. A target already back at its original is only
    /// marked; one that still holds the owner's value is written back and checked; one changed by
    /// someone else is skipped with an explicit conflict message. Other owners' records are left
    /// alone, and a repeated restore writes nothing.
    /// </summary>
    public static OperationResult Restore(ChangeState state, string owner)
    {
        var result = new OperationResult();
        foreach (var record in state.Records.AsEnumerable().Reverse())
        {
            if (!ModuleStates.OwnedBy(record.OperationOwner, owner)) continue;
            try
            {
                var (decision, _) = ModuleStates.OwnedCompensationDecision(record, owner, true);
                switch (decision)
                {
                    case "restored":
                        record.Status = ModuleStates.Restored;
                        break;
                    case "restore":
                        var target = TargetOf(record);
                        var original = RestoreValue(record, target);
                        target.Write(original);
                        var observed = target.Read();
                        if (!target.Equivalent(observed, original)) throw new IOException("Odczyt po przywróceniu się nie zgadza.");
                        record.ObservedTarget = observed;
                        record.Status = ModuleStates.Restored;
                        record.Detail = "Przywrócono i sprawdzono odczytem.";
                        result.Messages.Add("Przywrócono: " + record.Title);
                        break;
                    case "skip-retired":
                        result.Messages.Add("Pominięta: " + record.Title + " — wpis nie może już zostać cofnięty.");
                        break;
                    default:
                        result.Ok = false;
                        result.Messages.Add("Pominięta: " + record.Title + " — konflikt: wartość zmieniona poza właścicielem " + owner + ". Nie nadpisano jej.");
                        break;
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                result.Ok = false;
                record.Status = ModuleStates.NeedsRecovery;
                record.Detail = "Przywracanie nie powiodło się: " + error.Message;
                result.Messages.Add("Błąd: " + record.Title + " — " + error.Message);
            }
        }
        var owned = state.Records.Where(r => ModuleStates.OwnedBy(r.OperationOwner, owner)).ToArray();
        if (owned.Length > 0 && owned.All(r => r.Status is ModuleStates.Restored or ModuleStates.Superseded)) state.Status = ModuleStates.Restored;
        else if (owned.Any(r => r.Status == ModuleStates.NeedsRecovery)) state.Status = ModuleStates.NeedsRecovery;
        return result;
    }
}
