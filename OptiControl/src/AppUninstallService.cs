/*
 * Runs one approved uninstaller at a time and keeps an audit trail of it. LaunchAsync re-reads the
 * registration from the catalog and re-runs the review, and it continues only if both still match
 * what the caller approved. It then saves a "Prepared" audit, starts the launcher, and saves
 * "Started", "Failed" or "Cancelled" copies under the same Id. SaveAudit writes each copy to
 * Uninstall/<Id>.json, so each save replaces the one before it. The launching flag and the held
 * process keep launches apart, and Dispose releases that process.
 */
using System.IO;
using System.Text;
using System.Text.Json.Serialization;

namespace OptiControl;

/// <summary>
/// One explicitly planned uninstaller run. The approved plan can only be
/// launched once; stale catalogs/registrations require a fresh review.
/// </summary>
public sealed record UninstallAudit(
    string Id, DateTimeOffset AtUtc, AppIdentity App,
    AppRegistration Registration, UninstallPlan Plan, string State,
    int? ProcessId = null, string Error = "");

/// <summary>
/// Serializes explicitly approved uninstaller launches.  The planner supplies
/// its token, while the launcher stays swappable for tests and alternative
/// native integrations.  Completion is intentionally observed but not inferred:
/// many uninstallers return before the application is gone.
/// </summary>
public sealed class AppUninstallService(
    string directory, AppUninstallCatalog? catalog = null,
    IAppUninstallLauncher? launcher = null,
    Func<InstalledApp, UninstallReview>? review = null,
    Action<UninstallAudit>? save = null,
    TimeProvider? clock = null) : IDisposable {
    readonly AppUninstallCatalog catalog = catalog ?? new();
    readonly IAppUninstallLauncher launcher = launcher ?? new NativeAppUninstallLauncher();
    /// <summary>
    /// When no save delegate is given, audits go to SaveAudit under the constructor's directory.
    /// </summary>
    readonly Action<UninstallAudit> save = save ?? (audit => SaveAudit(directory, audit));
    readonly Func<InstalledApp, UninstallReview> review = review ?? (app => AppUninstallPlanner.Review(app));
    readonly TimeProvider clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Process from the last launch, kept until a later launch sees it has exited or Dispose
    /// releases it.
    /// </summary>
    IUninstallProcess? running;
    /// <summary>
    /// Either 0 or 1. CompareExchange sets it so that overlapping LaunchAsync calls are rejected,
    /// and the finally block clears it.
    /// </summary>
    int launching;
    bool disposed;

    internal static void SaveAudit(string directory, UninstallAudit audit) {
        // Only 32 hex digits pass the "N" format, so the Id cannot put separators or dots into the
        // file name.
        if (!Guid.TryParseExact(audit.Id, "N", out _))
            throw new ArgumentException("Nieprawidłowy identyfikator audytu.");
        var folder = Path.Combine(directory, "Uninstall");
        Directory.CreateDirectory(folder);
        var final = Path.Combine(folder, audit.Id + ".json");
        // The random suffix keeps concurrent writers of the same Id from sharing a temporary file,
        // and CreateNew fails rather than reusing an existing one.
        var temporary = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var bytes = new UTF8Encoding(false).GetBytes(Json.Encode(audit));
                stream.Write(bytes);
                // Flushing to disk before the move means the final file never holds a partial
                // write.
                stream.Flush(true);
            }
            File.Move(temporary, final, true);
        } finally {
            // After a successful move the temporary file is gone, so this only removes leftovers
            // from a failed write.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// Revalidates the selected registration and approved command immediately
    /// before execution and records the intent before launching untrusted
    /// vendor code.
    /// </summary>
    public async Task<UninstallAudit> LaunchAsync(
        InstalledApp selected, UninstallPlan approved,
        CancellationToken token = default) {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Interlocked.CompareExchange(ref launching, 1, 0) != 0)
            throw new InvalidOperationException("Trwa uruchamianie deinstalatora.");
        UninstallAudit? journal = null;
        try {
            if (running is not null) {
                bool exited;
                // If HasExited cannot be read, the process is treated as still running and the new
                // launch is refused.
                try { exited = running.HasExited; }
                catch { exited = false; }
                if (!exited)
                    throw new InvalidOperationException("Poprzedni deinstalator nadal działa lub jego stanu nie można odczytać. Dokończ go przed następnym.");
                running.Dispose();
                running = null;
            }
            await Task.Run(() => {
                token.ThrowIfCancellationRequested();
                var live = catalog.ReadCurrent(selected.Identity);
                if (live is null || live != selected.Registration)
                    throw new InvalidOperationException("Rejestracja aplikacji zmieniła się lub zniknęła. Odśwież katalog i wybierz ją ponownie.");
                // Recompute under the same model used by the UI. A command
                // that appeared/disappeared or whose elevation changed after
                // review is not the command the user approved.
                var latest = review(selected);
                // A plan that is missing or differs from the approved one means the command
                // changed after the user saw it.
                if (latest.Plan is null || latest.Plan != approved)
                    throw new InvalidOperationException("Polecenie deinstalacji zmieniło się lub jest niedostępne. Odśwież katalog.");
                // Each launch gets a new Id, and later states reuse it through with-copies.
                journal = new(Guid.NewGuid().ToString("N"), clock.GetUtcNow(),
                    selected.Identity, live, approved, "Prepared");
                save(journal);
            }, token);
            // A cancellation that arrives after the Prepared save still reaches the catch below,
            // because journal is already set.
            token.ThrowIfCancellationRequested();
            // Dispose may run while the background check is in progress, so the audit is closed as
            // Cancelled before anything starts.
            if (disposed) {
                save(journal! with { State = "Cancelled", Error = "Zamknięto moduł przed uruchomieniem." });
                throw new ObjectDisposedException(nameof(AppUninstallService));
            }
            try { running = launcher.Start(approved); }
            catch (Exception ex) {
                var failed = journal! with { State = "Failed",
                    Error = CrashDiagnostics.Bound(ex.Message, 1200) };
                try { save(failed); }
                catch (Exception saveError) {
                    throw new IOException("Nie uruchomiono deinstalatora. Nie zapisano końcowego stanu audytu: "
                        + saveError.Message, ex);
                }
                // The original launcher error is rethrown only after its Failed state has been
                // saved.
                throw;
            }
            int? pid = null;
            // The pid stays null if the launcher returned no process or reading its Id throws.
            try { pid = running?.Id; } catch { /* already completed or inaccessible */ }
            var started = journal! with { State = "Started", ProcessId = pid };
            try { save(started); }
            catch (Exception saveError) {
                throw new IOException(
                    "Deinstalator mógł zostać uruchomiony, ale nie zapisano potwierdzenia audytu. Nie ponawiaj automatycznie; sprawdź okno instalatora i odśwież katalog.",
                    saveError);
            }
            return started;
        } catch (OperationCanceledException) when (token.IsCancellationRequested && journal is not null) {
            save(journal with { State = "Cancelled" });
            throw;
        } finally {
            Volatile.Write(ref launching, 0);
        }
    }

    /// <summary>
    /// Setting disposed lets a launch in progress reach the Cancelled path at the check after the
    /// background work.
    /// </summary>
    public void Dispose() {
        disposed = true;
        running?.Dispose();
        running = null;
    }
}

