/*
 * Keeps per-game profiles in one JSON file under a given directory, keyed by process name
 * normalized through WizardSettings.NormalizeProcess and compared case-insensitively. It also
 * reads the gamer package status from ChangeManager's pending records, and applies or restores
 * that package through WizardProfileService. Load reads, filters and validates the file, and
 * returns an empty dictionary when reading, decoding or validation fails with one of the caught
 * exception types. Save validates every profile before anything is written.
 */
namespace OptiControl;

public static class GameProfileStore
{
    private const string FileName = "game-profiles.json";
    /// <summary>
    /// Entries with a null profile or an empty name are dropped. If Validate throws a caught
    /// exception type, the whole load returns empty rather than a partial set.
    /// </summary>
    public static Dictionary<string, GameProfile> Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        try
        {
            if (!File.Exists(path)) return new(StringComparer.OrdinalIgnoreCase);

            // A file that decodes to null is treated like an empty store.
            var stored = Json.Decode<Dictionary<string, GameProfile>>(File.ReadAllText(path)) ?? new();
            var values = new Dictionary<string, GameProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, profile) in stored)
            {
                if (profile != null && name.Length > 0)
                {
                    profile.Validate();
                    // Stored names that normalize to the same key collapse into one entry, and the
                    // later entry in enumeration order overwrites the earlier one.
                    values[WizardSettings.NormalizeProcess(name)] = profile;
                }
            }
            return values;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException)
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void Save(string directory, IReadOnlyDictionary<string, GameProfile> profiles)
    {
        // The 128-profile limit and validation both run before the directory is created, so
        // rejected input leaves the existing file untouched.
        if (profiles.Count > 128) throw new ArgumentException("Za dużo profili gier (maksymalnie 128).");
        foreach (var profile in profiles.Values) profile.Validate();
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        // The JSON goes to a ".tmp" file first and is then moved over the real file, so a failed
        // write leaves the previous file in place.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, Json.Encode(profiles.ToDictionary(
            p => WizardSettings.NormalizeProcess(p.Key), p => p.Value)));
        File.Move(temporary, path, overwrite: true);
    }
}
public sealed class GamerTweakDetail
{ public bool IsActive { get; set; } public string Name { get; set; } = ""; public string Description { get; set; } = ""; public string Impact { get; set; } = "Stan";}
public sealed class GamerOptimizationStatus
{
    public int ActiveCount { get; set; } public int TotalCount { get; set; }
    public List<GamerTweakDetail> Details { get; set; } = new();
}

public static class GamerOptimizer
{
    /// <summary>
    /// Only pending records owned by the gamer owner are counted. A record is active only when its
    /// Status is "Applied", and a "NeedsRecovery" record gets a different Impact label.
    /// </summary>
    public static GamerOptimizationStatus GetStatus(ChangeManager manager)
    {
        var matches = manager.SnapshotRecords()
            .Where(r => r.Pending && r.OperationOwner == WizardProfileService.Owner("gamer")).ToArray();
        return new()
        {
            ActiveCount = matches.Count(r => r.Status == "Applied"),
            TotalCount = matches.Length,
            Details = matches.Select(r => new GamerTweakDetail
            {
                Name = r.Title,
                Description = r.Detail,
                IsActive = r.Status == "Applied",
                Impact = r.Status == "NeedsRecovery" ? "Odzyskiwanie" : "Historia"
            }).ToList()
        };
    }

    public static async Task<List<string>> ApplyGamerBoostAsync(ChangeManager manager)
    {
        var store = new WizardSettingsStore(manager.Store.DirectoryPath);
        var settings = store.Load();
        // An empty selection is rejected before any preview, so nothing is planned or applied.
        if (settings.Module("gamer").Selected.Count == 0)
            throw new InvalidOperationException("Najpierw wybierz zakres pakietu gracza.");
        // Preview and Apply run one after the other on the thread pool, and Apply receives exactly
        // the plan produced here. The returned list holds that plan's target titles.
        var plan = await Task.Run(() => WizardProfileService.Preview(manager, settings, "gamer", null));
        await Task.Run(() => WizardProfileService.Apply(manager, plan, "gamer"));
        return plan.Select(p => p.Target.Title).ToList();
    }

    public static Task<int> RestoreGamerBoostAsync(ChangeManager manager) =>
        Task.Run(() => WizardProfileService.Restore(manager, "gamer"));
}
