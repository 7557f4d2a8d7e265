using System.Globalization;

namespace OptiControl;

/// <summary>
/// Live FPS of the overlay, fed with PresentMon's MsBetweenPresents one frame at a time. Keeps the
/// newest 1000 frame times; FPS is the number of frames in the newest second, and the 1% low is
/// 1000 divided by the mean of the slowest ceil(1%) of the kept frame times.
/// </summary>
public sealed class FpsLiveStats
{
    private const int Capacity = 1000;
    // A frame time above one second is a pause or a loading screen, not a rendered frame.
    private const double LongestFrameMs = 1000;
    private readonly object gate = new();
    private readonly Queue<double> frames = new();

    /// <summary>Index of the MsBetweenPresents column in a PresentMon CSV header, or -1.</summary>
    public static int ColumnIndex(string header) =>
        FpsCapture.CsvFields(header.TrimStart('\uFEFF')).FindIndex(x => x.Trim().Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads the frame time of one CSV row from the given column.</summary>
    public static bool TryFrameTime(string line, int column, out double ms)
    {
        ms = 0;
        if (column < 0) return false;
        List<string> fields;
        try { fields = FpsCapture.CsvFields(line); }
        catch (InvalidDataException) { return false; }
        return column < fields.Count && double.TryParse(fields[column], NumberStyles.Float, CultureInfo.InvariantCulture, out ms);
    }

    /// <summary>Negative, zero, non-finite and over-a-second frame times are ignored.</summary>
    public void Add(double ms)
    {
        if (!double.IsFinite(ms) || ms <= 0 || ms > LongestFrameMs) return;
        lock (gate)
        {
            frames.Enqueue(ms);
            if (frames.Count > Capacity) frames.Dequeue();
        }
    }

    public (double Fps, double LowFps) Snapshot()
    {
        double[] kept;
        lock (gate) kept = frames.ToArray();
        if (kept.Length == 0) return (0, 0);
        // Frames counted back from the newest until their times add up to one second.
        double elapsed = 0; int fps = 0;
        for (int i = kept.Length - 1; i >= 0 && elapsed + kept[i] <= 1000; i--) { elapsed += kept[i]; fps++; }
        Array.Sort(kept);
        int slowest = (int)Math.Ceiling(kept.Length * 0.01);
        double mean = kept.Skip(kept.Length - slowest).Average();
        return (fps, 1000 / mean);
    }
}
