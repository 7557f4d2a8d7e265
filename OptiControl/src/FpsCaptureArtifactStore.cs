using System.Globalization;
using System.Text;

namespace OptiControl;

/// <summary>One capture: an id that names the operation in the journal, and what to measure.</summary>
public sealed record FpsCaptureOperation(string Id, FpsCaptureRequest Request)
{
    public static implicit operator FpsCaptureOperation(FpsCaptureRequest request) => new("fps-" + Guid.NewGuid().ToString("N"), request);
}

/// <summary>The prepared capture folder (created, full path).</summary>
public sealed class FpsCaptureLocation
{
    private FpsCaptureLocation(string folder) { Folder = folder; }

    public string Folder { get; }

    public static FpsCaptureLocation Prepare(string folder)
    {
        string full = FpsCaptureJournal.Full(folder);
        Directory.CreateDirectory(full);
        return new(full);
    }

    /// <summary>Path of a bare CSV name in the folder; anything else is refused.</summary>
    internal string Resolve(string name) =>
        FpsHistory.ValidCsvName(name) ? Path.Combine(Folder, name) : throw new ArgumentException("Nieprawidłowa nazwa pliku CSV pomiaru.");
}

/// <summary>Moves a capture's CSV into the folder and writes its summary.</summary>
public interface IFpsCapturePublisher
{
    FpsCaptureLocation Location { get; }
    /// <summary>The commit gate: a cancelled token stops here, before the CSV becomes the result.</summary>
    string Commit(string rawCsv, string name, CancellationToken token);
    /// <summary>Keeps the CSV in the folder without making it a result.</summary>
    string Retain(string rawCsv, string name);
    void PublishSummary(FpsResult result);
}

public sealed class FpsCapturePublisher(FpsCaptureLocation location) : IFpsCapturePublisher
{
    public FpsCaptureLocation Location { get; } = location;

    public string Commit(string rawCsv, string name, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Move(rawCsv, name);
    }

    public string Retain(string rawCsv, string name) => Move(rawCsv, name);

