/*
 * Applies the selected GPU options as one batch. Every option is checked and its target state is
 * built before any change is made; the changes then go through ChangeManager one by one. If one
 * fails, those already applied are restored newest first. The thrown message says whether that
 * rollback fully succeeded.
 */
namespace OptiControl;

/// <summary>Stosuje zaznaczone ustawienia GPU jako jedną operację, cofając ją przy błędzie.</summary>
public static class GpuProfileService
{
    public sealed record Result(int Applied, int AlreadyMatched);
    public static Result Apply(ChangeManager manager, IGpuProfileApi api, IReadOnlyList<GpuOption> selected)
    {
        if (selected.Count == 0) throw new ArgumentException("Zaznacz przynajmniej jedną zmianę GPU.");
        if (selected.Select(o => o.Key).Distinct(StringComparer.Ordinal).Count() != selected.Count) throw new ArgumentException("Powielona pozycja GPU.");
        var current = api.Probe().Options.ToDictionary(o => o.Key, StringComparer.Ordinal);
        var batch = new List<(GpuSettingTarget Target, string State)>();
        int skipped = 0;
        foreach (var option in selected)
        {
            // The fresh probe must still list the option with the same Desired value, so a stale
            // selection from an earlier probe is refused.
            if (!current.TryGetValue(option.Key, out var probed) || probed.Desired != option.Desired) throw new InvalidOperationException("Sterownik nie obsługuje już pozycji: " + option.Title);
            var target = new GpuSettingTarget(option.Key, api);
            if (manager.Store.Records.Any(r => r.Pending && r.Kind == target.Kind && r.Target == target.Target)) throw new InvalidOperationException("Najpierw cofnij wcześniejszą zmianę GPU w Historii: " + option.Title);
            var state = api.Read(option.Key);
            // Copying Context keeps the related settings exactly as read.
            // WorkerGpuProfileApi.Execute refuses a write whose Context no longer matches a fresh
            // read.
            var desired = new GpuSettingState { Value = probed.Desired, UserOverride = true, Context = new(state.Context) };
            target.Validate(Json.Encode(desired));
            // Only Value is compared. With three options selected and one already at its value,
            // batch holds two and the result is Result(2, 1).
            if (state.Value == desired.Value) skipped++; else batch.Add((target, Json.Encode(desired)));
        }
        var applied = new List<ChangeRecord>();
        try { foreach (var item in batch) applied.Add(manager.Apply(item.Target, item.State)); }
        catch (Exception ex)
        {
            var restoreFailures = new List<string>();
            foreach (var change in applied.AsEnumerable().Reverse()) { try { manager.Restore(change); } catch (Exception restore) { restoreFailures.Add(restore.Message); } }
            throw new InvalidOperationException(ex.Message + (restoreFailures.Count == 0
                ? " Wcześniejsze zmiany tej operacji zostały cofnięte."
                : " Sprawdź odzyskiwanie w Historii: " + string.Join("; ", restoreFailures)), ex);
        }
        return new Result(applied.Count, skipped);
    }
}
