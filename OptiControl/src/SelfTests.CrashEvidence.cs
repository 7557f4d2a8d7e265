/*
 * Self-tests for crash-evidence collection, each driving CrashFixtureSource callbacks or real
 * folders and failing through Require with a message. They pin the cap of 50 events per log and
 * 100 dumps, description truncation at 2048 characters and careful event meanings. They also cover
 * dump filtering and ordering, snapshotting and UTC conversion, and the JSON export shape. The
 * rest check cancellation between source reads, the native event query, and a folder scan that
 * skips subfolders and links and stops after 1000 candidates.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows.Forms;

namespace OptiControl;

static partial class SelfTests
{
    public static void CrashEventBoundsAndUnavailableMetadata()
    {
        // Counts of 49, 50 and 51 straddle the 50-event cap: only 51 must be cut to 50, set
        // LimitReached and turn the log Partial. The events are one second apart and end at the
        // window's end, so all of them fall inside it.
        foreach (int count in new[] { 49, 50, 51 })
            Require(Crash(new CrashFixtureSource {
                OnLog = (log, _, until, _) => new(log, CrashReadState.Read,
                    Enumerable.Range(0, count).Select(i => Event(log, i, until.AddSeconds(-i), "fixture")).ToArray()) }, 7).Logs
                .All(l => l.Events.Count == Math.Min(50, count) && l.LimitReached == count > 50
                    && l.State == (count > 50 ? CrashReadState.Partial : CrashReadState.Read)),
                "Incorrect event limit boundary");
        // A 2049-character description must be cut to 2048 and flagged, and a second event is
        // marked DescriptionUnavailable. Each log must become Partial, and the text rendering must
        // show the expected truncation notice.
        var metadata = Crash(new CrashFixtureSource { OnLog = (log, _, until, _) => new(log, CrashReadState.Read,
            [Event(log, 1, until, new string('x', 2049)),
             Event(log, 2, until, "fixture") with { DescriptionUnavailable = true }]) }, 7);
        Require(metadata.Logs.All(l => l.State == CrashReadState.Partial && l.Events.Single(e => e.RecordId == 1).DescriptionTruncated
            && l.Events.Single(e => e.RecordId == 1).Description.Length == 2048) && metadata.ToText().Contains("Opis skrócono"),
            "Bounded/unavailable descriptions were presented as complete");
    }

    public static void CrashEvidenceMeaningIsCareful()
    {
        // Meanings must depend on log, ID and provider together. The Kernel-Power entry must not
        // be called a cause. ID 1001 counts as a system error report only with the WER provider,
        // and the same ID from another provider or in Application gets generic wording.
        var kernel = Event("System", 1, Clock.Now, "fixture") with { Provider = "Microsoft-Windows-Kernel-Power" };
        Require(kernel.Meaning.Contains("Sam wpis 41 nie wskazuje przyczyny"), "Kernel-Power was treated as a cause");
        Require((kernel with { Provider = "other" }).Meaning.StartsWith("Zdarzenie systemowe"), "Unrelated provider was called Kernel-Power");
        Require((kernel with { Id = 1001, Provider = "Microsoft-Windows-WER-SystemErrorReporting" }).Meaning.Contains("Raport błędu systemu"), "System error reporting was not identified");
        var otherIdentity = kernel with { Id = 1001, Provider = "other" };
        Require(otherIdentity.Meaning.StartsWith("Zdarzenie systemowe") && (kernel with { Log = "Application", Id = 1001 }).Meaning.StartsWith("Zdarzenie aplikacji"),
            "All 1001 events were called BSOD");
    }

    public static void CrashDumpBoundsAndSafeOrdering()
    {
        // 99, 100 and 101 files straddle the 100-dump cap; only 101 is cut to 100 and flagged.
        foreach (int count in new[] { 99, 100, 101 })
        {
            var visible = Crash(new CrashFixtureSource { OnDumps = (from, until, _) => new(
                CrashReadState.Read, Enumerable.Range(0, count).Select(i => new MinidumpFile($"{i}.dmp", $@"C:\fixture\{i}.dmp", 10, until.AddMinutes(-i))).ToArray()) }, 7);
            Require(visible.Dumps.Files.Count == Math.Min(100, count) && visible.Dumps.LimitReached == count > 100, "Dump limit boundary incorrect");
        }
        // Kept: b.dmp at the window end and a.DMP exactly at its start, since the extension match
        // ignores case and zero bytes are allowed. Dropped: the second b.dmp, whose path differs
        // only in case, the files one tick outside the window, the .txt name, the negative size
        // and the empty path. The result lists newest first.
        var report = Crash(new CrashFixtureSource { OnDumps = (from, until, _) => new(CrashReadState.Read,
            [new MinidumpFile("a.DMP", @"C:\fixture\a.dmp", 0, from), new MinidumpFile("b.dmp", @"C:\fixture\b.dmp", 10, until), new MinidumpFile("b.dmp", @"c:\FIXTURE\b.dmp", 10, until),
             new MinidumpFile("old.dmp", @"C:\fixture\old.dmp", 10, from.AddTicks(-1)), new MinidumpFile("future.dmp", @"C:\fixture\future.dmp", 10, until.AddTicks(1)),
             new MinidumpFile("bad.txt", @"C:\fixture\bad.txt", 10, until), new MinidumpFile("negative.dmp", @"C:\fixture\negative.dmp", -1, until),
             new MinidumpFile("missing.dmp", "", 10, until)]) }, 7).Dumps.Files;
        Require(report.Select(f => f.Name).SequenceEqual(["b.dmp", "a.DMP"]), "Dump metadata filters, boundaries or ordering changed");
    }

    public static void CrashReportIsImmutableAndUtc()
    {
        var rows = new List<CrashEventRow>();
        var files = new List<MinidumpFile>();
        var source = new CrashFixtureSource { OnLog = (log, _, until, _) =>
        {
            // Timestamps are supplied at +03:00 so that the final check can see them converted to
            // zero offset.
            if (log == "Application") rows.Add(Event(log, 1, until.ToOffset(TimeSpan.FromHours(3)), "fixture"));
            return new(log, CrashReadState.Read, log == "Application" ? rows : [], "", false);
        }, OnDumps = (_, until, _) => { files.Add(new("a.dmp", @"C:\fixture\a.dmp", 10, until.ToOffset(TimeSpan.FromHours(3)))); return new(CrashReadState.Read, files, "", false, 0); } };
        var report = Crash(source, 7);
        // Clearing the lists the callbacks returned proves the report kept its own copies of the
        // event and the dump.
        rows.Clear(); files.Clear();
        Require(report.Events.Count == 1 && report.Events[0].TimeUtc!.Value.Offset == TimeSpan.Zero && report.Dumps.Files.Count == 1
            && report.Dumps.Files[0].LastWriteUtc.Offset == TimeSpan.Zero, "Report retained mutable source data or non-UTC fields");
    }

    public static void CrashExportSchemaIsSelfDescribing()
    {
        // With one event per log, the export must carry Version 1 and a Logs array of two entries
        // but no top-level Events. Each event's TimeUtc must be a JSON string, and there must be
        // no When display field.
        string json = Json.Encode(Crash(new CrashFixtureSource { OnLog = (log, _, until, _) => new(log, CrashReadState.Read, [Event(log, 1, until, "fixture")]) }, 7));
        using var document = JsonDocument.Parse(json);
        Require(document.RootElement.GetProperty("Version").GetInt32() == 1
            && !document.RootElement.TryGetProperty("Events", out _) && document.RootElement.GetProperty("Logs").GetArrayLength() == 2,
            "Export duplicated computed event arrays or lost schema");
        Require(!json.Contains("\"When\"") && document.RootElement.GetProperty("Logs")[0].GetProperty("Events")[0].GetProperty("TimeUtc").ValueKind == JsonValueKind.String,
            "Export mixed local display strings into event evidence");
    }

    public static void CrashCancellationStopsBeforeSourceReads()
    {
        // A token that is already cancelled must throw before any source is read.
        using var cancel = new CancellationTokenSource(); cancel.Cancel();
        var preScan = new CrashFixtureSource();
        try { new CrashDiagnostics(preScan, Clock).ReadAsync(7, cancel.Token).GetAwaiter().GetResult(); throw new Exception("Cancelled scan succeeded"); }
        catch (OperationCanceledException) { }
        Require(preScan.LogCalls == 0, "Pre-cancelled scan invoked a source");
        // The first pass cancels inside the first log read, so the second log and the dumps must
        // stay unread. The second pass cancels inside the dump read after both logs, and the
        // finished report must still not be returned.
        foreach (bool duringDumps in new[] { false, true })
        {
            using var scan = new CancellationTokenSource();
            var source = new CrashFixtureSource {
                OnLog = (log, _, _, _) => { if (!duringDumps) scan.Cancel(); return new(log, CrashReadState.Read, []); },
                OnDumps = (_, _, _) => { scan.Cancel(); return new(CrashReadState.Read, []); } };
            try { new CrashDiagnostics(source, Clock).ReadAsync(7, scan.Token).GetAwaiter().GetResult(); throw new Exception("Cancelled result was published"); }
            catch (OperationCanceledException) { }
            Require(source.LogCalls == (duringDumps ? 2 : 1) && source.DumpCalls == (duringDumps ? 1 : 0), "Cancellation proceeded to another source");
        }
    }

    public static void NativeEvidenceQueryAndWindowContracts()
    {
        // The Application query must filter event IDs 1000 and 1001 and bound SystemTime on both
        // sides, with the end instant written as round-trip UTC text.
        string query = NativeCrashEvidenceSource.Query("Application", Clock.Now.AddDays(-7), Clock.Now);
        Require(query.Contains("EventID=1000 or EventID=1001") && query.Contains("@SystemTime>=") && query.Contains("@SystemTime<=")
            && query.Contains("2026-11-08T12:00:00.0000000Z"), "Native query omitted IDs or fixed UTC window");
        // A Security log and a window that ends before it starts must both throw.
        MustFail(() => NativeCrashEvidenceSource.Query("Security", Clock.Now, Clock.Now));
        MustFail(() => NativeCrashEvidenceSource.Query("System", Clock.Now, Clock.Now.AddSeconds(-1)));
    }

    public static void DumpInventoryIsNonRecursiveNameOnly()
    {
        string folder = CrashDir("metadata");
        string inside = Path.Combine(folder, "inside.dmp");
        // The .dmp holds plain text, so the size check proves only metadata is read. The .txt file
        // and the .dmp in a subfolder must be ignored, and CandidatesRead of 1 shows that only
        // top-level .dmp names were examined.
        File.WriteAllText(inside, "NOT A DUMP - fixture payload must not be parsed");
        File.SetLastWriteTimeUtc(inside, Clock.Now.AddDays(-1).UtcDateTime);
        File.WriteAllText(Path.Combine(folder, "ignore.txt"), "fixture");
        string nested = Path.Combine(folder, "nested"); Directory.CreateDirectory(nested);
        File.WriteAllText(Path.Combine(nested, "hidden.dmp"), "fixture");
        var read = new NativeCrashEvidenceSource(folder).ReadDumps(Clock.Now.AddDays(-7), Clock.Now, CancellationToken.None);
        Require(read.State == CrashReadState.Read && read.Files.Count == 1 && read.Files[0].Name == "inside.dmp"
            && read.Files[0].Bytes == new FileInfo(inside).Length && read.CandidatesRead == 1,
            "Inventory parsed payload, recursed or counted unrelated files");
    }

    public static void DumpAccessStatesAreTypedAndLinksAreNotFollowed()
    {
        string folder = CrashDir("attributes");
        // A missing folder gives an empty Read with an explanatory note. An access exception from
        // the injected attribute reader makes the read Unavailable and carries the exception
        // message.
        var missing = new NativeCrashEvidenceSource(Path.Combine(folder, "missing")).ReadDumps(Clock.Now.AddDays(-7), Clock.Now, CancellationToken.None);
        Require(missing.State == CrashReadState.Read && missing.Files.Count == 0 && missing.Note.Contains("nie istnieje"), "Missing directory was hidden as access denial");
        var denied = new NativeCrashEvidenceSource(folder, _ => throw new UnauthorizedAccessException("fixture denied")).ReadDumps(Clock.Now.AddDays(-7), Clock.Now, CancellationToken.None);
        Require(denied.State == CrashReadState.Unavailable && denied.Note.Contains("fixture denied"), "Denied directory was reported empty");
        // A root reported as a reparse point must stop the scan as Unavailable. A reparse-point
        // file inside is skipped, turns the read Partial and is counted in the note.
        var rootLink = new NativeCrashEvidenceSource(folder, _ => FileAttributes.Directory | FileAttributes.ReparsePoint).ReadDumps(Clock.Now.AddDays(-7), Clock.Now, CancellationToken.None);
        Require(rootLink.State == CrashReadState.Unavailable && rootLink.Note.Contains("dowiązaniem"), "Root link was followed");
        File.WriteAllText(Path.Combine(folder, "linked.dmp"), "fixture");
        var fileLink = new NativeCrashEvidenceSource(folder, path => path == folder ? FileAttributes.Directory : FileAttributes.ReparsePoint)
            .ReadDumps(Clock.Now.AddDays(-7), Clock.Now, CancellationToken.None);
        Require(fileLink.Files.Count == 0 && fileLink.State == CrashReadState.Partial && fileLink.Note.Contains(": 1"), "File link metadata was accepted as a regular dump");
    }

    public static void DumpChangedDuringScanIsNotComplete()
    {
        string folder = CrashDir("race");
        File.WriteAllText(Path.Combine(folder, "gone.dmp"), "fixture");
        // The attribute callback deletes each listed file to simulate a change during the scan.
        // The file still counts as a candidate but is left out, and the read becomes Partial.
        var read = new NativeCrashEvidenceSource(folder, path => { if (path != folder) { File.Delete(path); return FileAttributes.Normal; } return FileAttributes.Directory; })
            .ReadDumps(Clock.Now.AddDays(-7), Clock.Now, CancellationToken.None);
        Require(read.State == CrashReadState.Partial && read.Files.Count == 0 && read.CandidatesRead == 1, "Disappearing file was claimed fully read");
        string boundedFolder = CrashDir("bounded");
        // 1001 in-window files test both caps: the scan stops examining after 1000 candidates,
        // keeps 100 files, and flags LimitReached and Partial.
        for (int i = 0; i < 1001; i++)
        {
            string file = Path.Combine(boundedFolder, $"{i}.dmp"); File.WriteAllText(file, "x");
            File.SetLastWriteTimeUtc(file, Clock.Now.AddDays(-1).UtcDateTime);
        }
        var boundedRead = new NativeCrashEvidenceSource(boundedFolder).ReadDumps(Clock.Now.AddDays(-7), Clock.Now, CancellationToken.None);
        Require(boundedRead.CandidatesRead == 1000 && boundedRead.Files.Count == 100 && boundedRead.LimitReached && boundedRead.State == CrashReadState.Partial,
            "Dump scan was unbounded or hid its limit");
    }
}
