namespace OptiControl;

/// <summary>What the FPS folder holds: valid summaries newest first, and counts of what was left out.</summary>
public sealed record FpsHistoryReport(FpsResult[] Results, int Rejected, int MissingRawCsv, bool Truncated);

/// <summary>Reads the JSON summaries that FpsCapture writes beside each raw PresentMon CSV.</summary>
public static class FpsHistory
{
    /// <summary>A summary larger than 256 KiB is not one of ours and is rejected unread.</summary>
    private const long MaxSummaryBytes = 256 * 1024;

    /// <summary>A bare file name ending in .csv: no folder, drive, wildcard or control character.</summary>
    public static bool ValidCsvName(string? name) =>
        name is { Length: > 4 and <= 255 } && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) &&
        name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) < 0 && !name.Any(char.IsControl);

    /// <summary>
    /// Takes at most <paramref name="limit"/> (1–300) newest summaries. Every file taken is either a
    /// result or a rejection; files past the limit set Truncated. A missing folder reads as empty.
    /// </summary>
    public static FpsHistoryReport Read(string folder, int limit)
    {
        if (limit is < 1 or > 300) throw new ArgumentOutOfRangeException(nameof(limit), "Limit historii FPS to od 1 do 300 pomiarów.");
        if (!Directory.Exists(folder)) return new([], 0, 0, false);
        var files = new DirectoryInfo(folder).GetFiles("*.json")
            .OrderByDescending(f => f.LastWriteTimeUtc).ThenByDescending(f => f.Name, StringComparer.Ordinal).ToArray();
        var results = new List<FpsResult>();
        int rejected = 0, missing = 0;
        foreach (var file in files.Take(limit))
        {
            try
            {
                if (file.Length > MaxSummaryBytes) throw new InvalidDataException("Zbyt duży plik podsumowania FPS.");
                var result = Json.Decode<FpsResult>(File.ReadAllText(file.FullName));
                result.ValidateMetrics();
                if (!ValidCsvName(result.Csv)) throw new InvalidDataException("Nieprawidłowa nazwa surowego CSV.");
                // The summary stays usable without its raw CSV; the count discloses the gap.
                if (!File.Exists(Path.Combine(folder, result.Csv))) missing++;
                results.Add(result);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or ArgumentException) { rejected++; }
        }
        return new([.. results.OrderByDescending(r => r.Utc)], rejected, missing, files.Length > limit);
    }
}
