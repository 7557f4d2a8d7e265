namespace OptiControl;

/// <summary>
/// One read-only diagnostic row: what was read (Value), why it matters (Detail) and the page
/// that holds the next step.
/// </summary>
public sealed record DiagnosticCheck(string Id, string Title, string Value, string Detail,
    string Page = "hardware", DiagnosticState State = DiagnosticState.Read);

/// <summary>
/// A finished scan. Summary counts the rows that were read at all, so a failed read is never
/// shown as a good result.
/// </summary>
public sealed record DiagnosticScanResult(DateTimeOffset CapturedUtc, IReadOnlyList<DiagnosticCheck> Checks)
{
    public int AttentionCount => Checks.Count(c => c.State == DiagnosticState.Attention);
    public int UnavailableCount => Checks.Count(c => c.State == DiagnosticState.Unavailable);
    public string Summary =>
        $"Odczytano {Checks.Count - UnavailableCount} z {Checks.Count} · do sprawdzenia: {AttentionCount} · brak odczytu: {UnavailableCount}";
}

/// <summary>Free and total bytes of one drive.</summary>
public sealed record DiskSpaceReading(long Free, long Total);
