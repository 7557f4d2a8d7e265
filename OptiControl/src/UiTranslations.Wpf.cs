/*
 * Fills a caller-supplied dictionary that maps Polish interface text to English, one entry per
 * visible string. Lookup is by exact string, case and punctuation included, because no comparer is
 * involved. AddWpfTranslations is the entry point. It writes three window commands, then runs
 * WpfPart1 through WpfPart6 in that order and LicenseTexts last, all into the same dictionary.
 * Every entry is set through the indexer, so a key written again by a later call silently replaces
 * the earlier English value instead of throwing. Keys taken from interpolated strings keep their
 * brace text verbatim, while the English values use numbered placeholders such as {0}.
 */
using System.Collections.Generic;

namespace OptiControl;

internal static partial class UiTranslations
{
    /// <summary>
    /// Adds the license screen's texts: status lines, key-entry hints and one message for each
    /// reason a key is refused. AddWpfTranslations calls this after every WpfPart method, so when a
    /// key clashes with one of theirs, these values are the ones left in the dictionary.
    /// </summary>
    private static void LicenseTexts(Dictionary<string, string> d)
    {
        d["Licencja"] = "License";
        // The key holds the typographic quotes „ and ” exactly. The English uses curly quotes of
        // its own. Caller text with straight quotes would not match this entry.
        d["Licencja odblokowuje zaawansowane opcje. Podstawowe funkcje, Historia zmian i „Przywróć wszystko” działają zawsze, bez licencji."] = "A license unlocks the advanced options. The basic features, Change history and “Restore everything” always work, without a license.";
        d["Ta funkcja wymaga licencji"] = "This feature needs a license";
        // Starts in lowercase with no subject. It is a fragment meant to read after a feature's
        // name, so the English also starts in lowercase with "is".
        d["należy do zaawansowanych opcji. Wpisz klucz licencyjny poniżej, aby ją odblokować."] = "is one of the advanced options. Enter your license key below to unlock it.";
        d["Stan licencji"] = "License status";
        d["Klucz licencyjny"] = "License key";
        d["Aktywuj"] = "Activate";
        d["Wklej"] = "Paste";
        d["Usuń licencję z tego komputera"] = "Remove the license from this PC";
        d["Klucz zaczyna się od OC1-. Sprawdzanie działa bez internetu; klucz zostaje zapisany w folderze Data aplikacji (license.key)."] = "The key starts with OC1-. It is checked without internet and saved in the app's Data folder (license.key).";
        d["Kopiuj identyfikator"] = "Copy ID";
        d["Skopiowano identyfikator komputera."] = "PC ID copied.";
        d["Identyfikator tego komputera"] = "This PC's ID";
        d["Podaj go, jeśli klucz ma działać tylko na tym komputerze."] = "Send it if the key should work on this PC only.";
        d["Co odblokowuje licencja"] = "What the license unlocks";
        d["Włączanie profili Premium i Peryferia"] = "Turning on the Premium and Peripherals profiles";
        d["Narzędzia sprzętu"] = "Hardware tools";
        d["Narzędzia Windows"] = "Windows tools";
        d["Brak licencji — zaawansowane opcje są zablokowane."] = "No license — the advanced options are locked.";
        d["Aktywna licencja"] = "Active license";
        d["bez nazwy"] = "no name";
        d["wydana"] = "issued";
        d["ważna do"] = "valid until";
        d["bezterminowa"] = "no expiry";
        d["tylko ten komputer"] = "this PC only";
        // The trailing colon is kept in the English so that text placed after it, such as a
        // reason, still reads as one line.
        d["Nie zapisano klucza:"] = "Key not saved:";
        d["Licencja aktywna — zaawansowane opcje są odblokowane."] = "License active — the advanced options are unlocked.";
        d["Na tym komputerze nie ma licencji."] = "There is no license on this PC.";
        d["Usunąć licencję z tego komputera? Zaawansowane opcje zostaną zablokowane. Zmiany już wprowadzone pozostaną i możesz je cofnąć w Historii."] = "Remove the license from this PC? The advanced options will be locked. Changes already made stay, and you can undo them in History.";
        d["Usunięto licencję z tego komputera."] = "License removed from this PC.";
        d["Ta funkcja wymaga licencji. Wpisz klucz w Ustawienia aplikacji → Licencja."] = "This feature needs a license. Enter your key in App settings → License.";
        d["Wpisz klucz licencyjny."] = "Enter a license key.";
        d["To nie jest klucz OptiControl (powinien zaczynać się od OC1-)."] = "This is not an OptiControl key (it should start with OC1-).";
        // The three "damaged/incomplete" messages differ only in their trailing hint. Exact
        // matching means each variant needs its own entry, and dropping one would leave that
        // Polish text untranslated.
        d["Klucz jest niepełny. Skopiuj go w całości."] = "The key is incomplete. Copy all of it.";
        d["Klucz jest uszkodzony. Skopiuj go w całości."] = "The key is damaged. Copy all of it.";
        d["Klucz jest uszkodzony."] = "The key is damaged.";
        d["Klucz jest nieprawidłowy."] = "The key is not valid.";
        d["Brak klucza publicznego w aplikacji."] = "The app has no public key.";
        // The key uses the named slot {end}, but the value uses the numbered {0}. If the value is
        // filled with string.Format, the end date must be the first argument. A literal {end} left
        // in the value would make string.Format throw a FormatException.
        d["Licencja wygasła {end}."] = "The license expired on {0}.";
        d["Ten klucz jest przypisany do innego komputera."] = "This key belongs to another PC.";
    }

