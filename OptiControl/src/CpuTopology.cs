using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// Processor layout from GetLogicalProcessorInformationEx: which logical CPUs games should
/// prefer (P-cores, or the CCD with the larger 3D V-Cache L3) and a one-line advice for manual
/// affinity. Nothing is changed here.
/// </summary>
public sealed record CpuTopology(CpuLayout Layout, int LogicalProcessors, IReadOnlyList<int> PreferredCpus, string AffinityAdvice)
{
    /// <summary>One physical core: its efficiency class (higher = faster P-core) and its logical CPUs.</summary>
    public sealed record Core(byte EfficiencyClass, IReadOnlyList<int> Cpus);

    /// <summary>One L3 cache and the logical CPUs that share it.</summary>
    public sealed record L3Cache(long Bytes, IReadOnlyList<int> Cpus);

    public static readonly CpuTopology Unknown = new(CpuLayout.Unknown, 0, [], "");

    private const int RelationProcessorCore = 0, RelationCache = 2, RelationAll = 0xFFFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, byte[]? buffer, ref uint length);

    /// <summary>
    /// Layout of this machine. A failed read (older Windows, no kernel32) gives Unknown rather
    /// than a guessed layout.
    /// </summary>
    public static CpuTopology Current()
    {
        try
        {
            uint length = 0;
            // The first call only reports the needed length and fails with ERROR_INSUFFICIENT_BUFFER.
            GetLogicalProcessorInformationEx(RelationAll, null, ref length);
            if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var buffer = new byte[length];
            if (!GetLogicalProcessorInformationEx(RelationAll, buffer, ref length)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var (cores, caches) = Parse(buffer);
            return Classify(ProcessorName(), cores, caches);
        }
        catch (Exception error) when (error is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            return Unknown;
        }
    }

    /// <summary>Processor brand string from the registry, trimmed; empty when Windows gives none.</summary>
    internal static string ProcessorName()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
    }

    /// <summary>
    /// Walks SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX records: Relationship at 0, Size at 4. Core
    /// records keep EfficiencyClass (9) and their group masks (count at 30, masks from 32); cache
    /// records are kept only for level 3 (level at 8, size at 12, mask count at 38, masks from 40).
    /// A record that would run past the end stops the walk.
    /// </summary>
    public static (IReadOnlyList<Core> Cores, IReadOnlyList<L3Cache> Caches) Parse(byte[] data)
    {
        var cores = new List<Core>();
        var caches = new List<L3Cache>();
        for (int offset = 0; offset + 8 <= data.Length;)
        {
            int relation = BitConverter.ToInt32(data, offset);
            int size = BitConverter.ToInt32(data, offset + 4);
            if (size < 8 || offset + size > data.Length) break;
            if (relation == RelationProcessorCore && size >= 48)
                cores.Add(new Core(data[offset + 9], Cpus(data, offset, 30, 32, size)));
            else if (relation == RelationCache && size >= 56 && data[offset + 8] == 3)
                caches.Add(new L3Cache(BitConverter.ToUInt32(data, offset + 12), Cpus(data, offset, 38, 40, size)));
            offset += size;
        }
        return (cores, caches);
    }

    /// <summary>
    /// Each GROUP_AFFINITY is 16 bytes: an 8-byte mask, then the group number. CPU numbers are
    /// group × 64 + bit. Windows before 11 leaves the cache's group count at 0, meaning one mask.
    /// </summary>
    private static int[] Cpus(byte[] data, int offset, int countAt, int masksAt, int size)
    {
        int count = Math.Max(1, (int)BitConverter.ToUInt16(data, offset + countAt));
        var cpus = new List<int>();
        for (int i = 0; i < count && masksAt + i * 16 + 16 <= size; i++)
        {
            ulong mask = BitConverter.ToUInt64(data, offset + masksAt + i * 16);
            int group = BitConverter.ToUInt16(data, offset + masksAt + i * 16 + 8);
            for (int bit = 0; bit < 64; bit++)
                if ((mask & (1UL << bit)) != 0) cpus.Add(group * 64 + bit);
        }
        return cpus.ToArray();
    }

    /// <summary>
    /// Intel hybrid: cores differ in efficiency class, and the highest class is preferred. AMD
    /// dual-CCD X3D: two or more L3 caches of unequal size, and the CPUs of the largest are
    /// preferred. Anything else with cores is uniform; no cores at all is unknown.
    /// </summary>
    public static CpuTopology Classify(string? name, IReadOnlyList<Core> cores, IReadOnlyList<L3Cache> caches)
    {
        if (cores.Count == 0) return Unknown;
        var all = cores.SelectMany(c => c.Cpus).Distinct().OrderBy(c => c).ToArray();
        if (cores.Select(c => c.EfficiencyClass).Distinct().Count() > 1)
        {
            byte fastest = cores.Max(c => c.EfficiencyClass);
            var preferred = cores.Where(c => c.EfficiencyClass == fastest).SelectMany(c => c.Cpus).Distinct().OrderBy(c => c).ToArray();
            return new(CpuLayout.IntelHybrid, all.Length, preferred,
                $"Ten procesor ma rdzenie wydajne (P) i energooszczędne (E). Windows sam rozdziela wątki między nie, więc ręczny wybór rdzeni zwykle pogarsza wydajność. Jeśli musisz, wybierz rdzenie P: CPU {Ranges(preferred)}.");
        }
        if (caches.Count >= 2 && caches.Max(c => c.Bytes) > caches.Min(c => c.Bytes))
        {
            var largest = caches.OrderByDescending(c => c.Bytes).First();
            var preferred = largest.Cpus.Distinct().OrderBy(c => c).ToArray();
            return new(CpuLayout.AmdDualCcdX3D, all.Length, preferred,
                $"Ten procesor ma dwa zestawy rdzeni (CCD), a dodatkową pamięć 3D V-Cache tylko jeden z nich: CPU {Ranges(preferred)}. Sterownik AMD sam kieruje tam gry. Ręczny wybór rdzeni zostaw na gry, które trafiają na zły zestaw.");
        }
        return new(CpuLayout.Uniform, all.Length, all, "");
    }

    /// <summary>Sorted CPU numbers as ranges: [0,1,2,5,7,8] gives "0–2, 5, 7–8".</summary>
    public static string Ranges(IEnumerable<int> cpus)
    {
        var sorted = cpus.Distinct().OrderBy(c => c).ToArray();
        var parts = new List<string>();
        for (int i = 0; i < sorted.Length;)
        {
            int end = i;
            while (end + 1 < sorted.Length && sorted[end + 1] == sorted[end] + 1) end++;
            parts.Add(end > i ? sorted[i] + "–" + sorted[end] : sorted[i].ToString());
            i = end + 1;
        }
        return string.Join(", ", parts);
    }
}
