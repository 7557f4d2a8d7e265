/*
 * Removes optional Store app packages, for the current account or for new accounts, and restores
 * them. Only packages whose name, publisher and full-name shape match the fixed Catalog are
 * accepted. ScanAsync lists packages through the injected IDebloatApi and keeps those that pass
 * ValidateCandidate. RemoveAsync checks the selection again, rescans, and confirms each removal
 * with a second listing. Every run is written as a JSON file under the Debloat folder, and Save
 * rewrites that file after each state change. Removed reads those files back to build the list
 * that RestoreAsync works from; RestoreAsync re-registers an app or says the Store is needed.
 */
using System.Text.RegularExpressions;

namespace OptiControl;

public sealed class DebloatService
{
    /// <summary>
    /// Does all package listing, removal and re-registration, so a substitute passed to the
    /// constructor replaces every native call.
    /// </summary>
    private readonly IDebloatApi api;
    /// <summary>
    /// Called only when the NewUsers scope is involved, during a scan and during a removal.
    /// </summary>
    private readonly Func<bool> isAdmin;
    private readonly string directory;

    /// <summary>
    /// A null API or admin check falls back to NativeDebloatApi and Platform.IsAdmin; the Debloat
    /// folder is created only on the first Save.
    /// </summary>
    public DebloatService(string data, IDebloatApi? packageApi = null, Func<bool>? admin = null)
    {
        directory = Path.Combine(data, "Debloat");
        api = packageApi ?? new NativeDebloatApi();
        isAdmin = admin ?? (() => Platform.IsAdmin);
    }

