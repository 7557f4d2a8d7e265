/*
 * Finds FiveM game processes among the rows from PriorityTarget.List() by matching their names,
 * and starts the FiveM launcher from a path the caller checked.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace OptiControl;

/// <summary>FiveM native client detection without modifying the project.</summary>
public static class FiveMClient
{
    /// <summary>
    /// Matches "FiveM_GTAProcess" or "FiveM_b2944_GameProcess", ignoring case; "FiveM" alone does
    /// not match.
    /// </summary>
    public static bool IsGameProcess(string name) => Regex.IsMatch(name,
        @"^FiveM(?:_b\d+)?_(?:GTAProcess|GameProcess)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static List<ProcessRow> FindGames() =>
        PriorityTarget.List().Where(p => IsGameProcess(p.Name)).ToList();

    public static string DefaultLauncher => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.exe");

    public static void Launch(string path)
    {
        path = Path.GetFullPath(path);
        // Only an existing file whose name is exactly FiveM.exe is accepted.
        if (!File.Exists(path) || !Path.GetFileName(path).Equals("FiveM.exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Wybierz istniejący plik FiveM.exe z instalacji klienta.");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path)! });
    }
}
