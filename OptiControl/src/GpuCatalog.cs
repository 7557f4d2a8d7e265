/*
 * Checks GPU setting keys of the form vendor:id:setting and compares GpuSettingState values. A key
 * is accepted only if it is in the fixed NVIDIA list or is an AMD chill or frame-limit setting.
 * Parse is the gate, so Desired and other callers throw ArgumentException for any unsupported key
 * before a lookup.
 */
namespace OptiControl;

/// <summary>
/// Katalog obsługiwanych ustawień GPU oraz porównywanie ich stanów.
/// </summary>
public static class GpuCatalog
{
    public static (string Vendor, string Id, string Setting) Parse(string key)
    {
        var parts = key.Split(':');
        // Exactly three colon-separated parts are required, which is why an AMD id is carried
        // Base64-encoded.
        if (parts.Length != 3 || key.Length > 4096) throw new ArgumentException("Nieprawidłowy identyfikator ustawienia GPU.");
        if (parts[0] == "nvidia" && Nvidia.Any(o => o.Key == key)) return (parts[0], parts[1], parts[2]);
        if (parts[0] == "amd" && parts[2] is "chill" or "frame-limit")
        {
            // Invalid Base64 throws FormatException from Convert here rather than
            // ArgumentException.
            var id = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
            if (id.Length < 1 || id.Length > 2048 || id.Contains('\0')) throw new ArgumentException("Nieprawidłowy identyfikator karty AMD.");
            return (parts[0], id, parts[2]);
        }
        throw new ArgumentException("To ustawienie GPU nie jest obsługiwane.");
    }
    public static readonly GpuOption[] Nvidia =
    [
        new("nvidia:global:power","NVIDIA · Preferuj maksymalną wydajność","Globalna polityka taktowania GPU. Może zwiększyć pobór energii, temperaturę i hałas; nie jest podkręcaniem.",1,true),
        new("nvidia:global:textures","NVIDIA · Filtrowanie tekstur: wysoka wydajność","Dopuszcza szybsze filtrowanie kosztem jakości tekstur. Wynik zależy od gry.",20,false),
        new("nvidia:global:frame-limit","NVIDIA · Wyłącz limit FPS sterownika","Usuwa globalny limit sterownika. Może zwiększyć zużycie energii; limity gry pozostają niezależne.",0,false)
    ];
    /// <summary>
    /// Every AMD setting targets value 0. Single cannot fail here because Parse has already matched
    /// the key to exactly one of the three distinct catalog keys.
    /// </summary>
    public static uint Desired(string key) => Parse(key).Vendor == "nvidia" ? Nvidia.Single(o => o.Key == key).Desired : 0;
    /// <summary>
    /// Equal counts, plus every entry of first found in second with the same value, means both hold
    /// identical pairs in any order.
    /// </summary>
    public static bool ContextEquals(GpuSettingState first, GpuSettingState second) =>
        first.Context.Count == second.Context.Count && first.Context.All(p => second.Context.TryGetValue(p.Key, out var value) && p.Value == value);
    public static bool Equal(GpuSettingState first, GpuSettingState second) =>
        first.Value == second.Value && first.UserOverride == second.UserOverride && ContextEquals(first, second);
}
