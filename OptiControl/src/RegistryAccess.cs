using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// RegistryState.Kind numbers (RegistryValueKind as int) that callers compare against.
/// </summary>
public static class RegistryKind
{
    public const int String = (int)RegistryValueKind.String;
    public const int Dword = (int)RegistryValueKind.DWord;
}

/// <summary>
/// HKCU access for the per-user targets; tests swap in a fake.
/// </summary>
public interface IUserRegistry
{
    RegistryState Read(UserSetting setting);
    void Write(UserSetting setting, RegistryState value);
    RegistryState ReadRaw(string subKey, string valueName);
    /// <summary>
    /// A state with Exists false deletes the value and leaves the key.
    /// </summary>
    void WriteRaw(string subKey, string valueName, RegistryState value);
    bool SubKeyExists(string subKey);
    void EnsureSubKeyExists(string subKey);
    /// <summary>
    /// True when the key holds a value other than ownedValueName (any value when it is null) or a
    /// subkey other than allowedChildSubKey (any subkey when it is null).
    /// </summary>
    bool HasForeignEntries(string subKey, string? ownedValueName, string? allowedChildSubKey = null);
    /// <summary>
    /// Deletes the key only when it has no values and no subkeys; a missing key counts as deleted.
    /// </summary>
    bool TryDeleteEmptySubKey(string subKey);
}

/// <summary>
/// HKLM access for the machine-wide targets; same rules as IUserRegistry.
/// </summary>
public interface IMachineRegistry
{
    RegistryState Read(string subKey, string valueName);
    void Write(string subKey, string valueName, RegistryState value);
    bool SubKeyExists(string subKey);
    void EnsureSubKeyExists(string subKey);
    bool HasForeignEntries(string subKey, string? ownedValueName, string? allowedChildSubKey = null);
    bool TryDeleteEmptySubKey(string subKey);
}

/// <summary>
/// The real HKCU. The 64-bit view is opened so a 32-bit process reaches the same keys (e.g.
/// Software\Classes\CLSID) as 64-bit Explorer; on a 32-bit Windows it is the only view.
/// </summary>
public sealed class NativeUserRegistry : IUserRegistry
{
    private static RegistryKey Hive() => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
    public RegistryState Read(UserSetting setting) => ReadRaw(setting.Key, setting.Value);
    public void Write(UserSetting setting, RegistryState value) => WriteRaw(setting.Key, setting.Value, value);
    public RegistryState ReadRaw(string subKey, string valueName) { using var hive = Hive(); return RegistryHiveHelper.ReadValue(hive, subKey, valueName); }
    public void WriteRaw(string subKey, string valueName, RegistryState value) { using var hive = Hive(); RegistryHiveHelper.WriteValue(hive, subKey, valueName, value); }
    public bool SubKeyExists(string subKey) { using var hive = Hive(); return RegistryHiveHelper.SubKeyExists(hive, subKey); }
    public void EnsureSubKeyExists(string subKey) { using var hive = Hive(); RegistryHiveHelper.EnsureSubKeyExists(hive, subKey); }
    public bool HasForeignEntries(string subKey, string? ownedValueName, string? allowedChildSubKey = null) { using var hive = Hive(); return RegistryHiveHelper.HasForeignEntries(hive, subKey, ownedValueName, allowedChildSubKey); }
    public bool TryDeleteEmptySubKey(string subKey) { using var hive = Hive(); return RegistryHiveHelper.TryDeleteEmptySubKey(hive, subKey); }
}

/// <summary>
/// The real HKLM, 64-bit view: SOFTWARE paths such as Image File Execution Options and the MMCSS
/// profile would otherwise land in Wow6432Node for a 32-bit process.
/// </summary>
public sealed class NativeMachineRegistry : IMachineRegistry
{
    private static RegistryKey Hive() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
    public RegistryState Read(string subKey, string valueName) { using var hive = Hive(); return RegistryHiveHelper.ReadValue(hive, subKey, valueName); }
    public void Write(string subKey, string valueName, RegistryState value) { using var hive = Hive(); RegistryHiveHelper.WriteValue(hive, subKey, valueName, value); }
    public bool SubKeyExists(string subKey) { using var hive = Hive(); return RegistryHiveHelper.SubKeyExists(hive, subKey); }
    public void EnsureSubKeyExists(string subKey) { using var hive = Hive(); RegistryHiveHelper.EnsureSubKeyExists(hive, subKey); }
    public bool HasForeignEntries(string subKey, string? ownedValueName, string? allowedChildSubKey = null) { using var hive = Hive(); return RegistryHiveHelper.HasForeignEntries(hive, subKey, ownedValueName, allowedChildSubKey); }
    public bool TryDeleteEmptySubKey(string subKey) { using var hive = Hive(); return RegistryHiveHelper.TryDeleteEmptySubKey(hive, subKey); }
}

