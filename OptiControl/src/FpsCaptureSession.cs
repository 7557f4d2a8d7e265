using System.Globalization;

namespace OptiControl;

/// <summary>Analysis of the CSV evidence that FpsCaptureArtifactStore keeps.</summary>
public static class FpsCaptureSession
{
    /// <summary>
    /// The folder's newest published success, analysed again from its own CSV. The summary must
    /// match the CSV exactly, so a changed or foreign CSV is refused instead of being reported.
    /// </summary>
    public static FpsResult Analyze(string folder)
    {
        var summary = FpsHistory.Read(folder, 300).Results.FirstOrDefault()
            ?? throw new InvalidDataException("W tym folderze nie ma zapisanego udanego pomiaru FPS.");
        var fresh = FpsCapture.Analyze(File.ReadLines(Path.Combine(folder, summary.Csv)), ProcessId(summary.Identity));
        RequireSame(summary, fresh);
        fresh.Utc = summary.Utc; fresh.Csv = summary.Csv; fresh.Process = summary.Process; fresh.Identity = summary.Identity;
        fresh.Scenario = summary.Scenario; fresh.Configuration = summary.Configuration;
        return fresh;
    }

    /// <summary>
    /// The CSV that the folder's journal records as its latest capture, analysed the way it was at
    /// capture time (an interrupted collector's last row left out). The file must still have the
    /// hash the journal recorded.
    /// </summary>
    public static FpsResult AnalyzeRawArtifact(string csv, string folder)
    {
        using var owner = FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(folder));
        var artifact = owner.Result;
        if (artifact is null || !string.Equals(artifact.Csv, Path.GetFullPath(csv), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Ten CSV nie jest zapisanym artefaktem pomiaru w tym folderze.");
        if (!artifact.Intact) throw new InvalidDataException("CSV pomiaru zmienił się lub zniknął od zapisu w dzienniku.");
        var result = AnalyzeRaw(artifact.Csv, owner.Request!, artifact.Interrupted);
        RequireSame(artifact.Analysis, result);
        return result;
    }

    /// <summary>
    /// Analyses a collector CSV for the request's process. When the collector was interrupted its
    /// final row may be cut off mid-write, so that row is not counted.
    /// </summary>
    internal static FpsResult AnalyzeRaw(string csv, FpsCaptureRequest request, bool interrupted)
    {
        string[] lines = File.ReadAllLines(csv);
        var result = FpsCapture.Analyze(interrupted ? lines.Take(Math.Max(1, lines.Length - 1)) : lines, request.ProcessId);
        result.Csv = Path.GetFileName(csv);
        result.Process = request.ProcessName;
        result.Identity = request.Identity;
        result.Scenario = request.Scenario.Trim();
        result.Configuration = request.Configuration;
        return result;
    }

    /// <summary>The PID of a "pid:ticks" identity.</summary>
    internal static int ProcessId(string identity)
    {
        _ = new PriorityTarget(identity);
        return int.Parse(identity.Split(':')[0], CultureInfo.InvariantCulture);
    }

    /// <summary>Fails unless both analyses give the same frames, swap chain and metrics.</summary>
    internal static void RequireSame(FpsResult recorded, FpsResult actual)
    {
        if (recorded.Frames != actual.Frames || recorded.SwapChain != actual.SwapChain || recorded.AverageFps != actual.AverageFps
            || recorded.Low1Percent != actual.Low1Percent || recorded.P99Ms != actual.P99Ms || recorded.Low01Percent != actual.Low01Percent
            || recorded.P999Ms != actual.P999Ms || recorded.DurationSeconds != actual.DurationSeconds)
            throw new InvalidDataException("Zapisane wyniki FPS nie zgadzają się z surowym CSV.");
    }
}
