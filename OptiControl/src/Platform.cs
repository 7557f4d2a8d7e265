using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Principal;

namespace OptiControl;

/// <summary>
/// Host facts and services of this Windows session: elevation, the process timer lease, system
/// tools, and the factory that rebuilds a change target from a History record.
/// </summary>
public static class Platform
{
    /// <summary>
    /// Kind → factory taking the record's Target. Every kind that History may hold must be listed
    /// here, otherwise its records can only be shown, not undone.
    /// </summary>
    static readonly ConcurrentDictionary<string, Func<string, IChangeTarget>> targets = new(StringComparer.Ordinal)
    {
        ["power"] = _ => new PowerTarget(),
        ["power-timeout"] = id => new PowerTimeoutTarget(id),
        ["power-scheme"] = id => new PowerSchemeTarget(id),
        ["power-plan-copy"] = id => new PowerPlanCopyTarget(id),
        ["power-mode"] = id => new PowerModeTarget(id),
        ["mouse"] = _ => new MouseTarget(),
        ["mouse-curve"] = _ => new MouseCurveTarget(),
        ["keyboard-repeat"] = _ => new KeyboardRepeatTarget(),
        ["keyboard-access"] = _ => new KeyboardAccessTarget(),
        ["keyboard-response"] = _ => new KeyboardResponseTarget(),
        ["timer-lease"] = id => new TimerLeaseTarget(TimerService, id),
        ["user-setting"] = id => new UserSettingTarget(id),
        ["machine-setting"] = id => new MachineSettingTarget(id),
        ["windows-service"] = id => new WindowsServiceTarget(id),
        ["updates-pause"] = _ => new WindowsUpdatePauseTarget(),
        ["mmcss-games"] = _ => new MmcssGamesTarget(),
        ["memory-compression"] = _ => new MemoryCompressionTarget(),
        ["cleanup-move"] = CleanupMoveTarget.FromIdentity,
        ["gpu-setting"] = id => new GpuSettingTarget(id),
        ["graphics-pref"] = id => new GraphicsPreferenceTarget(id),
        ["display-mode"] = id => new DisplayModeTarget(id),
        ["desktop-color"] = _ => new DesktopColorTarget(),
        ["dns"] = id => new DnsTarget(id),
        ["classic-context-menu"] = _ => new ClassicContextMenuTarget(),
        ["ifeo-priority"] = id => new IfeoPriorityTarget(id),
        ["bcd-setting"] = id => new BcdSettingTarget(id),
        ["netsh-tcp"] = id => new NetshTcpGlobalTarget(id),
        ["affinity"] = id => new AffinityTarget(id),
        ["app-tweak"] = id => new AppTweakTarget(id),
        ["app-startup"] = _ => new ApplicationStartupTarget(),
        ["startup-item"] = id => new StartupItemTarget(id),
        ["startup-run"] = id => new StartupRegistrationTarget(id),
        ["priority"] = id => new PriorityTarget(id),
        ["power-throttling"] = id => new PowerThrottlingTarget(id),
        ["registry-value"] = RegistryValueTarget.FromIdentity,
        ["desktop-visibility"] = id => new DesktopVisibilityTarget(id, new NativeDesktopVisibilityApi()),
    };

    /// <summary>
    /// Replaces the factory of one kind; the self-tests use it for kinds of their own.
    /// </summary>
    public static void RegisterTarget(string kind, Func<string, IChangeTarget> factory) => targets[kind] = factory;

    /// <summary>
    /// A kind without a factory gives an UnknownTarget, which refuses every read and write, so an
    /// unknown History entry fails on its own instead of stopping a whole restore pass.
    /// </summary>
    public static IChangeTarget TargetFor(ChangeRecord record) =>
        targets.TryGetValue(record.Kind, out var factory) ? factory(record.Target) : new UnknownTarget(record.Target, record.Kind);

    /// <summary>Whether this process runs with the Administrators group enabled (elevated).</summary>
    public static bool IsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>The single timer-resolution lease of this process; released on dispose at exit.</summary>
    public static TimerLease TimerService { get; } = new(new NativeTimerApi());

    /// <summary>
    /// Runs System32\netsh.exe with the given arguments; a non-zero exit code throws with the
    /// tool's own output.
    /// </summary>
    public static string RunNetsh(string[] arguments) =>
        Maintenance.Run(Path.Combine(Environment.SystemDirectory, "netsh.exe"), arguments, 15).GetAwaiter().GetResult();

    /// <summary>
    /// Opens a Windows tool from System32 by its file name, so a same-named file elsewhere on PATH
    /// is not the one started.
    /// </summary>
    public static void OpenExecutable(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, file), arguments) { UseShellExecute = true });
    }
}

/// <summary>
/// Stands for a History entry whose kind this version does not know: it can be listed, but any
/// read or write is refused.
/// </summary>
public sealed class UnknownTarget(string target, string kind = "") : IChangeTarget
{
    public string Kind => kind;
    public string Target => target;
    public string Title => "Nieznany rodzaj zmiany" + (kind.Length > 0 ? ": " + kind : "");
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    InvalidOperationException Refused() => new("Ta wersja OptiControl nie obsługuje zmian rodzaju „" + kind + "”. Nie odczytano ani nie zapisano ustawienia.");
    public string Read() => throw Refused();
    public void Write(string state) => throw Refused();
    public void Validate(string state) => throw Refused();
    public bool Equivalent(string a, string b) => a == b;
}
