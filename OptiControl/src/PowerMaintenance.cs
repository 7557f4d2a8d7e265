/*
 * In-memory doubles for the power plan APIs: plan GUIDs live in a set, and the active plan is a
 * settable value that is not checked against that set. The copy double exports a plan as its GUID
 * text. Import throws IOException unless the file holds exactly the requested GUID, so restoring
 * from the wrong backup is detected.
 */
using System.Runtime.InteropServices;

namespace OptiControl;

sealed class FakeSchemeApi : PowerSchemeTarget.IApi
{
    public HashSet<Guid> Plans { get; } = [];
    public Guid ActivePlan { get; set; } = Guid.NewGuid();
    public int Duplicates { get; private set; }
    public bool Exists(Guid scheme) => Plans.Contains(scheme);
    public Guid Active() => ActivePlan;
    public void Duplicate(Guid source, Guid destination) { Duplicates++; Plans.Add(destination); }
    public void Delete(Guid scheme) => Plans.Remove(scheme);
}

sealed class FakeCopyApi : PowerPlanCopyTarget.IApi
{
    public HashSet<Guid> Plans { get; } = [];
    public Guid ActivePlan { get; set; }
    public bool Exists(Guid scheme) => Plans.Contains(scheme);
    public Guid Active() => ActivePlan;
    public void Export(Guid scheme, string file) => File.WriteAllText(file, scheme.ToString());
    public void Import(string file, Guid scheme)
    {
        if (File.ReadAllText(file) != scheme.ToString()) throw new IOException("wrong backup");
        Plans.Add(scheme);
    }
    public void Delete(Guid scheme) => Plans.Remove(scheme);
}
