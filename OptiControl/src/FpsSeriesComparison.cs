namespace OptiControl;

/// <summary>Median and min–max spread of one metric over the runs of a series.</summary>
public sealed record FpsMetricRange(double Median, double Minimum, double Maximum)
{
    /// <summary>Needs at least one value; every value must be finite and above zero.</summary>
    public static FpsMetricRange Create(double[] values)
    {
        if (values is null || values.Length == 0 || values.Any(v => !double.IsFinite(v) || v <= 0))
            throw new ArgumentException("Zakres wymaga dodatnich, skończonych wartości.");
        var sorted = values.OrderBy(v => v).ToArray();
        var middle = sorted.Length / 2;
        // a + (b - a) / 2 neither overflows for two MaxValue entries nor underflows for two Epsilon ones.
        var median = sorted.Length % 2 == 1 ? sorted[middle] : sorted[middle - 1] + (sorted[middle] - sorted[middle - 1]) / 2;
        return new(median, sorted[0], sorted[sorted.Length - 1]);
    }
}

/// <summary>
/// One series of runs of the same game and scenario, each run with equal weight. Runs are kept as
/// copies, so the exported evidence does not change when the caller edits its objects.
/// </summary>
public sealed class FpsRunSummary
{
    public const int MaxRuns = 100;
    public FpsResult[] Runs { get; init; } = [];
    public string Process { get; init; } = "";
    public string Scenario { get; init; } = "";
    public FpsMetricRange Average { get; init; } = new(0, 0, 0);
    public FpsMetricRange Low1Percent { get; init; } = new(0, 0, 0);
    public FpsMetricRange P99Ms { get; init; } = new(0, 0, 0);
    public FpsMetricRange DurationSeconds { get; init; } = new(0, 0, 0);
    /// <summary>Set only when every run has 0.1% tail metrics.</summary>
    public FpsMetricRange? Low01Percent { get; init; }
    public FpsMetricRange? P999Ms { get; init; }

    public static FpsRunSummary Create(FpsResult[] runs)
    {
        if (runs is null || runs.Length is 0 or > MaxRuns) throw new ArgumentException("Seria wymaga od 1 do " + MaxRuns + " pomiarów.");
        foreach (var run in runs)
        {
            run.ValidateMetrics();
            if (!FpsHistory.ValidCsvName(run.Csv)) throw new ArgumentException("Pomiar bez poprawnej nazwy pliku CSV: " + run.Csv);
        }
        if (runs.Select(r => r.Csv).Distinct(StringComparer.OrdinalIgnoreCase).Count() != runs.Length) throw new ArgumentException("Ten sam pomiar wybrano w serii więcej niż raz.");
        var first = runs[0];
        if (runs.Any(r => string.IsNullOrWhiteSpace(r.Process) || string.IsNullOrWhiteSpace(r.Scenario)
                || !r.Process.Equals(first.Process, StringComparison.OrdinalIgnoreCase) || !r.Scenario.Equals(first.Scenario, StringComparison.OrdinalIgnoreCase)
                || r.MetricVersion != "present-intervals-v1"))
            throw new ArgumentException("Seria wymaga tej samej gry, opisu scenariusza i metody pomiaru. Starsze pomiary bez scenariusza powtórz.");
        var copies = runs.Select(r => Json.Decode<FpsResult>(Json.Encode(r))).ToArray();
        var tails = copies.All(r => r.Low01Percent is not null);
        return new()
        {
            Runs = copies, Process = first.Process, Scenario = first.Scenario,
            Average = FpsMetricRange.Create([.. copies.Select(r => r.AverageFps)]),
            Low1Percent = FpsMetricRange.Create([.. copies.Select(r => r.Low1Percent)]),
            P99Ms = FpsMetricRange.Create([.. copies.Select(r => r.P99Ms)]),
            DurationSeconds = FpsMetricRange.Create([.. copies.Select(r => r.DurationSeconds)]),
            Low01Percent = tails ? FpsMetricRange.Create([.. copies.Select(r => r.Low01Percent!.Value)]) : null,
            P999Ms = tails ? FpsMetricRange.Create([.. copies.Select(r => r.P999Ms!.Value)]) : null,
        };
    }
}

/// <summary>
/// Before/after comparison of two series: percent change of the per-run medians. Positive is
/// better for FPS, negative is better for P99 times.
/// </summary>
public sealed class FpsSeriesComparison
{
    public FpsRunSummary Before { get; init; } = new();
    public FpsRunSummary After { get; init; } = new();
    public double AveragePercent { get; init; }
    public double Low1Percent { get; init; }
    public double P99Percent { get; init; }
    /// <summary>Null unless every run on both sides has 0.1% tail metrics.</summary>
    public double? Low01Percent { get; init; }
    public double? P999Percent { get; init; }
    public string Warning { get; init; } = "";

