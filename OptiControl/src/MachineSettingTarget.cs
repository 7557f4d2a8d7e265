/*
 * Exposes a fixed catalogue of single-value registry settings and adapts one of them, chosen by
 * id, to the IChangeTarget contract. States travel as JSON-encoded RegistryState objects. Read
 * encodes the live value. Validate checks a proposed state against the setting's option list and
 * then checks the structure of the live value. Write repeats only the structural check before
 * handing the value to the injected IMachineRegistry. Equivalent compares two encoded states,
 * DescribeCurrent turns the live value into an option label, and StateFor builds an encoded DWORD
 * state in the same shape Read produces.
 */
using System.Linq;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// One catalogue entry: the subkey and value name handed to IMachineRegistry, the only DWORD values
/// Validate accepts, recommended and default values, and two display strings. In every entry of
/// Settings, both RecommendedValue and DefaultValue appear among the Options, so StateFor of either
/// one passes Validate's option check.
/// </summary>
public sealed record MachineSettingSpec(
    string Id,
    string Title,
    string Description,
    string SubKey,
    string ValueName,
    IReadOnlyList<MachineSettingOption> Options,
    int RecommendedValue,
    int DefaultValue,
    string RiskBadge,
    string RestartNote);

public sealed class MachineSettingTarget : IChangeTarget
{
    /// <summary>
    /// The constructor searches this list by Id with FirstOrDefault, so ids must be unique: a later
    /// entry with a repeated id could never be selected. Option values are plain ints. For
    /// NetworkThrottlingIndex, -1 is stored as a signed int, and Validate matches it by decoding
    /// the state's data back to -1.
    /// </summary>
    public static readonly IReadOnlyList<MachineSettingSpec> Settings =
    [
        new MachineSettingSpec(
            "win32-priority-separation",
            "Win32PrioritySeparation — kwanty czasu i boost okna aktywnego",
            "Steruje długością kwantu czasu CPU i podbiciem priorytetu dla okna na pierwszym planie (HKLM\\SYSTEM\\CurrentControlSet\\Control\\PriorityControl\\Win32PrioritySeparation). Niektóre programy ustawiają tu inne wartości w module myszy i klawiatury, nadpisując się nawzajem — tutaj wybierasz jawnie jedną wartość bez konfliktu.",
            @"SYSTEM\CurrentControlSet\Control\PriorityControl",
            "Win32PrioritySeparation",
            [
                new MachineSettingOption(2, "Domyślny Windows (2 / 0x02 — zmienne kwanty)"),
                new MachineSettingOption(38, "38 (0x26 — krótkie zmienne kwanty, boost 3:1 dla okna gry)"),
                new MachineSettingOption(40, "40 (0x28 — krótkie stałe kwanty, równe odcinki czasu)")
            ],
            38,
            2,
            "Zaawansowane · HKLM",
            "Działa natychmiast bez restartu."
        ),
        new MachineSettingSpec(
            "mouse-queue-size",
            "MouseDataQueueSize — bufor kolejki sterownika mouclass.sys",
            "Zmienia HKLM\\SYSTEM\\CurrentControlSet\\Services\\Mouclass\\Parameters\\MouseDataQueueSize. Ostrzeżenie: zmniejszenie bufora NIE przyspiesza sensora ani odpytywania USB; przy myszach 1000–8000 Hz zbyt mała kolejka (np. 20) podczas obciążenia CPU może gubić pakiety ruchu.",
            @"SYSTEM\CurrentControlSet\Services\Mouclass\Parameters",
            "MouseDataQueueSize",
            [
                new MachineSettingOption(100, "Domyślny bezpieczny bufor Windows (100 pakietów)"),
                new MachineSettingOption(50, "Umiarkowany bufor (50 pakietów)"),
                new MachineSettingOption(32, "Pomniejszony bufor (32 pakiety)"),
                new MachineSettingOption(20, "Wartość agresywna (20 — ryzyko utraty próbek >1000 Hz)")
            ],
            100,
            100,
            "Zaawansowane · HKLM · Restart",
            "Wymaga restartu systemu Windows."
        ),
        new MachineSettingSpec(
            "keyboard-queue-size",
            "KeyboardDataQueueSize — bufor kolejki sterownika kbdclass.sys",
            "Zmienia HKLM\\SYSTEM\\CurrentControlSet\\Services\\Kbdclass\\Parameters\\KeyboardDataQueueSize. Określa pojemność bufora zdarzeń klawiatury w jądrze, nie zmienia opóźnienia przełączników.",
            @"SYSTEM\CurrentControlSet\Services\Kbdclass\Parameters",
            "KeyboardDataQueueSize",
            [
                new MachineSettingOption(100, "Domyślny bezpieczny bufor Windows (100 pakietów)"),
                new MachineSettingOption(50, "Umiarkowany bufor (50 pakietów)"),
                new MachineSettingOption(32, "Pomniejszony bufor (32 pakiety)"),
                new MachineSettingOption(20, "Wartość agresywna (20 pakietów)")
            ],
            100,
            100,
            "Zaawansowane · HKLM · Restart",
            "Wymaga restartu systemu Windows."
        ),
        new MachineSettingSpec(
            "system-responsiveness",
            "MMCSS SystemResponsiveness — rezerwa CPU dla tła",
            "Określa procent czasu CPU rezerwowany przez Multimedia Class Scheduler (MMCSS) dla zadań tła (HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\SystemResponsiveness). Według dokumentacji Microsoft dozwolony zakres to 10–100% (wartości poniżej 10, np. 0, są traktowane przez Windows jako domyślne 20%).",
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
            "SystemResponsiveness",
            [
                new MachineSettingOption(20, "Domyślna rezerwa Windows (20%)"),
                new MachineSettingOption(10, "Minimalna wspierana rezerwa MMCSS dla gier (10%)")
            ],
            10,
            20,
            "Zaawansowane · HKLM",
            "Wymaga restartu lub ponownego uruchomienia gry."
        ),
        new MachineSettingSpec(
            "network-throttling",
            "MMCSS NetworkThrottlingIndex — limit pakietów podczas multimediów",
            "Steruje ogranicznikiem pakietów sieciowych w MMCSS (HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Multimedia\\SystemProfile\\NetworkThrottlingIndex). Wartość -1 (0xFFFFFFFF) wyłącza limit 10 pakietów/ms nakładany przez MMCSS.",
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
            "NetworkThrottlingIndex",
            [
                new MachineSettingOption(10, "Domyślny limit MMCSS (10 pakietów/ms)"),
                new MachineSettingOption(-1, "Wyłącz limit MMCSS (-1 / 0xFFFFFFFF)")
            ],
            -1,
            10,
            "Zaawansowane · HKLM",
            "Wymaga restartu systemu."
        ),
        new MachineSettingSpec(
            "disable-paging-executive",
            "Memory Management — DisablePagingExecutive (kod jądra w RAM)",
            "Ustawia HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\\DisablePagingExecutive. Wartość 1 zatrzymuje stronicowalne fragmenty sterowników i jądra w fizycznym RAM. Uwaga: niektóre programy błędnie nazywają tę opcję „ISLC” — nie czyści ona pamięci Standby.",
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
            "DisablePagingExecutive",
            [
                new MachineSettingOption(0, "Domyślne stronicowanie jądra (0)"),
                new MachineSettingOption(1, "Trzymaj kod wykonawczy jądra w RAM (1)")
            ],
            1,
            0,
            "Zaawansowane · HKLM · Restart",
            "Wymaga restartu systemu Windows."
        ),
        new MachineSettingSpec(
            "large-system-cache",
            "Memory Management — LargeSystemCache (bufor plików vs gry)",
            "Ustawia HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\\LargeSystemCache. Ostrzeżenie: niektóre programy włączają LargeSystemCache=1 pod nazwą „ISLC”, jednak wartość 1 faworyzuje bufor plików serwera kosztem pamięci dla gier! Zalecane dla gier: 0.",
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
            "LargeSystemCache",
            [
                new MachineSettingOption(0, "Zalecane dla gier i stacji roboczych (0 — priorytet aplikacji)"),
                new MachineSettingOption(1, "Tryb bufora serwera plików (1 — niezalecane dla gier)")
            ],
            0,
            0,
            "Zaawansowane · HKLM · Restart",
            "Wymaga restartu systemu Windows."
        ),
        new MachineSettingSpec(
            "hags",
            "HAGS — Hardware-Accelerated GPU Scheduling (HwSchMode)",
            "Przełącza planowanie GPU wspomagane sprzętowo w HKLM\\SYSTEM\\CurrentControlSet\\Control\\GraphicsDrivers\\HwSchMode (2 = włączone, 1 = wyłączone). Wymagane m.in. przez DLSS 3 Frame Generation.",
            @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
            "HwSchMode",
            [
                new MachineSettingOption(2, "Włącz HAGS (2 — wymagane dla DLSS Frame Generation)"),
                new MachineSettingOption(1, "Wyłącz HAGS (1 — klasyczny scheduler WDDM)")
            ],
            2,
            2,
            "Zaawansowane · HKLM · Restart",
            "Wymaga pełnego restartu systemu Windows."
        ),
        new MachineSettingSpec(
            "usb-selective-suspend-global",
            "Globalne wyłączenie USB Selective Suspend (Services\\USB)",
            "Ustawia HKLM\\SYSTEM\\CurrentControlSet\\Services\\USB\\DisableSelectiveSuspend. Ostrzeżenie Microsoft: wyłącza oszczędzanie energii na wszystkich kontrolerach USB w systemie. Zalecamy najpierw ustawienie USB per plan zasilania w zakładce Zasilanie.",
            @"SYSTEM\CurrentControlSet\Services\USB",
            "DisableSelectiveSuspend",
            [
                new MachineSettingOption(0, "Domyślne (0 — zależne od planu zasilania)"),
                new MachineSettingOption(1, "Wyłącz globalnie dla wszystkich kontrolerów USB (1)")
            ],
            0,
            0,
            "Wysokie ryzyko · HKLM · Restart",
            "Wymaga restartu systemu."
        ),
        new MachineSettingSpec(
            "delivery-optimization-p2p",
            "Delivery Optimization P2P (DODownloadMode)",
            "Ustawia HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\DeliveryOptimization\\DODownloadMode. Wartość 0 wyłącza wysyłanie i pobieranie aktualizacji P2P od innych komputerów.",
            @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization",
            "DODownloadMode",
            [
                new MachineSettingOption(0, "Tylko HTTP bez wysyłania P2P (0)"),
                new MachineSettingOption(1, "HTTP + udostępnianie P2P w sieci lokalnej LAN (1)")
            ],
            0,
            1,
            "Zaawansowane · HKLM",
            "Działa dla kolejnych zadań Delivery Optimization."
        ),
        new MachineSettingSpec(
            "fast-startup",
            "Fast Startup / Hiberboot (HiberbootEnabled)",
            "Przełącza szybkie uruchamianie hybrydowe w HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power\\HiberbootEnabled. Wyłączenie (0) wymusza pełne zamknięcie sesji jądra.",
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
            "HiberbootEnabled",
            [
                new MachineSettingOption(0, "Wyłącz Fast Startup — pełny zimny rozruch (0)"),
                new MachineSettingOption(1, "Włącz Fast Startup — rozruch hybrydowy (1)")
            ],
            0,
            1,
            "Zaawansowane · HKLM",
            "Obowiązuje przy kolejnym zamknięciu systemu."
        ),
        new MachineSettingSpec(
            "global-timer-resolution",
            "GlobalTimerResolutionRequests — timer 0,5 ms także dla gier (Windows 11)",
            "Ustawia HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel\\GlobalTimerResolutionRequests. Od Windows 10 2004 żądanie rozdzielczości timera działa tylko dla procesu, który je zgłosił. Wartość 1 przywraca w Windows 11 dawne zachowanie: żądanie 0,5 ms z OptiControl obejmuje też grę. Może zwiększyć pobór energii. W Windows 10 nie działa.",
            @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel",
            "GlobalTimerResolutionRequests",
            [
                new MachineSettingOption(0, "Domyślne Windows (0 — żądanie tylko dla procesu, który je zgłosił)"),
                new MachineSettingOption(1, "Żądania timera dla całego systemu (1)")
            ],
            1,
            0,
            "Zaawansowane · HKLM · Restart",
            "Wymaga restartu systemu Windows."
        )
    ];

