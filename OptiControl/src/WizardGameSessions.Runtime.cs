namespace OptiControl;

public sealed partial class WizardGameSessions : IDisposable
{
    readonly Dictionary<string, DetectedGame> detected = new(StringComparer.Ordinal);

    /// <summary>Enabled with at least one session option selected.</summary>
    public bool Running => Enabled && Settings.Selected.Any(id => WizardCatalog.Options.Any(o => o.Id == id && o.Session));

    /// <summary>Configures and starts the sessions; true when the runtime is enabled.</summary>
    public bool Start(WizardModuleSettings config) => Configure(config);

    /// <summary>The changes a newly detected game would get now; nothing is written.</summary>
    public IReadOnlyList<PlannedChange> PreviewGameDetected(DetectedGame game)
    {
        var plan = new List<PlannedChange>();
        if (Candidates([game]).Count == 0 || sessions.ContainsKey(game.Identity)) return plan;
        profiles = Profiles?.Invoke() ?? GameProfileStore.Load(context.DataDirectory);
        var profile = ProfileFor(game);
        var priority = profile?.Priority ?? 32768;
        if (priority != 32) Add(plan, context.Target("priority", game.Identity), Json.Encode(priority), profile != null ? "Priorytet z profilu tej gry." : "AboveNormal dla dokładnej instancji gry.");
        if (profile != null && profile.CpuMask > 0) Add(plan, context.Target("affinity", game.Identity), Json.Encode(profile.CpuMask), "Rdzenie z profilu tej gry.");
        else if (Settings.Selected.Contains("cpu-affinity")) Add(plan, context.Target("affinity", game.Identity), Json.Encode(Settings.CpuMask), "Wybrana maska CPU; bez automatycznego wykluczania rdzeni.");
        if (Settings.Selected.Contains("game-qos")) Add(plan, context.Target("power-throttling", game.Identity), Json.Encode(1), "Bez EcoQoS dla dokładnej instancji gry.");
        return plan;
    }

    /// <summary>Adds the game to the running set and reconciles the sessions.</summary>
    public void GameDetected(DetectedGame game)
    {
        detected[game.Identity] = game;
        Reconcile(detected.Values.ToArray());
    }

    /// <summary>Removes the game and reconciles; its session changes are restored.</summary>
    public void GameClosed(DetectedGame game)
    {
        detected.Remove(game.Identity);
        Reconcile(detected.Values.ToArray());
    }

    /// <summary>Stops and restores; with throwOnFailure false a failed restore stays in History instead of throwing.</summary>
    public void Stop(bool throwOnFailure)
    {
        detected.Clear();
        try { Stop(); }
        catch (InvalidOperationException) when (!throwOnFailure) { }
    }

    public void Dispose() => Stop(false);
}
