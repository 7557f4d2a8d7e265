namespace OptiControl;

/// <summary>
/// The JSON written by SystemSecurityDiagnostics.Query; property names match the script's keys.
/// </summary>
public sealed class SystemSecurityEvidence
{
    public int Version { get; set; }
    public DeviceGuardEvidence? DeviceGuard { get; set; }
    public string DeviceGuardError { get; set; } = "";
    public bool? SecureBoot { get; set; }
    public string SecureBootError { get; set; } = "";
}

/// <summary>
/// Win32_DeviceGuard fields as read: VirtualizationBasedSecurityStatus and the service
/// identifier lists (2 = HVCI).
/// </summary>
public sealed class DeviceGuardEvidence
{
    public int? VbsStatus { get; set; }
    public int[]? ServicesConfigured { get; set; }
    public int[]? ServicesRunning { get; set; }
}
