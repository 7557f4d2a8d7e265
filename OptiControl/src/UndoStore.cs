using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// Pending: its changes are in effect and can be undone (or, with unfinished steps, still need
/// recovery). Superseded: a later batch took over its values. Unknown: a restore could not finish
/// and awaits reconciliation. Restored: undone.
/// </summary>
public enum UndoStatus { Pending, Superseded, Unknown, Restored }

/// <summary>
/// Planned: journaled, not written yet. Unknown: changed outside OptiControl (not overwritten).
/// Acknowledged: the user accepted that outside state.
/// </summary>
public enum UndoStepStatus { Planned, Succeeded, Failed, Restored, Unknown, Acknowledged }

/// <summary>Whether the operation under reconciliation has been revived before.</summary>
public enum UndoReconcileStatus { NeverRevived, Revived }

/// <summary>
/// One journaled value of a batch. Key/Name are set for raw registry values (Before/After are then
/// "type:hex", null for absence); otherwise Step names the value the source reads and writes.
/// </summary>
public sealed class UndoStep
{
    public Guid OperationId { get; set; }
    public int Index { get; set; }
    public BatchStep Step { get; set; }
    public ProfileTargetKind Kind { get; set; }
    public string Service { get; set; } = "";
    public RegistryHive Hive { get; set; }
    public string? Path { get; set; }
    public string? Key { get; set; }
    public string? Name { get; set; }
    public string? Before { get; set; }
    public string? After { get; set; }
    public UndoStepStatus Status { get; set; }
    public string Detail { get; set; } = "";
}

/// <summary>
/// One profile batch in the journal. The header is stored apart from its steps, each of which has
/// its own entry file (UndoStore.Entry).
/// </summary>
public sealed class UndoOperation
{
    public Guid Id { get; set; }
    public long Sequence { get; set; }
    public string Tier { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public UndoStatus Status { get; set; }
    public Guid? PredecessorId { get; set; }
    public Guid? SupersededBy { get; set; }
    public BatchStep? FailedStep { get; set; }
    public int ReconcileRevision { get; set; }
    public bool Revived { get; set; }
    public bool CheckedOut { get; set; }
    [JsonIgnore] public List<UndoStep> Steps { get; set; } = [];
    /// <summary>A restore stopped, or a pending batch has steps that did not finish cleanly.</summary>
    [JsonIgnore] public bool NeedsRecovery => Status == UndoStatus.Unknown || Status == UndoStatus.Pending && Steps.Any(step => step.Status != UndoStepStatus.Succeeded);
}

/// <summary>A checked-out reconciliation; Revision must be handed back to FinishReconcile.</summary>
public sealed record UndoReconcile(Guid OperationId, BatchStep FailedStep, UndoReconcileStatus Status, int Revision);

/// <summary>
/// The undo journal of profile batches: one folder per operation with operation.json and one
/// entry file per step, each written through a temporary file. A damaged file stops loading.
/// </summary>
public sealed class UndoStore
{
    readonly string directory;
    readonly object gate = new();
    public UndoStore(string directory) { this.directory = System.IO.Path.GetFullPath(directory); Directory.CreateDirectory(this.directory); }

    string Folder(Guid id) => System.IO.Path.Combine(directory, id.ToString("N"));
    string Header(Guid id) => System.IO.Path.Combine(Folder(id), "operation.json");
    public string Entry(UndoStep step) => System.IO.Path.Combine(Folder(step.OperationId), $"{step.Index:D3}-{step.Step}.json");

    public List<UndoOperation> Load()
    {
        lock (gate)
            return Directory.GetDirectories(directory).Where(folder => File.Exists(System.IO.Path.Combine(folder, "operation.json")))
                .Select(folder => Read(System.IO.Path.Combine(folder, "operation.json"))).OrderBy(operation => operation.Sequence).ToList();
    }

    public UndoOperation? Find(Guid id) { lock (gate) return File.Exists(Header(id)) ? Read(Header(id)) : null; }

    /// <summary>Every batch still journaled, oldest first (compensated batches leave no entry).</summary>
    public List<UndoOperation> History() => Load();

