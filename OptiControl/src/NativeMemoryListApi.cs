using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// Memory lists through ntdll: NtQuerySystemInformation / NtSetSystemInformation with
/// SystemMemoryListInformation (80). Both need SeProfileSingleProcessPrivilege, which an
/// administrator token holds and which is enabled for the call.
/// </summary>
public sealed class NativeMemoryListApi : IMemoryListApi
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    // SYSTEM_MEMORY_LIST_INFORMATION: zero, free, modified, modified-no-write, bad, 8 standby
    // priorities, 8 repurposed priorities, modified-page-file; each a ULONG_PTR.
    private const int Entries = 22;
    private const string Privilege = "SeProfileSingleProcessPrivilege";
    private const string MissingPrivilege = "Brak uprawnienia do list pamięci. Uruchom aplikację jako administrator.";

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, byte[] buffer, int length, out int returned);

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref int command, int length);

    public MemoryLists Read()
    {
        using var privilege = FirmwarePrivilegeLease.Acquire(Privilege, MissingPrivilege);
        var buffer = new byte[Entries * IntPtr.Size];
        Check(NtQuerySystemInformation(SystemMemoryListInformation, buffer, buffer.Length, out _));
        return Parse(buffer, IntPtr.Size, Environment.SystemPageSize);
    }

    public void PurgeStandby()
    {
        using var privilege = FirmwarePrivilegeLease.Acquire(Privilege, MissingPrivilege);
        int command = MemoryPurgeStandbyList;
        Check(NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int)));
    }

    /// <summary>
    /// Free is the zero plus free page lists, modified the modified list and standby the sum of
    /// the eight standby priorities; page counts are turned into MB with the page size.
    /// </summary>
    public static MemoryLists Parse(byte[] buffer, int entrySize, long pageSize)
    {
        if (entrySize is not (4 or 8) || buffer.Length < 13 * entrySize || pageSize <= 0) throw new InvalidDataException("Nieprawidłowy układ list pamięci.");
        long Entry(int index) => entrySize == 8 ? (long)BitConverter.ToUInt64(buffer, index * 8) : BitConverter.ToUInt32(buffer, index * 4);
        long Mb(long pages) => pages * pageSize / (1024 * 1024);
        long standby = 0;
        for (var i = 5; i < 13; i++) standby += Entry(i);
        return new(Mb(Entry(0) + Entry(1)), Mb(standby), Mb(Entry(2)));
    }

    private static void Check(int status)
    {
        if (status < 0) throw new IOException("Listy pamięci: NTSTATUS 0x" + ((uint)status).ToString("X8"));
    }
}
