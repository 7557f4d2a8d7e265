namespace OptiControl;

public sealed partial record PlannedChange
{
    /// <summary>
    /// A change whose owner is claimed in a first phase: setupOwner runs after the owner is set on
    /// the target and before any target of the batch is written.
    /// </summary>
    public PlannedChange(IChangeTarget target, string before, string desired, Guid? previousId, string effect, string restartNote = "", Action? setupOwner = null)
        : this(target, before, desired, previousId, effect, restartNote) => SetupOwner = setupOwner;

    public Action? SetupOwner { get; init; }
}
