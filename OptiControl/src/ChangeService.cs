namespace OptiControl;

/// <summary>Names shared by the change engine and the owners that use it.</summary>
public static class ChangeService
{
    /// <summary>A write counts only after the same target is read back and equals the written state.</summary>
    public const string TargetWriteConfirmationDefault = "read-after-write";
    /// <summary>Owner of the memory compression state the wizard changes.</summary>
    public const string MemoryCompressionOwner = "wizard:memory-compression";
    /// <summary>Owner of an existing power plan the wizard activates (it never creates one).</summary>
    public const string ExistingPowerPlanOwner = "wizard:existing-power-plan";
}
