using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// A registry value with a fixed desired value. A key without a hive lies under
/// HKCU\Software\OptiControl. With a mask, only the masked bits of a numeric value are owned: a
/// write keeps the other bits, and states are compared on the masked bits only. The state is the
/// value as text ("" when absent; a number is a DWORD or QWORD).
/// </summary>
public sealed class ValueChangeTarget : IOwnedChangeTarget
{
    readonly RegistryHive hive;
    readonly string subKey;
    public ValueChangeTarget(string key, string name, string value, ulong mask = 0, string? original = null)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name) || name.Contains('\0')) throw new ArgumentException("Nieprawidłowa wartość: " + key + "\\" + name);
        var split = key.IndexOf('\\');
        var root = split < 0 ? "" : key[..split].ToUpperInvariant();
        (hive, subKey) = root switch
        {
            "HKCU" or "HKEY_CURRENT_USER" => (RegistryHive.CurrentUser, key[(split + 1)..]),
            "HKLM" or "HKEY_LOCAL_MACHINE" => (RegistryHive.LocalMachine, key[(split + 1)..]),
            _ => (RegistryHive.CurrentUser, @"Software\OptiControl\" + key),
        };
        Key = key; Name = name; Value = value ?? ""; Mask = mask; Original = original;
    }

    public string Key { get; }
    public string Name { get; }
    public string Value { get; }
    public ulong Mask { get; }
    public string? Original { get; }
    public string Kind => "value-change";
    public string Target => System.Text.Json.JsonSerializer.Serialize(new[] { Key, Name });
    public string Title => "Wartość " + Name + " (" + Key + ")";
    public bool RequiresAdmin => hive == RegistryHive.LocalMachine;
    public bool HasEnded => false;
    public string? StateOwner { get; set; }
    public int BatchSupport => 0;
    public string? KnownOriginalState => Original;
    public string? OptimizedState => Value;

    public string Read()
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(subKey);
        return key?.GetValue(Name) switch { null => "", int n => unchecked((uint)n).ToString(), long n => unchecked((ulong)n).ToString(), var other => other.ToString() ?? "" };
    }

    public void Validate(string state)
    {
        if (state is null || state.Contains('\0')) throw new ArgumentException("Nieprawidłowy stan wartości " + Name + ".");
        if (Mask != 0 && state.Length > 0 && !ulong.TryParse(state, out _)) throw new ArgumentException("Wartość z maską musi być liczbą: " + Name);
    }

    public void Write(string state)
    {
        Validate(state);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        if (state.Length == 0) { using var existing = root.OpenSubKey(subKey, true); existing?.DeleteValue(Name, false); return; }
        using var key = root.CreateSubKey(subKey) ?? throw new IOException("Nie można otworzyć klucza: " + Key);
        if (!ulong.TryParse(state, out var number)) { key.SetValue(Name, state, RegistryValueKind.String); return; }
        if (Mask != 0)
        {
            var current = ulong.TryParse(Read(), out var now) ? now : 0UL;
            number = current & ~Mask | number & Mask;
        }
        if (number <= uint.MaxValue) key.SetValue(Name, unchecked((int)(uint)number), RegistryValueKind.DWord);
        else key.SetValue(Name, unchecked((long)number), RegistryValueKind.QWord);
    }

    public bool Equivalent(string a, string b) =>
        Mask != 0 && ulong.TryParse(a, out var x) && ulong.TryParse(b, out var y) ? (x & Mask) == (y & Mask) : a == b;
}
