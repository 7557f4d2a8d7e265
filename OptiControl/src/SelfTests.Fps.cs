namespace OptiControl;

internal static partial class SelfTests
{
    // A valid result that matches the comparison tests' baseline except for its CSV, so each
    // changed copy is refused for the one field the test changes and not as the same measurement.
    private static FpsResult FpsFixture() => new()
    {
        Process = "game", Scenario = "training", Configuration = "before", Csv = Guid.NewGuid().ToString("N") + ".csv",
        Frames = 6000, DurationSeconds = 60, AverageFps = 100, Low1Percent = 50, P99Ms = 20
    };
}