    /// <summary>
    /// The catalogue entry resolved once in the constructor; every read, write and description uses
    /// its SubKey and ValueName.
    /// </summary>
    private readonly MachineSettingSpec spec;
    /// <summary>
    /// Every registry access goes through this object. The parameterless constructor fills it with
    /// NativeMachineRegistry, and the second constructor lets another implementation be supplied.
    /// </summary>
    private readonly IMachineRegistry registry;

    public MachineSettingSpec Spec => spec;

    public MachineSettingTarget(string id)
        : this(id, new NativeMachineRegistry())
    {
    }

    /// <summary>
    /// The id must match a catalogue entry exactly, or construction fails before the registry is
    /// stored.
    /// </summary>
    public MachineSettingTarget(string id, IMachineRegistry machineRegistry)
    {
        // String == is an ordinal, case-sensitive comparison, so "Mouse-Queue-Size" would throw
        // while "mouse-queue-size" resolves. Because unknown ids throw, spec is never null
        // afterwards.
        spec = Settings.FirstOrDefault(s => s.Id == id) ?? throw new ArgumentException("Nieznane ustawienie systemowe HKLM: " + id);
        registry = machineRegistry;
    }

    public string Kind => "machine-setting";

    public string Target => spec.Id;

    public string Title => spec.Title;

