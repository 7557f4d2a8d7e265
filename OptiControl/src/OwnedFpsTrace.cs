using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// The ETW trace sessions OptiControl starts for PresentMon are named "OptiControl-" plus a GUID.
/// Only such names are queried or stopped here (advapi32 ControlTraceW), so a foreign session such
/// as "PresentMon" or "NT Kernel Logger" is never touched.
/// </summary>
public static class OwnedFpsTrace
{
    private const string Prefix = "OptiControl-";
    private const uint ControlQuery = 0, ControlStop = 1;
    private const int ErrorSuccess = 0, ErrorMoreData = 234, ErrorInstanceNotFound = 4201;
    private const uint WnodeFlagTracedGuid = 0x00020000;
    // Room after the structure for the logger and log file names (1024 UTF-16 chars each).
    private const int NameBytes = 1024 * 2;

    /// <summary>WNODE_HEADER, 48 bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Wnode
    {
        public uint BufferSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public long TimeStamp;
        public Guid Guid;
        public uint ClientContext;
        public uint Flags;
    }

    /// <summary>EVENT_TRACE_PROPERTIES: 120 bytes on 64-bit, 116 on 32-bit.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Properties
    {
        public Wnode Wnode;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int AgeLimit;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        public IntPtr LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
    private static extern int ControlTrace(ulong handle, string name, IntPtr properties, uint code);

    /// <summary>"OptiControl-" followed by a non-empty GUID in lowercase "N" form, nothing else.</summary>
    public static bool ValidName(string? session) =>
        session is not null && session.StartsWith(Prefix, StringComparison.Ordinal) &&
        Guid.TryParseExact(session[Prefix.Length..], "N", out var id) && id != Guid.Empty &&
        session[Prefix.Length..] == id.ToString("N");

    /// <summary>True when a trace session with this owned name is running.</summary>
    public static bool Exists(string session)
    {
        var code = Control(session, ControlQuery);
        // More data means the session exists and only its name did not fit.
        if (code is ErrorSuccess or ErrorMoreData) return true;
        if (code == ErrorInstanceNotFound) return false;
        throw new Win32Exception(code, "Nie odczytano sesji ETW " + session + ".");
    }

    /// <summary>Stops the owned session; a session that is already gone counts as stopped.</summary>
    public static void Stop(string session)
    {
        var code = Control(session, ControlStop);
        if (code is not (ErrorSuccess or ErrorMoreData or ErrorInstanceNotFound))
            throw new Win32Exception(code, "Nie zatrzymano sesji ETW " + session + ".");
    }

    private static int Control(string session, uint code)
    {
        if (!ValidName(session)) throw new ArgumentException("Sesja ETW nie należy do OptiControl: " + session);
        var size = Marshal.SizeOf<Properties>();
        var total = size + 2 * NameBytes;
        var buffer = Marshal.AllocHGlobal(total);
        try
        {
            for (var i = 0; i < total; i++) Marshal.WriteByte(buffer, i, 0);
            var properties = new Properties
            {
                Wnode = new Wnode { BufferSize = (uint)total, Flags = WnodeFlagTracedGuid },
                LoggerNameOffset = (uint)size,
                LogFileNameOffset = (uint)(size + NameBytes),
            };
            Marshal.StructureToPtr(properties, buffer, false);
            return ControlTrace(0, session, buffer, code);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
