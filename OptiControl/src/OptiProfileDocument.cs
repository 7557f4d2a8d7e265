namespace OptiControl;

/// <summary>
/// A saved or built-in HKCU profile, stored as JSON. Version 1 carries only the flags
/// (OptimizedSettings, ClassicContextMenu); version 2 may also carry the exact captured states,
/// which win over the flags.
/// </summary>
public sealed class OptiProfileDocument
{
    public int SchemaVersion { get; set; } = 2;
    public string Name { get; set; } = "";
    public Dictionary<string, bool>? OptimizedSettings { get; set; }
    public bool? ClassicContextMenu { get; set; }
    public Dictionary<string, RegistryState>? ExactUserSettings { get; set; }
    public ClassicContextMenuState? ExactClassicContextMenu { get; set; }
}
