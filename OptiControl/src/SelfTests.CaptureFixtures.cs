namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>A new empty folder under the temp directory, e.g. optictl-reports-&lt;guid&gt;.</summary>
    private static string TempDirectory(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
            "optictl-" + (name.Length > 0 ? name + "-" : "") + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// A valid 60-second summary of one game run taken <paramref name="minutes"/> after a fixed
    /// start, with its own CSV name so two runs never count as the same measurement.
    /// </summary>
    private static FpsResult Fps(string process, int minutes, double average, double low) => new()
    {
        Utc = new DateTime(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc).AddMinutes(minutes),
        Process = process, Scenario = "fixture-scene", Configuration = "fixture",
        Csv = FormattableString.Invariant($"{process}-{minutes}.csv"),
        Frames = (int)(average * 60), DurationSeconds = 60, AverageFps = average, Low1Percent = low, P99Ms = 1000 / low,
    };
}
