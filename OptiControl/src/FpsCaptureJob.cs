/*
 * Runs one FPS capture at a time in the background against a single results folder, and reports
 * its progress as a snapshot with a revision number. Start validates a request and refuses while a
 * capture or recovery is running, or while a saved session manifest is left in the folder. It then
 * runs FpsCapture.CaptureAsync on a worker task, and the task's outcome sets the phase. A cleanup
 * failure keeps its manifest as pending, and StopAsync later cancels any running capture, awaits
 * it and retries stopping that saved session. FpsCaptureStore keeps the manifest in
 * .sessions/active.json and will not replace one that belongs to another session id.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Security.Cryptography;

namespace OptiControl;

public sealed class FpsCaptureJob
{
    /// <summary>
    /// Guards every mutable field below, and both the public calls and the worker-task callbacks
    /// take it before they touch job state.
    /// </summary>
    private readonly object gate = new();
    private readonly string folder;
    private readonly IFpsCaptureRuntime runtime;
    private readonly TimeProvider clock;
    /// <summary>
    /// Starts as a completed task, so StopAsync can await it before any capture has run.
    /// </summary>
    private Task completion = Task.CompletedTask;
    private CancellationTokenSource? cancellation;
    private FpsCaptureManifest? pending;
    private string phase = "Idle", message = "Brak aktywnego pomiaru FPS.";
    /// <summary>
    /// Bumped on each Update and again when a run or recovery ends, so a poller can see that a
    /// Snapshot changed even when the phase text repeats.
    /// </summary>
    private long revision;
    private FpsCaptureRequest? request;
    private FpsResult? result;
    private DateTimeOffset started;
    /// <summary>
    /// active marks a running capture and recovering a running StopAsync retry. invalidStore marks
    /// a manifest that could not be read, which blocks Start until StopAsync reads it again.
    /// </summary>
    private bool active, recovering, invalidStore;

    /// <summary>
    /// A manifest that reads cleanly puts the job into Recovery. A read failure of the listed kinds
    /// sets invalidStore instead of throwing, so the job can still be built and can report the
    /// problem.
    /// </summary>
    public FpsCaptureJob(string folder, IFpsCaptureRuntime? runtime = null, TimeProvider? clock = null)
    {
        // Stored as a full path so Start can compare a request's directory to it without regard to
        // case.
        this.folder = Path.GetFullPath(folder);
        this.runtime = runtime ?? new NativeFpsCaptureRuntime();
        this.clock = clock ?? TimeProvider.System;
        try
        {
            pending = new FpsCaptureStore(folder).Read();
            if (pending is not null)
            {
                phase = "Recovery";
                message = "Pozostał zapis poprzedniej sesji FPS. Ponów zatrzymanie przed nowym pomiarem.";
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException)
        {
            invalidStore = true;
            phase = "Recovery";
            message = "Nie odczytano zapisu sesji FPS; nie uruchomiono nowej ani nie zatrzymano obcej sesji. " + error.Message;
        }
    }

    public FpsCaptureJobState Snapshot()
    {
        // The second-to-last flag means a capture or recovery is in progress. The last one means a
        // saved session must be dealt with before Start accepts a request.
        lock (gate) return new(revision, phase, message, request, started, result, active || recovering, pending is not null || invalidStore);
    }

    public Task Completion { get { lock (gate) return completion; } }
    /// <summary>
    /// Callers must already hold gate, because this method does not lock by itself.
    /// </summary>
    private void Update(string next, string text) { phase = next; message = text; revision++; }

    public void Start(FpsCaptureRequest next)
    {
        next.Validate();
        // Full paths are compared while ignoring case, so a relative or differently cased path to
        // the same folder passes. Any other folder is rejected before the lock is taken.
        if (!Path.GetFullPath(next.Directory).Equals(folder, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Folder pomiaru nie należy do tego zadania FPS.");
        lock (gate)
        {
            if (active || recovering) throw new InvalidOperationException("Pomiar FPS lub zatrzymywanie nadal trwa.");
            // Reads the store again only when nothing is pending in memory, which catches a
            // manifest written since construction. A read failure here reaches the caller rather
            // than setting invalidStore.
            pending ??= new FpsCaptureStore(folder).Read();
            if (pending is not null || invalidStore) throw new InvalidOperationException("Najpierw ponów zatrzymanie poprzedniej sesji FPS lub sprawdź uszkodzony zapis.");
            request = next;
            result = null;
            started = clock.GetUtcNow();
            active = true;
            cancellation = new();
            var token = cancellation.Token;
            // Runs on the capture task. Once cancellation is requested it drops stage reports, so
            // a late report cannot overwrite the Stopping phase set by RequestStop. Stage names it
            // does not know fall back to the preparing text.
            Action<string> progress = progress =>
            {
                lock (gate)
                {
                    if (cancellation?.IsCancellationRequested == true) return;
                    Update(progress, progress switch { "Capturing" => "Pomiar FPS trwa. Możesz przechodzić między zakładkami.", "Stopping" => "Kończenie własnej sesji pomiaru…", "Analyzing" => "Obliczanie wyników FPS…", "Saving" => "Zapisywanie podsumowania…", _ => "Przygotowywanie pomiaru FPS…" });
                }
            };
            Update("Preparing", "Przygotowywanie pomiaru FPS…");
            // The worker takes gate for each update, so even if it starts at once it waits until
            // Start has assigned completion and released the lock.
            completion = Task.Run(async () =>
            {
                try
                {
                    var value = await FpsCapture.CaptureAsync(next, token, runtime, progress).ConfigureAwait(false);
                    lock (gate) { result = value; Update("Completed", $"Pomiar zakończony. Zachowano CSV i podsumowanie JSON."); }
                }
                catch (FpsCleanupException error)
                {
                    // The manifest is kept in memory so StopAsync can retry stopping that session
                    // without reading it back from disk. Until then, Start refuses new captures.
                    lock (gate) { pending = error.Manifest; Update("Recovery", error.Message); }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Reached only when this job's own token was cancelled. A cancellation from
                    // anywhere else goes to the general handler and is reported as Failed.
                    lock (gate) Update("Cancelled", "Przerwano pomiar. Surowy CSV, jeśli powstał, pozostaje; nie zapisano udanego wyniku.");
                }
                catch (Exception error)
                {
                    lock (gate) Update("Failed", "Pomiar nie został ukończony: " + error.Message);
                }
                finally
                {
                    // Runs after every outcome. Clearing the source turns a later RequestStop into
                    // a no-op, and the revision bump lets pollers see active turn false.
                    lock (gate) { active = false; cancellation?.Dispose(); cancellation = null; revision++; }
                }
            });
        }
    }

    public void RequestStop()
    {
        lock (gate)
        {
            // Returns quietly when nothing is running, so StopAsync can call it in every case.
            if (!active || cancellation is null) return;
            Update("Stopping", "Przerywanie pomiaru i zatrzymywanie własnej sesji…");
            cancellation.Cancel();
        }
    }

    public async Task StopAsync()
    {
        RequestStop();
        // The task is taken under the lock but awaited outside it, because the worker needs gate
        // in order to finish.
        Task current; lock (gate) current = completion;
        await current.ConfigureAwait(false);
        FpsCaptureManifest manifest;
        lock (gate)
        {
            // Covers the case where Start ran again while this call was waiting for the previous
            // task.
            if (active) throw new InvalidOperationException("Uruchomiono nowy pomiar podczas zatrzymywania.");
            if (recovering) throw new InvalidOperationException("Odzyskiwanie FPS już trwa.");
            if (invalidStore)
            {
                // If the read throws again, invalidStore stays set, because the assignment after
                // Read is never reached.
                pending = new FpsCaptureStore(folder).Read(); invalidStore = false;
                if (pending is null) Update("Idle", "Nie znaleziono zapisu sesji do odzyskania.");
            }
            if (pending is null) return;
            // recovering is set before the lock is released, so Start and a second StopAsync are
            // refused while RecoverAsync runs outside the lock.
            manifest = pending; recovering = true; Update("Recovery", "Ponawianie zatrzymania poprzedniej sesji FPS…");
        }
        // pending is cleared only after RecoverAsync succeeds. On failure the manifest stays
        // pending for another retry and the exception is rethrown.
        try { await FpsCapture.RecoverAsync(folder, runtime, manifest).ConfigureAwait(false); lock (gate) { pending = null; Update("Cancelled", "Potwierdzono zatrzymanie poprzedniej sesji FPS."); } }
        catch (Exception error) { lock (gate) Update("Recovery", "Nie potwierdzono zatrzymania: " + error.Message); throw; }
        finally { lock (gate) { recovering = false; revision++; } }
    }
}

public sealed record FpsCaptureRequest(int ProcessId, long StartedUtcTicks, string ProcessName, int Seconds, string Directory, string Scenario, string Configuration)
{
    /// <summary>
    /// Joins the process id and its start ticks, for example 1234:638000000000000000. A reused
    /// process id with a different start time therefore gives a different identity string.
    /// </summary>
    public string Identity => $"{ProcessId}:{StartedUtcTicks}";
    public void Validate()
    {
        // Builds a PriorityTarget from the identity and discards it, so any exception from its
        // constructor rejects the request before the checks below.
        _ = new PriorityTarget(Identity);
        // Only 30, 60 or 120 seconds pass. A request for 45 seconds throws here.
        if (StartedUtcTicks > DateTime.MaxValue.Ticks || Seconds is not (30 or 60 or 120) || string.IsNullOrWhiteSpace(ProcessName) || string.IsNullOrWhiteSpace(Directory)) throw new ArgumentException("Wybierz proces oraz 30, 60 lub 120 sekund.");
        if (Scenario is null || Configuration is null || Scenario.Length > 2048 || Configuration.Length > 32768) throw new ArgumentException("Opis scenariusza może mieć do 2048, a konfiguracji do 32768 znaków.");
    }
}

/// <summary>
/// The decoded form of active.json. The setters serve JSON decoding, and Validate checks each
/// decoded value.
/// </summary>
public sealed class FpsCaptureManifest
{
    public int Version { get; set; } = 1;
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string Session { get; set; } = "";
    public string Csv { get; set; } = "";
    public string Identity { get; set; } = "";
    public int Seconds { get; set; }
    public string State { get; set; } = "Prepared";
    public string Error { get; set; } = "";
    public void Validate()
    {
        // Ties both names to the id. If the id's N form is the hex string d, Session must equal
        // OptiControl-d and Csv must end with -d.csv, so a manifest that names another session's
        // trace or file is rejected.
        if (Version != 1 || Id == Guid.Empty || Session != "OptiControl-" + Id.ToString("N") || !OwnedFpsTrace.ValidName(Session) || !FpsHistory.ValidCsvName(Csv) || !Csv.EndsWith("-" + Id.ToString("N") + ".csv", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(Identity) || Seconds is not (30 or 60 or 120) || State is not ("Prepared" or "Recovery") || Error is null || Error.Length > 4096) throw new InvalidDataException("Nieprawidłowy zapis własnej sesji FPS. Nie zatrzymano żadnej obcej sesji.");
        _ = new PriorityTarget(Identity);
    }
}

public sealed class FpsCaptureStore(string folder)
{
    private readonly string directory = Path.Combine(Path.GetFullPath(folder), ".sessions");
    public string ActivePath { get; } = Path.Combine(Path.Combine(Path.GetFullPath(folder), ".sessions"), "active.json");
    /// <summary>
    /// The lock file is opened with FileShare.None, so a second Acquire on the same folder fails
    /// with an IOException until the first stream is disposed.
    /// </summary>
    public IDisposable Acquire()
    {
        Directory.CreateDirectory(directory);
        return new FileStream(Path.Combine(directory, "capture.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public FpsCaptureManifest? Read()
    {
        if (!File.Exists(ActivePath)) return null;
        // Shares read, write and delete access, so this read does not block a Save that is
        // replacing the file.
        using var source = new FileStream(ActivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Rejects manifests over 64 KiB before decoding them.
        if (source.Length > 64 * 1024) throw new InvalidDataException("Zbyt duży zapis sesji FPS.");
        using var reader = new StreamReader(source);
        var value = Json.Decode<FpsCaptureManifest>(reader.ReadToEnd());
        value.Validate();
        return value;
    }
    public void Save(FpsCaptureManifest value)
    {
        value.Validate();
        // Saving over a manifest with the same id is allowed, so its state can change. A manifest
        // with a different id is left untouched.
        var original = Read();
        if (original is not null && original.Id != value.Id) throw new InvalidOperationException("Nie nadpisano zapisu innej sesji FPS.");
        Directory.CreateDirectory(directory);
        var temporary = ActivePath + ".tmp";
        // The full text is written and flushed to disk in a temporary file before being moved over
        // active.json, so the manifest is replaced only once the complete new text is on disk.
        using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { var bytes = System.Text.Encoding.UTF8.GetBytes(Json.Encode(value)); output.Write(bytes); output.Flush(flushToDisk:true); }
        File.Move(temporary, ActivePath, true);
    }
    /// <summary>
    /// Deletes only when no manifest is stored or the stored one has this id. File.Delete does
    /// nothing when the file is missing.
    /// </summary>
    public void Clear(Guid id) { var value = Read(); if (value is not null && value.Id != id) throw new InvalidOperationException("Zapis FPS należy do innej sesji."); File.Delete(ActivePath); }
}

/// <summary>
/// Carries the manifest of a session whose trace stop was not confirmed. The capture worker in
/// FpsCaptureJob stores it as pending for StopAsync.
/// </summary>
public sealed class FpsCleanupException(FpsCaptureManifest manifest, Exception error) : Exception("Nie potwierdzono zatrzymania pomiaru FPS. Użyj ponowienia zatrzymania; zapis odzyskiwania pozostaje na dysku. " + error.Message, error)
{
    public FpsCaptureManifest Manifest { get; } = manifest;
}

public sealed class NativeFpsCaptureRuntime : IFpsCaptureRuntime
{
    /// <summary>
    /// Can be injected so process launching can be replaced. The public constructor uses
    /// Process.Start and turns a null result into an IOException.
    /// </summary>
    private readonly Func<ProcessStartInfo, Process> start;

    public NativeFpsCaptureRuntime() : this(info => Process.Start(info) ?? throw new IOException("Nie uruchomiono PresentMon.")) { }
    internal NativeFpsCaptureRuntime(Func<ProcessStartInfo, Process> start) { this.start = start; }

    /// <summary>
    /// Opens the target and disposes it at once, so this only checks that opening succeeds.
    /// </summary>
    public void VerifyProcess(string identity) { using var _ = new PriorityTarget(identity).Open(); }
    public bool HasEnded(string identity) => new PriorityTarget(identity).HasEnded;
    public string VerifyTool()
    {
        var tool = Path.Combine(AppContext.BaseDirectory, "tools", "PresentMon.exe");
        if (!File.Exists(tool)) throw new FileNotFoundException("Brak dołączonego narzędzia PresentMon.");
        // Pins and hashes the tool as a check, and the stream is released again on return.
        using var _ = PinBundledTool(tool);
        return tool;
    }
    /// <summary>
    /// For any path other than the bundled tool location it returns null without checking anything.
    /// For that location it hashes the file and returns the still-open stream, which allows other
    /// readers but no writers while it is held.
    /// </summary>
    internal static FileStream? PinBundledTool(string tool)
    {
        var expected = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "tools", "PresentMon.exe"));
        if (!string.Equals(Path.GetFullPath(tool), expected, StringComparison.OrdinalIgnoreCase)) return null;
        var stream = new FileStream(expected, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (Convert.ToHexString(SHA256.HashData(stream)) != "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF") throw new InvalidDataException("Nieprawidłowa suma kontrolna PresentMon. Przywróć narzędzie z paczki aplikacji.");
            return stream;
        }
        catch { stream.Dispose(); throw; }
    }
    public async Task RunAsync(string tool, string[] arguments, int timeoutSeconds, CancellationToken token)
    {
        // Accepts only 1 to 300 seconds.
        if (timeoutSeconds is < 1 or > 300) throw new ArgumentOutOfRangeException(nameof(timeoutSeconds));
        // Checked before launch, so a call that is already cancelled starts no process.
        token.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(tool){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}; foreach (var argument in arguments) info.ArgumentList.Add(argument);
        Process started;
        // The tool stays pinned and hash-checked across the launch, and is released once the
        // process has started.
        using (PinBundledTool(tool)) started = start(info);
        using (var process = started)
        {
            // Both pipes are drained from the start, so a full output buffer cannot stall the
            // process.
            var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
            // Off the caller's context, as in Maintenance.RunCore: a blocking caller must not deadlock.
            try { await Task.Run(() => process.WaitForExitAsync(linked.Token)).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // On a timeout or caller cancellation the process is killed, and its exit and
                // output are each awaited for up to five seconds. Caller cancellation is then
                // rethrown as OperationCanceledException, and anything else becomes a
                // TimeoutException.
                if (!process.HasExited) process.Kill();
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                await Task.WhenAll(output, error).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("PresentMon przekroczył zaplanowany czas pomiaru.");
            }
            var results = await Task.WhenAll(output, error).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            // Standard output and then standard error, joined by CRLF, form the detail of a
            // nonzero-exit error.
            var detail = results[0] + "\r\n" + results[1];
            if (process.ExitCode != 0) throw new IOException("PresentMon: kod " + process.ExitCode + ". " + detail.Trim());
        }
    }
    /// <summary>
    /// Runs the blocking stop off the caller's thread. After ten seconds the wait ends with a
    /// TimeoutException, while the stop itself keeps running.
    /// </summary>
    public Task StopTraceAsync(string session) => Task.Run(() => OwnedFpsTrace.Stop(session)).WaitAsync(TimeSpan.FromSeconds(10));
}
