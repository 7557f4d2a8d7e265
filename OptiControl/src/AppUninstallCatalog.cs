/*
 * Builds a snapshot of installed programs from the per-user and machine-wide uninstall registry
 * keys, in both 64- and 32-bit views on 64-bit Windows. ReadAsync asks the source for each
 * hive/view pair in turn. It keeps only entries that belong to that pair and pass Valid, and
 * records a per-source state and note. It then merges entries seen in several views into one list
 * sorted for display.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Principal;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// Size converts KiB to megabytes, so 3072 becomes "3.0 MB". Type checks a metadata issue first,
/// then Protected, then WindowsInstaller.
/// </summary>
public sealed record InstalledApp(AppIdentity Identity, AppRegistration Registration, IReadOnlyList<int> Views)
{ public string Name => Registration.Name; public string Version => Registration.Version; public string Publisher => Registration.Publisher; public string Scope => Identity.Hive == "HKCU" ? "Bieżące konto" : "Wszystkie konta"; public string Source => Identity.Hive + " · " + string.Join("/", Views) + " bit"; public string Size => Registration.EstimatedKiB is { } v ? $"{v / 1024.0:F1} MB" : "Nie podano"; public string Type => Registration.MetadataIssue.Length > 0 ? "Błąd metadanych" : Registration.Protected ? "Składnik / ograniczone usuwanie" : Registration.WindowsInstaller ? "MSI" : "Program"; }
public sealed record AppCatalogPart(string Hive, int View, AppReadState State, IReadOnlyList<InstalledApp> Apps, string Note = "", bool LimitReached = false);

public sealed record AppCatalogReport(DateTimeOffset CapturedUtc, IReadOnlyList<AppCatalogPart> Sources, IReadOnlyList<InstalledApp> Apps)
{ public string Summary => $"Pozycje: {Apps.Count} · źródła niedostępne: {Sources.Count(s => s.State == AppReadState.Unavailable)} · niepełne: {Sources.Count(s => s.State == AppReadState.Partial)}."; }

public sealed class AppUninstallCatalog
{
    public const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall"; public const int SourceLimit = 5000;
    private readonly IAppCatalogSource _source; private readonly TimeProvider _clock;
    public AppUninstallCatalog(IAppCatalogSource? source = null, TimeProvider? clock = null) { _source = source ?? new NativeAppCatalogSource(); _clock = clock ?? TimeProvider.System; }
    public async Task<AppCatalogReport> ReadAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var captured = _clock.GetUtcNow();
        return await Task.Run(() =>
        {
            var parts = new List<AppCatalogPart>();
            // The 64-bit view comes first, so when entries are merged below, the first identity in
            // each group comes from the 64-bit view.
            string[] hives = ["HKCU", "HKLM"]; int[] views = Environment.Is64BitOperatingSystem ? [64, 32] : [32];
            foreach (var hive in hives) foreach (var view in views)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var raw = _source.ReadScope(hive, view, token); var candidates = new List<InstalledApp>(); int invalid = 0;
                    // At most 5001 entries are examined. The kept list is cut to SourceLimit when
                    // the part is built.
                    foreach (var item in raw.Apps.Take(5001))
                    {
                        token.ThrowIfCancellationRequested();
                        // An entry whose hive or view differs from the scope being read counts as
                        // invalid, as does one that fails Valid or throws ArgumentException in
                        // Validate.
                        try { item.Identity.Validate(); if (item.Identity.Hive != hive || item.Identity.View != view || !Valid(item.Registration)) { invalid++; continue; } candidates.Add(new InstalledApp(item.Identity, item.Registration, Array.AsReadOnly(new[] { view }))); }
                        catch (ArgumentException) { invalid++; }
                    }
                    bool limited = raw.LimitReached || raw.Apps.Count > SourceLimit; var state = raw.State;
                    // A source that reported Unavailable but still produced usable entries is
                    // shown as Partial instead.
                    if (invalid > 0 || limited || candidates.Any(a => a.Registration.MetadataIssue.Length > 0) || (state == AppReadState.Unavailable && candidates.Count > 0)) state = AppReadState.Partial;
                    parts.Add(new AppCatalogPart(hive, view, state, candidates.Take(SourceLimit).ToArray().AsReadOnly(), CrashDiagnostics.Bound(raw.Note, 1200) + (invalid > 0 ? $" Pominięte nieprawidłowe wpisy: {invalid}." : ""), limited));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex) { parts.Add(new AppCatalogPart(hive, view, AppReadState.Unavailable, [], CrashDiagnostics.Bound(ex.Message, 1200), false)); }
            }
            token.ThrowIfCancellationRequested();
            // Entries are merged when they share a hive, a case-insensitive key and an equal
            // Registration. An app found under both views becomes one item with Views [64, 32].
            var apps = parts.SelectMany(p => p.Apps).GroupBy(a => (a.Identity.Hive, a.Identity.Key.ToUpperInvariant(), a.Registration))
                .Select(g => new InstalledApp(g.First().Identity, g.Key.Registration, g.Select(a => a.Identity.View).Distinct().OrderByDescending(v => v).ToArray().AsReadOnly()))
                .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.Publisher, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.Identity.Hive, StringComparer.Ordinal).ThenBy(a => a.Identity.Key, StringComparer.OrdinalIgnoreCase).ThenByDescending(a => a.Identity.View).ToArray().AsReadOnly();
            return new AppCatalogReport(captured, parts.AsReadOnly(), apps);
        }, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Name must be non-blank and at most 2048 characters. Every text field must be at most 32767
    /// characters with no NUL. EstimatedKiB must be absent or non-negative.
    /// </summary>
    internal static bool Valid(AppRegistration app) => !string.IsNullOrWhiteSpace(app.Name) && app.Name.Length <= 2048 && app.Command.Length <= 32767 &&
        new[] { app.Name, app.Version, app.Publisher, app.Location, app.Command, app.InstallDate, app.ReleaseType, app.ParentKey, app.MetadataIssue }.All(s => s.Length <= 32767 && !s.Contains('\0')) && app.EstimatedKiB is null or >= 0;
    /// <summary>
    /// This reads a single entry directly from the source and skips the Valid check applied during
    /// ReadAsync.
    /// </summary>
    public AppRegistration ReadCurrent(AppIdentity id) { id.Validate(); return _source.Read(id); }
    public static string StateText(AppReadState state) => state == AppReadState.Read ? "Odczytano" : state == AppReadState.Partial ? "Odczyt niepełny" : "Nie udało się odczytać";
}
