/*
 * Exposes one service from a fixed catalog as a change target whose state is a JSON
 * WindowsServiceState. Read queries it through IServiceControlApi. Validate checks a desired state
 * and refuses when the live service has an unsupported start type or is neither RUNNING nor
 * STOPPED. Write repeats the shape checks and calls Apply, and Equivalent compares states. Every
 * decoded or queried state passes through NormalizeState first, so Running and ServiceStatus
 * always agree in what these methods compare.
 */
namespace OptiControl;

public sealed class WindowsServiceTarget : IChangeTarget
{
    /// <summary>
    /// The catalog a target may be built for; each entry pairs a service name with its display
    /// name, description and impact warning.
    /// </summary>
    public static readonly IReadOnlyList<WindowsServiceSpec> Services =
    [
        new("DiagTrack", "Connected User Experiences and Telemetry (DiagTrack)",
            "Usługa telemetrii diagnostycznej Windows.",
            "Wyłączenie zatrzymuje raporty diagnostyczne Microsoft; może ukryć część ustawień Windows Insider."),
        new("DPS", "Diagnostic Policy Service (DPS)",
            "Usługa wykrywania problemów i diagnostyki Windows.",
            "Uwaga: wyłączenie DPS unieruchamia wbudowane narzędzia „Rozwiąż problemy” Windows."),
        new("PcaSvc", "Program Compatibility Assistant Service (PcaSvc)",
            "Monitoruje starsze programy pod kątem problemów zgodności.",
            "Wyłączenie zmniejsza narzut monitorowania procesów, ale może utrudnić instalację bardzo starych gier."),
        new("SysMain", "SysMain (dawniej Superfetch)",
            "Wstępnie ładuje często używane pliki do pamięci Standby RAM.",
            "Na dyskach NVMe bywa zbędne, lecz wyłączenie nie zwiększa automatycznie maksymalnego FPS."),
        new("WSearch", "Windows Search (WSearch)",
            "Indeksowanie plików i zawartości przez Windows Search.",
            "Wyłączenie zatrzymuje indeksowanie i może spowolnić wyszukiwanie w Eksploratorze oraz programach korzystających z indeksu."),
        new("SSDPSRV", "SSDP Discovery (SSDPSRV)",
            "Wykrywanie urządzeń UPnP w sieci domowej.",
            "Wyłącz tylko jeśli nie korzystasz z urządzeń sieciowych DLNA/UPnP."),
        new("UmRdpService", "Remote Desktop Services UserMode Port Redirector (UmRdpService)",
            "Przekierowanie portów i urządzeń dla sesji Pulpitu Zdalnego (RDP).",
            "Wyłącz tylko jeśli nie używasz Pulpitu Zdalnego Windows."),
        new("XblAuthManager", "Xbox Live Auth Manager (XblAuthManager)",
            "Logowanie do Xbox Live dla gier i aplikacji Xbox.",
            "Wyłącz tylko jeśli nie grasz w gry z Game Pass / Microsoft Store i nie logujesz się do Xbox — inaczej logowanie i osiągnięcia przestaną działać."),
        new("XblGameSave", "Xbox Live Game Save (XblGameSave)",
            "Synchronizacja zapisów gier Xbox w chmurze.",
            "Wyłączenie zatrzymuje zapisy w chmurze gier Xbox / Game Pass; postęp może zostać tylko na tym komputerze."),
        new("XboxNetApiSvc", "Xbox Live Networking Service (XboxNetApiSvc)",
            "Sprawdzanie łączności i NAT dla gier wieloosobowych Xbox.",
            "Wyłączenie może zablokować grę wieloosobową i czat w grach Xbox / Game Pass."),
        new("XboxGipSvc", "Xbox Accessory Management Service (XboxGipSvc)",
            "Obsługa i aktualizacje akcesoriów Xbox (kontrolery, zestawy słuchawkowe).",
            "Nie wyłączaj, jeśli używasz kontrolera lub słuchawek Xbox — mogą przestać działać lub się aktualizować."),
    ];

    private readonly WindowsServiceSpec spec;
    private readonly IServiceControlApi api;

    public WindowsServiceSpec Spec => spec;

    public WindowsServiceTarget(string serviceName)
        : this(serviceName, new NativeServiceControlApi())
    {
    }

