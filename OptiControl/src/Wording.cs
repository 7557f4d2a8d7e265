namespace OptiControl;

/// <summary>
/// Fixed texts the classic window shows word for word, where the exact wording matters.
/// </summary>
internal static class Wording
{
    /// <summary>First of the two confirmations before the restart into the UEFI settings.</summary>
    public const string FirmwareStageOneConfirmation =
        "Komputer zostanie ponownie uruchomiony do ustawień UEFI. Zapisz pracę i zamknij grę. OptiControl nie wybierze ani nie zmieni za Ciebie ustawień firmware.\n\nKontynuować?";

    /// <summary>
    /// Second confirmation: names the exact immediate command that FirmwareRestartService runs.
    /// </summary>
    public const string FirmwareStageTwoConfirmation =
        "Uruchomić komputer ponownie TERAZ?\n\nPolecenie: shutdown.exe /r /fw /t 0\nNie wymuszamy zamknięcia programów. Windows lub aplikacja mogą zatrzymać restart.";
}
