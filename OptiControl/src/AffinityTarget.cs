using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// The logical processors one exact process run ("pid:ticks") may use, as a 64-bit affinity mask
/// in JSON. The run is opened through PriorityTarget, so an ended process or a reused PID is never
/// touched. Reading and writing go through kernel32 Get/SetProcessAffinityMask.
/// </summary>
public sealed class AffinityTarget : IChangeTarget
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessAffinityMask(nint process, out nuint processMask, out nuint systemMask);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessAffinityMask(nint process, nuint processMask);

    private readonly PriorityTarget process;

    public AffinityTarget(string identity) { process = new PriorityTarget(identity); }

    public string Kind => "affinity";
    public string Target => process.Target;
    public string Title => process.Title.Replace("Priorytet procesu", "Rdzenie CPU procesu");
    public bool RequiresAdmin => false;
    public bool HasEnded => process.HasEnded;
    public string EndedDetail => "Proces zakończył się; jego przypisanie do rdzeni przestało obowiązywać razem z nim.";

    /// <summary>
    /// Process: the CPUs the process may use now; System: the CPUs Windows lets it use at all;
    /// Count: how many CPUs the system mask holds.
    /// </summary>
    public (ulong Process, ulong System, int Count) Masks()
    {
        using var run = process.Open();
        if (!GetProcessAffinityMask(run.Handle, out var processMask, out var systemMask))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        ulong system = systemMask;
        int count = 0;
        for (var bits = system; bits != 0; bits &= bits - 1) count++;
        return (processMask, system, count);
    }

    /// <summary>A mask must name at least one CPU and only CPUs the system mask allows.</summary>
    public static void ValidateMask(ulong mask, ulong system)
    {
        if (mask == 0 || (mask & ~system) != 0)
            throw new ArgumentException("Nieprawidłowy wybór rdzeni: zaznacz co najmniej jeden dostępny procesor logiczny.");
    }

    public string Read() => Json.Encode(Masks().Process);

    public void Validate(string state) => ValidateMask(Json.Decode<ulong>(state), Masks().System);

    public void Write(string state)
    {
        var mask = Json.Decode<ulong>(state);
        ValidateMask(mask, Masks().System);
        using var run = process.Open();
        if (!SetProcessAffinityMask(run.Handle, (nuint)mask))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    public bool Equivalent(string a, string b) => Json.Decode<ulong>(a) == Json.Decode<ulong>(b);
}
