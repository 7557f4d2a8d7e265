/*
 * Reads and writes SmoothMouseXCurve and SmoothMouseYCurve under Control Panel\Mouse as a JSON
 * MouseCurveState holding two RegistryStates. Validate checks that a desired state's curves have
 * binary kind and exactly 40 bytes, and it also checks the live values. Write only repeats the
 * structural check, then writes X and then Y. Equivalent compares both curves and ignores hex
 * letter case.
 */
using System;
using Microsoft.Win32;

namespace OptiControl;

public sealed class MouseCurveState
{
    public RegistryState XCurve { get; set; } = new();
    public RegistryState YCurve { get; set; } = new();
}

public sealed class MouseCurveTarget : IChangeTarget
{
    public const string MouseSubKey = @"Control Panel\Mouse";
    /// <summary>
    /// Each of the four constants is 80 hex digits, which decode to the 40 bytes that
    /// ValidateDesiredCurve demands.
    /// </summary>
    public const string LinearXHex = "0000000000000000C0CC0C0000000000809919000000000040662600000000000033330000000000";
    public const string LinearYHex = "0000000000000000000038000000000000007000000000000000A800000000000000E00000000000";
    public const string DefaultXHex = "0000000000000000156E000000000000004001000000000029DC0300000000000000280000000000";
    public const string DefaultYHex = "0000000000000000FD11010000000000002404000000000000FC12000000000000C0BB0100000000";
    private readonly IUserRegistry registry;

    public MouseCurveTarget() : this(new NativeUserRegistry()) { }
    public MouseCurveTarget(IUserRegistry userRegistry) { registry = userRegistry; }

    public string Kind => "mouse-curve";
    public string Target => "smooth-mouse-curves";
    public string Title => @"Krzywe SmoothMouseXCurve / SmoothMouseYCurve (40 B REG_BINARY)";
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    public static string LinearState() => Json.Encode(new MouseCurveState { XCurve = RegistryState.Binary(LinearXHex), YCurve = RegistryState.Binary(LinearYHex) });
    public static string DefaultWindowsState() => Json.Encode(new MouseCurveState { XCurve = RegistryState.Binary(DefaultXHex), YCurve = RegistryState.Binary(DefaultYHex) });

    public string Read() => Json.Encode(new MouseCurveState
    {
        XCurve = registry.ReadRaw(MouseSubKey, "SmoothMouseXCurve"),
        YCurve = registry.ReadRaw(MouseSubKey, "SmoothMouseYCurve"),
    });

    /// <summary>
    /// An absent curve passes, so a desired state may delete a value. Data is a JSON-encoded hex
    /// string. With 79 digits, FromHexString throws FormatException, which is rethrown as
    /// ArgumentException. With 78 digits, the string decodes to 39 bytes and fails the length
    /// check.
    /// </summary>
    private static void ValidateDesiredCurve(RegistryState curve, string name)
    {
        if (!curve.Exists)
            return;
        if (curve.Kind != (int)RegistryValueKind.Binary)
            throw new ArgumentException(name + " musi mieć typ REG_BINARY.");
        var value = Json.Decode<string>(curve.Data);
        byte[] payload;
        try { payload = Convert.FromHexString(value); }
        catch (FormatException) { throw new ArgumentException(name + " zawiera nieprawidłowy zapis szesnastkowy."); }
        if (payload.Length != 40)
            throw new ArgumentException(name + " musi mieć dokładnie 40 bajtów (5 punktów 64-bit).");
    }

    public void Validate(string state)
    {
        var desired = Json.Decode<MouseCurveState>(state);
        ValidateDesiredCurve(desired.XCurve, "SmoothMouseXCurve");
        ValidateDesiredCurve(desired.YCurve, "SmoothMouseYCurve");
        // The live values are read and checked too, so Validate fails if the current registry
        // content fails the structural check, even when the desired state is fine.
        var current = Json.Decode<MouseCurveState>(Read());
        RegistryHiveHelper.ValidateStructuralState(current.XCurve);
        RegistryHiveHelper.ValidateStructuralState(current.YCurve);
    }

    public void Write(string state)
    {
        // Write does not repeat the kind and 40-byte checks, so those rules hold only when
        // Validate ran first.
        var desired = Json.Decode<MouseCurveState>(state);
        RegistryHiveHelper.ValidateStructuralState(desired.XCurve);
        RegistryHiveHelper.ValidateStructuralState(desired.YCurve);
        registry.WriteRaw(MouseSubKey, "SmoothMouseXCurve", desired.XCurve);
        registry.WriteRaw(MouseSubKey, "SmoothMouseYCurve", desired.YCurve);
    }

    public bool Equivalent(string a, string b)
    {
        var left = Json.Decode<MouseCurveState>(a);
        var right = Json.Decode<MouseCurveState>(b);
        return CurveEqual(left.XCurve, right.XCurve) && CurveEqual(left.YCurve, right.YCurve);
    }
    /// <summary>
    /// Absent curves are equal whatever their data. Present curves need the same kind and Data
    /// compared with OrdinalIgnoreCase, so hex written as c0cc and as C0CC match.
    /// </summary>
    private static bool CurveEqual(RegistryState a, RegistryState b) => a.Exists == b.Exists && (!a.Exists || (a.Kind == b.Kind && string.Equals(a.Data, b.Data, StringComparison.OrdinalIgnoreCase)));
}
