/*
 * Catalog of the apps and per-app settings that the tweak screens offer. Apps pairs each supported
 * program with a detection delegate that checks for a known folder or file under the user's
 * AppData or Program Files directories. The delegate runs only when it is called, and the folder
 * properties it uses look up the path again on each access. Tweaks holds the individual settings.
 * Each tweak names its app with exactly the same string used in Apps. Get is the lookup that
 * AppTweakTarget uses to turn a tweak id into its catalog entry.
 */
namespace OptiControl;

/// <summary>Ustawienia zachowania programów do szybkiej gry.</summary>
public static class AppTweakCatalog
{
    /// <summary>
    /// Detection checks only whether a path exists, never a version or a registry entry. Discord
    /// counts as installed when its Roaming folder exists. Spotify counts as installed when its
    /// prefs file exists, which is the same file that both Spotify tweaks edit.
    /// </summary>
    public static readonly (string Name, string What, System.Func<bool> Installed)[] Apps =
    [
        ("Discord", "Komunikator głosowy często działający razem z grą.", () =>
            Directory.Exists(Path.Combine(Roaming, "discord"))),
        ("Google Chrome", "Przeglądarka, która domyślnie zostaje w tle po zamknięciu.", () =>
            File.Exists(Path.Combine(ProgramFiles, "Google\\Chrome\\Application\\chrome.exe")) ||
            File.Exists(Path.Combine(ProgramFilesX86, "Google\\Chrome\\Application\\chrome.exe")) ||
            File.Exists(Path.Combine(Local, "Google\\Chrome\\Application\\chrome.exe"))),
        ("Microsoft Edge", "Przeglądarka Windows z „przyspieszeniem uruchamiania” działającym w tle.", () =>
            File.Exists(Path.Combine(ProgramFilesX86, "Microsoft\\Edge\\Application\\msedge.exe")) ||
            File.Exists(Path.Combine(ProgramFiles, "Microsoft\\Edge\\Application\\msedge.exe"))),
        ("Brave", "Przeglądarka, która może zostawać w tle po zamknięciu.", () =>
            File.Exists(Path.Combine(ProgramFiles, "BraveSoftware\\Brave-Browser\\Application\\brave.exe")) ||
            File.Exists(Path.Combine(Local, "BraveSoftware\\Brave-Browser\\Application\\brave.exe"))),
        ("Spotify", "Muzyka w tle podczas gry.", () =>
            File.Exists(Path.Combine(Roaming, "Spotify\\prefs"))),
    ];

    private static string Roaming => System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
    private static string Local => System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
    private static string ProgramFiles => System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
    private static string ProgramFilesX86 => System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);

    /// <summary>
    /// Returns the first tweak whose Id matches exactly, compared ordinally and case-sensitively.
    /// An unknown id throws ArgumentException, so constructing an AppTweakTarget with a bad id
    /// fails at once instead of later.
    /// </summary>
    public static AppTweak Get(string id) => Tweaks.FirstOrDefault(t => t.Id == id)
        ?? throw new System.ArgumentException("Nieznane ustawienie aplikacji: " + id);

    /// <summary>
    /// File-based entries give a location containing %APPDATA%, which AppTweakTarget expands.
    /// Registry entries give a path that is read under HKCU. The trailing app name on the
    /// file-based entries is what Write checks as a running process before it edits the file.
    /// Values are text: JSON-key values must parse as JSON, so "false" becomes a boolean.
    /// Prefs-line values are written exactly as given after "=", which is why Spotify's "off" keeps
    /// its own quotes.
    /// </summary>
    public static readonly AppTweak[] Tweaks =
    [
        new("discord-hw-accel", "Discord", "Bez akceleracji sprzętowej w Discordzie",
            "Discord nie używa karty graficznej do rysowania okna — mniej rywalizuje z grą o GPU. Udostępnianie ekranu może zużyć trochę więcej procesora.",
            AppTweakKind.JsonKey, "%APPDATA%\\discord\\settings.json", "enableHardwareAcceleration", "false",
            "Discord"),

        new("chrome-background", "Google Chrome", "Chrome nie działa w tle po zamknięciu",
            "Po zamknięciu okna Chrome naprawdę się wyłącza i nie zajmuje pamięci podczas gry. Zasada przeglądarki — Chrome pokaże „zarządzane przez organizację”.",
            AppTweakKind.UserRegistryDword, "Software\\Policies\\Google\\Chrome", "BackgroundModeEnabled", "0"),

        new("edge-background", "Microsoft Edge", "Edge nie działa w tle po zamknięciu",
            "Po zamknięciu okna Edge się wyłącza. Zasada przeglądarki — Edge pokaże „zarządzane przez organizację”.",
            AppTweakKind.UserRegistryDword, "Software\\Policies\\Microsoft\\Edge", "BackgroundModeEnabled", "0"),

        new("edge-startup-boost", "Microsoft Edge", "Bez „przyspieszenia uruchamiania” Edge",
            "Edge nie uruchamia swoich procesów razem z Windows. Pierwsze otwarcie przeglądarki potrwa chwilę dłużej.",
            AppTweakKind.UserRegistryDword, "Software\\Policies\\Microsoft\\Edge", "StartupBoostEnabled", "0"),

        new("brave-background", "Brave", "Brave nie działa w tle po zamknięciu",
            "Po zamknięciu okna Brave się wyłącza. Zasada przeglądarki — Brave pokaże „zarządzane przez organizację”.",
            AppTweakKind.UserRegistryDword, "Software\\Policies\\BraveSoftware\\Brave", "BackgroundModeEnabled", "0"),

        new("spotify-autostart", "Spotify", "Spotify nie startuje z Windows",
            "Spotify uruchomisz, kiedy chcesz — nie zajmuje zasobów od razu po starcie komputera.",
            AppTweakKind.PrefsLine, "%APPDATA%\\Spotify\\prefs", "app.autostart-mode", "\"off\"", "Spotify"),

        new("spotify-hw-accel", "Spotify", "Bez akceleracji sprzętowej w Spotify",
            "Spotify nie używa karty graficznej do rysowania okna — mniej rywalizuje z grą o GPU.",
            AppTweakKind.PrefsLine, "%APPDATA%\\Spotify\\prefs", "ui.hardware_acceleration", "false", "Spotify"),
    ];
}
