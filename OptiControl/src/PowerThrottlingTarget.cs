using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace OptiControl;

/// <summary>
/// EcoQoS (execution-speed power throttling) of one exact process run ("pid:ticks"), through
/// kernel32 Get/SetProcessInformation(ProcessPowerThrottling). State as JSON: 0 = Windows decides,
/// 1 = opted out of EcoQoS (the game keeps full speed). A process that itself forced EcoQoS on
/// reads as 2, which is reported but never written.
/// </summary>
public sealed class PowerThrottlingTarget : IChangeTarget
{
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState { public uint Version, ControlMask, StateMask; }
    private const int ProcessPowerThrottling = 4;
    private const uint CurrentVersion = 1, ExecutionSpeed = 0x1;
    private const uint QueryLimitedInformation = 0x1000, SetInformation = 0x0200;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessInformation(SafeProcessHandle process, int infoClass, ref PowerThrottlingState info, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(SafeProcessHandle process, int infoClass, ref PowerThrottlingState info, int size);

    private readonly PriorityTarget process;
    private readonly int pid;

    public PowerThrottlingTarget(string identity)
    {
        // PriorityTarget checks the "pid:ticks" form and finds the exact run.
        process = new PriorityTarget(identity);
        pid = int.Parse(identity.Split(':')[0]);
        Target = identity;
    }

    public string Kind => "power-throttling";
    public string Target { get; }
    public string Title => "Bez trybu oszczędzania (EcoQoS) dla procesu PID " + pid;
    public bool RequiresAdmin => false;
    public bool HasEnded => process.HasEnded;
    public string EndedDetail => "Proces zakończył się; ustawienie EcoQoS przestało obowiązywać razem z nim.";

    public string Read()
    {
        using var handle = Open(QueryLimitedInformation);
        var state = new PowerThrottlingState { Version = CurrentVersion };
        if (!GetProcessInformation(handle, ProcessPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>()))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie odczytano trybu EcoQoS procesu PID " + pid + ".");
        if ((state.ControlMask & ExecutionSpeed) == 0) return Json.Encode(0);
        return Json.Encode((state.StateMask & ExecutionSpeed) == 0 ? 1 : 2);
    }

    public void Validate(string state)
    {
        if (Json.Decode<int>(state) is not (0 or 1)) throw new ArgumentException("Nieobsługiwany stan EcoQoS.");
    }

    public void Write(string state)
    {
        Validate(state);
        // Opting out sets the execution-speed control bit with its state bit clear; 0 clears the
        // control bit, so Windows manages the process again.
        var value = new PowerThrottlingState { Version = CurrentVersion, ControlMask = Json.Decode<int>(state) == 1 ? ExecutionSpeed : 0, StateMask = 0 };
        using var handle = Open(SetInformation);
        if (!SetProcessInformation(handle, ProcessPowerThrottling, ref value, Marshal.SizeOf<PowerThrottlingState>()))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie zmieniono trybu EcoQoS procesu PID " + pid + ".");
    }

    public bool Equivalent(string a, string b) => Json.Decode<int>(a) == Json.Decode<int>(b);

    /// <summary>Opens the process only after confirming the PID still belongs to the same run.</summary>
    private SafeProcessHandle Open(uint access)
    {
        using (process.Open()) { }
        var handle = OpenProcess(access, false, pid);
        if (handle.IsInvalid) { var error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(error, "Nie otwarto procesu PID " + pid + "."); }
        return handle;
    }
}
