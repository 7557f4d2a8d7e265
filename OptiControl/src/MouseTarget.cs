namespace OptiControl;

/// <summary>
/// Pointer speed (1–20) and the acceleration triple of Windows: Threshold1, Threshold2 and
/// Acceleration 0 means "Enhance pointer precision" is off.
/// </summary>
public sealed class MouseState
{
    public MouseState() { }
    public MouseState(int speed, int threshold1, int threshold2, int acceleration)
    { Speed = speed; Threshold1 = threshold1; Threshold2 = threshold2; Acceleration = acceleration; }
    public int Speed { get; set; }
    public int Threshold1 { get; set; }
    public int Threshold2 { get; set; }
    public int Acceleration { get; set; }
    public override string ToString() => $"Prędkość {Speed}/20 · przyspieszenie {(Acceleration == 0 ? "wyłączone" : "włączone")}";
}

/// <summary>
/// The current user's pointer speed and acceleration through SystemParametersInfo
/// (SPI_GET/SETMOUSE, SPI_GET/SETMOUSESPEED), saved to the profile and broadcast.
/// </summary>
public sealed class MouseTarget : IChangeTarget
{
    /// <summary>
    /// UpdateAndBroadcast combines SPIF_UPDATEINIFILE (1) and SPIF_SENDCHANGE (2).
    /// </summary>
    const uint GetMouse = 0x0003, SetMouse = 0x0004, GetSpeed = 0x0070, SetSpeed = 0x0071, UpdateAndBroadcast = 3;
    public string Kind => "mouse";
    public string Target => "current-user";
    public string Title => "Mysz · prędkość i przyspieszenie wskaźnika";
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    /// <summary>The registry values MouseSpeed and MouseSensitivity hold the same settings.</summary>
    public IEnumerable<(string Kind, string Target)> ConflictsWith => [("user-setting", "mouse-speed"), ("user-setting", "mouse-sensitivity-raw")];

    public string Read()
    {
        // SPI_GETMOUSE fills three ints in the order Threshold1, Threshold2, Acceleration.
        var values = new int[3]; var speed = 0;
        Native.Check(Native.MouseParameters(GetMouse, 0, values, 0));
        Native.Check(Native.SystemParameterRead(GetSpeed, 0, ref speed, 0));
        return Json.Encode(new MouseState(speed, values[0], values[1], values[2]));
    }
    public void Validate(string state)
    {
        var value = Json.Decode<MouseState>(state);
        // Acceleration is the Windows level 0–2; thresholds only need to be non-negative.
        if (value.Speed is < 1 or > 20 || value.Acceleration is < 0 or > 2 || value.Threshold1 < 0 || value.Threshold2 < 0)
            throw new ArgumentException("Prędkość musi wynosić 1–20, a przyspieszenie 0–2.");
    }
    public void Write(string state)
    {
        Validate(state);
        var value = Json.Decode<MouseState>(state);
        // The triple is written before the speed, so a failing speed write leaves the new
        // acceleration in place.
        Native.Check(Native.MouseParameters(SetMouse, 0, [value.Threshold1, value.Threshold2, value.Acceleration], UpdateAndBroadcast));
        Native.Check(Native.SystemParameterWrite(SetSpeed, 0, value.Speed, UpdateAndBroadcast));
    }
    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<MouseState>(a); var y = Json.Decode<MouseState>(b);
        // All four numbers count, though ToString shows only the speed and whether acceleration is
        // on.
        return x.Speed == y.Speed && x.Threshold1 == y.Threshold1 && x.Threshold2 == y.Threshold2 && x.Acceleration == y.Acceleration;
    }
}
