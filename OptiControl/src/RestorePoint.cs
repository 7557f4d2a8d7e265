using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// A Windows System Restore point made through SRSetRestorePointW (srclient.dll) right before a
/// system-level change: the point is opened and closed at once, so it is complete before the
/// change runs. Windows may refuse it (protection off, no administrator, the daily limit); then
/// Create returns null and the change keeps only its own history entry.
/// </summary>
public sealed class RestorePoint
{
    private const int BeginSystemChange = 100;
    private const int EndSystemChange = 101;
    private const int ModifySettings = 12;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RestorePointInfo
    {
        public int EventType;
        public int RestorePointType;
        public long SequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ManagerStatus
    {
        public int Status;
        public long SequenceNumber;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SRSetRestorePointW(ref RestorePointInfo info, out ManagerStatus status);

    /// <summary>Sequence number Windows gave the point; 0 before Create succeeded.</summary>
    public long SequenceNumber { get; private set; }

    /// <summary>Why the last Create returned null.</summary>
    public string Error { get; private set; } = "";

    /// <summary>
    /// Creates the point with this description (cut to 255 characters). Returns this point, or
    /// null when Windows did not create it.
    /// </summary>
    public RestorePoint? Create(string description)
    {
        try
        {
            var info = new RestorePointInfo
            {
                EventType = BeginSystemChange,
                RestorePointType = ModifySettings,
                Description = description.Length > 255 ? description[..255] : description
            };
            if (!SRSetRestorePointW(ref info, out var begun) || begun.Status != 0)
            {
                Error = "SRSetRestorePoint: " + (begun.Status != 0 ? begun.Status : Marshal.GetLastWin32Error());
                return null;
            }
            var end = new RestorePointInfo { EventType = EndSystemChange, RestorePointType = ModifySettings, SequenceNumber = begun.SequenceNumber, Description = "" };
            if (!SRSetRestorePointW(ref end, out var ended) || ended.Status != 0)
            {
                Error = "SRSetRestorePoint: " + (ended.Status != 0 ? ended.Status : Marshal.GetLastWin32Error());
                return null;
            }
            SequenceNumber = begun.SequenceNumber;
            return this;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            Error = error.Message;
            return null;
        }
    }
}
