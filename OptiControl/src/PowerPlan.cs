using System.Runtime.InteropServices;
using System.Text;

namespace OptiControl;

/// <summary>A power scheme present in Windows; the combo boxes show its name.</summary>
public sealed partial class PowerPlan
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}

/// <summary>
/// AC and DC value indexes of one plan setting. Time settings hold seconds; other settings
/// (e.g. core parking, USB suspend) hold the setting's own index or percent.
/// </summary>
public sealed record TimeoutState
{
    public uint AcSeconds { get; set; }
    public uint DcSeconds { get; set; }
}

/// <summary>Read-only power scheme queries through powrprof.</summary>
internal static class PowerSchemes
{
    private const uint AccessScheme = 16;
    private const uint NoMoreItems = 259;

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(nint root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(nint root, ref Guid scheme, ref Guid subgroup, ref Guid setting, out uint value);

    internal static (Guid Guid, string Name) Active()
    {
        Native.Check(Native.PowerGetActiveScheme(0, out var pointer));
        // The scheme pointer belongs to the caller and is released here.
        try { var id = Marshal.PtrToStructure<Guid>(pointer); return (id, Name(id)); }
        finally { Native.LocalFree(pointer); }
    }

    internal static List<PowerPlan> All()
    {
        var plans = new List<PowerPlan>();
        var buffer = new byte[16];
        for (uint index = 0; ; index++)
        {
            uint size = (uint)buffer.Length;
            uint code = Native.PowerEnumerate(0, 0, 0, AccessScheme, index, buffer, ref size);
            if (code == NoMoreItems) break;
            Native.Check(code);
            var id = new Guid(buffer);
            plans.Add(new PowerPlan { Id = id, Name = Name(id) });
        }
        return plans;
    }

    internal static string Name(Guid scheme)
    {
        // The first call only reports the size in bytes, including the terminating null.
        uint size = 0;
        Native.Check(Native.PowerReadFriendlyName(0, ref scheme, 0, 0, null!, ref size));
        var buffer = new byte[size];
        Native.Check(Native.PowerReadFriendlyName(0, ref scheme, 0, 0, buffer, ref size));
        return Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0');
    }

    internal static TimeoutState Setting(Guid scheme, Guid subgroup, Guid setting)
    {
        Native.Check(PowerReadACValueIndex(0, ref scheme, ref subgroup, ref setting, out uint ac));
        Native.Check(PowerReadDCValueIndex(0, ref scheme, ref subgroup, ref setting, out uint dc));
        return new TimeoutState { AcSeconds = ac, DcSeconds = dc };
    }
}
