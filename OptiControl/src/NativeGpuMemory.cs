/*
 * Enumerates graphics adapters through a DXGI factory and, for each hardware adapter, creates a
 * temporary D3D12 device to query the node count and two feature structures. COM methods are
 * called by reading function pointers from an object's vtable at fixed slots. Each adapter yields
 * an evidence record even on failure, with problems collected as notes, and enumeration errors go
 * into the report. Every COM object obtained is released in a finally block: the factory by Read,
 * each adapter by Read's loop and each device by Adapter.
 */
using System.Runtime.InteropServices;

namespace OptiControl;

// DXGI/D3D12 evidence: create only a local D3D12 device per adapter for feature
// queries, then release every COM object. No adapter reset, driver setting, or file may change.
internal static class NativeGpuMemory
{
    [DllImport("dxgi.dll", ExactSpelling = true, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CreateDXGIFactory1(in Guid iid, out nint factory);

    [DllImport("d3d12.dll", ExactSpelling = true, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3D12CreateDevice(nint adapter, uint level, in Guid iid, out nint device);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct AdapterDesc
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSystemId;
        public uint Revision;
        public nuint DedicatedVideo;
        public nuint DedicatedSystem;
        public nuint Shared;
        public Luid Id;
        public uint Flags;
    }

    internal struct Luid
    {
        public uint Low;
        public int High;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapter(nint self, uint index, out nint adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDescription(nint self, out AdapterDesc description);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint GetNodes(nint self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int Feature(nint self, uint feature, [In, Out] byte[] value, uint size);

    /// <summary>
    /// Reads the vtable pointer stored at the start of the COM object, then the entry at slot times
    /// the pointer size. On 64-bit, slot 12 is at byte offset 96.
    /// </summary>
    private static T Method<T>(nint instance, int slot) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * nint.Size));

    /// <summary>
    /// The HRESULT is shown as unsigned hex, so -2005270526 prints as 0x887A0002.
    /// </summary>
    private static string Failure(string stage, int code)
        => $"{stage} · HRESULT 0x{unchecked((uint)code):X8}";

    /// <summary>
    /// Does not release the adapter it is given, because the caller owns it. Any step that fails
    /// adds a note and returns whatever fields were filled before the failure.
    /// </summary>
    private static GpuMemoryEvidence Adapter(nint adapter, int index)
    {
        // These fallbacks remain if the description call fails before replacing them.
        var name = $"Adapter {index}";
        var id = $"index:{index}";
        uint vendor = 0, device = 0, nodes = 0;
        ulong dedicated = 0;
        var software = false;
        bool? resize = null, architecture1 = null;
        var notes = new List<string>();
        nint d3dDevice = 0;
        try
        {
            var getDescription = Method<GetDescription>(adapter, 10);
            var result = getDescription(adapter, out var description);
            if (result != 0) throw new InvalidOperationException(Failure("DXGI GetDesc1", result));
            name = string.IsNullOrWhiteSpace(description.Name) ? name : description.Name.Trim();
            // The LUID becomes a 16-digit hex id, with High's eight digits first and Low's after
            // them.
            id = unchecked((uint)description.Id.High).ToString("X8") +
                unchecked(description.Id.Low).ToString("X8");
            vendor = description.VendorId;
            device = description.DeviceId;
            dedicated = description.DedicatedVideo;
            // The code treats bit 0x2 of the flags as a software adapter and returns early with
            // zero nodes and no feature results, without creating a device.
            software = (description.Flags & 0x2u) != 0;
            if (software)
                return new GpuMemoryEvidence(name, id, vendor, device, dedicated, true, 0,
                    null, null, "Adapter programowy — pominięto tworzenie urządzenia GPU.");

            var d3d12 = new Guid("189819F1-1DB6-4B57-BE54-1821339B85F7"); // ID3D12Device
            result = D3D12CreateDevice(adapter, 0xb000, d3d12, out d3dDevice);
            if (result != 0 || d3dDevice == 0) throw new InvalidOperationException(Failure("D3D12 CreateDevice", result));
            nodes = Method<GetNodes>(d3dDevice, 7)(d3dDevice); // ID3D12Device::GetNodeCount
            var feature = Method<Feature>(d3dDevice, 13); // CheckFeatureSupport
            // The architecture query runs only for a single node, so a multi-node device leaves
            // architecture1 null and records a note instead.
            if (nodes == 1)
            {
                var architecture = new byte[20];
                // Reads the 32-bit value at byte offset 8 of the 20-byte result as a boolean.
                result = feature(d3dDevice, 16, architecture, 20); // D3D12_FEATURE_ARCHITECTURE1
                if (result == 0)
                    architecture1 = BitConverter.ToInt32(architecture, 8) != 0;
                else notes.Add(Failure("ARCHITECTURE1", result));
            }
            else notes.Add($"Liczba węzłów GPU: {nodes}. Ten test nie wnioskuje o ReBAR dla wielu węzłów.");
            var options = new byte[8];
            // Reads the 32-bit value at byte offset 4 of the eight-byte result as a boolean. This
            // runs whatever the node count.
            result = feature(d3dDevice, 45, options, 8); // D3D12_FEATURE_OPTIONS16
            if (result == 0)
                resize = BitConverter.ToInt32(options, 4) != 0;
            else notes.Add(Failure("OPTIONS16", result));
        }
        catch (Exception ex)
        {
            // The exception text is bounded by CrashDiagnostics.Bound with a limit of 1000 and
            // joined with any earlier notes using " · ".
            notes.Add(CrashDiagnostics.Bound(ex.Message, 1000));
        }
        finally
        {
            if (d3dDevice != 0) Marshal.Release(d3dDevice);
        }
        return new GpuMemoryEvidence(name, id, vendor, device, dedicated, software,
            nodes, resize, architecture1, string.Join(" · ", notes));
    }

    /// <summary>
    /// Uses the system clock directly rather than an injectable one. A factory or enumeration
    /// failure keeps the adapters gathered so far and sets the error text.
    /// </summary>
    internal static GpuMemoryReport Read()
    {
        var observed = DateTimeOffset.UtcNow;
        var adapters = new List<GpuMemoryEvidence>();
        var enumerationError = "";
        var truncated = false;
        nint factory = 0;
        try
        {
            var factoryIid = new Guid("770AAE78-F26F-4DBA-A829-253C83D1B387"); // IDXGIFactory1
            var result = CreateDXGIFactory1(factoryIid, out factory);
            if (result != 0 || factory == 0)
                throw new InvalidOperationException(Failure("CreateDXGIFactory1", result));
            var enumerate = Method<EnumAdapter>(factory, 12); // EnumAdapters1
            // The bound is inclusive, so up to 33 calls are made. A 33rd adapter only marks the
            // report truncated, which caps the list at 32.
            for (uint i = 0; i <= 32; i++)
            {
                nint adapter = 0;
                try
                {
                    result = enumerate(factory, i, out adapter);
                    // Not-found is the normal end of the list and leaves no error.
                    if (result == unchecked((int)0x887A0002)) break; // DXGI_ERROR_NOT_FOUND
                    if (result != 0 || adapter == 0)
                        throw new InvalidOperationException(Failure("EnumAdapters1", result));
                    // The adapter found at index 32 is not inspected, but it is still released by
                    // the finally below.
                    if (i == 32) { truncated = true; break; }
                    adapters.Add(Adapter(adapter, (int)i));
                }
                finally
                {
                    // Each adapter is released right after its own iteration, whether it was
                    // added, skipped or failed.
                    if (adapter != 0) Marshal.Release(adapter);
                }
            }
        }
        catch (Exception ex)
        {
            enumerationError = CrashDiagnostics.Bound(ex.Message, 1200);
        }
        finally
        {
            if (factory != 0) Marshal.Release(factory);
        }
        return new GpuMemoryReport(observed, adapters.AsReadOnly(), enumerationError, truncated);
    }
}
