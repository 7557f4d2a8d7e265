/*
 * Holds the firmware boot mode and the OS-indications support mask, each with its own read error,
 * and derives Polish display texts and a setup-entry flag from them.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace OptiControl;

public sealed record FirmwareEvidence(
    uint? Mode,
    string ModeError,
    ulong? OsIndicationsSupported,
    string SupportError)
{
    public string ModeText => ModeError.Length > 0 ? "Nie udało się odczytać" : Mode switch
    {
        1 => "BIOS / Legacy",
        2 => "UEFI",
        _ => "Nieznany tryb rozruchu"
    };

    /// <summary>
    /// True only for UEFI mode with both error strings empty and bit 0 of the mask set, so a mask
    /// of 0x3 gives true and 0x2 gives false.
    /// </summary>
    public bool CanEnterSetup => Mode == 2 && ModeError.Length == 0 && SupportError.Length == 0 &&
        OsIndicationsSupported is { } value && (value & 1UL) != 0;

    /// <summary>
    /// The checks run in order, so a mode error outranks everything else, and a support error
    /// matters only in UEFI mode.
    /// </summary>
    public string SupportText => ModeError.Length > 0 ? "Brak wiarygodnego odczytu trybu" :
        Mode == 1 ? "Tryb Legacy — brak wejścia przez tę funkcję" :
        Mode != 2 ? "Nie ustalono" :
        SupportError.Length > 0 || OsIndicationsSupported is null ? "Nie udało się odczytać" :
        CanEnterSetup ? "Firmware zgłasza obsługę wejścia do ustawień" :
        "Firmware nie zgłasza obsługi wejścia do ustawień";
}

public sealed record FirmwareSnapshot(DateTimeOffset AtUtc, FirmwareEvidence Evidence);
