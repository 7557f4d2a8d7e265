using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// NVIDIA driver settings (DRS) of the base profile, which applies to all applications, through
/// nvapi64.dll. Functions are looked up by their NVAPI interface ids.
/// </summary>
internal sealed class NvidiaProfileSession : IGpuNativeSession
{
    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint QueryInterface(uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Call();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionOut(out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionCall(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ProfileOut(nint session, out nint profile);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetSettingCall(nint session, nint profile, uint id, [In, Out] byte[] setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetSettingCall(nint session, nint profile, [In] byte[] setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteSettingCall(nint session, nint profile, uint id);

    private const int SettingNotFound = -160; // NVAPI_SETTING_NOT_FOUND
    private readonly nint session, profile;

    public NvidiaProfileSession()
    {
        Check(Function<Call>(0x0150E828)(), "Initialize");
        Check(Function<SessionOut>(0x0694D52E)(out session), "DRS_CreateSession");
        try
        {
            Check(Function<SessionCall>(0x375DBD6B)(session), "DRS_LoadSettings");
            Check(Function<ProfileOut>(0xDA8466A0)(session, out profile), "DRS_GetBaseProfile");
        }
        catch { Dispose(); throw; }
    }

    private static T Function<T>(uint id) where T : Delegate
    {
        var pointer = QueryInterface(id);
        return pointer == 0 ? throw new EntryPointNotFoundException("NVAPI nie udostępnia funkcji 0x" + id.ToString("X8") + ".") : Marshal.GetDelegateForFunctionPointer<T>(pointer);
    }
    private static void Check(int status, string stage)
    {
        if (status != 0) throw new IOException("NVIDIA NVAPI " + stage + ": kod " + status + ".");
    }
    /// <summary>Setting ids from NvApiDriverSettings.h: PREFERRED_PSTATE, QUALITY_ENHANCEMENTS, FRL_FPS.</summary>
    private static uint Id(string key) => GpuCatalog.Parse(key).Setting switch
    {
        "power" => 0x1057EB71,
        "textures" => 0x00CE2691,
        "frame-limit" => 0x10835002,
        _ => throw new ArgumentException("To ustawienie GPU nie jest obsługiwane.")
    };

    /// <summary>
    /// NVDRS_SETTING_V1 (12320 bytes) for a DWORD setting: version at 0, settingId at 4100,
    /// settingType at 4104, settingLocation at 4108, isCurrentPredefined at 4112, current value at 8220.
    /// </summary>
    internal static byte[] Buffer(uint id, uint value)
    {
        var buffer = new byte[12320];
        BitConverter.GetBytes((uint)buffer.Length | 1u << 16).CopyTo(buffer, 0);
        BitConverter.GetBytes(id).CopyTo(buffer, 4100);
        BitConverter.GetBytes(value).CopyTo(buffer, 8220);
        return buffer;
    }

    public GpuSettingState Read(string key)
    {
        var setting = Buffer(Id(key), 0);
        var status = Function<GetSettingCall>(0x73BF8338)(session, profile, Id(key), setting);
        // Nothing stored for the setting: reported as 0 without override, the driver's built-in value applies.
        if (status == SettingNotFound) return new GpuSettingState();
        Check(status, "DRS_GetSetting");
        // Set by the user only if it sits in this profile (location 0) and is not the driver's predefined value.
        return new GpuSettingState { Value = BitConverter.ToUInt32(setting, 8220), UserOverride = BitConverter.ToUInt32(setting, 4108) == 0 && BitConverter.ToUInt32(setting, 4112) == 0 };
    }

    public void Write(string key, GpuSettingState state)
    {
        // Without an override the user value is deleted, so the profile inherits the predefined value again.
        var status = state.UserOverride
            ? Function<SetSettingCall>(0x577DD202)(session, profile, Buffer(Id(key), state.Value))
            : Function<DeleteSettingCall>(0xE4A26362)(session, profile, Id(key));
        if (state.UserOverride || status != SettingNotFound) Check(status, state.UserOverride ? "DRS_SetSetting" : "DRS_DeleteProfileSetting");
        Check(Function<SessionCall>(0xFCBC7E14)(session), "DRS_SaveSettings");
    }

    /// <summary>Every catalog setting is read once, so a driver that refuses one fails the probe.</summary>
    public IEnumerable<GpuOption> Options()
    {
        foreach (var option in GpuCatalog.Nvidia) Read(option.Key);
        return GpuCatalog.Nvidia;
    }

    public void Dispose() => Function<SessionCall>(0xDAD9CFF8)(session);
}
