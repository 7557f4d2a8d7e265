/*
 * Reads and writes the user's Windows power mode for one scope, charger or battery, as a change
 * target. PowerModeTarget keeps the scope as a battery flag, encodes the mode GUID with
 * Json.Encode as its state, and hands every read and write to an IPowerModeApi. That api defaults
 * to NativePowerModeApi, which calls the powrprof AC or DC function chosen by the flag.
 */
using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// The Windows power mode (Settings → Power) chosen for one scope: "ac" on the charger, "dc" on
/// battery. State is the mode GUID; Guid.Empty is the balanced mode.
/// </summary>
public sealed class PowerModeTarget : IChangeTarget
{
    public static readonly Guid BestPerformance = new("ded574b5-45a0-4f42-8737-46345c09c238");
    public static readonly Guid BestEfficiency = new("961cc777-2547-4f9d-8174-7d86181b8a7a");
    readonly IPowerModeApi api; readonly bool battery;

    /// <summary>
    /// The bool overload maps true to "dc" and false to "ac", so both constructors pass through the
    /// same scope check.
    /// </summary>
    public PowerModeTarget(bool battery, IPowerModeApi? api = null) : this(battery ? "dc" : "ac", api) { }
    public PowerModeTarget(string scope, IPowerModeApi? api = null)
    {
        // Any other scope text, including "AC" in another case, throws. Target rebuilds the same
        // lowercase string from battery, so a record's Target round-trips through this
        // constructor.
        if (scope is not ("ac" or "dc")) throw new ArgumentException("Tryb zasilania dotyczy zasilacza (ac) albo baterii (dc).");
        battery = scope == "dc";
        this.api = api ?? new NativePowerModeApi();
    }

    public string Kind => "power-mode";
    public string Target => battery ? "dc" : "ac";
    public string Title => "Tryb zasilania Windows · " + (battery ? "bateria" : "zasilacz");
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    public string Read() => Json.Encode(api.Read(battery));
    public void Validate(string state)
    {
        // Only the three listed GUIDs pass. Any other mode is refused here, even one Read can
        // return and Describe names as "Inny tryb".
        var mode = Json.Decode<Guid>(state);
        if (mode != BestPerformance && mode != Guid.Empty && mode != BestEfficiency) throw new ArgumentException("Nieznany tryb zasilania Windows.");
    }
    public void Write(string state) => api.Write(battery, Json.Decode<Guid>(state));
    /// <summary>
    /// Compares the decoded GUIDs, not the text, so two states that encode the same GUID
    /// differently still count as equal.
    /// </summary>
    public bool Equivalent(string a, string b) => Json.Decode<Guid>(a) == Json.Decode<Guid>(b);

    /// <summary>
    /// Always builds a new NativePowerModeApi, so an api injected into an instance plays no part
    /// here.
    /// </summary>
    public static Guid Read(bool battery) => new NativePowerModeApi().Read(battery);

    public static string Describe(Guid mode) =>
        mode == BestPerformance ? "Najlepsza wydajność"
        : mode == Guid.Empty ? "Zrównoważony"
        : mode == BestEfficiency ? "Najlepsza efektywność energetyczna"
        : "Inny tryb (" + mode + ")";
}

/// <summary>The user-configured power mode of each scope through powrprof.dll.</summary>
public sealed class NativePowerModeApi : IPowerModeApi
{
    [DllImport("powrprof.dll")] static extern uint PowerGetUserConfiguredACPowerMode(out Guid mode);
    [DllImport("powrprof.dll")] static extern uint PowerGetUserConfiguredDCPowerMode(out Guid mode);
    [DllImport("powrprof.dll")] static extern uint PowerSetUserConfiguredACPowerMode(ref Guid mode);
    [DllImport("powrprof.dll")] static extern uint PowerSetUserConfiguredDCPowerMode(ref Guid mode);

    public Guid Read(bool battery)
    {
        Guid mode;
        // The battery flag picks the DC call, otherwise the AC call. The result code goes to
        // Native.Check before mode is returned.
        Native.Check(battery ? PowerGetUserConfiguredDCPowerMode(out mode) : PowerGetUserConfiguredACPowerMode(out mode));
        return mode;
    }

    public void Write(bool battery, Guid mode) =>
        Native.Check(battery ? PowerSetUserConfiguredDCPowerMode(ref mode) : PowerSetUserConfiguredACPowerMode(ref mode));
}
