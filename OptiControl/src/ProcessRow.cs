using System.Management;

namespace OptiControl;

/// <summary>
/// One running process as the lists show it. Id plus start ticks name one exact process run, so a
/// reused PID never matches an older row.
/// </summary>
public sealed class ProcessRow
{
    public int Id { get; set; }
    /// <summary>Process start time as UTC ticks.</summary>
    public long StartedUtcTicks { get; set; }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long MemoryMb { get; set; }
    /// <summary>Priority class read at listing time, e.g. "Normal"; empty when it could not be read.</summary>
    public string Priority { get; set; } = "";
    /// <summary>"pid:ticks", the target id used by PriorityTarget and the other per-process targets.</summary>
    public string Identity => Id + ":" + StartedUtcTicks;
    public string Display => $"{Name} · PID {Id} · {MemoryMb} MB";

    private string? commandLine;
    /// <summary>
    /// Full command line from WMI (Win32_Process), read on first use and kept; empty when Windows
    /// does not give it (ended or protected process).
    /// </summary>
    public string CommandLine
    {
        get
        {
            if (commandLine is not null) return commandLine;
            try
            {
                using var search = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + Id);
                using var found = search.Get();
                commandLine = found.Cast<ManagementObject>().Select(o => o["CommandLine"] as string).FirstOrDefault() ?? "";
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { commandLine = ""; }
            return commandLine;
        }
    }
}
