/*
 * Holds a fixed table of risk records for the wizard options and exposes it as a lookup keyed by
 * option id. The table is built once when the type initializes: Items supplies the records,
 * Options indexes them by Id, and Get and LabelLine both read through Options. An unknown id
 * raises an ArgumentException instead of returning null. LabelLine passes each of the record's
 * Labels through UiText.Translate and joins the results with " · ".
 */
namespace OptiControl;

/// <summary>
/// What each wizard option changes and what it risks: risk level, administrator need, restart or
/// sign-out, whether it touches the game process, and the History targets ("kind/target", with
/// "*" as a suffix wildcard) its plan writes. One entry per WizardCatalog option.
/// </summary>
public static class TweakCatalog
{
    static readonly TweakInfo[] Items =
    [
        new("cleanup-temp", TweakRisk.Low, false, TweakRestart.None, false, ["cleanup-move/*"]),
        new("memory-compression", TweakRisk.Medium, true, TweakRestart.None, false, ["memory-compression/system"]),
        new("network-mmcss", TweakRisk.Medium, true, TweakRestart.Reboot, false, ["machine-setting/network-throttling"]),
        new("gpu-performance", TweakRisk.Medium, false, TweakRestart.None, false, ["gpu-setting/*"]),
        new("game-mode", TweakRisk.Low, false, TweakRestart.None, false, ["user-setting/game-mode"]),
        new("diagtrack", TweakRisk.Medium, true, TweakRestart.None, false, ["windows-service/DiagTrack"]),
        new("search-sysmain", TweakRisk.Medium, true, TweakRestart.None, false, ["windows-service/WSearch", "windows-service/SysMain"]),
        new("updates-pause", TweakRisk.Medium, true, TweakRestart.None, false, ["updates-pause/system"]),
        new("delivery-p2p", TweakRisk.Low, true, TweakRestart.None, false, ["machine-setting/delivery-optimization-p2p"]),
        new("hags", TweakRisk.Medium, true, TweakRestart.Reboot, false, ["machine-setting/hags"]),
        new("transparency", TweakRisk.Low, false, TweakRestart.None, false, ["user-setting/taskbar-transparency"]),
        new("game-dvr", TweakRisk.Low, false, TweakRestart.None, false, ["user-setting/background-capture", "user-setting/app-capture", "user-setting/gameconfig-dvr"]),
        new("power", TweakRisk.Low, false, TweakRestart.None, false, ["power/active-scheme"]),
        new("core-parking", TweakRisk.Medium, false, TweakRestart.None, false, ["power-timeout/*:core-parking"]),
        new("min-cpu-state", TweakRisk.Medium, false, TweakRestart.None, false, ["power-timeout/*:min-cpu-state"]),
        new("usb-suspend", TweakRisk.Low, false, TweakRestart.None, false, ["power-timeout/*:usb-suspend"]),
        new("fast-startup", TweakRisk.Low, true, TweakRestart.None, false, ["machine-setting/fast-startup"]),

        new("hide-desktop", TweakRisk.Low, false, TweakRestart.None, false, ["desktop-visibility/*"]),
        new("cpu-affinity", TweakRisk.High, false, TweakRestart.None, true, ["affinity/*"]),
        new("game-qos", TweakRisk.Low, false, TweakRestart.None, true, ["power-throttling/*"]),
        new("timer", TweakRisk.Low, false, TweakRestart.None, false, ["timer-lease/*"]),
        // Modifiers of other session options: they write nothing of their own.
        new("timer-exclusions", TweakRisk.Low, false, TweakRestart.None, false, []),
        new("fullscreen-games", TweakRisk.Medium, false, TweakRestart.None, true, []),
        new("auto-games", TweakRisk.Low, false, TweakRestart.None, true, ["priority/*"]),
        new("fivem-session", TweakRisk.Low, false, TweakRestart.None, true, ["priority/*"]),
        new("background-cores", TweakRisk.Medium, false, TweakRestart.None, false, ["affinity/*"]),
        new("background-priority", TweakRisk.Medium, false, TweakRestart.None, false, ["priority/*"]),
        new("background-apps", TweakRisk.Medium, false, TweakRestart.SignOut, false, ["user-setting/background-apps-global"]),
        new("priority-separation", TweakRisk.Medium, true, TweakRestart.None, false, ["machine-setting/win32-priority-separation"]),
        new("mmcss", TweakRisk.Medium, true, TweakRestart.Reboot, false, ["mmcss-games/tasks-games", "machine-setting/system-responsiveness"]),
        new("disable-paging", TweakRisk.High, true, TweakRestart.Reboot, false, ["machine-setting/disable-paging-executive"]),

        new("mouse-no-accel", TweakRisk.Low, false, TweakRestart.None, false, ["mouse/current-user"]),
        new("mouse-linear", TweakRisk.Medium, false, TweakRestart.SignOut, false, ["mouse-curve/smooth-mouse-curves"]),
        new("mouse-usb", TweakRisk.Low, false, TweakRestart.None, false, ["power-timeout/*:usb-suspend"]),
        new("mouse-sensitivity", TweakRisk.Low, false, TweakRestart.None, false, ["mouse/current-user"]),
        new("keyboard-repeat", TweakRisk.Low, false, TweakRestart.None, false, ["keyboard-repeat/current-user"]),
        new("keyboard-access", TweakRisk.Low, false, TweakRestart.None, false, ["keyboard-access/current-user"]),
        new("keyboard-response", TweakRisk.High, false, TweakRestart.SignOut, false, ["keyboard-response/current-user"]),
        new("input-timer", TweakRisk.Low, false, TweakRestart.None, false, ["timer-lease/*"]),
        new("queue-mouse", TweakRisk.Medium, true, TweakRestart.Reboot, false, ["machine-setting/mouse-queue-size"]),
        new("queue-keyboard", TweakRisk.Medium, true, TweakRestart.Reboot, false, ["machine-setting/keyboard-queue-size"]),
    ];

    /// <summary>
    /// Keep this declared after Items. Static initializers run in textual order, so if it were
    /// placed earlier it would read a null Items. The lookup is Ordinal, so ids are case-sensitive:
    /// "Timer" does not find "timer".
    /// </summary>
    public static IReadOnlyDictionary<string, TweakInfo> Options { get; } = Items.ToDictionary(i => i.Id, StringComparer.Ordinal);

    /// <summary>
    /// Throws instead of returning a default, so an option with no record fails when it is first
    /// looked up. For example, Get("cleanup-temp") returns the Low-risk record that needs no
    /// administrator, while an id absent from Items throws with that id in the message.
    /// </summary>
    public static TweakInfo Get(string id) =>
        Options.TryGetValue(id, out var info) ? info : throw new ArgumentException("Brak opisu ryzyka opcji: " + id);

    /// <summary>The option's labels in the current language, on one line.</summary>
    public static string LabelLine(string id) => string.Join(" · ", Get(id).Labels.Select(UiText.Translate));
}
