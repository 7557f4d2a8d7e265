/*
 * Fills a dictionary passed in by the caller with Polish-to-English pairs for interface text. Each
 * pair is set with one indexer assignment, keyed by the exact Polish phrase. WpfPart3 returns
 * nothing and creates nothing, so the caller must build the dictionary before the call and read
 * from it afterwards. Entries here run from phrases beginning "Odczyt" to "Przywrócić". Keys that
 * contain interpolation holes map to English values with numbered composite placeholders, so the
 * arguments have to be supplied in the order the holes appear in the key.
 */
using System;
using System.Collections.Generic;

namespace OptiControl;

internal static partial class UiTranslations
{
    /// <summary>
    /// Every line uses the indexer rather than Add, so a key that is already present is replaced by
    /// the later value instead of throwing ArgumentException. Running this method twice on the same
    /// dictionary is therefore harmless, and when two assignments share a key the last one to run
    /// wins. The method only writes, so callers that need the text must read the dictionary after
    /// it returns.
    /// </summary>
    private static void WpfPart3(Dictionary<string,string> d)
    {
        // Keys are the full Polish sentences, punctuation included, so the trailing period is part
        // of the key. A phrase that differs by even one character, such as a missing period or
        // three dots instead of the single "…" character, is a separate key and gets no English
        // text from this entry.
        d["Odczyt na żądanie: klasyczne programy tego konta i całego komputera."]="Read on demand: classic programs of this account and the whole PC.";
        d["Odczyt na żądanie: zdarzenia Windows i metadane plików minidump."]="Read on demand: Windows events and minidump file metadata.";
        // The two-second interval is fixed literal text in both languages. Nothing here links it
        // to an actual timer, so if the refresh interval is changed, both strings must be edited
        // by hand.
        d["Odczyt na żywo co 2 sekundy. Nic tu nie zmienia ustawień — zmiany robisz w modułach, z podglądem i cofaniem."]="Live reading every 2 seconds. Nothing here changes settings — changes are made in the modules, with preview and undo.";
        // Keys that end in a colon keep the colon in the English value. A label followed by a
        // value then reads the same in either language without extra punctuation added elsewhere.
        d["Odczyt netsh:"]="netsh read:";
        d["Odczyt nie powiódł się:"]="Read failed:";
        d["Odczyt niedostępny"]="Reading unavailable";
        // Unlike most keys, this one starts in lowercase, and the value keeps that lowercase
        // start. Text built around it keeps the same casing in both languages.
        d["odczyt niepełny:"]="incomplete read:";
        d["Odczyt sieci niedostępny:"]="Network reading unavailable:";
        d["Odczyt usług, które programy do optymalizacji najczęściej wyłączają. Nie wyłączamy usług zbiorczo — pojedyncze usługi zmienisz w System → Usługi i sieć."]="Reads the services that optimizers most often disable. Services are not disabled in bulk — change single services in System → Services and network.";
        // Progress texts such as this one end in the single ellipsis character "…", not three
        // dots. The English values use the same character, so the length and look of the status
        // text stay alike when the language is switched.
        d["Odczyt z Windows…"]="Reading from Windows…";
        d["Odczytaj foldery AppData"]="Read AppData folders";
        d["Odczytaj GPU (NVIDIA)"]="Read GPU (NVIDIA)";
        d["Odczytaj kwarantannę"]="Read quarantine";
        d["Odczytaj ponownie"]="Read again";
        d["Odczytaj programy"]="Read programs";
        d["Odczytaj raporty awarii"]="Read crash reports";
        d["Odczytaj specyfikację"]="Read specification";
        d["Odczytaj usługi"]="Read services";
        d["Odczytany plan:"]="Plan read:";
        d["Odczytowy detektor: znane gry, Twoje gry i programy w pełnym ekranie. Sesje Premium włączają się dla wykrytej gry, a po jej zamknięciu wszystko wraca."]="Read-only detector: known games, your games and full-screen programs. Premium sessions start for a detected game, and everything returns when it closes.";
        d["Odczytuję wybrany tryb Windows…"]="Reading the selected Windows mode…";
        d["Odczytywanie dzienników i metadanych minidump…"]="Reading logs and minidump metadata…";
        d["Odczytywanie firmware…"]="Reading firmware…";
        d["Odczytywanie folderów i katalogu programów…"]="Reading folders and the program catalogue…";
        d["Odczytywanie metadanych folderu…"]="Reading folder metadata…";
        d["Odczytywanie pakietów Windows…"]="Reading Windows packages…";
        d["Odczytywanie parametrów TCP…"]="Reading TCP parameters…";
        d["Odczytywanie rejestracji programów…"]="Reading program registrations…";
        d["Odczytywanie stanu usługi…"]="Reading service state…";
        d["Odczytywanie stanu zabezpieczeń…"]="Reading security state…";
        d["Odczytywanie stanu…"]="Reading state…";
        d["Odczytywanie uruchomionych gier…"]="Reading running games…";
        d["Odczytywanie wpisów autostartu…"]="Reading startup entries…";
        d["Odczytywanie wpisu BCD…"]="Reading the BCD entry…";
        d["Odpowiada wyborowi w Ustawienia → System → Zasilanie i bateria. Zasilacz i bateria mają niezależne ustawienia."]="Matches Settings → System → Power & battery. Plugged in and battery have separate settings.";
        d["Odstęp"]="Gap";
        d["Odśwież historię"]="Refresh history";
        d["Odśwież procesy"]="Refresh processes";
        d["Odśwież stan TCP"]="Refresh TCP state";
        d["Odświeżanie monitora, restart do UEFI, ReBAR, zabezpieczenia i pełna specyfikacja."]="Monitor refresh rate, restart to UEFI, ReBAR, security and full specification.";
        // Both sentences describe restore and permanent-delete behaviour only as user-facing text.
        // This method enforces none of it.
        d["Odtwarzanie nie nadpisuje nowego pliku. Trwałe usunięcie paczki zwalnia miejsce i nie ma cofnięcia."]="Restore does not overwrite a newer file. Permanently deleting a batch frees space and cannot be undone.";
        d["Odtwarzanie zakończone. Nowe pliki nie są nadpisywane."]="Restore finished. Newer files are not overwritten.";
        d["Okno Steam lub nakładka Steam."]="Steam window or Steam overlay.";
        d["Operator DNS"]="DNS provider";
        d["Opis konfiguracji"]="Configuration note";
        d["Opis konfiguracji (przed / po)"]="Configuration note (before / after)";
        d["Opóźnienie połączenia"]="Connection latency";
        d["OptiControl — błąd"]="OptiControl — error";
        d["OptiControl nie zapisuje BIOS-u. Pokazuje to, co widać z Windows. Zmiany wprowadzasz ręcznie w UEFI — narzędzia otworzą bezpieczny restart do UEFI."]="OptiControl does not write the BIOS. It shows what is visible from Windows. You make changes yourself in UEFI — the tools offer a safe restart into UEFI.";
        // The doubled backslashes are C# escapes, so the displayed path has single backslashes.
        // The "..." inside the path is three ASCII dots rather than the ellipsis character, and it
        // is copied unchanged into the value.
        d["OptiControl włączy się po zalogowaniu do tego konta, więc sesje Premium, raport po grze i przycisk awaryjny działają od razu. Wpis w HKCU\\...\\Run, cofanie w Historii."]="OptiControl starts when you sign in to this account, so Premium sessions, the post-game report and the emergency button work right away. Entry in HKCU\\...\\Run, undo in History.";
        d["Optymalizacja / BIOS i ekran / Narzędzia"]="Optimization / BIOS and display / Tools";
        d["Optymalizacja / Sieć i DNS"]="Optimization / Network and DNS";
        d["Optymalizacje dla gier w oknie — dotyczy wszystkich gier (Windows 11)"]="Optimizations for windowed games — applies to all games (Windows 11)";
        d["Optymalizacje VRR (G-SYNC / FreeSync) dla starszych gier DirectX — dotyczy wszystkich gier"]="VRR optimizations (G-SYNC / FreeSync) for older DirectX games — applies to all games";
        d["Ostatnie dni"]="Last days";
        d["Ostatnie pięć wpisów z lokalnego dziennika. Każdą zmianę cofniesz."]="The last five entries of the local log. Every change can be undone.";
        d["Otwórz"]="Open";
        d["Otwórz Autostart"]="Open Startup";
        d["Otwórz dzienniki"]="Open logs";
        d["Otwórz folder"]="Open folder";
        d["Otwórz Kokpit"]="Open Cockpit";
        d["Otwórz narzędzia"]="Open tools";
        d["Otwórz narzędzia Windows"]="Open Windows tools";
        d["Otwórz Sklep Microsoft"]="Open Microsoft Store";
        d["Otwórz ustawienia powiadomień"]="Open notification settings";
        d["Otwórz Windows Update"]="Open Windows Update";
        d["Pakiet gracza, grafika w grze, kopie ustawień gier i rozpoznawane gry."]="Gamer package, in-game graphics, game settings backups and recognised games.";
        d["Pamięć pracuje z prędkością bazową. Jeśli kości są szybsze, włącz XMP / EXPO w UEFI."]="Memory runs at base speed. If the sticks are faster, turn on XMP / EXPO in UEFI.";
        // The registry path and the value names Priority, Scheduling Category and GPU Priority are
        // technical identifiers. They stay untranslated, and only the surrounding prose changes.
        d["Parametry profilu multimedialnego gier w HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\Tasks\\Games. O harmonogramowaniu decydują Priority i Scheduling Category; GPU Priority Microsoft opisuje jako nieużywane. Cofnięcie przywraca dokładne wcześniejsze wartości."]="Parameters of the games multimedia profile in HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\Tasks\\Games. Scheduling is decided by Priority and Scheduling Category; Microsoft documents GPU Priority as unused. Undo restores the exact previous values.";
        d["Pełna konfiguracja celownika (wzór, kolor, skala, przesunięcie, tryby i lista programów) w Data/crosshair-presets.json."]="Full crosshair configuration (pattern, colour, scale, offset, modes and program list) in Data/crosshair-presets.json.";
        d["Pełna specyfikacja i czujniki NVIDIA"]="Full specification and NVIDIA sensors";
        d["Pełnoekranowe ćwiczenie celowania: Flick (szybkie trafienia), Tracking (śledzenie) albo Mieszany. Esc kończy trening."]="Full-screen aim drill: Flick (fast hits), Tracking or Mixed. Esc ends the drill.";
        d["Pełny podgląd"]="Full preview";
        // The probe count of 8 is literal text here and in the related strings. A change to the
        // real number of probes would not update any of these translations.
        d["Pełny test: 8 prób ICMP."]="Full test: 8 ICMP probes.";
        d["Pierwsze 400 ścieżek z aktualnego podglądu. Plik jest sprawdzany ponownie przed przeniesieniem."]="The first 400 paths of the current preview. Each file is checked again before moving.";
        d["Ping: 8 prób ICMP do wybranego hosta"]="Ping: 8 ICMP probes to the chosen host";
        d["Pióro A (krycie)"]="Pen A (opacity)";
        d["Pióro B"]="Pen B";
        d["Pióro G"]="Pen G";
        d["Pióro R"]="Pen R";
        d["Plan Najwyższa wydajność"]="Ultimate Performance plan";
        d["Plan zasilania na czas sesji"]="Power plan for the session";
        d["Plik BIOS dla tej płyty jest u producenta. Przycisk wyszukuje Twój model; aktualizację robisz narzędziem producenta."]="The BIOS file for this board is on the maker's site. The button searches for your model; update with the maker's tool.";
        d["Pliki aplikacji i folder Data obok OptiControl.exe."]="App files and the Data folder next to OptiControl.exe.";
        d["Pliki minidump"]="Minidump files";
        d["Pliki objęte podglądem"]="Files in the preview";
        d["Pliki ustawień:"]="Settings files:";
        d["Pliki Windows — SFC i DISM"]="Windows files — SFC and DISM";
        d["plików"]="files";
        d["plików z paczki"]="files from batch";
        d["Płyta i firmware"]="Board and firmware";
        d["Płyta, BIOS, RAM i dyski oraz temperatura, obciążenie, moc i Resizable BAR karty NVIDIA. Tylko odczyt."]="Board, BIOS, RAM and drives plus NVIDIA temperature, load, power and Resizable BAR. Read only.";
        d["Płyta, firmware, pamięć, procesor i karta graficzna — odczyt bez instalowania sterowników i bez podkręcania."]="Board, firmware, memory, CPU and graphics card — read without installing drivers and without overclocking.";
        d["Po — powtórzenia po zmianie"]="After — repeats after the change";
        d["Po / żądany stan:"]="After / requested state:";
        d["Po uruchomieniu z Windows okno czeka na pasku zadań zamiast otwierać się na środku ekranu."]="When started with Windows, the window waits on the taskbar instead of opening in the middle of the screen.";
        d["Po zamknięciu gry pojawi się tu, które programy zabierały procesor w trakcie gry i co z tym zrobić. Raport tylko odczytuje dane — nic nie zmienia."]="After a game closes, this shows which programs took the CPU during the game and what to do about it. The report only reads data — it changes nothing.";
        // The key uses Polish typographic quotes „”, while the value uses escaped ASCII quotes.
        // Only the key has to match the source text, so the quote style of the value can differ
        // freely.
        d["Pobieranie i instalowanie aktualizacji w tle potrafi zabrać dysk i procesor w trakcie gry. To samo co „Wstrzymaj na 1 tydzień” w Windows Update; po 7 dniach Windows wznowi aktualizacje sam. Wymaga administratora."]="Downloading and installing updates in the background can take the disk and CPU during a game. Same as \"Pause for 1 week\" in Windows Update; Windows resumes updates by itself after 7 days. Requires administrator.";
        // The 1–40 character limit is only wording, written with an en dash in both languages.
        // Nothing in this method checks a profile name against it.
        d["Podaj nazwę profilu (1–40 znaków)."]="Enter a profile name (1–40 characters).";
        d["Podgląd na żywo — tak samo wygląda nakładka nad grą."]="Live preview — the overlay looks the same over a game.";
        d["Podgląd niedostępny:"]="Preview unavailable:";
        d["Podgląd niepełny — rozmiar to dolna granica"]="Incomplete preview — size is a lower bound";
        d["Podgląd plików folderu"]="Preview folder files";
        d["Podgląd w lewo"]="Preview left";
        d["Podgląd w prawo"]="Preview right";
        d["Podgląd zmian"]="Change preview";
        d["Podgląd:"]="Preview:";
        d["Podkręcania, limitu mocy i sterowania wentylatorem OptiControl świadomie nie zmienia — zła wartość może spowodować niestabilność lub przegrzanie."]="OptiControl deliberately does not change overclocking, power limit or fan control — a wrong value can cause instability or overheating.";
        d["Pojedyncze ustawienia Windows dla gier. Każdy przełącznik zapisuje poprzedni stan w Historii i można go cofnąć."]="Single Windows settings for games. Each switch saves the previous state in History and can be undone.";
        d["pojemności"]="capacity";
        d["Pokazuj nakładkę tylko w wybranych grach albo ukrywaj ją w wybranych programach."]="Show the overlay only in chosen games or hide it in chosen programs.";
        d["Pokazuj tylko w tych programach"]="Show only in these programs";
        d["Pokaż / ukryj nakładkę"]="Show / hide overlay";
        d["Pokaż albo ukryj nakładkę przyciskiem lub skrótem"]="Show or hide the overlay with the button or the shortcut";
        d["Pokaż CPU i RAM"]="Show CPU and RAM";
        d["Pokaż licznik w grze"]="Show in-game counter";
        d["Pokaż również aplikacje nieobecne w systemie"]="Also show apps not present in Windows";
        d["Pokaż też składniki i pozycje z ograniczeniem usuwania"]="Also show components and entries with restricted removal";
        // The command line is the same in both languages because it is a literal program
        // invocation that the user may recognise or type. Translating it would make it wrong.
        d["Polecenie: shutdown.exe /r /fw /t 0"]="Command: shutdown.exe /r /fw /t 0";
        d["Polski albo angielski. Zmiana działa od razu i jest zapisywana w folderze Data."]="Polish or English. The change applies at once and is saved in the Data folder.";
        d["Połączenie karty:"]="Adapter link:";
        // The key holds the original interpolation text, while the value uses {0} for the process
        // name and {1} for the remaining seconds. The Math.Ceiling call and the ":0" format in the
        // key do not carry over to {1}. For example, 12.3 passed as is would print as 12.3, so the
        // caller has to round it to 13 before formatting.
        d["Pomiar {capture.Request.ProcessName}: około {Math.Ceiling(remaining):0} s planowanego czasu. Przejdź do gry; nie zmieniaj konfiguracji."]="Measuring {0}: about {1} s of the planned time left. Go to the game; do not change the configuration.";
        d["Pomiar FPS"]="FPS measurement";
        d["Pomiar ICMP zakończony."]="ICMP measurement finished.";
        d["Pomiar nie został zakończony:"]="Measurement not finished:";
        d["Pomiar rozpocznie się dopiero po kliknięciu."]="The measurement starts only when you click.";
        d["Pomiar w toku…"]="Measuring…";
        d["Pomiar wybranej gry"]="Measure the chosen game";
        d["Pomiary w FiveM"]="Measurements in FiveM";
        // The three holes map in order to {0} = number of results, {1} = rejected count and {2} =
        // results without a raw CSV. Swapping the argument order would put the counts under the
        // wrong labels without any error.
        d["Pomiary: {report.Results.Length} · pominięte błędne/nieobsługiwane: {report.Rejected} · bez surowego CSV: {report.MissingRawCsv}"]="Measurements: {0} · skipped invalid/unsupported: {1} · without raw CSV: {2}";
        d["Pomogło: gra działa szybciej lub płynniej."]="It helped: the game runs faster or smoother.";
        d["Ponowna instalacja i dziennik"]="Reinstall and log";
        d["Poprzedni tryb zostanie zapisany do cofnięcia w Historii."]="The previous mode is saved for undo in History.";
        d["Porównaj serie"]="Compare series";
        d["Porównanie przed / po"]="Before / after comparison";
        d["Porównanie serii powtórzeń"]="Compare repeat series";
        d["Porównanie wielu pomiarów…"]="Compare many measurements…";
        d["porównuj tylko w tej samej grze"]="compare only within the same game";
        d["Potrzebne są dwa pomiary."]="Two measurements are needed.";
        d["Powiadomienia podczas gry"]="Notifications while gaming";
        d["Powielone plany zasilania"]="Duplicate power plans";
        d["Powiększenie"]="Zoom";
        d["Pozostałości AppData"]="AppData leftovers";
        d["Pozostałości po programach"]="Program leftovers";
        d["Praca dwukanałowa możliwa."]="Dual-channel operation possible.";
        d["PresentMon 2.6.0 — pomiar odstępów Present, bez wstrzykiwania kodu do gry. Najpierw zmierz grę przed zmianami, potem po — i porównaj."]="PresentMon 2.6.0 — measures Present intervals without injecting code into the game. Measure the game before the changes, then after — and compare.";
        // {now} becomes {0}, and the "MT/s" unit stays fixed in the text. The same pattern is used
        // for the active-profile label further down, so both labels take the same single argument.
        d["Prędkość bazowa ({now} MT/s)"]="Base speed ({0} MT/s)";
        d["Priorytet gry"]="Game priority";
        // Two holes become {0} for the profile name and {1} for the change count. The Polish „”
        // around the name become escaped ASCII quotes in the English value.
        d["Profil „{doc.Name}”: zastosowano {count} zmian (pozostałe były już zgodne)."]="Profile \"{0}\": applied {1} changes (the rest already matched).";
        d["Profil celownika zapisany."]="Crosshair profile saved.";
        d["Profil FPS"]="FPS profile";
        d["Profil gry"]="Game profile";
        d["Profil gry:"]="Game profile:";
        d["Profil jest aktywny — pamięć pracuje powyżej prędkości bazowej (JEDEC)."]="The profile is active — memory runs above base speed (JEDEC).";
        // The numbers in this label are display text only. Assigning it here sets no registry
        // value, and it must be updated by hand if the applied values differ.
        d["Profil MMCSS Tasks\\Games (Priority 6, High, GPU Priority 8)"]="MMCSS Tasks\\Games profile (Priority 6, High, GPU Priority 8)";
        d["Profil multimedialny MMCSS Games"]="MMCSS Games multimedia profile";
        d["Profil pod FPS, kontrola transferu oraz pomiary w grze."]="FPS profile, transfer monitor and in-game measurements.";
        d["Profil Podstawowy jest już włączony. Cofnij go w Historii zmian, a potem kliknij ponownie — poprawki dojdą do podglądu."]="The Basic profile is already on. Undo it in Change history, then click again — the fixes will be added to the preview.";
        d["Profil sesji FPS"]="FPS session profile";
        d["Profil włączony ({now} MT/s)"]="Profile on ({0} MT/s)";
        d["Profile celownika"]="Crosshair profiles";
        d["Profile gier"]="Game profiles";
        d["Program nie uruchomi się przez ten wpis. Cofanie jest dostępne w Historii."]="The program will not start through this entry. Undo is available in History.";
        d["Programy i deinstalatory"]="Programs and uninstallers";
        d["Programy i porządki"]="Programs and cleanup";
        d["Programy uruchamiane razem z Windows. Wyłączenie każdego wpisu można cofnąć w Historii."]="Programs that start with Windows. Turning off any entry can be undone in History.";
        d["Programy w tle"]="Background programs";
        d["Programy w tle (lista z profilu Premium)"]="Background programs (list from the Premium profile)";
        // This key and the next hold the same sentence in two forms, once with the interpolation
        // source and once with {0}. They are different keys, so both are needed and both map to
        // the same English text. The ":F0" format stays in the key, so a value of 12.6 must
        // already be formatted or rounded before it fills {0}; otherwise it is printed as given.
        d["Programy w tle zajmowały razem {report.BackgroundCpuPercent:F0}% procesora. Profil Premium może je spowolnić na czas gry (lista programów w tle)."]="Background programs used {0}% of the CPU together. The Premium profile can slow them down during games (background program list).";
        // This is the positional form of the previous sentence. A caller that builds the Polish
        // text with string.Format and a {0} placeholder finds its English text through this key
        // rather than the interpolation form.
        d["Programy w tle zajmowały razem {0}% procesora. Profil Premium może je spowolnić na czas gry (lista programów w tle)."]="Background programs used {0}% of the CPU together. The Premium profile can slow them down during games (background program list).";
        d["Programy z ich własnymi deinstalatorami. Nic nie jest zaznaczane ani usuwane automatycznie. Dziennik uruchomień: Data\\Uninstall."]="Programs with their own uninstallers. Nothing is ticked or removed automatically. Launch log: Data\\Uninstall.";
        // {number} becomes {0}, while the total of 8 is fixed text. The trailing "·" separator is
        // kept so that further text can follow on the same status line.
        d["Próba {number} / 8 ·"]="Probe {0} / 8 ·";
        d["Próba kwarantanny zakończona. Sprawdź wynik i pominięte pliki."]="Quarantine attempt finished. Check the result and skipped files.";
        d["Próba trwałego usunięcia zakończona."]="Permanent delete attempt finished.";
        d["Przed — powtórzenia tej samej sceny"]="Before — repeats of the same scene";
        d["Przed i po"]="Before and after";
        d["Przed usunięciem każdy plan jest eksportowany do folderu Data\\power-plans. Cofniesz to w Historii zmian."]="Before deletion each plan is exported to Data\\power-plans. Undo it in Change history.";
        d["Przeglądarka w tle. Zamknij karty z wideo lub transmisją."]="Browser in the background. Close tabs with video or streams.";
        d["Przejdź do ustawień"]="Go to settings";
        d["Przełącznik pokazuje, czy wpis jest aktywny. RunOnce może kończyć instalacje, a zadania mogą odpowiadać za aktualizacje programu — wyłączaj świadomie."]="The switch shows whether the entry is active. RunOnce may finish installs and tasks may handle program updates — turn off deliberately.";
        d["Przełącznik w wierszu to Twój wybór, a nie stan Windows. Nic się nie zmienia przed zatwierdzeniem podglądu."]="The switch in a row is your choice, not the Windows state. Nothing changes before you confirm the preview.";
        d["Przenieś do kwarantanny"]="Move to quarantine";
        d["Przenieść"]="Move";
        d["Przepustowość a FPS"]="Bandwidth vs FPS";
        d["Przeskanuj aplikacje"]="Scan apps";
        d["Przeskanuj aplikacje, a następnie zaznacz tylko te, których nie używasz."]="Scan the apps, then tick only the ones you do not use.";
        d["Przeskanuj zaznaczone"]="Scan selected";
        d["Przesunięcie X"]="Offset X";
        d["Przesunięcie Y"]="Offset Y";
        d["Przycisk awaryjny"]="Emergency button";
        // {0} is the game name and {1} the snapshot time. The "dd.MM.yyyy HH:mm" format from the
        // key is not in the value, so a DateTime passed without formatting would print in the
        // current culture's default form, not as day.month.year hour:minute.
        d["Przywrócić ustawienia {game.Name} z {snapshot.CreatedLocal:dd.MM.yyyy HH:mm}?"]="Restore the settings of {0} from {1}?";
        // This final entry closes the range of phrases filled by this method. Any other Polish
        // phrase gets no English text from this part.
        d["Przywrócić wszystko"]="Restore everything";
    }
}
