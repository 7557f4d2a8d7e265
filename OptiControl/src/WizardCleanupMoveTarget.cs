/*
 * Moves chosen user TEMP files into a quarantine batch, identified by a 32-digit hex GUID, through
 * the cleanup service. The target identity is JSON holding the batch id and the absolute data
 * directory, and FromIdentity rebuilds a target from it. Read reports only the batch files still
 * in the Moved state.
 */
namespace OptiControl;

public sealed class CleanupMoveState
{
    public bool Moved { get; set; }
    public List<CleanupFile> Files { get; set; } = [];
}

public sealed class CleanupMoveTarget : IChangeTarget
{
    readonly CleanupService service; readonly string batchId;
    public CleanupMoveTarget(string id, string dataDirectory, CleanupService? service = null)
    {
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Nieprawidłowy identyfikator kwarantanny.");
        batchId = id; Target = Json.Encode(new Identity(id, Path.GetFullPath(dataDirectory)));
        this.service = service ?? new CleanupService(dataDirectory);
    }
    public static CleanupMoveTarget FromIdentity(string encoded)
    {
        var id = Json.Decode<Identity>(encoded); return new CleanupMoveTarget(id.Id, id.DataDirectory);
    }
    public string Kind => "cleanup-move"; public string Target { get; }
    public string Title => "TEMP użytkownika — przeniesienie wybranych plików do kwarantanny";
    public bool RequiresAdmin => false; public bool HasEnded => false;
    public string Read()
    {
        // If more than one batch has this id, SingleOrDefault throws. If there is no batch, the
        // result is an empty, not-moved state.
        var batch = service.History().SingleOrDefault(b => b.Id == batchId);
        var moved = batch?.Files.Where(f => f.State == "Moved").ToList() ?? [];
        return Json.Encode(new CleanupMoveState { Moved = moved.Count > 0, Files = moved });
    }
    public void Validate(string state)
    {
        var value = Json.Decode<CleanupMoveState>(state);
        // A valid state must be moved and list between 1 and 20,000 files before the service
        // checks them against its preview.
        if (!value.Moved || value.Files.Count is < 1 or > 20_000)
            throw new ArgumentException("Wybierz pliki TEMP do kwarantanny.");
        service.ValidatePreview(value.Files);
    }
    public void Write(string state)
    {
        var value = Json.Decode<CleanupMoveState>(state);
        if (value.Moved) { Validate(state); service.Move(value.Files, batchId); return; }
        // A not-moved state passes false to Finish for the recorded batch, and does nothing if no
        // batch exists.
        var batch = service.History().SingleOrDefault(b => b.Id == batchId);
        if (batch != null) service.Finish(batch, false);
    }
    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<CleanupMoveState>(a); var y = Json.Decode<CleanupMoveState>(b);
        // Files are sorted by original path and compared by path, size and last-write ticks, so
        // list order and any other fields do not affect the result.
        return x.Moved == y.Moved && x.Files.OrderBy(f => f.Original)
            .Select(f => (f.Original, f.Bytes, f.LastWriteTicks)).SequenceEqual(y.Files.OrderBy(f => f.Original)
            .Select(f => (f.Original, f.Bytes, f.LastWriteTicks)));
    }
    public sealed record Identity(string Id, string DataDirectory);
}
