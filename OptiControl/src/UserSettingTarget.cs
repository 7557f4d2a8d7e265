/*
 * Exposes a fixed table of per-user registry settings, and each instance is bound to one entry
 * chosen by its id. An instance reads and writes its entry's value through IUserRegistry,
 * exchanging JSON-encoded RegistryState. Validate adds range and length limits on top of the
 * structural check, while Write applies only the structural check. Equivalent compares existence,
 * kind and data. ConflictsWith reports a shared key only for the mouse-speed and
 * mouse-sensitivity-raw entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// The chosen entry and the registry are set once in the constructor, and Read, Validate, Write and
/// Equivalent all work on that one entry.
/// </summary>
public sealed class UserSettingTarget : IChangeTarget
{
    /// <summary>
    /// The constructor matches entries on their first argument, the id, using a case-sensitive
    /// comparison where the first match wins, so ids need to stay unique. Each entry also carries
    /// Polish texts, a subkey path, a value name, two integers, a RegistryValueKind and two
    /// strings. Entries that share a subkey, such as the six under Explorer\Advanced or the three
    /// under Keyboard Layout\Toggle, each name a distinct value. Every string in the table, such as
    /// "0", "400" or "10", stays within the limits Validate enforces for both String and DWord
    /// kinds.
    /// </summary>
    public static readonly UserSetting[] Settings =
    [
        new("mouse-speed", "Wyłącz akcelerację wskaźnika myszy (MouseSpeed = 0)", "Control Panel\\Mouse", "MouseSpeed",
             "Zapisuje wyłączenie akceleracji wskaźnika Windows w konfiguracji użytkownika. Nie gwarantuje odwzorowania 1:1 sensora ani niższego input lagu; gry używające Raw Input mogą pomijać te ustawienia.", 0, 1, RegistryValueKind.String, "0", "1",
             "Mysz i Klawiatura (HKCU)", "Safe", "Zapis rejestru: przeloguj się, aby Windows wczytał konfigurację. Widok Mysz pozwala zastosować ustawienie przez API od razu."),
        new("mouse-sensitivity-raw", "Czułość wskaźnika 6/11 (MouseSensitivity = 10)", "Control Panel\\Mouse", "MouseSensitivity",
             "Zapisuje standardową czułość wskaźnika 10/20, odpowiadającą pozycji 6/11 w klasycznym panelu. Nie zmienia DPI sensora, częstotliwości USB ani czułości gry korzystającej z Raw Input.", 0, 1, RegistryValueKind.String, "10", "10",
             "Mysz i Klawiatura (HKCU)", "Safe", "Zapis rejestru: wymaga przelogowania. Nie jest pomiarem ani gwarancją surowego wejścia."),
        new("keyboard-layout-hotkey", "Wyłącz starszą flagę skrótu układu (Hotkey = 3)", "Keyboard Layout\\Toggle", "Hotkey",
             "Część konfiguracji starszych skrótów języka. Aby wyłączyć Alt+Shift i Ctrl+Shift, zastosuj też Language Hotkey i Layout Hotkey lub cały profil gracza. Nie blokuje Win+Spacja.", 0, 1, RegistryValueKind.String, "3", "1",
             "Mysz i Klawiatura (HKCU)", "Safe", "Wymaga przelogowania, aby system i aplikacje wczytały konfigurację."),
        new("keyboard-language-hotkey", "Wyłącz skrót zmiany języka (Language Hotkey = 3)", "Keyboard Layout\\Toggle", "Language Hotkey",
             "Wyłącza starszy skrót zmiany języka wprowadzania, np. Alt+Shift. Nie usuwa języków ani układów i nie blokuje Win+Spacja.", 0, 1, RegistryValueKind.String, "3", "1",
             "Mysz i Klawiatura (HKCU)", "Safe", "Wymaga przelogowania."),
        new("keyboard-switch-layout-hotkey", "Wyłącz skrót zmiany układu (Layout Hotkey = 3)", "Keyboard Layout\\Toggle", "Layout Hotkey",
             "Wyłącza starszy skrót przełączania układu klawiatury, np. Ctrl+Shift. Nie jest blokadą wszystkich systemowych sposobów zmiany układu.", 0, 1, RegistryValueKind.String, "3", "1",
             "Mysz i Klawiatura (HKCU)", "Safe", "Wymaga przelogowania."),
        new("game-mode", "Tryb gry Windows", "Software\\Microsoft\\GameBar", "AutoGameModeEnabled", "Preferencja użytkownika dla Trybu gry Windows (AutoGameModeEnabled=1).", 1, 0, RegistryValueKind.DWord, "1", "0",
             "Gry i Fullscreen (HKCU)", "Safe", "Działa od razu."),
        new("background-capture", "Nagrywanie w tle Game DVR", "Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "HistoricalCaptureEnabled", "Przechwytywanie ostatnich chwil rozgrywki w tle przez Xbox Game Bar (HistoricalCaptureEnabled=0).", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Gry i Fullscreen (HKCU)", "Safe", "Działa dla nowo uruchamianych gier."),
        new("app-capture", "Przechwytywanie aplikacji Game DVR", "Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "AppCaptureEnabled", "Nagrywanie klipów przez Game DVR. Wyłączenie wyłącza też skróty nagrywania Xbox Game Bar.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Gry i Fullscreen (HKCU)", "Advanced", "Wymaga ponownego uruchomienia gry."),
        new("gameconfig-dvr", "GameConfigStore — GameDVR_Enabled", "System\\GameConfigStore", "GameDVR_Enabled", "Flaga GameDVR_Enabled w HKCU\\System\\GameConfigStore. Uzupełnia wyłączenie nagrywania Game DVR na koncie użytkownika.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Gry i Fullscreen (HKCU)", "Safe", "Wymaga ponownego uruchomienia gry."),
        new("fso-behavior-mode", "Fullscreen Optimizations (FSO — GameDVR_FSEBehaviorMode)", "System\\GameConfigStore", "GameDVR_FSEBehaviorMode", "Ustawia GameDVR_FSEBehaviorMode=2 w HKCU\\System\\GameConfigStore (preferencja wyłączenia optymalizacji pełnoekranowych dla konta użytkownika).", 2, 0, RegistryValueKind.DWord, "2", "0",
             "Gry i Fullscreen (HKCU)", "Advanced", "Wymaga ponownego uruchomienia gry."),
        new("fso-honor-user", "Fullscreen Optimizations — respektuj wybór FSO (HonorUserFSEBehaviorMode)", "System\\GameConfigStore", "GameDVR_HonorUserFSEBehaviorMode", "Ustawia GameDVR_HonorUserFSEBehaviorMode=1 w HKCU\\System\\GameConfigStore, aby Windows respektował ustawienie FSO użytkownika.", 1, 0, RegistryValueKind.DWord, "1", "0",
             "Gry i Fullscreen (HKCU)", "Advanced", "Wymaga ponownego uruchomienia gry."),
        new("background-apps-global", "Ograniczenie działania aplikacji UWP w tle", "Software\\Microsoft\\Windows\\CurrentVersion\\BackgroundAccessApplications", "GlobalUserDisabled", "Ustawia GlobalUserDisabled=1, ograniczając odświeżanie aplikacji UWP w tle. Uwaga: może wstrzymać powiadomienia z Poczty lub aplikacji Xbox.", 1, 0, RegistryValueKind.DWord, "1", "0",
             "Gry i Fullscreen (HKCU)", "Advanced", "Wymaga przelogowania."),
        new("menu-show-delay", "Szybkie otwieranie menu kontekstowego (MenuShowDelay = 0 ms)", "Control Panel\\Desktop", "MenuShowDelay",
             "Zmienia HKCU\\Control Panel\\Desktop\\MenuShowDelay (REG_SZ) z domyślnych 400 ms na 0 ms. Przyspiesza rozwijanie menu w interfejsie Windows; nie zmienia FPS w grach.", 0, 400, RegistryValueKind.String, "0", "400",
             "Wygląd i Eksplorator (HKCU)", "Safe", "Wymaga przelogowania lub restartu Explorera."),
        new("mouse-hover-time", "Czas zatrzymania kursora przed podpowiedzią UI (MouseHoverTime = 8 ms)", "Control Panel\\Mouse", "MouseHoverTime",
             "Zmienia HKCU\\Control Panel\\Mouse\\MouseHoverTime (REG_SZ) na 8 ms (domyślnie 400 ms). Niektóre programy do optymalizacji błędnie opisują to jako szybkość sensora/flicków — w rzeczywistości dotyczy wyłącznie czasu pojawiania się tooltipów WM_MOUSEHOVER w UI.", 8, 400, RegistryValueKind.String, "8", "400",
             "Wygląd i Eksplorator (HKCU)", "Safe", "Wymaga przelogowania."),
        new("taskbar-transparency", "Wyłącz przezroczystość paska zadań i okien (Acrylic/Mica)", "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize", "EnableTransparency", "Przełącza EnableTransparency=0 w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize. Zmniejsza narzut kompozytora DWM.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Wygląd i Eksplorator (HKCU)", "Safe", "Działa od razu."),
        new("visual-fx", "Efekty wizualne Explorera — tryb najlepszej wydajności", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects", "VisualFXSetting", "Ustawia VisualFXSetting=2 (dopasuj dla najlepszej wydajności) w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\VisualEffects.", 2, 1, RegistryValueKind.DWord, "2", "1",
             "Wygląd i Eksplorator (HKCU)", "Safe", "Część efektów wymaga przelogowania."),
        new("taskbar-animations", "Wyłącz animacje paska zadań Windows", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarAnimations", "Przełącza TaskbarAnimations=0 w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Wygląd i Eksplorator (HKCU)", "Safe", "Wymaga przelogowania lub restartu Explorera."),
        new("explorer-show-ext", "Pokazuj rozszerzenia znanych typów plików (.exe, .dll, .cfg)", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "HideFileExt", "Ustawia HideFileExt=0 w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced, odsłaniając pełne nazwy plików w Eksploratorze.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Wygląd i Eksplorator (HKCU)", "Safe", "Odśwież okno Eksploratora (F5)."),
        new("explorer-show-hidden", "Pokazuj ukryte pliki i foldery w Eksploratorze", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Hidden", "Ustawia Hidden=1 (pokazuj ukryte) zamiast 2 (ukrywaj) w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced.", 1, 2, RegistryValueKind.DWord, "1", "2",
             "Wygląd i Eksplorator (HKCU)", "Safe", "Odśwież okno Eksploratora (F5)."),
        new("taskbar-end-task", "Pokaż „Zakończ zadanie” w menu paska zadań Windows 11", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\\TaskbarDeveloperSettings", "TaskbarEndTask", "Włącza TaskbarEndTask=1, dodając opcję bezpośredniego zakończenia procesu po kliknięciu prawym przyciskiem na pasku zadań Windows 11.", 1, 0, RegistryValueKind.DWord, "1", "0",
             "Pasek zadań i powłoka (HKCU)", "Safe", "Działa od razu w Windows 11 23H2+."),
        new("start-recommendations", "Ukryj rekomendacje i wskazówki w menu Start", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "Start_IrisRecommendations", "Ustawia Start_IrisRecommendations=0 w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Pasek zadań i powłoka (HKCU)", "Safe", "Działa po ponownym otwarciu menu Start."),
        new("search-highlights", "Wyłącz ilustracje i podpowiedzi Bing w polu wyszukiwania", "Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings", "IsDynamicSearchBoxEnabled", "Ustawia IsDynamicSearchBoxEnabled=0 w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\SearchSettings.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Pasek zadań i powłoka (HKCU)", "Safe", "Może wymagać przelogowania."),
        new("copilot-taskbar", "Ukryj przycisk Copilot na pasku zadań", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ShowCopilotButton", "Ustawia ShowCopilotButton=0 w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Pasek zadań i powłoka (HKCU)", "Safe", "Działa od razu."),
        new("widgets-taskbar", "Ukryj Widżety i tablicę wiadomości na pasku zadań", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarDa", "Ustawia TaskbarDa=0 w HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced.", 0, 1, RegistryValueKind.DWord, "0", "1",
             "Pasek zadań i powłoka (HKCU)", "Safe", "Działa od razu (o ile nie blokuje GPO).")
    ];

    /// <summary>
    /// The entry from Settings that this instance edits; Spec returns the same object.
    /// </summary>
    private readonly UserSetting setting;
    private readonly IUserRegistry registry;

    public UserSetting Spec => setting;
    public string Kind => "user-setting";
    public string Target => setting.Id;
    public string Title => setting.Title;
    public bool RequiresAdmin => false;
    public bool HasEnded => false;

    /// <summary>
    /// Yields one pair ("mouse", "current-user") for mouse-speed and mouse-sensitivity-raw, and an
    /// empty sequence for every other id. This includes mouse-hover-time, even though it sits under
    /// the same Control Panel\Mouse subkey.
    /// </summary>
    public IEnumerable<(string Key, string Owner)> ConflictsWith =>
        setting.Id is "mouse-speed" or "mouse-sensitivity-raw"
            ? [("mouse", "current-user")]
            : Array.Empty<(string, string)>();

    /// <summary>
    /// The public constructor binds to NativeUserRegistry, while the internal one accepts any
    /// IUserRegistry.
    /// </summary>
    public UserSettingTarget(string id) : this(id, new NativeUserRegistry()) { }

    internal UserSettingTarget(string id, IUserRegistry registry)
    {
        // An unknown id, e.g. "Mouse-Speed" with a capital letter, finds no entry and raises
        // ArgumentException naming the id, so no instance exists without a table entry.
        setting = Settings.FirstOrDefault(s => s.Id == id) ?? throw new ArgumentException("Nieobsługiwane ustawienie: " + id);
        this.registry = registry;
    }

    /// <summary>
    /// Hands the whole entry to IUserRegistry.Read and returns the resulting RegistryState encoded
    /// as JSON, the same format that Validate, Write and Equivalent decode.
    /// </summary>
    public string Read() => Json.Encode(registry.Read(setting));
    /// <summary>
    /// Unlike the mouse curve target, this Validate looks only at the desired state and never reads
    /// the live value.
    /// </summary>
    public void Validate(string state)
    {
        var desired = Json.Decode<RegistryState>(state);
        RegistryHiveHelper.ValidateStructuralState(desired);
        // A desired absent value stops here, so a deletion passes without any kind, range or
        // length check.
        if (!desired.Exists) return;
        var kind = (RegistryValueKind)desired.Kind;
        // The kind comes from the desired state, not from the entry. Kinds other than DWord,
        // String and ExpandString get no further check after the structural one.
        if (kind == RegistryValueKind.DWord)
        {
            var value = Json.Decode<int>(desired.Data);
            // The range is 0 to 10000 inclusive: 400 passes, while -1 and 10001 throw
            // ArgumentException. Data is decoded as a JSON integer here.
            if (value is < 0 or > 10_000) throw new ArgumentException("Wartość DWORD poza dozwolonym zakresem.");
        }
        else if (kind == RegistryValueKind.String || kind == RegistryValueKind.ExpandString)
        {
            var value = Json.Decode<string>(desired.Data);
            // A string of exactly 260 characters passes, and 261 throws ArgumentException.
            if (value.Length > 260) throw new ArgumentException("Łańcuch znaków rejestru jest za długi.");
        }
    }
    /// <summary>
    /// Write repeats only the structural check, so the range and length limits hold only when
    /// Validate ran before it.
    /// </summary>
    public void Write(string state)
    {
        var desired = Json.Decode<RegistryState>(state);
        RegistryHiveHelper.ValidateStructuralState(desired);
        // The whole entry goes to IUserRegistry.Write together with the desired state.
        registry.Write(setting, desired);
    }
    public bool Equivalent(string a, string b)
    {
        var left = Json.Decode<RegistryState>(a);
        var right = Json.Decode<RegistryState>(b);
        // Absent values are equal regardless of Kind and Data. Present values need the same Kind
        // and Data compared with ==, which is ordinal and case-sensitive, so encoded "0" and "00"
        // differ, unlike the case-insensitive curve comparison.
        return left.Exists == right.Exists && (!left.Exists || (left.Kind == right.Kind && left.Data == right.Data));
    }
}
