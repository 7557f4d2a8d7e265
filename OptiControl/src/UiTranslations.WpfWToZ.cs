/*
 * Fills part of a table that maps Polish UI texts to English ones. WpfPart5 writes, into the
 * dictionary it is given, the English text for each exact Polish source string. Most of its keys
 * start with letters from W to Ż, and a few related keys sit next to their partners. Some keys
 * keep C# interpolation holes such as {detected.Count}; their English values are composite format
 * strings with numbered holes {0}, {1}… in the same order. lazyEn builds its dictionary through
 * Load on first access and keeps that one instance afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace OptiControl;

internal static partial class UiTranslations
{
    /// <summary>
    /// Lazy&lt;T&gt; created from a factory delegate defaults to ExecutionAndPublication mode.
    /// Concurrent first readers therefore share one dictionary, and Load runs once. If Load throws,
    /// that exception is cached and rethrown on every later access to Value.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> lazyEn = new(Load);

    /// <summary>
    /// Assigns through the indexer, so a key that is already present is overwritten rather than
    /// rejected as Add would reject it, and the last write for a key wins. The default string
    /// comparer is ordinal and case-sensitive, so a lookup must use the exact Polish text,
    /// including diacritics, punctuation and spacing.
    /// </summary>
    private static void WpfPart5(Dictionary<string, string> d)
    {
        // These two keys differ only in the trailing word. Each visible UI string needs its own
        // exact entry; a shorter key never matches a longer text by prefix.
        d["Więcej narzędzi"] = "More tools";
        d["Więcej narzędzi nakładki"] = "More overlay tools";
        // The key uses the Polish typographic quotes „ and ”, and a lookup must contain those same
        // characters. The English value uses escaped ASCII double quotes.
        d["Windows 11 sam włącza „Nie przeszkadzać”, gdy grasz na pełnym ekranie. Sprawdź w Ustawieniach → Powiadomienia → „Włącz tryb Nie przeszkadzać automatycznie” → „Podczas grania w grę”."] = "Windows 11 turns on \"Do not disturb\" by itself when you play full screen. Check Settings → Notifications → \"Turn on do not disturb automatically\" → \"When playing a game\".";
        d["Windows korzysta z wirtualizacji (np. izolacja pamięci, WSL). Ustawienie Windows, nie tylko przełącznik BIOS."] = "Windows uses virtualization (e.g. memory isolation, WSL). A Windows setting, not just a BIOS switch.";
        // This key and the next one are separate messages. They differ only in "wystarczających",
        // so each one is translated on its own.
        d["Windows nie podał danych o modułach pamięci."] = "Windows did not report memory module data.";
        d["Windows nie podał wystarczających danych o pamięci."] = "Windows did not report enough memory data.";
        d["Windows preferuje oszczędzanie energii. Pod obciążeniem komputer może reagować wolniej, za to działać ciszej i dłużej na baterii."] = "Windows prefers saving power. Under load the PC may respond slower, but runs quieter and longer on battery.";
        d["Windows preferuje wydajność i szybszą reakcję pod obciążeniem. Możliwe wyższe zużycie prądu, temperatury, hałas i krótszy czas na baterii. Nie podkręca sprzętu ani nie gwarantuje wzrostu FPS."] = "Windows prefers performance and faster response under load. Possibly higher power use, temperatures, noise and shorter battery life. Does not overclock and does not guarantee more FPS.";
        d["Wirtualizacja procesora w UEFI (SVM / VT-x)."] = "CPU virtualization in UEFI (SVM / VT-x).";
        d["Własne profile oraz eksport / import JSON"] = "Own profiles and JSON export / import";
        d["Własny wzór celownika, gdzie ma być widoczny, zapisane profile, trening celowania i kolor pulpitu."] = "Your own crosshair pattern, where it is shown, saved profiles, aim training and desktop colour.";
        // The plan-related keys that follow are short and generic. The same English text can
        // appear for different screens because the key alone selects it.
        d["Włącz istniejący plan"] = "Switch on the existing plan";
        // "Włączona" and "Włączone" (and "Wyłączona"/"Wyłączone" below) are separate gendered
        // Polish forms. Each needs its own entry even though several map to plain "On" or "Off".
        d["Włączona (Windows jej używa)"] = "On (Windows uses it)";
        d["Włączona w UEFI"] = "On in UEFI";
        d["Włączone"] = "On";
        d["Włączony dla tej gry"] = "On for this game";
        d["Wpisy autostartu:"] = "Startup entries:";
        d["Wpisz liczby całkowite"] = "Enter whole numbers";
        // The key ends with the single ellipsis character …, not three dots. A source text typed
        // with "..." would not find this entry. The same holds for every key below that ends in ….
        d["Wskaż plik .exe…"] = "Choose an .exe file…";
        d["Wstrzymać aktualizacje Windows na 7 dni?"] = "Pause Windows updates for 7 days?";
        d["Wstrzymaj aktualizacje"] = "Pause updates";
        d["Wstrzymaj aktualizacje Windows na 7 dni"] = "Pause Windows updates for 7 days";
        d["Wstrzymaj na 7 dni"] = "Pause for 7 days";
        d["Wstrzymywanie selektywne USB"] = "USB selective suspend";
        d["Wszystkie ustawienia profilu są już zgodne — nic do zmiany."] = "All profile settings already match — nothing to change.";
        d["Wybierz aktywną kartę IPv4…"] = "Choose an active IPv4 adapter…";
        d["Wybierz aplikacje"] = "Choose apps";
        d["Wybierz folder, który nie jest chroniony."] = "Choose a folder that is not protected.";
        d["Wybierz folder, następnie wykonaj podgląd jego plików."] = "Choose a folder, then preview its files.";
        d["Wybierz grę (.exe)…"] = "Choose game (.exe)…";
        d["Wybierz grę do pomiaru"] = "Choose the game to measure";
        d["Wybierz grę i czas, kliknij Start i graj. Ta sama scena przed i po zmianach daje uczciwe porównanie."] = "Choose the game and time, click Start and play. The same scene before and after the changes gives a fair comparison.";
        d["Wybierz grę."] = "Choose a game.";
        d["Wybierz grę…"] = "Choose game…";
        d["Wybierz kartę sieciową."] = "Choose a network adapter.";
        d["Wybierz plan u góry, następnie odczytaj jego wartości."] = "Choose the plan above, then read its values.";
        d["Wybierz plik uruchamiający grę"] = "Choose the game's executable";
        d["Wybierz program, aby zobaczyć szczegóły i deinstalator."] = "Choose a program to see details and its uninstaller.";
        d["Wybierz ten tryb"] = "Choose this mode";
        // The trailing colon is part of the key. Texts shown with and without a colon are distinct
        // entries throughout this table.
        d["Wybierz tę samą grę co w kroku 1:"] = "Choose the same game as in step 1:";
        d["Wybierz ustawienie"] = "Choose a setting";
        d["Wybierz z uruchomionych…"] = "Choose from running…";
        d["Wybierz zainstalowany klient FiveM"] = "Choose the installed FiveM client";
        d["Wybór profilu"] = "Profile choice";
        d["Wybrane opcje:"] = "Selected options:";
        // The four interpolation holes in the key correspond, in order, to {0}–{3} in the value.
        // Formatting the value with 2, 1, 0 and 3 gives "Selected options: 2 · Saved changes: 1 ·
        // Game session changes: 0 · To recover: 3".
        d["Wybrane opcje: {readiness.SelectedCount} · Zapisane zmiany: {readiness.PendingCount} · Zmiany sesji gry: {readiness.SessionChangeCount} · Do odzyskania: {readiness.RecoveryCount}"] = "Selected options: {0} · Saved changes: {1} · Game session changes: {2} · To recover: {3}";
        d["Wybrane ustawienia statyczne są zgodne albo profil zawiera wyłącznie opcje sesyjne. Nie wykonano zapisu."] = "The selected static settings already match or the profile has only session options. Nothing was written.";
        d["Wybrany tryb Windows:"] = "Selected Windows mode:";
        d["Wychylenie w lewo"] = "Lean left";
        d["Wychylenie w prawo"] = "Lean right";
        // This key and the next one are different Polish wordings that both map to "DNS cache
        // cleared.". Values may repeat; only keys must be unique.
        d["Wyczyszczono cache DNS."] = "DNS cache cleared.";
        d["Wyczyszczono pamięć podręczną DNS."] = "DNS cache cleared.";
        d["Wyczyść cache DNS"] = "Clear DNS cache";
        d["Wyczyść siatkę"] = "Clear grid";
        d["Wyczyść zaznaczenia"] = "Clear selection";
        d["Wyeksportowano profil do pliku JSON."] = "Profile exported to a JSON file.";
        d["Wygląd celownika"] = "Crosshair look";
        d["Wygląd i animacje Windows dla bieżącego użytkownika (HKCU)."] = "Windows look and animations for the current user (HKCU).";
        d["Wygląd i zachowanie OptiControl. Ustawienia dotyczą tylko tej aplikacji."] = "Look and behaviour of OptiControl. Settings apply to this app only.";
        // The count 8 is literal text inside the key and the value, not a hole. A different probe
        // count would need a new key.
        d["Wykonaj 8 prób"] = "Run 8 probes";
        d["Wykonaj 8 prób ICMP"] = "Run 8 ICMP probes";
        // These keys are lower-case. Because lookup is case-sensitive, a capitalised form of the
        // same words would be a separate key without a translation here.
        d["wykonaj skan"] = "run a scan";
        d["wykryto"] = "detected";
        d["nieobecna"] = "not present";
        d["Wykryte programy"] = "Detected programs";
        // {detected.Count} becomes {0} and {selected.Count} becomes {1}. With 14 and 6, the
        // English reads "Found 14 packages from the catalogue. Ticked 6.".
        d["Wykryto {detected.Count} pakietów z katalogu. Zaznaczono {selected.Count}."] = "Found {0} packages from the catalogue. Ticked {1}.";
        // This key has a single hole, {detected.Count}, which becomes {0}. It is a different entry
        // from the previous one, which also carries the selected count.
        d["Wykryto {detected.Count} pakietów. Zaznacz samodzielnie aplikacje do usunięcia."] = "Found {0} packages. Tick the apps to remove yourself.";
        // {found.Count} becomes {0} and {AppTweakCatalog.Apps.Length} becomes {1}. Formatting with
        // 5 and 12 gives "Found 5 of 12 supported".
        d["Wykryto {found.Count} z {AppTweakCatalog.Apps.Length} obsługiwanych"] = "Found {0} of {1} supported";
        d["Wykryto procesy gry:"] = "Game processes found:";
        d["Wykrywanie procesu gry…"] = "Detecting the game process…";
        d["Wyłącz i zatrzymaj (Disabled)"] = "Disable and stop (Disabled)";
        d["Wyłącz optymalizacje pełnoekranowe dla tej gry"] = "Disable full-screen optimizations for this game";
        d["Wyłącz teraz i cofnij zmiany"] = "Switch off now and undo changes";
        d["Wyłącza profile i cofa wszystkie zapisane zmiany jednym przyciskiem. Przed wykonaniem zobaczysz listę. Otwarte zmiany:"] = "Switches profiles off and undoes all saved changes with one button. You see the list first. Open changes:";
        d["Wyłącza profile i cofa wszystkie zmiany OptiControl do stanu sprzed nich. Przed wykonaniem zobaczysz listę."] = "Switches profiles off and undoes all OptiControl changes to the state before them. You see the list first.";
        d["Wyłączenie dysku"] = "Turn off disk";
        d["Wyłączenie ekranu"] = "Turn off display";
        d["Wyłączona w UEFI"] = "Off in UEFI";
        d["Wyłączone"] = "Off";
        d["Wyłączono — kopia jest w Historii."] = "Turned off — a copy is in History.";
        d["Wyłączony dla tej gry"] = "Off for this game";
        d["Wyłączony przez OptiControl"] = "Turned off by OptiControl";
        d["Wyłączyć usługę? Poprzedni stan trafi do Historii."] = "Disable the service? The previous state goes to History.";
        d["Wyłączyć:"] = "Turn off:";
        d["Wymaga administratora. Poprzednia konfiguracja trafi do Historii i można ją cofnąć jednym kliknięciem."] = "Requires administrator. The previous configuration goes to History and can be undone with one click.";
        d["Wynik narzędzia pojawi się tutaj. Naprawa może potrwać kilkanaście minut."] = "The tool's result appears here. Repair can take over ten minutes.";
        d["Wynik to mediana przebiegów i ich zakres. Każda sesja ma równą wagę; nie łączymy klatek ani nie wyliczamy istotności statystycznej."] = "The result is the median of the runs and their range. Each session has equal weight; frames are not merged and no statistical significance is computed.";
        d["Wynik zapisano w kwarantannie. Sprawdź pominięte pliki."] = "Result saved in quarantine. Check skipped files.";
        d["Wysoki priorytet (High) może przyciąć dźwięk lub komunikator na słabszym procesorze — zacznij od zalecanego."] = "High priority can make audio or voice chat stutter on a weaker CPU — start with the recommended one.";
        // The Upload and Download labels sit together here, although "Pobieranie:" is out of
        // alphabetical order. Position in this method does not affect lookup.
        d["Wysyłanie:"] = "Upload:";
        d["Pobieranie:"] = "Download:";
        // Three priority choices are translated together. The value for "Wysoki (High)" keeps the
        // English word twice, following the key's pattern of a name plus the Windows priority
        // name.
        d["Wyższy (AboveNormal) — zalecany"] = "Higher (AboveNormal) — recommended";
        d["Wysoki (High)"] = "High (High)";
        d["Normalny (bez zmiany)"] = "Normal (no change)";
        d["Wznów (cofnij wstrzymanie)"] = "Resume (undo pause)";
        d["Wzór celownika"] = "Crosshair pattern";
        // The single hole {reading.MemoryTotalGb:F1} in the key corresponds to {0} in the value.
        // The English text starts with lower-case "of" because it continues a label shown before
        // it.
        d["z {reading.MemoryTotalGb:F1} GB · próbka co 2 s"] = "of {0} GB · sample every 2 s";
        // The limit 128 appears here only as display text. Nothing in this method checks or
        // enforces it.
        d["Za dużo profili gier (maksymalnie 128)."] = "Too many game profiles (maximum 128).";
        d["Zaawansowane ustawienia ekranu"] = "Advanced display settings";
        d["Zaawansowane: uwzględnij pliki zmienione w ostatnich 30 dniach"] = "Advanced: include files changed in the last 30 days";
        d["Zachowano wybrane Hz. Cofanie wcześniejszego trybu jest w Historii."] = "The selected Hz was kept. Undo of the previous mode is in History.";
        d["Zacznij od nowa"] = "Start over";
        d["Zainstalowana wersja"] = "Installed version";
        d["Zainstalowane programy"] = "Installed programs";
        d["Zajęte:"] = "Used:";
        d["Wolne:"] = "Free:";
        d["Zakończono próbę odświeżania. Odczytaj ekrany, aby zobaczyć bieżący stan."] = "Refresh-rate trial finished. Read the displays to see the current state.";
        d["Zakończono próbę uruchomienia deinstalatora. Odczytaj listę po zakończeniu jego kreatora."] = "Uninstaller launch attempt finished. Read the list after its wizard ends.";
        d["Zakończono próbę usuwania. Szczegóły zapisano w Data/Debloat."] = "Removal attempt finished. Details saved in Data/Debloat.";
        d["Zakres raportu awarii"] = "Crash report range";
        d["Zakres trybu zasilania"] = "Power mode scope";
        d["Zakres zmienił się podczas skanu. Wykonaj nowy podgląd."] = "The scope changed during the scan. Run a new preview.";
        d["Zakres zmieniony — wykonaj nowy podgląd."] = "Scope changed — run a new preview.";
        d["Zakres: bieżące konto Windows."] = "Scope: current Windows account.";
        d["Zakres: pakiety dla nowych kont Windows."] = "Scope: packages for new Windows accounts.";
        d["Zakres: cały interfejs, wszystkie aplikacje."] = "Scope: the whole interface, all apps.";
        // In C# source, \\ stands for one backslash. The actual key therefore contains
        // HKLM\...\Image File Execution Options with single backslashes, and the source text must
        // match that.
        d["Zalecamy najpierw sesję Premium albo profil gry (priorytet tylko na czas gry). Ta opcja zapisuje stały CpuPriorityClass w HKLM\\...\\Image File Execution Options; cofnięcie usuwa utworzony klucz PerfOptions."] = "We recommend a Premium session or a game profile first (priority only while playing). This option writes a fixed CpuPriorityClass in HKLM\\...\\Image File Execution Options; undo removes the created PerfOptions key.";
        d["Zalecany przed większymi zmianami. Wymaga administratora i włączonej ochrony systemu."] = "Recommended before bigger changes. Requires administrator and System Protection on.";
        d["Zamknij grę przed przywróceniem. Obecne pliki zostaną najpierw zapisane jako kopia, więc możesz to cofnąć."] = "Close the game before restoring. The current files are backed up first, so you can undo it.";
        // Here too the doubled backslashes are escapes. The stored key holds the single-backslash
        // path HKCU\Control Panel\Accessibility\Keyboard Response followed by a colon.
        d["Zapis pięciu wartości REG_SZ w HKCU\\Control Panel\\Accessibility\\Keyboard Response:"] = "Writes five REG_SZ values in HKCU\\Control Panel\\Accessibility\\Keyboard Response:";
        d["Zapis rejestru:"] = "Registry write:";
        d["Zapisane kopie"] = "Saved backups";
        d["Zapisane operacje pojawią się tutaj wraz z poprzednim stanem i wynikiem weryfikacji."] = "Saved operations appear here with the previous state and verification result.";
        d["Zapisane profile"] = "Saved profiles";
        d["Zapisano listę gier:"] = "Game list saved:";
        d["Zapisano odczyty do pliku CSV."] = "Readings saved to a CSV file.";
        d["Zapisano pełny raport, bez zawartości zrzutów."] = "Full report saved, without dump contents.";
        d["Zapisano profil:"] = "Profile saved:";
        d["Zapisano ustawienia grafiki. Cofniesz je w Historii zmian."] = "Graphics settings saved. Undo them in Change history.";
        d["Zapisano wpis BCD. Poprzedni stan jest w Historii."] = "BCD entry saved. The previous state is in History.";
        d["Zapisano wygląd. Ekrany z poprzedniego okna zmienią go po ponownym uruchomieniu."] = "Look saved. A restart refreshes it everywhere.";
        d["Zapisano wzór celownika:"] = "Crosshair pattern saved:";
        d["Zapisany w Windows:"] = "Stored in Windows:";
        d["Zapisuj i wczytuj całe konfiguracje celownika."] = "Save and load complete crosshair configurations.";
        // {UserSettingTarget.Settings.Length} becomes {0}. With 20 settings, the value reads
        // "Saves the exact current state of 20 HKCU settings and the classic context menu.".
        d["Zapisuje dokładny bieżący stan {UserSettingTarget.Settings.Length} ustawień HKCU i klasycznego menu kontekstowego."] = "Saves the exact current state of {0} HKCU settings and the classic context menu.";
        d["Zapisz bieżący stan jako profil"] = "Save current state as a profile";
        d["Zapisz działające ustawienia grafiki i sterowania, zanim gra je zresetuje po aktualizacji. Kopie są lokalne, w folderze Data — nic nie jest pobierane ani wysyłane."] = "Save working graphics and control settings before an update resets them. Backups are local, in the Data folder — nothing is downloaded or sent.";
        d["Zapisz jako"] = "Save as";
        d["Zapisz kopię ustawień"] = "Save settings backup";
        d["Zapisz obecne ustawienia jako profil"] = "Save current settings as a profile";
        d["Zapisz pełny raport"] = "Save full report";
        // The numbers 150/15 ms are fixed text in both key and value, not holes.
        d["Zapisz profil 150/15 ms"] = "Save the 150/15 ms profile";
        d["Zapisz profil gry"] = "Save game profile";
        d["Zasilanie w ustawieniach Windows"] = "Power in Windows Settings";
        d["Zasoby i przycięcia"] = "Resources and stutters";
        d["Zastosowano poprawki. Cofniesz je w Historii zmian albo wyłączając profil Podstawowy."] = "Fixes applied. Undo them in Change history or by turning the Basic profile off.";
        d["Zastosowano profil. Każda zmiana jest w Historii."] = "Profile applied. Every change is in History.";
        d["Zastosowano ustawienia nakładki."] = "Overlay settings applied.";
        // This key and "Sprawdź efekt" on the next line are kept together because they appear in
        // the same prompt, even though the second key is out of alphabetical order.
        d["Zastosowano zalecane zmiany. Uruchom grę ponownie i zmierz FPS po zmianach, żeby zobaczyć, czy pomogło. Przejść do pomiaru?"] = "Recommended changes applied. Restart the game and measure FPS after the changes to see if it helped. Go to the measurement?";
        d["Sprawdź efekt"] = "Check the effect";
        d["Zastosuj kolor"] = "Apply colour";
        d["Zastosuj parametr TCP"] = "Apply TCP parameter";
        d["Zastosuj profil MMCSS Games"] = "Apply MMCSS Games profile";
        d["Zastosuj ustawienia"] = "Apply settings";
        d["Zastosuj ustawienia grafiki"] = "Apply graphics settings";
        d["Zastosuj wybraną wartość"] = "Apply selected value";
        d["Zastosuj wybrane Hz"] = "Apply selected Hz";
        d["Zastosuj wybrany DNS IPv4"] = "Apply selected IPv4 DNS";
        d["Zastosuj wybrany plan"] = "Apply selected plan";
        d["Zastosuj wybrany profil"] = "Apply selected profile";
        d["Zastosuj wybrany profil globalny"] = "Apply selected global profile";
        d["Zastosuj zapisany profil"] = "Apply saved profile";
        d["Zaznacz co najmniej jeden rdzeń albo wybierz „Jak w profilu Premium”."] = "Tick at least one core or choose \"As in the Premium profile\".";
        d["Zaznacz co najmniej jedną kategorię."] = "Tick at least one category.";
        d["Zaznacz kategorie i wykonaj podgląd. Na tym etapie nic nie jest przenoszone ani usuwane."] = "Tick categories and run a preview. Nothing is moved or deleted at this stage.";
        d["Zaznacz najszybszy"] = "Select the fastest";
        d["Zaznacz programy, które mogą działać wolniej na czas gry (BelowNormal). Nie są zamykane."] = "Tick programs that may run slower during the game (BelowNormal). They are not closed.";
        d["Zaznacz zmiany do zastosowania."] = "Tick the changes to apply.";
        d["Zaznaczenia wyczyszczone."] = "Selection cleared.";
        d["Zaznaczone ustawienia są już włączone."] = "The ticked settings are already on.";
        d["Zbieranie kolejnej próbki…"] = "Collecting the next sample…";
        d["Zdarzenia Windows o awariach gier i niebieskich ekranach (tylko odczyt)."] = "Windows events about game crashes and blue screens (read only).";
        d["Zegar pamięci"] = "Memory clock";
        d["Zegar rdzenia"] = "Core clock";
        d["Zegary, obciążenie, temperatura, moc i wentylator z czujników karty. Odświeżane co 2 sekundy."] = "Clocks, load, temperature, power and fan from the card's sensors. Refreshed every 2 seconds.";
        d["Zeruje progi przyspieszenia (0/0) oraz tryb akceleracji (0) przy zachowaniu bieżącej prędkości wskaźnika."] = "Sets acceleration thresholds (0/0) and acceleration mode (0) to zero while keeping the current pointer speed.";
        // {ok} becomes {0} and {judged.Count} becomes {1}; for example, 7 and 9 give "As
        // recommended: 7 of 9". The next entry follows the same two-hole pattern, with {active}
        // and {counted.Count}.
        d["Zgodnie z zaleceniem: {ok} z {judged.Count}"] = "As recommended: {0} of {1}";
        d["Aktywne: {active} z {counted.Count}"] = "Active: {0} of {1}";
        d["Zintegrowana grafika (iGPU)"] = "Integrated graphics (iGPU)";
        d["Zmianę tej konfiguracji wykonaj w Ustawieniach Windows (klonowanie, brak identyfikacji lub różna geometria trybów)."] = "Change this configuration in Windows Settings (cloning, no identification or different mode geometry).";
        d["Zmiany systemowe do wykonania:"] = "System changes to make:";
        d["Zmienia częstotliwość odświeżania monitora (Hz to częstotliwość ekranu, nie FPS). Bez potwierdzenia w 15 sekund zmiana cofa się sama. VRR, G-SYNC i FreeSync ustawisz w panelu sterownika."] = "Changes the monitor refresh rate (Hz is the screen frequency, not FPS). Without confirmation within 15 seconds the change reverts itself. Set VRR, G-SYNC and FreeSync in the driver panel.";
        d["Zmieniono i zweryfikowano wybrany wpis autostartu."] = "The selected startup entry was changed and verified.";
        // {result.Applied} becomes {0} and {result.AlreadyMatched} becomes {1}. With 3 and 2, the
        // value reads "Changed and verified: 3. Already set: 2. Undo is available in History.".
        d["Zmieniono i zweryfikowano: {result.Applied}. Już ustawione: {result.AlreadyMatched}. Cofanie jest dostępne w Historii."] = "Changed and verified: {0}. Already set: {1}. Undo is available in History.";
        d["Zmierz FPS 3 razy na tej samej trasie przed i po zmianie, potem porównaj serie."] = "Measure FPS 3 times on the same route before and after the change, then compare the series.";
        d["Zmierz odpowiedzi DNS"] = "Measure DNS answers";
        // The one hole, {duplicates.Count}, becomes {0}. All other numbers and rules in this long
        // message are plain text.
        d["Znaleziono {duplicates.Count} kopii planów o tej samej nazwie (zwykle po programach do optymalizacji). Zostanie po jednym planie z każdej nazwy; aktywny i wbudowane plany Windows zostają. Każdy usunięty plan jest najpierw zapisywany do pliku, więc cofniesz to w Historii zmian."] = "Found {0} copies of plans with the same name (usually left by optimizer programs). One plan of each name stays; the active one and built-in Windows plans stay. Each removed plan is saved to a file first, so you can undo it in Change history.";
        d["Zostaną usunięte kopie planów zasilania:"] = "These power plan copies will be removed:";
        d["Zostaną zapisane ustawienia grafiki Windows (konto użytkownika, bez administratora):"] = "These Windows graphics settings will be saved (user account, no administrator):";
        d["Zostanie cofnięte:"] = "Will be undone:";
        d["Źródło:"] = "Source:";
        d["Żądanie restartu już wysłano. Nie ponawiamy go automatycznie."] = "The restart request was already sent. It is not repeated automatically.";
        // The key uses a decimal comma ("0,5"), and the value uses a decimal point ("0.5"). The
        // lookup needs the comma form exactly as written.
        d["Żądanie timera 0,5 ms"] = "0.5 ms timer request";
        // The colour names and the "Żywy"/"Neutralny" style words that follow are grouped together
        // regardless of their first letter.
        d["Żółty"] = "Yellow";
        d["Zielony"] = "Green";
        d["Czerwony"] = "Red";
        d["Cyjan"] = "Cyan";
        d["Żywy"] = "Vivid";
        d["Neutralny"] = "Neutral";
        d["Raport po grze gotowy:"] = "Post-game report ready:";
        // The key begins with a space and an em dash, so it only matches text that keeps that
        // leading space. A trimmed " — zobacz w FPS." would not be found.
        d[" — zobacz w FPS."] = " — see FPS.";
        d["Gra zajmowała procesor"] = "Game CPU share";
        // "Wznów" alone is a separate key from "Wznów (cofnij wstrzymanie)" set earlier in this
        // method. Each maps to its own English text.
        d["Wznów"] = "Resume";
    }
}
