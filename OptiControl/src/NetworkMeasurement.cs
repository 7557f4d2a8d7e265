using System.Net;
using System.Net.NetworkInformation;

namespace OptiControl;

/// <summary>
/// Result of one ICMP series: every probe in order (null = no answer), the mean, the jitter (mean
/// difference of consecutive answers) and the 95th percentile of the answers, all in ms.
/// </summary>
public sealed record PingSummary(string Host, IReadOnlyList<double?> Samples)
{
    private double[] Answers => Samples.Where(s => s.HasValue).Select(s => s!.Value).ToArray();
    public int Successful => Answers.Length;
    public double AverageMs => Successful == 0 ? 0 : Answers.Average();
    public double MinMs => Successful == 0 ? 0 : Answers.Min();
    public double MaxMs => Successful == 0 ? 0 : Answers.Max();
    /// <summary>Mean absolute difference of neighbouring answers; 0 with fewer than two answers.</summary>
    public double JitterMs
    {
        get
        {
            var answers = Answers;
            if (answers.Length < 2) return 0;
            double sum = 0;
            for (int i = 1; i < answers.Length; i++) sum += Math.Abs(answers[i] - answers[i - 1]);
            return sum / (answers.Length - 1);
        }
    }
    /// <summary>Nearest-rank 95th percentile: with 8 answers it is the 8th (highest) one.</summary>
    public double P95Ms
    {
        get
        {
            var answers = Answers.OrderBy(a => a).ToArray();
            if (answers.Length == 0) return 0;
            return answers[Math.Max(0, (int)Math.Ceiling(answers.Length * 0.95) - 1)];
        }
    }
}

/// <summary>
/// ICMP echo series to a host the user typed (System.Net.NetworkInformation.Ping). Nothing is sent
/// anywhere else; a blocked or unreachable host gives probes without an answer, not an error.
/// </summary>
public static class NetworkMeasurement
{
    private const int Probes = 8;
    private const int TimeoutMs = 1000;
    private const int PauseMs = 250;

    /// <summary>
    /// Accepts an IP address or a host name only: no scheme, port, path or cfx.re/join link.
    /// </summary>
    public static string NormalizeHost(string text)
    {
        var host = (text ?? "").Trim();
        if (host.Length == 0) throw new ArgumentException("Podaj IP lub nazwę hosta serwera.");
        if (IPAddress.TryParse(host, out var address) && address.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork or System.Net.Sockets.AddressFamily.InterNetworkV6)
            return address.ToString();
        // A host name goes through the same rules as the DNS benchmark domains.
        try { return DnsBenchmark.NormalizeDomain(host); }
        catch (ArgumentException) { throw new ArgumentException("Podaj IP lub nazwę hosta bez protokołu, portu i ścieżki (np. bez cfx.re/join/…)."); }
    }

    /// <summary>
    /// Sends eight echo requests, 1 s timeout each, 250 ms apart. progress gets the probe number
    /// (1–8) and its round-trip time, or null when no answer came; it runs on the caller's
    /// context, so a page can update its controls from it.
    /// </summary>
    public static async Task<PingSummary> MeasurePingAsync(string host, Action<int, double?>? progress = null, CancellationToken token = default)
    {
        var target = NormalizeHost(host);
        var samples = new List<double?>();
        using var ping = new Ping();
        for (int i = 1; i <= Probes; i++)
        {
            token.ThrowIfCancellationRequested();
            double? value = null;
            try
            {
                var reply = await ping.SendPingAsync(target, TimeoutMs);
                if (reply.Status == IPStatus.Success) value = reply.RoundtripTime;
            }
            // A name that does not resolve or a refused socket ends the series with that reason.
            catch (PingException error) when (i == 1) { throw new IOException("Nie wysłano ICMP do " + target + ": " + (error.InnerException?.Message ?? error.Message), error); }
            catch (PingException) { }
            samples.Add(value);
            progress?.Invoke(i, value);
            if (i < Probes) await Task.Delay(PauseMs, token);
        }
        return new PingSummary(target, samples);
    }
}
