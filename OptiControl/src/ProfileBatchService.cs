using System.Text;

namespace OptiControl;

/// <summary>
/// Id is the journaled batch that now holds the profile's state: this batch, or after a clean
/// compensation the earlier batch it revived (Guid.Empty when there is none). Compensated means the
/// rollback ran; CompensationError lists what it could not put back. NetworkUnknowns: a network
/// throttling write failed, and Windows reads that value only at boot.
/// </summary>
public sealed record ProfileApplyReport(Guid Id, bool Success, IReadOnlyList<BatchStep> Changes, string Detail,
    bool Compensated = false, string? CompensationError = null, bool NetworkUnknowns = false, UndoOperation? Operation = null);

/// <summary>
/// Applies an approved profile plan as one journaled batch. Nothing is written before the journal
/// holds every value's prior state; a failing step rolls back every step reached so far, itself
/// included, in exact reverse.
/// </summary>
public sealed class ProfileBatchService(string store, IProfileBatchSource source, string tier = "Custom", bool haltOnFailure = false, bool apply = true)
{
    readonly UndoStore journal = new(store);
    public Guid Id { get; } = Guid.NewGuid();

    public Task<ProfileApplyReport> ApplyAsync(IReadOnlyList<ProfileChange> selections) => Task.Run(() => Stage(selections));

    /// <summary>
    /// Checks the plan against the machine, re-reads everything just before writing and compares it
    /// byte for byte with the approved snapshot; with apply it then runs the batch.
    /// </summary>
    public ProfileApplyReport Stage(IReadOnlyList<ProfileChange> selections)
    {
        // The profile writes the current user's HKCU; elevated, that may be another account's hive.
        if (!source.NonAdmin) throw new InvalidOperationException("Profil zapisuje ustawienia bieżącego użytkownika. Uruchom OptiControl bez uprawnień administratora.");
        var plan = selections.Where(change => !ProfileKit.Catalog.Any(step => step.Tiers.Contains(tier)) || change.Step.Tiers.Contains(tier)).ToList();
        if (plan.Count == 0) throw new ArgumentException("Plan profilu jest pusty.");
        if (apply && journal.Load().FirstOrDefault(operation => operation.NeedsRecovery) is { } open)
            throw new InvalidOperationException($"Najpierw dokończ cofanie wcześniejszej partii ({open.Tier}) w Historii.");
        var steps = plan.Select(change => change.Step).Distinct().ToList();
        var approved = Snapshot(steps, plan, out var reads);
        var stale = plan.FirstOrDefault(change => reads[change.Target] != change.Before);
        if (stale is not null) return new(Guid.Empty, false, [], "Stan zmienił się od podglądu: " + stale.Step.Title + ". Otwórz podgląd ponownie.");
        var operation = Journal(steps, plan, reads);
        // The final read before any write must give exactly the approved bytes.
        if (!Snapshot(steps, plan, out _).SequenceEqual(approved)) throw new InvalidOperationException("Stan zmienił się między zatwierdzeniem a zapisem. Nie zapisano niczego.");
        if (!apply) return new(Guid.Empty, true, [], "Podgląd gotowy; nic nie zapisano.", Operation: operation);
        return Run(operation);
    }