/// <summary>Composite uninstall-registry identity made portable for tests and audit records.</summary>
public sealed record AppIdentity(string Hive, int View, string Key) {
    public void Validate() {
        // Accepts only HKCU or HKLM, a 32 or 64 view, and a key name of 1–255 characters that is
        // not "." or ".." and has no slash, backslash or NUL. For example, ("HKLM", 64, "App")
        // passes and ("HKLM", 64, "A\\B") throws.
        if (Hive is not ("HKCU" or "HKLM") || View is not (32 or 64)
            || string.IsNullOrWhiteSpace(Key) || Key.Length > 255 || Key is "." or ".."
            || Key.IndexOfAny(['\\', '/', '\0']) >= 0)
            throw new ArgumentException("Nieprawidłowa tożsamość aplikacji.");
    }
    /// <summary>
    /// For example, ("HKCU", 32, key) gives "HKCU · 32 bit".
    /// </summary>
    public string Source => Hive + " · " + View + " bit";
}

public sealed record AppRegistration(
    string Name, string Version, string Publisher, string Location, string Command,
    long? EstimatedKiB, string InstallDate, bool WindowsInstaller,
    bool NoRemove, bool SystemComponent, string ReleaseType, string ParentKey,
    string MetadataIssue = "") {
    /// <summary>
    /// Any one of these makes the registration protected: the NoRemove flag, the SystemComponent
    /// flag, a non-empty ParentKey, or a non-empty ReleaseType.
    /// </summary>
    [JsonIgnore]
    public bool Protected => NoRemove || SystemComponent
        || ParentKey.Length > 0 || ReleaseType.Length > 0;
}
