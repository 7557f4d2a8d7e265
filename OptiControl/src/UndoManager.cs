namespace OptiControl;

/// <summary>A restore that could not certify the state it left; FailedStep is the first value at fault.</summary>
public sealed class UndoUnknownException(BatchStep failedStep, string message) : Exception(message)
{
    public BatchStep FailedStep { get; } = failedStep;
}

public sealed record UndoReport(Guid Id, bool Success, string Detail);

/// <summary>
/// Undoes the latest journaled profile batch. Every entry is read and checked before the first
/// write; values changed outside OptiControl are never overwritten, and a batch whose undo would
/// only return to an earlier batch's state waits until that is acknowledged.
/// </summary>
public sealed class UndoManager(UndoStore journal, IProfileBatchSource source)
{
    public Task<UndoReport> RestoreLastAsync() => Task.Run(RestoreLast);

    public UndoReport RestoreLast()
    {
        var operations = journal.Load();
        var operation = operations.LastOrDefault(item => item.Status is UndoStatus.Pending or UndoStatus.Unknown)
            ?? throw new InvalidOperationException("Brak partii profilu do cofnięcia.");
        if (operation.Status == UndoStatus.Unknown)
            throw new UndoUnknownException(operation.FailedStep ?? BatchStep.SupersededByLaterBatch, "Ta partia czeka na uzgodnienie stanu w Historii.");
        var predecessor = operations.SingleOrDefault(item => item.Id == operation.PredecessorId && item.Status == UndoStatus.Superseded && item.SupersededBy == operation.Id);
        // Undoing this batch would only bring back the earlier batch's values, not the state before
        // the profile; that is not claimed as a restore until the user acknowledges it.
        if (predecessor is not null && predecessor.Steps.Any(step => step.Step == BatchStep.SupersededByLaterBatch && step.Status != UndoStepStatus.Acknowledged))
            throw Stop(operation, BatchStep.SupersededByLaterBatch, "Cofnięcie przywróciłoby stan wcześniejszego profilu, nie stan sprzed zmian. Potwierdź ten stan w Historii.");
        BatchStep? failed = null; var errors = new List<string>();
        foreach (var step in operation.Steps.AsEnumerable().Reverse())
        {
            var error = BatchTargets.Restore(source, step);
            journal.SaveStep(step);
            if (error is null) continue;
            failed ??= step.Step; errors.Add($"{step.Step}: {error}");
        }
        if (failed is { } first) throw Stop(operation, first, "Nie cofnięto całej partii: " + string.Join("; ", errors));
        operation.Status = UndoStatus.Restored;
        journal.Save(operation);
        if (predecessor is not null) ProfileBatchService.Revive(journal, predecessor.Id, operation.Id);
        return new(operation.Id, true, "Przywrócono stan sprzed partii " + operation.Tier + ".");
    }

    UndoUnknownException Stop(UndoOperation operation, BatchStep failedStep, string message)
    {
        operation.Status = UndoStatus.Unknown; operation.FailedStep = failedStep; operation.CheckedOut = false;
        journal.Save(operation);
        return new(failedStep, message);
    }

    /// <summary>Accepts the state outside OptiControl for the batch awaiting reconciliation and makes it restorable again.</summary>
    public void AcknowledgeExternalReconcile()
    {
        var ticket = journal.CheckoutForReconcile();
        if (!journal.FinishReconcile(ticket.Revision, acknowledge: true)) throw new InvalidOperationException("Uzgodnienie zmieniło się w międzyczasie. Spróbuj ponownie.");
    }
}
