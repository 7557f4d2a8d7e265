using System.Text.Json.Serialization;

namespace OptiControl;

public sealed partial class PowerPlan
{
    public PowerPlan() { }
    public PowerPlan(Guid id, string name, bool? active) { Id = id; Name = name; Active = active; }
    /// <summary>Whether Windows reported this scheme as the active one; null when not read.</summary>
    public bool? Active { get; set; }
    [JsonIgnore] public Guid Guid => Id;
}

/// <summary>
/// One reading of the power configuration: the active scheme, the schemes present, the display
/// timeouts on AC and battery (seconds), the battery charge and the minimum processor states on AC
/// and battery (percent), whether the PC runs on AC, and the maximum processor state on AC as a
/// ratio (1.0 = 100 %).
/// </summary>
public sealed record PowerPlanState(Guid ActiveScheme, IReadOnlyList<PowerPlan> Plans, int DisplayAcSeconds, int DisplayDcSeconds,
    int BatteryPercent, int MinProcessorAc, int MinProcessorDc, bool OnAcPower, double MaxProcessorRatio);
