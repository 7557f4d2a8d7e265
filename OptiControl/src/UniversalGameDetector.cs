using System.ComponentModel;
using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// Read-only game detector: finds catalogued games, FiveM, the user's own games and (when
/// FullscreenGames is on) unknown programs that cover their monitor. Each scan compares the games by
/// PID and start time and raises GameDetected / GameClosed; it never changes a process.
/// </summary>
public sealed class UniversalGameDetector : IDisposable
{
    /// <summary>Known game process names (without ".exe") and the names shown for them.</summary>
    public static readonly Dictionary<string, string> KnownGames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs2"] = "Counter-Strike 2",
        ["csgo"] = "Counter-Strike: Global Offensive",
        ["valorant-win64-shipping"] = "VALORANT",
        ["fortniteclient-win64-shipping"] = "Fortnite",
        ["robloxplayerbeta"] = "Roblox",
        ["gta5"] = "Grand Theft Auto V",
        ["r5apex"] = "Apex Legends",
        ["r5apex_dx12"] = "Apex Legends",
        ["league of legends"] = "League of Legends",
        ["dota2"] = "Dota 2",
        ["overwatch"] = "Overwatch 2",
        ["rocketleague"] = "Rocket League",
        ["tslgame"] = "PUBG: Battlegrounds",
        ["rainbowsix"] = "Rainbow Six Siege",
        ["rainbowsix_vulkan"] = "Rainbow Six Siege",
        ["cod"] = "Call of Duty",
        ["destiny2"] = "Destiny 2",
        ["escapefromtarkov"] = "Escape from Tarkov",
        ["rustclient"] = "Rust",
        ["eldenring"] = "ELDEN RING",
        ["cyberpunk2077"] = "Cyberpunk 2077",
        ["witcher3"] = "Wiedźmin 3",
        ["rdr2"] = "Red Dead Redemption 2",
        ["bf2042"] = "Battlefield 2042",
        ["forzahorizon5"] = "Forza Horizon 5",
        ["helldivers2"] = "HELLDIVERS 2",
        ["wow"] = "World of Warcraft",
        ["minecraft.windows"] = "Minecraft",
        ["fc24"] = "EA SPORTS FC 24",
        ["fc25"] = "EA SPORTS FC 25",
    };

    /// <summary>The user's own game names ("Twoje gry"). Shared: take its lock to read or change it.</summary>
    public static readonly HashSet<string> CustomGames = new(StringComparer.OrdinalIgnoreCase);

    public event Action<DetectedGame>? GameDetected;
    public event Action<DetectedGame>? GameClosed;
    /// <summary>A background scan failed; the next tick tries again.</summary>
    public event Action<Exception>? ScanFailed;

    private readonly Func<IReadOnlyList<DetectedGame>> read;
    private readonly object gate = new(), tickGate = new();
    private Dictionary<string, DetectedGame> active = new(StringComparer.Ordinal);
    private System.Threading.Timer? timer;
    private bool disposed;

    public UniversalGameDetector() : this(ReadRunningGames) { }
    public UniversalGameDetector(Func<IReadOnlyList<DetectedGame>> read) { this.read = read; }

    /// <summary>Scans now and then every 5 seconds on a pool thread.</summary>
    public void Start()
    {
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException(nameof(UniversalGameDetector));
            timer ??= new System.Threading.Timer(_ => Tick(), null, 0, 5000);
        }
    }

    public void Stop()
    {
        lock (gate) { timer?.Dispose(); timer = null; }
    }

    private void Tick()
    {
        // A slow scan is not stacked: the tick that finds one running is skipped.
        if (!Monitor.TryEnter(tickGate)) return;
        try { Scan(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { ScanFailed?.Invoke(ex); }
        finally { Monitor.Exit(tickGate); }
    }

    /// <summary>
    /// Reads the running games once. Games gone since the last scan are reported closed before new
    /// ones are reported detected, so a reused PID with a new start time gives a close then a detect.
    /// </summary>
    public void Scan()
    {
        List<DetectedGame> closed, detected;
        lock (gate)
        {
            if (disposed) return;
            var current = new Dictionary<string, DetectedGame>(StringComparer.Ordinal);
            foreach (var game in read()) if (!current.ContainsKey(game.Identity)) current.Add(game.Identity, game);
            closed = active.Values.Where(g => !current.ContainsKey(g.Identity)).ToList();
            detected = current.Values.Where(g => !active.ContainsKey(g.Identity)).ToList();
            active = current;
        }
        foreach (var game in closed) GameClosed?.Invoke(game);
        foreach (var game in detected) GameDetected?.Invoke(game);
    }

    public Task ScanAsync() => Task.Run(Scan);

    public IReadOnlyList<DetectedGame> GetActiveGames() { lock (gate) return active.Values.ToArray(); }

    public void Dispose()
    {
        lock (gate) { disposed = true; timer?.Dispose(); timer = null; }
    }

    /// <summary>
    /// Raises the chosen game instance to AboveNormal as a change owned by "game-manual:identity",
    /// so it can be undone on its own. A game already at AboveNormal is left as it is.
    /// </summary>
    public static void BoostGameProcess(ChangeManager changes, DetectedGame game)
    {
        var target = new PriorityTarget(game.Identity);
        var wanted = Json.Encode((int)ProcessPriorityClass.AboveNormal);
        if (target.Equivalent(target.Read(), wanted)) return;
        changes.Apply(target, wanted, operationOwner: "game-manual:" + game.Identity);
    }

    /// <summary>The live read: every allowed process that is a game by name or by a full-screen window.</summary>
    private static IReadOnlyList<DetectedGame> ReadRunningGames()
    {
        var games = new List<DetectedGame>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!PriorityTarget.Allowed(process)) continue;
                    var name = process.ProcessName;
                    var window = process.MainWindowHandle;
                    var fullscreen = window != IntPtr.Zero && FullscreenGames.IsFullscreen(window);
                    // A program outside the lists counts only when full-screen detection is on and
                    // it is not a browser, player or excluded program.
                    if (!RunningApps.IsGame(name) && !(FullscreenGames.Enabled && fullscreen && FullscreenGames.MayBeGame(name))) continue;
                    games.Add(new DetectedGame
                    {
                        ProcessId = process.Id, ProcessName = name, DisplayName = DisplayNameOf(name, process),
                        StartTime = process.StartTime.ToUniversalTime(), CurrentPriority = process.PriorityClass,
                        VisibleWindow = window != IntPtr.Zero, Fullscreen = fullscreen,
                    });
                }
                // Protected or exiting processes cannot be read; they are left out of this scan.
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        return games;
    }

    private static string DisplayNameOf(string name, Process process)
    {
        if (KnownGames.TryGetValue(name, out var known)) return known;
        if (FiveMClient.IsGameProcess(name)) return "FiveM (GTA V)";
        try { var description = process.MainModule?.FileVersionInfo.FileDescription; if (!string.IsNullOrWhiteSpace(description)) return description!.Trim(); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
        return name;
    }
}
