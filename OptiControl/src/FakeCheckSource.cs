/*
 * Implements GamingCheck.ISource from public in-memory collections and properties that a test
 * fills before running the checker, so each read returns exactly what was configured. Registry
 * reads look up a (subKey, value) pair and report an absent pair as Exists = false. Plan settings
 * and hardware fall back to empty defaults. Setting Throw makes every read method throw
 * UnauthorizedAccessException instead, which lets a test drive the checker's handling of an access
 * failure.
 */
using System;
using System.Collections.Generic;
namespace OptiControl;

/// <summary>
/// In-memory stand-in for the registry/topology reads, so the checker's diagnostics are
/// tested without needing a real system in any particular state.
/// </summary>
internal sealed class FakeCheckSource : GamingCheck.ISource
{
    /// <summary>
    /// Keyed by (subKey, value name); a pair that isn't present reads as a value that doesn't
    /// exist.
    /// </summary>
    public Dictionary<(string, string), RegistryState> UserValues { get; } = new();
    public Dictionary<(string, string), RegistryState> MachineValues { get; } = new();
    public List<ResizableBar.Adapter> Adapters { get; } = [];
    public List<(string Name, uint Hz, uint Width)> Rates { get; } = [];
    public HashSet<string> MachineKeys { get; } = new();
    public CpuTopology Topo { get; set; } = CpuTopology.Unknown;
    public List<PowerPlan> Plans { get; } = [];
    /// <summary>
    /// Keyed by setting name only, because PlanSetting ignores the plan Guid, so one entry answers
    /// for every plan.
    /// </summary>
    public Dictionary<string, TimeoutState> PlanValues { get; } = new();
    /// <summary>
    /// ActivePowerPlan returns this as-is, including null.
    /// </summary>
    public (Guid Guid, string Name)? Plan { get; set; }
    public string Nvidia { get; set; }
    /// <summary>
    /// When true, every read method throws before it looks at any stored value.
    /// </summary>
    public bool Throw { get; set; }

    private RegistryState Get(Dictionary<(string, string), RegistryState> d, string k, string v)
    {
        if (Throw) throw new UnauthorizedAccessException("test");
        // A missing pair yields a fresh state with Exists = false rather than null, so callers
        // always get an object.
        return d.TryGetValue((k, v), out var value) ? value : new RegistryState { Exists = false };
    }
    public RegistryState User(string subKey, string value) => Get(UserValues, subKey, value);
    public RegistryState Machine(string subKey, string value) => Get(MachineValues, subKey, value);
    public (Guid Guid, string Name)? ActivePowerPlan() => Throw ? throw new UnauthorizedAccessException("test") : Plan;
    public string NvidiaMemoryReport() => Throw ? throw new UnauthorizedAccessException("test") : Nvidia;
    public IReadOnlyList<ResizableBar.Adapter> DisplayAdapters() => Throw ? throw new UnauthorizedAccessException("test") : Adapters;
    public IReadOnlyList<(string Name, uint Hz, uint Width)> RefreshRates() =>
        Throw ? throw new UnauthorizedAccessException("test") : Rates;
    public bool? Battery { get; set; }
    public bool? OnBattery() => Throw ? throw new UnauthorizedAccessException("test") : Battery;
    public bool MachineKeyExists(string subKey) =>
        Throw ? throw new UnauthorizedAccessException("test") : MachineKeys.Contains(subKey);
    public CpuTopology Topology() => Throw ? throw new UnauthorizedAccessException("test") : Topo;
    public IReadOnlyList<PowerPlan> PowerPlans() => Throw ? throw new UnauthorizedAccessException("test") : Plans;
    public TimeoutState PlanSetting(Guid plan, string name) =>
        Throw ? throw new UnauthorizedAccessException("test")
            : PlanValues.TryGetValue(name, out var value) ? value : new TimeoutState();
    public GamingCheck.HardwareInfo Hw { get; set; }
    public GamingCheck.HardwareInfo Hardware() =>
        Throw ? throw new UnauthorizedAccessException("test")
            : Hw ?? new GamingCheck.HardwareInfo([], [], null, 0, 0, DateTime.Today);
}
