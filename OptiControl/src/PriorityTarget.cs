using System.ComponentModel;
using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// Priority class of one exact process run ("pid:ticks"). The state is the Win32 priority class
/// value as JSON, e.g. 32 Normal, 16384 BelowNormal, 32768 AboveNormal. A PID that now belongs to
/// a process with another start time counts as ended, so a reused PID is never touched.
/// </summary>
public sealed class PriorityTarget : IChangeTarget
{
    /// <summary>System processes whose priority the tool never lists nor changes.</summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Registry", "Secure System", "Memory Compression", "smss", "csrss", "wininit",
        "winlogon", "services", "lsass", "LsaIso", "dwm", "fontdrvhost",
    };

    private readonly int pid;
    private readonly long ticks;

    public PriorityTarget(string identity)
    {
        var parts = (identity ?? "").Split(':');
        // The format must be "id:ticks" with both numbers positive, e.g. "1234:638000000000000000".
        if (parts.Length != 2 || !int.TryParse(parts[0], out pid) || pid <= 0 || !long.TryParse(parts[1], out ticks) || ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
            throw new ArgumentException("Nieprawidłowy identyfikator procesu (PID:czas startu).");
        Target = identity!;
    }

    public string Kind => "priority";
    public string Target { get; }
    public string Title
    {
        get
        {
            // The name is only a label: an ended process still gives a title with its PID.
            try { using var process = Open(); return "Priorytet procesu " + process.ProcessName + " (PID " + pid + ")"; }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { return "Priorytet procesu PID " + pid; }
        }
    }
    public bool RequiresAdmin => false;
    public string EndedDetail => "Proces zakończył się; jego priorytet przestał obowiązywać razem z nim.";

    public bool HasEnded
    {
        get
        {
            try { using var _ = Open(); return false; }
            catch (InvalidOperationException) { return true; }
            // Access denied to the start time does not prove the process ended.
            catch (Win32Exception) { return false; }
        }
    }

    /// <summary>Opens the exact process run, or throws when it ended or its PID was reused.</summary>
    public Process Open()
    {
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { throw new InvalidOperationException("Proces PID " + pid + " zakończył się. Odśwież listę."); }
        try
        {
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != ticks)
                throw new InvalidOperationException("Proces PID " + pid + " zakończył się, a jego numer należy już do innego procesu. Odśwież listę.");
            return process;
        }
        catch { process.Dispose(); throw; }
    }

    public string Read() { using var process = Open(); return Json.Encode((int)process.PriorityClass); }

    /// <summary>Realtime is refused: it can starve input and the system itself.</summary>
    public void Validate(string state)
    {
        var value = (ProcessPriorityClass)Json.Decode<int>(state);
        if (value is not (ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal or ProcessPriorityClass.Normal or ProcessPriorityClass.AboveNormal or ProcessPriorityClass.High))
            throw new ArgumentException("Nieobsługiwany priorytet procesu.");
    }

    public void Write(string state)
    {
        var value = (ProcessPriorityClass)Json.Decode<int>(state);
        // A restore may put back any class Windows reported before, so only unknown values are refused.
        if (!Enum.IsDefined(typeof(ProcessPriorityClass), value)) throw new ArgumentException("Nieobsługiwany priorytet procesu.");
        using var process = Open();
        process.PriorityClass = value;
    }

    public bool Equivalent(string a, string b) => Json.Decode<int>(a) == Json.Decode<int>(b);

    /// <summary>
    /// False for the idle and system pseudo-processes, core Windows processes and OptiControl
    /// itself. Only the id and name are read, so the check is cheap and does not fail.
    /// </summary>
    public static bool Allowed(Process process) =>
        process.Id > 4 && process.Id != Environment.ProcessId && !Protected.Contains(process.ProcessName);

    /// <summary>Every allowed process with a readable start time, sorted by name.</summary>
    public static List<ProcessRow> List()
    {
        var rows = new List<ProcessRow>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!Allowed(process)) continue;
                    var row = new ProcessRow
                    {
                        Id = process.Id, StartedUtcTicks = process.StartTime.ToUniversalTime().Ticks,
                        Name = process.ProcessName, MemoryMb = process.WorkingSet64 / (1024 * 1024),
                    };
                    // Path and priority are often denied for elevated or protected processes; the
                    // row stays, with those fields empty.
                    try { row.Path = process.MainModule?.FileName ?? ""; } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
                    try { row.Priority = process.PriorityClass.ToString(); } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
                    rows.Add(row);
                }
                // A process without a readable start time cannot be identified, and one that exits
                // mid-read is gone: both are left out.
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        return rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Id).ToList();
    }
}
