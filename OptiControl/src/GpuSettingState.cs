namespace OptiControl;

/// <summary>One driver setting that can be changed; Desired is the value it is set to.</summary>
public sealed record GpuOption(string Key, string Title, string Description, uint Desired, bool Suggested)
{
    // Lists show the title.
    public override string ToString() => Title;
}

/// <summary>Options the installed drivers offer, plus a message for each vendor API that could not be used.</summary>
public sealed class GpuProbeResult
{
    public List<GpuOption> Options { get; set; } = [];
    public List<string> Messages { get; set; } = [];
}

/// <summary>
/// A driver setting's value, whether it is set explicitly in the profile (false: inherited), and
/// related settings that a restore must find unchanged.
/// </summary>
public sealed class GpuSettingState
{
    public uint Value { get; set; }
    public bool UserOverride { get; set; }
    public Dictionary<string, uint> Context { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>An optional graphics tool listed in <see cref="GpuEnvironmentReport"/>.</summary>
public sealed record OptionalGraphicsTool;