    UndoOperation Read(string header)
    {
        var operation = Decode<UndoOperation>(header);
        if (Header(operation.Id) != header) throw new InvalidDataException("Wpis dziennika cofania leży w obcym folderze: " + header);
        foreach (var file in Directory.GetFiles(Folder(operation.Id), "*.json").Where(file => System.IO.Path.GetFileName(file) != "operation.json").OrderBy(file => file, StringComparer.Ordinal))
        {
            var step = Decode<UndoStep>(file);
            if (step.OperationId != operation.Id || Entry(step) != file) throw new InvalidDataException("Wpis kroku nie pasuje do operacji: " + file);
            operation.Steps.Add(step);
        }
        return operation;
    }

    static T Decode<T>(string file)
    {
        try { return Json.Decode<T>(File.ReadAllText(file)); }
        catch (System.Text.Json.JsonException exception) { throw new InvalidDataException("Uszkodzony wpis dziennika cofania: " + file, exception); }
    }

    static void WriteAtomic(string file, string json)
    {
        var temporary = file + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        { var bytes = Encoding.UTF8.GetBytes(json); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
        File.Move(temporary, file, overwrite: true);
    }

    /// <summary>Writes the header and every step entry.</summary>
    public void Save(UndoOperation operation)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Folder(operation.Id));
            foreach (var step in operation.Steps) { step.OperationId = operation.Id; WriteAtomic(Entry(step), Json.Encode(step)); }
            WriteAtomic(Header(operation.Id), Json.Encode(operation));
        }
    }

    public void SaveStep(UndoStep step) { lock (gate) WriteAtomic(Entry(step), Json.Encode(step)); }

    public void RemoveStep(UndoOperation operation, UndoStep step)
    { lock (gate) { File.Delete(Entry(step)); operation.Steps.Remove(step); } }

    /// <summary>Drops a batch that left nothing applied.</summary>
    public void Delete(Guid id) { lock (gate) if (Directory.Exists(Folder(id))) Directory.Delete(Folder(id), true); }

    public long NextSequence() => Load().Select(operation => operation.Sequence).DefaultIfEmpty(0).Max() + 1;

    /// <summary>Takes the latest operation whose restore stopped, so nothing else works on it meanwhile.</summary>
    public UndoReconcile CheckoutForReconcile()
    {
        lock (gate)
        {
            var operation = Load().LastOrDefault(item => item.Status == UndoStatus.Unknown)
                ?? throw new InvalidOperationException("Żadna partia nie czeka na uzgodnienie.");
            operation.CheckedOut = true;
            Save(operation);
            return new(operation.Id, operation.FailedStep ?? BatchStep.SupersededByLaterBatch, operation.Revived ? UndoReconcileStatus.Revived : UndoReconcileStatus.NeverRevived, operation.ReconcileRevision);
        }
    }

    /// <summary>
    /// Revives the checked-out operation as pending, so it can be restored again; false when nothing
    /// is checked out or the revision is not the one handed out. With acknowledge the outside state
    /// is accepted: values changed outside stay as they are, and a superseded predecessor's state
    /// counts as the one to return to.
    /// </summary>
    public bool FinishReconcile(int revision, bool acknowledge = false)
    {
        lock (gate)
        {
            var operations = Load();
            var operation = operations.LastOrDefault(item => item.Status == UndoStatus.Unknown && item.CheckedOut);
            if (operation is null || operation.ReconcileRevision != revision) return false;
            if (acknowledge)
            {
                foreach (var step in operation.Steps.Where(step => step.Status == UndoStepStatus.Unknown)) step.Status = UndoStepStatus.Acknowledged;
                if (operations.SingleOrDefault(item => item.Id == operation.PredecessorId && item.Status == UndoStatus.Superseded) is { } predecessor)
                {
                    foreach (var step in predecessor.Steps.Where(step => step.Step == BatchStep.SupersededByLaterBatch)) step.Status = UndoStepStatus.Acknowledged;
                    Save(predecessor);
                }
            }
            operation.Status = UndoStatus.Pending; operation.CheckedOut = false; operation.Revived = true; operation.FailedStep = null; operation.ReconcileRevision++;
            Save(operation);
            return true;
        }
    }
}
