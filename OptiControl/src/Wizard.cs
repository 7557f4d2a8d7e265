/*
 * Defines a fixed catalog of tweak options, each tied to the module "basic", "pro" or
 * "peripherals", plus the per-module and whole-profile settings that refer to those options by id.
 * WizardSettings.Validate checks every selected id against the catalog and bounds and checks every
 * list of process names. WizardSettingsStore runs Validate both after loading and before saving,
 * so only profiles that pass these checks are returned or written. Saving writes a temporary file
 * and then moves it over the real one. WizardExecutionContext bundles the services and factories
 * used when options are applied, each replaceable by assigning its property.
 */
using System.Text;

namespace OptiControl;

public static class WizardCatalog
{
    /// <summary>
    /// Ids must be unique: Get uses SingleOrDefault, which throws InvalidOperationException instead
    /// of its own ArgumentException if two entries share an id. No entry belongs to "gamer"; that
    /// module borrows options from the others (see Validate).
    /// </summary>
    public static readonly WizardOption[] Options =
    {
        new("cleanup-temp","basic",0,"TEMP użytkownika do kwarantanny","Pliki starsze niż 7 dni. Przed zastosowaniem zobaczysz dokładną listę; pliki można odtworzyć z kwarantanny.",false),
        new("memory-compression","basic",0,"Wyłącz kompresję pamięci Windows","Administrator. Może zwiększyć użycie RAM i pliku stronicowania. Nie gwarantuje poprawy FPS.",false),
        new("network-mmcss","basic",0,"Wyłącz limit MMCSS NetworkThrottlingIndex","Administrator. Zmiana parametru MMCSS, bez modyfikacji MTU, QoS lub całego stosu TCP. Nie gwarantuje niższego pingu.",false),
        new("gpu-performance","basic",0,"Globalny profil wydajności NVIDIA / AMD","Tylko opcje wskazane po odczycie sterownika. Może zwiększyć pobór energii i hałas; nie podkręca GPU.",false),
        new("game-mode","basic",0,"Włącz Tryb gry Windows","Zapis preferencji bieżącego użytkownika. Rzeczywisty efekt oceniaj w tej samej scenie gry.",false),
        new("diagtrack","basic",1,"Zatrzymaj i wyłącz DiagTrack","Administrator. Ogranicza diagnostykę Microsoft i może wpłynąć na Windows Insider.",false),
        new("search-sysmain","basic",1,"Zatrzymaj Windows Search i SysMain","Administrator. Wyszukiwanie i uruchamianie aplikacji może działać wolniej. Cofanie przywraca poprzednie tryby i stan usług.",false),
        new("updates-pause","basic",1,"Wstrzymaj aktualizacje Windows na 7 dni","Administrator. Windows nie pobiera ani nie instaluje aktualizacji przez 7 dni — jak przycisk w Ustawieniach Windows. Wyłączenie profilu wznawia aktualizacje. Nie wstrzymuj na dłużej, aby nie pomijać poprawek bezpieczeństwa.",false),
        new("delivery-p2p","basic",1,"Wyłącz udostępnianie aktualizacji P2P","Administrator. Delivery Optimization pobiera aktualizacje przez HTTP, bez wymiany P2P.",false),
        new("hags","basic",2,"Preferencja HAGS: włącz","Administrator, restart. Obsługa zależy od GPU i sterownika; sam wpis rejestru nie dowodzi aktywności HAGS.",false),
        new("transparency","basic",2,"Wyłącz przezroczystość Windows","Zapis preferencji użytkownika. Dotyczy powłoki Windows, nie grafiki w grze.",false),
        new("game-dvr","basic",2,"Wyłącz nagrywanie Game DVR w tle","Trzy preferencje bieżącego użytkownika. Wyłącza nagrywanie i funkcje, z których możesz korzystać.",false),
        new("power","basic",3,"Wybierz istniejący plan wydajności","Wybierz plan w ustawieniach profilu. Większy pobór energii, temperatura i hałas; nie oznacza blokady wszystkich rdzeni na maksimum.",false),
        new("core-parking","basic",3,"Wyłącz parkowanie rdzeni CPU","Przy zasilaniu z sieci wszystkie rdzenie pozostają aktywne. Wyższy pobór energii w spoczynku; bateria bez zmian.",false),
        new("min-cpu-state","basic",3,"Minimalny stan procesora 100%","Przy zasilaniu z sieci procesor nie zwalnia w spoczynku. Więcej ciepła i energii; bateria bez zmian.",false),
        new("usb-suspend","basic",3,"Wyłącz selektywne wstrzymywanie USB w planie","Ustawia AC/DC=0 tylko w wybranym planie. Może zwiększyć zużycie baterii; nie zmienia częstotliwości odpytywania USB.",false),
        new("fast-startup","basic",3,"Wyłącz Szybkie uruchamianie Windows","Administrator. Następne włączenie może trwać dłużej. Zmiana dotyczy hybrydowego zamykania systemu.",false),

        new("hide-desktop","pro",0,"Chowaj pasek zadań i ikony pulpitu na czas gry","Ukrywa okna powłoki bez zatrzymywania Explorer.exe. Przywracanie po ostatniej grze lub wyłączeniu profilu.",true),
        new("cpu-affinity","pro",0,"Użyj wybranych rdzeni gry i AboveNormal","Najpierw wybierz maskę CPU. Może pogorszyć wydajność; nie ma automatycznego wyłączania CPU 0.",true),
        new("game-qos","pro",0,"Gra bez trybu oszczędzania Windows (EcoQoS)","Na czas sesji Windows nie spowalnia procesu gry ani nie przenosi go na rdzenie energooszczędne. Dotyczy tylko rozpoznanej instancji gry; więcej energii na laptopie.",true),
        new("timer","pro",0,"Żądaj timera 0,5 ms na czas gry","Własne żądanie API; odczyt pokazuje wartość rzeczywistą. Może zwiększyć pobór energii; nie jest pomiarem input lagu.",true),
        new("timer-exclusions","pro",0,"Stosuj listę gier bez żądania timera","Edytuj nazwy procesów w ustawieniach profilu. Dotyczy wyłącznie timera zarządzanego przez tę automatyzację.",true),
        new("fullscreen-games","pro",1,"Każda gra na pełnym ekranie","Sesja włącza się także dla gier spoza listy, gdy zajmują cały ekran. Przeglądarki, odtwarzacze wideo i programy z listy wykluczeń są pomijane.",true),
        new("auto-games","pro",1,"Automatyczna sesja rozpoznanych gier","Jawne włączenie profilu nadaje AboveNormal rozpoznanym procesom. Każda instancja ma PID i czas startu oraz własne cofanie.",true),
        new("fivem-session","pro",1,"Dedykowana sesja procesów FiveM","AboveNormal dla procesu rozgrywki FiveM. Launcher i przeglądarka nie są grą; brak trwałych wpisów IFEO.",true),
        new("background-cores","pro",2,"Programy w tle na wybranych rdzeniach","Programy z listy „w tle” działają na wskazanych rdzeniach, a gra ma resztę dla siebie. Po grze wracają poprzednie ustawienia.",true),
        new("background-priority","pro",2,"BelowNormal dla wybranych programów w tle","Wybierz listę procesów. Nie wstrzymuje ani nie zabija aplikacji; przywraca poprzedni priorytet po grze.",true),
        new("background-apps","pro",2,"Ogranicz aplikacje UWP w tle","Preferencja HKCU. Może wstrzymać powiadomienia Poczty i aplikacji Xbox.",false),
        new("priority-separation","pro",3,"Win32PrioritySeparation: 0x26","Administrator. Globalna preferencja planisty; efekt zależy od obciążenia. Nie gwarantuje wzrostu FPS.",false),
        new("mmcss","pro",3,"Profil MMCSS Games i SystemResponsiveness=10","Administrator. Ustawienia klasy multimedialnej; nie rezerwują 90% całego CPU dla dowolnej gry.",false),
        new("disable-paging","pro",3,"DisablePagingExecutive=1","Administrator, restart. Może zwiększyć zajętość RAM. Nie wyłącza pliku stronicowania.",false),

        new("mouse-no-accel","peripherals",0,"Wyłącz akcelerację wskaźnika Windows","API Windows, działa od razu. Gry korzystające z Raw Input mogą pomijać to ustawienie.",false),
        new("mouse-linear","peripherals",0,"Liniowe tabele krzywej wskaźnika","Zapis obu tabel REG_BINARY, wymaga przelogowania. Nie zmienia sensora ani polling rate.",false),
        new("mouse-usb","peripherals",0,"Wyłącz wstrzymywanie USB w aktywnym planie","AC/DC=0 w planie, bez globalnego wpisu Services/USB. Może zwiększyć zużycie baterii.",false),
        new("mouse-sensitivity","peripherals",0,"Czułość wskaźnika 6/11","Ustawia 10/20 przez API; zachowuje pozostałe parametry myszy, jeśli nie wybrano ich zmiany.",false),
        new("keyboard-repeat","peripherals",1,"Najszybsze powtarzanie klawiszy: 0/31","Opóźnienie rozpoczęcia około 250 ms. Nie zmienia czasu wykrycia pierwszego naciśnięcia.",false),
        new("keyboard-access","peripherals",1,"Wyłącz Sticky/Filter/Toggle Keys i ich skróty","Wyłącza wybrane funkcje dostępności, zachowując pozostałe flagi i czasy. Nie łącz z profilem KeyboardResponse.",false),
        new("keyboard-response","peripherals",1,"Eksperymentalny KeyboardResponse: 150/15 ms","Zapis rejestru wymaga przelogowania. Włącza FilterKeys; nie jest sterownikowym Rapid-Fire ani potwierdzoną redukcją input lagu.",false),
        new("input-timer","peripherals",2,"Żądanie timera 0,5 ms w OptiControl","Własne żądanie API do wyłączenia profilu lub zamknięcia aplikacji. Rzeczywista wartość zależy od Windows.",false),
        new("queue-mouse","peripherals",2,"Bufor kolejki myszy: 100 zdarzeń","Administrator, restart. Przywraca rozmiar 100; nie zmienia Hz USB ani opóźnienia sensora.",false),
        new("queue-keyboard","peripherals",2,"Bufor kolejki klawiatury: 100 zdarzeń","Administrator, restart. Zmienia pojemność kolejki, nie opóźnienie przełączników.",false)
    };
    /// <summary>
    /// Exact, case-sensitive match. "gamer" is accepted even though no catalog entry carries it as
    /// its module.
    /// </summary>
    public static bool ModuleKnown(string module) => module is "basic" or "pro" or "peripherals" or "gamer";
    /// <summary>
    /// Linear scan of Options. An unknown id throws ArgumentException with the id appended, so
    /// callers never receive null.
    /// </summary>
    public static WizardOption Get(string id) => Options.SingleOrDefault(o => o.Id == id) ?? throw new ArgumentException("Nieznana opcja profilu: " + id);
}

