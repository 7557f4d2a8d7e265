/*
 * Finds a game's settings files on disk, copies them into timestamped snapshot folders, and copies
 * them back on request. Find expands each catalog pattern into the files that actually exist.
 * Backup and Restore both call Find, and Restore also calls Backup to preserve the current files
 * first. Every snapshot lives at root\gameId\stamp with a manifest.json listing original paths and
 * stored names, which List and Restore read back.
 */
using System.Linq;
using System.Text.Json;

namespace OptiControl;

/// <summary>
/// Kopia zapasowa plików konfiguracji gry. Istniejące pliki ustawień są kopiowane do osobnego
/// katalogu z manifestem, a przywrócenie wstawia je z powrotem na ich miejsca, najpierw
/// zachowując bieżące pliki w nowej kopii.
/// </summary>
public sealed class GameConfigBackup
{
    /// <summary>
    /// Id names the per-game folder under the backup root, and each pattern may expand to zero, one
    /// or many files.
    /// </summary>
    public sealed record Game(string Id, string Name, string[] Patterns);

    /// <summary>Wzorce: segmenty rozdzielone "\", token zmienny w { }, gwiazdka = dowolny podkatalog.</summary>
    public static readonly Game[] Catalog =
    [
        new("gta5", "GTA V", [@"{Documents}\Rockstar Games\GTA V\settings.xml"]),
        new("fivem", "FiveM", [@"{AppData}\CitizenFX\gta5_settings.xml", @"{AppData}\CitizenFX\CitizenFX.ini"]),
        new("cs2", "Counter-Strike 2", [
            @"{ProgramFilesX86}\Steam\userdata\*\730\local\cfg\cs2_video.txt",
            @"{ProgramFilesX86}\Steam\userdata\*\730\local\cfg\cs2_user_convars_0_slot0.vcfg"]),
        new("valorant", "VALORANT", [
            @"{LocalAppData}\VALORANT\Saved\Config\*\Windows\RiotUserSettings.ini",
            @"{LocalAppData}\VALORANT\Saved\Config\*\WindowsClient\GameUserSettings.ini",
            @"{LocalAppData}\VALORANT\Saved\Config\WindowsClient\GameUserSettings.ini"]),
        new("fortnite", "Fortnite", [
            @"{LocalAppData}\FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini"]),
        new("lol", "League of Legends", [
            @"C:\Riot Games\League of Legends\Config\game.cfg",
            @"C:\Riot Games\League of Legends\Config\input.ini"]),
        new("apex", "Apex Legends", [
            @"{SavedGames}\Respawn\Apex\local\videoconfig.txt",
            @"{SavedGames}\Respawn\Apex\local\settings.cfg"]),
        new("pubg", "PUBG: Battlegrounds", [
            @"{LocalAppData}\TslGame\Saved\Config\WindowsNoEditor\GameUserSettings.ini"]),
        new("rocket-league", "Rocket League", [
            @"{Documents}\My Games\Rocket League\TAGame\Config\TASystemSettings.ini"]),
        new("overwatch", "Overwatch 2", [
            @"{Documents}\Overwatch\Settings\Settings_v0.ini"]),
        new("minecraft", "Minecraft Java", [
            @"{AppData}\.minecraft\options.txt"]),
    ];

    private readonly string root;
    private readonly Func<string, string> folder;

    /// <summary>Domyślnie zwykłe foldery Windows; testy podstawiają własne.</summary>
    public GameConfigBackup(string backupRoot, Func<string, string>? knownFolder = null)
    {
        // The root is made absolute once, so snapshot folders and their manifests do not depend on
        // the current directory that is in effect later.
        root = Path.GetFullPath(backupRoot);
        folder = knownFolder ?? KnownFolder;
    }

