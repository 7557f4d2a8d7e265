namespace OptiControl;

/// <summary>
/// Names one autostart entry: a Run value ("registry", scope HKCU/HKLM, View 32/64), a scheduled
/// task ("task", path like \Vendor\Task) or a file in a startup folder ("folder", full path).
/// Scope "user"/"all" picks the per-user or common task/startup folder. Encoded as the target of
/// a startup-item change.
/// </summary>
public sealed partial record StartupIdentity(string Type, string Scope, string Path, string Name, int View = 64)
{
    public string Encode() => Json.Encode(this);

    public void Validate()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        var valid = View is 32 or 64 && !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Path) && Type switch
        {
            "registry" => Scope is "HKCU" or "HKLM" && (Path.Equals(run, StringComparison.OrdinalIgnoreCase) || Path.Equals(run + "Once", StringComparison.OrdinalIgnoreCase)),
            "task" => Scope is "user" or "all" && Path.StartsWith(@"\", StringComparison.Ordinal),
            "folder" => Scope is "user" or "all" && System.IO.Path.IsPathFullyQualified(Path),
            _ => false,
        };
        if (!valid) throw new ArgumentException("Nieobsługiwany wpis autostartu: " + Type + " " + Path);
    }
}

/// <summary>
/// Snapshot of one autostart entry. Registry entries keep the value in Registry, tasks their
/// Enabled flag and definition Fingerprint, files their bytes (Base64 Payload), attributes and
/// timestamp; Fingerprint is a SHA-256 hex of what the entry holds.
/// </summary>
public sealed class StartupState
{
    public bool Exists { get; set; }
    public bool Enabled { get; set; }
    public string Fingerprint { get; set; } = "";
    public RegistryState Registry { get; set; } = new();
    public string Payload { get; set; } = "";
    public int Attributes { get; set; }
    public DateTime LastWriteUtc { get; set; }
}
