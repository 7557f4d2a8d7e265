/*
 * Takes byte-counter snapshots of one network adapter with a monotonic timestamp, and turns two
 * snapshots into download and upload rates in megabits per second.
 */
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace OptiControl;

public sealed class AdapterSample
{
    public string Id { get; set; } = "";
    public long Received { get; set; }
    public long Sent { get; set; }
    public long LinkBitsPerSecond { get; set; }
    public double Seconds { get; set; }

    public static AdapterSample Read(string id)
    {
        // Throws when no adapter has the id or the adapter is not up, so callers get no sample
        // from an unusable link.
        var item = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("Karta zniknęła. Odśwież listę kart.");
        if (item.OperationalStatus != OperationalStatus.Up)
            throw new IOException("Karta jest rozłączona.");
        var stats = item.GetIPStatistics();
        return new AdapterSample
        {
            Id = item.Id, Received = stats.BytesReceived, Sent = stats.BytesSent,
            LinkBitsPerSecond = item.Speed, Seconds = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency
        };
    }
}

public sealed class AdapterRate
{
    public double DownloadMbps { get; init; }
    public double UploadMbps { get; init; }

    public static AdapterRate? Between(AdapterSample? before, AdapterSample now)
    {
        // Returns null for a different adapter, no elapsed time, or counters that went backwards,
        // such as after a reset.
        if (before == null || !before.Id.Equals(now.Id, StringComparison.OrdinalIgnoreCase)
            || now.Seconds <= before.Seconds
            || before.Received < 0 || before.Sent < 0
            || now.Received < before.Received || now.Sent < before.Sent) return null;
        // Example: 2 s apart and 2,500,000 more bytes received gives perByte = 8/2/1e6 = 4e-6, so
        // DownloadMbps is 10.
        var perByte = 8d / (now.Seconds - before.Seconds) / 1e6;
        return new AdapterRate
        {
            DownloadMbps = (now.Received - before.Received) * perByte,
            UploadMbps = (now.Sent - before.Sent) * perByte
        };
    }
}