/// <summary>
/// Converts between live registry values and RegistryState snapshots. The hive passed in carries
/// its view (see RegistryKey.OpenBaseKey). Data is JSON: DWORD/QWORD as numbers, REG_SZ and
/// REG_EXPAND_SZ as unexpanded text, REG_MULTI_SZ as a string array, REG_BINARY as upper-case hex.
/// </summary>
public static class RegistryHiveHelper
{
    public static RegistryState ReadValue(RegistryKey hive, string subKey, string valueName)
    {
        using var key = hive.OpenSubKey(subKey);
        var data = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (key is null || data is null) return new RegistryState { Exists = false };
        // Kinds this code cannot write back (REG_NONE, REG_LINK ...) are still read, as hex;
        // ValidateStructuralState then refuses to overwrite them.
        return new RegistryState
        {
            Exists = true,
            Kind = (int)key.GetValueKind(valueName),
            Data = data switch
            {
                int number => Json.Encode(number),
                long number => Json.Encode(number),
                string text => Json.Encode(text),
                string[] lines => Json.Encode(lines),
                byte[] bytes => Json.Encode(Convert.ToHexString(bytes)),
                _ => throw new InvalidDataException("Nieobsługiwany typ wartości rejestru: " + valueName),
            },
        };
    }

    /// <summary>
    /// A state with Exists false deletes the value (a missing key stays missing); otherwise the key
    /// is created and the value written with its exact kind.
    /// </summary>
    public static void WriteValue(RegistryKey hive, string subKey, string valueName, RegistryState state)
    {
        ValidateStructuralState(state);
        if (!state.Exists)
        {
            using var existing = hive.OpenSubKey(subKey, true);
            existing?.DeleteValue(valueName, false);
            return;
        }
        using var key = hive.CreateSubKey(subKey) ?? throw new IOException("Nie można otworzyć klucza rejestru: " + subKey);
        key.SetValue(valueName, Decode(state), (RegistryValueKind)state.Kind);
    }

    /// <summary>
    /// An absent state is always valid. A present one must have a kind this code can write back
    /// and data that decodes for that kind, e.g. a DWORD whose data is "not-an-int" is refused.
    /// </summary>
    public static void ValidateStructuralState(RegistryState state)
    {
        if (state is null) throw new InvalidDataException("Brak stanu wartości rejestru.");
        if (state.Exists) Decode(state);
    }

    private static object Decode(RegistryState state)
    {
        if (state.Data is null) throw new InvalidDataException("Brak danych wartości rejestru.");
        try
        {
            return (RegistryValueKind)state.Kind switch
            {
                RegistryValueKind.DWord => Json.Decode<int>(state.Data),
                RegistryValueKind.QWord => Json.Decode<long>(state.Data),
                RegistryValueKind.String or RegistryValueKind.ExpandString => Json.Decode<string>(state.Data),
                RegistryValueKind.MultiString => Json.Decode<string[]>(state.Data) is var lines && lines.All(l => l is not null) ? lines
                    : throw new InvalidDataException("Pusta pozycja w REG_MULTI_SZ."),
                RegistryValueKind.Binary => Convert.FromHexString(Json.Decode<string>(state.Data)),
                _ => throw new InvalidDataException($"Nieobsługiwany typ wartości rejestru: {state.Kind}."),
            };
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or FormatException)
        {
            throw new InvalidDataException($"Dane wartości rejestru nie pasują do typu {(RegistryValueKind)state.Kind}.", error);
        }
    }

    internal static bool SubKeyExists(RegistryKey hive, string subKey)
    {
        using var key = hive.OpenSubKey(subKey);
        return key is not null;
    }

    internal static void EnsureSubKeyExists(RegistryKey hive, string subKey)
    {
        using var key = hive.CreateSubKey(subKey) ?? throw new IOException("Nie można utworzyć klucza rejestru: " + subKey);
    }

    internal static bool HasForeignEntries(RegistryKey hive, string subKey, string? ownedValueName, string? allowedChildSubKey)
    {
        using var key = hive.OpenSubKey(subKey);
        if (key is null) return false;
        return key.GetValueNames().Any(name => ownedValueName is null || !string.Equals(name, ownedValueName, StringComparison.OrdinalIgnoreCase))
            || key.GetSubKeyNames().Any(name => allowedChildSubKey is null || !string.Equals(name, allowedChildSubKey, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool TryDeleteEmptySubKey(RegistryKey hive, string subKey)
    {
        using (var key = hive.OpenSubKey(subKey))
        {
            if (key is null) return true;
            if (key.ValueCount > 0 || key.SubKeyCount > 0) return false;
        }
        hive.DeleteSubKey(subKey, false);
        return true;
    }
}