    /// <summary>The JSON goes to a flushed temporary file and is then moved beside the CSV.</summary>
    public void PublishSummary(FpsResult result)
    {
        string json = Path.ChangeExtension(Location.Resolve(result.Csv), ".json"), temporary = json + ".tmp";
        try
        {
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(Json.Encode(result));
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            File.Move(temporary, json, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>A rename within the folder's volume; an existing file is never overwritten.</summary>
    private string Move(string rawCsv, string name)
    {
        string target = Location.Resolve(name);
        File.Move(rawCsv, target);
        return target;
    }
}

/// <summary>A capture that did not become a result. Artifact is the CSV evidence kept, if any.</summary>
public class FpsCaptureException(string message, Exception? inner = null, FpsCaptureArtifact? artifact = null, bool gameExited = false)
    : Exception(message, inner)
{
    public FpsCaptureArtifact? Artifact { get; } = artifact;
    public bool GameExited { get; } = gameExited;
}

/// <summary>A cancelled capture; Completed is its final owner record (dispose it to release the CSV).</summary>
public sealed class FpsCaptureCanceledException(FpsCaptureJournalOwnerRecord completed)
    : OperationCanceledException("Przerwano pomiar FPS. Surowy CSV, jeśli powstał, pozostaje; nie zapisano udanego wyniku.")
{
    public FpsCaptureJournalOwnerRecord Completed { get; } = completed;
}

/// <summary>
/// Runs PresentMon captures into one folder through the journal (FpsCaptureJournal): the owner is
/// written before the collector starts, the collector writes into the capture's raw directory,
/// and only after the own ETW session is stopped and the CSV analysed does the commit gate move
/// the CSV into the folder. A cancel before the gate keeps the CSV without a result; after the
/// gate the summary is published, and a failure there is finished later by RecoverAbandoned
/// without a new capture.
/// </summary>
public sealed class FpsCaptureArtifactStore
{
    private readonly IFpsCaptureRuntime runtime;
    private readonly IFpsCapturePublisher publisher;
    private readonly Action<FpsResult> validation;
    private readonly object gate = new();
    private CancellationTokenSource cancellation = new();

    public FpsCaptureArtifactStore(string folder, IFpsCaptureRuntime? runtime = null, IFpsCapturePublisher? publisher = null, Action<FpsResult>? analysisValidation = null)
    {
        this.publisher = publisher ?? new FpsCapturePublisher(FpsCaptureLocation.Prepare(folder));
        Folder = FpsCaptureJournal.Full(folder);
        if (!this.publisher.Location.Folder.Equals(Folder, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Publikacja pomiaru wskazuje inny folder.");
        this.runtime = runtime ?? new NativeFpsCaptureRuntime();
        validation = analysisValidation ?? ValidateCommitted;
    }

    public string Folder { get; }

    /// <summary>FpsCaptureJournal.StoreReady, StoreRecoverAbandoned or StoreRecoverInvalid.</summary>
    public string Inspect() => FpsCaptureJournal.Inspect(Folder);

    /// <summary>Cancels the running capture, or the next one when none runs yet.</summary>
    public void Cancel() { lock (gate) cancellation.Cancel(); }

    /// <summary>Captures and returns the committed CSV; Cancel stops the collector and closes the commit gate.</summary>
    public FpsCaptureArtifact Run(FpsCaptureOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        var request = operation.Request;
        request.Validate();
        if (string.IsNullOrWhiteSpace(operation.Id) || operation.Id.Length > 256 || operation.Id.Any(char.IsControl)) throw new ArgumentException("Nieprawidłowy identyfikator operacji pomiaru.");
        if (!FpsCaptureJournal.Full(request.Directory).Equals(Folder, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Folder pomiaru nie należy do tego magazynu FPS.");
        CancellationTokenSource cancel;
        lock (gate) cancel = cancellation;
        try { return Capture(operation, cancel.Token); }
        finally
        {
            // A used-up cancellation is replaced so the store can run the next capture.
            lock (gate) if (cancel.IsCancellationRequested && ReferenceEquals(cancellation, cancel)) cancellation = new();
        }
    }

    /// <summary>
    /// Finishes what a previous capture left: stops its own ETW session when the marker remains,
    /// publishes a committed but unpublished result (no new capture), or keeps the raw CSV of a
    /// capture that never finished. Returns the owners it finished.
    /// </summary>
    public IReadOnlyList<FpsCaptureJournalOwnerRecord> RecoverAbandoned()
    {
        using var lease = FpsCaptureJournal.Lock(Folder);
        if (FpsCaptureJournal.Inspect(Folder) == FpsCaptureJournal.StoreRecoverInvalid)
            throw new InvalidDataException("Zapis pomiarów FPS w tym folderze jest nieprawidłowy. Nie zmieniono żadnego pliku.");
        string manifest = FpsCaptureJournal.ManifestPath(Folder);
        if (!File.Exists(manifest)) return [];
        var record = FpsCaptureJournal.ReadOwnerRecord(manifest);
        try
        {
            bool marker = File.Exists(FpsCaptureJournal.ActivePath(Folder));
            if (!marker && !record.NeedsRecovery) { record.Dispose(); return []; }
            if (marker)
            {
                runtime.StopTraceAsync(record.Session).GetAwaiter().GetResult();
                FpsCaptureJournal.ClearActive(Folder);
            }
            if (record.PublicationState == FpsCaptureJournalOwnerRecord.PublicationStateCommitted && record.Status != FpsCaptureJournalOwnerRecord.StatusSucceeded)
            {
                if (record.Result is not { Intact: true }) throw new InvalidDataException("Zatwierdzony CSV pomiaru zmienił się lub zniknął; nie opublikowano wyniku.");
                Publish(record);
            }
            else if (record.Status == FpsCaptureJournalOwnerRecord.StatusRunning)
            {
                string rawCsv = Path.Combine(FpsCaptureJournal.RawDirectory(Folder, record.OwnerId), record.CsvName);
                record.Result = PreserveRaw(record, rawCsv);
                record.Status = FpsCaptureJournalOwnerRecord.StatusFailed;
                record.PublicationState = FpsCaptureJournalOwnerRecord.PublicationStateRaw;
                record.Error = "Pomiar przerwało zamknięcie aplikacji. Surowy CSV, jeśli powstał, zachowano.";
                FpsCaptureJournal.WriteOwnerRecord(Folder, record);
            }
            return [record];
        }
        catch { record.Dispose(); throw; }
    }

    private FpsCaptureArtifact Capture(FpsCaptureOperation operation, CancellationToken cancel)
    {
        var request = operation.Request;
        using var lease = FpsCaptureJournal.Lock(Folder);
        string state = FpsCaptureJournal.Inspect(Folder);
        if (state == FpsCaptureJournal.StoreRecoverInvalid) throw new InvalidDataException("Zapis pomiarów FPS w tym folderze jest nieprawidłowy (" + state + "). Nie uruchomiono pomiaru.");
        if (state != FpsCaptureJournal.StoreReady) throw new InvalidOperationException("Poprzedni pomiar FPS wymaga odzyskania (" + state + "). Nie uruchomiono nowego.");
        runtime.VerifyProcess(request.Identity);
        string tool = runtime.VerifyTool();
        var owner = Guid.NewGuid();
        var record = new FpsCaptureJournalOwnerRecord
        {
            OwnerId = owner, OperationId = operation.Id, Session = "OptiControl-" + owner.ToString("N"), Request = request,
            CsvName = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + owner.ToString("N") + ".csv",
        };
        string raw = FpsCaptureJournal.RawDirectory(Folder, owner), rawCsv = Path.Combine(raw, record.CsvName);
        // The owner is on disk before anything else exists, so a crash from here on leaves an
        // owner to recover; the marker then names the ETW session that recovery must stop.
        FpsCaptureJournal.WriteOwnerRecord(Folder, record);
        Directory.CreateDirectory(raw);
        FpsCaptureJournal.WriteActive(Folder, record.Session);
        Exception? failure = null;
        bool interrupted = false;
        try
        {
            // The timeout allows 20 seconds beyond the timed capture for tool start and shutdown.
            runtime.RunAsync(tool, ["--process_id", request.ProcessId.ToString(CultureInfo.InvariantCulture), "--output_file", rawCsv,
                "--timed", request.Seconds.ToString(CultureInfo.InvariantCulture), "--terminate_after_timed", "--terminate_on_proc_exit",
                "--session_name", record.Session, "--no_console_stats", "--no_track_input", "--v1_metrics"], request.Seconds + 20, cancel).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) { interrupted = true; }
        catch (Exception error) { failure = error; }
        try { runtime.StopTraceAsync(record.Session).GetAwaiter().GetResult(); }
        catch (Exception error)
        {
            // The marker stays, so recovery retries the stop of this own session.
            throw Fail(record, "Nie potwierdzono zatrzymania własnej sesji pomiaru. " + error.Message, error, PreserveRaw(record, rawCsv));
        }
        FpsCaptureJournal.ClearActive(Folder);
        if (interrupted) throw Canceled(record, rawCsv, true, null);
        if (failure is not null) throw Fail(record, "Pomiar FPS nie został ukończony: " + failure.Message, failure, PreserveRaw(record, rawCsv));
        bool exited = runtime.HasEnded(request.Identity);
        FpsResult analysis;
        try { analysis = FpsCaptureSession.AnalyzeRaw(rawCsv, request, false); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            throw Fail(record, (exited ? "Proces zakończył się podczas pomiaru. " : "") + "Nie przeanalizowano zapisu FPS: " + error.Message, error, null, exited);
        }
        if (exited)
        {
            // A game that quit mid-capture gives complete but unusable data: the CSV is kept in
            // the folder as evidence, without a summary.
            record.Result = FpsCaptureArtifact.Create(publisher.Retain(rawCsv, record.CsvName), analysis, false);
            record.PromotedName = record.CsvName;
            record.PublicationState = FpsCaptureJournalOwnerRecord.PublicationStateRetained;
            DeleteRaw(record);
            throw Fail(record, "Proces zakończył się podczas pomiaru. Surowy CSV zachowano; powtórz stabilną sesję gry.", null, record.Result, true, FpsCaptureJournalOwnerRecord.PublicationStateRetained);
        }
        string committed;
        try { committed = publisher.Commit(rawCsv, record.CsvName, cancel); }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw Canceled(record, rawCsv, false, analysis); }
        record.PromotedName = record.CsvName;
        record.Result = FpsCaptureArtifact.Create(committed, analysis, false);
        record.PublicationState = FpsCaptureJournalOwnerRecord.PublicationStateCommitted;
        FpsCaptureJournal.WriteOwnerRecord(Folder, record);
        try { Publish(record); }
        catch (Exception error)
        {
            record.Status = FpsCaptureJournalOwnerRecord.StatusFailed;
            record.Error = Bound("Nie dokończono publikacji wyniku: " + error.Message);
            try { FpsCaptureJournal.WriteOwnerRecord(Folder, record); } catch (Exception saveError) { error = new AggregateException(error, saveError); }
            throw new FpsCaptureException("Zapisano CSV pomiaru, ale nie dokończono publikacji wyniku. Odzyskiwanie dokończy ją bez nowego pomiaru. " + error.Message, error, record.Result);
        }
        return record.Result;
    }

    /// <summary>After the commit: raw directory removed, analysis validated, summary published.</summary>
    private void Publish(FpsCaptureJournalOwnerRecord record)
    {
        DeleteRaw(record);
        validation(record.Result!.Analysis);
        publisher.PublishSummary(record.Result.Analysis);
        record.Status = FpsCaptureJournalOwnerRecord.StatusSucceeded;
        record.Error = "";
        FpsCaptureJournal.WriteOwnerRecord(Folder, record);
    }

    /// <summary>The default validation: the committed CSV analysed again must give the same result.</summary>
    private void ValidateCommitted(FpsResult result)
    {
        result.ValidateMetrics();
        var fresh = FpsCapture.Analyze(File.ReadLines(publisher.Location.Resolve(result.Csv)), FpsCaptureSession.ProcessId(result.Identity));
        FpsCaptureSession.RequireSame(result, fresh);
    }

    /// <summary>
    /// The CSV of a cancelled capture stays in the folder without a summary, so it never counts as
    /// a result; a cancel before the collector wrote anything leaves no result at all.
    /// </summary>
    private FpsCaptureCanceledException Canceled(FpsCaptureJournalOwnerRecord record, string rawCsv, bool interrupted, FpsResult? analysis)
    {
        record.Status = FpsCaptureJournalOwnerRecord.StatusCanceled;
        if (File.Exists(rawCsv))
        {
            string kept = publisher.Retain(rawCsv, record.CsvName);
            record.PromotedName = record.CsvName;
            record.PublicationState = FpsCaptureJournalOwnerRecord.PublicationStateRetained;
            try { record.Result = FpsCaptureArtifact.Create(kept, analysis ?? FpsCaptureSession.AnalyzeRaw(kept, record.Request!, interrupted), interrupted); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
            {
                record.Error = Bound("Zachowany CSV nie nadaje się do analizy: " + error.Message);
            }
        }
        DeleteRaw(record);
        FpsCaptureJournal.WriteOwnerRecord(Folder, record);
        return new FpsCaptureCanceledException(record);
    }

    private FpsCaptureException Fail(FpsCaptureJournalOwnerRecord record, string message, Exception? inner, FpsCaptureArtifact? artifact,
        bool gameExited = false, string publication = FpsCaptureJournalOwnerRecord.PublicationStateRaw)
    {
        record.Status = FpsCaptureJournalOwnerRecord.StatusFailed;
        record.PublicationState = publication;
        record.Result = artifact;
        // A note left while keeping the raw CSV stays after the failure message.
        record.Error = Bound(record.Error.Length > 0 ? message + " " + record.Error : message);
        try { FpsCaptureJournal.WriteOwnerRecord(Folder, record); }
        catch (Exception saveError) { inner = inner is null ? saveError : new AggregateException(inner, saveError); }
        return new FpsCaptureException(message, inner, artifact, gameExited);
    }

    /// <summary>The raw CSV, left in the raw directory, as interrupted evidence; null when unusable.</summary>
    private static FpsCaptureArtifact? PreserveRaw(FpsCaptureJournalOwnerRecord record, string rawCsv)
    {
        if (!File.Exists(rawCsv)) return null;
        try { return FpsCaptureArtifact.Create(rawCsv, FpsCaptureSession.AnalyzeRaw(rawCsv, record.Request!, true), true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            record.Error = Bound("Surowy CSV zachowano, ale nie nadaje się do analizy: " + error.Message);
            return null;
        }
    }

    private void DeleteRaw(FpsCaptureJournalOwnerRecord record)
    {
        string raw = FpsCaptureJournal.RawDirectory(Folder, record.OwnerId);
        if (Directory.Exists(raw)) Directory.Delete(raw, true);
    }

    private static string Bound(string message) => message.Length > 4096 ? message[..4096] : message;
}
