using System.Net.NetworkInformation;

namespace OptiControl;

/// <summary>
/// ICMP echo test of one host the user typed: eight pings, RTT min / average / max and jitter
/// (the mean difference between consecutive answered packets). Only the given host is asked;
/// nothing is sent before the user starts the test.
/// </summary>
public static class NetworkProbe
{
    public const int Count = 8;
    private const int TimeoutMs = 1000;
    private const int IntervalMs = 250;

    /// <summary>The eight samples of one test; a lost packet is null.</summary>
    public sealed record Result(string Host, IReadOnlyList<double?> Samples, string Error = "")
    {
        private double[] Answered => Samples.Where(s => s.HasValue).Select(s => s!.Value).ToArray();
        public int Received => Answered.Length;
        public double? Min => Received == 0 ? null : Answered.Min();
        public double? Average => Received == 0 ? null : Answered.Average();
        public double? Max => Received == 0 ? null : Answered.Max();

        /// <summary>Mean absolute difference of consecutive answered RTTs; needs two answers.</summary>
        public double? Jitter
        {
            get
            {
                var answered = Answered;
                if (answered.Length < 2) return null;
                double sum = 0;
                for (int i = 1; i < answered.Length; i++) sum += Math.Abs(answered[i] - answered[i - 1]);
                return sum / (answered.Length - 1);
            }
        }

        public override string ToString()
        {
            if (Error.Length > 0) return UiText.Translate("Nie wykonano pomiaru: ") + Error;
            var text = $"{Host} · " + UiText.Translate("odebrano") + $" {Received}/{Samples.Count}";
            if (Received == 0) return text + " · " + UiText.Translate("brak odpowiedzi");
            text += $" · RTT min/śr./max {Min:F1} / {Average:F1} / {Max:F1} ms";
            return Jitter is { } jitter ? text + $" · jitter {jitter:F1} ms" : text;
        }
    }

    /// <summary>
    /// An IP address or a host name, without a port, path or scheme; anything else is refused
    /// before a packet is sent.
    /// </summary>
    public static string Validate(string host)
    {
        host = (host ?? "").Trim();
        if (host.Length == 0 || Uri.CheckHostName(host) == UriHostNameType.Unknown)
            throw new ArgumentException(UiText.Translate("Podaj adres IP albo nazwę hosta, bez portu i ścieżki."));
        return host;
    }

    /// <summary>
    /// Blocking test for a worker thread. Failures (a refused name, no route) come back in the
    /// result's Error and summary instead of an exception.
    /// </summary>
    public static Result Measure(string host, out string summary)
    {
        Result result;
        try
        {
            host = Validate(host);
            var samples = new List<double?>();
            using var ping = new Ping();
            for (int i = 0; i < Count; i++)
            {
                if (i > 0) Thread.Sleep(IntervalMs);
                samples.Add(Sample(ping.Send(host, TimeoutMs)));
            }
            result = new Result(host, samples);
        }
        catch (Exception error) when (error is ArgumentException or PingException or InvalidOperationException)
        {
            result = new Result(host, [], (error.InnerException ?? error).Message);
        }
        summary = result.ToString();
        return result;
    }

    /// <summary>
    /// Runs the test and returns its summary. progress receives the number of each probe (1–8)
    /// and its RTT, null for a lost packet. An invalid host throws ArgumentException; cancelling
    /// stops the probe in flight.
    /// </summary>
    public static async Task<string> Measure(string host, Action<int, double?>? progress = null, CancellationToken token = default)
    {
        host = Validate(host);
        var samples = new List<double?>();
        using var ping = new Ping();
        using (token.Register(ping.SendAsyncCancel))
        {
            for (int i = 0; i < Count; i++)
            {
                token.ThrowIfCancellationRequested();
                if (i > 0) await Task.Delay(IntervalMs, token).ConfigureAwait(false);
                double? value;
                try { value = Sample(await ping.SendPingAsync(host, TimeoutMs).ConfigureAwait(false)); }
                catch (PingException error) when (!token.IsCancellationRequested)
                {
                    // A name that cannot be resolved fails every probe the same way.
                    throw new InvalidOperationException((error.InnerException ?? error).Message, error);
                }
                token.ThrowIfCancellationRequested();
                samples.Add(value);
                progress?.Invoke(i + 1, value);
            }
        }
        return new Result(host, samples).ToString();
    }

    private static double? Sample(PingReply reply) =>
        reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
}
