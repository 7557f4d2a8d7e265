/*
 * Reads and switches Windows memory compression through PowerShell MMAgent commands, and exposes
 * it as an admin-only change target whose state is a JSON boolean.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace OptiControl;

public sealed class NativeMemoryCompressionApi : IMemoryCompressionApi
{
    /// <summary>
    /// Both calls block until the script task completes. Read expects the script output to be the
    /// boolean serialized by ConvertTo-Json.
    /// </summary>
    public bool Read() => Json.Decode<bool>(Maintenance.Script(
        "[bool](Get-MMAgent).MemoryCompression | ConvertTo-Json -Compress", 15).GetAwaiter().GetResult());
    public void Write(bool enabled) => Maintenance.Script((enabled ? "Enable" : "Disable") +
        "-MMAgent -MemoryCompression", 15).GetAwaiter().GetResult();
}

public sealed class MemoryCompressionTarget : IChangeTarget
{
    readonly IMemoryCompressionApi api;
    public MemoryCompressionTarget(IMemoryCompressionApi? api = null) => this.api = api ?? new NativeMemoryCompressionApi();
    public string Kind => "memory-compression"; public string Target => "system";
    public string Title => "Kompresja pamięci Windows";
    public bool RequiresAdmin => true;
    public bool HasEnded => false;
    public string Read() => Json.Encode(api.Read());
    /// <summary>
    /// Validation only checks that the state decodes as a boolean.
    /// </summary>
    public void Validate(string state) => Json.Decode<bool>(state);
    public void Write(string state) => api.Write(Json.Decode<bool>(state));
    public bool Equivalent(string a, string b) => Json.Decode<bool>(a) == Json.Decode<bool>(b);
}