    /// <summary>
    /// Entry point that fills d with every WPF text this class holds. d must not be null, or the
    /// first indexer write throws a NullReferenceException. Order only matters for keys that appear
    /// twice. Each later call overwrites, so LicenseTexts, called last, wins over any duplicate
    /// from the part methods.
    /// </summary>
    private static void AddWpfTranslations(Dictionary<string, string> d)
    {
        // These three window commands are written before the part methods. A part that repeats one
        // of these keys replaces its English text.
        d["Otwórz OptiControl"] = "Open OptiControl";
        d["Ukryj okno"] = "Hide window";
        d["Zakończ OptiControl"] = "Exit OptiControl";

        // Of the parts called here, WpfPart6 runs after WpfPart1. A key present in both ends with
        // WpfPart6's value.
        WpfPart1(d);
        WpfPart2(d);
        WpfPart3(d);
        WpfPart4(d);
        WpfPart5(d);
        WpfPart6(d);

        LicenseTexts(d);
    }



    /// <summary>
    /// Adds the dashboard tagline, section names, power-plan and service labels, keyboard and mouse
    /// readouts, the timer-lease status and the longer notes shown beside administrator-level
    /// tweaks. Several keys carry named interpolation slots that the values turn into numbered
    /// ones.
    /// </summary>
    private static void WpfPart6(Dictionary<string, string> d)
    {
        d["Sprawdź komputer i popraw jednym kliknięciem. Zawsze zobaczysz podgląd, a każdą zmianę cofniesz."] = "Check your PC and fix it with one click. You always see a preview, and every change can be undone.";

        d["Zainstalowane programy z ich własnymi deinstalatorami."] = "Installed programs with their own uninstallers.";
        d["Listy programów"] = "Program lists";
        d["Najważniejsze"] = "Essentials";
        // "Usługi" and "Usługa" are plural and singular forms. Exact matching needs both, mapped
        // to "Services" and "Service".
        d["Usługi"] = "Services";
        d["Wyświetlanie"] = "Display";
        d["PODGLĄD"] = "PREVIEW";
        d["Usługa"] = "Service";
        d["Ręcznie"] = "Manual";
        d["Automatycznie (DHCP)"] = "Automatic (DHCP)";
        d["Zrównoważony"] = "Balanced";
        d["Najlepsza wydajność"] = "Best performance";
        d["Najlepsza efektywność energetyczna"] = "Best power efficiency";
        // The key keeps the named slots {Delay} and {Speed}. The value numbers them {0} and {1} in
        // that order, so the delay must be passed first. The /3 and /31 maxima are fixed text in
        // both strings, not computed. Example: delay 1 and speed 31 give "Delay 1/3 · rate 31/31".
        d["Opóźnienie {Delay}/3 · tempo {Speed}/31"] = "Delay {0}/3 · rate {1}/31";
        // These two keys differ only in the acceleration word. The on/off state is chosen by
        // picking the key, not filled by a placeholder. Both take the speed as {0}: speed 10 with
        // acceleration off gives "Speed 10/20 · acceleration off".
        d["Prędkość {0}/20 · przyspieszenie wyłączone"] = "Speed {0}/20 · acceleration off";
        d["Prędkość {0}/20 · przyspieszenie włączone"] = "Speed {0}/20 · acceleration on";
        // The key is the source text of an interpolated string, including the :F3 format and a
        // nested conditional with Polish branches. The value reduces these to {0} and {1}, and the
        // two branch texts are translated separately on the next lines. {0} has no :F3, so a
        // double passed as is prints with default formatting rather than three decimals.
        d["Windows: {q.CurrentMs:F3} ms · Nasza dzierżawa: {(active ? \"AKTYWNA (żądanie 0,500 ms)\" : \"wyłączona\")}"] = "Windows: {0} ms · Our lease: {1}";
        // The English writes 0.500 with a decimal point where the Polish uses a comma. The figure
        // is fixed text, not a placeholder.
        d["AKTYWNA (żądanie 0,500 ms)"] = "ACTIVE (0.500 ms request)";
        // "wyłączona" and "wyłączone" are the feminine and neuter Polish forms. Exact matching
        // needs both keys, and both map to "off".
        d["wyłączona"] = "off";
        d["wyłączone"] = "off";
        d["włączone"] = "on";
        // Each accessibility status line is a whole key, feature name included. "FilterKeys
        // wyłączone" below, written without a space, is a separate key and needs its own entry.
        d["Filter Keys: wyłączone"] = "Filter Keys: off";
        d["Sticky Keys: wyłączone"] = "Sticky Keys: off";
        d["Toggle Keys: wyłączone"] = "Toggle Keys: off";
        d["FilterKeys wyłączone"] = "FilterKeys off";
        d["powtarzanie"] = "repeat";
        // The two Startup-folder labels differ only after the middle dot. The English keeps the
        // same "label · scope" shape for both.
        d["Folder Autostart · użytkownik"] = "Startup folder · user";
        d["Folder Autostart · wszyscy"] = "Startup folder · all users";
        d["Krok 3 · Konfiguracja jest gotowa do podglądu. Nie oznacza to zastosowania zmian."] = "Step 3 · The configuration is ready for preview. This does not mean the changes are applied.";
        d["Windows nie podał zakresów pamięci kart graficznych."] = "Windows did not report graphics card memory ranges.";
        // The same sentence appears with and without a leading ✔. Exact matching treats them as
        // different keys, so both are listed with matching English.
        d["✔ Zakończono przegląd profilu. Bieżące zmiany i ewentualne odzyskiwanie sprawdzisz w Historii."] = "✔ Profile review finished. Check current changes and any recovery in History.";
        d["Zakończono przegląd profilu. Bieżące zmiany i ewentualne odzyskiwanie sprawdzisz w Historii."] = "Profile review finished. Check current changes and any recovery in History.";
        // The 7-day age is literal text in both key and value. If the threshold shown to the user
        // changes, both strings must change together.
        d["Pliki starsze niż 7 dni. Przed zastosowaniem zobaczysz dokładną listę; pliki można odtworzyć z kwarantanny."] = "Files older than 7 days. You see the exact list before applying; files can be restored from quarantine.";
        d["Administrator. Może zwiększyć użycie RAM i pliku stronicowania. Nie gwarantuje poprawy FPS."] = "Administrator. May increase RAM and page file use. Does not guarantee better FPS.";
        d["Administrator. Zmiana parametru MMCSS, bez modyfikacji MTU, QoS lub całego stosu TCP. Nie gwarantuje niższego pingu."] = "Administrator. Changes an MMCSS parameter, without touching MTU, QoS or the whole TCP stack. Does not guarantee lower ping.";
        d["Edytuj nazwy procesów w ustawieniach profilu. Dotyczy wyłącznie timera zarządzanego przez tę automatyzację."] = "Edit process names in the profile settings. Applies only to the timer managed by this automation.";
        d["Najpierw wybierz maskę CPU. Może pogorszyć wydajność; nie ma automatycznego wyłączania CPU 0."] = "Choose a CPU mask first. May reduce performance; CPU 0 is never excluded automatically.";
        // The registry path is written with doubled backslashes in a regular string literal, so
        // the stored text has single backslashes. The key and the value must keep the same path.
        d["Steruje długością kwantu czasu CPU i podbiciem priorytetu dla okna na pierwszym planie (HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl\\Win32PrioritySeparation). Niektóre programy ustawiają tu inne wartości w module myszy i klawiatury, nadpisując się nawzajem — tutaj wybierasz jawnie jedną wartość bez konfliktu."] = "Controls the CPU time quantum and the priority boost for the foreground window (HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl\\Win32PrioritySeparation). Some programs set other values here in their mouse and keyboard module and overwrite each other — here you choose one value explicitly, without conflict.";
        d["Tylko opcje wskazane po odczycie sterownika. Może zwiększyć pobór energii i hałas; nie podkręca GPU."] = "Only options shown after reading the driver. May increase power use and noise; does not overclock the GPU.";
        d["Ukrywa okna powłoki bez zatrzymywania Explorer.exe. Przywracanie po ostatniej grze lub wyłączeniu profilu."] = "Hides shell windows without stopping Explorer.exe. Restored after the last game or when the profile is turned off.";
        // The English keeps the sentence order of the Polish: request, read, power use, then what
        // the reading is not.
        d["Własne żądanie API; odczyt pokazuje wartość rzeczywistą. Może zwiększyć pobór energii; nie jest pomiarem input lagu."] = "Its own API request; the read shows the real value. May increase power use; not an input lag measurement.";
        d["Zapis preferencji bieżącego użytkownika. Rzeczywisty efekt oceniaj w tej samej scenie gry."] = "Saves a current-user preference. Judge the real effect in the same game scene.";
    }

