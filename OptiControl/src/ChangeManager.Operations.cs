using System.Diagnostics;

namespace OptiControl;

/// <summary>A process priority found already changed, adopted so it can be restored: the priority to go back to and the one now set.</summary>
public sealed record ProcessKeyedPriorityRestore(ProcessIdentity Identity, ProcessPriorityClass Restore, ProcessPriorityClass Current, ProcessPriorityService.SelectionProvenance Provenance);

public sealed partial class ChangeManager : IDisposable
{
    /// <summary>Owner of the shared part of the running game session.</summary>
    public const string SessionOwner = ChangeOwners.GameSessionPrefix + "-global";

    string? temporaryDirectory;

    /// <summary>A manager over a private journal in a temporary folder, deleted on Dispose.</summary>
    public ChangeManager() : this(new ChangeStore(Path.Combine(Path.GetTempPath(), "OptiControl-changes-" + Guid.NewGuid().ToString("N"))))
        => temporaryDirectory = Store.DirectoryPath;

    /// <summary>A manager with this process's elevation and the History target factory.</summary>
    public ChangeManager(ChangeStore store) : this(store, () => Platform.IsAdmin, record => record.LiveTarget ?? Platform.TargetFor(record)) { }

    /// <summary>The journal's records (the live list; mutate it only under the manager's own methods or in fixtures).</summary>
    public List<ChangeRecord> Records => Store.Records;

