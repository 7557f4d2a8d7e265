namespace OptiControl;

/// <summary>Before/after measurement state machine.</summary>
public sealed class FpsBeforeAfter
{
    public const string None = "none", MeasuringBefore = "measuring-before", BeforeDone = "before-done",
        MeasuringAfter = "measuring-after", Done = "done";
    const string FileName = "fps-before-after.json";

    public string Phase { get; set; } = "none";
    public string Process { get; set; } = "";
    public string Scenario { get; set; } = "";
    public DateTime? BeforeUtc { get; set; }
    public DateTime? AfterUtc { get; set; }
    public DateTime StepStartedUtc { get; set; }

    public void Begin(string phase)
    {
        Phase = phase;
        // Moved back one second so a capture stamped within the same second as the start still
        // passes the check in OnCaptureCompleted.
        StepStartedUtc = DateTime.UtcNow.AddSeconds(-1);
        if (phase == MeasuringBefore)
        {
            // A fresh baseline invalidates any older pairing, so an attempt to
            // compare it against a previous pair's AFTER cannot be accepted.
            Process = "";
            BeforeUtc = null;
            AfterUtc = null;
        }
    }

    /// <summary>The saved assistant state; a missing or unreadable file starts the assistant anew.</summary>
    public static FpsBeforeAfter Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) return new();
        try { return Json.Decode<FpsBeforeAfter>(File.ReadAllText(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { return new(); }
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        var tmp = path + ".tmp";
        // Writing to a temp file and then moving it over the target avoids leaving a half-written
        // state file; a fixed temp name assumes only one writer at a time.
        File.WriteAllText(tmp, Json.Encode(this));
        File.Move(tmp, path, true);
    }

    /// <returns>True when the capture matched the expected phase.</returns>
    public bool OnCaptureCompleted(FpsResult result)
    {
        // Require an interval that STARTED after this phase did.
        if (result.Utc < StepStartedUtc) return false;
        if (Phase == MeasuringBefore)
        {
            Phase = BeforeDone;
            Process = result.Process;
            BeforeUtc = result.Utc;
            AfterUtc = null;
            return true;
        }
        // Compare only within the gesture that started the measurement; a
        // stale "before" from another process cannot be silently reused.
        if (Phase == MeasuringAfter)
        {
            // The after capture must come from the same process as the before capture, ignoring
            // case; a different game leaves the phase unchanged.
            if (!string.Equals(result.Process, Process, StringComparison.OrdinalIgnoreCase))
                return false;
            Phase = Done;
            AfterUtc = result.Utc;
            return true;
        }
        // Captures arriving in None, BeforeDone or Done are ignored and change nothing.
        return false;
    }

    /// <param name="history">Newest-first history containing both captures.</param>
    public FpsComparison? Compare(FpsResult[] history)
    {
        if (Phase != Done || !BeforeUtc.HasValue || !AfterUtc.HasValue) return null;
        // Captures are found again by exact timestamp and process, so if history no longer holds
        // either one, no comparison is returned.
        var before = history.FirstOrDefault(r => r.Utc == BeforeUtc
            && string.Equals(r.Process, Process, StringComparison.OrdinalIgnoreCase));
        var after = history.FirstOrDefault(r => r.Utc == AfterUtc
            && string.Equals(r.Process, Process, StringComparison.OrdinalIgnoreCase));
        return before is null || after is null ? null : FpsComparison.Create(before, after);
    }

    /// <summary>Plain-language description of the next step.</summary>
    public string Explain() => Phase switch
    {
        MeasuringBefore => "Krok 1 z 3: trwa pomiar PRZED zmianami. Graj normalnie w wybranej scenie.",
        BeforeDone => "Krok 2 z 3: zmierzono " + Process + " przed zmianami. Teraz zastosuj zalecane zmiany w "
            + "Kokpicie, uruchom grę ponownie i wróć tu.",
        MeasuringAfter => "Krok 3 z 3: trwa pomiar PO zmianach. Zagraj w tę samą scenę co wcześniej.",
        Done => "Gotowe — porównanie poniżej.",
        _ => "Zmierz grę przed zmianami, zastosuj zalecane i zmierz ponownie. "
            + "Asystent sam porówna oba pomiary.",
    };
}

public sealed class FpsResult
{
    public DateTime Utc { get; set; } = DateTime.UtcNow;
    public string Process { get; set; } = "";
    public string Identity { get; set; } = "";
    public string Csv { get; set; } = "";
    public string SwapChain { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string Configuration { get; set; } = "";
    public string MetricVersion { get; set; } = "present-intervals-v1";
    public string TailMetricVersion { get; set; } = "slowest-intervals-mean-v1";
    public int Frames { get; set; }
    public double AverageFps { get; set; }
    public double Low1Percent { get; set; }
    /// <summary>Observed millisecond value at the 99th percentile.</summary>
    public double P99Ms { get; set; }
    /// <summary>0.1% low; older records leave this empty.</summary>
    public double? Low01Percent { get; set; }
    /// <summary>Millisecond interval value at the 99.9th percentile (higher
    /// is worse). Paired with the 0.1% low; unset on older records.</summary>
    public double? P999Ms { get; set; }
    /// <summary>
    /// Number of slowest intervals behind the 0.1% low: 1500 frames gives ceil(1.5) = 2; zero when
    /// tail metrics are absent.
    /// </summary>
    public int TailSampleCount => Low01Percent is null ? 0 : (int)Math.Ceiling(Frames * 0.001);
    public double DurationSeconds { get; set; }

    public void ValidateMetrics()
    {
        // At least 100 intervals are required, and the average, 1% low, P99 and duration must all
        // be finite and greater than zero.
        if (Frames < 100 || new[] { AverageFps, Low1Percent, P99Ms, DurationSeconds }
            .Any(x => !double.IsFinite(x) || x <= 0))
            throw new ArgumentException("Pomiar wymaga co najmniej 100 odstępów i dodatnich, skończonych metryk.");
        // Tail metrics are accepted only together and with the current tail metric version.
        if (Low01Percent is null != P999Ms is null
            || (Low01Percent is not null && (Frames < 1000
                || TailMetricVersion != "slowest-intervals-mean-v1"
                || !double.IsFinite(Low01Percent.Value) || Low01Percent.Value <= 0
                || !double.IsFinite(P999Ms!.Value) || P999Ms.Value <= 0)))
            throw new ArgumentException("Nieprawidłowe metryki 0,1% lub metoda ich obliczenia.");
    }

    public string TailDescription => Low01Percent is null
        ? "0,1% low: brak danych (krótki lub starszy pomiar)"
        : $"0,1% low {Low01Percent:F1} · P99,9 {P999Ms:F2} ms · {TailSampleCount} najwolniejszych odstępów"
            + (TailSampleCount < 10 ? " · mała próba" : "");

    static string ShortContext(string? value, int limit)
    {
        value = (value ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces so that each field stays on one line; text longer than the
        // limit is cut and ends with an ellipsis.
        return value.Length <= limit ? value : value[..limit] + "…";
    }

    public override string ToString()
    {
        // Only the first line of the configuration is shown.
        var shortConfiguration = Configuration ?? "";
        var breakIndex = shortConfiguration.IndexOfAny(new[] { '\r', '\n' });
        // Only the text before the first line break is kept; it is then shortened to 45
        // characters.
        if (breakIndex >= 0) shortConfiguration = shortConfiguration[..breakIndex];
        return $"{Utc.ToLocalTime():yyyy-MM-dd HH:mm:ss} · {Process} · {ShortContext(Scenario, 60)} · "
            + $"{ShortContext(shortConfiguration, 45)} · FPS {AverageFps:F1} · 1% low {Low1Percent:F1} · P99 {P99Ms:F2} ms · {Frames} odstępów klatek · "
            + TailDescription;
    }
}
