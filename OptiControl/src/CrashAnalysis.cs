/*
 * Gathers the results of reading crash-related event logs and minidump files into one report. Each
 * log read carries its own state, events, error and limit flag, and the dump read carries file
 * metadata. The report merges all log events newest first, counts failed and partial sources, and
 * renders a Polish plain-text version. JsonIgnore keeps the display-only properties out of
 * serialized output.
 */
using System.Text.Json.Serialization;

namespace OptiControl;

public sealed record CrashLogRead(
    string Log,
    CrashReadState State,
    IReadOnlyList<CrashEventRow> Events,
    string Error = "",
    bool LimitReached = false);

public sealed record MinidumpFile(
    string Name,
    string Path,
    long Bytes,
    DateTimeOffset LastWriteUtc)
{
    [JsonIgnore]
    public string Modified => LastWriteUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

    /// <summary>
    /// Divides by 1024.0 to show kilobytes with one decimal, so 1536 bytes shows as 1.5 KB, using
    /// the current culture's decimal separator.
    /// </summary>
    [JsonIgnore]
    public string Size => $"{Bytes / 1024.0:F1} KB";
}

public sealed record MinidumpRead(
    CrashReadState State,
    IReadOnlyList<MinidumpFile> Files,
    string Note = "",
    bool LimitReached = false,
    int CandidatesRead = 0);

public sealed record CrashReport(
    DateTimeOffset FromUtc,
    DateTimeOffset CapturedUtc,
    int Days,
    IReadOnlyList<CrashLogRead> Logs,
    MinidumpRead Dumps)
{
    public int Version => 1;

    /// <summary>
    /// Rebuilt on every access. Events with the same time are ordered by log name, compared
    /// ordinally, and then by higher record id first.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<CrashEventRow> Events =>
        [.. Logs
            .SelectMany(l => l.Events)
            .OrderByDescending(e => e.TimeUtc)
            .ThenBy(e => e.Log, StringComparer.Ordinal)
            .ThenByDescending(e => e.RecordId)];

    /// <summary>
    /// The dump read counts as one more source next to the logs, so one failed log plus a failed
    /// dump read gives 2.
    /// </summary>
    public string Summary =>
        $"Zakres: {Days} dni · zdarzenia: {Events.Count} · minidump: {Dumps.Files.Count} · źródła bez odczytu: {Logs.Count(l => l.State == CrashReadState.Unavailable) + (Dumps.State == CrashReadState.Unavailable ? 1 : 0)} · niepełne: {Logs.Count(l => l.State == CrashReadState.Partial) + (Dumps.State == CrashReadState.Partial ? 1 : 0)}.";

    public string ToText()
    {
        return Summary + "\r\n" + string.Join("\r\n", Logs.Select(l => l.Log + ": " + StateText(l.State) + (l.LimitReached ? " · osiągnięto limit" : "") + (l.Error.Length > 0 ? " · " + l.Error : ""))) + "\r\nMinidump: " + StateText(Dumps.State) + " · " + Dumps.Note + "\r\n\r\n" + string.Join("\r\n\r\n", Events.Select(e => $"{e.When} · {e.Log} · {e.Id} · {e.Provider}\r\n{e.Meaning}\r\n{e.Description}" + (e.DescriptionTruncated ? "\r\nOpis skrócono do 2048 znaków." : ""))) + "\r\n\r\nPliki minidump (wyłącznie metadane; czas modyfikacji nie dowodzi czasu awarii):\r\n" + string.Join("\r\n", Dumps.Files.Select(f => $"{f.Modified} · {f.Size} · {f.Path}"));
    }

    /// <summary>
    /// Any state other than Read or Partial falls to the failure text.
    /// </summary>
    public static string StateText(CrashReadState state) => state switch { CrashReadState.Read => "Odczytano", CrashReadState.Partial => "Odczyt niepełny", _ => "Nie udało się odczytać" };
}