    /// <summary>
    /// Allow-list for ValidateCandidate and Removed; names are matched without regard to case and
    /// must stay unique, since SingleOrDefault throws on two matches.
    /// </summary>
    public static IReadOnlyList<DebloatSpec> Catalog { get; } = Array.AsReadOnly<DebloatSpec>(
    [
        new("Clipchamp.Clipchamp", "Clipchamp", "Usuwa edytor filmów Clipchamp.", "yxz26nhyzhsrt", "9P1J8S7CCWWT"),
        new("Microsoft.BingNews", "Wiadomości", "Usuwa aplikację wiadomości Microsoft.", "8wekyb3d8bbwe", "9WZDNCRFHVFW"),
        new("Microsoft.BingWeather", "Pogoda", "Usuwa aplikację Pogoda; widżety mogą działać osobno.", "8wekyb3d8bbwe", "9WZDNCRFJ3Q2"),
        new("Microsoft.MicrosoftSolitaireCollection", "Microsoft Solitaire", "Usuwa kolekcję pasjansów.", "8wekyb3d8bbwe", "9WZDNCRFHWD2"),
        new("Microsoft.MicrosoftOfficeHub", "Microsoft 365 / Office Hub", "Usuwa aplikację startową Microsoft 365, nie klasyczny pakiet Office.", "8wekyb3d8bbwe", "9WZDNCRD29V9"),
        new("Microsoft.GetHelp", "Uzyskaj pomoc", "Usuwa aplikację pomocy Microsoft.", "8wekyb3d8bbwe", "9PKDZBMV1H3T"),
        new("Microsoft.Getstarted", "Porady / Wprowadzenie", "Usuwa aplikację porad i wprowadzenia do Windows.", "8wekyb3d8bbwe", "9WZDNCRDTBJJ"),
        new("Microsoft.People", "Kontakty", "Usuwa aplikację Kontakty i jej dane lokalne.", "8wekyb3d8bbwe", "9NBLGGH10PG8"),
        new("Microsoft.WindowsFeedbackHub", "Centrum opinii", "Usuwa aplikację wysyłania opinii o Windows.", "8wekyb3d8bbwe", "9NBLGGH4R32N"),
        new("Microsoft.WindowsMaps", "Mapy Windows", "Usuwa Mapy Windows i ich dane lokalne.", "8wekyb3d8bbwe", "9WZDNCRDTBVB"),
        new("Microsoft.YourPhone", "Łącze z telefonem", "Wyłącza korzystanie z aplikacji łączącej komputer z telefonem.", "8wekyb3d8bbwe", "9NMPJ99VJBWV"),
        new("Microsoft.ZuneMusic", "Odtwarzacz multimedialny / Groove", "Usuwa tę aplikację do odtwarzania muzyki i multimediów.", "8wekyb3d8bbwe", "9WZDNCRFJ3PT"),
        new("Microsoft.ZuneVideo", "Filmy i TV", "Usuwa aplikację Filmy i TV; zakupione treści mogą wymagać innego odtwarzacza.", "8wekyb3d8bbwe", "9WZDNCRFJ3P2"),
        new("Microsoft.OutlookForWindows", "Outlook (nowy)", "Usuwa nowy Outlook i jego dane lokalne; nie usuwa klasycznego Outlooka.", "8wekyb3d8bbwe", "9NRX63209R7B"),
        new("Microsoft.Todos", "Microsoft To Do", "Usuwa aplikację list zadań; zsynchronizowane dane pozostają na koncie.", "8wekyb3d8bbwe", "9NBLGGH5R558"),
        new("Microsoft.PowerAutomateDesktop", "Power Automate", "Usuwa aplikację automatyzacji pulpitu. Zapisz używane przepływy przed usunięciem.", "8wekyb3d8bbwe", "9NFTCH6J7FHV"),
        new("Microsoft.SkypeApp", "Skype", "Usuwa starszą aplikację Skype i jej dane lokalne.", "8wekyb3d8bbwe", "9WZDNCRFJ364"),
        new("MicrosoftTeams", "Teams / Czat", "Usuwa osobistą aplikację Teams / Czat.", "8wekyb3d8bbwe", null),
        new("MSTeams", "Microsoft Teams", "Usuwa Teams. Nie wybieraj, jeśli używasz go do pracy lub nauki.", "8wekyb3d8bbwe", "XP8BT8DW290MPQ"),
        new("Microsoft.MixedReality.Portal", "Portal rzeczywistości mieszanej", "Usuwa portal obsługi gogli Windows Mixed Reality.", "8wekyb3d8bbwe", "9NG1H8B3ZC7M"),
        new("Microsoft.Microsoft3DViewer", "Przeglądarka 3D", "Usuwa przeglądarkę modeli 3D.", "8wekyb3d8bbwe", null),
        new("Microsoft.Copilot", "Microsoft Copilot", "Usuwa samodzielną aplikację Copilot; nie wyłącza funkcji AI w innych programach.", "8wekyb3d8bbwe", "9NHT9RB2F4HD"),
        new("Microsoft.WindowsCalculator", "Kalkulator", "Usuwa Kalkulator. Zachowaj, jeśli z niego korzystasz.", "8wekyb3d8bbwe", "9WZDNCRFHVN5"),
        new("Microsoft.WindowsCamera", "Aparat", "Usuwa aplikację Aparat; nie usuwa sterownika kamery.", "8wekyb3d8bbwe", "9WZDNCRFJBBG"),
        new("Microsoft.Windows.Photos", "Zdjęcia", "Usuwa aplikację Zdjęcia. Potrzebny będzie inny program do otwierania zdjęć.", "8wekyb3d8bbwe", "9WZDNCRFJBH4"),
        new("Microsoft.MicrosoftStickyNotes", "Karteczki / Sticky Notes", "Usuwa aplikację notatek i jej lokalne dane. Najpierw wyeksportuj ważne notatki.", "8wekyb3d8bbwe", "9NBLGGH4QGHW"),
        new("Microsoft.WindowsNotepad", "Notatnik", "Usuwa nowoczesny Notatnik. Zachowaj, jeśli używasz go do edycji plików tekstowych.", "8wekyb3d8bbwe", "9MSMLRH6LZF3"),
        new("Microsoft.Paint", "Paint", "Usuwa Paint. Nie dotyczy zapisanych poza aplikacją obrazów.", "8wekyb3d8bbwe", "9PCFS5B6T72H"),
        new("Microsoft.MSPaint", "Paint 3D (starszy pakiet)", "Usuwa starszy Paint 3D i jego dane lokalne.", "8wekyb3d8bbwe", null),
        new("Microsoft.ScreenSketch", "Narzędzie Wycinanie", "Usuwa aplikację zrzutów ekranu; jej skróty i funkcje mogą przestać działać.", "8wekyb3d8bbwe", "9MZ95KL8MR0L"),
        new("Microsoft.WindowsSoundRecorder", "Rejestrator dźwięku", "Usuwa aplikację nagrywania dźwięku. Zabezpiecz wcześniej nagrania.", "8wekyb3d8bbwe", "9WZDNCRFHWKN"),
        new("MicrosoftCorporationII.QuickAssist", "Szybka pomoc", "Usuwa aplikację zdalnej pomocy technicznej.", "8wekyb3d8bbwe", "9P7BP5VNWKX5"),
        new("Microsoft.GamingApp", "Xbox (aplikacja)", "Usuwa interfejs Xbox / Game Pass. Zachowaj, jeśli korzystasz z tych gier. Nie usuwa Gaming Services.", "8wekyb3d8bbwe", "9MV0B5HZVK9Z"),
        new("Microsoft.Office.OneNote", "OneNote (wersja Store)", "Usuwa aplikację OneNote ze Sklepu i dane lokalne. Najpierw zsynchronizuj lub wyeksportuj notesy.", "8wekyb3d8bbwe", "9WZDNCRFHVJL"),
        new("Microsoft.WindowsAlarms", "Zegar i alarmy", "Usuwa aplikację Zegar wraz z funkcjami alarmów i sesji skupienia.", "8wekyb3d8bbwe", "9WZDNCRFJ3PR"),
        new("microsoft.windowscommunicationsapps", "Poczta i Kalendarz (starsze)", "Usuwa starsze aplikacje poczty i kalendarza oraz ich dane lokalne.", "8wekyb3d8bbwe", "9WZDNCRFHVQM")
    ]);

