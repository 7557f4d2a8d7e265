/*
 * Holds the process-wide appearance: one of two built-in palettes, an accent colour, and the mode,
 * accent and glass ids behind them. Initialize reads the three ids from theme.json in the data
 * directory. It passes theme and accent to Apply, which replaces unknown ids with defaults and
 * picks the palette. For the "system" mode, Apply takes darkness from the caller or from the
 * Windows apps-theme registry value. Save only writes ids back to disk and does not call Apply, so
 * the live state changes only through Apply or Initialize.
 */
using System.Drawing;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using OptiControl;

namespace OptiControl;

/// <summary>
/// Immutable colour set for one appearance; Dark tells which of the two built-in sets it is, and
/// Glows holds colours built with an explicit alpha as the first FromArgb argument.
/// </summary>
internal sealed record Palette(
    bool Dark,
    System.Drawing.Color Canvas,
    System.Drawing.Color Panel,
    System.Drawing.Color Raised,
    System.Drawing.Color Border,
    System.Drawing.Color Text,
    System.Drawing.Color Muted,
    System.Drawing.Color GlassBase,
    System.Drawing.Color GlassBaseEnd,
    System.Drawing.Color Selection,
    System.Drawing.Color Divider,
    System.Drawing.Color[] Glows
);

internal static class AppTheme
{
    public const string Light = "light";
    public const string Dark = "dark";
    public const string FollowWindows = "system";
    private const string FileName = "theme.json";

    /// <summary>
    /// Id is the value persisted and passed to Apply, Caption is display text; Apply turns any id
    /// other than Dark or FollowWindows into Light.
    /// </summary>
    public static readonly (string Id, string Caption)[] Modes =
    {
        (Light, "Jasny"),
        (Dark, "Ciemny liquid glass"),
        (FollowWindows, "Jak w Windows"),
    };
    /// <summary>
    /// Each accent has a shade for the light palette and one for the dark; Apply picks by the
    /// resolved darkness rather than by Mode, so "system" mode gets the shade matching Windows.
    /// </summary>
    public static readonly (string Id, string Caption, Color Light, Color Dark)[] Accents =
    {
        ("blue", "Niebieski", Color.FromArgb(37, 99, 235), Color.FromArgb(59, 130, 246)),
        ("violet", "Fioletowy", Color.FromArgb(109, 40, 217), Color.FromArgb(139, 92, 246)),
        ("mint", "Miętowy", Color.FromArgb(4, 120, 87), Color.FromArgb(16, 150, 110)),
        ("orange", "Pomarańczowy", Color.FromArgb(194, 65, 12), Color.FromArgb(234, 88, 12)),
    };
    private static readonly Palette LightPalette = new(
        false,
        Color.FromArgb(238, 242, 246), Color.FromArgb(255, 255, 255), Color.FromArgb(244, 246, 250),
        Color.FromArgb(210, 218, 229), Color.FromArgb(17, 24, 39), Color.FromArgb(91, 104, 124),
        Color.FromArgb(255, 255, 255), Color.FromArgb(245, 247, 251), Color.FromArgb(232, 240, 254),
        Color.FromArgb(226, 232, 240),
        new[] { Color.FromArgb(88, 59, 130, 246), Color.FromArgb(74, 139, 92, 246), Color.FromArgb(54, 6, 182, 212) });
    private static readonly Palette DarkPalette = new(
        true,
        Color.FromArgb(10, 14, 22), Color.FromArgb(20, 27, 39), Color.FromArgb(28, 37, 52),
        Color.FromArgb(44, 56, 76), Color.FromArgb(232, 237, 245), Color.FromArgb(150, 163, 184),
        Color.FromArgb(26, 35, 50), Color.FromArgb(17, 24, 36), Color.FromArgb(32, 50, 82),
        Color.FromArgb(38, 49, 67),
        new[] { Color.FromArgb(70, 37, 99, 235), Color.FromArgb(60, 124, 58, 237), Color.FromArgb(46, 6, 182, 212) });

