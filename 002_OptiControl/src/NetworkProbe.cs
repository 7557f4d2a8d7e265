using System.Globalization;

namespace OptiControl;

/// <summary>The eight-probe ICMP test of the network pages, with a readable summary.</summary>
public static class NetworkProbe
{
    /// <summary>Runs the series and returns RTT min/mean/max, jitter, 95th percentile and answers.</summary>
    public static async Task<string> Measure(string host, Action<int, double?>? progress = null, CancellationToken token = default)
    {
        var summary = await NetworkMeasurement.MeasurePingAsync(host, progress, token).ConfigureAwait(false);
        return Describe(summary);
    }

    private static string Describe(PingSummary summary)
    {
        var culture = CultureInfo.InvariantCulture;
        if (summary.Successful == 0)
            return $"Host {summary.Host}: brak odpowiedzi ICMP (0/{summary.Samples.Count}). Host lub zapora może blokować ping — to nie jest pomiar opóźnienia w grze.";
        return $"Host {summary.Host} · odpowiedzi {summary.Successful}/{summary.Samples.Count}\r\n"
            + string.Format(culture, "RTT min {0:F1} ms · średnio {1:F1} ms · max {2:F1} ms\r\nJitter {3:F1} ms · 95. percentyl {4:F1} ms",
                summary.MinMs, summary.AverageMs, summary.MaxMs, summary.JitterMs, summary.P95Ms);
    }
}
