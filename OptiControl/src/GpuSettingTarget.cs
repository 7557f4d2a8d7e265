/*
 * Adapts one catalog GPU key to IChangeTarget. It reads and writes through IGpuProfileApi, which
 * defaults to the worker-process implementation, and carries states as JSON GpuSettingState.
 */
namespace OptiControl;

/// <summary>Cel zmiany ustawienia GPU odczytywanego i zapisywanego przez <see cref="IGpuProfileApi"/>.</summary>
public sealed class GpuSettingTarget : IChangeTarget
{
    private readonly IGpuProfileApi api;
    public GpuSettingTarget(string key, IGpuProfileApi? api = null) { GpuCatalog.Parse(key); Target = key; this.api = api ?? new WorkerGpuProfileApi(); }
    public string Kind => "gpu-setting"; public string Target { get; }
    public string Title => GpuCatalog.Parse(Target).Vendor == "nvidia" ? GpuCatalog.Nvidia.Single(o => o.Key == Target).Title : "AMD · " + GpuCatalog.Parse(Target).Setting + " · profil globalny";
    public bool RequiresAdmin => false; public bool HasEnded => false;
    public string Read() => Json.Encode(api.Read(Target));
    /// <summary>
    /// Only the single allowed target state passes: override on, the catalog value (0 for AMD) and
    /// a non-null Context.
    /// </summary>
    public void Validate(string state) { var value = Json.Decode<GpuSettingState>(state); if (!value.UserOverride || value.Value != GpuCatalog.Desired(Target) || value.Context is null) throw new ArgumentException("Nieprawidłowy profil GPU."); }
    public void Write(string state) => api.Write(Target, Json.Decode<GpuSettingState>(state));
    /// <summary>
    /// Compares value, override flag and context entries rather than the raw JSON text.
    /// </summary>
    public bool Equivalent(string first, string second) => GpuCatalog.Equal(Json.Decode<GpuSettingState>(first), Json.Decode<GpuSettingState>(second));
}