    byte[] Snapshot(List<ProfileStep> steps, List<ProfileChange> plan, out Dictionary<BatchStep, string> reads)
    {
        reads = plan.Select(change => change.Target).Distinct().ToDictionary(target => target, source.Read);
        var text = new StringBuilder();
        foreach (var pair in reads) text.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
        foreach (var value in steps.SelectMany(step => step.RegistryValues)) text.Append(value.Key).Append('\\').Append(value.Name).Append('=').Append(BatchTargets.ReadRaw(source, value.Hive, value.Path, value.Name)).Append('\n');
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    UndoOperation Journal(List<ProfileStep> steps, List<ProfileChange> plan, Dictionary<BatchStep, string> reads)
    {
        var operation = new UndoOperation { Id = Id, Tier = tier, Status = UndoStatus.Pending };
        foreach (var step in steps)
        {
            foreach (var change in plan.Where(change => change.Step == step))
                operation.Steps.Add(new() { Index = operation.Steps.Count, Step = change.Target, Kind = ProfileKit.KindOf(change.Target), Service = step.Type.Name, Before = reads[change.Target], After = ProfileKit.KindOf(change.Target) == ProfileTargetKind.Reference ? reads[change.Target] : change.Desired });
            foreach (var value in step.RegistryValues)
                operation.Steps.Add(new() { Index = operation.Steps.Count, Step = step.Targets[0], Kind = ProfileTargetKind.Durable, Service = step.Type.Name, Hive = value.Hive, Path = value.Path, Key = value.Key, Name = value.Name,
                    Before = BatchTargets.ReadRaw(source, value.Hive, value.Path, value.Name), After = BatchTargets.Raw(value.RegistryType, value.Desired) });
        }
        foreach (var step in operation.Steps) step.OperationId = Id;
        return operation;
    }

    ProfileApplyReport Run(UndoOperation operation)
    {
        // The batch is journaled in full before its first write; a pending earlier batch is handed
        // over to it, with the hand-over journaled in the earlier one.
        var predecessor = journal.Load().LastOrDefault(item => item.Status == UndoStatus.Pending);
        operation.Sequence = journal.NextSequence(); operation.PredecessorId = predecessor?.Id;
        journal.Save(operation);
        if (predecessor is not null)
        {
            predecessor.Status = UndoStatus.Superseded; predecessor.SupersededBy = operation.Id;
            var handOver = new UndoStep { OperationId = predecessor.Id, Index = predecessor.Steps.Max(step => step.Index) + 1, Step = BatchStep.SupersededByLaterBatch, Kind = ProfileTargetKind.Reference, Status = UndoStepStatus.Unknown, Detail = "Wartości przejęła późniejsza partia " + operation.Id };
            predecessor.Steps.Add(handOver);
            journal.Save(predecessor);
        }
        var groups = operation.Steps.GroupBy(step => step.Service).Select(group => group.ToList()).ToList();
        var networkUnknown = false;
        for (var index = 0; index < groups.Count; index++)
            foreach (var step in groups[index])
            {
                try { BatchTargets.Apply(source, step); step.Status = UndoStepStatus.Succeeded; step.Detail = "Zapisano i sprawdzono ponownym odczytem."; journal.SaveStep(step); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    step.Status = UndoStepStatus.Failed; step.Detail = exception.Message; journal.SaveStep(step);
                    networkUnknown |= step.Step == BatchStep.NetworkThrottling && step.Key is null;
                    var failure = $"{step.Step}: {exception.Message}";
                    if (haltOnFailure) return new(operation.Id, false, Applied(operation), "Profil zatrzymany na błędzie; wykonane kroki czekają w Historii. " + failure, NetworkUnknowns: networkUnknown, Operation: operation);
                    return Compensate(operation, groups.Take(index + 1).SelectMany(group => group).Reverse().ToList(), predecessor, failure, networkUnknown);
                }
            }
        return new(operation.Id, true, Applied(operation), "Zastosowano profil.", Operation: operation);
    }

    static List<BatchStep> Applied(UndoOperation operation) => operation.Steps.Where(step => step.Status == UndoStepStatus.Succeeded && step.Key is null && step.Kind != ProfileTargetKind.Reference).Select(step => step.Step).ToList();

    ProfileApplyReport Compensate(UndoOperation operation, List<UndoStep> reverse, UndoOperation? predecessor, string failure, bool networkUnknown)
    {
        var errors = new List<string>();
        foreach (var step in reverse)
        {
            var error = BatchTargets.Restore(source, step);
            if (error is not null) { errors.Add($"{step.Step}: {error}"); networkUnknown |= step.Step == BatchStep.NetworkThrottling && step.Key is null; }
            journal.SaveStep(step);
        }
        if (errors.Count == 0)
        {
            // Nothing of this batch is left applied: it leaves the journal, and the batch it had
            // taken over is pending again.
            journal.Delete(operation.Id);
            if (predecessor is not null) Revive(journal, predecessor.Id, operation.Id);
            return new(predecessor?.Id ?? Guid.Empty, false, [], "Profil nie został zastosowany; cofnięto wykonane kroki. " + failure, true, NetworkUnknowns: networkUnknown);
        }
        journal.Save(operation);
        return new(operation.Id, false, Applied(operation), "Profil przerwany. Nie udało się cofnąć wszystkich kroków; sprawdź Historię. " + failure, true, string.Join("; ", errors), networkUnknown, operation);
    }

    /// <summary>Makes the batch that a later one had taken over pending again.</summary>
    internal static void Revive(UndoStore journal, Guid predecessorId, Guid laterId)
    {
        if (journal.Find(predecessorId) is not { Status: UndoStatus.Superseded } predecessor || predecessor.SupersededBy != laterId) return;
        foreach (var step in predecessor.Steps.Where(step => step.Step == BatchStep.SupersededByLaterBatch).ToList()) journal.RemoveStep(predecessor, step);
        predecessor.Status = UndoStatus.Pending; predecessor.SupersededBy = null;
        journal.Save(predecessor);
    }
}

/// <summary>
/// How one journaled value is written and put back, shared by the batch's rollback and UndoManager.
/// </summary>
static class BatchTargets
{
    public static string Raw(int type, byte[] bytes) => type + ":" + Convert.ToHexString(bytes);
    static string? Raw(RegistryValueState? state) => state is null ? null : Raw(state.RegistryType, state.Bytes);

