/*
 * Reports the Resizable BAR state of graphics cards in two independent ways. Parse and Describe
 * work on nvidia-smi memory query text passed in by the caller, pairing each GPU's framebuffer
 * total with its BAR1 total. ReadAdapters and DescribeAdapters instead ask the Windows
 * Configuration Manager for present display-class devices, their names and their largest allocated
 * memory range. Both Describe methods turn the results into Polish lines joined by CRLF, and
 * nothing here changes system settings.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace OptiControl;

/// <summary>
/// Status Resizable BAR (Above 4G Decoding) pamięci GPU. Odczytuje wyjście
/// nvidia-smi albo zakresy pamięci kart z drzewa urządzeń Windows; nie tworzy,
/// nie zmienia ani nie usuwa żadnych plików. Włączenie samego Resizable BAR
/// wymaga BIOS/UEFI; aplikacja nie dotyka BIOS-u ani ustawień sprzętowych.
/// </summary>
public static class ResizableBar
{
    /// <summary>
    /// Unknown is chosen whenever a size falls between the thresholds that decide Enabled or
    /// Disabled.
    /// </summary>
    public enum State { Enabled, Disabled, Unknown }

    public sealed record Gpu(int FramebufferMiB, int Bar1MiB, State State);

    /// <summary>
    /// Wyciąga rozmiary framebuffera i okna BAR1 z surowego wyjścia
    /// "nvidia-smi -q -d MEMORY" i klasyfikuje stan PCIe Resizable BAR.
    /// </summary>
    public static IReadOnlyList<Gpu> Parse(string nvidiaSmiMemory)
    {
        // fb holds the current GPU's framebuffer total until its BAR1 total arrives, and section
        // records which heading the following Total line belongs to.
        var gpus = new List<Gpu>();
        int? fb = null;
        var section = "";
        foreach (var rawLine in nvidiaSmiMemory.Split('\n'))
        {
            var line = rawLine.Trim();
            // A line starting with "GPU " opens a new block, so an FB total from one GPU is never
            // paired with another GPU's BAR1.
            if (line.StartsWith("GPU ", StringComparison.Ordinal))
            {
                fb = null;
                section = "";
            }
            else if (line.StartsWith("FB Memory Usage", StringComparison.OrdinalIgnoreCase))
            {
                section = "fb";
            }
            else if (line.StartsWith("BAR1 Memory Usage", StringComparison.OrdinalIgnoreCase))
            {
                section = "bar1";
            }
            else if (line.Contains(':'))
            {
                // Only the first colon splits the line, so "Total : 24576 MiB" gives the key
                // "Total" and the value "24576 MiB".
                var key = line[..line.IndexOf(':')].Trim();
                var value = line[(line.IndexOf(':') + 1)..].Trim();
                if (key.Equals("Total", StringComparison.OrdinalIgnoreCase))
                {
                    // value[..^3] removes the MiB suffix; values in other units or that are not
                    // integers are ignored.
                    if (value.EndsWith("MiB", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(value[..^3].Trim(),
                            System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out var mib))
                    {
                        if (section == "fb")
                        {
                            fb = mib;
                        }
                        else if (section == "bar1" && fb is { } total)
                        {
                            // With 24576 MiB of framebuffer, a 256 MiB BAR1 gives Disabled, 32768
                            // MiB reaches 0.9 × 24576 = 22118.4 and gives Enabled, and 8192 MiB
                            // gives Unknown.
                            var state = mib <= 256 ? State.Disabled
                                : mib >= total * 0.9 ? State.Enabled
                                : State.Unknown;
                            gpus.Add(new Gpu(total, mib, state));
                            // Clearing fb means a second BAR1 total in the same block adds no
                            // duplicate entry.
                            fb = null;
                        }
                    }
                }
                else if (!key.Equals("Used", StringComparison.OrdinalIgnoreCase)
                         && !key.Equals("Free", StringComparison.OrdinalIgnoreCase)
                         && !key.Equals("Reserved", StringComparison.OrdinalIgnoreCase))
                {
                    // Any other key under a heading ends that heading's section, so a Total line
                    // in an unrelated block is not taken as FB or BAR1.
                    section = "";
                }
            }
        }
        return gpus;
    }

    /// <summary>Zakresy pamięci wszystkich kart z drzewa urządzeń Windows.</summary>
    public static IReadOnlyList<Adapter> ReadAdapters()
    {
        const string displayClass = "{4d36e968-e325-11ce-bfc1-08002be10318}";
        var adapters = new List<Adapter>();
        const uint presentFlag = 0x00000300; // CM_GETIDLIST_FILTER_CLASS | PRESENT
        // The size is counted in characters, including the terminating nulls; a size of 1 or less
        // means the list is empty.
        if (CmNative.CM_Get_Device_ID_List_SizeW(out var size, displayClass, presentFlag) != 0
            || size <= 1)
        {
            return adapters;
        }
        var buffer = new char[(int)size];
        if (CmNative.CM_Get_Device_ID_ListW(displayClass, buffer, size, presentFlag) != 0)
        {
            return adapters;
        }
        // The buffer holds null-separated device IDs that end in an extra null, which
        // RemoveEmptyEntries drops.
        foreach (var id in new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            if (CmNative.CM_Locate_DevNodeW(out var dev, id, 0) != 0)
            {
                continue;
            }
            var largestMiB = LargestRangeMiB(dev);
            adapters.Add(new Adapter(
                DeviceName(dev) ?? id,
                largestMiB,
                largestMiB >= 1024 ? State.Enabled : State.Unknown));
        }
        return adapters;
    }

    /// <summary>
    /// Tries the friendly name first, then the device description, and returns the first value
    /// longer than a bare UTF-16 terminator, with trailing nulls trimmed.
    /// </summary>
    private static string? DeviceName(uint dev)
    {
        var buffer = new byte[512];
        var length = (uint)buffer.Length;
        const uint deviceDesc = 0x00000001, friendlyName = 0x0000000D;
        foreach (var property in new[] { friendlyName, deviceDesc })
        {
            // The call overwrites length, so it is reset to the buffer capacity before each
            // property is read.
            length = (uint)buffer.Length;
            if (CmNative.CM_Get_DevNode_Registry_PropertyW(dev, property, out _,
                    buffer, ref length, 0) == 0 && length > 2)
            {
                return Encoding.Unicode.GetString(buffer, 0, (int)length).TrimEnd('\0');
            }
        }
        return null;
    }

    /// <summary>
    /// Walks the memory and large-memory resource descriptors of the device's allocated logical
    /// configuration and returns the largest range in MiB, or 0 if there is none or the
    /// configuration cannot be read.
    /// </summary>
    private static ulong LargestRangeMiB(uint dev)
    {
        const uint allocConfig = 0x2, resMem = 1, resMemLarge = 7;
        ulong largest = 0;
        if (CmNative.CM_Get_First_Log_Conf(out var logConf, dev, allocConfig) != 0)
        {
            return 0;
        }
        try
        {
            foreach (var resType in new[] { resMem, resMemLarge })
            {
                // Each resource type starts its walk from the configuration handle itself, which
                // is freed only in the finally block.
                nint current = logConf;
                while (CmNative.CM_Get_Next_Res_Des(out var next, current, resType,
                           out _, 0) == 0)
                {
                    // The previous descriptor is freed once the next one is obtained; the
                    // configuration handle is never freed here.
                    if (current != logConf)
                    {
                        CmNative.CM_Free_Res_Des_Handle(current);
                    }
                    current = next;
                    // At least 24 bytes are needed so that the 8-byte reads at offsets 8 and 16
                    // stay in range.
                    if (CmNative.CM_Get_Res_Des_Data_Size(out var size, next, 0) != 0
                        || size < 24)
                    {
                        // current has already advanced, so a skipped descriptor is still freed on
                        // the next step or after the loop.
                        continue;
                    }
                    var data = new byte[(int)size];
                    if (CmNative.CM_Get_Res_Des_Data(next, data, size, 0) != 0)
                    {
                        continue;
                    }
                    var start = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8));
                    var end = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(16));
                    if (end > start)
                    {
                        // The range is inclusive: a start of 0xC0000000 and an end of 0xCFFFFFFF
                        // give 268435456 bytes, which is 256 MiB; partial MiB are truncated.
                        largest = Math.Max(largest, (end - start + 1) / (1024UL * 1024));
                    }
                }
                // This frees the last descriptor reached once the walk for this type ends.
                if (current != logConf)
                {
                    CmNative.CM_Free_Res_Des_Handle(current);
                }
            }
        }
        finally
        {
            CmNative.CM_Free_Log_Conf_Handle(logConf);
        }
        return largest;
    }

    public sealed record Adapter(string Name, ulong LargestRangeMiB, State State);

    /// <summary>
    /// Configuration Manager functions return a CONFIGRET code, with zero meaning success, which
    /// every caller here checks.
    /// </summary>
    private static class CmNative
    {
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern int CM_Get_Device_ID_List_SizeW(out uint length,
            string filter, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern int CM_Get_Device_ID_ListW(string filter,
            char[] buffer, uint length, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        internal static extern int CM_Locate_DevNodeW(out uint devInst, string id,
            uint flags);

        [DllImport("cfgmgr32.dll")]
        internal static extern int CM_Get_DevNode_Registry_PropertyW(uint devInst,
            uint property, out uint type, byte[] buffer, ref uint length,
            uint flags);

        [DllImport("cfgmgr32.dll")]
        internal static extern int CM_Get_First_Log_Conf(out nint logConf,
            uint devInst, uint flags);

        [DllImport("cfgmgr32.dll")]
        internal static extern int CM_Get_Next_Res_Des(out nint resDes,
            nint current, uint resType, out uint resId, uint flags);

        [DllImport("cfgmgr32.dll")]
        internal static extern int CM_Get_Res_Des_Data_Size(out uint size,
            nint resDes, uint flags);

        [DllImport("cfgmgr32.dll")]
        internal static extern int CM_Get_Res_Des_Data(nint resDes, byte[] buffer,
            uint size, uint flags);

        [DllImport("cfgmgr32.dll")]
        internal static extern int CM_Free_Res_Des_Handle(nint resDes);

        [DllImport("cfgmgr32.dll")]
        internal static extern int CM_Free_Log_Conf_Handle(nint logConf);
    }

    /// <summary>
    /// Adapters that are not Enabled also get a hint to check the BIOS/UEFI settings.
    /// </summary>
    public static string DescribeAdapters(
        IReadOnlyList<Adapter> adapters) =>
        adapters.Count == 0
            ? "Resizable BAR: Windows nie podał zakresów pamięci kart graficznych."
            : string.Join("\r\n", adapters.Select(a =>
                $"Resizable BAR ({a.Name}): " + (a.State == State.Enabled
                    ? $"włączony — największe okno pamięci {a.LargestRangeMiB} MiB."
                    : $"nie potwierdzono — największe okno {a.LargestRangeMiB} MiB. " +
                      "Karty zintegrowane zwykle tak mają; dla karty dedykowanej " +
                      "sprawdź BIOS/UEFI (Above 4G Decoding + Re-Size BAR).")));

    public static string Describe(string nvidiaSmiMemory)
    {
        var gpus = Parse(nvidiaSmiMemory);
        if (gpus.Count == 0)
        {
            return "Resizable BAR: sterownik nie podał rozmiaru okna BAR1.";
        }
        // The index i counts only the GPUs that Parse returned, so it can differ from nvidia-smi's
        // own numbering when a GPU block gave no BAR1 entry.
        return string.Join("\r\n", gpus.Select((g, i) =>
            $"Resizable BAR (GPU {i}): " + g.State switch
            {
                State.Enabled => $"włączony — okno BAR1 {g.Bar1MiB} MiB " +
                                 $"obejmuje całą pamięć karty ({g.FramebufferMiB} MiB).",
                State.Disabled => $"wyłączony — okno BAR1 ma {g.Bar1MiB} MiB " +
                                  $"przy {g.FramebufferMiB} MiB pamięci karty. " +
                                  "Włączysz go w BIOS/UEFI (Above 4G Decoding + " +
                                  "Re-Size BAR Support); aplikacja niczego tu nie zmienia.",
                _ => $"nie da się jednoznacznie ustalić — BAR1 {g.Bar1MiB} MiB, " +
                     $"pamięć karty {g.FramebufferMiB} MiB.",
            }));
    }
}
