/*
 * Reads and writes keyboard repeat and accessibility-key state through SystemParametersInfoW,
 * exposed as two IChangeTarget implementations. Each target reads a state from IKeyboardApi as
 * JSON and validates a requested JSON state. Its Write validates again before writing.
 * KeyboardAccessState.Without builds the usual requested state: features and their shortcuts off,
 * with timings kept. The flag masks applied on read match those enforced by
 * KeyboardAccessTarget.Validate.
 */
using System.Runtime.InteropServices; 
namespace OptiControl;

public sealed class KeyboardRepeatState { public int Delay { get; set; } public int Speed { get; set; } public override string ToString() => $"Opóźnienie {Delay}/3 · tempo {Speed}/31";
  /// <summary>Windows accepts a repeat delay of 0–3 and a repeat speed of 0–31.</summary>
  public void Validate() { if (Delay < 0 || Delay > 3 || Speed < 0 || Speed > 31) throw new ArgumentException("Opóźnienie musi wynosić 0–3, a tempo 0–31."); } }

/// <summary>
/// Stan funkcji ułatwień dostępu klawiatury (Filter, Sticky i Toggle Keys) wraz z parametrami czasowymi.
/// </summary>
public sealed class KeyboardAccessState
{
    public uint FilterFlags { get; set; }
    public uint StickyFlags { get; set; }
    public uint ToggleFlags { get; set; }
    public uint WaitMs { get; set; }
    public uint DelayMs { get; set; }
    public uint RepeatMs { get; set; }
    public uint BounceMs { get; set; }

