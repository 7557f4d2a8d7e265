using System.Runtime.InteropServices;
using System.Text;

namespace OptiControl;

/// <summary>
/// Global 3D settings of each AMD GPU through ADLX (amdadlx64.dll). The key's id is the GPU's PnP
/// string. ADLX objects are C vtables; the slot numbers follow the ADLX SDK headers.
/// </summary>
internal sealed class AmdProfileSession : IGpuNativeSession
{
    private const string Library = "amdadlx64.dll";
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int ADLXQueryFullVersion(out ulong version);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int ADLXInitialize(ulong version, out nint system);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] private static extern int ADLXTerminate();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetObject(nint self, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetFeature(nint self, nint gpu, out nint feature);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetItem(nint self, uint index, out nint item);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint GetIndex(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetFlag(nint self, [MarshalAs(UnmanagedType.U1)] out bool value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int SetFlag(nint self, [MarshalAs(UnmanagedType.U1)] bool value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReleaseObject(nint self);

    // IADLX3DSettingsServices slots: GetAntiLag, GetChill, GetBoost, GetFrameRateTargetControl.
    private const int AntiLag = 3, Chill = 4, Boost = 5, FrameRateTarget = 9;
    // Feature slot and the feature interface's SetEnabled slot for each key setting.
    private static readonly Dictionary<string, (int Feature, int SetEnabled)> Settings = new() { ["chill"] = (Chill, 8), ["frame-limit"] = (FrameRateTarget, 7) };

    private readonly nint services;
    private readonly List<(nint Gpu, string Id, string Name)> gpus = [];

    public AmdProfileSession()
    {
        Check(ADLXQueryFullVersion(out var version), "ADLXQueryFullVersion");
        Check(ADLXInitialize(version, out var system), "ADLXInitialize");
        try
        {
            // IADLXSystem: slot 7 Get3DSettingsServices, slot 1 GetGPUs.
            Check(NativeGpuProfiles.Method<GetObject>(system, 7)(system, out services), "Get3DSettingsServices");
            Check(NativeGpuProfiles.Method<GetObject>(system, 1)(system, out var list), "GetGPUs");
            try
            {
                // IADLXGPUList: Begin 5, End 6, At_GPUList 11. IADLXGPU: Name 7, PNPString 9.
                for (uint i = NativeGpuProfiles.Method<GetIndex>(list, 5)(list), end = NativeGpuProfiles.Method<GetIndex>(list, 6)(list); i < end; i++)
                {
                    Check(NativeGpuProfiles.Method<GetItem>(list, 11)(list, i, out var gpu), "GPUList.At");
                    try { gpus.Add((gpu, Text(gpu, 9), Text(gpu, 7))); } catch { Release(gpu); throw; }
                }
            }
            finally { Release(list); }
        }
        catch { Dispose(); throw; }
    }

    private static void Check(int result, string stage)
    {
        // ADLX_OK, ADLX_ALREADY_ENABLED and ADLX_ALREADY_INITIALIZED count as success.
        if (result is not (0 or 1 or 2)) throw new IOException("AMD ADLX " + stage + ": kod " + result + ".");
    }
    private static void Release(nint item) => NativeGpuProfiles.Method<ReleaseObject>(item, 1)(item);
    private static string Text(nint gpu, int slot)
    {
        Check(NativeGpuProfiles.Method<GetObject>(gpu, slot)(gpu, out var text), "GPU");
        return Marshal.PtrToStringAnsi(text) ?? "";
    }
    private nint Gpu(string id)
    {
        var gpu = gpus.FirstOrDefault(g => g.Id == id).Gpu;
        return gpu != 0 ? gpu : throw new InvalidOperationException("Nie znaleziono karty AMD: " + id);
    }
    /// <summary>1 or 0 for an enabled or disabled feature; null when the GPU does not support it.</summary>
    private uint? Flag(nint gpu, int feature)
    {
        Check(NativeGpuProfiles.Method<GetFeature>(services, feature)(services, gpu, out var item), "3DSettings");
        try
        {
            // Every feature interface starts with IsSupported (3) and IsEnabled (4).
            Check(NativeGpuProfiles.Method<GetFlag>(item, 3)(item, out var supported), "IsSupported");
            if (!supported) return null;
            Check(NativeGpuProfiles.Method<GetFlag>(item, 4)(item, out var enabled), "IsEnabled");
            return enabled ? 1u : 0u;
        }
        finally { Release(item); }
    }

    /// <summary>
    /// AMD has no inherited state, so UserOverride is always true. Chill carries Anti-Lag and Boost
    /// as context: the driver turns them off when Chill is turned on, so a restore of Chill is
    /// refused once they changed.
    /// </summary>
    public GpuSettingState Read(string key)
    {
        var (_, id, setting) = GpuCatalog.Parse(key);
        var gpu = Gpu(id);
        var state = new GpuSettingState { Value = Flag(gpu, Settings[setting].Feature) ?? throw new NotSupportedException("Karta AMD nie obsługuje tego ustawienia: " + setting), UserOverride = true };
        if (setting == "chill")
            foreach (var (name, feature) in new[] { ("anti-lag", AntiLag), ("boost", Boost) })
                if (Flag(gpu, feature) is uint value) state.Context[name] = value;
        return state;
    }

    public void Write(string key, GpuSettingState state)
    {
        var (_, id, setting) = GpuCatalog.Parse(key);
        Check(NativeGpuProfiles.Method<GetFeature>(services, Settings[setting].Feature)(services, Gpu(id), out var item), "3DSettings");
        try { Check(NativeGpuProfiles.Method<SetFlag>(item, Settings[setting].SetEnabled)(item, state.Value != 0), "SetEnabled"); }
        finally { Release(item); }
    }

    public IEnumerable<GpuOption> Options()
    {
        var options = new List<GpuOption>();
        foreach (var gpu in gpus)
        {
            var id = Convert.ToBase64String(Encoding.UTF8.GetBytes(gpu.Id));
            if (Flag(gpu.Gpu, Chill) is not null)
                options.Add(new("amd:" + id + ":chill", "AMD " + gpu.Name + " · Wyłącz Radeon Chill", "Chill obniża FPS, gdy obraz zmienia się niewiele, aby oszczędzać energię. Wyłączenie może zwiększyć pobór energii, temperaturę i hałas.", 0, true));
            if (Flag(gpu.Gpu, FrameRateTarget) is not null)
                options.Add(new("amd:" + id + ":frame-limit", "AMD " + gpu.Name + " · Wyłącz limit FPS sterownika (FRTC)", "Usuwa globalny limit sterownika. Może zwiększyć zużycie energii; limity gry pozostają niezależne.", 0, false));
        }
        return options;
    }

    public void Dispose()
    {
        foreach (var gpu in gpus) Release(gpu.Gpu);
        gpus.Clear();
        if (services != 0) Release(services);
        ADLXTerminate();
    }
}
