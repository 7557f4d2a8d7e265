/*
 * Fills a dictionary passed in by the caller with pairs of user interface text, keyed by the exact
 * Polish string and holding the English replacement. The single method runs straight through a
 * fixed list of indexer assignments with no branching. Its only effect is on the passed
 * dictionary, which any other code writing to the same instance also changes. Because each
 * assignment overwrites, a key keeps whichever value was written to it last. A few keys contain
 * brace holes, and their values swap the named holes for numbered composite-format items.
 */
using System.Collections.Generic;

namespace OptiControl;

internal static partial class UiTranslations
{
    /// <summary>
    /// The dictionary to fill arrives as d. It must not be null, or the first indexer write throws
    /// NullReferenceException. Each line uses the indexer setter rather than Add, so a key that is
    /// already present is replaced instead of raising ArgumentException. Whether two spellings
    /// count as one key depends on the comparer d was built with. With the default comparer,
    /// matching is ordinal and case-sensitive, so "SPRAWDŹ" and "Sprawdź" would be separate
    /// entries.
    /// </summary>
    private static void WpfPart4(Dictionary<string,string> d)
    {
        // This question and the "Restore everything" label further down are different keys. They
        // differ in the verb form and in the trailing question mark, and a lookup must match the
        // whole source string.
        d["Przywrócić wszystko do stanu sprzed OptiControl?"] = "Restore everything to the state before OptiControl?";
        d["Przywrócone"] = "Restored";
        d["Przywrócono i potwierdzono poprzedni stan."] = "Previous state restored and verified.";
        d["Przywrócono poprzedni stan."] = "Previous state restored.";
        d["Przywrócono poprzednie ustawienia grafiki Windows."] = "Previous Windows graphics settings restored.";
        d["Przywrócono stan sprzed efektu."] = "Restored the state before the effect.";
        d["Przywróć domyślną listę"] = "Restore default list";
        d["Przywróć poprzedni kolor"] = "Restore previous colour";
        d["Przywróć wszystko"] = "Restore everything";
        d["Przywróć wszystko do stanu sprzed OptiControl"] = "Restore everything to the state before OptiControl";
        d["Przywróć wybraną kopię"] = "Restore selected backup";
        d["Punkt przywracania Windows"] = "Windows restore point";
        d["Raport po grze"] = "Post-game report";
        d["Rdzenie i wątki"] = "Cores and threads";
        d["Rdzenie procesora dla gry"] = "CPU cores for the game";
        // The key's "\\" escapes and the verbatim value's single backslashes both produce one
        // backslash character each. The key is not an interpolated string, so {setting.Key},
        // {setting.Value} and {kindName} stay in it as literal text. The value replaces them with
        // {0}, {1} and {2` in the same order. Formatted with Control Panel\Mouse, MouseSpeed and
        // DWORD, the value gives "Registry: HKCU\Control Panel\Mouse\MouseSpeed (DWORD)".
        d["Rejestr: HKCU\\{setting.Key}\\{setting.Value} ({kindName})"] = @"Registry: HKCU\{0}\{1} ({2})";
        d["Restart do UEFI"] = "Restart to UEFI";
        d["Rollback: Odtwarza dokładny poprzedni stan, typ lub brak wartości."] = "Rollback: restores the exact previous state, type or absence of the value.";
        // The Delay range 0-3 and the Speed range 0-31 are copied unchanged into the English text,
        // so both languages state the same limits.
        d["Rollback: Odtwarza wcześniejsze wartości Delay (0-3) i Speed (0-31)."] = "Rollback: restores the previous Delay (0-3) and Speed (0-31) values.";
        // The file path Data/changes.json and the value names Threshold1, Threshold2 and Speed are
        // kept word for word. Only the surrounding sentence is translated.
        d["Rollback: Przywraca dokładne progi Threshold1/Threshold2 i Speed z Data/changes.json."] = "Rollback: restores the exact Threshold1/Threshold2 and Speed values from Data/changes.json.";
        d["Rollback: Usuwa całe poddrzewo CLSID, jeśli nie istniało przed włączeniem."] = "Rollback: removes the whole CLSID subtree if it did not exist before.";
        d["Rozmiar podany przez producenta:"] = "Size reported by the maker:";
        d["Rozmiar siatki"] = "Grid size";
        d["Rozpocznij trening"] = "Start training";
        d["Rozpoznawane gry"] = "Recognised games";
        d["RTT min / średni / max i jitter (średnia różnica kolejnych pakietów)."] = "RTT min / average / max and jitter (average difference between consecutive packets).";
        d["Scenariusz pomiaru FPS"] = "FPS measurement scenario";
        d["Sekcje sprzętu"] = "Hardware sections";
        d["Sekcje ustawień"] = "Settings sections";
        // The abbreviations AC and DC and the rule "0 = never" carry over unchanged. Only their
        // explanations are translated.
        d["Sekundy bezczynności: 0 = nigdy. AC = zasilacz, DC = bateria. Zmieniamy wyłącznie wybrany istniejący plan; poprzednie wartości są w Historii."] = "Idle seconds: 0 = never. AC = plugged in, DC = battery. Only the selected existing plan is changed; previous values are in History.";
        d["Seria po"] = "After series";
        d["Seria przed"] = "Before series";
        d["Sesja zakończona. Poprzedni stan przywrócony."] = "Session ended. Previous state restored.";
        d["Sesje gier (Premium)"] = "Game sessions (Premium)";
        d["SFC /verifyonly (sprawdź)"] = "SFC /verifyonly (check)";
        d["SFC /verifyonly i DISM /ScanHealth są dostępne w Narzędziach Windows. Uruchamiaj je przy konkretnym problemie, nie jako codzienny benchmark."] = "SFC /verifyonly and DISM /ScanHealth are in Windows tools. Run them for a specific problem, not as a daily benchmark.";
        d["Sieć i transfer"] = "Network and transfer";
        d["Skala wzoru %"] = "Pattern scale %";
        d["Skan Microsoft Defender w trakcie gry. Zaplanuj skan na inną porę albo dodaj folder gry do wykluczeń."] = "Microsoft Defender scan during the game. Schedule scans for another time or add the game folder to exclusions.";
        d["Skan na żądanie. Żaden folder nie jest uznawany automatycznie za zbędny."] = "Scan on demand. No folder is automatically treated as unneeded.";
        // The trailing colon is kept in the value, so the English label ends the same way as the
        // Polish one. The next entry follows the same pattern.
        d["Skan nie powiódł się:"] = "Scan failed:";
        d["Skan nie został zakończony:"] = "Scan not finished:";
        d["Skopiowano. Wklej ręcznie do konsoli F8 FiveM:"] = "Copied. Paste it into the FiveM F8 console:";
        d["Skrót nakładki"] = "Overlay shortcut";
        d["Skrót pokaż / ukryj"] = "Show / hide shortcut";
        d["Skróty klawiszowe"] = "Keyboard shortcuts";
        d["spowalnia programy w tle"] = "slows background programs";
        d["Spowalniaj podczas tej gry"] = "Slow down during this game";
        d["Sprawdza komputer pod kątem gier i poprawia ustawienia Windows, zasilania, karty graficznej i programów w tle. Każda zmiana ma podgląd przed zapisem i cofanie w Historii."] = "Checks the PC for gaming and improves Windows, power, graphics card and background program settings. Every change has a preview before saving and undo in History.";
        d["Sprawdza stan każdego ustawienia i zapisuje stan początkowy w Historii. Nie zmienia opcji HKLM, BCD ani usług."] = "Checks every setting and saves the original state in History. Does not change HKLM, BCD or services.";
        d["Sprawdza tryb BIOS/UEFI i pozwala uruchomić komputer ponownie od razu do ustawień UEFI (administrator, podwójne potwierdzenie)."] = "Checks BIOS/UEFI mode and lets you restart straight into UEFI settings (administrator, double confirmation).";
        d["Sprawdza, czy procesor ma bezpośredni dostęp do pamięci karty graficznej. ReBAR włączysz w BIOS/UEFI (Above 4G Decoding + Re-Size BAR)."] = "Checks whether the CPU has direct access to graphics memory. Turn ReBAR on in BIOS/UEFI (Above 4G Decoding + Re-Size BAR).";
        // The trailing ellipsis is the single character … in both key and value. A key written
        // with three full stops would not match it.
        d["Sprawdzam obsługę NVIDIA NVAPI i AMD ADLX…"] = "Checking NVIDIA NVAPI and AMD ADLX support…";
        d["Sprawdzanie adapterów DirectX…"] = "Checking DirectX adapters…";
        d["Sprawdzanie i naprawa plików Windows, punkt przywracania i szybka diagnostyka."] = "Check and repair Windows files, restore point and quick diagnostics.";
        d["Sprawdzenie i zalecane"] = "Check and recommended";
        d["Sprawdzono globalny profil GPU. Szczegóły i cofanie są w Historii."] = "Global GPU profile checked. Details and undo are in History.";
        d["Sprawdzono wynik tworzenia punktu przywracania."] = "Restore point creation result checked.";
        // This all-capitals key is separate from any mixed-case "Sprawdź" entry. Under an ordinal
        // comparer, case is part of the match.
        d["SPRAWDŹ"] = "CHECK";
        d["Sprawdź dostępne opcje sterownika"] = "Check available driver options";
        d["Sprawdź pliki przed zmianą. Kwarantanna pozwala je później odtworzyć."] = "Review files before changing them. Quarantine lets you restore them later.";
        d["Sprawdź stan przed i po zmianie. Cofanie chroni ustawienia zmienione poza OptiControl."] = "Check the state before and after a change. Undo protects settings changed outside OptiControl.";
        d["Sprawdź sterownik, aby zobaczyć obsługiwane opcje. Nic nie zmienia się podczas wykrywania."] = "Check the driver to see supported options. Nothing changes during detection.";
        d["Sprawdź w BCD"] = "Check in BCD";
        d["Sprawdź wynik odtwarzania w dzienniku kwarantanny."] = "Check the restore result in the quarantine log.";
        d["SPRZĘT / BIOS I SPRZĘT"] = "HARDWARE / BIOS AND HARDWARE";
        d["Stały priorytet —"] = "Fixed priority —";
        d["Stan kontrolny:"] = "Control read:";
        d["Standardowy Menedżer zadań Windows: obciążenie, autostart i procesy."] = "The standard Windows Task Manager: load, startup and processes.";
        d["Start pomiaru FPS"] = "Start FPS measurement";
        d["Start profilu FiveM"] = "Start FiveM profile";
        d["Startuj zminimalizowany"] = "Start minimized";
        d["Stop i przywróć"] = "Stop and restore";
        d["Strażnik systemu"] = "System guardian";
        d["Synchronizacja OneDrive. Wstrzymaj synchronizację na czas grania."] = "OneDrive sync. Pause syncing while gaming.";
        d["Szczegóły"] = "Details";
        d["Szczegóły zmiany"] = "Change details";
        d["Szukaj aktualizacji BIOS"] = "Search for a BIOS update";
        d["Szukaj aplikacji"] = "Search apps";
        d["Szukaj programu"] = "Search program";
        d["Szybki dostęp"] = "Quick access";
        // Entries starting with Ś come after those starting with S, following Polish alphabetical
        // order. The order of the lines has no effect on lookup, except that a key written twice
        // keeps its later value.
        d["Średni"] = "Medium";
        d["Średni czas zapytania A [ms] z dwóch serii. Krótszy pasek = szybciej."] = "Average A-query time [ms] from two rounds. Shorter bar = faster.";
        d["Średnie FPS"] = "Average FPS";
        // The figures for the last second and the last 10 seconds are carried over unchanged. The
        // text names PresentMon and ETW as the measuring method in both languages.
        d["Średnie FPS z ostatniej sekundy i 1% low z ostatnich 10 sekund, na wierzchu gry. Nie wstrzykuje kodu (PresentMon, ETW) — może wymagać uruchomienia jako administrator."] = "Average FPS of the last second and 1% low of the last 10 seconds, on top of the game. No code injection (PresentMon, ETW) — may require running as administrator.";
        // The Polish key writes the decimal with a comma, 0,1%, and the English value writes 0.1%.
        // A lookup has to use the comma form to find this entry.
        d["Średnie FPS, 1% low, 0,1% low i P99 liczone z czasów klatek (PresentMon). Najnowsze na górze."] = "Average FPS, 1% low, 0.1% low and P99 from frame times (PresentMon). Newest on top.";
        // The key contains the literal hole {avg:F2}, while the value uses the bare item {0}.
        // Passed to string.Format with the already formatted string "4.20", the value gives
        // "average 4.20 ms".
        d["średnio {avg:F2} ms"] = "average {0} ms";
        d["Taktowanie bazowe"] = "Base clock";
        // The ages 7 days and 24 hours are copied as stated. The English text does not recompute
        // or round them.
        d["TEMP: starsze niż 7 dni. Cache: starsze niż 24 godziny. Zamknij gry przed skanem ich cache. Pomijamy dowiązania."] = "TEMP: older than 7 days. Cache: older than 24 hours. Close games before scanning their cache. Links are skipped.";
        d["Ten plan jest już na komputerze. Aplikacja nie tworzy kolejnej kopii — włączy istniejący."] = "This plan is already on the PC. The app does not create another copy — it switches the existing one on.";
        d["Timingi i napięcia zmienia się w UEFI. OptiControl ich nie zapisuje — zła wartość może sprawić, że komputer nie wystartuje."] = "Timings and voltages are changed in UEFI. OptiControl does not write them — a wrong value can stop the PC from booting.";
        d["To zewnętrzny deinstalator programu. Może usunąć program, jego ustawienia lub dane i zażądać administratora. Nie ma cofnięcia w Historii. Zamknij grę i zapisz pracę. Uruchomić?"] = "This is the program's own uninstaller. It may remove the program, its settings or data and ask for administrator. There is no undo in History. Close the game and save your work. Run it?";
        d["Transfer na żywo"] = "Live transfer";
        d["Trening celowania"] = "Aim training";
        d["Trwale usunąć"] = "Permanently delete";
        d["Trwale usunąć pliki wybranej paczki?"] = "Permanently delete the files of the selected batch?";
        d["Tryb ekranu (rozdzielczość i odświeżanie), diagnostyka platformy z restartem do UEFI, stan zabezpieczeń (VBS, HVCI, Secure Boot), pełna specyfikacja, czujniki NVIDIA i eksport CSV."] = "Display mode (resolution and refresh rate), platform diagnostics with restart to UEFI, security state (VBS, HVCI, Secure Boot), full specification, NVIDIA sensors and CSV export.";
        d["Tryb przytrzymania"] = "Hold mode";
        d["Tryb ręczny (Manual)"] = "Manual start (Manual)";
        d["Tryb rozruchu nie określa stanu Secure Boot — ten odczytasz niżej."] = "Boot mode does not tell the Secure Boot state — read it below.";
        d["Tryb treningu"] = "Training mode";
        d["Tryb wydajności Windows, jeden plan zasilania oraz globalne profile NVIDIA / AMD."] = "Windows performance mode, one power plan and global NVIDIA / AMD profiles.";
        d["TRYB ZAAWANSOWANY: podgląd obejmuje niedawno zmieniane pliki, które mogą być nadal używane."] = "ADVANCED MODE: the preview includes recently changed files that may still be in use.";
        d["Tryb zasilania Windows"] = "Windows power mode";
        d["Twoje gry"] = "Your games";
        // The key uses escaped backslashes and the value a verbatim string; both give the same
        // single backslashes. The value contains literal braces around the CLSID, so it works only
        // as plain text. Given to string.Format as a format string, the opening brace would start
        // a format item and throw FormatException.
        d["Tworzy klucz HKCU\\Software\\Classes\\CLSID\\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\\InprocServer32 z pustą wartością domyślną. Wyłączenie usuwa utworzony klucz CLSID i przywraca nowe menu Windows 11 (wymaga restartu Explorera lub przelogowania)."] = @"Creates the HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32 key with an empty default value. Turning it off removes the created CLSID key and restores the new Windows 11 menu (requires restarting Explorer or signing in again).";
        d["Tylko karta graficzna"] = "Graphics card only";
        d["Tylko karty NVIDIA"] = "NVIDIA cards only";
        d["tylko odczyt"] = "read only";
        d["Ukryj licznik"] = "Hide counter";
        d["Ukryty plan Windows dla komputerów stacjonarnych: procesor i dyski nie przechodzą w stany oszczędzania. Większy pobór energii; na laptopie zwykle bez zysku. Plan zostanie dodany i włączony; cofniesz to w Historii zmian."] = "A hidden Windows plan for desktops: CPU and drives do not enter power-saving states. Higher power use; usually no gain on laptops. The plan will be added and switched on; undo it in Change history.";
        d["Ukrywaj w tych programach"] = "Hide in these programs";
        d["Uruchamia OptiControl i wybrany profil przy logowaniu do tego konta."] = "Starts OptiControl and the chosen profile when you sign in to this account.";
        d["Uruchamiaj z Windows"] = "Start with Windows";
        d["Uruchom deinstalator"] = "Run uninstaller";
        d["Uruchom FiveM"] = "Start FiveM";
        // This key and the two longer ones after it share the same first sentence but are separate
        // keys. Only a whole-string match returns one of the longer translations.
        d["Uruchom grę, a potem wybierz ją tutaj."] = "Start the game, then choose it here.";
        d["Uruchom grę, a potem wybierz ją tutaj. Gry są na górze listy; kliknij strzałkę albo dwukrotnie wiersz."] = "Start the game, then choose it here. Games are at the top; click the arrow or double-click a row.";
        d["Uruchom grę, a potem wybierz ją tutaj. Licznik pojawi się w lewym górnym rogu ekranu i zniknie po zamknięciu gry."] = "Start the game, then choose it here. The counter appears in the top-left corner and disappears when the game closes.";
        d["Uruchom i wybierz grę"] = "Start and choose the game";
        d["Uruchom ponownie"] = "Restart";
        d["Uruchomić komputer ponownie TERAZ?"] = "Restart the PC NOW?";
        d["Uruchomione gry:"] = "Running games:";
        d["Uruchomione programy z oknem"] = "Running programs with a window";
        d["Uruchomiono deinstalator. Zakończ jego kreator, a potem odczytaj listę ponownie. Audyt:"] = "Uninstaller started. Finish its wizard, then read the list again. Audit:";
        d["Uruchomiono klient. Po wejściu do gry odśwież procesy."] = "Client started. Refresh processes after joining a server.";
        d["Urządzenia / Twój komputer"] = "Devices / Your PC";
        d["Usługi i sieć"] = "Services and network";
        d["Usługi systemowe"] = "System services";
        d["Usługi Windows, wpisy rozruchu BCD i parametry TCP. Wymagają administratora."] = "Windows services, BCD boot entries and TCP parameters. Require administrator.";
        d["Ustaw AboveNormal (6)"] = "Set AboveNormal (6)";
        d["Ustaw High (3)"] = "Set High (3)";
        d["Ustaw yes"] = "Set yes";
        // The "31/31" here is the top of the 0-31 Speed range named in the rollback text above.
        // The 250 ms figure is kept with its approximate sign.
        d["Ustawia najkrótsze opóźnienie powtarzania znaków (~250 ms) oraz maksymalną częstotliwość powtarzania (31/31)."] = "Sets the shortest key repeat delay (~250 ms) and the highest repeat rate (31/31).";
        d["Ustawia w sterowniku NVIDIA / AMD tryb maksymalnej wydajności. Nie zmienia zegarów ani napięć. Uruchom grę ponownie. Profil globalny obejmuje wszystkie aplikacje; osobne profile gier mogą go nadpisywać."] = "Sets maximum performance mode in the NVIDIA / AMD driver. Does not change clocks or voltages. Restart the game. The global profile covers all apps; per-game profiles can override it.";
        d["Ustawienia całego komputera (HKLM): jądro Windows, MMCSS dla gier i stały priorytet gry. Wymagają administratora."] = "Whole-PC settings (HKLM): Windows kernel, MMCSS for games and a fixed game priority. Require administrator.";
        d["Ustawienia DNS"] = "DNS settings";
        d["Ustawienia sesji Premium"] = "Premium session settings";
        d["Ustawienia, które wpływają na gry: mysz, klawiatura, timer, Game Bar i pełny ekran."] = "Settings that affect games: mouse, keyboard, timer, Game Bar and full screen.";
        d["Usunąć te pozycje?"] = "Remove these items?";
        d["Usunięcie może skasować dane lokalne aplikacji. Nie ma automatycznego cofania."] = "Removal may delete the app's local data. There is no automatic undo.";
        d["Usunięte aplikacje zainstalujesz ponownie ze Sklepu Microsoft."] = "Reinstall removed apps from the Microsoft Store.";
        d["Usunięto powielone plany zasilania. Cofniesz to w Historii zmian."] = "Duplicate power plans removed. Undo it in Change history.";
        d["Usunięto profil."] = "Profile removed.";
        d["Usunięto wpis BCD. Poprzedni stan jest w Historii."] = "BCD entry removed. The previous state is in History.";
        d["Usuń"] = "Remove";
        d["Usuń aplikacje Windows, których nie używasz. Nic nie jest zaznaczone domyślnie."] = "Remove Windows apps you do not use. Nothing is ticked by default.";
        // As on the registry line, the named hole {duplicates.Count} in the key becomes {0} in the
        // value. Formatting with a count of 3 gives "Remove duplicate plans (3)".
        d["Usuń powielone plany ({duplicates.Count})"] = "Remove duplicate plans ({0})";
        d["Usuń profil"] = "Remove profile";
        d["Usuń trwale paczkę"] = "Permanently delete batch";
        d["Usuń wpis (deletevalue)"] = "Remove entry (deletevalue)";
        d["Usuń wpis / cofnij"] = "Remove entry / undo";
        // The hole {selected.Count} maps to {0}. Formatting with a count of 2 gives "Remove
        // selected (2)".
        d["Usuń zaznaczone ({selected.Count})"] = "Remove selected ({0})";
        d["Usuwa bity ON=1 oraz HOTKEYACTIVE=4, zapobiegając wyskakiwaniu okienek po 5x Shift w grach przy zachowaniu czasów FilterKeys."] = "Clears the ON=1 and HOTKEYACTIVE=4 bits so pressing Shift 5 times in games shows no pop-up, keeping FilterKeys timings.";
        d["Usuwa pakiety przygotowane dla nowych kont. Nie odinstalowuje aplikacji z istniejących kont. Wymaga administratora."] = "Removes packages provisioned for new accounts. Does not uninstall apps from existing accounts. Requires administrator.";
        d["Usuwanie dotyczy tylko tego konta Windows. Inne istniejące konta pozostają bez zmian."] = "Removal applies only to this Windows account. Other existing accounts stay unchanged.";
        d["Uśpienie"] = "Sleep";
        // The figures in the text are consistent: 5000 units of 100 ns each make 500,000 ns, which
        // is 0.5 ms. Here the key already uses a decimal point, so the value keeps it unchanged.
        d["Utrzymuje własne żądanie rozdzielczości zegara systemowego 5000 jednostek (100 ns = 0.5 ms) i zwalnia je przy zamknięciu."] = "Holds its own system timer resolution request of 5000 units (100 ns = 0.5 ms) and releases it on close.";
        d["Utwórz punkt przywracania"] = "Create restore point";
        d["Użyj wzoru celownika (obraz 2D)"] = "Use the crosshair pattern (2D image)";
        d["Używaj wydajnej karty graficznej (ważne w laptopach z dwiema kartami)"] = "Use the high-performance graphics card (important on laptops with two GPUs)";
        d["VBS, integralność pamięci (HVCI) i Secure Boot. Tylko odczyt."] = "VBS, memory integrity (HVCI) and Secure Boot. Read only.";
        d["Wartość nieustawiona w HKCU (obowiązuje domyślne zachowanie Windows)"] = "Value not set in HKCU (Windows default behaviour applies)";
        d["Wartość, którą podaje procesor. W grach pracuje szybciej (boost), zależnie od temperatury i zasilania."] = "The value the CPU reports. In games it runs faster (boost), depending on temperature and power.";
        d["Wbudowane profile ustawień użytkownika (HKCU)"] = "Built-in user setting profiles (HKCU)";
        // The Polish key uses the typographic quotes „ and ”, while the value uses plain double
        // quotes escaped as \" inside a regular string literal. A lookup has to use the
        // typographic pair to match this key.
        d["Wbudowanego wzoru nie nadpisujemy — użyj „Zapisz jako” z inną nazwą."] = "Built-in patterns are not overwritten — use \"Save as\" with another name.";
        d["Wbudowany profil"] = "Built-in profile";
        d["Wczytano profil celownika:"] = "Crosshair profile loaded:";
        d["Weryfikacja plików Windows"] = "Windows file verification";
        d["Widać ją tylko, gdy procesor ma grafikę i jest włączona w UEFI. Komputer z kartą graficzną jej nie potrzebuje."] = "Visible only when the CPU has graphics and it is enabled in UEFI. A PC with a graphics card does not need it.";
        d["Widoczność %"] = "Visibility %";
        d["Widoczność w cieniach"] = "Shadow visibility";
        d["Widoczny tylko przy przytrzymaniu klawisza (np. celowanie PPM)"] = "Visible only while holding a key (e.g. aiming with right mouse button)";
        // This is the last assignment. The method then returns with d holding every pair written
        // above, alongside any entries it already had.
        d["Więcej czasu CPU dla gry"] = "More CPU time for the game";
    }
}
