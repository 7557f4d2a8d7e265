namespace OptiControl;

/// <summary>
/// One installed memory module: the slot it occupies, who made it, its part
/// number and capacity, its rated and configured speeds, and its SMBIOS memory type.
/// </summary>
public sealed record RamModule(
    string Slot, string Maker, string Part,
    double CapacityGb, uint RatedMts, uint ConfiguredMts, int SmbiosType)
{
    /// <summary>The memory technology generation, read from the SMBIOS memory type
    /// (34 DDR5, 26 DDR4, 24 DDR3); empty for any other type.</summary>
    public string Generation => SmbiosType switch
    {
        34 => "DDR5",
        26 => "DDR4",
        24 => "DDR3",
        _ => ""
    };

    /// <summary>True when the module is configured at its SPD base speed rather than
    /// a raised profile.</summary>
    public bool AtBaseSpeed => SmbiosType switch
    {
        34 => ConfiguredMts <= 4800u,
        26 => ConfiguredMts <= 2666u,
        _ => false
    };
}
