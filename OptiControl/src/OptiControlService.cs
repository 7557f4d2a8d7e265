using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace OptiControl;

/// <summary>
/// One request to OptiControlService. ClientId names the view that sends it (each view polls with
/// its own id); the process fields are used by a capture start.
/// </summary>
public sealed record AppRequest(string Id, string ClientId, string Method)
{
    public const string FpsWorkspace = "fps", FpsCaptureStart = "fps.capture", FpsCaptureStatus = "fps.capture.status", ServiceStop = "service.stop";

    public int ProcessId { get; init; }
    public long ProcessStartedUtcTicks { get; init; }
    /// <summary>The process that owns the game window the user picked.</summary>
    public int WindowProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public int Seconds { get; init; }
    public string Scenario { get; init; } = "";
    public string Configuration { get; init; } = "";
}

/// <summary>
/// Ok is the outcome; TimedOut means the wait ended at its deadline: for a workspace poll that no
/// news came within the poll window, for any other request that the service did not answer in time.
/// </summary>
public sealed record AppResponse(bool Ok, bool TimedOut, string Code);

/// <summary>
/// The request side of the app for the FPS workspace. One worker thread answers requests in order
/// and never waits on a capture: the capture runs as its own job on FpsCaptureArtifactStore, and
/// status requests read a snapshot of that job, which stays after it ends. A workspace poll waits
/// up to AppTiming.PollMilliseconds for the job to change since the last answer given to the same
/// client. Every answer is compact JSON with the job snapshot. Stop ends admission of new
/// captures only: a running capture still finishes and its outcome is recorded, and requests are
/// answered until Dispose.
/// </summary>
public sealed class OptiControlService : IDisposable
{
    private const string Succeeded = "Succeeded", Canceled = "Canceled", Failed = "Failed";
    private const string ServiceClient = "optictl-service";

