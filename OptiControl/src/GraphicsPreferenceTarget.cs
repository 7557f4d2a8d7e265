/*
 * Turns one Windows graphics setting, chosen by a target string, into a registry value under HKCU
 * that it can read, validate, compare and write as a JSON-encoded RegistryState. The constructor
 * picks the key and value name once. Desired computes the value with the setting switched on while
 * keeping whatever else the value already held. IsOn reports whether that setting is currently
 * present. Registry access goes through IRegistry, so CurrentUserRegistry can be swapped out.
 */
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// Ustawienia grafiki Windows 10/11.
/// Optymalizacje dla gier w oknie i VRR to pary w wartości DirectXUserGlobalSettings pod
/// HKCU\Software\Microsoft\DirectX\UserGpuPreferences (SwapEffectUpgradeEnable=1,
/// VRROptimizeEnable=1). Wydajna karta dla gry to "GpuPreference=2;" w wartości nazwanej ścieżką
/// pliku .exe, a flaga DISABLEDXMAXIMIZEDWINDOWEDMODE w AppCompatFlags\Layers wyłącza
/// optymalizacje pełnoekranowe.
/// </summary>
public sealed class GraphicsPreferenceTarget : IChangeTarget
{
    public const string DirectXKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    public const string GlobalValue = "DirectXUserGlobalSettings";
    public const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    public const string FsoFlag = "DISABLEDXMAXIMIZEDWINDOWEDMODE";

    public const string GlobalWindowed = "global-windowed";
    public const string GlobalVrr = "global-vrr";
    /// <summary>
    /// These prefixes are followed by a full .exe path, e.g. "gpu-high:C:\Games\game.exe".
    /// </summary>
    public const string GpuPrefix = "gpu-high:";
    public const string FsoPrefix = "fso-off:";

    /// <summary>Wstrzyknięty rejestr — testy używają atrapy zamiast realnego HKCU.</summary>
    public interface IRegistry
    {
        RegistryState Read(string subKey, string valueName);
        void Write(string subKey, string valueName, RegistryState state);
    }

    private readonly IRegistry registry;
    private readonly string subKey;
    private readonly string valueName;

    public GraphicsPreferenceTarget(string target) : this(target, new CurrentUserRegistry()) { }

    /// <summary>
    /// Both global targets share one value, DirectXUserGlobalSettings, and differ only in the
    /// key=value pair that Desired and IsOn touch. Per-game targets use the executable's path as
    /// the value name.
    /// </summary>
    public GraphicsPreferenceTarget(string target, IRegistry registryApi)
    {
        registry = registryApi;
        Target = target;
        if (target == GlobalWindowed)
        {
            subKey = DirectXKey; valueName = GlobalValue;
            Title = "Optymalizacje dla gier w oknie (Windows)";
        }
        else if (target == GlobalVrr)
        {
            subKey = DirectXKey; valueName = GlobalValue;
            Title = "Optymalizacje zmiennego odświeżania VRR (Windows)";
        }
        else if (target.StartsWith(GpuPrefix, StringComparison.Ordinal))
        {
            subKey = DirectXKey; valueName = ExePath(target[GpuPrefix.Length..]);
            Title = "Wydajna karta graficzna: " + Path.GetFileName(valueName);
        }
        else if (target.StartsWith(FsoPrefix, StringComparison.Ordinal))
        {
            subKey = LayersKey; valueName = ExePath(target[FsoPrefix.Length..]);
            Title = "Bez optymalizacji pełnoekranowych: " + Path.GetFileName(valueName);
        }
        else throw new ArgumentException("Nieznane ustawienie grafiki: " + target);
    }

    private static string ExePath(string path)
    {
        // The path must be fully qualified, end in .exe in any letter case, and contain no invalid
        // path characters, because it becomes the registry value name itself.
        if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            throw new ArgumentException("Wskaż pełną ścieżkę do pliku .exe gry.");
        return path;
    }

    public string Kind => "graphics-pref";
    public string Target { get; }
    public string Title { get; }
    /// <summary>
    /// Only HKCU is written, so administrator rights are not needed.
    /// </summary>
    public bool RequiresAdmin => false;
    public bool HasEnded => false;

    public string Read() => Json.Encode(registry.Read(subKey, valueName));

    public void Write(string state)
    {
        Validate(state);
        registry.Write(subKey, valueName, Json.Decode<RegistryState>(state));
    }

    /// <summary>Wartość tego ustawienia Windows zawsze jest tekstem (REG_SZ).</summary>
    public void Validate(string state)
    {
        var s = Json.Decode<RegistryState>(state);
        // A value that does not exist passes regardless of its Kind, because writing it means
        // removing or leaving out the entry.
        if (s.Exists && s.Kind != RegistryKind.String)
            throw new ArgumentException("Ustawienia grafiki Windows są zapisane jako tekst (REG_SZ).");
    }

