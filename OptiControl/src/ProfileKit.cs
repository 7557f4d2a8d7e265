using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// One value a profile batch writes or watches, and the audit entries of its journal
/// (GameModeRestore names the restoring write of Game Mode, SupersededByLaterBatch the hand-over to
/// a later batch).
/// </summary>
public enum BatchStep
{
    GameMode, MouseAcceleration, NetworkThrottling, VisualEffects, SystemResponsiveness, GamesTask,
    TimerRunning, SmtMitigation, GpuScheduling, TimerReference, GameModeRestore, SupersededByLaterBatch,
}

/// <summary>
/// Durable values stay written until restored; Runtime is held by this process and released, not
/// written back; Reference is only read, so a restore can tell whether someone else changed it.
/// </summary>
public enum ProfileTargetKind { Durable, Runtime, Reference }

/// <summary>
/// A raw registry value a step also sets, journaled with its exact type and bytes (or absence).
/// Path null means the root of the hive as the source exposes it.
/// </summary>
public sealed record ProfileRegistryValue(RegistryHive Hive, string? Path, string Name, int RegistryType, byte[] Desired)
{
    public string Key => RegistrySubtreeReader.KeyName(Hive, Path);
}

/// <summary>
/// One step of a profile: the service that owns it, the values it writes in this order and the raw
/// registry values it sets after them.
/// </summary>
public sealed record ProfileStep(Type Type, string Title, IReadOnlyList<BatchStep> Targets, IReadOnlyList<ProfileRegistryValue> RegistryValues, IReadOnlyList<string> Tiers);

/// <summary>
/// One approved line of a profile plan: Before is what the preview showed, Desired what the batch
/// writes.
/// </summary>
public sealed record ProfileChange(ProfileStep Step, BatchStep Target, string Before, string Desired);

/// <summary>
/// The machine a profile batch reads and writes. Read/Write work on single values; raw registry
/// values go through readers (which record a baseline) and baseline-guarded transactions.
/// </summary>
public interface IProfileBatchSource
{
    /// <summary>False when the process runs elevated.</summary>
    bool NonAdmin { get; }
    string Read(BatchStep target);
    /// <summary>Restore is true for writes that put a journaled earlier value back.</summary>
    void Write(BatchStep target, string state, bool restore);
    /// <summary>Ends what this process holds for a runtime value (e.g. a timer request).</summary>
    void Release(BatchStep target);
    IRegistryAccess Registry { get; }
    RegistrySubtreeReader CreateRegistryReader(RegistryHive hive, RegistryViewPreference view = RegistryViewPreference.Default);
    RegistrySubtreeReader CreateRegistryReader(RegistryHive hive, string path);
}

/// <summary>
/// The profile catalog: which service steps each tier holds, in the one order every batch uses.
/// </summary>
public static class ProfileKit
{
    public const string Safe = "Safe", Maximum = "Maximum", Minimal = "Minimal";
    /// <summary>GameDVR_Enabled, read from the root of the source's HKCU view.</summary>
    public const string HkcuGameDvrName = "GameDVR_Enabled";
    /// <summary>The state a runtime value has when nothing is held.</summary>
    public const string RuntimeIdle = "0";

    static byte[] Dword(uint value) => BitConverter.GetBytes(value);

    public static readonly IReadOnlyList<ProfileStep> Catalog =
    [
        new(typeof(GameModeService), "Tryb gry Windows (" + GameModeService.Location + ")", [BatchStep.GameMode],
            [new(RegistryHive.CurrentUser, null, HkcuGameDvrName, (int)RegistryValueKind.DWord, Dword(0))], [Safe, Maximum, Minimal]),
        new(typeof(PointerAccelerationService), "Akceleracja wskaźnika myszy (" + PointerAccelerationService.Location + ")", [BatchStep.MouseAcceleration], [], [Safe, Maximum]),
        new(typeof(NetworkThrottlingService), "Ograniczanie sieci MMCSS (" + NetworkThrottlingService.Location + ")", [BatchStep.NetworkThrottling],
            [new(RegistryHive.LocalMachine, WindowsMediaServicesNetworkThrottlingService.ServiceKeyPath, WindowsMediaServicesNetworkThrottlingService.ValueName, (int)RegistryValueKind.DWord, Dword(WindowsMediaServicesNetworkThrottlingService.Disabled))], [Maximum]),
        new(typeof(VisualEffectsService), "Efekty wizualne (" + VisualEffectsService.Location + ")", [BatchStep.VisualEffects], [], [Safe]),
        new(typeof(SystemResponsivenessService), "Responsywność systemu MMCSS i zadanie Games (" + SystemResponsivenessService.Location + ")", [BatchStep.SystemResponsiveness, BatchStep.GamesTask], [], [Maximum]),
        // The profile's timer step holds the request while OptiControl runs and carries the SMT
        // mitigation value that goes with it; the timer-only investigation has no SMT part.
        new(typeof(TimerResolutionService), "Rozdzielczość timera", [BatchStep.TimerRunning, BatchStep.SmtMitigation], [], [Maximum]),
        new(typeof(GpuSchedulingService), "Sprzętowe planowanie GPU (" + GpuSchedulingService.Location + ")", [BatchStep.GpuScheduling], [], [Maximum]),
        new(typeof(TimerInvestigationService), "Diagnoza timera", [BatchStep.TimerReference], [], [Minimal]),
    ];

    /// <summary>
    /// The steps of one tier or a hybrid of several, each once and in catalog order.
    /// </summary>
    public static List<ProfileStep> StepsFor(params string[] tiers)
    {
        if (tiers.Length == 0 || tiers.Any(tier => !Catalog.Any(step => step.Tiers.Contains(tier))))
            throw new ArgumentException("Nieznany poziom profilu: " + string.Join(", ", tiers));
        return Catalog.Where(step => step.Tiers.Any(tier => tiers.Contains(tier))).ToList();
    }

    public static ProfileStep Step(Type service) => Catalog.Single(step => step.Type == service);

    public static ProfileTargetKind KindOf(BatchStep target) => target switch
    {
        BatchStep.TimerRunning => ProfileTargetKind.Runtime,
        BatchStep.TimerReference => ProfileTargetKind.Reference,
        _ => ProfileTargetKind.Durable,
    };
}
