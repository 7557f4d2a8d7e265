namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>The fixed clock of the crash cases (2026-11-08 12:00 UTC).</summary>
    private static readonly CrashFixtureClock Clock = new();

    /// <summary>Reads crash evidence from the fixture source through the real diagnostics.</summary>
    private static CrashReport Crash(CrashFixtureSource source, int days) => ReadCrashes(Clock, source, days);

    /// <summary>A new empty folder for one native dump-inventory case.</summary>
    private static string CrashDir(string name) => TempDirectory("crash-" + name);

    /// <summary>
    /// One kept crash event of the given log (41 for System, 1000 for Application) with the given
    /// record id, time and description, from a neutral fixture provider.
    /// </summary>
    private static CrashEventRow CrashEvent(string log, long recordId, DateTimeOffset time, string description) =>
        new(log, log == "System" ? 41 : 1000, "fixture", time, recordId, description, false, false);

    private static CrashEventRow Event(string log, long recordId, DateTimeOffset time, string description) =>
        CrashEvent(log, recordId, time, description);
}
