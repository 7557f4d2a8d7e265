namespace OptiControl;

/// <summary>
/// "Zwolnij pamięć RAM": clears the standby list (file cache Windows can rebuild) only when free
/// memory is low and the standby list is big enough for the clearing to help. Needs admin mode.
/// </summary>
public static class RamRelease
{
    public const long FreeThresholdMb = 1024;
    public const long StandbyThresholdMb = 1024;

    public enum Outcome { NeedsAdmin, NotNeeded, Purged }

    /// <summary>Before is null when the lists were not read (no admin mode); After only after a purge.</summary>
    public sealed record Result(Outcome Outcome, MemoryLists? Before, MemoryLists? After)
    {
        public long FreedMb => Before is not null && After is not null ? After.FreeMb - Before.FreeMb : 0;
    }

    public static bool ShouldPurge(MemoryLists lists) => lists.FreeMb < FreeThresholdMb && lists.StandbyMb >= StandbyThresholdMb;

    public static Result Run() => Run(new NativeMemoryListApi(), Platform.IsAdmin);

    public static Result Run(IMemoryListApi lists, bool admin)
    {
        // Without admin mode the lists are not even read: Windows refuses both calls anyway.
        if (!admin) return new(Outcome.NeedsAdmin, null, null);
        var before = lists.Read();
        if (!ShouldPurge(before)) return new(Outcome.NotNeeded, before, null);
        lists.PurgeStandby();
        return new(Outcome.Purged, before, lists.Read());
    }

    public static string Describe(Result r) => r.Outcome switch
    {
        Outcome.Purged => $"Wyczyszczono listę Standby: wolne {r.Before!.FreeMb} → {r.After!.FreeMb} MB (Standby {r.Before.StandbyMb} → {r.After.StandbyMb} MB).",
        Outcome.NotNeeded => $"Nie trzeba czyścić: wolne {r.Before!.FreeMb} MB, Standby {r.Before.StandbyMb} MB. Czyszczenie pomaga dopiero, gdy wolnej pamięci jest mniej niż {FreeThresholdMb} MB, a Standby ma co najmniej {StandbyThresholdMb} MB.",
        _ => "Czyszczenie listy Standby wymaga trybu administratora (zainstalowana aplikacja uruchomiona jako administrator).",
    };
}
