namespace OptiControl;

/// <summary>
/// PreviousId is null when no earlier record precedes this change.
/// </summary>
public sealed partial record PlannedChange(IChangeTarget Target, string Before, string Desired, Guid? PreviousId, string Effect, string RestartNote);
