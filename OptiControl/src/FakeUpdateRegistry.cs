namespace OptiControl;

/// <summary>An in-memory UX store, so the round trip is testable without the real one.</summary>
internal sealed class FakeUpdateRegistry : WindowsUpdatePauseTarget.IRegistry
{
    public Dictionary<string, RegistryState> Values { get; } = new();

    /// <summary>
    /// An absent name reads back as Exists = false, matching what Write stores for a deleted value.
    /// </summary>
    public RegistryState Read(string name) =>
        Values.TryGetValue(name, out var state) ? state : new RegistryState { Exists = false };

    /// <summary>
    /// Writing a state with Exists = false removes the entry, so a restore of a missing value
    /// leaves no trace and a later Read reports it absent.
    /// </summary>
    public void Write(string name, RegistryState state)
    {
        if (state.Exists)
            Values[name] = state;
        else
            Values.Remove(name);
    }
}
