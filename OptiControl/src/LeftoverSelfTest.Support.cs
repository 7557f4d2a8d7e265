/*
 * Builds a throwaway leftover-scan fixture under a uniquely named folder. It creates three roots
 * (Local, LocalLow and Roaming), a Data path, a fixture clock and an app source. Helpers make
 * folders, backdated files and the LeftoverFolder row that matches a folder.
 */
using System.IO;

namespace OptiControl;

internal sealed class LeftoverFixture
{
    public readonly string Base;
    public readonly string Data;
    public readonly LeftoverRoot[] Roots;
    public readonly CrashFixtureClock Clock = new();
    public readonly AppFixtureSource Apps = new();
    public LeftoverFixture(string directory)
    {
        // A fresh Guid in N format keeps repeated or parallel runs from sharing a tree.
        Base = Path.Combine(directory, "left-" + Guid.NewGuid().ToString("N"));
        Data = Path.Combine(Base, "Data");
        Roots = new[] { "Local", "LocalLow", "Roaming" }.Select(n => new LeftoverRoot(n, Path.Combine(Base, n), "")).ToArray();
        foreach (var r in Roots) Directory.CreateDirectory(r.Path);
    }
    public LeftoverScanner Scanner(Func<string, FileAttributes>? attrs = null) => new(
        Data, () => Roots, new AppUninstallCatalog(Apps), Clock, attrs);
    public string Folder(string name = "Review", int area = 0)
    {
        var f = Path.Combine(Roots[area].Path, name);
        Directory.CreateDirectory(f);
        return f;
    }
    public string File(string folder, string name = "old.txt", int age = 31, string content = "fixture data")
    {
        var p = Path.Combine(folder, name);
        System.IO.File.WriteAllText(p, content);
        // Backdates the write time from the fixture clock; for example, age 31 puts it 31 days
        // before Clock.Now.
        System.IO.File.SetLastWriteTimeUtc(p, Clock.Now.UtcDateTime.AddDays(-age));
        return p;
    }
    /// <summary>
    /// Single throws unless the folder sits directly inside exactly one root.
    /// </summary>
    public LeftoverFolder Row(string folder) => new(Roots.Single(r => Path.GetDirectoryName(folder) == r.Path).Area, folder,
        Path.GetFileName(folder), "", "");
}