    /// <summary>
    /// These defaults equal a fresh Saved object, so the state before Initialize matches a missing
    /// theme.json.
    /// </summary>
    public static string Mode { get; private set; } = Light;
    public static string AccentId { get; private set; } = "blue";
    public static string Glass { get; private set; } = "mica";

    /// <summary>
    /// Initialize checks the glass id against these entries, while Save writes whatever glass id it
    /// receives.
    /// </summary>
    public static readonly (string Id, string Caption, int Mica)[] Glasses =
    {
        ("mica", "Mica", 2),
        ("acrylic", "Akryl", 3),
        ("none", "Bez szkła", 1),
    };
    public static Palette Current { get; private set; } = LightPalette;
    public static Color Accent { get; private set; } = Accents[0].Light;

    /// <summary>HKCU: AppsUseLightTheme = 0 (DWORD) oznacza, że Windows używa ciemnego motywu aplikacji.</summary>
    public static bool WindowsPrefersDark()
    {
        var state = RegistryHiveHelper.ReadValue(Microsoft.Win32.Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "AppsUseLightTheme");
        // Dark only when the value exists, is a DWORD and decodes to 0; a missing value or any
        // other kind reads as light.
        return state.Exists && state.Kind == (int)Microsoft.Win32.RegistryValueKind.DWord && Json.Decode<int>(state.Data) == 0;
    }
    public static void Apply(string mode, string accent, bool? windowsDark = null)
    {
        // Example: Apply("sepia", "red") leaves Mode "light" and AccentId "blue".
        Mode = mode == Dark || mode == FollowWindows ? mode : Light;
        AccentId = Array.Exists(Accents, a => a.Id == accent) ? accent : "blue";
        // Because && short-circuits, the registry is read only in "system" mode and only when the
        // caller passed no windowsDark.
        var dark = Mode == Dark || (Mode == FollowWindows && (windowsDark ?? SafeWindowsDark()));
        Current = dark ? DarkPalette : LightPalette;
        // Always finds a match because AccentId was validated against Accents on the line above.
        var selected = Array.Find(Accents, x => x.Id == AccentId);
        Accent = dark ? selected.Dark : selected.Light;
    }

    /// <summary>Registry jest główną, ale opcjonalną informacją: zablokowana/uszkodzona gałąź nie może uniemożliwić normalnego startu w wybranym motywie.</summary>
    private static bool SafeWindowsDark()
    {
        try { return WindowsPrefersDark(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }
    public static void Initialize(string dataDirectory)
    {
        // A read, parse or argument failure resets theme and accent to light/blue; Glass keeps its
        // previous value because only Apply runs in that path.
        try
        {
            var path = Path.Combine(dataDirectory, FileName);
            // With no file, the Saved initialisers (light, blue, mica) serve as the stored choice.
            var saved = File.Exists(path) ? Json.Decode<Saved>(File.ReadAllText(path)) : new Saved();
            Apply(saved.Theme, saved.Accent);
            Glass = Array.Exists(Glasses, g => g.Id == saved.Glass) ? saved.Glass : "mica";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
            { Apply(Light, "blue"); }
    }
    /// <summary>
    /// Keeps the currently applied glass id when only mode and accent change.
    /// </summary>
    public static void Save(string dataDirectory, string mode, string accent) => Save(dataDirectory, mode, accent, Glass);
    public static void Save(string dataDirectory, string mode, string accent, string glass)
    {
        Directory.CreateDirectory(dataDirectory);
        var path = Path.Combine(dataDirectory, FileName);
        var temporary = path + ".tmp";
        // Content goes to a .tmp file first and theme.json is overwritten only after the whole
        // write succeeded, so a failed write leaves the previous file in place.
        File.WriteAllText(temporary, Json.Encode(new Saved { Theme = mode, Accent = accent, Glass = glass }));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Shape of theme.json; its initialisers are the fallback values when the file is absent.
    /// </summary>
    private sealed class Saved
    {
        public string Theme { get; set; } = Light;
        public string Accent { get; set; } = "blue";
        public string Glass { get; set; } = "mica";
    }
}
