/*
 * Keeps a set of closed record ids, either only in memory or backed by closed-records.txt in a
 * folder given by a delegate. The file is read once and cached, and Add appends only ids not
 * already present.
 */
namespace OptiControl;

public sealed class InMemoryClosedRecords : IClosedRecords
{
    private readonly HashSet<Guid> ids = [];
    public bool Contains(Guid id) => ids.Contains(id);
    public void Add(Guid id) => ids.Add(id);
}

public sealed class MachineClosedRecords : IClosedRecords
{
    private readonly Func<string> folder;
    private HashSet<Guid>? ids;

    public MachineClosedRecords() : this(() => MachineRecordSeal.ProtectedFolder("State"))
    {
    }

    internal MachineClosedRecords(Func<string> folder) => this.folder = folder;

    /// <summary>
    /// The folder delegate is invoked on every access.
    /// </summary>
    private string FilePath => Path.Combine(folder(), "closed-records.txt");

    private HashSet<Guid> Load()
    {
        if (ids is not null) return ids;
        var result = new HashSet<Guid>();
        var path = FilePath;
        // Lines that do not parse as a Guid are ignored.
        if (File.Exists(path)) foreach (var line in File.ReadAllLines(path)) if (Guid.TryParse(line.Trim(), out var id)) result.Add(id);
        return ids = result;
    }

    public bool Contains(Guid id) => Load().Contains(id);
    public void Add(Guid id)
    {
        // Duplicate ids are not appended again.
        if (!Load().Add(id)) return;
        File.AppendAllText(FilePath, id.ToString("N") + Environment.NewLine);
    }
}