    public void Dispose()
    {
        lock (mutationGate)
        {
            if (temporaryDirectory is null) return;
            try { Directory.Delete(temporaryDirectory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            temporaryDirectory = null;
        }
    }

    /// <summary>
    /// First phase of a two-phase apply: journals each change as Prepared (nothing is written),
    /// after the same validation, conflict and before-state checks as Apply.
    /// </summary>
    public IReadOnlyList<ChangeRecord> Prepare(IEnumerable<PlannedChange> changes, string operationOwner)
    {
        lock (mutationGate)
        {
            var list = changes.ToList();
            if (list.Count == 0) throw new ArgumentException("Brak zmian do przygotowania.");
            var batch = Guid.NewGuid();
            var created = new List<ChangeRecord>();
            foreach (var (change, index) in list.Select((c, i) => (c, i)))
            {
                var target = change.Target;
                target.Validate(change.Desired);
                if (target.RequiresAdmin && !isAdmin()) throw new InvalidOperationException("Ta operacja wymaga trybu administratora. Użyj przycisku u góry.");
                var conflicts = target.ConflictsWith.ToHashSet();
                var conflicting = Store.Records.Concat(created).FirstOrDefault(r => r.Pending && (r.Kind == target.Kind && r.Target == target.Target || conflicts.Contains((r.Kind, r.Target))));
                if (conflicting is not null) throw new InvalidOperationException("Najpierw cofnij wcześniejszą zmianę tego elementu w Historii: " + conflicting.Title + "\n" + ChangeOwners.ChangedBy(conflicting));
                var before = target.Read();
                if (change.Before is not null && !target.Equivalent(before, change.Before)) throw new InvalidOperationException("Stan zmienił się od podglądu: " + target.Title);
                created.Add(new ChangeRecord
                {
                    Kind = target.Kind, Target = target.Target, Title = target.Title, Before = before, Desired = change.Desired,
                    OperationOwner = operationOwner, BatchId = batch, BatchSize = list.Count, BatchIndex = index, Status = ModuleStates.Prepared,
                    Detail = "Przygotowano zmianę; stan sprzed zmiany zapisano przed zapisem.", LiveTarget = target,
                    TargetConfirmation = ChangeService.TargetWriteConfirmationDefault, TargetConfirmationTarget = target.Target,
                });
            }
            Store.Records.AddRange(created);
            Store.Save();
            return created;
        }
    }

    /// <summary>Replaces every Prepared record of the journal with the given prepared records (e.g. a journal being resumed).</summary>
    public void ReplacePreparedRecords(IEnumerable<ChangeRecord> records)
    {
        lock (mutationGate)
        {
            var list = records.ToList();
            if (list.Any(r => r.Status != ModuleStates.Prepared)) throw new ArgumentException("Zastąpić można tylko przygotowane wpisy.");
            Store.Records.RemoveAll(r => r.Status == ModuleStates.Prepared);
            Store.Records.AddRange(list);
            Store.Save();
        }
    }

    public void AddOrReplaceRecord(ChangeRecord record)
    {
        lock (mutationGate)
        {
            var index = Store.Records.FindIndex(r => r.Id == record.Id);
            if (index >= 0) Store.Records[index] = record; else Store.Records.Add(record);
            Store.Save();
        }
    }

    /// <summary>Restores what the owner still has pending; an owner without a name has nothing.</summary>
    public int RestoreOperation(string owner) => string.IsNullOrWhiteSpace(owner) ? 0 : RestoreOwned(owner);

    /// <summary>
    /// Notes the priority a tracked process was seen with on its pending priority records. The
    /// owner's own last event is kept; only records without one get "ProcessPriorityObserved".
    /// Returns whether the process has such a record.
    /// </summary>
    public bool RecordPriorityObservation(ProcessIdentity identity, ProcessPriorityClass observed)
    {
        lock (mutationGate)
        {
            var records = Store.Records.Where(r => r.Pending && r.Kind == "priority" && r.Target == identity.Key).ToArray();
            foreach (var record in records)
            {
                record.ObservedTarget = Json.Encode((int)observed);
                record.LastEvent ??= "ProcessPriorityObserved";
            }
            if (records.Length > 0) Store.Save();
            return records.Length > 0;
        }
    }

    /// <summary>
    /// Takes over a priority that was already changed: journals it as Applied, with the priority
    /// to restore as Before, so the usual restore puts it back. Refused while the process has a
    /// pending priority record.
    /// </summary>
    public bool AdoptExisting(ProcessKeyedPriorityRestore restore)
    {
        lock (mutationGate)
        {
            var target = restore.Identity.Key;
            if (Store.Records.Any(r => r.Pending && r.Kind == "priority" && r.Target == target)) return false;
            Store.Records.Add(new ChangeRecord
            {
                Kind = "priority", Target = target, Title = $"Priorytet procesu {restore.Identity.Name} (PID {restore.Identity.ProcessId})",
                Before = Json.Encode((int)restore.Restore), Desired = Json.Encode((int)restore.Current), Status = ModuleStates.Applied,
                OptionId = "process-priority", SettingName = restore.Identity.Name, LastEvent = "ProcessAdopted",
                Detail = "Przejęto istniejącą zmianę priorytetu (" + restore.Provenance + ").", RestoreTarget = Json.Encode((int)restore.Restore),
            });
            Store.Save();
            return true;
        }
    }
}

public sealed partial class ChangeManager
{
    /// <summary>
    /// Second phase of a two-phase apply: writes each Prepared record in order and confirms it by a
    /// read. A failure compensates the committed ones newest first and throws.
    /// </summary>
    public void CommitPrepared(IReadOnlyList<ChangeRecord> records)
    {
        lock (mutationGate)
        {
            var committed = new List<(ChangeRecord Record, IChangeTarget Target)>();
            try
            {
                foreach (var record in records)
                {
                    if (record.Status != ModuleStates.Prepared || !Store.Records.Contains(record)) throw new InvalidOperationException("Wpis nie jest przygotowany do zatwierdzenia: " + record.Title);
                    var target = factory(record);
                    if (target.RequiresAdmin && !isAdmin()) throw new InvalidOperationException("Ta operacja wymaga trybu administratora. Użyj przycisku u góry.");
                    if (!target.Equivalent(target.Read(), record.Before)) throw new InvalidOperationException("Stan zmienił się od przygotowania: " + record.Title);
                    committed.Add((record, target));
                    target.Write(record.Desired);
                    var observed = target.Read();
                    if (!target.Equivalent(observed, record.Desired)) throw new IOException("Odczyt kontrolny nie potwierdził zapisu: " + record.Title);
                    record.ObservedTarget = observed; record.Status = ModuleStates.Applied; record.Detail = "Zastosowano i sprawdzono odczytem.";
                    Store.Save();
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                var failures = new List<string>();
                foreach (var (record, target) in committed.AsEnumerable().Reverse())
                {
                    try
                    {
                        if (!target.Equivalent(target.Read(), record.Before)) target.Write(record.Before);
                        record.Status = ModuleStates.RolledBack;
                    }
                    catch (Exception restoreError) when (restoreError is not OutOfMemoryException) { record.Status = ModuleStates.NeedsRecovery; failures.Add(record.Title + ": " + restoreError.Message); }
                }
                foreach (var record in records.Where(r => r.Status == ModuleStates.Prepared)) record.Status = ModuleStates.RolledBack;
                Store.Save();
                throw new InvalidOperationException(failures.Count == 0 ? "Zmiany nie zostały zastosowane; cofnięto wykonane kroki. " + error.Message
                    : "Przerwano. Nie udało się cofnąć wszystkich kroków; sprawdź Historię. " + string.Join("; ", failures), error);
            }
        }
    }
}
