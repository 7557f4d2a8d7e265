/*
 * Holds a summary of one game session (CPU shares, peak memory and the heaviest consumers with
 * hints) and stores it as JSON in a "session-reports" subfolder. Save names each file after the
 * report's end time and keeps only the 20 newest files by name. Latest reads back the file with
 * the greatest name. HintFor maps a process name to a fixed advice text.
 */
namespace OptiControl;

public readonly record struct ProcessSample(int Id, string Name, TimeSpan Cpu, long WorkingSet);

public sealed record SessionConsumer(string Name, double CpuPercent, string Hint);

public sealed class GameSessionReport
{
    private const string Folder = "session-reports";

    public string Game { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
    /// <summary>
    /// Negative if EndUtc is earlier than StartUtc.
    /// </summary>
    public TimeSpan Duration => EndUtc - StartUtc;
    public double GameCpuPercent { get; set; }
    public double BackgroundCpuPercent { get; set; }
    public double PeakMemoryGb { get; set; }
    public List<SessionConsumer> Consumers { get; set; } = new();
    public List<string> Hints { get; set; } = new();

    public static string Save(string directory, GameSessionReport report)
    {
        var folder = Path.Combine(directory, Folder);
        Directory.CreateDirectory(folder);
        // The name has one-second resolution, so two reports ending in the same second overwrite
        // each other. The fixed-width format makes name order match time order, e.g.
        // 20240102T090000 sorts after 20240101T235959.
        var path = Path.Combine(folder, report.EndUtc.ToString("yyyyMMddTHHmmss") + ".json");
        File.WriteAllText(path, Json.Encode(report));
        // The file just written counts toward the 20. Any other *.json file in the folder also
        // competes by name and can push out real reports.
        foreach (var old in new DirectoryInfo(folder).GetFiles("*.json")
                     .OrderByDescending(f => f.Name).Skip(20))
            old.Delete();
        return path;
    }

    public static GameSessionReport? Latest(string directory)
    {
        try
        {
            var folder = new DirectoryInfo(Path.Combine(directory, Folder));
            // A missing folder or an empty folder both give null.
            var file = folder.Exists ? folder.GetFiles("*.json").OrderByDescending(f => f.Name).FirstOrDefault() : null;
            return file == null ? null : Json.Decode<GameSessionReport>(File.ReadAllText(file.FullName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Matches the whole name after invariant lowercasing, so a name carrying an extension or any
    /// unlisted name gets an empty string.
    /// </summary>
    public static string HintFor(string process) => process.ToLowerInvariant() switch
    {
        "msmpeng" or "mpdefendercoreservice" => "Skan Microsoft Defender w trakcie gry. Zaplanuj skan na inną porę albo dodaj folder gry do wykluczeń.",
        "wuauclt" or "tiworker" or "trustedinstaller" or "usocoreworker" or "mousocoreworker" => "Aktualizacja Windows w tle. Wstrzymaj aktualizacje na czas grania (Kokpit → Narzędzia dla gier → Aktualizacje Windows).",
        "searchfilterhost" or "searchindexer" or "searchprotocolhost" => "Indeksowanie wyszukiwania Windows. Zwykle chwilowe po instalacji lub pobraniu plików.",
        "onedrive" => "Synchronizacja OneDrive. Wstrzymaj synchronizację na czas grania.",
        "firefox" or "opera_gx" or "chrome" or "msedge" or "brave" or "opera" => "Przeglądarka w tle. Zamknij karty z wideo lub transmisją.",
        "discord" => "Discord. Wyłącz nakładkę w grze i przyspieszenie sprzętowe, jeśli nie są potrzebne.",
        "obs64" or "obs32" => "Nagrywanie lub transmisja OBS.",
        "steamwebhelper" => "Okno Steam lub nakładka Steam.",
        "nvidia overlay" or "nvcontainer" or "nvidia share" => "Nakładka lub nagrywanie NVIDIA.",
        "lively" or "wallpaper32" or "wallpaper64" => "Animowana tapeta. Wstrzymaj ją podczas gry.",
        _ => "",
    };
}
