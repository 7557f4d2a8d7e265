using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// The app's own startup rows: the wizard game-session row and the full-screen game detector,
/// their commands, what maintenance they need, and durable markers for rows that lost liveness.
/// </summary>
public static class StartupService
{
    public const string WizardGameSessionsName = "OptiControl Wizard";
    public const string FullScreenGamesAssistantName = "OptiControl";
    /// <summary>Added to an app command staged by maintenance, so a start through it can be told apart.</summary>
    public const string GateArgument = "--optical-startup";
    const string PendingKey = @"Software\OptiControl\StartupPending";

    public enum State { Active, LivenessLost, Recovery, Removed }

    static string wizardCommand = CommandLine.Quote(Path.Combine(AppContext.BaseDirectory, "OptiControl.exe")) + " " + StartupMetadata.WizardCommand.Argument;
    /// <summary>
    /// The command the wizard row is maintained with: this installation's executable until an
    /// existing wizard row is adopted for maintenance, then that row's executable.
    /// </summary>
    public static string WizardCommand { get => wizardCommand; internal set => wizardCommand = value; }

    /// <summary>
    /// The detector row stays enabled when the user chose it or while the detector itself is on,
    /// and as long as one of its maintenance tasks (System32 or user) is kept.
    /// </summary>
    public static bool DesiredEnabled(AppSettings settings, bool detectorEnabled, bool system32Task, bool userTask = true) =>
        (settings.Startup.RunGameDetectorAtStartup || detectorEnabled) && (system32Task || userTask);

    /// <summary>The maintenance state of the startup choices; a change of it means the tasks must be redone.</summary>
    public static string MaintenanceFingerprint(AppSettings settings) =>
        $"detector={settings.Startup.RunGameDetectorAtStartup};system32={settings.Startup.RunGameDetectorAtStartup};unregister={settings.HasModule(SettingsStore.AutomaticUnregisterModule)};";

    /// <summary>Durable markers (registry, current user) of rows that need a retried restore.</summary>
    public static IReadOnlyDictionary<string, string> ReadPending()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PendingKey);
        return key is null ? new Dictionary<string, string>()
            : key.GetValueNames().ToDictionary(name => name, name => key.GetValue(name) as string ?? "", StringComparer.Ordinal);
    }

    public static void RecordPending(string name, string detail)
    {
        using var key = Registry.CurrentUser.CreateSubKey(PendingKey) ?? throw new IOException("Nie można zapisać znacznika autostartu.");
        key.SetValue(name, detail, RegistryValueKind.String);
    }

    public static void ClearPending(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(PendingKey, true);
        key?.DeleteValue(name, false);
    }

    /// <summary>Row status for the list: the registration state, and a retry hint while a restore is owed.</summary>
    public static string DisplayStatus(InstalledStartup row, State state, bool registered, bool damaged)
    {
        var text = damaged ? "Uszkodzony" : registered ? "Zarejestrowany" : "Brak wpisu";
        return state is State.LivenessLost or State.Recovery ? text + "; ponów restore" : text;
    }

    public static class Command
    {
        /// <summary>
        /// Rebuilds a command: the executable quoted, its arguments kept except the removed ones,
        /// and the appended argument last (once).
        /// </summary>
        public static string Split(IReadOnlyCollection<string> remove, string command, string append)
        {
            var (exe, args) = CommandLine.Split(command);
            var kept = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(arg => !remove.Contains(arg, StringComparer.OrdinalIgnoreCase) && !string.Equals(arg, append, StringComparison.OrdinalIgnoreCase));
            return string.Join(" ", new[] { CommandLine.Quote(exe) }.Concat(kept).Concat(string.IsNullOrEmpty(append) ? [] : new[] { append }));
        }
    }
}
