/*
 * Collects firmware mode evidence without changing any firmware state and returns it as a
 * timestamped snapshot. The firmware type is queried first. Only when that yields 2 does it enable
 * a token privilege, read an eight-byte indications mask and restore the privilege. Failures
 * become bounded error strings in the result instead of exceptions. The environment and clock can
 * be injected, and the Windows environment backs the default with kernel32 calls and a lease that
 * restores the token privilege on dispose.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace OptiControl;

/// <summary>
/// Read-only firmware mode evidence.
/// </summary>
internal static class NativeFirmware
{
    /// <summary>
    /// The timestamp is taken before any native call, so it marks the start of the read and not its
    /// end.
    /// </summary>
    internal static FirmwareSnapshot Read(
        IFirmwareEnvironment? environment = null,
        TimeProvider? clock = null)
    {
        environment ??= new WindowsFirmwareEnvironment();
        clock ??= TimeProvider.System;
        var observedAt = clock.GetUtcNow();
        uint? mode = null;
        var modeError = "";
        var indicationError = "";
        ulong? indications = null;

        try
        {
            mode = environment.ReadMode();
            // A mode outside 1 and 2, for example 3, is kept in the result but gets an error text,
            // and that error text alone blocks the indications read below.
            if (mode is not (1u or 2u))
            {
                modeError = $"Nieznany kod trybu firmware: {mode}.";
            }
        }
        catch (Exception ex)
        {
            // A failed mode query leaves mode null and stores the exception text, bounded by
            // CrashDiagnostics.Bound with a limit of 1200.
            modeError = CrashDiagnostics.Bound(ex.Message, 1200);
        }

        if (mode == 2u && modeError.Length == 0)
        {
            try
            {
                // The lease stays alive only for ReadIndications and is disposed, which restores
                // the previous privilege state, before the mask is parsed.
                using var privilege = environment.AcquirePrivilege();
                var bytes = environment.ReadIndications();
                // The size is checked again here because an injected environment need not enforce
                // the eight-byte length the Windows one does.
                if (bytes.Length != 8)
                    throw new InvalidDataException("OsIndicationsSupported nie zawiera 8-bajtowej maski.");
                indications = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
            }
            catch (Exception ex)
            {
                // Any failure after a partial parse leaves indications null, so the result never
                // pairs a mask with an indication error.
                indications = null;
                indicationError = CrashDiagnostics.Bound(ex.Message, 1200);
            }
        }

        return new FirmwareSnapshot(observedAt, new FirmwareEvidence(mode, modeError, indications, indicationError));
    }
}

/// <summary>
/// Default environment that asks Windows for the firmware type and reads the OsIndicationsSupported
/// variable into a fixed eight-byte buffer.
/// </summary>
internal sealed class WindowsFirmwareEnvironment : IFirmwareEnvironment
{
    [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, EntryPoint = "GetFirmwareType")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int GetFirmwareType(out uint type);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true, EntryPoint = "GetFirmwareEnvironmentVariableW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint ReadVariable(string name, string guid, [Out] byte[] buffer, uint length);

    public uint ReadMode()
    {
        // GetFirmwareType reports failure with zero, and the thread's last Win32 error becomes the
        // exception code.
        if (GetFirmwareType(out var mode) == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return mode;
    }

    public IDisposable AcquirePrivilege() => FirmwarePrivilegeLease.Acquire();

    public byte[] ReadIndications()
    {
        var buffer = new byte[8];
        var length = ReadVariable(
            "OsIndicationsSupported",
            "{8BE4DF61-93CA-11D2-AA0D-00E098032B8C}",
            buffer,
            (uint)buffer.Length);
        // A zero return means the read failed, so the code is taken from the last Win32 error. A
        // length other than 8 means the variable did not fit the expected mask size.
        if (length == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Nie odczytano OsIndicationsSupported (może być wymagany administrator).");
        if (length != buffer.Length)
            throw new InvalidDataException("Nieprawidłowy rozmiar OsIndicationsSupported.");
        return buffer;
    }
}

/// <summary>
/// Temporary process-token privilege, restored to its previous state on dispose.
/// </summary>
internal sealed class FirmwarePrivilegeLease : IDisposable
{
    [DllImport("kernel32.dll", ExactSpelling = true, EntryPoint = "GetCurrentProcess")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint GetCurrentProcess();

    [StructLayout(LayoutKind.Sequential)]
    internal struct Luid
    {
        public uint Low;
        public int High;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct State
    {
        public uint Count;
        public Luid Id;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true, EntryPoint = "OpenProcessToken")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int LookupPrivilegeValue(string? system, string name, out Luid id);

    [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true, EntryPoint = "AdjustTokenPrivileges")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int AdjustTokenPrivileges(SafeAccessTokenHandle token, int disableAll, ref State desired, uint length, out State previous, out uint returned);

    /// <summary>
    /// The lease owns the token handle, and previous holds what AdjustTokenPrivileges reported for
    /// the single privilege it changed.
    /// </summary>
    private readonly SafeAccessTokenHandle token;
    private readonly State previous;
    private bool disposed;

    private FirmwarePrivilegeLease(SafeAccessTokenHandle token, State previous)
    {
        this.token = token;
        this.previous = previous;
    }

    /// <summary>
    /// A Count of 0 means the adjustment changed nothing, so there is nothing to undo. Count 1 is
    /// reapplied through apply, and any other count is rejected as corrupt.
    /// </summary>
    internal static void Restore(State state, Action<State> apply)
    {
        if (state.Count == 0)
            return;
        if (state.Count != 1)
            throw new InvalidDataException("Nieprawidłowy poprzedni stan uprawnienia.");
        apply(state);
    }

    /// <summary>
    /// AdjustTokenPrivileges can return success while still setting a last error such as
    /// not-all-assigned, so both the result and the error must be checked.
    /// </summary>
    private static void Apply(SafeAccessTokenHandle token, State desired)
    {
        var result = AdjustTokenPrivileges(
            token,
            0,
            ref desired,
            (uint)Marshal.SizeOf<State>(),
            out _,
            out _);
        var error = Marshal.GetLastWin32Error();
        if (result == 0 || error != 0)
            throw new Win32Exception(error, "Nie odtworzono poprzedniego stanu uprawnienia odczytu firmware.");
    }

    internal static FirmwarePrivilegeLease Acquire() => Acquire(
        "SeSystemEnvironmentPrivilege",
        "Brak uprawnienia do odczytu firmware. Uruchom aplikację jako administrator.");

    /// <summary>
    /// Opens the current process token with adjust and query rights, enables the named privilege
    /// and captures its prior state so Dispose can put it back.
    /// </summary>
    internal static FirmwarePrivilegeLease Acquire(string privilege, string missingMessage)
    {
        const uint TokenAdjust = 0x20;
        const uint TokenQuery = 0x8;
        const uint Enabled = 0x2;

        var result = OpenProcessToken(GetCurrentProcess(), TokenAdjust | TokenQuery, out var token);
        var openError = Marshal.GetLastWin32Error();
        if (result == 0)
        {
            // On failure the out handle may still need closing, hence the dispose before throwing
            // the open error.
            token?.Dispose();
            throw new Win32Exception(openError);
        }

        // previous starts empty with Count 0, so a failure before the adjustment makes the restore
        // in the catch a no-op.
        var previous = default(State);
        try
        {
            if (LookupPrivilegeValue(null, privilege, out var id) == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var desired = new State { Count = 1, Id = id, Attributes = Enabled };

            result = AdjustTokenPrivileges(
                token,
                0,
                ref desired,
                (uint)Marshal.SizeOf<State>(),
                out previous,
                out _);
            var error = Marshal.GetLastWin32Error();
            // A nonzero last error after a success return means the privilege was not granted to
            // the token, and missingMessage is reported.
            if (result == 0 || error != 0)
                throw new Win32Exception(error, missingMessage);
            return new FirmwarePrivilegeLease(token, previous);
        }
        catch
        {
            try
            {
                // If the adjustment had already succeeded, the prior state is reapplied before the
                // handle is closed, and the original exception is rethrown even when the restore
                // succeeds.
                Restore(previous, state => Apply(token, state));
            }
            finally
            {
                token.Dispose();
            }
            throw;
        }
    }

    public void Dispose()
    {
        // The flag makes a second Dispose a no-op, so the privilege is not restored twice on a
        // closed handle.
        if (disposed)
            return;
        disposed = true;
        try
        {
            // The token is closed in finally, so it is released even when restoring the previous
            // state throws.
            Restore(previous, state => Apply(token, state));
        }
        finally
        {
            token.Dispose();
        }
    }
}
