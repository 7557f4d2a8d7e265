using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace OptiControl;

/// <summary>
/// A ZIP the user saves and passes on himself: version and system summary, History, profile
/// settings and the newest crash logs, all redacted. Nothing is sent, and licence keys, browser
/// data and power plan exports are never read.
/// </summary>
public static class SupportBundle
{
    public sealed record Entry(string Name, string Content);

    /// <summary>Data files taken into data/: History and the profile settings.</summary>
    private static readonly string[] DataFiles = ["changes.json", "wizard-profiles.json", "game-profiles.json"];
    private const int CrashLogs = 10;

    public static string VersionLine() =>
        $"OptiControl {typeof(SupportBundle).Assembly.GetName().Version} · {RuntimeInformation.OSDescription} · {RuntimeInformation.OSArchitecture}";

    public static IReadOnlyList<Entry> Collect(string dataDirectory)
    {
        var entries = new List<Entry> { new("system.txt", CrashLog.Redact(SystemSummary())) };
        foreach (var name in DataFiles)
        {
            var path = Path.Combine(dataDirectory, name);
            if (File.Exists(path)) entries.Add(new("data/" + name, RedactJson(File.ReadAllText(path))));
        }
        var logs = Path.Combine(dataDirectory, "Logs");
        if (Directory.Exists(logs))
            // Log names sort by time, so the newest come first.
            foreach (var file in new DirectoryInfo(logs).GetFiles("crash-*.txt").OrderByDescending(f => f.Name, StringComparer.Ordinal).Take(CrashLogs))
                entries.Add(new("logs/" + file.Name, CrashLog.Redact(File.ReadAllText(file.FullName))));
        return entries;
    }

    /// <summary>
    /// JSON escapes backslashes, so the profile path is also replaced in its escaped form before
    /// the usual redaction.
    /// </summary>
    private static string RedactJson(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 3) text = Regex.Replace(text, Regex.Escape(profile.Replace("\\", "\\\\")), "%USERPROFILE%", RegexOptions.IgnoreCase);
        return CrashLog.Redact(text);
    }

    private static string SystemSummary()
    {
        var health = HealthSnapshot.Read();
        return string.Join(Environment.NewLine,
            VersionLine(),
            "Czas (UTC): " + DateTime.UtcNow.ToString("u", System.Globalization.CultureInfo.InvariantCulture),
            "System: " + health.Os,
            "Procesor: " + health.Cpu,
            "Procesory logiczne: " + Environment.ProcessorCount,
            "Plan zasilania: " + health.Power,
            "Obciążenie: " + health.Load);
    }

    /// <summary>Writes exactly the previewed entries, in their order, as UTF-8 text.</summary>
    public static void Write(string path, IReadOnlyList<Entry> entries)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry.Name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
            writer.Write(entry.Content);
        }
    }

    /// <summary>The preview shown before saving: where it goes, what is inside and what is left out.</summary>
    public static string Describe(IReadOnlyList<Entry> entries) =>
        "Paczka zostanie zapisana na Twoim komputerze. OptiControl niczego nie wysyła — to Ty decydujesz, komu ją przekazać."
        + Environment.NewLine + Environment.NewLine
        + string.Join(Environment.NewLine, entries.Select(e => $"• {e.Name} ({Encoding.UTF8.GetByteCount(e.Content) / 1024.0:F1} KB)"))
        + Environment.NewLine + Environment.NewLine
        + "Nazwa użytkownika i komputera są usunięte. Bez klucza licencji, haseł i plików przeglądarki.";
}
