using System.Diagnostics;

namespace OptiControl;

/// <summary>One running game process as the detector saw it. Reading it never changes the process.</summary>
public sealed class DetectedGame
{
    public int ProcessId { get; set; }
    /// <summary>Process name without ".exe", as Windows reports it.</summary>
    public string ProcessName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Process start time in UTC; with the PID it tells a reused PID apart.</summary>
    public DateTime StartTime { get; set; }
    public ProcessPriorityClass CurrentPriority { get; set; }
    public bool VisibleWindow { get; set; }
    /// <summary>True when the game's window covered its whole monitor at detection time.</summary>
    public bool Fullscreen { get; set; }
    /// <summary>"pid:ticks", the same identity PriorityTarget and ProcessRow use.</summary>
    public string Identity => ProcessId + ":" + StartTime.Ticks;
    /// <summary>The priority read at detection is already above Normal.</summary>
    public bool IsBoosted => CurrentPriority is ProcessPriorityClass.AboveNormal or ProcessPriorityClass.High or ProcessPriorityClass.RealTime;
}