    public static void ValidateScope(DebloatScope scope)
    {
        // Also rejects values cast from integers that match neither named member.
        if (scope is not (DebloatScope.CurrentUser or DebloatScope.NewUsers)) throw new ArgumentException("Nieznany zakres debloatu.");
    }

    public static void ValidateCandidate(DebloatCandidate candidate)
    {
        // The null-conditional also covers a null candidate, so both cases give the same
        // ArgumentException.
        if (candidate?.Package is null) throw new ArgumentException("Brak pakietu.");
        ValidateScope(candidate.Scope);
        var p = candidate.Package;
        var s = Catalog.SingleOrDefault(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
        // A catalogued name is still refused when Windows marks the package as framework, resource
        // or non-removable.
        if (s is null || p.IsFramework || p.IsResourcePackage || p.NonRemovable)
            throw new InvalidOperationException("Pakiet nie należy do katalogu opcjonalnych aplikacji lub jest chroniony.");
        // Identity must fit the spec exactly: for Microsoft.Paint the full name must start with
        // "Microsoft.Paint_", end with "_" plus the spec's PublisherId, be at most 512 characters
        // long, and use only letters, digits, '.', '_', '~' or '-'; \A and \z also reject a
        // trailing newline.
        if (!string.Equals(p.PublisherId, s.PublisherId, StringComparison.OrdinalIgnoreCase) || p.PackageFullName is null || p.PackageFullName.Length > 512
            || !p.PackageFullName.StartsWith(s.Name + "_", StringComparison.OrdinalIgnoreCase)
            || !p.PackageFullName.EndsWith("_" + s.PublisherId, StringComparison.OrdinalIgnoreCase)
            || !Regex.IsMatch(p.PackageFullName, @"\A[A-Za-z0-9._~\-]+\z")) throw new ArgumentException("Niezgodna tożsamość pakietu.");
    }

    /// <summary>
    /// Packages that fail validation are dropped without notice, but only those two exception types
    /// are caught. Duplicate full names keep their first occurrence, and the result is sorted by
    /// Spec.Title.
    /// </summary>
    public async Task<List<DebloatCandidate>> ScanAsync(DebloatScope scope)
    {
        ValidateScope(scope);
        if (scope == DebloatScope.NewUsers && !isAdmin()) throw new InvalidOperationException("Skan pakietów dla nowych kont wymaga administratora.");
        var result = new List<DebloatCandidate>();
        foreach (var item in await api.ListAsync(scope))
        {
            var candidate = new DebloatCandidate(item, scope);
            try { ValidateCandidate(candidate); result.Add(candidate); }
            catch (ArgumentException) { } catch (InvalidOperationException) { }
        }
        return result.DistinctBy(c => c.Package.PackageFullName, StringComparer.OrdinalIgnoreCase).OrderBy(c => c.Spec.Title).ToList();
    }

    public async Task<DebloatRun> RemoveAsync(IReadOnlyList<DebloatCandidate> selected)
    {
        if (selected is null || selected.Count == 0) throw new ArgumentException("Zaznacz aplikacje do usunięcia.");
        // The selection is copied first, so later steps see a fixed list even if the caller's list
        // changes.
        var selection = selected.ToArray(); foreach (var c in selection) ValidateCandidate(c);
        if (selection.Any(c => c.Scope == DebloatScope.NewUsers) && !isAdmin()) throw new InvalidOperationException("Usuwanie pakietów dla nowych kont wymaga administratora.");
        // Duplicates are counted per scope with upper-cased full names, so the same package in
        // both scopes is allowed, but two copies differing only in case in one scope throw.
        if (selection.Select(c => (c.Scope, c.Package.PackageFullName.ToUpperInvariant())).Distinct().Count() != selection.Length) throw new ArgumentException("Lista zawiera powtórzony pakiet.");
        var fresh = new Dictionary<DebloatScope, List<DebloatCandidate>>();
        // A fresh scan per scope runs the admin check and filtering again, so a selection made
        // from an old scan is checked against the current system.
        foreach (var scope in selection.Select(c => c.Scope).Distinct()) fresh[scope] = await ScanAsync(scope);
        var run = new DebloatRun { Entries = selection.Select(c => new DebloatEntry { Package = c.Package, Scope = c.Scope }).ToList() };
        // Written before any removal, so a run that stops part-way still leaves a file naming its
        // entries.
        Save(run);
        foreach (var entry in run.Entries)
        {
            // Compared with ==, so an entry is skipped when no rescanned package equals the
            // selected one; the run is saved before moving on.
            if (!fresh[entry.Scope].Any(c => c.Package == entry.Package)) { entry.State = "Skipped"; entry.Detail = "Pakiet zniknął lub zmienił się od skanu. Wykonaj nowy skan."; Save(run); continue; }
            try
            {
                await api.RemoveAsync(entry.Package, entry.Scope);
                var after = await api.ListAsync(entry.Scope);
                // The second listing confirms the removal: if the full name is still present, this
                // throws so that the entry ends as Unconfirmed rather than Removed.
                if (after.Any(p => string.Equals(p.PackageFullName, entry.Package.PackageFullName, StringComparison.OrdinalIgnoreCase))) throw new IOException("Odczyt kontrolny nadal wykrywa pakiet.");
                entry.State = "Removed"; entry.Detail = "Usunięcie potwierdzone odczytem.";
            }
            catch (Exception exception) { entry.State = "Unconfirmed"; entry.Detail = exception.Message; }
            Save(run);
        }
        return run;
    }

    /// <summary>
    /// Spec is null when the saved package name is no longer in Catalog.
    /// </summary>
    public sealed record RemovedApp(DebloatRun Run, DebloatEntry Entry) { public DebloatSpec? Spec => Catalog.FirstOrDefault(s => s.Name.Equals(Entry.Package.Name, StringComparison.OrdinalIgnoreCase)); }
    public enum RestoreOutcome { Registered, AlreadyInstalled, OpenStore }

    /// <summary>
    /// Files that cannot be read or parsed are skipped. Runs are ordered newest first and only the
    /// first entry per name and scope is kept, so it reflects the latest run. The final filter
    /// drops it if it was restored: after Removed on Monday and Restored on Tuesday, the app no
    /// longer appears.
    /// </summary>
    public List<RemovedApp> Removed()
    {
        var runs = new List<DebloatRun>();
        if (Directory.Exists(directory)) foreach (var file in Directory.GetFiles(directory, "*.json"))
        {
            try { runs.Add(Json.Decode<DebloatRun>(File.ReadAllText(file))); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { }
        }
        return runs.OrderByDescending(r => r.Utc).SelectMany(r => r.Entries.Where(e => e.State is "Removed" or "Restored").Select(e => new RemovedApp(r, e)))
            .Where(a => Catalog.Any(s => s.Name.Equals(a.Entry.Package.Name, StringComparison.OrdinalIgnoreCase)))
            .DistinctBy(a => (a.Entry.Package.Name.ToUpperInvariant(), a.Entry.Scope))
            .Where(a => a.Entry.State == "Removed").ToList();
    }
    /// <summary>
    /// Saved data is validated again before use. The check for an existing install always uses the
    /// current-user list, even for a NewUsers entry.
    /// </summary>
    public async Task<RestoreOutcome> RestoreAsync(RemovedApp app)
    {
        var entry = app.Entry; ValidateCandidate(new DebloatCandidate(entry.Package, entry.Scope));
        if ((await api.ListAsync(DebloatScope.CurrentUser)).Any(p => p.Name.Equals(entry.Package.Name, StringComparison.OrdinalIgnoreCase)))
        { Mark(app, "Aplikacja jest już zainstalowana na tym koncie."); return RestoreOutcome.AlreadyInstalled; }
        // Re-registration is tried only for the current-user scope; a false result, or a NewUsers
        // entry, returns OpenStore without changing the saved state.
        if (entry.Scope == DebloatScope.CurrentUser && await api.RegisterAgainAsync(entry.Package))
        { Mark(app, "Przywrócono z plików zachowanych przez Windows."); return RestoreOutcome.Registered; }
        return RestoreOutcome.OpenStore;
    }
    /// <summary>
    /// Marking the entry Restored and saving its whole run hides it from later Removed calls; the
    /// appended time is local time in an invariant format.
    /// </summary>
    private void Mark(RemovedApp app, string detail) { app.Entry.State = "Restored"; app.Entry.Detail = detail + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture); Save(app.Run); }
    private void Save(DebloatRun run)
    {
        // Each run has one file named by its Id in "N" format (32 hex digits without dashes), so
        // each save replaces the same file.
        Directory.CreateDirectory(directory); var file = Path.Combine(directory, run.Id.ToString("N") + ".json"); var temp = file + ".tmp";
        var data = System.Text.Encoding.UTF8.GetBytes(Json.Encode(run));
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { stream.Write(data); stream.Flush(true); }
        // Replacing the target with a move means readers see either the previous file or the
        // complete new one.
        File.Move(temp, file, true);
    }
}
