using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>The affinity of one process run and of the system, as hex masks ("0x3").</summary>
public sealed record AffinityState(string MaskHex, string SystemMaskHex);

/// <summary>Reads and sets the CPU affinity of one exact process run ("pid:ticks") through kernel32.</summary>
public static class NativeAffinityBackend
{
    const uint QueryLimitedInformation = 0x1000, SetInformation = 0x0200;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessAffinityMask(nint process, out nuint processMask, out nuint systemMask);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessAffinityMask(nint process, nuint mask);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    static (int Pid, long Ticks) Parse(string identity)
    {
        var parts = (identity ?? "").Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var pid) || pid <= 0 || !long.TryParse(parts[1], out var ticks) || ticks <= 0)
            throw new ArgumentException("Nieprawidłowy identyfikator procesu (PID:czas startu).");
        return (pid, ticks);
    }

    /// <summary>Opens the process and checks its start time, so a reused PID is never touched; zero when it ended.</summary>
    static nint Open(string identity, uint access)
    {
        var (pid, ticks) = Parse(identity);
        var handle = OpenProcess(access | QueryLimitedInformation, false, pid);
        if (handle == 0) return 0;
        if (!GetProcessTimes(handle, out var creation, out _, out _, out _) || DateTime.FromFileTimeUtc(creation).Ticks != ticks)
        {
            CloseHandle(handle);
            return 0;
        }
        return handle;
    }

    /// <summary>The masks of the process, or null when that process run has ended.</summary>
    public static AffinityState? Read(string identity)
    {
        var handle = Open(identity, 0);
        if (handle == 0) return null;
        try
        {
            if (!GetProcessAffinityMask(handle, out var mask, out var system)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return new AffinityState(CpuAffinityTask.EncodeMask(mask), CpuAffinityTask.EncodeMask(system));
        }
        finally { CloseHandle(handle); }
    }

    public static void Write(string identity, ulong mask)
    {
        var handle = Open(identity, SetInformation);
        if (handle == 0) throw new InvalidOperationException("Proces zakończył się; jego rdzenie przestały obowiązywać razem z nim.");
        try { if (!SetProcessAffinityMask(handle, (nuint)mask)) throw new Win32Exception(Marshal.GetLastWin32Error()); }
        finally { CloseHandle(handle); }
    }
}

/// <summary>CPU masks as text.</summary>
public static class CpuAffinityTask
{
    public static string EncodeMask(ulong mask) => "0x" + mask.ToString("X");

    /// <summary>Parses a hex mask ("0x3" or "3"); it must be non-zero and fit the given number of logical CPUs.</summary>
    public static ulong DecodeMask(string hex, int bits)
    {
        var text = (hex ?? "").Trim();
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
        if (!ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var mask) || mask == 0)
            throw new FormatException("Nieprawidłowa maska CPU: " + hex);
        if (bits is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(bits));
        if (bits < 64 && mask >> bits != 0) throw new ArgumentException($"Maska CPU {hex} wskazuje procesor spoza {bits} dostępnych.");
        return mask;
    }
}
