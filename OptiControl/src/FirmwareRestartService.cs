/*
 * Asks Windows, once per service instance, to restart straight into the UEFI firmware setup, and
 * keeps a JSON journal of each request. RequestAsync checks admin rights and the approved
 * snapshot's evidence, re-reads the firmware state, and checks both again before building the
 * shutdown command. It then saves a "Prepared" record, runs the command, and rewrites the same
 * record as "Requested", "Unconfirmed" or "Cancelled". Two shared flags control this: busy rejects
 * overlapping calls, and attempted, once set, blocks every later request. The public constructor
 * wires the platform reader, admin check, file journal and process runner; the internal one lets
 * callers substitute each of them.
 */
using System.Text;

namespace OptiControl;

public sealed record FirmwareRequestAudit(string Id, DateTimeOffset AtUtc,
    FirmwareSnapshot Approved, FirmwareSnapshot Rechecked, string State,
    string Command, string Error = "");

/// <summary>Requests, never schedules, one Windows UEFI destination.</summary>
public sealed class FirmwareRestartService
{
    /// <summary>
    /// Produces the fresh snapshot used for the second check, after the caller's approval.
    /// </summary>
    readonly Func<CancellationToken, Task<FirmwareSnapshot>> read;
    readonly Func<bool> admin;
    readonly Action<FirmwareRequestAudit> save;
    readonly Func<string, string[], Task> run;
    readonly TimeProvider clock;
    /// <summary>
    /// busy is taken with CompareExchange and released in finally; attempted is set just before the
    /// command runs and is never cleared.
    /// </summary>
    int busy, attempted;
    /// <summary>
    /// Hook invoked after the Prepared record is saved and before attempted is set.
    /// </summary>
    internal Action? OnCommandReady;
    public bool Attempted => Volatile.Read(ref attempted) != 0;

    public FirmwareRestartService(string directory) : this(
        new PlatformReadWorker().ReadFirmwareAsync,
        () => Platform.IsAdmin,
        a => Save(directory, a),
        async (file, args) => await Maintenance.Run(file, args, 15).ConfigureAwait(false), TimeProvider.System)
    { }

    internal FirmwareRestartService(Func<CancellationToken, Task<FirmwareSnapshot>> read,
        Func<bool> admin, Action<FirmwareRequestAudit> save,
        Func<string, string[], Task> run, TimeProvider clock)
    { this.read = read; this.admin = admin; this.save = save; this.run = run; this.clock = clock; }

    /// <summary>
    /// shutdown.exe from the system directory with /r /fw /t 0, which means restart into firmware
    /// setup with no delay.
    /// </summary>
    internal static (string File, string[] Args) Command() =>
        (Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
         ["/r", "/fw", "/t", "0"]);

    /// <summary>
    /// The id must be a 32-digit "N" GUID, so it can't carry path characters. The record is written
    /// to a temp file, flushed to disk, and then moved over the final file.
    /// </summary>
    internal static void Save(string directory, FirmwareRequestAudit audit)
    {
        if (!Guid.TryParseExact(audit.Id, "N", out _))
            throw new ArgumentException("Nieprawidłowy identyfikator żądania firmware.");
        var journals = Path.Combine(directory, "FirmwareRequests");
        Directory.CreateDirectory(journals);
        var path = Path.Combine(journals, audit.Id + ".json");
        // A random suffix plus CreateNew means two writers never share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = new UTF8Encoding(false).GetBytes(Json.Encode(audit));
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only cleans up after a
            // failure.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>Direct entry to firmware interface. This method never
    /// schedules a later restart and never retries a successfully sent one.</summary>
    public async Task<FirmwareRequestAudit> RequestAsync(FirmwareSnapshot approved,
        CancellationToken token = default)
    {
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            throw new InvalidOperationException("Trwa obsługa żądania UEFI.");
        FirmwareRequestAudit? journal = null;
        try
        {
            token.ThrowIfCancellationRequested();
            if (Attempted)
                throw new InvalidOperationException("Żądanie restartu wysłano lub jego wynik jest niepewny. Sprawdź stan Windows. Nie ponawiamy go automatycznie.");
            if (!admin()) throw new UnauthorizedAccessException("Bezpośrednie wejście do UEFI wymaga administratora.");
            if (!approved.Evidence.CanEnterSetup)
                throw new InvalidOperationException("Najpierw potwierdź odczytem obsługę wejścia do UEFI.");
            // Capabilities or rights may change after approval, so the command runs only if a
            // fresh read still confirms both.
            var rechecked = await read(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (!admin() || !rechecked.Evidence.CanEnterSetup)
                throw new InvalidOperationException("Nie potwierdzono już uprawnień lub obsługi wejścia do UEFI. Wykonaj nowy odczyt.");
            var (command, args) = Command();
            journal = new FirmwareRequestAudit(Guid.NewGuid().ToString("N"), clock.GetUtcNow(),
                approved, rechecked, "Prepared", command + " " + string.Join(" ", args));
            // The Prepared record is written before the command, so evidence exists even if the
            // restart follows immediately.
            save(journal);
            token.ThrowIfCancellationRequested();
            OnCommandReady?.Invoke();
            // Set before running, so a failed or ambiguous run still blocks any retry.
            Volatile.Write(ref attempted, 1);
            try { await run(command, args).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // A host can report failure after already accepting the
                // request. Do not turn that into a new source of restart work.
                var unknown = journal with
                { State = "Unconfirmed", Error = CrashDiagnostics.Bound(ex.Message, 1200) };
                // Journal errors are ignored here so that the run failure is what reaches the
                // caller.
                try { save(unknown); } catch { }
                throw new IOException("Nie potwierdzono przyjęcia żądania restartu. Windows mógł je otrzymać; nie ponawiaj automatycznie. " + ex.Message, ex);
            }
            var final = journal with { State = "Requested" };
            try { save(final); }
            catch (Exception ex)
            {
                throw new IOException("Windows przyjął polecenie, ale nie zapisano końcowego audytu. Brak potwierdzenia rzeczywistego wejścia do UEFI.", ex);
            }
            return final;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested && !Attempted && journal is not null)
        {
            // Reached only when cancellation happens after the journal exists but before the
            // attempt, for example at the check just after saving.
            save(journal with { State = "Cancelled" });
            throw;
        }
        finally
        {
            Volatile.Write(ref busy, 0);
        }
    }
}
