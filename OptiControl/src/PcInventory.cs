using Microsoft.Win32;
using System.Globalization;

namespace OptiControl;

/// <summary>Hardware facts as Windows reports them, read in one script run plus
/// the Secure Boot registry value. Nothing here is interpreted, corrected or
/// enabled.</summary>
public sealed record PcInventory(
    string BoardMaker, string BoardModel,
    string BiosMaker, string BiosVersion, string BiosDate,
    string CpuName, int Cores, int Threads, int BaseMhz, int L3Mb,
    IReadOnlyList<RamModule> Memory, IReadOnlyList<string> Gpus,
    // Firmware provides virtualization; Windows runs it only when Virtual
    // Machine Platform / Hyper-V is enabled. Both kept, never guessed apart.
    bool? VirtualizationFirmware, bool? Hypervisor, bool? SecureBoot)
{
    /// <summary>Unknown when no module reports a configured speed; on when some
    /// module runs above its rated speed; off when every module runs at its base
    /// speed; otherwise on only if some module reports SMBIOS memory type 26 or 34,
    /// and unknown if none does.</summary>
    public bool? MemoryProfileOn =>
        Memory.Count == 0 || Memory.All(m => m.ConfiguredMts == 0) ? null
        : Memory.Any(m => m.RatedMts > 0 && m.ConfiguredMts > 0 && m.ConfiguredMts > m.RatedMts) ? true
        : Memory.All(m => m.AtBaseSpeed) ? false
        : Memory.Any(m => m.SmbiosType is 26 or 34) ? true : null;

    public bool HasIntegratedGpu => Gpus.Any(IsIntegrated);

    /// <summary>
    /// Names are matched by text only. Intel counts unless it is an Arc A part. A Radeon entry
    /// counts only as plain "Radeon Graphics" or "Radeon(TM) Graphics". Vega counts unless "RX"
    /// also appears.
    /// </summary>
    public static bool IsIntegrated(string name) =>
        name.Contains("Intel", StringComparison.OrdinalIgnoreCase) && !name.Contains("Arc A", StringComparison.OrdinalIgnoreCase)
        || (name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Radeon Graphics", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Vega", StringComparison.OrdinalIgnoreCase) && !name.Contains("RX", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "True" and "False" from the script compare case-insensitively. Blank or other text stays
    /// unknown.
    /// </summary>
    private static bool? Flag(string? v) => v?.Trim().ToLowerInvariant() switch
    {
        "true" => true,
        "false" => false,
        _ => null
    };

    // One round trip reading all of it. Memory module rows are |-separated,
    // so any | inside a value is replaced with /.
    private const string Query =
        "$b=Get-CimInstance Win32_BaseBoard; $i=Get-CimInstance Win32_BIOS; " +
        "$c=@(Get-CimInstance Win32_Processor)[0]; $s=Get-CimInstance Win32_ComputerSystem; " +
        "'BOARD_MAKER='+$b.Manufacturer; 'BOARD_MODEL='+$b.Product; " +
        "'BIOS_MAKER='+$i.Manufacturer; 'BIOS_VERSION='+$i.SMBIOSBIOSVersion; " +
        "'BIOS_DATE='+$(if($i.ReleaseDate){$i.ReleaseDate.ToString('yyyy-MM-dd')}else{''}); " +
        "'CPU='+$c.Name; 'CORES='+$c.NumberOfCores; 'THREADS='+$c.NumberOfLogicalProcessors; " +
        "'BASE='+$c.MaxClockSpeed; 'L3='+$c.L3CacheSize; " +
        "'VIRT='+$c.VirtualizationFirmwareEnabled; 'HYPERVISOR='+$s.HypervisorPresent; " +
        "foreach($m in @(Get-CimInstance Win32_PhysicalMemory)){" +
            "'MEM|'+(\"$($m.BankLabel) $($m.DeviceLocator)\".Trim() -replace '\\|','/')+'|'+" +
            "(\"$($m.Manufacturer)\".Trim() -replace '\\|','/')+'|'+(\"$($m.PartNumber)\".Trim() -replace '\\|','/')+'|'+" +
            "$m.Capacity+'|'+$m.Speed+'|'+$m.ConfiguredClockSpeed+'|'+$m.SMBIOSMemoryType}; " +
        "foreach($g in @(Get-CimInstance Win32_VideoController)){'GPU='+$g.Name}";

    // Secure Boot state is stored as a REG_DWORD; a missing value or any other
    // kind reads as unknown.
    public static bool? ReadSecureBoot()
    {
        RegistryState s = RegistryHiveHelper.ReadValue(Registry.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled");
        // Only a DWORD equal to 1 means on; any other number means off.
        return !s.Exists || s.Kind != (int)RegistryValueKind.DWord ? null
            : Json.Decode<int>(s.Data) == 1;
    }

    public static async Task<PcInventory> ReadAsync(CancellationToken token)
        => Parse(await Maintenance.Script(Query, 60, token).ConfigureAwait(false), ReadSecureBoot());

    public static PcInventory Parse(string text, bool? secureBoot)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        string V(string n) => values.TryGetValue(n, out string? v) ? v : "";
        List<RamModule> memory = [];
        List<string> gpus = [];
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            // Memory rows are checked before the key=value split, because they carry no '=' of
            // their own.
            if (line.StartsWith("MEM|", StringComparison.Ordinal))
            {
                string[] p = line.Split('|');
                // Rows that do not split into exactly eight fields are dropped, and so are modules
                // whose capacity is missing, unparsable or zero. A '|' inside a text field is
                // replaced by the query, so it cannot shift the fields. Capacity is shown in GiB
                // to one place: 17179869184 bytes gives 16.0.
                if (p.Length == 8 && long.TryParse(p[4], out long cap) && cap > 0)
                    memory.Add(new RamModule(p[1], p[2], p[3],
                        Math.Round(cap / 1_073_741_824.0, 1), (uint)Math.Max(0, Int(p[5])),
                        (uint)Math.Max(0, Int(p[6])), Int(p[7])));
                continue;
            }
            int i = line.IndexOf('=');
            if (i <= 0) continue;
            // Only the first '=' splits the line, so values that contain '=' stay whole. A
            // repeated key keeps its last value.
            string key = line[..i], val = line[(i + 1)..].Trim();
            if (key == "GPU")
            {
                // Remote-display and virtual adapters are left out, so only physical devices count
                // toward the GPU list and the integrated check.
                if (val.Length > 0 && !val.Contains("Remote", StringComparison.OrdinalIgnoreCase)
                    && !val.Contains("Virtual", StringComparison.OrdinalIgnoreCase)) gpus.Add(val);
            }
            else values[key] = val;
        }
        // L3CacheSize is reported in KB and rounded to whole MB, so 32768 gives 32 and 512 gives 1
        // under banker's rounding. A key the output never mentions reads as an empty string, and
        // that becomes 0 or null.
        return new(V("BOARD_MAKER"), V("BOARD_MODEL"), V("BIOS_MAKER"), V("BIOS_VERSION"), V("BIOS_DATE"),
            V("CPU"), Int(V("CORES")), Int(V("THREADS")), Int(V("BASE")),
            (int)Math.Round(Int(V("L3")) / 1024.0), memory, gpus,
            Flag(V("VIRT")), Flag(V("HYPERVISOR")), secureBoot);
    }

    /// <summary>
    /// Empty or non-numeric text reads as 0, and negative speeds are clamped to 0 before the cast
    /// to uint.
    /// </summary>
    private static int Int(string v) => int.TryParse(v, NumberStyles.Integer,
        CultureInfo.InvariantCulture, out int n) ? n : 0;
}