    public static string? ReadRaw(IProfileBatchSource source, Microsoft.Win32.RegistryHive hive, string? path, string name)
        => ReadRaw(Reader(source, hive, path), name);
    static string? ReadRaw(RegistrySubtreeReader reader, string name) => reader.TryRead(null, name, out var state) ? Raw(state) : null;
    static RegistrySubtreeReader Reader(IProfileBatchSource source, Microsoft.Win32.RegistryHive hive, string? path)
        => path is null ? source.CreateRegistryReader(hive) : source.CreateRegistryReader(hive, path);

    static void Commit(IProfileBatchSource source, RegistrySubtreeReader reader, UndoStep step, string? state)
    {
        RegistryEntryWrite write = state is null ? new(step.Key!, step.Name!, 0, null)
            : new(step.Key!, step.Name!, int.Parse(state.Substring(0, state.IndexOf(':'))), Convert.FromHexString(state.Substring(state.IndexOf(':') + 1)));
        var commit = source.Registry.TryTransact(reader.BaselineToken, [write], default);
        if (!commit.Committed) throw new IOException(commit.Error);
        if (ReadRaw(source, step.Hive, step.Path, step.Name!) != state) throw new IOException("Odczyt kontrolny rejestru nie potwierdził zapisu.");
    }

    public static void Apply(IProfileBatchSource source, UndoStep step)
    {
        if (step.Key is not null)
        {
            var reader = Reader(source, step.Hive, step.Path);
            if (ReadRaw(reader, step.Name!) != step.Before) throw new InvalidOperationException("Wartość rejestru zmieniła się od zapisania dziennika.");
            // A value of another type than the one the step writes (e.g. a custom type 69) is not
            // overwritten: the step fails and the batch rolls back.
            if (step.Before is { } before && before.Substring(0, before.IndexOf(':')) != step.After!.Substring(0, step.After.IndexOf(':')))
                throw new InvalidOperationException("Wartość rejestru ma inny typ niż zapisywany; nie nadpisano jej.");
            Commit(source, reader, step, step.After);
            return;
        }
        if (step.Kind == ProfileTargetKind.Reference)
        {
            if (source.Read(step.Step) != step.Before) throw new InvalidOperationException("Wartość odniesienia zmieniła się od zapisania dziennika.");
            return;
        }
        source.Write(step.Step, step.After!, restore: false);
        if (source.Read(step.Step) != step.After) throw new IOException("Odczyt kontrolny nie potwierdził ustawienia.");
    }

    /// <summary>
    /// Puts the journaled prior state back exactly, also when it looks unchanged, unless the value
    /// now holds something this batch never wrote: that outside change is left alone and the step
    /// becomes Unknown. Returns null when the step is restored, else what went wrong.
    /// </summary>
    public static string? Restore(IProfileBatchSource source, UndoStep step)
    {
        if (step.Status is UndoStepStatus.Restored or UndoStepStatus.Acknowledged) return null;
        try
        {
            if (step.Key is not null)
            {
                var reader = Reader(source, step.Hive, step.Path);
                var current = ReadRaw(reader, step.Name!);
                if (current != step.After && current != step.Before) return Unknown(step);
                Commit(source, reader, step, step.Before);
            }
            else if (step.Kind == ProfileTargetKind.Reference)
            {
                if (source.Read(step.Step) != step.Before) return Unknown(step);
            }
            else if (step.Kind == ProfileTargetKind.Runtime && step.Before == ProfileKit.RuntimeIdle) source.Release(step.Step);
            else
            {
                var current = source.Read(step.Step);
                if (current != step.After && current != step.Before) return Unknown(step);
                source.Write(step.Step, step.Before!, restore: true);
                if (source.Read(step.Step) != step.Before) throw new IOException("Nie potwierdzono przywrócenia.");
            }
            step.Status = UndoStepStatus.Restored; step.Detail = "Przywrócono i sprawdzono poprzedni stan.";
            return null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            step.Detail = "Cofnięcie nie powiodło się: " + exception.Message;
            return exception.Message;
        }
    }

    static string Unknown(UndoStep step)
    {
        step.Status = UndoStepStatus.Unknown; step.Detail = "Wartość zmieniono poza OptiControl; nie nadpisano jej.";
        return step.Detail;
    }
}