    /// <summary>Percent change from <paramref name="before"/> to <paramref name="after"/>; both must be finite and above zero.</summary>
    public static double Delta(double before, double after)
    {
        if (!double.IsFinite(before) || !double.IsFinite(after) || before <= 0 || after <= 0)
            throw new ArgumentException("Porównanie wymaga dodatnich, skończonych wartości.");
        var delta = (after - before) / before * 100;
        if (!double.IsFinite(delta)) throw new ArgumentException("Różnica pomiarów jest poza zakresem liczb.");
        return delta;
    }

    public static FpsSeriesComparison Create(FpsResult[] before, FpsResult[] after)
    {
        var b = FpsRunSummary.Create(before);
        var a = FpsRunSummary.Create(after);
        if (!b.Process.Equals(a.Process, StringComparison.OrdinalIgnoreCase) || !b.Scenario.Equals(a.Scenario, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Porównanie wymaga tej samej gry i opisu scenariusza w obu seriach.");
        if (b.Runs.Any(x => a.Runs.Any(y => x.Csv.Equals(y.Csv, StringComparison.OrdinalIgnoreCase))))
            throw new ArgumentException("Ten sam pomiar nie może być jednocześnie w serii przed i po.");
        var tails = b.Low01Percent is not null && a.Low01Percent is not null;
        var warning = "";
        var all = b.Runs.Concat(a.Runs).ToArray();
        if (tails && all.Any(r => r.TailSampleCount < 10)) warning += "0,1% opiera się na mniej niż 10 odstępach w co najmniej jednym pomiarze. Wydłuż pomiar. ";
        if (b.Runs.Length < 3 || a.Runs.Length < 3) warning += "Mniej niż 3 pomiary w serii: wynik jest orientacyjny. ";
        if (b.Runs.Length != a.Runs.Length) warning += $"Serie mają różną liczbę pomiarów ({b.Runs.Length} przed / {a.Runs.Length} po). ";
        // Durations are held against the median of the before series: 54–66 s passes for 60 s.
        if (all.Any(r => r.DurationSeconds / b.DurationSeconds.Median is > 1.1 or < .9)) warning += "Czasy sesji różnią się o ponad 10%. ";
        if (b.Runs.Select(r => r.Configuration).Distinct(StringComparer.Ordinal).Count() > 1 || a.Runs.Select(r => r.Configuration).Distinct(StringComparer.Ordinal).Count() > 1)
            warning += "Opisy konfiguracji w jednej serii różnią się; sprawdź, czy przebiegi dotyczą tych samych ustawień. ";
        if (!tails) warning += "Brak porównania 0,1% low i P99,9: nie każdy pomiar ma te dane (krótki lub starszy pomiar). ";
        warning += "Mediana i zakres min–max opisują rozrzut przebiegów, nie przedział ufności. Powtórz tę samą scenę, rozdzielczość, limit FPS i rozgrzewkę.";
        return new()
        {
            Before = b, After = a,
            AveragePercent = Delta(b.Average.Median, a.Average.Median),
            Low1Percent = Delta(b.Low1Percent.Median, a.Low1Percent.Median),
            P99Percent = Delta(b.P99Ms.Median, a.P99Ms.Median),
            Low01Percent = tails ? Delta(b.Low01Percent!.Median, a.Low01Percent!.Median) : null,
            P999Percent = tails ? Delta(b.P999Ms!.Median, a.P999Ms!.Median) : null,
            Warning = warning,
        };
    }

    private static string Range(FpsMetricRange range, string format) =>
        range.Median.ToString(format) + " (" + range.Minimum.ToString(format) + "–" + range.Maximum.ToString(format) + ")";

    public override string ToString()
    {
        return $"""
{Before.Process} · {Before.Scenario}
Liczba sesji: {Before.Runs.Length} przed / {After.Runs.Length} po
Mediana (zakres min–max), przed → po
Średnie FPS: {Range(Before.Average, "F1")} → {Range(After.Average, "F1")} ({AveragePercent:+0.0;-0.0;0.0}%)
1% low: {Range(Before.Low1Percent, "F1")} → {Range(After.Low1Percent, "F1")} ({Low1Percent:+0.0;-0.0;0.0}%)
P99 [ms]: {Range(Before.P99Ms, "F2")} → {Range(After.P99Ms, "F2")} ({P99Percent:+0.0;-0.0;0.0}%; mniej = lepiej)
{(Low01Percent is null || Before.Low01Percent is null || After.Low01Percent is null || Before.P999Ms is null || After.P999Ms is null ? "0,1% low: brak pełnych danych w obu seriach" : $"0,1% low: {Range(Before.Low01Percent, "F1")} → {Range(After.Low01Percent, "F1")} ({Low01Percent:+0.0;-0.0;0.0}%) · P99,9 [ms]: {Range(Before.P999Ms, "F2")} → {Range(After.P999Ms, "F2")} ({P999Percent:+0.0;-0.0;0.0}%)")}
Czas: {Range(Before.DurationSeconds, "F1")} → {Range(After.DurationSeconds, "F1")} s

{Warning}
""".ReplaceLineEndings("\r\n");
    }
}
