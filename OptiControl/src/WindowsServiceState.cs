namespace OptiControl;

/// <summary>
/// Wire form of a Windows service's desired state. <see cref="StartType"/> accepts "Automatic",
/// "AutomaticDelayed", "Manual", or "Disabled"; <see cref="Running"/> stays the active/stopped wire
/// while <see cref="ServiceStatus"/> carries pending/paused/unknown states.
/// </summary>
public sealed class WindowsServiceState
{
    /// <summary>
    /// Defaults describe a Manual, stopped service when fields are missing from the JSON.
    /// </summary>
    public string StartType { get; set; } = "Manual";
    public bool Running { get; set; }
    public string ServiceStatus { get; set; } = "STOPPED";
}
