using System.Text.RegularExpressions;

namespace OptiControl;

/// <summary>
/// A display output by its GDI device name plus a SHA-256 hex fingerprint of the adapter and its
/// monitors, so a different screen that takes over the same name no longer matches.
/// </summary>
public sealed record DisplayIdentity(string DeviceName, string Fingerprint)
{
    /// <summary>Accepts only \\.\DISPLAYn with n ≥ 1 and a 64-character hex fingerprint.</summary>
    public void Validate()
    {
        if (DeviceName is null || Fingerprint is null || !Regex.IsMatch(DeviceName, @"^\\\\\.\\DISPLAY[1-9][0-9]*\z", RegexOptions.CultureInvariant) || Fingerprint.Length != 64 || Fingerprint.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException("Nieprawidłowa tożsamość ekranu.");
    }
}

/// <summary>DEVMODE dmFields bits (wingdi.h).</summary>
public static class DisplayNative
{
    public const uint DmPosition = 0x00000020, DmDisplayOrientation = 0x00000080, DmBitsPerPel = 0x00040000, DmPelsWidth = 0x00080000, DmPelsHeight = 0x00100000, DmDisplayFlags = 0x00200000, DmDisplayFrequency = 0x00400000;
}
