/*
 * Builds the installed-application catalog from the registry Uninstall keys of a given hive and
 * registry view, and maps change-owner tags to Polish labels for the UI. ReadScope enumerates
 * subkeys and turns each into an AppRegistration through Entry and Parse. It records bad metadata
 * on the entry rather than dropping it, and counts per-entry failures so one broken key yields a
 * Partial scope instead of a failed one. Read re-opens a single entry by its identity.
 */
using System.Security.Cryptography;
namespace OptiControl;
public sealed class NativeAppCatalogSource : IAppCatalogSource
{
  /// <summary>
  /// Only the exact string "HKCU" selects CurrentUser; any other hive string falls to LocalMachine.
  /// Only view 64 selects the 64-bit view; every other number opens the 32-bit view.
  /// </summary>
  static Microsoft.Win32.RegistryKey Root(string hive, int view) {
    var h = hive == "HKCU" ? Microsoft.Win32.RegistryHive.CurrentUser : Microsoft.Win32.RegistryHive.LocalMachine;
    return Microsoft.Win32.RegistryKey.OpenBaseKey(h, view == 64 ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32); }
  /// <summary>
  /// Takes a value lookup instead of a key, so it can be fed without the registry. Missing values
  /// become empty or false without an issue. Values of the wrong type or with embedded nulls are
  /// recorded in issues so the entry still loads.
  /// </summary>
  internal static AppRegistration? Parse(Func<string, object?> value) { var issues = new List<string>(); string Text(string name, int maximum = 32767) { var raw = value(name); if (raw is null) return "";
    // A non-string DisplayName gets a placeholder name instead of "", so the entry is kept rather
    // than skipped by the blank-name check below.
    if (raw is not string text) { issues.Add(name); return name == "DisplayName" ? "Nazwa niedostępna (nieprawidłowy wpis)" : ""; }
    if (text.Contains('\0') || text.Length > maximum) { issues.Add(name); return CrashDiagnostics.Bound(text.Replace('\0', '�'), maximum); } return text; }
    // Only an int, as a registry DWORD is returned, counts as a flag; any other type is reported
    // as an issue and read as false.
    bool Bool(string name) { var raw = value(name); if (raw is null) return false; if (raw is int v) return v != 0;
      issues.Add(name);
      return false; }
    // An absent or whitespace-only name returns null, which callers treat as "not an app" and skip
    // silently.
    string name = Text("DisplayName", 2048); if (string.IsNullOrWhiteSpace(name)) return null; var rawSize = value("EstimatedSize");
    // A DWORD arrives as a signed int and is reinterpreted as unsigned, so -1 becomes 4294967295
    // rather than being rejected. A long is accepted only when it is non-negative.
    var size = rawSize is int z ? (long?)unchecked((uint)z) : rawSize is long l && l >= 0 ? l : null;
    if (rawSize is not null && size is null) issues.Add("EstimatedSize");
    var result = new AppRegistration(name, Text("DisplayVersion"), Text("Publisher"), Text("InstallLocation"), Text("UninstallString"), size, Text("InstallDate"),
      Bool("WindowsInstaller"), Bool("NoRemove"), Bool("SystemComponent"), Text("ReleaseType"), Text("ParentKeyName"), "");
    // Distinct keeps a value name listed once even when it failed more than once.
    if (issues.Count > 0) result = result with { MetadataIssue = "Nieprawidłowe metadane: " + string.Join(", ", issues.Distinct()) + "." };
    return AppUninstallCatalog.Valid(result) ? result : throw new InvalidDataException("Nieprawidłowe dane aplikacji."); }
  /// <summary>
  /// DoNotExpandEnvironmentNames keeps %VAR% text unexpanded, as stored in the key.
  /// </summary>
  static AppRegistration? Entry(Microsoft.Win32.RegistryKey key) => Parse(name => key.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames));
  public AppCatalogPart ReadScope(string hive, int view, CancellationToken token) {
    // Validates hive and view through a throwaway identity before any registry key is opened.
    new AppIdentity(hive, view, "probe").Validate();
    var apps = new List<InstalledApp>(); int bad = 0; string detail = ""; bool truncated = false;
    try {
      using var root = Root(hive, view); using var catalog = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
      if (catalog is null) return new(hive, view, AppReadState.Read, apps.AsReadOnly(), "Brak klucza katalogu.", false);
      // At most 5000 subkeys are read, in case-insensitive name order, so the kept set is stable
      // between runs. Truncation marks the scope Partial.
      var all = catalog.GetSubKeyNames(); truncated = all.Length > 5000;
      foreach (var sub in all.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(5000)) {
        // A subkey deleted between listing and opening counts as a bad entry instead of aborting
        // the scan.
        token.ThrowIfCancellationRequested(); try { using var key = catalog.OpenSubKey(sub); if (key is null) throw new IOException("Wpis zniknął podczas odczytu."); var r = Entry(key); if (r is null) continue;
          apps.Add(new(new(hive, view, sub), r, Array.AsReadOnly([view])));
          if (r.MetadataIssue.Length > 0) { bad++; detail = r.MetadataIssue; } }
        catch(Exception ex) { bad++; detail = CrashDiagnostics.Bound(ex.Message, 400); }
      }
      token.ThrowIfCancellationRequested();
      return new(hive, view, bad > 0 || truncated ? AppReadState.Partial : AppReadState.Read, apps.AsReadOnly(), $"Wpisy z błędem odczytu lub metadanych: {bad}." + (detail.Length == 0 ? "" : " Ostatni błąd: " + detail), truncated);
    } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
    catch(Exception ex) { return new(hive, view, apps.Count == 0 ? AppReadState.Failed : AppReadState.Partial, apps.AsReadOnly(), CrashDiagnostics.Bound(ex.Message, 1200), truncated); }
  }
  public AppRegistration? Read(AppIdentity identity) { identity.Validate(); using var root = Root(identity.Hive, identity.View);
    using var key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + identity.Key); return key is null ? null : Entry(key); }
}
public static class ChangeOwners
{
  public const string GameSessionPrefix="wizard:pro:session";
  /// <summary>
  /// Null is treated like an empty owner, which means a manual change from History.
  /// </summary>
  public static string Describe(string? owner)
  {
    owner??="";
    if(owner.Length==0)return "ręcznie (Historia)";
    // Checked before the switch, because session owners carry a suffix after this prefix and would
    // never match "wizard:pro" exactly.
    if(owner.StartsWith(GameSessionPrefix,StringComparison.Ordinal))return "sesja gry (profil Premium)";
    return owner switch
    {
      "wizard:basic"=>"profil Podstawowy",
      "wizard:pro"=>"profil Premium",
      "wizard:peripherals"=>"profil Peryferia",
      "wizard:gamer"=>"profil Gracza",
      "wizard:startup"=>"autostart OptiControl",
      "power-ultimate"=>"Zasilanie: plan Najwyższa wydajność",
      "power-duplicates"=>"Zasilanie: porządkowanie planów",
      _ when owner.StartsWith("graphics:",StringComparison.Ordinal)=>"Grafika w grze",
      _ when owner.StartsWith("game-manual:",StringComparison.Ordinal)=>"ręczne ustawienie gry",
      _=>"inna funkcja OptiControl"
    };
  }
  public static string Describe(ChangeRecord record)=>Describe(record.OperationOwner);
  /// <summary>
  /// Returns the most recent still-pending record for the kind and target, meaning the change that
  /// currently holds that setting.
  /// </summary>
  public static ChangeRecord? Holder(IEnumerable<ChangeRecord> records,string kind,string target)
    =>records.LastOrDefault(r=>r.Pending&&r.Kind==kind&&r.Target==target);
  public static string ChangedBy(ChangeRecord record)
    =>"Zmienione przez: "+Describe(record);
}