    public WindowsServiceTarget(string serviceName, IServiceControlApi serviceApi)
    {
        // Lookup ignores case but the catalog's spelling is kept, so "sysmain" yields calls made
        // with "SysMain"; a name outside the catalog throws.
        spec = Services.FirstOrDefault(s =>
            s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Nieobsługiwana usługa: " + serviceName);
        api = serviceApi;
    }

    public string Kind => "windows-service";
    public string Target => spec.ServiceName;
    public string Title => "Usługa Windows: " + spec.DisplayName;
    public bool RequiresAdmin => true;
    public bool HasEnded => false;

    public string Read()
    {
        return Json.Encode(NormalizeState(api.Query(spec.ServiceName)));
    }

    /// <summary>
    /// Status wins over the Running flag: a blank status is derived from Running, while any other
    /// status is upper-cased and Running is recomputed from it. For example, {Running: true,
    /// ServiceStatus: "stopped"} becomes STOPPED with Running false.
    /// </summary>
    private static WindowsServiceState NormalizeState(WindowsServiceState s)
    {
        var status = string.IsNullOrWhiteSpace(s.ServiceStatus)
            ? (s.Running ? "RUNNING" : "STOPPED")
            : s.ServiceStatus.ToUpperInvariant();
        return new WindowsServiceState
        {
            StartType = s.StartType,
            Running = status == "RUNNING",
            ServiceStatus = status
        };
    }

    public void Validate(string state)
    {
        var desired = NormalizeState(Json.Decode<WindowsServiceState>(state));
        if (desired.StartType is not ("Automatic" or "AutomaticDelayed" or "Manual" or "Disabled"))
        {
            throw new ArgumentException(
                "Docelowy tryb startu usługi musi być Automatic, AutomaticDelayed, Manual lub Disabled.");
        }

        // This pairing is checked in Validate only; Write checks the start type and status alone.
        if (desired.StartType == "Disabled" && desired.Running)
        {
            throw new ArgumentException(
                "Nie można ustawić nowego stanu docelowego Disabled z jednoczesnym uruchomieniem usługi.");
        }

        // After normalization Running equals status == RUNNING, so this check also pins Running.
        if (desired.ServiceStatus is not ("RUNNING" or "STOPPED"))
        {
            throw new ArgumentException("Docelowy stan usługi musi być RUNNING lub STOPPED.");
        }

        // The live service is checked too, and a Start value Query could not map, reported as
        // Unsupported:<n>, is refused.
        var current = NormalizeState(api.Query(spec.ServiceName));
        if (current.StartType.StartsWith("Unsupported", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Usługa {spec.ServiceName} ma nieobsługiwany tryb startu ({current.StartType}).");
        }

        // Refuse to overwrite a transient or paused state: restoring RUNNING/STOPPED would trigger
        // a competing stop/start against a live operation and corrupt the revert. The operator
        // must let the service reach a stable state first.
        if (current.ServiceStatus is not ("RUNNING" or "STOPPED"))
        {
            throw new InvalidOperationException(
                $"Usługa {spec.ServiceName} jest w stanie przejściowym lub wstrzymanym ({current.ServiceStatus}). Poczekaj na ustabilizowanie stanu.");
        }
    }

    public void Write(string state)
    {
        // Only the shape checks are repeated here, not Validate's live-state checks.
        var desired = NormalizeState(Json.Decode<WindowsServiceState>(state));
        if (desired.StartType is not ("Automatic" or "AutomaticDelayed" or "Manual" or "Disabled"))
        {
            throw new ArgumentException($"Nieobsługiwany tryb startu usługi przy zapisie: {desired.StartType}");
        }
        if (desired.ServiceStatus is not ("RUNNING" or "STOPPED"))
        {
            throw new ArgumentException($"Nieobsługiwany stan docelowy usługi przy zapisie: {desired.ServiceStatus}");
        }

        api.Apply(spec.ServiceName, desired);
    }

    public bool Equivalent(string a, string b)
    {
        var left = NormalizeState(Json.Decode<WindowsServiceState>(a));
        var right = NormalizeState(Json.Decode<WindowsServiceState>(b));
        // Start type and status compare case-insensitively; because Running is derived from
        // status, the Running check follows from the status check.
        return string.Equals(left.StartType, right.StartType, StringComparison.OrdinalIgnoreCase)
            && left.Running == right.Running
            && string.Equals(left.ServiceStatus, right.ServiceStatus, StringComparison.OrdinalIgnoreCase);
    }
}