    public bool Equivalent(string a, string b)
    {
        // Dwie nieistniejące wartości są równoważne bez względu na pozostałe pola.
        var x = Json.Decode<RegistryState>(a);
        var y = Json.Decode<RegistryState>(b);
        return x.Exists == y.Exists && (!x.Exists || (x.Kind == y.Kind && x.Data == y.Data));
    }

    public string Desired()
    {
        var current = registry.Read(subKey, valueName);
        // Data holds the text as JSON and is decoded to a plain string; a value that does not
        // exist gives null, which the helpers below treat as empty.
        string? text = current.Exists && current.Kind == RegistryKind.String ? Json.Decode<string>(current.Data!) : null;
        // Wartość o typie innym niż tekst nie jest traktowana jak brak wpisu.
        if (current.Exists && text is null)
            throw new InvalidDataException("Istniejąca wartość ma nieoczekiwany typ rejestru; nie nadpisuję jej.");
        // The existing content is kept and only one pair or flag changes. For example,
        // "VRROptimizeEnable=1" becomes "VRROptimizeEnable=1;SwapEffectUpgradeEnable=1;" for
        // global-windowed.
        string joined = Target == GlobalWindowed ? SetPair(text, "SwapEffectUpgradeEnable", "1")
            : Target == GlobalVrr ? SetPair(text, "VRROptimizeEnable", "1")
            : Target.StartsWith(GpuPrefix, StringComparison.Ordinal) ? SetPair(text, "GpuPreference", "2")
            : AddLayerFlag(text, FsoFlag);
        return Json.Encode(RegistryState.String(joined));
    }

    public bool IsOn()
    {
        var s = registry.Read(subKey, valueName);
        // A missing value or one that is not a string counts as off, instead of throwing as
        // Desired does.
        if (!s.Exists || s.Kind != RegistryKind.String) return false;
        string text = Json.Decode<string>(s.Data!);
        if (Target == GlobalWindowed) return GetPair(text, "SwapEffectUpgradeEnable") == "1";
        if (Target == GlobalVrr) return GetPair(text, "VRROptimizeEnable") == "1";
        if (Target.StartsWith(GpuPrefix, StringComparison.Ordinal)) return GetPair(text, "GpuPreference") == "2";
        // Dla wpisu Layers wystarczy obecność flagi na liście.
        return text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(FsoFlag, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Podstawia wartość pary "klucz=wartość" rozdzielonej średnikami, dodając ją na końcu jeśli brak.</summary>
    public static string SetPair(string? text, string key, string value)
    {
        // Empty segments and surrounding spaces are dropped, the key is matched ignoring case, and
        // the result always ends with ";". For example, null with GpuPreference,2 gives
        // "GpuPreference=2;", and "GpuPreference=1; X=3" gives "GpuPreference=2;X=3;".
        var parts = (text ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        int i = parts.FindIndex(p => p.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) parts[i] = key + "=" + value;
        else parts.Add(key + "=" + value);
        return string.Join(";", parts) + ";";
    }

    public static string? GetPair(string text, string key)
    {
        foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The split happens only at the first "=", so a value that itself contains "=" is
            // returned whole; a segment without "=" never matches.
            var kv = part.Split('=', 2);
            if (kv.Length == 2 && kv[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return kv[1].Trim();
        }
        return null;
    }

    /// <summary>Dodaje flagę do listy AppCompatFlags\Layers, zachowując to co było obok i "~" na przedzie.</summary>
    public static string AddLayerFlag(string? text, string flag)
    {
        var flags = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // The flag is added only once, ignoring case.
        if (!flags.Contains(flag, StringComparer.OrdinalIgnoreCase)) flags.Add(flag);
        // The list must begin with "~". For example, null gives "~
        // DISABLEDXMAXIMIZEDWINDOWEDMODE", and "HIGHDPIAWARE" gives "~ HIGHDPIAWARE
        // DISABLEDXMAXIMIZEDWINDOWEDMODE".
        if (flags.Count == 0 || flags[0] != "~") flags.Insert(0, "~");
        return string.Join(" ", flags);
    }

    private sealed class CurrentUserRegistry : IRegistry
    {
        public RegistryState Read(string subKey, string valueName) => RegistryHiveHelper.ReadValue(Registry.CurrentUser, subKey, valueName);
        public void Write(string subKey, string valueName, RegistryState state) => RegistryHiveHelper.WriteValue(Registry.CurrentUser, subKey, valueName, state);
    }
}
