using System.Text.Json.Serialization;

namespace OptiControl;

/// <summary>
/// Fields of owned wizard, session and process records. All are optional, so records written by
/// older builds still load.
/// </summary>
public sealed partial class ChangeRecord
{
    /// <summary>Wizard option that produced the record, e.g. "process-priority".</summary>
    public string? OptionId { get; set; }
    /// <summary>User-facing name of the changed setting or process.</summary>
    public string? SettingName { get; set; }
    /// <summary>The state the owner keeps active while it runs (e.g. a process priority token).</summary>
    public string? ActiveTarget { get; set; }
    /// <summary>False when the record only documents a change that cannot be undone any more.</summary>
    public bool CanRestore { get; set; } = true;
    /// <summary>Power scheme that was active before a power-plan change.</summary>
    public Guid? SchemeBefore { get; set; }
    string? restoreTarget;
    /// <summary>The state a restore writes back; for a power record it defaults to SchemeBefore.</summary>
    public string? RestoreTarget { get => restoreTarget ?? SchemeBefore?.ToString(); set => restoreTarget = value; }
    [JsonIgnore] public Guid? RestoreSchemeTarget => Guid.TryParse(RestoreTarget, out var scheme) ? scheme : SchemeBefore;
    /// <summary>How a write is confirmed (see ChangeService.TargetWriteConfirmationDefault) and which target is read for it.</summary>
    public string? TargetConfirmation { get; set; }
    public string? TargetConfirmationTarget { get; set; }
    /// <summary>The target state read at the last confirmation or refresh.</summary>
    public string? ObservedTarget { get; set; }
    public string? TargetBefore { get; set; }
    public string? TargetAfter { get; set; }
    /// <summary>The last event of the owner for this record, e.g. "GameProfileApplied" or "ProcessAdopted".</summary>
    public string? LastEvent { get; set; }
    public string? Message { get; set; }
    /// <summary>File that holds a copy needed for the restore.</summary>
    public string? BackupPath { get; set; }
    /// <summary>Owner of the record this one depends on; the dependent is restored first.</summary>
    public string? DependentParentOwner { get; set; }
    /// <summary>Shared service that keeps the record alive across owners.</summary>
    public string? SharedServiceOwner { get; set; }
    /// <summary>Number of records in the batch and this record's place in it.</summary>
    public int? BatchSize { get; set; }
    public int? BatchIndex { get; set; }
    /// <summary>The live target of a record created in this process; not stored.</summary>
    [JsonIgnore] internal IChangeTarget? LiveTarget { get; set; }
}
