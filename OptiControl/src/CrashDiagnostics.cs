/*
 * Collects crash evidence from a window of 1 to 30 days: Application and System event log entries
 * with selected IDs, and minidump files from the Windows Minidump folder.
 * CrashDiagnostics.ReadAsync runs on the thread pool and asks an ICrashEvidenceSource, by default
 * NativeCrashEvidenceSource, for each log and then for the dumps. It re-filters, trims,
 * deduplicates, sorts and caps whatever comes back, so a substitute source is held to the same
 * limits. A failure in one part becomes an Unavailable entry rather than aborting the report;
 * cancellation is rethrown.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;

namespace OptiControl;

public sealed class CrashDiagnostics
{
    /// <summary>
    /// Both the reader and the normalizer take one item past each cap (51 events, 101 dumps), so
    /// the extra item proves the list was cut rather than exactly full.
    /// </summary>
    public const int EventsPerLog = 50;
    public const int DumpLimit = 100;
    /// <summary>
    /// Caps how many .dmp directory entries are examined, whatever their dates, before the scan
    /// stops and is flagged as limited.
    /// </summary>
    public const int DumpCandidateLimit = 1000;
    public const int MessageLimit = 2048;
    private readonly ICrashEvidenceSource source;
    private readonly TimeProvider clock;
    /// <summary>
    /// Null arguments select the real Windows source and the system clock, so a caller can pass
    /// fakes instead.
    /// </summary>
    public CrashDiagnostics(ICrashEvidenceSource? source = null, TimeProvider? clock = null)
    {
        this.source = source ?? new NativeCrashEvidenceSource();
        this.clock = clock ?? TimeProvider.System;
    }

    public async Task<CrashReport> ReadAsync(int days = 7, CancellationToken token = default)
    {
        if (days is < 1 or > 30) throw new ArgumentOutOfRangeException(nameof(days), "Wybierz zakres od 1 do 30 dni.");
        token.ThrowIfCancellationRequested();
        // Both ends of the window are inclusive in every later filter; for example, days = 7
        // covers the 168 hours up to this instant, in UTC.
        var until = clock.GetUtcNow().ToUniversalTime();
        var from = until.AddDays(-days);
        return await Task.Run(() =>
        {
            var rows = new List<CrashLogRead>();
            foreach (var name in new[] { "Application", "System" })
            {
                token.ThrowIfCancellationRequested();
                // Each log is read in its own try, so a failure in Application still lets System
                // be reported. Only a cancellation from this token propagates; any other exception
                // becomes an Unavailable row with its message cut to 1200 characters.
                try { rows.Add(NormalizeLog(name, source.ReadLog(name, from, until, token), from, until)); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception e) { rows.Add(new(name, CrashReadState.Unavailable, Array.Empty<CrashEventRow>(), Bound(e.Message, 1200), false)); }
            }
            token.ThrowIfCancellationRequested();
            MinidumpRead dumps;
            try
            {
                dumps = source.ReadDumps(from, until, token);
                // The source's result is normalized before use so the caps and window hold even
                // for a source that ignores them.
                dumps = NormalizeDumps(dumps, from, until);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception e) { dumps = new(CrashReadState.Unavailable, Array.Empty<MinidumpFile>(), Bound(e.Message, 1200), false, 0); }
            token.ThrowIfCancellationRequested();
            return new CrashReport(from, until, days, rows.AsReadOnly(), dumps);
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Application keeps IDs 1000 and 1001, System keeps 41 and 1001, and any other log name yields
    /// false; these are the same sets that Query puts in its filter.
    /// </summary>
    internal static bool Allowed(string log, int id) => log == "Application" ? id is 1000 or 1001 : log == "System" && id is 41 or 1001;
    /// <summary>
    /// Text longer than maximum is cut to maximum - 1 characters plus an ellipsis, so the result is
    /// exactly maximum long; for example, "abcdefg" with maximum 5 becomes "abcd…". The cut moves
    /// back one character when it would split a surrogate pair. Null gives an empty string.
    /// </summary>
    internal static string Bound(string? text, int maximum)
    {
        if (text is null) return "";
        if (text.Length <= maximum) return text;
        var cut = maximum - 1;
        if (cut > 0 && char.IsHighSurrogate(text[cut - 1]) && char.IsLowSurrogate(text[cut])) cut--;
        return text[..cut] + "…";
    }

    private static CrashLogRead NormalizeLog(string name, CrashLogRead read, DateTimeOffset from, DateTimeOffset until)
    {
        // Drops rows from another log, rows with disallowed IDs and rows outside the window; rows
        // with no time are kept. Duplicates are keyed on RecordId when present, otherwise on the
        // already trimmed fields. Sorting newest first places rows with a null time last.
        var rows = read.Events.Where(e => e.Log == name && Allowed(name, e.Id) && (e.TimeUtc is not { } t || (t >= from && t <= until)))
            .Select(e => e with { Provider = Bound(e.Provider, 512), Description = Bound(e.Description, MessageLimit), TimeUtc = e.TimeUtc?.ToUniversalTime(), DescriptionTruncated = e.DescriptionTruncated || (e.Description?.Length ?? 0) > MessageLimit })
            .DistinctBy(e => e.RecordId is { } id ? "id:" + id : $"row:{e.Id}:{e.TimeUtc}:{e.Provider}:{e.Description}")
            .OrderByDescending(e => e.TimeUtc).ThenByDescending(e => e.RecordId).Take(EventsPerLog + 1).ToArray();
        // Any of these conditions downgrades the result to Partial: the source was not fully Read,
        // more than 50 rows survived, the source hit its own limit, or any description is missing
        // or truncated.
        var limit = read.State != CrashReadState.Read || rows.Length > EventsPerLog || read.LimitReached || rows.Any(e => e.DescriptionUnavailable || e.DescriptionTruncated);
        // An Unavailable source stays Unavailable only when no rows survived; with surviving rows
        // it becomes Partial.
        var state = read.State == CrashReadState.Unavailable && rows.Length == 0 ? CrashReadState.Unavailable : limit ? CrashReadState.Partial : CrashReadState.Read;
        return new(name, state, Array.AsReadOnly(rows.Take(EventsPerLog).ToArray()), Bound(read.Error, 1200), read.LimitReached || rows.Length > EventsPerLog);
    }
    private static MinidumpRead NormalizeDumps(MinidumpRead read, DateTimeOffset from, DateTimeOffset until)
    {
        // Keeps only files with a non-negative size, a time inside the window, a non-blank path
        // and a .dmp extension (any case). Paths are deduplicated case-insensitively, then sorted
        // newest first, with the path breaking ties.
        var files = read.Files.Where(f => f.Bytes >= 0 && f.LastWriteUtc >= from && f.LastWriteUtc <= until && !string.IsNullOrWhiteSpace(f.Path) && string.Equals(Path.GetExtension(f.Name), ".dmp", StringComparison.OrdinalIgnoreCase))
            .Select(f => f with { LastWriteUtc = f.LastWriteUtc.ToUniversalTime() }).DistinctBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(f => f.LastWriteUtc).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Take(DumpLimit + 1).ToArray();
        var limit = read.LimitReached || files.Length > DumpLimit;
        // An Unavailable read that still has files becomes Partial, and a Read that hit a limit
        // becomes Partial; every other state passes through unchanged.
        var state = read.State == CrashReadState.Unavailable && files.Length > 0 || (read.State == CrashReadState.Read && limit) ? CrashReadState.Partial : read.State;
        return new(state, Array.AsReadOnly(files.Take(DumpLimit).ToArray()), Bound(read.Note, 1600), limit, read.CandidatesRead);
    }
}

public sealed class NativeCrashEvidenceSource : ICrashEvidenceSource
{
    private readonly string dumpDirectory;
    private readonly Func<string, FileAttributes> attributes;
    /// <summary>
    /// The default directory is the Minidump folder under the Windows directory.
    /// </summary>
    public NativeCrashEvidenceSource() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump")) { }
    internal NativeCrashEvidenceSource(string directory, Func<string, FileAttributes>? attributes = null)
    {
        // The path is made absolute once; the attribute lookup can be swapped for tests.
        dumpDirectory = Path.GetFullPath(directory);
        this.attributes = attributes ?? File.GetAttributes;
    }
    /// <summary>
    /// Builds the Event Log XPath filter. Other log names, or a window whose start is after its
    /// end, throw. Both bounds are written in the round-trip "o" UTC format; Application selects
    /// EventID 1000 or 1001.
    /// </summary>
    internal static string Query(string log, DateTimeOffset from, DateTimeOffset until)
    {
        if (log is not ("Application" or "System") || from > until) throw new ArgumentException("Nieprawidłowe źródło lub zakres zdarzeń.");
        var ids = log == "Application" ? "EventID=1000 or EventID=1001" : "EventID=41 or EventID=1001";
        return $"*[System[({ids}) and TimeCreated[@SystemTime>='{from.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)}' and @SystemTime<='{until.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)}']]]";
    }
    public CrashLogRead ReadLog(string log, DateTimeOffset from, DateTimeOffset until, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var rows = new List<CrashEventRow>();
        var limited = false;
        var error = "";
        try
        {
            // Reading in reverse gives newest records first, so the 50 kept are the latest in the
            // window.
            var query = new EventLogQuery(log, PathType.LogName, Query(log, from, until)) { ReverseDirection = true, TolerateQueryErrors = false };
            using var reader = new EventLogReader(query) { BatchSize = 16 };
            // Cancelling the token interrupts a blocking read. Exceptions from CancelReading are
            // swallowed so the callback never throws into the code that cancels.
            using var cancel = token.Register(() => { try { reader.CancelReading(); } catch (ObjectDisposedException) { } catch (EventLogException) { } });
            // The loop can run 51 times; the 51st record is never stored and only marks the result
            // as limited.
            for (var i = 0; i <= CrashDiagnostics.EventsPerLog; i++)
            {
                token.ThrowIfCancellationRequested();
                using var record = reader.ReadEvent(TimeSpan.FromSeconds(1));
                if (record is null) break;
                if (i == CrashDiagnostics.EventsPerLog) { limited = true; break; }
                string description;
                var unavailable = false;
                // A blank description is replaced with a placeholder, and a formatting failure
                // records its message; both set the unavailable flag. Truncation is measured on
                // the text before Bound cuts it.
                try { description = record.FormatDescription() ?? ""; unavailable = string.IsNullOrWhiteSpace(description); if (unavailable) description = "Brak opisu w dzienniku."; }
                catch (Exception e) { description = "Nie odczytano opisu: " + e.Message; unavailable = true; }
                rows.Add(new(log, record.Id, record.ProviderName ?? "Brak dostawcy", record.TimeCreated is { } t ? new DateTimeOffset(t).ToUniversalTime() : null, record.RecordId, CrashDiagnostics.Bound(description, CrashDiagnostics.MessageLimit), unavailable, description.Length > CrashDiagnostics.MessageLimit, record.Level?.ToString() ?? "", record.Task?.ToString() ?? "", record.Keywords is { } k ? "0x" + k.ToString("X") : ""));
            }
        }
        catch (Exception e) { token.ThrowIfCancellationRequested(); error = CrashDiagnostics.Bound(e.Message, 1200); }
        token.ThrowIfCancellationRequested();
        // An error with some rows gives Partial, an error with none gives Unavailable. Without an
        // error, a limit or any missing or truncated description gives Partial, and otherwise
        // Read. The catch above checks the token first, so cancellation surfaces as an exception
        // rather than an error text.
        var state = error.Length > 0 ? rows.Count > 0 ? CrashReadState.Partial : CrashReadState.Unavailable : limited || rows.Any(r => r.DescriptionUnavailable || r.DescriptionTruncated) ? CrashReadState.Partial : CrashReadState.Read;
        return new(log, state, rows.AsReadOnly(), error, limited);
    }
    public MinidumpRead ReadDumps(DateTimeOffset from, DateTimeOffset until, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var files = new List<MinidumpFile>();
        var candidates = 0;
        var skipped = 0;
        var limited = false;
        var error = "";
        FileAttributes directoryAttributes;
        // A missing folder counts as a successful read with no files and an explanatory note. Any
        // other failure to read its attributes gives Unavailable with zero candidates.
        try { directoryAttributes = attributes(dumpDirectory); }
        catch (Exception e) when (e is DirectoryNotFoundException or FileNotFoundException) { return new(CrashReadState.Read, Array.Empty<MinidumpFile>(), "Folder minidump nie istnieje. Brak pliku nie wyklucza wcześniejszej awarii.", false, 0); }
        catch (Exception e) { token.ThrowIfCancellationRequested(); return new(CrashReadState.Unavailable, Array.Empty<MinidumpFile>(), CrashDiagnostics.Bound(e.Message, 1200), false, 0); }
        try
        {
            // A folder that is a reparse point, or not a directory, is refused. The exception
            // lands in the outer catch, so the result is Unavailable with the message in the note.
            if ((directoryAttributes & FileAttributes.ReparsePoint) != 0 || (directoryAttributes & FileAttributes.Directory) == 0)
                throw new IOException("Folder minidump jest dowiązaniem albo nie jest katalogiem. Nie odczytano celu.");
            foreach (var fullName in Directory.EnumerateFiles(dumpDirectory, "*.dmp", SearchOption.TopDirectoryOnly))
            {
                token.ThrowIfCancellationRequested();
                // The check precedes the increment, so 1000 entries are examined and the 1001st
                // only sets the limit flag.
                if (candidates == CrashDiagnostics.DumpCandidateLimit) { limited = true; break; }
                candidates++;
                try
                {
                    var info = new FileInfo(fullName);
                    // Entries that are directories or reparse points, or whose details cannot be
                    // read, count as skipped, which makes the result Partial. Files outside the
                    // window count as candidates but are not skipped.
                    if ((attributes(fullName) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) { skipped++; continue; }
                    var size = info.Length;
                    var written = new DateTimeOffset(info.LastWriteTimeUtc);
                    if (written < from || written > until) continue;
                    files.Add(new(info.Name, info.FullName, size, written));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped++; }
            }
        }
        catch (Exception e) { token.ThrowIfCancellationRequested(); error = CrashDiagnostics.Bound(e.Message, 1200); }
        token.ThrowIfCancellationRequested();
        // The scan does not cap the list, so more than 100 files in the window also marks the
        // result as limited.
        limited |= files.Count > CrashDiagnostics.DumpLimit;
        var state = error.Length > 0 ? files.Count > 0 ? CrashReadState.Partial : CrashReadState.Unavailable : limited || skipped > 0 ? CrashReadState.Partial : CrashReadState.Read;
        // The note combines both counts, a limit warning when one applies, and any error text;
        // NormalizeDumps later cuts it to 1600 characters.
        var note = $"Przejrzano kandydatów: {candidates}; pominięto niedostępne pliki/dowiązania: {skipped}. " + (limited ? "Osiągnięto limit skanu lub listy; wynik może nie obejmować wszystkich plików. " : "") + error;
        return new(state, Array.AsReadOnly(files.OrderByDescending(f => f.LastWriteUtc).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Take(CrashDiagnostics.DumpLimit).ToArray()), note, limited, candidates);
    }
}
