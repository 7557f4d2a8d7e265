namespace OptiControl;

/// <summary>
/// One switch of the System page. Read returns whether the recommended state is active and a short
/// label of what Windows reports; Target and Desired are what switching it on applies through the
/// History (switching off restores the journaled original).
/// </summary>
public sealed record SystemTweak(string Id, string Title, bool Safe, string Description, string Technical,
    Func<(bool On, string Label)> Read, IChangeTarget? Target, Func<string>? Desired)
{
    /// <summary>The timer switch holds a lease of this process instead of a stored setting.</summary>
    public bool IsTimer => Target is TimerLeaseTarget;
}

/// <summary>
/// The sections of the System page and the switches of the three switch-list sections. Every
/// switch target is built through the manager's own target factory, so a switch and its History
/// records always describe the same setting.
/// </summary>
public static class SystemTweaks
{
    public static readonly string[] SectionKeys = ["games", "input", "appearance", "profiles", "advanced", "services"];
    public static readonly string[] SectionTitles = ["Gra", "Mysz i klawiatura", "Wygląd", "Profile", "Zaawansowane", "Usługi i sieć"];

    /// <summary>Sections shown as a list of switches; the others host their own tool panels.</summary>
    public static bool IsSwitchList(string section) => section is "games" or "input" or "appearance";

    /// <summary>The HKCU settings a switch-list section counts in its "active" badge.</summary>
    public static IReadOnlyList<UserSetting> CountedSettings(string section) => UserSettingTarget.Settings
        .Where(s => section switch
        {
            "games" => s.Category == "Gry i Fullscreen (HKCU)",
            "input" => s.Category == "Mysz i Klawiatura (HKCU)",
            "appearance" => s.Category is "Wygląd i Eksplorator (HKCU)" or "Pasek zadań i powłoka (HKCU)",
            _ => false,
        })
        .ToArray();

    public static IReadOnlyList<SystemTweak> For(string section, ChangeManager changes)
    {
        if (!SectionKeys.Contains(section)) throw new ArgumentException("Nieznana sekcja ustawień: " + section);
        var tweaks = new List<SystemTweak>();
        if (section == "games")
        {
            tweaks.Add(Timer(changes));
            // The Windows 11 switch sits right under the timer it widens to games.
            if (TimerScope.GlobalSwitchAvailable) tweaks.Add(GlobalTimer(changes));
        }
        tweaks.AddRange(CountedSettings(section).Select(setting => Setting(setting, changes)));
        return tweaks;
    }

    static SystemTweak Timer(ChangeManager changes)
    {
        var target = changes.ResolveTarget("timer-lease", TimerLeaseTarget.CurrentOwner);
        return new SystemTweak("timer-0.5", "Timer 0,5 ms — rozdzielczość zegara systemowego", true,
            "Utrzymuje własne żądanie rozdzielczości zegara systemowego 5000 jednostek (100 ns = 0.5 ms) i zwalnia je przy zamknięciu.",
            TimerScope.Note(TimerScope.Current()),
            () => Json.Decode<bool>(target.Read()) ? (true, "Nasza dzierżawa: włączona") : (false, "Nasza dzierżawa: wyłączona"),
            target, () => Json.Encode(true));
    }

    static SystemTweak GlobalTimer(ChangeManager changes)
    {
        var target = changes.ResolveTarget("machine-setting", TimerScope.GlobalSettingId);
        var spec = MachineSettingTarget.Settings.Single(s => s.Id == TimerScope.GlobalSettingId);
        // The state shown is the same registry check that decides the timer scope.
        return new SystemTweak("timer-global", "Timer 0,5 ms także dla gier (Windows 11)", false,
            "Ustawia GlobalTimerResolutionRequests = 1, więc żądanie 0,5 ms z OptiControl obejmuje też grę. Wymaga administratora i restartu; może zwiększyć pobór energii.",
            spec.Description,
            () => TimerScope.GlobalRequestsEnabled()
                ? (true, "GlobalTimerResolutionRequests = 1 (działa po restarcie od zmiany)")
                : (false, "Wartość nieustawiona — żądanie timera działa tylko dla OptiControl"),
            target, () => MachineSettingTarget.StateFor(1));
    }

    static SystemTweak Setting(UserSetting setting, ChangeManager changes)
    {
        var target = changes.ResolveTarget("user-setting", setting.Id);
        var optimized = setting.OptimizedState();
        return new SystemTweak(setting.Id, setting.Title, setting.Risk == "Safe", setting.Description,
            @"HKCU\" + setting.Key + @"\" + setting.Value + " = " + Json.Decode<object>(optimized.Data) + ". " + setting.RestartNote,
            () =>
            {
                var state = Json.Decode<RegistryState>(target.Read());
                return (setting.IsOptimized(state), state.Exists ? setting.Value + " = " + Json.Decode<object>(state.Data) : "Brak wpisu — obowiązuje domyślne ustawienie Windows.");
            },
            target, () => Json.Encode(optimized));
    }
}
