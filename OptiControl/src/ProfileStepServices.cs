namespace OptiControl;

// The per-step services of profile batches. The batch writes their values through its source
// (IProfileBatchSource); each service names the Windows value it owns, which the step title shows.

/// <summary>Game Mode preference of the current user.</summary>
public static class GameModeService
{
    public const string Location = @"HKCU\Software\Microsoft\GameBar\AutoGameModeEnabled";
}

/// <summary>"Enhance pointer precision" of the current user.</summary>
public static class PointerAccelerationService
{
    public const string Location = @"HKCU\Control Panel\Mouse\MouseSpeed";
}

/// <summary>MMCSS packet throttling while multimedia plays.</summary>
public static class NetworkThrottlingService
{
    public const string Location = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\NetworkThrottlingIndex";
}

/// <summary>Explorer visual effects of the current user.</summary>
public static class VisualEffectsService
{
    public const string Location = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects\VisualFXSetting";
}

/// <summary>MMCSS CPU reserve for background work and the Games task.</summary>
public static class SystemResponsivenessService
{
    public const string Location = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
}

/// <summary>Hardware-accelerated GPU scheduling.</summary>
public static class GpuSchedulingService
{
    public const string Location = @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\HwSchMode";
}

/// <summary>
/// The Windows Media Player network sharing service, which streams media in the background; the
/// network step disables its start so it cannot take bandwidth during play.
/// </summary>
public static class WindowsMediaServicesNetworkThrottlingService
{
    public const string ServiceKeyPath = @"SYSTEM\CurrentControlSet\Services\WMPNetworkSvc";
    public const string ValueName = "Start";
    /// <summary>Service start type 4 = disabled.</summary>
    public const uint Disabled = 4;
}

/// <summary>One thing the timer investigation looks at; NeedsRestart when it only shows after a boot.</summary>
public sealed record TimerInvestigationCheck(string Label, string Source, bool NeedsRestart);

/// <summary>
/// The timer-only investigation: it reads the timer and the boot settings that shape it and writes
/// nothing. Its preview lists exactly those checks, without the SMT mitigation of the profile's
/// timer step.
/// </summary>
public sealed class TimerInvestigationService
{
    public IReadOnlyList<TimerInvestigationCheck> PreviewChecks { get; } =
    [
        new("Bieżąca rozdzielczość timera", "NtQueryTimerResolution", false),
        new("Globalne żądania timera (Windows 11)", @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel\GlobalTimerResolutionRequests", true),
        new("Tyknięcie platformy", "BCD useplatformtick", true),
        new("Dynamiczne tyknięcia", "BCD disabledynamictick", true),
    ];

    public IReadOnlyList<string> PreviewWrites { get; } = [];

    /// <summary>Worked out from the checks each time, so it never reports an earlier state.</summary>
    public bool PreviewNeedsRestart => PreviewChecks.Any(check => check.NeedsRestart);
}
