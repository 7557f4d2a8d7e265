/*
 * Represents a display's mode as records and exposes it as a change target that lets only the
 * refresh rate change. A snapshot pairs the current and stored timings and moves as JSON. Validate
 * checks a desired snapshot against a fresh read, the display list, the reported modes and two
 * api.Test calls. Write applies a snapshot without repeating any of these checks.
 */
namespace OptiControl;

public sealed record DisplayTiming(uint Width, uint Height, uint Bits, uint Hertz, uint Flags, uint Orientation, uint Scaling, int X, int Y, uint Fields = DisplayNative.DmPelsWidth | DisplayNative.DmPelsHeight | DisplayNative.DmBitsPerPel | DisplayNative.DmDisplayFrequency | DisplayNative.DmDisplayFlags | DisplayNative.DmDisplayOrientation | DisplayNative.DmPosition)
{
    /// <summary>
    /// Copies this record with the other's Hertz, so every field except Hertz must match, Fields
    /// included; 1920×1080 at 60 and at 144 gives true.
    /// </summary>
    public bool SameGeometry(DisplayTiming other) => this with { Hertz = other.Hertz } == other;
    /// <summary>
    /// A Hertz of 0 or 1 shows the default/unknown label instead of a number.
    /// </summary>
    public override string ToString() => $"{Width} × {Height} · {(Hertz > 1 ? Hertz + " Hz (nominalnie)" : "Hz: domyślne / nieznane")} · {Bits} bpp";
}
public sealed record DisplaySnapshot(DisplayTiming Current, DisplayTiming Stored);
public sealed record DisplayEntry(DisplayIdentity Identity, string Monitor, string Adapter, bool Primary, int ActiveMonitors)
{ public override string ToString() => Monitor + " · " + Identity.DeviceName + (Primary ? " · główny" : ""); }
public sealed class DisplayModeTarget : IChangeTarget
{
    readonly DisplayIdentity identity;
    readonly IDisplayModeApi api;
    public DisplayModeTarget(string encoded, IDisplayModeApi? api = null) { identity = Json.Decode<DisplayIdentity>(encoded); identity.Validate(); this.api = api ?? new NativeDisplayModeApi(); }
    public string Kind => "display-mode";
    public string Target => Json.Encode(identity);
    public string Title => "Odświeżanie ekranu: " + identity.DeviceName;
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    public string Read() => Json.Encode(api.Read(identity));
    public bool Equivalent(string a, string b) => Json.Decode<DisplaySnapshot>(a) == Json.Decode<DisplaySnapshot>(b);
    /// <summary>
    /// Setting the same Hertz on both timings keeps Current.Hertz equal to Stored.Hertz, so
    /// Validate does not require Stored to be unchanged.
    /// </summary>
    public static DisplaySnapshot WithRefresh(DisplaySnapshot original, uint hertz) => new(original.Current with { Hertz = hertz }, original.Stored with { Hertz = hertz });
    public void Validate(string state)
    {
        var desired = Json.Decode<DisplaySnapshot>(state);
        var before = api.Read(identity);
        // SingleOrDefault throws on duplicate matches; when there is no match the result is null,
        // which is not 1, so this throws too.
        if (api.List().SingleOrDefault(e => e.Identity == identity)?.ActiveMonitors != 1)
            throw new InvalidOperationException("Zmiana Hz wymaga jednego jednoznacznie zidentyfikowanego monitora na wybranym wyjściu.");
        // Hertz must be at least 2. Differing current and stored Hertz is allowed only when Stored
        // is unchanged. The current and stored timings read before must already share geometry.
        if (desired.Current is null || desired.Stored is null || desired.Current.Hertz < 2 ||
            (desired.Current.Hertz != desired.Stored.Hertz && desired.Stored != before.Stored) ||
            !before.Current.SameGeometry(desired.Current) || !before.Stored.SameGeometry(desired.Stored) || !before.Current.SameGeometry(before.Stored))
            throw new ArgumentException("Można zmienić tylko Hz bez zmiany rozdzielczości, orientacji i układu. Zamknij wyłączny pełny ekran i odczytaj ekrany ponownie.");
        // Position and scaling are not compared here; they were checked through SameGeometry
        // above.
        if (!api.Modes(identity).Any(m => m.Width == desired.Current.Width && m.Height == desired.Current.Height && m.Bits == desired.Current.Bits && m.Hertz == desired.Current.Hertz && m.Flags == desired.Current.Flags && m.Orientation == desired.Current.Orientation))
            throw new ArgumentException("Ta częstotliwość nie jest zgłaszana jako zgodna z tym ekranem.");
        api.Test(identity, desired.Current);
        api.Test(identity, desired.Stored);
    }
    public void Write(string state) => api.Write(identity, Json.Decode<DisplaySnapshot>(state));
}