    /// <summary>
    /// Every instance reports true, since every catalogue entry lives under a machine-wide key.
    /// </summary>
    public bool RequiresAdmin => true;

    public bool HasEnded => false;

    /// <summary>
    /// Encodes a DWORD RegistryState for the given number; for example, StateFor(38) yields a state
    /// that Equivalent matches against Read's output when the registry holds DWORD 38.
    /// </summary>
    public static string StateFor(int value) => Json.Encode(RegistryState.Dword(value));

    /// <summary>
    /// Encodes whatever the registry returns, including an absent value or a non-DWORD kind. The
    /// result can therefore be a state that Validate would reject as a target.
    /// </summary>
    public string Read() => Json.Encode(registry.Read(spec.SubKey, spec.ValueName));
 
    /// <summary>
    /// Checks run in order: presence, kind, membership in the option list, and finally the
    /// structure of the live value. Any failure throws.
    /// </summary>
    public void Validate(string state)
    {
        var target = Json.Decode<RegistryState>(state);
        // An absent target means the value should be removed. It is accepted at once, so the
        // option check and the structural check of the live value are both skipped in this case.
        if (!target.Exists)
        {
            return;
        }

        // Kind holds the RegistryValueKind as an int, so a REG_SZ or REG_QWORD target is refused
        // here.
        if (target.Kind != (int)RegistryValueKind.DWord)
        {
            throw new ArgumentException("Docelowe ustawienie systemowe wymaga wartości REG_DWORD.");
        }

        // Data holds the JSON text of the number. For NetworkThrottlingIndex, the text "-1"
        // decodes to -1 and matches its option.
        var value = Json.Decode<int>(target.Data);
        // For example, 30 for win32-priority-separation is refused because its options are only 2,
        // 38 and 40.
        if (!spec.Options.Any(o => o.Value == value))
        {
            throw new ArgumentException($"Niedozwolona wartość docelowa dla {spec.Id}: {value}");
        }

        // The proposed value has passed; now the current live value must also satisfy
        // RegistryHiveHelper's structural check, so an odd existing value can block the change.
        RegistryHiveHelper.ValidateStructuralState(registry.Read(spec.SubKey, spec.ValueName));
    }