public sealed partial class WizardModuleSettings
{
    public bool Enabled { get; set; }
    public bool Autostart { get; set; }
    public Guid? PowerPlan { get; set; }
    public ulong CpuMask { get; set; }
    /// <summary>
    /// Ordinal comparer, so ids must match the catalog's casing exactly, e.g. "Timer" is not
    /// "timer".
    /// </summary>
    public HashSet<string> Selected { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Names here are checked by Validate but not rewritten, so they stay as the user typed them.
    /// </summary>
    public List<string> TimerExclusions { get; set; } = ["valorant-win64-shipping"];
    public ulong BackgroundMask { get; set; }
    public List<string> BackgroundProcesses { get; set; } = [];
    public List<string> NeverGames { get; set; } = [];
    /// <summary>
    /// Each key must pass GpuCatalog.Parse during Validate, and at most 64 are allowed, a lower cap
    /// than MaxProfileItems.
    /// </summary>
    public List<string> GpuKeys { get; set; } = [];
}
public sealed partial class WizardSettings
{
    /// <summary>
    /// Upper bound for CustomGames, TimerExclusions, BackgroundProcesses and NeverGames, each
    /// counted separately.
    /// </summary>
    internal const int MaxProfileItems = 128;
    /// <summary>
    /// Validate rejects any value other than 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public Dictionary<string, WizardModuleSettings> Modules { get; set; } = new();
    public List<string> CustomGames { get; set; } = [];
    public bool AppAutostart { get; set; }
    public bool StartMinimized { get; set; } = true;
    public List<string> RamSkip { get; set; } = [];
    /// <summary>
    /// An unknown name throws. A known but absent name gets a fresh WizardModuleSettings stored in
    /// Modules, so repeated calls return and mutate the same instance.
    /// </summary>
    public WizardModuleSettings Module(string name)
    {
        if (!WizardCatalog.ModuleKnown(name)) throw new ArgumentException("Nieznany moduł profilu.");
        return Modules.TryGetValue(name, out var m) ? m : Modules[name] = new WizardModuleSettings();
    }
    /// <summary>
    /// Throws ArgumentException at the first problem found. Its only change to the data is
    /// replacing a null NeverGames with an empty list.
    /// </summary>
    public void Validate()
    {
        // Null Modules and CustomGames are rejected here, before the loops below would dereference
        // them.
        if (Version != 1 || Modules is null || CustomGames is null || CustomGames.Count > MaxProfileItems) throw new ArgumentException("Nieobsługiwany profil OptiControl.");
        // The normalized result is discarded, so this only checks each name: " CS2.exe " passes
        // but is kept unchanged.
        foreach (var game in CustomGames) NormalizeProcess(game);
        foreach (var item in Modules)
        {
            if (!WizardCatalog.ModuleKnown(item.Key) || item.Value is null || item.Value.Selected is null) throw new ArgumentException("Uszkodzony moduł profilu.");
            var module = item.Value;
            foreach (var id in module.Selected)
            {
                var option = WizardCatalog.Get(id);
                // A non-gamer module may hold only its own options. The gamer module may hold
                // options from any module whose Session is false, so "diagtrack" is allowed there
                // but "timer" is rejected.
                if ((item.Key != "gamer" && option.Module != item.Key) || (item.Key == "gamer" && option.Session)) throw new ArgumentException("Opcja pochodzi z innego modułu: " + id);
            }
            // These two options conflict, so selecting both rejects the whole profile regardless
            // of the other checks.
            if (module.Selected.Contains("keyboard-access") && module.Selected.Contains("keyboard-response")) throw new ArgumentException("KeyboardResponse włącza FilterKeys. Nie można łączyć go z wyłączeniem FilterKeys przez API dostępności.");
            // A missing NeverGames is tolerated and defaulted before the count check. The other
            // three lists must be present or the next check throws.
            module.NeverGames ??= new();
            if (module.TimerExclusions is null || module.BackgroundProcesses is null || module.GpuKeys is null || module.TimerExclusions.Count > MaxProfileItems || module.BackgroundProcesses.Count > MaxProfileItems || module.NeverGames.Count > MaxProfileItems || module.GpuKeys.Count > 64) throw new ArgumentException("Nieprawidłowe listy profilu.");
            // Every name in all three process lists must pass NormalizeProcess, or its exception
            // aborts validation.
            foreach (var name in module.TimerExclusions.Concat(module.BackgroundProcesses).Concat(module.NeverGames)) NormalizeProcess(name);
            // GpuCatalog.Parse is called only for its checks, and any exception it raises
            // propagates.
            foreach (var key in module.GpuKeys) GpuCatalog.Parse(key);
        }
    }
    /// <summary>
    /// Example: " CS2.exe " is trimmed to "CS2.exe", the suffix is stripped to "CS2", and the
    /// result is "cs2". Only one ".exe" is removed, so "a.exe.exe" becomes "a.exe". A bare ".exe"
    /// leaves an empty name and throws.
    /// </summary>
    public static string NormalizeProcess(string name)
    {
        name = (name ?? "").Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // The length limit of 1 to 120 applies after stripping. Separators, colon, NUL, line
        // breaks and quotes are rejected, so a path or quoted command line cannot pass as a
        // process name.
        if (name.Length is < 1 or > 120 || name.IndexOfAny(['\\', '/', ':', '\0', '\r', '\n', '"']) >= 0) throw new ArgumentException("Podaj samą nazwę procesu, np. discord lub cs2.exe.");
        return name.ToLowerInvariant();
    }
}
/// <summary>
/// The file path is resolved once at construction from the full form of the given directory.
/// </summary>
public sealed class WizardSettingsStore(string directory)
{
    readonly string path = Path.Combine(Path.GetFullPath(directory), "wizard-profiles.json");
    public WizardSettings Load()
    {
        // A missing file yields default settings without reading anything.
        if (!File.Exists(path)) return new WizardSettings();
        // 1 << 20 is 1,048,576 bytes. Size is checked before the text is read into memory.
        if (new FileInfo(path).Length > 1 << 20) throw new InvalidDataException("Plik profili przekracza 1 MB.");
        // Decoded data goes through the same Validate as saved data, so a hand-edited file with an
        // unknown option id fails to load.
        var value = Json.Decode<WizardSettings>(File.ReadAllText(path)); value.Validate(); return value;
    }
    public void Save(WizardSettings settings)
    {
        // Validation comes first so an invalid profile never reaches disk. CreateDirectory handles
        // a data directory that does not yet exist.
        settings.Validate(); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file means an interrupted write leaves the previous profile intact. A
        // leftover .tmp is truncated by FileMode.Create on the next save.
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Flush(true) pushes the bytes through to the disk before the move, so the replaced
            // file is complete.
            var bytes = Encoding.UTF8.GetBytes(Json.Encode(settings)); fs.Write(bytes); fs.Flush(true);
        }
        // The overwrite flag is needed because the target usually exists already; without it Move
        // would throw after the first save.
        File.Move(tmp, path, true);
    }
}
/// <summary>
/// The data directory string both seeds CleanupService and is exposed unchanged as DataDirectory.
/// Every dependency is a settable property, so any of them can be replaced after construction.
/// </summary>
public class WizardExecutionContext(string data)
{
    public CleanupService Cleanup { get; set; } = new(data);
    /// <summary>
    /// Null by default, as is Remote; code using either must handle their absence.
    /// </summary>
    public Func<CleanupMoveTarget>? CleanupTarget { get; set; }
    public RemoteSwitches? Remote { get; set; }
    /// <summary>
    /// Default factory: wraps the kind and target id in a ChangeRecord and lets Platform.TargetFor
    /// pick the implementation.
    /// </summary>
    public Func<string, string, IChangeTarget> Target { get; set; } = (kind, id) => Platform.TargetFor(new ChangeRecord { Kind = kind, Target = id });
    /// <summary>
    /// Holds the method itself, so the plan list is read anew each time the delegate is invoked.
    /// </summary>
    public Func<IReadOnlyList<PowerPlan>> Plans { get; set; } = PowerTarget.Plans;
    public IGpuProfileApi Gpu { get; set; } = new WorkerGpuProfileApi();
    public string DataDirectory { get; } = data;
}
