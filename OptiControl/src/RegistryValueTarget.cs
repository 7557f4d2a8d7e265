using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// One registry value named by a full key path ("HKCU\..." or "HKLM\...") and a value name. The
/// state is a RegistryState as JSON, so an absent value restores as absent. Optimized is the value
/// a catalogue option sets; KnownOriginal is the documented value that an absent entry stands for
/// (e.g. a driver default), when there is one. Both are plain text: a number is a DWORD.
/// </summary>
public sealed class RegistryValueTarget : IOwnedChangeTarget
{
    readonly RegistryHive hive;
    readonly string subKey;
    public RegistryValueTarget(string key, string name, string optimized = "1", string? knownOriginal = null)
    {
        var split = (key ?? "").IndexOf('\\');
        var root = split < 0 ? key ?? "" : key![..split];
        hive = root.ToUpperInvariant() switch
        {
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            _ => throw new ArgumentException("Obsługiwane są tylko klucze HKCU i HKLM: " + key),
        };
        subKey = split < 0 ? "" : key![(split + 1)..];
        if (subKey.Length == 0 || string.IsNullOrEmpty(name) || name.Contains('\0')) throw new ArgumentException("Nieprawidłowa wartość rejestru: " + key + "\\" + name);
        Key = key!; Name = name; Optimized = optimized; KnownOriginal = knownOriginal;
    }

    public static RegistryValueTarget FromIdentity(string identity)
    {
        var parts = System.Text.Json.JsonSerializer.Deserialize<string[]>(identity);
        if (parts is not { Length: 2 }) throw new ArgumentException("Nieprawidłowy identyfikator wartości rejestru.");
        return new RegistryValueTarget(parts[0], parts[1]);
    }

    public string Key { get; }
    public string Name { get; }
    public string Optimized { get; }
    public string? KnownOriginal { get; }
    public string Kind => "registry-value";
    public string Target => System.Text.Json.JsonSerializer.Serialize(new[] { Key, Name });
    public string Title => "Rejestr: " + Key + "\\" + Name;
    public bool RequiresAdmin => hive == RegistryHive.LocalMachine;
    public bool HasEnded => false;
    public string? StateOwner { get; set; }
    /// <summary>Each value is written on its own, so any batch size is accepted.</summary>
    public int BatchSupport => 0;
    public string? KnownOriginalState => KnownOriginal is null ? null : Json.Encode(State(KnownOriginal));
    public string? OptimizedState => Json.Encode(State(Optimized));

    static RegistryState State(string text) => int.TryParse(text, out var number) ? RegistryState.Dword(number) : RegistryState.String(text);
    static string Text(RegistryState state) => (RegistryValueKind)state.Kind switch
    {
        RegistryValueKind.DWord => Json.Decode<int>(state.Data).ToString(),
        RegistryValueKind.QWord => Json.Decode<long>(state.Data).ToString(),
        RegistryValueKind.String or RegistryValueKind.ExpandString => Json.Decode<string>(state.Data),
        _ => state.Data,
    };

    RegistryState ReadState()
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return RegistryHiveHelper.ReadValue(root, subKey, Name);
    }

    public string Read() => Json.Encode(ReadState());
    public void Validate(string state) => RegistryHiveHelper.ValidateStructuralState(Json.Decode<RegistryState>(state));
    public void Write(string state)
    {
        var value = Json.Decode<RegistryState>(state);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        RegistryHiveHelper.WriteValue(root, subKey, Name, value);
    }
    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<RegistryState>(a); var y = Json.Decode<RegistryState>(b);
        return x.Exists == y.Exists && (!x.Exists || x.Kind == y.Kind && x.Data == y.Data);
    }

    /// <summary>Throws unless the value exists or its absence has a documented meaning.</summary>
    public void AssertSupported()
    {
        if (!ReadState().Exists && KnownOriginal is null)
            throw new InvalidOperationException("Sterownik nie udostępnia tej wartości (" + Title + "). Nie traktowano jej jako obsługiwanej.");
    }

    /// <summary>The value as text; an absent value counts only when its documented meaning is known.</summary>
    public string ObservedOwnedState()
    {
        var state = ReadState();
        if (state.Exists) return Text(state);
        return KnownOriginal ?? throw new InvalidOperationException("Brak wartości " + Title + "; nie można jej przejąć jako stanu do odzyskania.");
    }

    public string KnownOriginalValue() => KnownOriginal ?? throw new InvalidOperationException("Brak udokumentowanej wartości fabrycznej: " + Title);
}