    /// <summary>
    /// Only the structural check is repeated here; the option list is not consulted. A state that
    /// skipped Validate can therefore write any value that passes the structural check.
    /// </summary>
    public void Write(string state)
    {
        var parsed = Json.Decode<RegistryState>(state);
        RegistryHiveHelper.ValidateStructuralState(parsed);
        registry.Write(spec.SubKey, spec.ValueName, parsed);
    }
 
    /// <summary>
    /// Two absent states are equal whatever their Kind and Data hold. Present states need the same
    /// kind and ordinally identical Data text, so DWORD "38" against DWORD "40" is false, and any
    /// difference in how the number is formatted also counts as different.
    /// </summary>
    public bool Equivalent(string a, string b)
    {
        var left = Json.Decode<RegistryState>(a);
        var right = Json.Decode<RegistryState>(b);
        return left.Exists == right.Exists && (!left.Exists || (left.Kind == right.Kind && string.Equals(left.Data, right.Data, StringComparison.Ordinal)));
    }

    /// <summary>
    /// Reads the registry directly rather than through Read, and maps the result to a display
    /// string in three cases.
    /// </summary>
    public string DescribeCurrent()
    {
        var current = registry.Read(spec.SubKey, spec.ValueName);
        // An absent value is reported as Windows' own default rather than as any option label.
        if (!current.Exists)
        {
            return "nieustawione w rejestrze (domyślne jądra Windows)";
        }

        if (current.Kind != (int)RegistryValueKind.DWord)
        {
            // A non-DWORD value is shown with its RegistryValueKind name and its raw Data text,
            // without decoding.
            return $"Typ {(RegistryValueKind)current.Kind}: {current.Data}";
        }

        var value = Json.Decode<int>(current.Data);
        // FirstOrDefault yields null when no option has this value, which selects the fallback
        // text.
        var match = spec.Options.FirstOrDefault(o => o.Value == value);
        // A DWORD outside the options, such as 30 for win32-priority-separation, is shown as
        // "Wartość niestandardowa: 30".
        return match != null ? match.Label : $"Wartość niestandardowa: {value}";
    }
}
