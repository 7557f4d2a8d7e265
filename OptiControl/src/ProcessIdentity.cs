using System.Diagnostics;

namespace OptiControl;

/// <summary>One exact process run: PID, name and start time (a reused PID has another start time).</summary>
public sealed record ProcessIdentity(int ProcessId, string Name, DateTime StartTime)
{
    /// <summary>"pid:ticks", the target id PriorityTarget and ProcessRow use.</summary>
    public string Key => ProcessId + ":" + StartTime.Ticks;
}

public static class ProcessPriorityClassExtensions
{
    /// <summary>The Win32 priority class value, e.g. 16384 for BelowNormal.</summary>
    public static int ToBinary(this ProcessPriorityClass priority) => (int)priority;
}
