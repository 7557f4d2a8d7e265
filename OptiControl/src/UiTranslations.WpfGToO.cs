/*
 * Fills a caller-supplied dictionary with Polish interface texts as keys and their English
 * renderings as values, for keys running roughly from G to O. Each entry is written through the
 * indexer, so a key that is already present gets its value replaced instead of raising an
 * exception, and the order of lines has no effect on lookups. Keys must match the Polish text
 * character for character, including trailing punctuation, typographic quotes and brace
 * placeholders. Values that take a runtime value use the composite-format item {0} instead of the
 * key's own brace text.
 */
using System.Collections.Generic;

namespace OptiControl;

internal static partial class UiTranslations
{
    /// <summary>
    /// Adds about 190 entries to d and returns nothing. The method depends on the caller for the
    /// dictionary and its key comparer. Calling it a second time on the same dictionary writes the
    /// same pairs again and leaves the count unchanged.
    /// </summary>
    private static void WpfPart2(Dictionary<string, string> d)
    {
        d["GPU i zasilanie"] = "GPU and power";
        d["Gra do pomiaru"] = "Game to measure";
        d["Gra zajmowała procesor"] = "Game CPU share";
        d["Grafika w grze"] = "In-game graphics";
        // Keys can be whole descriptive sentences, not only labels. A change of a single character
        // in the Polish sentence, even the final full stop, produces a different key with no
        // translation.
        d["Grafika Windows dla gry, kopie ustawień, lista gier i wstrzymanie aktualizacji na czas grania."] = "Windows graphics for a game, settings backups, the game list and pausing updates while gaming.";
        d["Grubość"] = "Thickness";
        d["Gry korzystają głównie z kilku szybkich rdzeni; więcej wątków pomaga przy nagrywaniu i streamie."] = "Games mostly use a few fast cores; more threads help when recording and streaming.";
        d["Gry, których OptiControl jeszcze nie zna: wybierz z uruchomionych programów albo wpisz nazwę procesu."] = "Games OptiControl does not know yet: pick from running programs or type the process name.";
        // The English keeps the "Guarantee:" label followed by its sentence in one value. The
        // colon and the text after it stay inside one dictionary entry rather than two.
        d["Gwarancja: Wygasa wraz z procesem lub po wyłączeniu przełącznika."] = "Guarantee: ends with the process or when the switch is turned off.";
        d["Historia i cofanie"] = "History and undo";
        d["Historia pomiarów"] = "Measurement history";
        // Registry hive names such as HKCU stay untranslated in the value, because they are
        // literal Windows identifiers that English users also see.
        d["HKCU Run (starszy wpis)"] = "HKCU Run (older entry)";
        // The key holds the brace text "{pair.Value}" as literal characters, because this is an
        // ordinary string literal and not an interpolated one. The value swaps it for the format
        // item {0}. Filling that slot therefore needs a composite-format call such as
        // string.Format, and lookup still needs the literal brace text in the key.
        d["IFEO PerfOptions — stały priorytet dla {pair.Value}"] = "IFEO PerfOptions — fixed priority for {0}";
        d["Importuj i zastosuj .json"] = "Import and apply .json";
        d["Indeksowanie wyszukiwania Windows. Zwykle chwilowe po instalacji lub pobraniu plików."] = "Windows Search indexing. Usually brief after installing or downloading files.";
        // The arrow character in "Więcej narzędzi → Stan zabezpieczeń" is carried into the English
        // as "More tools → Security state". That English menu path only reads correctly if those
        // are the translated names of the same screens.
        d["Integralność pamięci (VBS) to ustawienie Windows, nie BIOS-u — sprawdzisz ją w Więcej narzędzi → Stan zabezpieczeń."] = "Memory integrity (VBS) is a Windows setting, not a BIOS one — check it in More tools → Security state.";
        // The trailing ellipsis is a single Unicode character in both key and value. Typing three
        // full stops instead would create a different key.
        d["IP lub nazwa hosta serwera, bez portu i cfx.re/join/…"] = "Server IP or host name, without port and cfx.re/join/…";
        d["Jak w profilu Premium"] = "As in the Premium profile";
        d["Jak w profilu Premium (bez własnego wyboru)"] = "As in the Premium profile (no own choice)";
        d["Jasność %"] = "Brightness %";
        d["Jasny, ciemny liquid glass albo taki jak w Windows. Zmienia się od razu."] = "Light, dark liquid glass or as in Windows. Changes right away.";
        // "1% low" is a frame-rate metric name and is kept verbatim in English. The Polish key
        // uses it the same way.
        d["Jedna kość — druga taka sama zwykle podnosi 1% low."] = "One stick — a second identical one usually raises 1% low.";
        d["Jeśli używasz planu niestandardowego, Windows może wymagać wybrania planu Zrównoważony."] = "If you use a custom plan, Windows may require the Balanced plan.";
        d["Kalkulator czułości (eDPI)"] = "Sensitivity calculator (eDPI)";
        d["Karta sieciowa"] = "Network adapter";
        d["Karta sieciowa i serwery DNS"] = "Network adapter and DNS servers";
        d["Katalog instalacji:"] = "Install folder:";
        // This long key covers three sentences of help text in one entry. A partial match, such as
        // only the first sentence, finds nothing, so the entry is replaced as a whole.
        d["Każda gra może mieć własne ustawienia sesji: priorytet, rdzenie procesora, timer i programy w tle. Gry bez profilu używają ustawień Premium. Zmiany działają od następnego uruchomienia gry."] = "Each game can have its own session settings: priority, CPU cores, timer and background programs. Games without a profile use the Premium settings. Changes apply from the next game start.";
        d["Każda zmiana z profilu tworzy osobny wpis w Historii zmian."] = "Each change from a profile creates its own entry in Change history.";
        d["Każdą zmianę cofniesz w Historii zmian. Uruchom grę ponownie, aby zadziałały."] = "Undo any change in Change history. Restart the game for them to take effect.";
        // The English keeps the three listed exceptions in the same order as the Polish, so both
        // versions describe the same set of operations that cannot be undone.
        d["Każdą zmianę cofniesz, poza usuniętymi plikami z kwarantanny, usuniętymi aplikacjami Windows i naprawami systemu."] = "Every change can be undone, except files deleted from quarantine, removed Windows apps and system repairs.";
        d["Każde ustawienie ma odczyt bieżącego stanu, zastosowanie i cofnięcie z Historii."] = "Each setting has a current-state read, apply and undo from History.";
        d["Kąt wychylenia °"] = "Lean angle °";
        d["Kilka sekund — to tylko odczyt."] = "A few seconds — read only.";
        d["Klawisz trybu Hold"] = "Hold mode key";
        d["Klawisze wychylenia w lewo i w prawo."] = "Lean left and right keys.";
        // F8 and FiveM appear in both key and value unchanged. Only the word order around them is
        // adapted to English.
        d["Kliknij, aby skopiować komendę, i wklej ją w konsoli F8 FiveM."] = "Click to copy the command and paste it into the FiveM F8 console.";
        d["Kolor akcentu"] = "Accent colour";
        d["Kolor całego pulpitu"] = "Whole-desktop colour";
        d["Kolor przycisków, zaznaczeń i wskaźników."] = "Colour of buttons, selections and indicators.";
        d["Kolory i czułość"] = "Colours and sensitivity";
        d["Kolory pulpitu i czułość"] = "Desktop colours and sensitivity";
        d["Kompromis między wydajnością, temperaturą i zużyciem energii. Dobry do codziennej pracy."] = "A balance of performance, temperature and power use. Good for everyday work.";
        // UEFI and firmware are kept as technical terms. "Ciebie" is capitalised in the Polish as
        // a polite form of address, and the English "you" is lower case because English has no
        // such convention.
        d["Komputer zostanie ponownie uruchomiony do ustawień UEFI. Zapisz pracę i zamknij grę. OptiControl nie wybierze ani nie zmieni za Ciebie ustawień firmware."] = "The PC will restart into UEFI settings. Save your work and close the game. OptiControl will not choose or change firmware settings for you.";
        d["Konfiguracja wybranej karty i pomiary na żądanie. Wynik DNS nie jest pingiem w grze."] = "Configuration of the selected adapter and on-demand measurements. A DNS result is not in-game ping.";
        d["Kontynuować?"] = "Continue?";
        d["Kopia starszego wpisu HKCU Run jest w Historii."] = "A copy of the older HKCU Run entry is in History.";
        d["Kopie ustawień gier"] = "Game settings backups";
        // This entry and the next one hold the plural and singular of the Polish word for a memory
        // stick, each mapped separately to "sticks" and "stick". Polish uses "kości" for every
        // plural count, so English needs exactly these two values. The lower-case keys are
        // distinct from any capitalised forms under a case-sensitive comparer.
        d["kości"] = "sticks";
        d["kość"] = "stick";
        // The key contains the literal text "{Process}" and the value uses {0} in its place, the
        // same substitution pattern as the IFEO entry. "Kokpit" is rendered as "Cockpit", so that
        // screen name must match its own translation elsewhere for the instructions to make sense.
        d["Krok 2 z 3: zmierzono {Process} przed zmianami. Teraz zastosuj zalecane zmiany w Kokpicie, uruchom grę ponownie i wróć tu."] = "Step 2 of 3: measured {0} before the changes. Now apply the recommended changes in the Cockpit, restart the game and come back here.";
        d["Krok 3 z 3: trwa pomiar PO zmianach. Zagraj w tę samą scenę co wcześniej."] = "Step 3 of 3: measuring AFTER the changes. Play the same scene as before.";
        // The step-1 text sits after steps 2 and 3, and the next key starts with a different
        // letter. The dictionary ignores insertion order, so this placement changes nothing at
        // runtime. The capitalised PRZED and PO are mirrored as BEFORE and AFTER for emphasis.
        d["Krok 1 z 3: trwa pomiar PRZED zmianami. Graj normalnie w wybranej scenie."] = "Step 1 of 3: measuring BEFORE the changes. Play normally in the chosen scene.";
        d["Zmierz grę przed zmianami, zastosuj zalecane i zmierz ponownie. Asystent sam porówna oba pomiary."] = "Measure the game before the changes, apply the recommended ones and measure again. The assistant compares both runs.";
        d["Kropka zamiast krzyża"] = "Dot instead of a cross";
        d["Krótki profil klatek"] = "Short frame profile";
        d["Krótki trening refleksu i celności."] = "A short reflex and accuracy drill.";
        d["Krótkie animacje"] = "Short animations";
        d["Krótkie animacje interfejsu"] = "Short interface animations";
        d["Krycie wzoru (A)"] = "Pattern opacity (A)";
        d["Kwarantanna AppData"] = "AppData quarantine";
        d["Kwarantanna i odtwarzanie"] = "Quarantine and restore";
        d["Lewa lista: działające programy. Prawa: gry, które OptiControl ma rozpoznawać. Plus dodaje, minus usuwa; możesz też wpisać nazwę i nacisnąć Enter."] = "Left list: running programs. Right: games OptiControl should recognise. Plus adds, minus removes; you can also type a name and press Enter.";
        d["Lewy przycisk myszy rysuje piórem, prawy wymazuje. Zielone linie to środek ekranu. Zapisany wzór od razu trafia do nakładki."] = "The left mouse button draws with the pen, the right one erases. Green lines mark the screen centre. A saved pattern goes straight to the overlay.";
        d["Licznik działa."] = "The counter is running.";
        // "Licznik działa." and "Licznik działa:" differ only in their last character and are two
        // independent entries. The colon form gets the value "Counter running:", which also ends
        // in a colon, so any text placed after it reads the same in both languages.
        d["Licznik działa:"] = "Counter running:";
        d["Licznik FPS w grze"] = "In-game FPS counter";
        d["Licznik ukryty."] = "Counter hidden.";
        d["Lista jest pusta."] = "The list is empty.";
        d["Lista programów"] = "Program list";
        d["Łatwy"] = "Easy";
        d["Mapa technologii dla graczy"] = "Technology map for gamers";
        d["Menedżer zadań"] = "Task Manager";
        d["Moduł"] = "Module";
        d["Możliwe powiązanie"] = "Possible link";
        // As with the counter entries, the colon-suffixed key is separate from "Możliwe
        // powiązanie" just above. Dropping either entry leaves that exact string untranslated even
        // though the other still exists.
        d["Możliwe powiązanie:"] = "Possible link:";
        d["Można je odtworzyć. Przeniesienie nie zwalnia miejsca na tym samym dysku."] = "They can be restored. Moving does not free space on the same drive.";
        d["Mój profil"] = "My profile";
        d["Mysz i klawiatura"] = "Mouse and keyboard";
        d["Mysz i klawiatura dla bieżącego użytkownika (HKCU)."] = "Mouse and keyboard for the current user (HKCU).";
        d["Nagrywanie lub transmisja OBS."] = "OBS recording or streaming.";
        d["Najpierw odczytaj bieżący stan TCP."] = "Read the current TCP state first.";
        d["Najpierw odczytaj wartości wybranego planu."] = "Read the values of the selected plan first.";
        d["Najpierw porównaj dwie sesje."] = "Compare two sessions first.";
        d["Najpierw porównaj serie pomiarów."] = "Compare measurement series first.";
        d["Najpierw uruchom samo sprawdzenie. Naprawę włączaj przy konkretnym problemie. Wymaga administratora."] = "Run the check alone first. Use repair for a specific problem. Requires administrator.";
        d["Najpierw wybierz grę albo zaznacz opcję dla wszystkich gier."] = "Choose a game first or tick an option for all games.";
        d["Najpierw wybierz wykryty proces gry i plan."] = "Choose the detected game process and a plan first.";
        d["Najpierw wykonaj podgląd wybranych kategorii."] = "Preview the selected categories first.";
        d["Najpierw wykonaj skan i zaznacz aplikacje."] = "Scan first and tick the apps.";
        d["Najpierw wyłącz profil, aby zmienić jego zakres."] = "Turn the profile off first to change its scope.";
        d["Najpierw zmierz grę przed zmianami (krok 1)."] = "Measure the game before the changes first (step 1).";
        // "Najwięcej pamięci" is literally "most memory" but is given as "Peak memory". Values are
        // chosen for the English UI context, so a word-by-word reading of the key is not a
        // reliable guide to the value.
        d["Najwięcej pamięci"] = "Peak memory";
        d["Nakładka i celownik"] = "Overlay and crosshair";
        d["Nakładka jest ukryta."] = "The overlay is hidden.";
        d["Nakładka jest widoczna."] = "The overlay is visible.";
        d["Nakładka lub nagrywanie NVIDIA."] = "NVIDIA overlay or recording.";
        d["Napięć i limitów procesora (PBO, Curve Optimizer) OptiControl nie zmienia — to ustawienia UEFI."] = "OptiControl does not change CPU voltages and limits (PBO, Curve Optimizer) — those are UEFI settings.";
        d["Naprawa zmienia pliki Windows i nie ma cofnięcia w Historii. Zalecany jest punkt przywracania. Kontynuować?"] = "Repair changes Windows files and has no undo in History. A restore point is recommended. Continue?";
        d["Narysuj własny wzór celownika piksel po pikselu."] = "Draw your own crosshair pattern pixel by pixel.";
        d["Narzędzia BIOS i ekranu"] = "BIOS and display tools";
        d["Narzędzia dla gier"] = "Gamer tools";
        d["Narzędzia nakładki"] = "Overlay tools";
        d["Narzędzia Windows"] = "Windows tools";
        // "kilkanaście minut" means a span from roughly eleven to nineteen minutes, which the
        // English expresses as "over ten minutes". Both versions express that the repair is
        // long-running and the app stays usable meanwhile.
        d["Narzędzie pracuje. Naprawa może potrwać kilkanaście minut; możesz dalej korzystać z aplikacji."] = "The tool is running. Repair can take over ten minutes; you can keep using the app.";
        d["Narzędzie zakończone. Sprawdź wynik i zapisany log."] = "Tool finished. Check the result and the saved log.";
        d["Następne"] = "Next";
        d["Nasycenie i jasność pulpitu z cofaniem w Historii, kalkulator eDPI."] = "Desktop saturation and brightness with undo in History, eDPI calculator.";
        // The platform API name "Magnification API" appears unchanged inside the parentheses in
        // both languages.
        d["Nasycenie, ciepło i jasność całego obrazu (Windows Magnification API). Cofane przy zamknięciu aplikacji i w Historii."] = "Saturation, warmth and brightness of the whole picture (Windows Magnification API). Undone when the app closes and in History.";
        // The key contains the Polish low-high typographic quotes „ and ”, while the value uses
        // straight double quotes escaped as \". A key typed with straight quotes would not match
        // this entry.
        d["Nazwa dla „Zapisz jako”"] = "Name for \"Save as\"";
        d["Nazwa nowego profilu"] = "New profile name";
        d["Nazwa procesu gry"] = "Game process name";
        d["Nazwa procesu, np. cs2 albo FiveM_GTAProcess"] = "Process name, e.g. cs2 or FiveM_GTAProcess";
        // The range 1–40 uses an en dash in both key and value. A hyphen-minus in the key would
        // make it a different string.
        d["Nazwa: 1–40 znaków."] = "Name: 1–40 characters.";
        d["Nic w tle nie obciążało wyraźnie komputera podczas gry."] = "Nothing in the background put a clear load on the PC during the game.";
        // The key ends with a colon and a parenthetical remark. The English keeps both, so it can
        // introduce a following list in the same way.
        d["Nie dotyczy (tego nie da się cofnąć automatycznie):"] = "Not covered (cannot be undone automatically):";
        d["Nie ma cofnięcia tej operacji."] = "This operation cannot be undone.";
        d["Nie odczytano"] = "Not read";
        // This entry starts a run of "Nie odczytano …:" keys, each ending in a colon and each
        // mapped to an English form with "not read:" after the noun. Every subject needs its own
        // entry, because lookup compares whole strings and does not combine a shared prefix with a
        // noun.
        d["Nie odczytano aktywnego stanu Windows:"] = "Active Windows state not read:";
        d["Nie odczytano autostartu:"] = "Startup not read:";
        d["Nie odczytano ekranów:"] = "Displays not read:";
        d["Nie odczytano firmware:"] = "Firmware not read:";
        d["Nie odczytano gier:"] = "Games not read:";
        d["Nie odczytano GPU:"] = "GPU not read:";
        d["Nie odczytano kart sieciowych:"] = "Network adapters not read:";
        d["Nie odczytano katalogu:"] = "Catalogue not read:";
        d["Nie odczytano kwarantanny:"] = "Quarantine not read:";
        d["Nie odczytano listy programów:"] = "Program list not read:";
        d["Nie odczytano planów:"] = "Plans not read:";
        d["Nie odczytano profilu:"] = "Profile not read:";
        d["Nie odczytano raportu:"] = "Report not read:";
        d["Nie odczytano rejestru:"] = "Registry not read:";
        d["Nie odczytano stanu:"] = "State not read:";
        d["Nie odczytano trybu:"] = "Mode not read:";
        d["Nie odczytano ustawień gry:"] = "Game settings not read:";
        d["Nie odczytano zapisanych profili:"] = "Saved profiles not read:";
        // The bare "Nie odczytano:" is a separate key from the subject-specific ones above it and
        // maps to the shortest form, "Not read:".
        d["Nie odczytano:"] = "Not read:";
        d["Nie przygotowano listy ustawień:"] = "Settings list not prepared:";
        d["Nie rozpoczęto pomiaru:"] = "Measurement not started:";
        // This key starts with a lower-case letter, and its value "leaves background programs
        // alone" is lower case too, so the case matches wherever the fragment appears. Under a
        // case-sensitive comparer a capitalised version would need its own entry.
        d["nie rusza programów w tle"] = "leaves background programs alone";
        d["Nie ruszaj podczas tej gry"] = "Leave alone during this game";
        d["Nie skopiowano:"] = "Not copied:";
        d["Nie sprawdzono GPU:"] = "GPU not checked:";
        d["Nie udało się odczytać historii FPS:"] = "Could not read FPS history:";
        d["Nie udało się odczytać procesów:"] = "Could not read processes:";
        d["Nie udało się odczytać:"] = "Could not read:";
        d["Nie ukończono pomiaru:"] = "Measurement not finished:";
        d["Nie uruchomiono FiveM:"] = "FiveM not started:";
        d["Nie uruchomiono ponownie:"] = "Not restarted:";
        d["Nie uzyskano pełnego odczytu:"] = "Full read not obtained:";
        d["Nie wczytano pliku:"] = "File not loaded:";
        d["Nie wybrano gry."] = "No game chosen.";
        d["Nie wykonano całej operacji:"] = "The whole operation was not done:";
        d["Nie wykonano odczytu."] = "No read performed.";
        d["Nie wykryto aktywnych wyjść ekranowych w tej sesji."] = "No active display outputs found in this session.";
        d["Nie wykryto opcjonalnych aplikacji z katalogu. System może być już po debloacie."] = "No optional apps from the catalogue found. Windows may already be debloated.";
        d["Nie wykryto zgodnego sterownika lub funkcji."] = "No compatible driver or feature found.";
        // "Nie wymuszamy" is first-person plural in Polish and becomes an impersonal passive in
        // English, "Programs are not force-closed".
        d["Nie wymuszamy zamknięcia programów. Windows lub aplikacja mogą zatrzymać restart."] = "Programs are not force-closed. Windows or an app can stop the restart.";
        d["Nie zakończono skanu:"] = "Scan not finished:";
        d["Nie zapisano profili gier:"] = "Game profiles not saved:";
        d["Nie zapisano raportu:"] = "Report not saved:";
        d["Nie zapisano wyboru:"] = "Choice not saved:";
        d["Nie zapisano wyglądu:"] = "Look not saved:";
        d["Nie zastosowano poprawek"] = "Fixes not applied";
        d["Nie zastosowano profilu:"] = "Profile not applied:";
        d["Nie zastosowano:"] = "Not applied:";
        d["Nie znaleziono na komputerze"] = "Not found on this PC";
        d["Nie znaleziono pliku:"] = "File not found:";
        // As with "Zapisz jako", the Polish key uses typographic quotes around „Twoje gry”, and
        // the value uses escaped straight quotes around "Your games".
        d["Nie znaleziono uruchomionej gry. Uruchom grę i odczytaj ponownie albo dodaj ją do listy „Twoje gry”."] = "No running game found. Start a game and read again, or add it to \"Your games\".";
        d["Nie znaleziono ustawień obsługiwanych gier na tym koncie. Uruchom grę raz, aby je utworzyła."] = "No settings of supported games found on this account. Run the game once to create them.";
        d["Nieaktywne (domyślne menu Windows 11)"] = "Inactive (default Windows 11 menu)";
        d["Niedostępne"] = "Unavailable";
        d["Nieobsługiwany priorytet gry."] = "Unsupported game priority.";
        d["Nowe konta (administrator)"] = "New accounts (administrator)";
        // The middle dot · between "before" and "after" is kept in the value, so the separator
        // looks the same in both languages.
        d["np. przed: domyślne · po: Optymalizacja podstawowa"] = "e.g. before: default · after: Basic optimization";
        d["Obciążenie"] = "Load";
        d["Obracaj celownik przy wychyleniu (Q / E)"] = "Rotate the crosshair when leaning (Q / E)";
        // The figure of 15 seconds appears in both key and value. A change to the number in the
        // Polish wording also changes the key, so the entry has to be rewritten with it.
        d["Obraz może na chwilę zgasnąć. W ciągu 15 sekund potwierdź czytelny obraz. Bez potwierdzenia aplikacja przywróci wcześniejszy tryb. Nie uruchamiaj tego podczas gry."] = "The screen may go dark for a moment. Confirm a readable picture within 15 seconds. Without confirmation the app restores the previous mode. Do not run this during a game.";
        d["Obsługa"] = "Behaviour";
        // Same literal-braces pattern as the earlier placeholders: "{probe.Options.Count}" is
        // plain text in the key and becomes {0} in the value, and the number is supplied when the
        // string is formatted.
        d["Obsługiwane opcje: {probe.Options.Count}."] = "Supported options: {0}.";
        d["Ochrona / Narzędzia Windows"] = "Protection / Windows tools";
        d["Odczyt BCD (wymaga administratora):"] = "BCD read (requires administrator):";
        d["Odczyt BCD na żądanie (wymaga administratora)."] = "BCD is read on demand (requires administrator).";
        d["Odczyt dysku niedostępny"] = "Drive reading unavailable";
        d["Odczyt IFEO:"] = "IFEO read:";
        d["Odczyt MMCSS:"] = "MMCSS read:";
        d["Odczyt na żądanie poniżej albo w BIOS i sprzęt"] = "Read on demand below or in BIOS and hardware";
        // The last entry keeps the arrow-separated path "Zabezpieczenia Windows → Zabezpieczenia
        // urządzenia" as "Windows Security → Device security". It ends the entries this method
        // adds to d.
        d["Odczyt na żądanie. Szczegóły ochrony znajdziesz też w Zabezpieczeniach Windows → Zabezpieczenia urządzenia."] = "Read on demand. Protection details are also in Windows Security → Device security.";
    }
}
