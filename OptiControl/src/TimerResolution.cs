/*
 * Requests a 0.5 ms Windows timer resolution for the running process and reports how far Windows
 * honours it. NativeTimerApi wraps the ntdll query and set calls. TimerLease holds one acquired
 * request under a lock and gives it back on Disable or Dispose. TimerLeaseTarget exposes the lease
 * as a boolean change target whose state is bound to the identity of the process that created it.
 * TimerScope works out from the build number and a registry flag whether a request reaches the
 * whole system, and formats the matching notes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using OptiControl;

namespace OptiControl;

/// <summary>Wynik NtQueryTimerResolution. Wartości są w jednostkach 100 ns (UNITS): 5000 = 0,5 ms.</summary>
public sealed class TimerReading
{
    public uint CoarsestUnits { get; set; }
    public uint FinestUnits { get; set; }
    public uint CurrentUnits { get; set; }
    /// <summary>
    /// Dividing by 10,000 converts 100 ns units to milliseconds, e.g. 156250 units → 15.625 ms.
    /// </summary>
    public double CoarsestMs => CoarsestUnits / 10_000.0;
    public double FinestMs => FinestUnits / 10_000.0;
    public double CurrentMs => CurrentUnits / 10_000.0;
}

public sealed class NativeTimerApi : ITimerApi
{
    /// <summary>
    /// Three consecutive 32-bit fields passed by reference to SetProcessInformation, so the field
    /// order must stay as written.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState { public uint Version, ControlMask, StateMask; }
    private const int ProcessPowerThrottling = 4;
    /// <summary>
    /// Used as the ControlMask bit with StateMask 0, which turns that throttling behaviour off for
    /// this process.
    /// </summary>
    private const uint IgnoreTimerResolution = 0x4;
    [DllImport("ntdll.dll")]
    private static extern int NtQueryTimerResolution(out uint coarsest, out uint finest, out uint current);
    [DllImport("ntdll.dll")]
    private static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool acquire, out uint actual);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, int infoClass, ref PowerThrottlingState info, int size);
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    private static void Check(int status)
    {
        // Only negative NTSTATUS values count as errors; the code is shown as unsigned hex, e.g.
        // -1073741823 → 0xC0000001.
        if (status < 0) throw new IOException("API timera zwróciło NTSTATUS 0x" + ((uint)status).ToString("X8"));
    }
    public TimerReading Query()
    {
        Check(NtQueryTimerResolution(out var coarsest, out var finest, out var current));
        // Rejecting a zero or inverted range keeps callers from getting a reading that would make
        // Math.Clamp throw in TimerLease.Enable.
        if (finest == 0 || coarsest < finest || current == 0) throw new IOException("Windows zwrócił nieprawidłowy zakres timera.");
        return new TimerReading { CoarsestUnits = coarsest, FinestUnits = finest, CurrentUnits = current };
    }
    public uint Set(uint requestedUnits, bool acquire)
    {
        // The throttling opt-out is applied only when acquiring; releasing skips it, and a missing
        // kernel32 export is ignored.
        if (acquire) HonorTimerRequests();
        Check(NtSetTimerResolution(requestedUnits, acquire, out var actual));
        // Returns the resolution Windows reports after the call, which may differ from the
        // request.
        return actual;
    }
    /// <summary>Windows 11 22H2 może ignorować żądania uśpionych/minimalizowanych procesów. Jawnie wyłączamy tę optymalizację dla procesu OptiControl; nie zmienia ona timera ani ustawień innych programów.</summary>
    private static void HonorTimerRequests()
    {
        var state = new PowerThrottlingState { Version = 1, ControlMask = IgnoreTimerResolution, StateMask = 0 };
        try { SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>()); }
        catch (EntryPointNotFoundException) { }
    }
}

public static class TimerScope
{
    private const string KernelKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const int Windows10_2004 = 19041;
    private const int Windows11 = 22000;

    public const string GlobalSettingId = "global-timer-resolution";

    /// <summary>
    /// Uses the same build threshold at which Classify starts consulting the registry flag.
    /// </summary>
    public static bool GlobalSwitchAvailable => Environment.OSVersion.Version.Build >= Windows11;
    /// <summary>
    /// Example: build 19045 with the flag set is still PerProcess, since the flag only counts from
    /// 22000; build 22631 without it gives PerProcessFixable.
    /// </summary>
    public static TimerScopeKind Classify(int build, bool globalRequests)
        => build < Windows10_2004 ? TimerScopeKind.Global
            : build < Windows11 ? TimerScopeKind.PerProcess
            : globalRequests ? TimerScopeKind.Global : TimerScopeKind.PerProcessFixable;
    public static bool GlobalRequestsEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KernelKey);
            // Only an int equal to 1 counts; a missing key or value, another type or any access
            // error yields false.
            return key?.GetValue("GlobalTimerResolutionRequests") is int value && value == 1;
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return false; }
    }
    public static TimerScopeKind Current() => Classify(Environment.OSVersion.Version.Build, GlobalRequestsEnabled());
    /// <summary>
    /// Allows 10% slack using integer division: for 5000 requested, any current value up to 5500
    /// counts as granted; 0 requested never does.
    /// </summary>
    public static bool Granted(TimerReading reading, uint requestedUnits) => requestedUnits > 0 && reading.CurrentUnits <= requestedUnits + requestedUnits / 10;
    public static string Note(TimerScopeKind scope) => scope switch
    {
        TimerScopeKind.Global => "Zasięg: cały system, gra też korzysta z tego żądania.",
        TimerScopeKind.PerProcessFixable => "Zasięg: Windows 11 stosuje to żądanie tylko do OptiControl, nie do gry. Żeby działało dla gier, włącz „Timer 0,5 ms także dla gier” (System → Gra) i uruchom komputer ponownie.",
        _ => "Zasięg: od Windows 10 2004 to żądanie działa tylko dla OptiControl. Gra używa własnego timera, więc efekt w grze nie jest gwarantowany.",
    };
    /// <summary>
    /// Empty when the lease is inactive or granted, so callers can show the string as is.
    /// </summary>
    public static string Warning(TimerReading reading, bool active, uint requestedUnits)
        => !active || Granted(reading, requestedUnits) ? "" : $"Windows nie przyznał 0,500 ms (obecnie {reading.CurrentMs:F3} ms).";
}

public sealed class TimerLease : IDisposable
{
    private readonly ITimerApi api;
    private readonly object sync = new();
    /// <summary>
    /// requested holds the units passed to Set on acquire and is 0 whenever active is false.
    /// </summary>
    private bool active, disposed;
    private uint requested;
    public TimerLease(ITimerApi timerApi) => api = timerApi;
    public bool IsActive { get { lock (sync) return active; } }
    public uint RequestedUnits { get { lock (sync) return requested; } }
    public TimerReading Query() => api.Query();
    public void Enable()
    {
        lock (sync)
        {
            if (disposed) throw new ObjectDisposedException(nameof(TimerLease));
            // Repeated Enable calls do not acquire again, so a single Disable always matches a
            // single acquisition.
            if (active) return;
            // Żądanie 0,5 ms, ograniczone do zakresu obsługiwanego przez system.
            var reading = api.Query();
            if (reading.FinestUnits == 0 || reading.CoarsestUnits < reading.FinestUnits) throw new IOException("Nieprawidłowy zakres timera.");
            // Example: finest 5000 and coarsest 156250 give 5000; a finest of 10000 raises the
            // target to 10000 (1 ms).
            var target = Math.Clamp(5000u, reading.FinestUnits, reading.CoarsestUnits);
            // Fields change only after Set succeeds, so a failing Set leaves the lease inactive.
            api.Set(target, true);
            requested = target;
            active = true;
        }
    }
    public void Disable()
    {
        lock (sync)
        {
            if (!active) return;
            // Releases with the same value that was acquired; if Set throws, active stays true and
            // Disable can be retried.
            api.Set(requested, false);
            active = false;
            requested = 0;
        }
    }
    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            // Disable takes the same lock again, which is allowed because Monitor locks are
            // reentrant; afterwards Enable throws while Disable is a no-op.
            Disable();
            disposed = true;
        }
    }
}

public sealed class TimerLeaseTarget : IChangeTarget
{
    private readonly TimerLease lease;
    private readonly string owner;
    /// <summary>
    /// Pairs the process id with its UTC start ticks, so a later process that reuses the id gets a
    /// different owner string.
    /// </summary>
    public static string CurrentOwner { get; } = Environment.ProcessId + ":" + Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
    public TimerLeaseTarget(TimerLease timer, string? ownerIdentity = null)
    {
        lease = timer;
        owner = ownerIdentity ?? CurrentOwner;
        var parts = owner.Split(':');
        // The owner must have the form "positive int:positive long", the same form CurrentOwner
        // produces; anything else throws.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var id) || id <= 0 || !long.TryParse(parts[1], out var start) || start <= 0) throw new ArgumentException("Nieprawidłowy właściciel żądania timera.");
    }
    public string Kind => "timer-lease";
    public string Target => owner;
    public string Title => "Timer · żądanie 0,5 ms na czas działania OptiControl";
    public bool RequiresAdmin => false;
    /// <summary>
    /// An owner taken from another process, such as one passed in explicitly, marks the request as
    /// ended.
    /// </summary>
    public bool HasEnded => owner != CurrentOwner;
    public string EndedDetail => "Poprzedni proces OptiControl zakończył się; jego żądanie timera wygasło. Nie zmieniono żądań innych programów.";
    /// <summary>
    /// An ended owner reads as false even while this process's lease is active.
    /// </summary>
    public string Read() => Json.Encode(!HasEnded && lease.IsActive);
    public void Validate(string state)
    {
        // The state is decoded before the ownership check, so any decoder failure surfaces first.
        Json.Decode<bool>(state);
        if (HasEnded) throw new InvalidOperationException("To żądanie należało do poprzedniego procesu.");
    }
    public void Write(string state)
    {
        Validate(state);
        if (Json.Decode<bool>(state)) lease.Enable(); else lease.Disable();
    }
    /// <summary>
    /// Compares decoded booleans, so different JSON texts for the same value count as equivalent.
    /// </summary>
    public bool Equivalent(string a, string b) => Json.Decode<bool>(a) == Json.Decode<bool>(b);
}
