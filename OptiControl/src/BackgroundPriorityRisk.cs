namespace OptiControl;

/// <summary>
/// Check made before a game session lowers background programs to BelowNormal: a chosen process
/// that belongs to the game's own session (the game itself, a FiveM helper such as the launcher,
/// browser or Steam child, or a program started from the game's folder) must not be slowed down,
/// since the game waits on it.
/// </summary>
public sealed class BackgroundPriorityRisk
{
    private BackgroundPriorityRisk(IReadOnlyList<ProcessRow> processes) => Processes = processes;

    /// <summary>Chosen background processes that look like part of the game session.</summary>
    public IReadOnlyList<ProcessRow> Processes { get; }

    /// <summary>Null when none of the chosen processes looks like part of the game's session.</summary>
    public static BackgroundPriorityRisk? Assess(ProcessRow game, IEnumerable<ProcessRow> background)
    {
        var folder = Folder(game.Path);
        var risky = background.Where(p =>
                p.Id == game.Id
                || p.Identity == game.Identity
                || p.Name.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase)
                || p.Name.StartsWith("CitizenFX", StringComparison.OrdinalIgnoreCase)
                || folder is not null && Folder(p.Path) is { } other && (other + "\\").StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return risky.Count == 0 ? null : new BackgroundPriorityRisk(risky);
    }

    /// <summary>Refuses the start and names the processes, so nothing is changed.</summary>
    public void ThrowIfDangerous()
    {
        if (Processes.Count == 0) return;
        throw new InvalidOperationException("Odznacz je na liście programów w tle: " + string.Join(", ", Processes.Select(p => p.Name + " (PID " + p.Id + ")")) + ". Obniżenie ich priorytetu spowolniłoby samą grę.");
    }

    /// <summary>Folder of an executable path, or null when the path is unknown.</summary>
    private static string? Folder(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var cut = path.Replace('/', '\\').TrimEnd('\\').LastIndexOf('\\');
        return cut <= 0 ? null : path.Replace('/', '\\')[..cut];
    }
}