    /// <summary>Tworzy stan bez zaznaczonych funkcji dostępu i ich skrótów, pozostawiając parametry czasowe.</summary>
    public KeyboardAccessState Without(bool filter, bool sticky, bool toggle)
    {
        // A JSON round trip makes an independent copy, so the state used as a base stays
        // unchanged.
        var value = Json.Decode<KeyboardAccessState>(Json.Encode(this));
        // Mask 5 clears bit 1 (on) and bit 4 (shortcut), as Describe reads them, and keeps bit 2
        // and the rest; for example, flags 7 become 2.
        if (filter) value.FilterFlags &= ~5u;
        if (sticky) value.StickyFlags &= ~5u;
        if (toggle) value.ToggleFlags &= ~5u;
        return value;
    }
    public static string Describe(uint flags)
    {
        return ((flags & 1) != 0 ? "włączone" : "wyłączone") + " · skrót " + ((flags & 4) != 0 ? "aktywny" : "wyłączony");
    }
    /// <inheritdoc />
    public override string ToString() => "Filter Keys: " + Describe(FilterFlags) + "\r\nSticky Keys: " + Describe(StickyFlags) + "\r\nToggle Keys: " + Describe(ToggleFlags);
}
public sealed class NativeKeyboardApi : IKeyboardApi
{
    /// <summary>
    /// Both structs start with a Size field that is set to the marshaled struct size before each
    /// call.
    /// </summary>
    private struct AccessKeys { public uint Size; public uint Flags; }
    private struct FilterKeys { public uint Size, Flags, Wait, Delay, Repeat, Bounce; }
    /// <summary>
    /// Two imports of the same entry point differ only in the struct passed by reference.
    /// </summary>
    [DllImport("user32.dll", EntryPoint="SystemParametersInfoW", SetLastError=true)] private static extern bool FilterParameters(uint action, uint parameter, ref FilterKeys value, uint flags);
    [DllImport("user32.dll", EntryPoint="SystemParametersInfoW", SetLastError=true)] private static extern bool AccessParameters(uint action, uint parameter, ref AccessKeys value, uint flags);
    /// <summary>
    /// Delay and speed come from two separate calls, and the results are not checked against the
    /// 0–3 and 0–31 ranges here.
    /// </summary>
    public KeyboardRepeatState ReadRepeat() { int delay=0,speed=0; Native.Check(Native.SystemParameterRead(0x16,0,ref delay,0)); Native.Check(Native.SystemParameterRead(0x0A,0,ref speed,0)); return new(){Delay=delay,Speed=speed}; }
    public void WriteRepeat(KeyboardRepeatState value){ Native.Check(Native.SystemParameterWrite(0x0017,(uint)value.Delay,IntPtr.Zero,3)); Native.Check(Native.SystemParameterWrite(0x000B,(uint)value.Speed,IntPtr.Zero,3)); }
    public KeyboardAccessState ReadAccess()
    {
        var filter=new FilterKeys{Size=(uint)Marshal.SizeOf<FilterKeys>()}; var sticky=new AccessKeys{Size=(uint)Marshal.SizeOf<AccessKeys>()}; var toggle=new AccessKeys{Size=(uint)Marshal.SizeOf<AccessKeys>()};
        Native.Check(FilterParameters(0x32,filter.Size,ref filter,0)); Native.Check(AccessParameters(0x3A,sticky.Size,ref sticky,0)); Native.Check(AccessParameters(0x34,toggle.Size,ref toggle,0));
        // Flags are cut to the same bit masks that KeyboardAccessTarget.Validate allows, so a
        // freshly read state passes that mask check.
        return new() { FilterFlags=filter.Flags & 127, StickyFlags=sticky.Flags & 511, ToggleFlags=toggle.Flags & 63, WaitMs=filter.Wait, DelayMs=filter.Delay, RepeatMs=filter.Repeat, BounceMs=filter.Bounce };
    }
    public void WriteAccess(KeyboardAccessState value)
    {
        var filter=new FilterKeys{Size=(uint)Marshal.SizeOf<FilterKeys>(),Flags=value.FilterFlags,Wait=value.WaitMs,Delay=value.DelayMs,Repeat=value.RepeatMs,Bounce=value.BounceMs}; var sticky=new AccessKeys{Size=(uint)Marshal.SizeOf<AccessKeys>(),Flags=value.StickyFlags}; var toggle=new AccessKeys{Size=(uint)Marshal.SizeOf<AccessKeys>(),Flags=value.ToggleFlags};
        // Filter, sticky and toggle settings are written by three separate calls in that order.
        Native.Check(FilterParameters(0x33,filter.Size,ref filter,3)); Native.Check(AccessParameters(0x3B,sticky.Size,ref sticky,3)); Native.Check(AccessParameters(0x35,toggle.Size,ref toggle,3));
    }
}
/// <summary>
/// Write validates the state again before writing, and Equivalent compares only Delay and Speed.
/// </summary>
public sealed class KeyboardRepeatTarget : IChangeTarget { private readonly IKeyboardApi api; public KeyboardRepeatTarget(IKeyboardApi? keyboardApi=null){api=keyboardApi??new NativeKeyboardApi();} public string Kind=>"keyboard-repeat"; public string Target=>"current-user"; public string Title=>"Klawiatura · powtarzanie klawiszy"; public bool RequiresAdmin=>false; public bool HasEnded=>false; public string Read()=>Json.Encode(api.ReadRepeat()); public void Validate(string state){Json.Decode<KeyboardRepeatState>(state).Validate();} public void Write(string state){Validate(state); api.WriteRepeat(Json.Decode<KeyboardRepeatState>(state));} public bool Equivalent(string a,string b){var x=Json.Decode<KeyboardRepeatState>(a); var y=Json.Decode<KeyboardRepeatState>(b); return x.Delay==y.Delay && x.Speed==y.Speed;} }
/// <summary>
/// ConflictsWith names the keyboard-response change for the same user. Validate first rejects bits
/// outside the read masks. Then the availability bit must be set in all three flag sets: for
/// example, Filter 3, Sticky 2, Toggle 0 gives 3 &amp; 2 &amp; 0 &amp; 2 = 0 and is refused.
/// Equivalent compares the re-encoded states, not the raw strings.
/// </summary>
public sealed class KeyboardAccessTarget:IChangeTarget { public IEnumerable<(string,string)> ConflictsWith{get{yield return ("keyboard-response","current-user");}} private readonly IKeyboardApi api; public KeyboardAccessTarget(IKeyboardApi? keyboardApi=null){api=keyboardApi??new NativeKeyboardApi();} public string Kind=>"keyboard-access"; public string Target=>"current-user"; public string Title=>"Klawiatura · Filter/Sticky/Toggle Keys"; public bool RequiresAdmin=>false; public bool HasEnded=>false; public string Read()=>Json.Encode(api.ReadAccess()); public void Validate(string state){var v=Json.Decode<KeyboardAccessState>(state); if((v.FilterFlags & ~127u)!=0 || (v.StickyFlags & ~511u)!=0 || (v.ToggleFlags & ~63u)!=0)throw new ArgumentException("Nieprawidłowe flagi funkcji klawiatury.");
    // Flag 2 is FKF/SKF/TKF_AVAILABLE. OptiControl only switches a feature and its shortcut (Without), so a state
    // that makes a feature unavailable is refused.
    if((v.FilterFlags & v.StickyFlags & v.ToggleFlags & 2u)==0)throw new ArgumentException("Stan wyłącza dostępność funkcji Filter/Sticky/Toggle Keys. OptiControl zmienia tylko ich włączenie i skrót.");} public void Write(string state){Validate(state); api.WriteAccess(Json.Decode<KeyboardAccessState>(state));} public bool Equivalent(string a,string b){return Json.Encode(Json.Decode<KeyboardAccessState>(a))==Json.Encode(Json.Decode<KeyboardAccessState>(b));} }
/// <summary>
/// Value names are matched ordinally, so names differing only in case count as distinct keys.
/// </summary>
public sealed class KeyboardResponseState { public bool KeyPresent { get; set; } public Dictionary<string,RegistryState> Values { get; set; } = new(StringComparer.Ordinal); }