    /// <summary>
    /// Adds the general interface texts whose Polish keys begin with symbols, digits or the letters
    /// A through G. Entries are listed in alphabetical order of the Polish key, letter case aside,
    /// so a new entry belongs at the place its first letters put it. Keys with interpolation slots
    /// map to numbered placeholders.
    /// </summary>
    private static void WpfPart1(Dictionary<string, string> d)
    {
        // Both keys begin with "(" and are fragments that follow other text. The English keeps the
        // parentheses and final full stop so the joined sentence reads the same.
        d["(6 wartości dat). Poprzedni stan trafi do Historii."] = "(6 date values). The previous state goes to History.";
        d["(działa także w grze)."] = "(works in games too).";
        // The key holds the expression text {Environment.ProcessorCount}, and the value takes it
        // as {0}. With 16, the English reads "16 logical processors".
        d["{Environment.ProcessorCount} procesorów logicznych"] = "{0} logical processors";
        // The cores and threads slots become {0} and {1} in that order. For example, 8 and 16 give
        // "8 cores / 16 threads".
        d["{i.Cores} rdzeni / {i.Threads} wątków"] = "{0} cores / {1} threads";
        // The back-navigation labels keep the leading arrow as part of the key. Text without the
        // arrow would not match.
        d["← Wróć do Aplikacji"] = "← Back to Apps";
        d["← Wróć do BIOS i sprzęt"] = "← Back to BIOS and hardware";
        d["← Wróć do Kokpitu"] = "← Back to Cockpit";
        d["← Wróć do Nakładki"] = "← Back to Overlay";
        d["↺ Cofanie własnych zmian"] = "↺ Undo of its own changes";
        d["· osiągnięto limit podglądu"] = "· preview limit reached";
        d["· pełny ekran"] = "· full screen";
        d["✓ Podgląd przed zapisem"] = "✓ Preview before saving";
        // Both values end in "of" because the Polish fragment is followed by further text. Keeping
        // the open ending lets a name placed after it read naturally.
        d["✔ Przywrócono ustawienia"] = "✔ Restored the settings of";
        d["✔ Zapisano kopię ustawień gry"] = "✔ Saved a settings backup of";
        // The warning sign and colon are part of the key. The English keeps both so a list of
        // items can follow on the same line.
        d["⚠ Nie przywrócono:"] = "⚠ Not restored:";
        d["• brak zapisanych zmian ustawień"] = "• no saved setting changes";
        d["• pliki w kwarantannie — odtworzysz je w Twój komputer"] = "• files in quarantine — restore them in Your PC";
        // The bullet "• " is part of each key. Each bulleted line of the summary is translated as
        // its own entry.
        d["• profile Podstawowa, Premium i Peryferia zostaną wyłączone"] = "• the Basic, Premium and Peripherals profiles will be switched off";
        d["• sesja gry zakończona, nakładki ukryte, żądanie timera zwolnione"] = "• game session ended, overlays hidden, timer request released";
        d["• usunięte aplikacje Windows — zainstalujesz je ze Sklepu"] = "• removed Windows apps — reinstall them from the Store";
        // The value ends in a colon like the key, leaving room for the count or list that follows.
        d["• zmiany ustawień:"] = "• setting changes:";
        // The meanings of 0 and 1 are spelled out in the text itself. The English keeps the same
        // order, with off first.
        d["0 = Wyłączone (porty USB nie są usypiane), 1 = Włączone (domyślne oszczędzanie energii). Dotyczy tylko wybranego planu."] = "0 = Off (USB ports are not suspended), 1 = On (default power saving). Applies to the selected plan only.";
        d["1% low (płynność)"] = "1% low (smoothness)";
        // The numbered steps 1) and 2) are literal text. The English keeps them inline in one
        // string rather than as separate entries.
        d["1) Poniżej zaznacz, co chcesz zmienić. 2) Włącz ten przełącznik — zobaczysz podgląd i dopiero wtedy zatwierdzisz. Wyłączenie przełącznika cofa wszystkie zmiany tego modułu."] = "1) Tick below what you want to change. 2) Turn this switch on — you will see a preview and confirm it only then. Turning the switch off undoes all changes of this module.";
        d["Adres serwera"] = "Server address";
        d["Aktualizacja BIOS"] = "BIOS update";
        d["Aktualizacja Windows w tle. Wstrzymaj aktualizacje na czas grania (Kokpit → Narzędzia dla gier → Aktualizacje Windows)."] = "Windows Update in the background. Pause updates while gaming (Cockpit → Gamer tools → Windows Update).";
        d["Aktualizacje działają normalnie."] = "Updates run normally.";
        d["Aktualizacje są wstrzymane."] = "Updates are paused.";
        d["Aktualizacje Windows"] = "Windows Update";
        d["Aktywacja i wychylenie"] = "Activation and lean";
        d["Aktywne zmiany OptiControl:"] = "Active OptiControl changes:";
        d["Aktywny DNS karty:"] = "Adapter DNS in use:";
        d["Aktywny plan zasilania"] = "Active power plan";
        d["Aktywny stan Windows:"] = "Active Windows state:";
        d["Albo wpisz nazwę procesu"] = "Or type a process name";
        d["Animacje menu i przełączników."] = "Menu and switch animations.";
        d["Animowana tapeta. Wstrzymaj ją podczas gry."] = "Animated wallpaper. Pause it while gaming.";
        d["Anulowano — nie wysłano żądania restartu."] = "Cancelled — no restart request was sent.";
        d["Anulowano eksport."] = "Export cancelled.";
        // The slot {fixable.Length} becomes {0}. A count of 3 gives "The app can fix 3 right away
        // — you will see a preview."
        d["Aplikacja może poprawić {fixable.Length} od razu — zobaczysz podgląd."] = "The app can fix {0} right away — you will see a preview.";
        d["Aplikacje już usunięte są widoczne, ale nie można ich zaznaczyć. Usunięcie może skasować dane lokalne aplikacji i nie ma automatycznego cofania."] = "Apps already removed are shown but cannot be ticked. Removal may delete the app's local data and has no automatic undo.";
        d["Aplikacje w ustawieniach Windows"] = "Apps in Windows Settings";
        d["Aplikacje, dla których OptiControl ma sprawdzone ustawienia i które są zainstalowane na tym komputerze. Przełącznik zapisuje jedno ustawienie; wyłączenie przywraca dokładną poprzednią wartość."] = "Apps OptiControl has verified settings for and that are installed on this PC. A switch saves one setting; turning it off restores the exact previous value.";
        // The log names and numbers before the first full stop are copied unchanged into the
        // English. Only the explanatory sentences are translated.
        d["Application: 1000/1001 · System: 41/1001. Sam wpis nie rozstrzyga przyczyny; brak wpisu nie wyklucza awarii. Zawartość zrzutów nie jest otwierana."] = "Application: 1000/1001 · System: 41/1001. An entry alone does not prove the cause; no entry does not rule out a crash. Dump contents are not opened.";
        d["Asystent przed / po"] = "Before / after assistant";
        d["Asystent: czy optymalizacja pomogła?"] = "Assistant: did the optimization help?";
        d["Autostart programów"] = "Startup programs";
        d["Autostart użytkownika i systemu"] = "User and system startup";
        d["Autostart w ustawieniach Windows"] = "Startup in Windows Settings";
        d["Autostart z systemem"] = "Start with Windows";
        d["Awarie i zawieszenia"] = "Crashes and freezes";
        d["bez timera"] = "no timer";
        d["Bez wyraźnej różnicy (w granicach rozrzutu pomiaru)."] = "No clear difference (within measurement spread).";
        d["Bezpośredni restart do UEFI wymaga uruchomienia OptiControl jako administrator."] = "A direct restart to UEFI requires running OptiControl as administrator.";
        d["Biały"] = "White";
        d["Bieżące konto"] = "Current account";
        d["Bieżący ruch sieciowy wybranej karty, odświeżany co sekundę."] = "Live traffic of the selected adapter, refreshed every second.";
        d["BIOS i sprzęt"] = "BIOS and hardware";
        d["BŁĄD:"] = "ERROR:";
        d["Brak dopasowania nazwy nie dowodzi, że folder jest nieużywany. Może zawierać ustawienia, hasła lub zapisy gry."] = "No name match does not prove the folder is unused. It may contain settings, passwords or game saves.";
        d["Brak gwarancji wzrostu FPS. Każda faktyczna zmiana zostanie zapisana w Historii i sprawdzona odczytem. W razie błędu cofniemy wcześniejsze zmiany tej operacji."] = "No FPS gain is guaranteed. Every actual change is saved to History and verified by a read. On error, earlier changes of this operation are undone.";
        // Lowercase status fragment with a parenthesised reason. It is meant to appear as a value
        // after a label, like the similar entries at 195 and 200.
        d["brak klucza PerfOptions (domyślny priorytet)"] = "no PerfOptions key (default priority)";
        d["Brak obsługi NVIDIA SMI — szczegóły w BIOS i sprzęt"] = "NVIDIA SMI not available — details in BIOS and hardware";
        d["Brak odczytanych adapterów. Nie określono stanu ReBAR."] = "No adapters read. ReBAR state not determined.";
        // "brak odczytu", "BRAK ODCZYTU" and "Brak odczytu:" are three distinct keys under exact
        // matching. Each keeps its own casing and punctuation in English.
        d["brak odczytu"] = "no reading";
        d["BRAK ODCZYTU"] = "NO READING";
        d["Brak odczytu:"] = "No reading:";
        d["Brak operatora z kompletem poprawnych odpowiedzi. Powtórz pomiar."] = "No provider answered every query correctly. Repeat the measurement.";
        d["Brak planu Wysoka wydajność w Windows. Wybierz plan w Zasilaniu."] = "Windows has no High performance plan. Choose a plan in Power.";
        d["Brak pomiarów. Zrób pierwszy pomiar powyżej."] = "No measurements. Make the first one above.";
        d["brak poprawnych odpowiedzi"] = "no valid answers";
        d["Brak poprzedniego wpisu do odtworzenia. Użyj ustawień programu lub Menedżera zadań."] = "No previous entry to restore. Use the program's settings or Task Manager.";
        d["Brak procesu rozgrywki. Uruchom FiveM, wejdź do gry i odśwież. Launcher i przeglądarka klienta nie są procesem gry."] = "No game process. Start FiveM, join a server and refresh. The launcher and the client browser are not the game process.";
        d["Brak profili gier — wszystkie gry używają ustawień Premium."] = "No game profiles — all games use the Premium settings.";
        d["Brak ustawień grafiki zapisanych przez OptiControl."] = "No graphics settings saved by OptiControl.";
        d["brak wartości (domyślne zachowanie Windows)"] = "no value (Windows default behaviour)";
        d["Brak własnych gier na liście."] = "No custom games on the list.";
        d["Brak wpisów."] = "No entries.";
        d["brak wpisu"] = "no entry";
        d["Brak wpisu — obowiązuje ustawienie programu."] = "No entry — the program's own setting applies.";
        d["brak wpisu (domyślne zachowanie rozruchu)"] = "no entry (default boot behaviour)";
        d["Brak wyników dla wyszukiwania."] = "No search results.";
        d["Brak zapisanych profili."] = "No saved profiles.";
        // The key uses typographic quotes, and the value uses straight quotes written as \"
        // escapes inside the C# literal.
        d["Brak zapisanych zmian. Zacznij od Kokpitu i przycisku „Wykonaj zalecane”."] = "No saved changes. Start in the Cockpit with \"Do recommended\".";
        d["Celownik na ekranie"] = "On-screen crosshair";
        d["Celownik na ekranie i licznik CPU / RAM nad grą. Okno nakładki jest przezroczyste dla myszy i nie wstrzykuje kodu do gry."] = "On-screen crosshair and a CPU / RAM counter over the game. The overlay window is click-through and injects no code into the game.";
        d["Celownik pojawia się tylko, gdy trzymasz wybrany klawisz."] = "The crosshair appears only while you hold the chosen key.";
        d["Celownik sprawdza aktywne okno (GetForegroundWindow) i chowa się albo pokazuje według listy."] = "The crosshair checks the active window (GetForegroundWindow) and hides or shows according to the list.";
        d["Chłodny kontrast"] = "Cool contrast";
        d["Ciepły wieczór"] = "Warm evening";
        d["Co aplikacja ma, czego świadomie nie robi i dlaczego."] = "What the app has, what it deliberately does not do, and why.";
        d["Co robi każdy przycisk"] = "What each button does";
        d["Co robi OptiControl, jak działa i gdzie znajdziesz szczegóły."] = "What OptiControl does, how it works and where to find details.";
        d["Co teraz zrobić"] = "What to do now";
        d["Cofnięcie przywraca dokładną poprzednią wartość (albo jej brak)."] = "Undo restores the exact previous value (or its absence).";
        d["Cofnięto próbę — odczytaj ekrany ponownie."] = "The trial was undone — read the displays again.";
        d["Cofnij do stanu początkowego"] = "Undo to the original state";
        d["Cofnij Hz wybranego ekranu"] = "Undo Hz of the selected display";
        d["Cofnij ustawienia grafiki"] = "Undo graphics settings";
        d["Cofnij z Historii"] = "Undo from History";
        d["Cofnij zapis profilu"] = "Undo the profile write";
        d["Cofnij zmianę z Historii"] = "Undo the change from History";
        // This key hard-codes the hotkey in both languages, while the entry at 282 takes it as
        // {0}. A hotkey change reaches only the placeholder-based text.
        d["Ctrl+Shift+F12 — awaryjne wyłączenie Optymalizacji Premium (działa także w grze)."] = "Ctrl+Shift+F12 — emergency stop of Premium Optimization (works in games too).";
        d["Czarny obrys"] = "Black outline";
        d["Czas modyfikacji pliku nie potwierdza czasu awarii. Zawartości zrzutu nie odczytano."] = "The file's modification time does not confirm the crash time. The dump contents were not read.";
        d["Czas pomiaru"] = "Measurement time";
        d["Czas treningu"] = "Training time";
        d["Czasy wybranego planu"] = "Timeouts of the selected plan";
        d["Część gier (np. z anticheatem Vanguard / FACEIT) wymaga Secure Boot. Włączysz go w UEFI."] = "Some games (e.g. with Vanguard / FACEIT anti-cheat) require Secure Boot. Turn it on in UEFI.";
        d["Czułość w grze"] = "In-game sensitivity";
        d["Czyści pamięć DNS Windows. Pomaga, gdy strona albo serwer gry nie chce się połączyć."] = "Clears the Windows DNS cache. Helps when a site or game server will not connect.";
        d["Dane lokalne"] = "Local data";
        d["Deinstalator bezpośredni niedostępny. Użyj ustawień Windows."] = "No direct uninstaller. Use Windows Settings.";
        d["Deinstalatory programów, foldery po usuniętych programach i raporty awarii."] = "Program uninstallers, folders left by removed programs and crash reports.";
        d["Discord, Steam i inne programy uruchamiane razem z Windows wyłączysz w Autostarcie — z kopią do cofnięcia."] = "Turn off Discord, Steam and other programs that start with Windows in Startup — with a copy for undo.";
        d["Discord. Wyłącz nakładkę w grze i przyspieszenie sprzętowe, jeśli nie są potrzebne."] = "Discord. Turn off the in-game overlay and hardware acceleration if you do not need them.";
        d["DISM /ScanHealth (sprawdź)"] = "DISM /ScanHealth (check)";
        d["Do czego służy"] = "What it is for";
        d["Do kwarantanny:"] = "To quarantine:";
        d["do kwarantanny?"] = "to quarantine?";
        d["Do odzyskania"] = "To recover";
        d["Do pomiaru użyje gry i czasu wybranych w karcie poniżej. Ta sama scena i ustawienia gry w obu pomiarach dają uczciwy wynik."] = "Uses the game and duration chosen in the card below. The same scene and game settings in both runs give a fair result.";
        // The {improve} slot becomes {0}, so the whole list of items to improve is passed as one
        // argument.
        d["Do poprawy: {improve}."] = "To improve: {0}.";
        d["Do zmiany:"] = "To change:";
        d["Do zrobienia ręcznie"] = "To do by hand";
        d["Dodaj do listy"] = "Add to list";
        d["Dodaj i włącz"] = "Add and switch on";
        d["Dodaj wpisany"] = "Add typed name";
        d["Dodano i włączono plan Najwyższa wydajność. Cofniesz to w Historii zmian."] = "Added and switched on the Ultimate Performance plan. Undo it in Change history.";
        d["Dodatkowa ochrona przed zmianami systemowymi. Wymaga administratora i włączonej ochrony systemu. Nie zastępuje kopii plików użytkownika."] = "Extra protection before system changes. Requires administrator and System Protection on. Not a replacement for backups of your files.";
        d["Dokładne wpisy rejestru, funkcje Windows i komendy wykonywane przez każdą funkcję."] = "Exact registry entries, Windows functions and commands each feature runs.";
        d["Domeny do pomiaru (1–5)"] = "Domains to measure (1–5)";
        // The protocol and port UDP/53 and the count of five providers are fixed text in both
        // strings.
        d["Domeny zostaną wysłane do pięciu operatorów DNS przez UDP/53 (TCP po obcięciu odpowiedzi). Cache operatora i filtrowanie wpływają na wyniki. Zastosowanie DNS wymaga administratora; poprzednia konfiguracja karty trafia do Historii."] = "The domains are sent to five DNS providers over UDP/53 (TCP after a truncated answer). Provider cache and filtering affect the results. Applying DNS requires administrator; the adapter's previous configuration goes to History.";
        d["Domyślny profil MMCSS"] = "Default MMCSS profile";
        d["Dostępne Hz — wybierz świadomie"] = "Available Hz — choose deliberately";
        d["Dostępne są wyłącznie plany obecne w systemie."] = "Only plans present in Windows are listed.";
        d["DPI myszy"] = "Mouse DPI";
        d["Dysk niedostępny"] = "Drive unavailable";
        d["Dysk systemowy"] = "System drive";
        d["działa lokalnie, bez konta i bez wysyłania danych"] = "runs locally, no account and no data sent";
        d["Działa w całym systemie, także w grze."] = "Works system-wide, in games too.";
        d["Dziennik zmian, profile i pomiary są w folderze Data. Zachowaj go przy aktualizacji aplikacji."] = "The change log, profiles and measurements are in the Data folder. Keep it when updating the app.";
        // The formula is text only. For example, 800 DPI at an in-game sensitivity of 0.5 is 400
        // eDPI, which the value states the same way.
        d["eDPI = DPI × czułość w grze. Nie zmienia ustawień myszy."] = "eDPI = DPI × in-game sensitivity. Does not change mouse settings.";
        d["Edytor wzoru celownika"] = "Crosshair pattern editor";
        d["Edytuj listę gier…"] = "Edit game list…";
        d["Efekt jest wyłączony, dopóki go nie zastosujesz."] = "The effect is off until you apply it.";
        d["Efekt zastosowany i odczytany kontrolnie."] = "Effect applied and verified by a read.";
        // Two different Polish sentences, one longer and naming older-style tools, map to the same
        // shorter English message. Either source text shows the same translation.
        d["Ekrany zmieniają wygląd od razu. Narzędzia w starszym stylu (np. Edytor 2D, Usługi) dostaną nowy wygląd po ponownym uruchomieniu — ustawienia i historia zostają."] = "Screens change their look right away. Restart for a full refresh — settings and history stay.";
        d["Ekrany zmieniają wygląd od razu. Pełne odświeżenie wyglądu po ponownym uruchomieniu — ustawienia i historia zostają."] = "Screens change their look right away. Restart for a full refresh — settings and history stay.";
        d["Eksperymentalne szybsze powtarzanie klawiszy przez funkcję dostępności FilterKeys (HKCU\\Control Panel\\Accessibility\\Keyboard Response). Nie jest to gwarancja mniejszego input lagu. Wymaga przelogowania."] = "Experimental faster key repeat through the FilterKeys accessibility feature (HKCU\\Control Panel\\Accessibility\\Keyboard Response). Not a guarantee of lower input lag. Requires signing in again.";
        d["Eksport nieudany:"] = "Export failed:";
        d["Eksportuj CSV"] = "Export CSV";
        d["Eksportuj do .json"] = "Export to .json";
        d["Eksportuj raport JSON"] = "Export JSON report";
        d["Eksportuj serie JSON"] = "Export series JSON";
        d["Firmware sprawdza ścieżkę startu, zanim ruszy Windows. Wymagany przez część gier z anticheatem."] = "Firmware checks the boot path before Windows starts. Required by some anti-cheat games.";
        d["Flags=27 włącza FilterKeys i wyłącza skrót prawego Shift. Wymaga przelogowania. Poprzednie wartości trafią do Historii."] = "Flags=27 turns FilterKeys on and the right Shift shortcut off. Requires signing in again. The previous values go to History.";
        d["Folder danych"] = "Data folder";
        d["Folder może zawierać ustawienia, hasła lub zapisy gry. Zamknij powiązane programy. Pliki można odtworzyć bez nadpisywania nowszych."] = "The folder may contain settings, passwords or game saves. Close related programs. Files can be restored without overwriting newer ones.";
        // The 30-day default is literal text here, like the 7 days at 105. Both key and value must
        // change if the shown default changes.
        d["Foldery w AppData bez zainstalowanego programu. Domyślnie tylko pliki starsze niż 30 dni; chronione foldery są pomijane. Przed usunięciem trafiają do kwarantanny."] = "AppData folders without an installed program. By default only files older than 30 days; protected folders are skipped. They go to quarantine before deletion.";
        d["Foldery w AppData po odinstalowanych programach — z podglądem i kwarantanną."] = "AppData folders left by uninstalled programs — with preview and quarantine.";
        d["FPS i połączenie w grze"] = "FPS and connection in game";
        // The slot {MainForm.EmergencyHotkeyText} becomes {0}, so the hotkey text is the first
        // argument when the value is formatted.
        d["Gdy coś działa źle w trakcie gry, naciśnij {MainForm.EmergencyHotkeyText} (działa także w grze) albo ten przycisk. Optymalizacja Premium wyłączy się od razu i cofnie wszystkie swoje zmiany."] = "If something goes wrong during a game, press {0} (works in games too) or this button. Premium Optimization switches off at once and undoes all its changes.";
        d["Gdy grasz, podnosi priorytet gry i ogranicza programy w tle; po wyjściu z gry wszystko wraca."] = "While you play it raises the game's priority and limits background programs; everything returns when you quit.";
        d["Gdy zainstalujesz te programy, ich ustawienia pojawią się tutaj."] = "Once you install these programs, their settings appear here.";
        d["Gdy zmiana zostanie przerwana przez zawieszenie, restart albo awarię, przy następnym starcie aplikacja przywróci stan sprzed niej."] = "If a change is interrupted by a freeze, restart or crash, the app restores the state before it on the next start.";
        d["Gdzie ma być widoczny celownik"] = "Where the crosshair is shown";
        d["Globalny profil GPU · NVIDIA / AMD"] = "Global GPU profile · NVIDIA / AMD";
        // Breadcrumb paths use " / " separators. "GŁÓWNE" in capitals and "Główne" are different
        // keys, so each casing needs its own entry.
        d["GŁÓWNE / FPS"] = "MAIN / FPS";
        d["Główne / Kokpit / Narzędzia dla gier"] = "Main / Cockpit / Gamer tools";
        d["Główne / Nakładka"] = "Main / Overlay";
        d["Główne / Nakładka / Narzędzia"] = "Main / Overlay / Tools";
        d["Główne / Przegląd"] = "Main / Overview";
        d["Gorzej niż przed zmianami — możesz je cofnąć w Historii (Przywróć wszystko)."] = "Worse than before the changes — you can undo them in History (Restore everything).";
        d["Gotowe — porównanie poniżej."] = "Done — comparison below.";
        // The registry hive HKCU is kept unchanged in the English, as are the format names JSON
        // and CSV in the export entries above.
        d["Gotowe i własne zestawy ustawień użytkownika (HKCU), eksport i import JSON."] = "Built-in and your own sets of user settings (HKCU), JSON export and import.";
        d["Gotowe ustawienia dla programów, które często działają razem z grą. Każde z podglądem stanu i cofaniem."] = "Ready settings for programs that often run alongside a game. Each with a state preview and undo.";
    }
}
