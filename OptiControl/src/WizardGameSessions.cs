/*
 * Tracks detected games as sessions and applies or restores per-game and shared system changes
 * through the ChangeManager. Configure copies the settings and enables the module. Reconcile
 * compares the games passed in with the tracked sessions: it restores changes for games that left
 * and applies one batch per new game under that game's own owner. It then adjusts the shared
 * owner's timer lease, desktop hiding, and background-process priority and affinity.
 * NeedsReconcile lets a caller skip Reconcile when nothing differs, and any failure in Reconcile
 * ends in Stop, which restores every session owner and disables the module.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OptiControl;

public sealed partial class WizardGameSessions(ChangeManager manager, WizardExecutionContext? context = null)
{
    private readonly ChangeManager manager = manager;
    /// <summary>
    /// When no context is given, one is built over the store's directory, with target resolution
    /// delegated to the manager.
    /// </summary>
    private readonly WizardExecutionContext context = context ?? new(manager.Store.DirectoryPath) { Target = manager.ResolveTarget };
    /// <summary>
    /// Keys are game identities compared ordinally. An entry is added only after its batch applied,
    /// and it stays while its restore fails.
    /// </summary>
    private readonly Dictionary<string, DetectedGame> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// This owner starts with the same prefix as the per-game owners, so the prefix match in Stop
    /// covers shared changes too.
    /// </summary>
    private const string GlobalOwner = "wizard:pro:session-global";
    public IDesktopVisibilityApi Desktop { get; set; } = new NativeDesktopVisibilityApi();
    public Func<IReadOnlyDictionary<string, GameProfile>>? Profiles { get; set; }
    /// <summary>
    /// Replaced at the start of NeedsReconcile and Reconcile; until then the map is empty and no
    /// game has a profile override.
    /// </summary>
    private IReadOnlyDictionary<string, GameProfile> profiles = new Dictionary<string, GameProfile>();
    private GameProfile? ProfileFor(DetectedGame game) => profiles.TryGetValue(WizardSettings.NormalizeProcess(game.ProcessName), out var profile) ? profile : null;
    public Func<IReadOnlyList<ProcessRow>> Background { get; set; } = PriorityTarget.List;
    public WizardModuleSettings Settings { get; private set; } = new();
    public bool Enabled { get; private set; }
    /// <summary>
    /// Returns a copied array, so callers can keep it while Reconcile changes the sessions.
    /// </summary>
    public IReadOnlyCollection<string> ActiveIdentities => sessions.Keys.ToArray();
    private static string SessionOwner(string identity) => "wizard:pro:session:" + identity;

    public bool Configure(WizardModuleSettings config)
    {
        WizardReadiness.RequireRecovered("pro", manager.SnapshotRecords());
        WizardPrerequisites.Require("pro", config);
        // Round-tripping through JSON gives Settings its own copy, so later edits to the caller's
        // object do not reach it.
        Settings = Json.Decode<WizardModuleSettings>(Json.Encode(config));
        Enabled = true;
        // The shared exclusion set is replaced whole under its own lock; a null NeverGames just
        // clears it.
        lock (FullscreenGames.Excluded) { FullscreenGames.Excluded.Clear(); foreach (var game in Settings.NeverGames ?? []) FullscreenGames.Excluded.Add(game); }
        FullscreenGames.Enabled = Settings.Selected.Contains("fullscreen-games");
        return Enabled;
    }

    /// <summary>
    /// Returns nothing while disabled, so after Stop every tracked session counts as unwanted. A
    /// game qualifies always under auto-games, only when fullscreen under fullscreen-games, and
    /// only as a FiveM process under fivem-session. Duplicate identities keep the first game.
    /// </summary>
    private IReadOnlyList<DetectedGame> Candidates(IReadOnlyList<DetectedGame> games)
        => !Enabled ? Array.Empty<DetectedGame>()
        : games.Where(g => Settings.Selected.Contains("auto-games") ||
              Settings.Selected.Contains("fullscreen-games") && g.Fullscreen ||
              Settings.Selected.Contains("fivem-session") && FiveMClient.IsGameProcess(g.ProcessName))
            .DistinctBy(g => g.Identity).ToArray();

    private bool TimerFor(DetectedGame game)
    {
        // A profile Timer value, true or false, overrides the settings. Otherwise timer must be
        // selected, and if timer-exclusions is also selected, the normalized process name must be
        // absent from that list, ignoring case.
        var profile = ProfileFor(game)?.Timer;
        return profile ?? (Settings.Selected.Contains("timer") &&
            (!Settings.Selected.Contains("timer-exclusions") ||
             !Settings.TimerExclusions.Select(WizardSettings.NormalizeProcess).Contains(WizardSettings.NormalizeProcess(game.ProcessName), StringComparer.OrdinalIgnoreCase)));
    }
    private IReadOnlyList<ProcessRow> BackgroundCandidates(IReadOnlyCollection<DetectedGame> games)
    {
        // Background processes are left alone only when every game's profile sets Background to
        // false; one game without that setting brings them back.
        if (games.Count > 0 && games.All(g => ProfileFor(g)?.Background == false)) return [];
        var excluded = games.Select(g => g.Identity).ToHashSet(StringComparer.Ordinal);
        if (!Settings.Selected.Contains("background-priority") && !Settings.Selected.Contains("background-cores")) return [];
        var names = Settings.BackgroundProcesses.Select(WizardSettings.NormalizeProcess).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matches normalized names ignoring case and drops any process whose identity belongs to a
        // game.
        return Background().Where(p => names.Contains(WizardSettings.NormalizeProcess(p.Name)) && !excluded.Contains(p.Identity)).DistinctBy(p => p.Identity).ToArray();
    }

    // Metoda używana na żywo sprawdza, czy należne ustawienia nadal obowiązują.
    public bool NeedsReconcile(IReadOnlyList<DetectedGame> games)
    {
        var candidates = Candidates(games);
        var wanted = candidates.Select(g => g.Identity).ToHashSet(StringComparer.Ordinal);
        // A change in the set of qualifying games is reported before profiles are reloaded or
        // processes listed.
        if (!wanted.SetEquals(sessions.Keys)) return true;
        profiles = Profiles?.Invoke() ?? GameProfileStore.Load(context.DataDirectory);
        var background = candidates.Count == 0 ? [] : BackgroundCandidates(candidates);
        var recorded = manager.SnapshotRecords().Where(r => r.Pending && r.OperationOwner == GlobalOwner && r.Kind == "priority").Select(r => r.Target).ToHashSet(StringComparer.Ordinal);
        // Collects background processes that already carry a pending shared priority record or are
        // not yet at 0x4000, the value Reconcile labels BelowNormal.
        var missingThreads = Settings.Selected.Contains("background-priority")
            ? background.Where(p => recorded.Contains(p.Identity) || !context.Target("priority", p.Identity).Equivalent(context.Target("priority", p.Identity).Read(), Json.Encode(0x4000))).Select(p => p.Identity) : [];
        var recordedCores = manager.SnapshotRecords().Where(r => r.Pending && r.OperationOwner == GlobalOwner && r.Kind == "affinity")
            .Select(r => r.Target).ToHashSet(StringComparer.Ordinal);
        var missingMask = Settings.Selected.Contains("background-cores")
            ? background.Where(p => recordedCores.Contains(p.Identity) ||
                !context.Target("affinity", p.Identity).Equivalent(context.Target("affinity", p.Identity).Read(), Json.Encode(Settings.BackgroundMask)))
                .Select(p => p.Identity) : [];
        // Each collected set equals its recorded set only when every recorded target is still a
        // background process and every unrecorded one already matches. For example, recorded {A}
        // and background {A,B} with B still unchanged gives {A,B}, so reconcile is needed. With an
        // option off its set is empty, so any leftover record of that kind forces a reconcile.
        return !recordedCores.SetEquals(missingMask) || !recorded.SetEquals(missingThreads);
    }

    private void Add(List<PlannedChange> plan, IChangeTarget target, string desired, string effect)
    {
        // Validate runs before Read and may throw, which Reconcile catches per game. A change is
        // planned only when the current value differs, and the read value goes into the planned
        // change beside the desired one.
        target.Validate(desired); var current = target.Read();
        if (!target.Equivalent(current, desired))
            plan.Add(new(target, current, desired, null, effect, "Zmiana sesyjna; cofanie po ostatniej grze / wyłączeniu profilu."));
    }

    public void Reconcile(IReadOnlyList<DetectedGame> games)
    {
        profiles = Profiles?.Invoke() ?? GameProfileStore.Load(context.DataDirectory);
        var wanted = Candidates(games).ToDictionary(g => g.Identity, StringComparer.Ordinal);
        var applyErrors = new List<string>();
        foreach (var removed in sessions.Keys.Where(id => !wanted.ContainsKey(id)).ToArray())
        {
            // A session is dropped only after its owner's restore succeeds; a failed restore keeps
            // it and records the message.
            try { manager.RestoreOwned(SessionOwner(removed)); sessions.Remove(removed); }
            catch (Exception ex) { applyErrors.Add(ex.Message); }
        }
        foreach (var game in wanted.Values.Where(g => !sessions.ContainsKey(g.Identity)))
        {
            var plan = new List<PlannedChange>();
            try
            {
                var profile = ProfileFor(game);
                // Without a profile priority the default is 32768, labelled AboveNormal in its
                // effect text; a priority of 32 plans no priority change.
                var priority = profile?.Priority ?? 32768;
                if (priority != 32) Add(plan, context.Target("priority", game.Identity), Json.Encode(priority), profile != null ? "Priorytet z profilu tej gry." : "AboveNormal dla dokładnej instancji gry.");
                // A positive profile CPU mask wins over the cpu-affinity option; with a zero or
                // negative mask, the option's mask applies if selected.
                if (profile != null && profile.CpuMask > 0)
                    Add(plan, context.Target("affinity", game.Identity), Json.Encode(profile.CpuMask), "Rdzenie z profilu tej gry.");
                else if (Settings.Selected.Contains("cpu-affinity"))
                    Add(plan, context.Target("affinity", game.Identity), Json.Encode(Settings.CpuMask),
                        "Wybrana maska CPU; bez automatycznego wykluczania rdzeni.");
                if (Settings.Selected.Contains("game-qos")) Add(plan, context.Target("power-throttling", game.Identity), Json.Encode(1), "Bez EcoQoS dla dokładnej instancji gry.");
                manager.ApplyBatch(plan, SessionOwner(game.Identity));
                // The game is tracked only after ApplyBatch returns without throwing.
                sessions.Add(game.Identity, game);
            }
            catch (Exception ex) { applyErrors.Add(game.DisplayName + ": " + ex.Message); }
        }
        try
        {
            // The shared timer is wanted when at least one tracked session wants it.
            var timer = sessions.Values.Any(TimerFor);
            var pending = manager.SnapshotRecords().Where(r => r.Pending && r.OperationOwner == GlobalOwner).ToArray();
            var background = sessions.Count == 0 ? [] : BackgroundCandidates(sessions.Values);
            var backgroundIds = background.Select(p => p.Identity).ToHashSet(StringComparer.Ordinal);
            // Shared records for processes no longer in the background list are restored one by
            // one, and so is the timer lease when no session wants it, before any new shared
            // changes are planned.
            foreach (var r in pending.Where(r => r.Kind is "priority" or "affinity" && !backgroundIds.Contains(r.Target))) manager.Restore(r);
            foreach (var r in pending.Where(r => r.Kind == "timer-lease" && !timer)) manager.Restore(r);
            if (sessions.Count == 0) manager.RestoreOwned(GlobalOwner);
            else
            {
                var plan = new List<PlannedChange>();
                // Each shared change is planned only when no pending shared record of that kind
                // and target exists, so repeated calls do not stack changes on values already
                // changed.
                if (timer && !pending.Any(r => r.Kind == "timer-lease"))
                    Add(plan, context.Target("timer-lease", TimerLeaseTarget.CurrentOwner), Json.Encode(true), "Timer wspólny dla aktywnych gier tego profilu.");
                if (Settings.Selected.Contains("hide-desktop") && !pending.Any(r => r.Kind == "desktop-visibility"))
                {
                    var windows = Desktop.Discover();
                    // Pusta lista oznaczałaby „nic do ukrycia”, ale później restore nie znajdzie ani
                    // powłoki, ani zapisanego stanu. Gdy użyteczne ukrycie nie może powstać, wpis nie istnieje.
                    if (windows.Count == 0) throw new InvalidOperationException("Nie rozpoznano okien powłoki Explorer.exe.");
                    // The discovered windows go into the target encoded as JSON, and Hidden()
                    // supplies the desired value.
                    var desktop = new DesktopVisibilityTarget(Json.Encode(windows), Desktop);
                    Add(plan, desktop, desktop.Hidden(), "Ukrycie okien powłoki bez zatrzymywania procesu Explorer.exe.");
                }
                if (Settings.Selected.Contains("background-priority")) foreach (var process in background)
                    if (!pending.Any(r => r.Kind == "priority" && r.Target == process.Identity)) Add(plan, context.Target("priority", process.Identity), Json.Encode(0x4000), "BelowNormal dla wybranego programu na czas gry.");
                if (Settings.Selected.Contains("background-cores")) foreach (var process in background)
                    if (!pending.Any(r => r.Kind == "affinity" && r.Target == process.Identity)) Add(plan, context.Target("affinity", process.Identity), Json.Encode(Settings.BackgroundMask), "Wybrane rdzenie dla programu w tle na czas gry.");
                // All new shared changes are applied together under the shared owner.
                manager.ApplyBatch(plan, GlobalOwner);
            }
        }
        catch (Exception ex) { applyErrors.Add(ex.Message); }
        // Any collected error triggers Stop, which restores every session and shared owner. The
        // errors, including any from that recovery, are then thrown together.
        if (applyErrors.Count > 0)
        {
            try { Stop(); }
            catch (Exception ex) { applyErrors.Add("Odzyskiwanie: " + ex.Message); }
            throw new InvalidOperationException("Sesja nie jest w pełni zastosowana: " + string.Join("; ", applyErrors));
        }
    }

    public void Stop()
    {
        // Disabling first makes Candidates empty, so Reconcile starts no sessions until Configure
        // runs again.
        Enabled = false; FullscreenGames.Enabled = false;
        var failures = new List<string>();
        // Each owner is restored once, in reverse of the order SnapshotRecords lists them, and one
        // failure does not stop the rest.
        foreach (var owner in manager.SnapshotRecords().Where(r => r.Pending && r.OperationOwner.StartsWith("wizard:pro:session", StringComparison.Ordinal))
            .Select(r => r.OperationOwner).Distinct().Reverse())
            try { manager.RestoreOwned(owner); } catch (Exception ex) { failures.Add(ex.Message); }
        // Sessions are cleared only when every restore succeeded; otherwise the entries stay and
        // the messages are thrown together.
        if (failures.Count == 0) sessions.Clear(); else throw new InvalidOperationException(string.Join("; ", failures));
    }
}

/// <summary>
/// Positional record with value equality; Session is false unless given.
/// </summary>
public sealed record WizardOption(string Id, string Module, int Tab, string Title, string Description, bool Session = false);
