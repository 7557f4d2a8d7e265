namespace OptiControl;

public static partial class WizardProfileService
{
    /// <summary>Owner namespace of services several modules share (display, power, background).</summary>
    public const string SharedServiceOwner = "wizard:shared-service";

    /// <summary>
    /// Owners whose history outlives one run: Pro keeps its CPU affinity, mouse polling and power
    /// owners between sessions, and the FiveM performance option also uses the shared display
    /// service.
    /// </summary>
    static readonly Dictionary<string, string[]> ownerTable = new(StringComparer.Ordinal)
    {
        ["pro"] = ["cpu-affinity", "mouse-polling", ModuleStates.PowerSchemeOwner],
        ["fivem-performance"] = ["fivem-performance", SharedServiceOwner + ":display"],
    };

    /// <summary>
    /// The owner names under which a module or option records history, always the same and
    /// without duplicates; an unknown name has none.
    /// </summary>
    public static string[] StableOwners(string name) =>
        ownerTable.TryGetValue(name, out var owners) ? owners.Distinct(StringComparer.Ordinal).ToArray()
        : WizardCatalog.ModuleKnown(name) || ModuleStates.KnownOption(name) ? [name] : [];

    /// <summary>
    /// Refuses a preview while the module needs recovery or its owners have pending history, and
    /// while any wizard record was only rolled back (not confirmed restored) when a shared owner
    /// such as the power scheme is to be reused.
    /// </summary>
    public static void EnsurePreviewAllowed(string module, IReadOnlyList<ChangeRecord> records, IEnumerable<string> owners)
    {
        var list = owners.ToArray();
        WizardReadiness.RequireRecovered(module, records);
        ModuleStates.EnsureNoPendingHistory(module, records, list);
        if (!list.Any(owner => owner == ModuleStates.PowerSchemeOwner || ModuleStates.OwnedBy(owner, SharedServiceOwner))) return;
        var unresolved = records.FirstOrDefault(r => r.OperationOwner.StartsWith("wizard:", StringComparison.Ordinal)
            && r.Status is ModuleStates.RolledBack or ModuleStates.Prepared or ModuleStates.NeedsRecovery);
        if (unresolved is not null)
            throw new InvalidOperationException($"Wspólny właściciel (np. plan zasilania) jest zajęty przez nierozstrzygnięty wpis ({unresolved.Status}): {unresolved.Title}\n{ChangeOwners.ChangedBy(unresolved)}");
    }
}