    /// <summary>
    /// Resolves the tokens used in Catalog patterns; any other token throws, so a pattern with a
    /// misspelled token fails in Find instead of matching nothing.
    /// </summary>
    private static string KnownFolder(string token) => token switch
    {
        "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "AppData" => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LocalAppData" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ProgramFilesX86" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        "SavedGames" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games"),
        _ => throw new ArgumentException("Nieznany folder: " + token)
    };

    /// <summary>Istniejące pliki ustawień gry; bezpieczne, gdy gra nigdy nie działała.</summary>
    public IReadOnlyList<string> Find(Game game)
    {
        var found = new List<string>();
        foreach (var pattern in game.Patterns)
        {
            var p = pattern;
            // Only the first {token} is substituted, e.g. "{AppData}\CitizenFX\CitizenFX.ini"
            // becomes folder("AppData") + "\CitizenFX\CitizenFX.ini"; patterns without braces,
            // such as the League of Legends paths, are used unchanged.
            int at = p.IndexOf('{');
            if (at >= 0)
            {
                int end = p.IndexOf('}', at);
                p = p[..at] + folder(p[(at + 1)..end]) + p[(end + 1)..];
            }
            string[] parts = p.Split('\\');
            // The walk starts at the drive root, e.g. "C:" from "C:\Riot Games\..." becomes "C:\".
            IEnumerable<string> dirs = [parts[0] + "\\"];
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                bool last = i == parts.Length - 1;
                // Each segment replaces the current set of directories with the next level: "*"
                // fans out to every subdirectory, a middle segment keeps only existing subfolders,
                // and the last one keeps only an existing file. ToList evaluates each level
                // immediately, so a missing or inaccessible branch yields nothing instead of
                // aborting the whole search.
                dirs = dirs.SelectMany(dir =>
                {
                    try
                    {
                        if (part == "*") return Directory.Exists(dir) ? Directory.EnumerateDirectories(dir) : [];
                        string candidate = Path.Combine(dir, part);
                        return (last ? File.Exists(candidate) : Directory.Exists(candidate)) ? (IEnumerable<string>)[candidate] : [];
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
                }).ToList();
            }
            // Whatever survives the last segment is an existing file; a game that never ran
            // contributes nothing here.
            found.AddRange(dirs);
        }
        // Paths that differ only in letter case count as one file, so it is not copied twice.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Kopiuje istniejące pliki do nowego katalogu i zapisuje manifest. IOException — błąd dysku.</summary>
    public Snapshot Backup(Game game, string reason = "Kopia ręczna")
    {
        var files = Find(game);
        if (files.Count == 0)
            throw new FileNotFoundException("Nie znaleziono plików ustawień gry " + game.Name + ". Uruchom grę raz, aby je utworzyła.");
        // The stamp goes down to milliseconds and becomes the folder name, so snapshots sort by
        // time and two quick backups still get separate folders.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var dir = Path.Combine(root, game.Id, stamp);
        Directory.CreateDirectory(dir);
        var manifest = new Manifest { GameId = game.Id, CreatedLocal = DateTime.Now, Reason = reason };
        int index = 0;
        foreach (string original in files)
        {
            // The counter prefix keeps same-named files apart, e.g. two Steam accounts each with
            // cs2_video.txt are stored as "01-cs2_video.txt" and "02-cs2_video.txt".
            string stored = (++index).ToString("00") + "-" + Path.GetFileName(original);
            File.Copy(original, Path.Combine(dir, stored), overwrite: false);
            manifest.Files.Add(new Entry { Original = original, Stored = stored });
        }
        // The manifest is written only after every copy succeeds; if a copy throws, the folder has
        // no manifest and List skips it.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), Json.Encode(manifest));
        return new Snapshot(game.Id, dir, manifest.CreatedLocal, reason,
            [.. files]);
    }

    /// <summary>Kopie gry, najnowsza pierwsza; uszkodzone katalogi są pomijane.</summary>
    public IReadOnlyList<Snapshot> List(Game game)
    {
        string gameDir = Path.Combine(root, game.Id);
        // No folder for this game means no backups yet, which gives an empty list instead of an
        // error.
        if (!Directory.Exists(gameDir)) return [];
        var result = new List<Snapshot>();
        foreach (string dir in Directory.EnumerateDirectories(gameDir))
        {
            try
            {
                // A folder without manifest.json raises FileNotFoundException, an IOException, so
                // it is skipped like a corrupt manifest; other exception types still propagate.
                var m = Json.Decode<Manifest>(File.ReadAllText(Path.Combine(dir, "manifest.json")));
                result.Add(new Snapshot(m.GameId, dir, m.CreatedLocal, m.Reason, [.. m.Files.Select(f => f.Original)]));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException) { }
        }
        return result.OrderByDescending(s => s.CreatedLocal).ToList();
    }

    /// <summary>
    /// Wstawia pliki kopii na ich miejsca; najpierw robi bieżącą kopię, żeby świeże ustawienia nie
    /// przepadły. Odmawia, gdy manifest jest cudzy lub brakuje pliku — nie ruszamy go wtedy wcale.
    /// Zwraca kopię bieżących plików albo null, gdy gra nie miała jeszcze żadnych.
    /// </summary>
    public Snapshot? Restore(Game game, Snapshot snapshot)
    {
        // The manifest is read again from disk instead of trusting the Snapshot's fields, and both
        // checks below run before anything is overwritten.
        var m = Json.Decode<Manifest>(File.ReadAllText(Path.Combine(snapshot.Folder, "manifest.json")));
        if (m.GameId != game.Id) throw new InvalidDataException("Kopia należy do innej gry.");
        foreach (var entry in m.Files)
            if (!File.Exists(Path.Combine(snapshot.Folder, entry.Stored)))
                throw new FileNotFoundException("Kopia jest niekompletna: brak " + entry.Stored);
        // Backup throws when no files exist, so the pre-restore copy is taken only when Find sees
        // at least one file; otherwise the result is null.
        var before = Find(game).Count > 0 ? Backup(game, "Automatycznie przed przywróceniem") : null;
        foreach (var entry in m.Files)
        {
            // The original folder may have been deleted since the backup, so it is recreated
            // before the copy overwrites or creates the file.
            Directory.CreateDirectory(Path.GetDirectoryName(entry.Original)!);
            File.Copy(Path.Combine(snapshot.Folder, entry.Stored), entry.Original, overwrite: true);
        }
        return before;
    }

    public sealed record Snapshot(string GameId, string Folder, DateTime CreatedLocal, string Reason, string[] Files);

    private sealed class Manifest
    {
        public string GameId { get; set; } = "";
        public DateTime CreatedLocal { get; set; }
        public string Reason { get; set; } = "";
        public List<Entry> Files { get; set; } = [];
    }

    private sealed class Entry
    {
        public string Original { get; set; } = "";
        public string Stored { get; set; } = "";
    }
}
