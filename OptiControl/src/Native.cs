/*
 * Holds the Win32 declarations used to read and write system parameters, switch and enumerate
 * power schemes, and query memory status. Two Check overloads turn failures into Win32Exception:
 * one takes a BOOL result and reads the last error, the other takes a returned error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OptiControl;

internal static class Native
{
    /// <summary>
    /// These three imports bind the same SystemParametersInfoW entry and differ only in how the
    /// third argument is marshalled: as an int array, a by-ref int, or a raw pointer-sized value.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    internal static extern bool MouseParameters(uint action, uint parameter,
        [In, Out] int[] values, uint flags);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    internal static extern bool SystemParameterRead(uint action, uint parameter,
        ref int value, uint flags);

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    internal static extern bool SystemParameterWrite(uint action, uint parameter,
        nint value, uint flags);

    /// <summary>
    /// The scheme pointer returned here is allocated by the system and is released with LocalFree.
    /// </summary>
    [DllImport("powrprof.dll")]
    internal static extern uint PowerGetActiveScheme(nint root, out nint scheme);

    [DllImport("powrprof.dll")]
    internal static extern uint PowerSetActiveScheme(nint root, ref Guid scheme);

    /// <summary>
    /// On input, size is the buffer capacity in bytes; on return, it holds the bytes written or
    /// required.
    /// </summary>
    [DllImport("powrprof.dll")]
    internal static extern uint PowerEnumerate(nint root, nint scheme,
        nint subgroup, uint access, uint index, byte[] buffer, ref uint size);

    [DllImport("powrprof.dll", CharSet = CharSet.Unicode)]
    internal static extern uint PowerReadFriendlyName(nint root, ref Guid scheme,
        nint subgroup, nint setting, byte[] buffer, ref uint size);

    [DllImport("kernel32.dll")]
    internal static extern nint LocalFree(nint memory);

    /// <summary>
    /// Field order and widths must match the native MEMORYSTATUSEX, and Length must be set to the
    /// struct's size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct MemoryStatus
    {
        internal uint Length;
        internal uint Load;
        internal ulong TotalPhysical;
        internal ulong AvailablePhysical;
        internal ulong TotalPageFile;
        internal ulong AvailablePageFile;
        internal ulong TotalVirtual;
        internal ulong AvailableVirtual;
        internal ulong AvailableExtended;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GlobalMemoryStatusEx(ref MemoryStatus state);

    /// <summary>
    /// GetLastWin32Error is meaningful only for imports declared with SetLastError = true, such as
    /// the SystemParametersInfoW and GlobalMemoryStatusEx bindings here.
    /// </summary>
    internal static void Check(bool ok)
    {
        if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// This overload is for powrprof functions, which return an error code directly, with zero
    /// meaning success.
    /// </summary>
    internal static void Check(uint code)
    {
        if (code != 0) throw new Win32Exception((int)code);
    }
}