    private sealed class Pending(AppRequest request)
    {
        public AppRequest Request { get; } = request;
        public TaskCompletionSource<(AppResponse Response, string Text)> Reply { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly string folder;
    private readonly FpsCaptureArtifactStore store;
    private readonly BlockingCollection<Pending> queue = new();
    private readonly object gate = new();
    // The job revision each client last received; a poll reports news only past it.
    private readonly Dictionary<string, long> delivered = new(StringComparer.Ordinal);
    private readonly Stopwatch elapsed = new();
    private Thread? worker;
    private bool disposed, running, stopping;
    private long revision;
    private Task job = Task.CompletedTask;
    private string? requestId, outcome;
    private string phase = "Idle", csv = "", detail = "";
    private DateTimeOffset? startedUtc;
    private FpsResult? analysis;

    public OptiControlService(string folder, FpsCaptureArtifactStore? store = null)
    {
        this.folder = FpsCaptureJournal.Full(folder);
        this.store = store ?? new FpsCaptureArtifactStore(this.folder);
        if (!this.store.Folder.Equals(this.folder, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Magazyn pomiarów FPS należy do innego folderu.");
    }

    public bool IsRunning { get { lock (gate) return running; } }

    public void Start()
    {
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(OptiControlService));
            if (worker is not null) throw new InvalidOperationException("Usługa OptiControl już działa.");
            worker = new Thread(Loop) { IsBackground = true, Name = "OptiControl service" };
            worker.Start();
        }
    }

    /// <summary>Waits for the answer at most AppHost.ResponsivenessTimeoutMilliseconds.</summary>
    public AppResponse Request(AppRequest request, out string text)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(OptiControlService));
            if (worker is null) throw new InvalidOperationException("Usługa OptiControl nie została uruchomiona.");
        }
        var pending = new Pending(request);
        queue.Add(pending);
        if (!pending.Reply.Task.Wait(AppHost.ResponsivenessTimeoutMilliseconds))
        {
            text = "";
            return new(false, true, "SERVICE_TIMEOUT");
        }
        (var response, text) = pending.Reply.Task.Result;
        return response;
    }

    /// <summary>Stops admitting captures; always admitted, and a running capture is left to finish.</summary>
    public AppResponse Stop() => Request(new AppRequest("stop-" + Guid.NewGuid().ToString("N"), ServiceClient, AppRequest.ServiceStop), out _);

    public void Dispose()
    {
        Thread? thread;
        Task current;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            thread = worker; current = job;
            Monitor.PulseAll(gate);
        }
        queue.CompleteAdding();
        thread?.Join(AppHost.ResponsivenessTimeoutMilliseconds);
        // A capture still running is not cancelled: its journal lets it finish or be recovered.
        try { current.Wait(AppHost.ResponsivenessTimeoutMilliseconds); } catch (AggregateException) { }
    }

    private void Loop()
    {
        foreach (var pending in queue.GetConsumingEnumerable())
        {
            (AppResponse, string) reply;
            try { reply = Handle(pending.Request); }
            catch (Exception error)
            {
                reply = (new(false, false, "SERVICE_ERROR"), JsonSerializer.Serialize(new { Ok = false, Code = "SERVICE_ERROR", Message = error.Message }));
            }
            pending.Reply.TrySetResult(reply);
        }
    }

    private (AppResponse, string) Handle(AppRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Id) || string.IsNullOrWhiteSpace(request.ClientId) || request.Id.Length > 256)
            return Reply(request, false, "INVALID_REQUEST", "Żądanie bez poprawnego identyfikatora.");
        switch (request.Method)
        {
            case AppRequest.FpsWorkspace: return Poll(request);
            case AppRequest.FpsCaptureStart: return Admit(request);
            case AppRequest.ServiceStop: return StopService(request);
            case AppRequest.FpsCaptureStatus:
                bool ok;
                lock (gate) ok = outcome != Failed;
                return Reply(request, ok, "FPS_CAPTURE_STATUS", null);
            default: return Reply(request, false, "UNKNOWN_METHOD", "Nieznane żądanie: " + request.Method);
        }
    }

    private (AppResponse, string) Poll(AppRequest request)
    {
        lock (gate)
        {
            long known = delivered.TryGetValue(request.ClientId, out long seen) ? seen : 0;
            var deadline = AppTiming.Deadline(AppTiming.PollMilliseconds);
            while (revision <= known && !disposed && !deadline.IsExpired) Monitor.Wait(gate, deadline.Remaining);
            bool news = revision > known;
            return Reply(request, true, news ? "FPS_WORKSPACE" : "FPS_WORKSPACE_UNCHANGED", null, timedOut: !news);
        }
    }

    private (AppResponse, string) Admit(AppRequest request)
    {
        lock (gate)
        {
            if (running) return Reply(request, false, "FPS_CAPTURE_ALREADY_RUNNING", "Pomiar FPS już trwa. Poczekaj na jego koniec.");
            if (stopping) return Reply(request, false, "SERVICE_STOPPING", "Usługa kończy pracę; nie rozpoczęto nowego pomiaru.");
        }
        FpsCaptureRequest capture;
        try
        {
            // The window the user picked must belong to the measured process run.
            if (request.WindowProcessId != request.ProcessId) throw new ArgumentException("Wybrane okno należy do innego procesu niż mierzony. Odśwież listę gier.");
            capture = new FpsCaptureRequest(request.ProcessId, request.ProcessStartedUtcTicks, request.ProcessName, request.Seconds, folder, request.Scenario ?? "", request.Configuration ?? "");
            capture.Validate();
        }
        catch (ArgumentException error) { return Reply(request, false, "FPS_CAPTURE_INVALID_REQUEST", error.Message); }
        string state;
        try { state = store.Inspect(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Reply(request, false, "FPS_STORE_UNAVAILABLE", "Nie odczytano folderu pomiarów FPS: " + error.Message);
        }
        if (state == FpsCaptureJournal.StoreRecoverInvalid)
            return Reply(request, false, "FPS_STORE_INVALID", "Zapis pomiarów FPS w folderze jest nieprawidłowy. Nie uruchomiono pomiaru ani nie zmieniono plików; sprawdź folder.", state);
        if (state == FpsCaptureJournal.StoreRecoverAbandoned)
            return Reply(request, false, "FPS_CAPTURE_RECOVERY_REQUIRED", "Poprzedni pomiar FPS wymaga odzyskania przed nowym.", state);
        lock (gate)
        {
            running = true; requestId = request.Id; phase = "Running"; outcome = null;
            analysis = null; csv = ""; detail = "Pomiar FPS trwa. Możesz przechodzić między zakładkami.";
            startedUtc = DateTimeOffset.UtcNow; elapsed.Restart();
            Changed();
            var operation = new FpsCaptureOperation(request.Id, capture);
            job = Task.Factory.StartNew(() => RunJob(operation), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        return Reply(request, true, "FPS_CAPTURE_STARTED", "Rozpoczęto pomiar FPS.");
    }

    private void RunJob(FpsCaptureOperation operation)
    {
        string result, text;
        FpsResult? value = null;
        string path = "";
        try
        {
            using var artifact = store.Run(operation);
            result = Succeeded; value = artifact.Analysis; path = artifact.Csv;
            text = "Pomiar zakończony. Zachowano CSV i podsumowanie JSON.";
        }
        catch (FpsCaptureCanceledException error)
        {
            using (error.Completed) { result = Canceled; value = error.Completed.Result?.Analysis; path = error.Completed.Result?.Csv ?? ""; text = error.Message; }
        }
        catch (FpsCaptureException error)
        {
            using (error.Artifact) { result = Failed; value = error.Artifact?.Analysis; path = error.Artifact?.Csv ?? ""; text = error.Message; }
        }
        catch (Exception error) { result = Failed; text = "Pomiar nie został ukończony: " + error.Message; }
        lock (gate)
        {
            running = false; outcome = result; phase = result;
            analysis = value; csv = path; detail = text;
            elapsed.Stop();
            Changed();
        }
    }

    private (AppResponse, string) StopService(AppRequest request)
    {
        bool capture;
        lock (gate)
        {
            capture = running;
            if (!stopping) { stopping = true; Changed(); }
        }
        return Reply(request, true, "SERVICE_STOPPING", capture
            ? "Usługa nie przyjmuje nowych pomiarów. Trwający pomiar zostanie dokończony i zapisany."
            : "Usługa nie przyjmuje nowych pomiarów.");
    }

    private void Changed() { revision++; Monitor.PulseAll(gate); }

    /// <summary>Answers with the job snapshot; a null message gives the job's own text.</summary>
    private (AppResponse, string) Reply(AppRequest request, bool ok, string code, string? message, string? action = null, bool timedOut = false)
    {
        lock (gate)
        {
            if (!string.IsNullOrWhiteSpace(request.ClientId)) delivered[request.ClientId] = revision;
            var body = new
            {
                Ok = ok, Code = code, Message = message ?? detail, Action = action, Revision = revision, Accepting = !stopping,
                Job = new { IsRunning = running, Phase = phase, Outcome = outcome, RequestId = requestId, StartedUtc = startedUtc, Elapsed = elapsed.Elapsed, Analysis = analysis, Csv = csv },
            };
            return (new AppResponse(ok, timedOut, code), JsonSerializer.Serialize(body));
        }
    }
}
