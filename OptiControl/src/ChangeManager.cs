/*
 * Records each change to an external setting in a persistent history, writes it, confirms it by
 * re-reading, and can later undo it back to the value it replaced. Every public entry point takes
 * one shared lock and hands off to a Core method, so the Core methods assume the lock is already
 * held. Nested calls, such as Restore from inside a batch, re-enter that same lock. ApplyCore
 * saves a change to the store before the target is written, and saves each outcome again
 * afterwards. Records for one target are chained through PreviousRecordId, and admin-only records
 * can carry a seal that is checked before they are undone with admin rights.
 */
namespace OptiControl;

public sealed partial class ChangeManager
{
    /// <summary>
    /// The factory turns a stored record into a live target; ResolveTarget shows it can be given a
    /// record holding just Kind and Target. When seal is null, no record is sealed and no seal is
    /// checked.
    /// </summary>
    readonly Func<bool> isAdmin; readonly Func<ChangeRecord, IChangeTarget> factory; readonly IRecordSeal? seal;
    public ChangeStore Store { get; }
    /// <summary>
    /// C# Monitor locks are reentrant, so Core methods that call the public Restore while holding
    /// this lock do not deadlock.
    /// </summary>
    readonly object mutationGate = new();
    public ChangeManager(ChangeStore store, Func<bool> admin, Func<ChangeRecord, IChangeTarget> targets, IRecordSeal? seal = null) { Store = store; isAdmin = admin; factory = targets; this.seal = seal; }
    /// <summary>
    /// Called from RestoreCore only just before an admin write-back. Non-admin targets, or a
    /// manager built without a seal, skip both checks.
    /// </summary>
    void RequireSeal(IChangeTarget target, ChangeRecord record)
    {
        if (seal is null || !target.RequiresAdmin) return;
        if (!seal.Verify(record))
            throw new InvalidDataException("Wpis Historii nie ma ważnej pieczęci administratora (mógł zostać zmieniony poza aplikacją). Nie przywrócono go z uprawnieniami administratora.");
        // An id in ClosedRecords means the record was already undone or rolled back, so reaching
        // here as pending means the store was edited. When ClosedRecords is null the comparison is
        // false and the check is skipped.
        if (ClosedRecords?.Contains(record.Id) == true)
            throw new InvalidDataException("Ten wpis Historii był już cofnięty, a ktoś oznaczył go ponownie jako otwarty poza aplikacją. Nie przywrócono go z uprawnieniami administratora.");
    }
    public IClosedRecords? ClosedRecords { get; set; }
    /// <summary>
    /// Tracks only admin targets under a sealing manager, which are the same cases RequireSeal
    /// checks.
    /// </summary>
    void Close(IChangeTarget target, ChangeRecord record) { if (target.RequiresAdmin && seal is not null) ClosedRecords?.Add(record.Id); }
    /// <summary>
    /// Backfills ClosedRecords from history, adding each Restored or RolledBack record whose
    /// non-empty seal still verifies. Returns how many ids were added, or 0 without ClosedRecords
    /// or a seal. The store itself is not saved here.
    /// </summary>
    public int RecordClosedHistory()
    {
        if (ClosedRecords is null || seal is null) return 0; lock (mutationGate)
        {
            var count = 0;
            foreach (var record in Store.Records.Where(r => r.Status is "Restored" or "RolledBack" && r.Seal.Length > 0))
                if (!ClosedRecords.Contains(record.Id) && seal.Verify(record)) { ClosedRecords.Add(record.Id); count++; }
            return count;
        }
    }
    /// <summary>
    /// Seals unsealed records that are pending or Superseded, but only when their target requires
    /// admin. Records whose target the factory cannot build are skipped instead of failing the
    /// pass. The store is saved once, and only if at least one seal was added.
    /// </summary>
    public int SealLegacyRecords()
    {
        if (seal is null) return 0; lock (mutationGate) {
        var count = 0;
        foreach (var record in Store.Records.Where(r => (r.Pending || r.Status == "Superseded") && r.Seal.Length == 0))
        {
            bool admin;
            try { admin = factory(record).RequiresAdmin; }
            catch (System.Exception ex) when (ex is not OutOfMemoryException) { continue; }
            if (!admin) continue;
            record.Seal = seal.Compute(record);
            count++;
        }
        if (count > 0) Store.Save();
        return count;
        }
    }
    public RestorePointGuard? RestorePoints { get; set; }
    public event Action<string>? Notice;
    /// <summary>
    /// Runs before the first admin write of an ApplyCore call or a batch. A non-null note from the
    /// restore point guard is forwarded to Notice subscribers.
    /// </summary>
    void BeforeAdminWrite()
    {
        var note = RestorePoints?.EnsureForToday();
        if (note is not null) Notice?.Invoke(note);
    }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads change
    /// the store.
    /// </summary>
    public IReadOnlyList<ChangeRecord> SnapshotRecords()
    { lock (mutationGate) return Store.Records.ToArray(); }
    internal IChangeTarget ResolveTarget(string kind, string identity) => factory(new ChangeRecord { Kind = kind, Target = identity });
    /// <summary>
    /// desired() runs inside the lock, after any other mutation has finished. If the target already
    /// has a pending change, the new one is chained onto it. Returns null when the current value
    /// already matches.
    /// </summary>
    public ChangeRecord? SetDesired(IChangeTarget target, Func<string> desired)
    { lock (mutationGate) { var value = desired(); target.Validate(value); var current = target.Read();
        // SingleOrDefault throws if history holds more than one pending record for this target.
        var pending = Store.Records.SingleOrDefault(r => r.Pending && r.Kind == target.Kind && r.Target == target.Target);
        // Chaining is allowed only onto a manual, Applied record whose value is still on the
        // target. Example: a pending record with Desired "1", current "1" and new value "2" passes
        // here. ApplyCore then marks that record Superseded, and the new record keeps Before "1".
        if (pending is not null) { RequireManualRecord(pending); if (pending.Status != "Applied") throw new InvalidOperationException("Najpierw zakończ odzyskiwanie tej zmiany w Historii."); if (!target.Equivalent(current, pending.Desired)) throw new InvalidOperationException("Poprzednie ustawienie zostało zmienione poza aplikacją."); }
        return target.Equivalent(current, value) ? null : ApplyCore(target, value, pending?.Id, null, current); } }
    /// <summary>
    /// Undoes the whole chain of manual changes for one target, newest first, back to the value
    /// before the oldest change.
    /// </summary>
    public void RestoreTarget(IChangeTarget target)
    { lock (mutationGate) { if (!target.HasEnded) target.Read();
        var record = Store.Records.SingleOrDefault(r => r.Pending && r.Kind == target.Kind && r.Target == target.Target)
            ?? throw new InvalidOperationException("Brak wcześniejszego stanu tego elementu w Historii OptiControl. Ustawienie mogło być aktywne już przed uruchomieniem aplikacji.");
        var chain = new List<ChangeRecord>();
        var chainIds = new HashSet<Guid>();
        // Walks back through PreviousRecordId. Each link must be the same target and Superseded,
        // and its Desired must match the later record's Before. The id set stops a loop in the
        // stored links.
        while (true)
        {
            RequireManualRecord(record);
            if (!chainIds.Add(record.Id)) throw new InvalidDataException("Historia zawiera cykliczne powiązanie zmian.");
            chain.Add(record);
            if (record.PreviousRecordId is not { } previousId) break;
            var previous = Store.Records.SingleOrDefault(r => r.Id == previousId);
            if (previous is null || previous.Kind != target.Kind || previous.Target != target.Target || previous.Status != "Superseded" || !target.Equivalent(previous.Desired, record.Before))
                throw new InvalidDataException("Uszkodzone powiązanie zmian w Historii. Nie wykonano cofnięcia.");
            record = previous;
        }
        // Order matters. Restoring B (Before "1", Desired "2") writes "1" and returns its
        // predecessor A to Applied. Restoring A (Before "0", Desired "1") then finds "1" and
        // writes "0".
        foreach (var item in chain) RestoreCore(item); } }
    /// <summary>
    /// A non-empty OperationOwner marks a change made by a profile or session. Such records are
    /// undone through RestoreOwned or by restoring the record directly.
    /// </summary>
    static void RequireManualRecord(ChangeRecord record)
    { if (!string.IsNullOrEmpty(record.OperationOwner)) throw new InvalidOperationException("To ustawienie należy do aktywnego profilu lub sesji. Wyłącz je w module, który je zastosował, albo użyj Historii.\n" + ChangeOwners.ChangedBy(record)); }
    /// <summary>
    /// Tries every pending record in reverse store order, so later-added records go first, in
    /// repeated passes. A failing record is remembered by id and skipped later. A further pass
    /// picks up records that became pending during the previous one, such as a predecessor returned
    /// to Applied when its successor was restored. The loop stops when nothing is left or a pass
    /// restores nothing.
    /// </summary>
    public (int Restored, IReadOnlyList<string> Failed) RestoreAllPending()
    { lock (mutationGate) { var restored = 0; var failed = new Dictionary<Guid, string>();
        while (true) { var records = Store.Records.Where(r => r.Pending && !failed.ContainsKey(r.Id)).Reverse().ToArray(); if (records.Length == 0) break;
            // The Pending recheck skips a record that stopped being pending earlier in the same
            // pass.
            var before = restored; foreach (var record in records) if (record.Pending) try { Restore(record); restored++; } catch (Exception ex) when (ex is not OutOfMemoryException) { failed[record.Id] = record.Title + ": " + ex.Message; }
            if (restored == before) break; }
        return (restored, failed.Values.ToList()); } }
    /// <summary>
    /// Undoes one profile's or session's changes in reverse store order, attempting every record
    /// even after failures. All failures are then reported in one exception whose message includes
    /// how many were restored.
    /// </summary>
    public int RestoreOwned(string owner)
    {
        if (string.IsNullOrWhiteSpace(owner)) throw new ArgumentException("Brak właściciela operacji.");
        lock (mutationGate) { var restored = 0; var failed = new List<string>();
            var records = Store.Records.Where(r => r.Pending && r.OperationOwner == owner).Reverse().ToArray();
            foreach (var record in records) try { Restore(record); restored++; } catch (Exception ex) { failed.Add(record.Title + ": " + ex.Message); }
            if (failed.Count > 0) throw new InvalidOperationException($"Przywrócono {restored} zmian. Pozostałe wymagają uwagi w Historii: " + string.Join("; ", failed));
            return restored;
        }
    }
    public ChangeRecord Apply(IChangeTarget target, string desired, Guid? previousRecordId = null, Guid? batchId = null, string? expectedBefore = null, string operationOwner = "") { lock (mutationGate) return ApplyCore(target, desired, previousRecordId, batchId, expectedBefore, operationOwner); }
    /// <summary>Applies a change owned by one operation (for example a wizard profile or a session).</summary>
    public ChangeRecord Apply(IChangeTarget target, string desired, string owner) => Apply(target, desired, operationOwner: owner);
    /// <summary>
    /// Steps run in this order: permission, validation, predecessor and conflict checks, reading
    /// and comparing the current value, then a history write before the target write. ConflictsWith
    /// lists overlapping (Kind, Target) pairs. A pending record on any of them, or on this target
    /// other than the predecessor, blocks the change.
    /// </summary>
    ChangeRecord ApplyCore(IChangeTarget target, string desired, Guid? previousRecordId, Guid? batchId = null, string? expectedBefore = null, string operationOwner = "")
    {
        if (target.RequiresAdmin && !isAdmin()) throw new InvalidOperationException("Ta operacja wymaga trybu administratora. Użyj przycisku u góry.");
        target.Validate(desired);
        var previous = previousRecordId is { } id ? Store.Records.SingleOrDefault(r => r.Id == id) : null;
        if (previousRecordId is not null && (previous is null || previous.Kind != target.Kind || previous.Target != target.Target || previous.Status != "Applied")) throw new InvalidOperationException("Nieprawidłowy poprzednik zmiany.");
        var conflicts = target.ConflictsWith.ToHashSet();
        var conflicting = Store.Records.FirstOrDefault(r => r.Pending && r.Id != previousRecordId && (r.Kind == target.Kind && r.Target == target.Target || conflicts.Contains((r.Kind, r.Target))));
        if (conflicting is not null) throw new InvalidOperationException("Najpierw cofnij wcześniejszą zmianę tego elementu w Historii: " + conflicting.Title + "\n" + ChangeOwners.ChangedBy(conflicting));
        var before = target.Read();
        if (expectedBefore is not null && !target.Equivalent(before, expectedBefore)) throw new InvalidOperationException("Stan zmienił się bezpośrednio przed zapisem. Otwórz podgląd ponownie.");
        if (previous is not null && !target.Equivalent(before, previous.Desired)) throw new InvalidOperationException("Poprzednie ustawienie zostało zmienione poza aplikacją.");
        // Unlike SetDesired, an unchanged value is an error here.
        if (target.Equivalent(before, desired)) throw new InvalidOperationException("To ustawienie jest już aktywne. Nie wykonano zmiany.");
        if (target.RequiresAdmin) BeforeAdminWrite();
        var record = new ChangeRecord { Kind = target.Kind, Target = target.Target, Title = target.Title, Before = before, Desired = desired, PreviousRecordId = previousRecordId, BatchId = batchId, OperationOwner = operationOwner };
        // The seal is computed before the record is stored or given a status.
        if (target.RequiresAdmin && seal is not null) record.Seal = seal.Compute(record);
        // The record is saved before the target is written, so history already names the change if
        // the write is interrupted. If this save fails, the in-memory additions are undone and
        // nothing is written.
        Store.Records.Add(record); if (previous is not null) previous.Status = "Superseded";
        try { Store.Save(); } catch { Store.Records.Remove(record); if (previous is not null) previous.Status = "Applied"; throw; }
        // Success requires a re-read that matches desired. A failure of the final save also lands
        // in the catch and rolls the write back.
        try { target.Write(desired); if (!target.Equivalent(target.Read(), desired)) throw new IOException("Odczyt kontrolny nie potwierdził ustawienia."); record.Status = "Applied"; record.Detail = "Zastosowano i sprawdzono ponownym odczytem."; Store.Save(); return record; }
        catch (Exception exception) { try { if (!target.HasEnded) { target.Write(before); if (!target.Equivalent(target.Read(), before)) throw new IOException("Nie potwierdzono cofnięcia."); } record.Status = "RolledBack"; Close(target, record); if (previous is not null) previous.Status = "Applied"; record.Detail = "Operacja nieudana; przywrócono poprzedni stan. " + exception.Message; } catch (Exception rollbackException) { record.Status = "NeedsRecovery"; record.Detail = "Błąd: " + exception.Message + " Cofnięcie: " + rollbackException.Message; try { record.RecoveryObserved = target.Read(); } catch { record.RecoveryObserved = ""; } } Store.Save(); throw new InvalidOperationException(record.Detail, exception); }
    }
    // Undoes only the exact value this manager recorded. If another program changed the value afterwards, nothing is overwritten.
    public void Restore(ChangeRecord record) { lock (mutationGate) RestoreCore(record); }
    /// <summary>
    /// Refuses broken links, then compares the target with the record. A value already equal to
    /// Before needs no write; otherwise it must still be Desired, or RecoveryObserved for a
    /// NeedsRecovery or Prepared record. Anything else is a foreign change and is left alone. An
    /// ended target is closed without reading or writing.
    /// </summary>
    void RestoreCore(ChangeRecord record)
    {
        if (!record.Pending) throw new InvalidOperationException("Ta pozycja jest już zamknięta.");
        var target = factory(record);
        var previous = record.PreviousRecordId is { } previousId ? Store.Records.SingleOrDefault(r => r.Id == previousId) : null;
        if (record.PreviousRecordId is not null && (previous is null || previous.Id == record.Id || previous.Kind != record.Kind || previous.Target != record.Target || !target.Equivalent(previous.Desired, record.Before)))
            throw new InvalidDataException("Uszkodzone powiązanie zmian w Historii. Nie wykonano cofnięcia.");
        if (target.RequiresAdmin && !isAdmin()) throw new InvalidOperationException("Cofnięcie wymaga administratora.");
        if (!target.HasEnded)
        {
        var current = target.Read();
        if (!target.Equivalent(current, record.Before))
        {
            var observedRecovery = record.Status is "NeedsRecovery" or "Prepared" && record.RecoveryObserved.Length > 0 && target.Equivalent(current, record.RecoveryObserved);
                if (!target.Equivalent(current, record.Desired) && !observedRecovery) throw new InvalidOperationException("Ustawienie zmieniło się poza aplikacją. Nie nadpisano obcej zmiany. Szczegóły są w historii.");
                // The seal is checked only when a write is about to happen.
                RequireSeal(target, record);
                try { target.Write(record.Before); if (!target.Equivalent(target.Read(), record.Before)) throw new IOException("Nie potwierdzono przywrócenia."); }
                catch (Exception ex) { record.Status = "NeedsRecovery"; record.Detail = "Cofnięcie nie zostało potwierdzone: " + ex.Message; try { record.RecoveryObserved = target.Read(); } catch { record.RecoveryObserved = ""; } Store.Save(); throw; }
        }
        }
        // Closing the record returns a Superseded predecessor to Applied, so the chain can be
        // undone further.
        record.Status = "Restored"; Close(target, record); if (previous?.Status == "Superseded") previous.Status = "Applied"; record.Detail = target.HasEnded ? target.EndedDetail : "Przywrócono i sprawdzono poprzedni stan."; Store.Save();
    }
    /// <summary>
    /// Moves an Applied record from an intermediate value to finalDesired while keeping its Before,
    /// so undo returns to the state before the whole operation.
    /// </summary>
    public void CommitStage(ChangeRecord record, string finalDesired)
    { lock (mutationGate) CommitStageCore(record, finalDesired); }
    void CommitStageCore(ChangeRecord record, string finalDesired)
    {
        if (record.Status != "Applied" || !Store.Records.Contains(record)) throw new InvalidOperationException("Brak aktywnego etapu do zatwierdzenia.");
        var target = factory(record); if (target.RequiresAdmin && !isAdmin()) throw new InvalidOperationException("Zatwierdzenie wymaga administratora.");
        target.Validate(finalDesired);
        var current = target.Read();
        if (!target.Equivalent(current, record.Desired)) throw new InvalidOperationException("Stan zmienił się poza aplikacją. Nie zatwierdzono kolejnego etapu.");
        // If the target already shows finalDesired, nothing is changed or saved.
        if (target.Equivalent(current, finalDesired)) return;
        var oldDesired = record.Desired; var oldRecovery = record.RecoveryObserved; var oldDetail = record.Detail;
        // The Prepared state is saved before writing, with RecoveryObserved holding the
        // intermediate value. RestoreCore then accepts either value as current. Example: Before
        // "0", intermediate "1", final "2"; a target left at "1" or "2" can still be restored to
        // "0".
        record.RecoveryObserved = current; record.Desired = finalDesired; record.Status = "Prepared"; record.Detail = "Zapisano punkt odzyskiwania przed zatwierdzeniem kolejnego etapu.";
        try { Store.Save(); }
        catch { record.Desired = oldDesired; record.RecoveryObserved = oldRecovery; record.Detail = oldDetail; record.Status = "Applied"; throw; }
        try { target.Write(finalDesired); if (!target.Equivalent(target.Read(), finalDesired)) throw new IOException("Nie potwierdzono końcowego etapu."); record.Status = "Applied"; record.Detail = "Zatwierdzono i sprawdzono końcowy etap. Cofanie przywróci stan sprzed całej operacji."; Store.Save(); }
        catch (Exception ex) { record.Status = "NeedsRecovery"; record.Detail = "Nie udało się zatwierdzić końcowego etapu: " + ex.Message; try { record.RecoveryObserved = target.Read(); } catch { record.RecoveryObserved = ""; } Store.Save(); throw; }
    }
    /// <summary>
    /// Applies a previewed profile as one batch. Every step is checked first, then each is applied
    /// through ApplyCore under a shared batch id, and on failure the completed steps are undone in
    /// reverse.
    /// </summary>
    public int ApplyBatch(IReadOnlyList<PlannedChange> plan, string operationOwner = "") { lock (mutationGate) return ApplyBatchCore(plan, operationOwner); }
    int ApplyBatchCore(IReadOnlyList<PlannedChange> plan, string operationOwner = "")
    {
        foreach (var step in plan)
        {
            step.Target.Validate(step.Desired); if (step.Target.RequiresAdmin && !isAdmin()) throw new InvalidOperationException("Profil wymaga administratora.");
            if (!step.Target.Equivalent(step.Target.Read(), step.Before)) throw new InvalidOperationException("Stan zmienił się od podglądu. Otwórz podgląd ponownie: " + step.Target.Title);
            var aliases = step.Target.ConflictsWith.ToHashSet();
            var conflicting = Store.Records.FirstOrDefault(r => r.Pending && aliases.Contains((r.Kind, r.Target))); if (conflicting is not null) throw new InvalidOperationException("Najpierw cofnij nakładającą się zmianę: " + step.Target.Title + "\n" + ChangeOwners.ChangedBy(conflicting));
            // The pending record on this target must be exactly the one seen in the preview: both
            // absent, or the same id, still Applied and holding step.Before.
            var actual = Store.Records.SingleOrDefault(r => r.Pending && r.Kind == step.Target.Kind && r.Target == step.Target.Target);
            if (actual?.Id != step.PreviousId || (actual is not null && (actual.Status != "Applied" || !step.Target.Equivalent(step.Before, actual.Desired)))) throw new InvalidOperationException("Historia lub ustawienie zmieniły się od podglądu: " + step.Target.Title);
        }
        // Each target may appear once, and no step may list another step's target in
        // ConflictsWith.
        if (plan.Select(s => (s.Target.Kind, s.Target.Target)).Distinct().Count() != plan.Count) throw new ArgumentException("Powielone cele w profilu.");
        if (plan.Any(a => plan.Any(b => !ReferenceEquals(a, b) && a.Target.ConflictsWith.Contains((b.Target.Kind, b.Target.Target))))) throw new ArgumentException("Profil zawiera nakładające się cele.");
        if (plan.Any(s => s.Target.RequiresAdmin)) BeforeAdminWrite();
        var created = new List<ChangeRecord>(); var batch = Guid.NewGuid(); ChangeRecord? replaced = null;
        try { foreach (var step in plan)
        {
            if (!step.Target.Equivalent(step.Target.Read(), step.Before)) throw new InvalidOperationException("Ustawienie zmieniło się w trakcie stosowania profilu.");
            var previous = step.PreviousId is { } id ? Store.Records.Single(r => r.Id == id) : null;
            // replaced holds the predecessor only while its step is in progress, so the catch
            // knows which record ApplyCore may have left Superseded.
            replaced = previous; var record = ApplyCore(step.Target, step.Desired, previous?.Id, batch, step.Before, operationOwner); created.Add(record); replaced = null; Store.Save(); }
        return created.Count; }
        catch (Exception ex) { var errors = new List<string>();
            // The predecessor goes back to Applied only if the target still shows the step's
            // Before value; otherwise it is reported.
            if (replaced is not null) { var plannedStep = plan.Single(s => s.PreviousId == replaced.Id); try { if (plannedStep.Target.Equivalent(plannedStep.Target.Read(), plannedStep.Before)) replaced.Status = "Applied"; else errors.Add(replaced.Title); } catch (Exception restoreEx) { errors.Add(replaced.Title + ": " + restoreEx.Message); } }
            // Created records are restored newest first, so each restore finds its own Desired
            // value on the target.
            foreach (var record in created.AsEnumerable().Reverse()) { try { Restore(record); } catch (Exception restoreEx) { errors.Add(record.Title + ": " + restoreEx.Message); } }
            // Records of this batch left in NeedsRecovery are also reported, including a step
            // whose own rollback failed inside ApplyCore.
            errors.AddRange(Store.Records.Where(r => r.BatchId == batch && r.Status == "NeedsRecovery").Select(r => r.Title));
            Store.Save();
            throw new InvalidOperationException(errors.Count == 0 ? "Profil nie został zastosowany; cofnięto wykonane kroki. " + ex.Message : "Profil przerwany. Nie udało się cofnąć wszystkich kroków; sprawdź Historię. " + string.Join("; ", errors), ex); }
    } }
