/*
 * Queries nvidia-smi for the columns in Fields and turns each output line into one GPU record;
 * ReadAsync runs the query and filters the lines, while Parse maps columns by position.
 */
using System.Globalization;
using System.Linq;

namespace OptiControl;

/// <summary>
/// Odczyt GPU przez <c>nvidia-smi</c>.
/// </summary>
public sealed record GpuSensors(
    string Name, int CoreMhz, int MemoryMhz, int LoadPercent, int TemperatureC,
    double PowerW, double PowerLimitW, int? FanPercent,
    double VramUsedGb, double VramTotalGb, string Driver)
{
    /// <summary>
    /// Parse reads these eleven columns by index, so reordering or adding one shifts every index.
    /// </summary>
    public const string Fields =
        "name,clocks.gr,clocks.mem,utilization.gpu,temperature.gpu," +
        "power.draw,power.limit,fan.speed,memory.used,memory.total,driver_version";

    public static GpuSensors? Parse(string line)
    {
        var c = line.Split(',').Select(s => s.Trim()).ToArray();
        static double D(string s) => double.TryParse(s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : 0;
        static int I(string s) => (int)Math.Round(D(s));

        // A line with fewer than eleven fields or an empty name yields null.
        if (c.Length < 11 || c[0].Length == 0) return null;
        return new GpuSensors(
            c[0], I(c[1]), I(c[2]), I(c[3]), I(c[4]),
            // Moc pokazywana z dokładnością do 0,1 W.
            Math.Round(D(c[5]), 1), Math.Round(D(c[6])),
            // „[Not Supported]" na laptopie bez wentylatora GPU → null, nie 0 %.
            double.TryParse(c[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (int)Math.Round(f) : null,
            // VRAM w GB z 1 miejscem po przecinku.
            Math.Round(D(c[8]) / 1024, 1), Math.Round(D(c[9]) / 1024, 1), c[10]);
    }

    public static async Task<IReadOnlyList<GpuSensors>> ReadAsync(CancellationToken token)
    {
        var output = await Maintenance.NvidiaQuery(Fields, token).ConfigureAwait(false);
        // Trim removes a trailing carriage return, and null results are dropped, so empty output
        // gives an empty list.
        return output.Split('\n').Select(l => Parse(l.Trim()))
                     .Where(s => s is not null).Cast<GpuSensors>().ToList();
    }
}
