using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>Asks each vendor's driver API which profile settings it offers.</summary>
internal static class NativeGpuProfiles
{
    /// <summary>
    /// A vendor whose library, GPU or API call is missing adds a message instead of options, so
    /// one vendor's failure does not hide the other's options.
    /// </summary>
    public static GpuProbeResult Probe()
    {
        var result = new GpuProbeResult();
        foreach (var (name, open) in new (string, Func<IGpuNativeSession>)[] { ("NVIDIA NVAPI", () => new NvidiaProfileSession()), ("AMD ADLX", () => new AmdProfileSession()) })
        {
            try { using var session = open(); result.Options.AddRange(session.Options()); }
            catch (Exception ex) { result.Messages.Add(name + ": " + (ex is DllNotFoundException ? "nie znaleziono biblioteki sterownika." : ex.Message)); }
        }
        return result;
    }

    /// <summary>Entry <paramref name="slot"/> of the vtable that the object's first field points to.</summary>
    internal static T Method<T>(nint instance, int slot) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(instance), slot * IntPtr.Size));
}
