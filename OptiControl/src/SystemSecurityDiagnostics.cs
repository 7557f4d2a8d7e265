/*
 * Reads Windows security state (virtualization-based security, memory integrity, Secure Boot) by
 * running a PowerShell script that prints one compact JSON object, then turns that object into
 * diagnostic checks. DashboardDiagnostics runs four readings in a fixed order: configuration,
 * system disk, change journal, then the security read. It collects them into one scan result, and
 * a failing reading becomes an "unavailable" check instead of ending the scan. SystemGuardian
 * keeps an on/off flag in a JSON file and replays journal records left in the Prepared status.
 * RegistryState describes a registry value whose data is stored JSON-encoded.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace OptiControl;
public static class SystemSecurityDiagnostics
{
    /// <summary>
    /// The script always prints an object with Version=1. Each probe has its own try/catch, so a
    /// failure fills only that probe's *Error field and leaves its data null. Parse relies on these
    /// exact field names. A DeviceGuard query that returns zero or several instances is reported as
    /// an error rather than guessed at.
    /// </summary>
    internal const string Query = @"
$result=[ordered]@{Version=1;DeviceGuard=$null;DeviceGuardError='';SecureBoot=$null;SecureBootError=''}
try {
    $dg=@(Get-CimInstance -Namespace 'root\Microsoft\Windows\DeviceGuard' -ClassName Win32_DeviceGuard -OperationTimeoutSec 5 -ErrorAction Stop)
    if($dg.Count -ne 1){throw 'Expected one Win32_DeviceGuard instance.'}
    $item=$dg[0]
    $result.DeviceGuard=[ordered]@{VbsStatus=$item.VirtualizationBasedSecurityStatus;ServicesConfigured=$item.SecurityServicesConfigured;ServicesRunning=$item.SecurityServicesRunning}
} catch {$result.DeviceGuardError=$_.Exception.Message}
try {$result.SecureBoot=[bool](Confirm-SecureBootUEFI -ErrorAction Stop)} catch {$result.SecureBootError=$_.Exception.Message}
$result | ConvertTo-Json -Depth 5 -Compress";
    public static Task<DiagnosticScanResult> ReadAsync() => ReadAsync(CancellationToken.None);
    /// <summary>
    /// Exceptions from the script run or from Parse reach the caller unchanged;
    /// DashboardDiagnostics.ScanAsync turns them into unavailable checks.
    /// </summary>
    public static async Task<DiagnosticScanResult> ReadAsync(CancellationToken token)
    {
        var output = await Maintenance.Script(Query, 20, token).ConfigureAwait(false);
        return Parse(output);
    }
    public static DiagnosticScanResult Parse(string json)
    {
        // Output that is empty, whitespace-only, or longer than 65,536 characters is rejected
        // before any decoding.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024)
            throw new InvalidDataException("Nieprawidłowa długość odczytu zabezpieczeń.");
        var evidence = Json.Decode<SystemSecurityEvidence>(json);
        if (evidence.Version != 1) throw new InvalidDataException("Nieobsługiwana wersja odczytu zabezpieczeń.");
        var results = new List<DiagnosticCheck>();
        var guard = evidence.DeviceGuard;
        var guardError = Clean(evidence.DeviceGuardError);
        // Any DeviceGuard error text makes vbs null even when a status number is present, so a
        // partial read never counts as a known state.
        int? vbs = guard is not null && guardError.Length == 0 ? guard.VbsStatus : null;
        // Status 0, 1 and 2 map to off, configured but not running, and running. Null or any other
        // number falls to the unavailable branch, which shows the probe's error text if there is
        // one.
        results.Add(vbs switch
        {
            0 => new DiagnosticCheck("vbs", "Zabezpieczenia oparte na wirtualizacji (VBS)", "Wyłączone", "Win32_DeviceGuard: VBS nie jest włączone. Sam odczyt nie zmienia ustawień.", "hardware"),
            1 => new DiagnosticCheck("vbs", "Zabezpieczenia oparte na wirtualizacji (VBS)", "Włączone, ale nie działają", "Konfiguracja VBS nie potwierdza uruchomienia. Sprawdź wymagania i zgodność w Zabezpieczeniach Windows.", "hardware", DiagnosticState.Attention),
            2 => new DiagnosticCheck("vbs", "Zabezpieczenia oparte na wirtualizacji (VBS)", "Działają", "System potwierdza działanie VBS. Stan integralności pamięci sprawdzamy osobno."),
            _ => Unavailable("vbs", "Zabezpieczenia oparte na wirtualizacji (VBS)", guardError.Length > 0 ? guardError : "Brak rozpoznanego stanu Win32_DeviceGuard (VBS).")
        });
        // The running list is checked before the configured list. HVCI (service 2) reported as
        // running counts only when vbs is 2; otherwise the pair is reported as inconsistent. Once
        // the running list is valid, an invalid configured list still yields a "not running,
        // configuration unknown" result instead of unavailable.
        if (guard is null || guardError.Length > 0 || !ValidServices(guard.ServicesRunning)) results.Add(Unavailable("hvci", "Integralność pamięci (HVCI)", guardError.Length > 0 ? guardError : "Brak poprawnej listy działających usług Win32_DeviceGuard."));
        else if (guard.ServicesRunning.Contains(2)) results.Add(vbs == 2 ? new DiagnosticCheck("hvci", "Integralność pamięci (HVCI)", "Działa", "Integralność kodu jest chroniona w środowisku izolowanym przez wirtualizację.") : Unavailable("hvci", "Integralność pamięci (HVCI)", "Niespójny odczyt: usługa HVCI zgłasza działanie bez potwierdzenia uruchomienia VBS. Powtórz odczyt."));
        else if (!ValidServices(guard.ServicesConfigured)) results.Add(new DiagnosticCheck("hvci", "Integralność pamięci (HVCI)", "Nie działa · konfiguracja nieznana", "System nie potwierdza działania integralności pamięci. Jej konfiguracja jest niedostępna."));
        else if (guard.ServicesConfigured.Contains(2)) results.Add(new DiagnosticCheck("hvci", "Integralność pamięci (HVCI)", "Skonfigurowana, ale nie działa", "Samo włączenie opcji nie potwierdza działania ochrony. Sprawdź zgodność sterowników i stan w Zabezpieczeniach Windows.", "hardware", DiagnosticState.Attention));
        else results.Add(new DiagnosticCheck("hvci", "Integralność pamięci (HVCI)", "Nie działa i nie jest skonfigurowana", "System nie zgłasza konfiguracji ani uruchomienia integralności pamięci."));
        var sbError = Clean(evidence.SecureBootError);
        // Secure Boot is shown only when there is no error text and the value is not null.
        // Otherwise the check carries the administrator/UEFI hint, followed by the error or a
        // generic message.
        results.Add(sbError.Length == 0 && evidence.SecureBoot is { } value
            ? new DiagnosticCheck("secure-boot", "Bezpieczny rozruch (Secure Boot)", value ? "Włączony" : "Wyłączony", "Stan zwrócony przez Confirm-SecureBootUEFI. Sprawdzenie nie zmienia firmware ani certyfikatów rozruchowych.")
            : Unavailable("secure-boot", "Bezpieczny rozruch (Secure Boot)", "Odczyt może wymagać uruchomienia OptiControl jako administrator i obsługi UEFI. " + (sbError.Length > 0 ? sbError : "Brak wyniku Confirm-SecureBootUEFI.")));
        return new DiagnosticScanResult(DateTimeOffset.UtcNow, results.ToArray());
    }
    /// <summary>
    /// A list is valid when it is non-null, has at most 64 entries and has no negative values. A 0
    /// may appear only if every entry is 0. For example, [] and [0] pass, [1,2] passes, and [0,2]
    /// fails.
    /// </summary>
    private static bool ValidServices(int[]? values) => values is { Length: <= 64 } && values.All(v => v >= 0) && (!values.Contains(0) || !values.Any(v => v != 0));
    /// <summary>
    /// Null or whitespace becomes "". Other text is trimmed and cut to at most 1,200 characters.
    /// </summary>
    private static string Clean(string? text) => string.IsNullOrWhiteSpace(text) ? "" : text.Trim()[..Math.Min(text.Trim().Length, 1_200)];
    internal static DiagnosticCheck Unavailable(string id, string title, string detail, string page = "hardware") => new(id, title, "Nie udało się odczytać", detail, page, DiagnosticState.Unavailable);
    /// <summary>
    /// Produces the same three ids that Parse emits, so a failed security read still fills the same
    /// three dashboard rows.
    /// </summary>
    internal static DiagnosticScanResult UnavailableReport(Exception error) => new(DateTimeOffset.UtcNow, [Unavailable("vbs", "Zabezpieczenia oparte na wirtualizacji (VBS)", Clean(error.Message)), Unavailable("hvci", "Integralność pamięci (HVCI)", Clean(error.Message)), Unavailable("secure-boot", "Bezpieczny rozruch (Secure Boot)", Clean(error.Message))]);
}
/// <summary>
/// Each data source is a delegate supplied to the constructor; For wires up the real ones.
/// </summary>
public sealed class DashboardDiagnostics
{
    private readonly Func<HealthSnapshot> configuration;
    private readonly Func<DiskSpaceReading> disk;
    private readonly Func<IReadOnlyList<ChangeRecord>> journal;
    private readonly Func<CancellationToken, Task<DiagnosticScanResult>> security;
    public DashboardDiagnostics(Func<HealthSnapshot> configuration, Func<DiskSpaceReading> disk, Func<IReadOnlyList<ChangeRecord>> journal, Func<CancellationToken, Task<DiagnosticScanResult>> security)
    { this.configuration = configuration; this.disk = disk; this.journal = journal; this.security = security; }
    public static DashboardDiagnostics For(ChangeManager changes, Func<CancellationToken, Task<DiagnosticScanResult>>? security = null)
        => new(HealthSnapshot.ReadConfiguration,
            () => { var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!); return new DiskSpaceReading(drive.AvailableFreeSpace, drive.TotalSize); },
            changes.SnapshotRecords,
            security ?? SystemSecurityDiagnostics.ReadAsync);
    /// <summary>
    /// The readings run one after another and append to the shared checks list, so the result order
    /// is fixed. Cancellation through the token is rethrown. Any other exception, including a
    /// cancellation not caused by this token, becomes an unavailable check.
    /// </summary>
    public async Task<DiagnosticScanResult> ScanAsync(CancellationToken token = default, IProgress<string>? progress = null)
    {
        var checks = new List<DiagnosticCheck>();
        await Gather("configuration", "Konfiguracja", "hardware", "1 / 4 · Konfiguracja…", () =>
        { var item = configuration(); if (string.IsNullOrWhiteSpace(item.Cpu) || string.IsNullOrWhiteSpace(item.Power)) throw new InvalidDataException("Brak kompletnego odczytu procesora i planu zasilania."); return new DiagnosticCheck("configuration", "Konfiguracja", item.Cpu, "Plan zasilania: " + item.Power, "hardware"); }).ConfigureAwait(false);
        // The warning threshold is under 10% free. For example, 40 GiB free of 500 GiB gives 0.08,
        // so the check is marked Attention. Sizes are divided by 2^30, so 42,949,672,960 bytes
        // displays as 40.0.
        await Gather("disk", "Dysk systemowy", "storage", "2 / 4 · Miejsce na dysku…", () =>
        { var item = disk(); if (item.Total <= 0 || item.Free < 0 || item.Free > item.Total) throw new InvalidDataException("Nieprawidłowy odczyt pojemności dysku."); var low = item.Free / (double)item.Total < 0.10; return new DiagnosticCheck("disk", "Dysk systemowy", $"Dostępne {item.Free / 1_073_741_824.0:F1} GB z {item.Total / 1_073_741_824.0:F1} GB", low ? "Mniej niż 10% wolnego miejsca. Przejrzyj pliki przed wyborem czyszczenia." : "Odczyt dostępnego miejsca; nie jest testem wydajności ani stanu technicznego dysku.", "storage", low ? DiagnosticState.Attention : DiagnosticState.Read); }).ConfigureAwait(false);
        // Both NeedsRecovery and Prepared records count as unfinished.
        await Gather("history", "Historia", "safety", "3 / 4 · Dziennik zmian…", () =>
        { var unfinished = journal().Count(r => r.Status is "NeedsRecovery" or "Prepared"); return new DiagnosticCheck("history", "Historia", unfinished == 0 ? "Brak niedokończonych zmian" : $"{unfinished} operacji wymaga sprawdzenia", "Otwórz Historię, aby przejrzeć stan i możliwości odzyskania.", "safety", unfinished > 0 ? DiagnosticState.Attention : DiagnosticState.Read); }).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        progress?.Report("4 / 4 · Stan zabezpieczeń…");
        // If the security read fails, it is replaced by three unavailable checks rather than
        // dropping the security rows.
        try { checks.AddRange((await security(token).ConfigureAwait(false)).Checks); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) { checks.AddRange(SystemSecurityDiagnostics.UnavailableReport(error).Checks); }
        token.ThrowIfCancellationRequested();
        return new DiagnosticScanResult(DateTimeOffset.UtcNow, checks.ToArray());
        // Runs the reading on the thread pool and checks the token before and after it, so a
        // cancellation that arrives while a reading is in progress still stops the scan before the
        // next step.
        async Task Gather(string id, string title, string page, string message, Func<DiagnosticCheck> read)
        { token.ThrowIfCancellationRequested(); progress?.Report(message); try { checks.Add(await Task.Run(() => { token.ThrowIfCancellationRequested(); return read(); }, token).ConfigureAwait(false)); } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; } catch (Exception error) { checks.Add(SystemSecurityDiagnostics.Unavailable(id, title, error.Message, page)); } token.ThrowIfCancellationRequested(); }
    }
}
public static class SystemGuardian
{
    private sealed class Saved { public bool Enabled { get; set; } = true; }
    private const string FileName="guardian.json";
    /// <summary>
    /// A missing file means enabled. Read, access or JSON errors also fall back to enabled.
    /// </summary>
    public static bool IsEnabled(string dataDirectory)
    {
        try{var path=Path.Combine(dataDirectory,FileName); return !File.Exists(path)||Json.Decode<Saved>(File.ReadAllText(path)).Enabled;}
        catch(Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {return true;}
    }
    /// <summary>
    /// Creates the directory if needed and overwrites any previous file.
    /// </summary>
    public static void SetEnabled(string dataDirectory,bool enabled)
    { Directory.CreateDirectory(dataDirectory); File.WriteAllText(Path.Combine(dataDirectory,FileName),Json.Encode(new Saved{Enabled=enabled})); }
    /// <summary>
    /// Returns only Prepared records, newest first. NeedsRecovery records, which the dashboard does
    /// count, are not included here.
    /// </summary>
    public static IReadOnlyList<ChangeRecord> Interrupted(ChangeManager changes)
        => changes.SnapshotRecords()
            .Where(r=>r.Status=="Prepared")
            .OrderByDescending(r=>r.CreatedUtc)
            .ToList();
    public sealed record Result(int Restored,IReadOnlyList<string> Titles,IReadOnlyList<string> Failures);
    /// <summary>
    /// Each record is restored on its own. A failure is recorded as "title: message" and the loop
    /// continues, so Restored always equals Titles.Count.
    /// </summary>
    public static Result Recover(ChangeManager changes)
    {
        var restored=new List<string>(); var failures=new List<string>();
        foreach(var record in Interrupted(changes)) try{changes.Restore(record);restored.Add(record.Title);}catch(Exception error){failures.Add(record.Title+": "+error.Message);}
        return new Result(restored.Count,restored,failures);
    }
}
/// <summary>
/// Kind holds a RegistryValueKind as an int. Data holds the value JSON-encoded, so a string value
/// keeps its quotes. A new instance has Exists false and Kind DWord.
/// </summary>
public sealed class RegistryState
{
    public bool Exists { get; set; }
    public int Kind { get; set; } = (int)RegistryValueKind.DWord;
    public string Data { get; set; } = "";
    public static RegistryState Dword(int value) => new() { Exists = true, Kind = (int)RegistryValueKind.DWord, Data = Json.Encode(value) };
    public static RegistryState String(string value) => new() { Exists = true, Kind = (int)RegistryValueKind.String, Data = Json.Encode(value) };
    /// <summary>
    /// Hex text is upper-cased before encoding, so "ab01" and "AB01" are stored the same.
    /// </summary>
    public static RegistryState Binary(string hex) => new() { Exists = true, Kind = (int)RegistryValueKind.Binary, Data = Json.Encode(hex.ToUpperInvariant()) };
}
