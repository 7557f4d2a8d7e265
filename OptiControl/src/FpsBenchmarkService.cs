namespace OptiControl;

/// <summary>A game tracked across benchmark runs: its id, process name and install folder.</summary>
public sealed record TrackedGame(int Id, string ProcessName, string Folder)
{
    public string DisplayName => UniversalGameDetector.KnownGames.TryGetValue(ProcessName, out var name) ? name : ProcessName;
    /// <summary>Experiment identity of one run, e.g. "Counter-Strike 2 [777001.cs2|uruchomienie 1]".</summary>
    public string WithRun(int run) => run < 1 ? throw new ArgumentOutOfRangeException(nameof(run)) : $"{DisplayName} [{Id}.{ProcessName}|uruchomienie {run}]";
}

/// <summary>Judges a before/after FPS comparison of the same game.</summary>
public static class FpsBenchmarkService
{
    /// <summary>The run must reach at least 85 % of the reference (at most a 15 % shortfall).</summary>
    public const double RequiredRatio = 0.85;

    /// <summary>"Spełniony" when measured reaches 85 % of reference, "Nie spełniony" below it, "Nie wykryto" without a usable reference.</summary>
    public static string Assessment(double measured, double reference)
    {
        if (!(reference > 0) || double.IsNaN(measured) || double.IsInfinity(measured) || double.IsInfinity(reference)) return "Nie wykryto";
        return measured / reference >= RequiredRatio - 1e-12 ? "Spełniony" : "Nie spełniony";
    }

    /// <summary>Runs on another graphics card or driver are not comparable, whatever the numbers say.</summary>
    public static string Assessment(double measured, double reference,
        (string adapter, string driver, int cardVendor, int driverVendor) before, (string adapter, string driver, int cardVendor, int driverVendor) after)
    {
        if (!string.Equals(before.adapter, after.adapter, StringComparison.OrdinalIgnoreCase) || before.cardVendor != after.cardVendor)
            return "Nieporównywalne — zmieniła się karta graficzna";
        if (!string.Equals(before.driver, after.driver, StringComparison.Ordinal) || before.driverVendor != after.driverVendor)
            return "Nieporównywalne — zmienił się sterownik";
        return Assessment(measured, reference);
    }
}
