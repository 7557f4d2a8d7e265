using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// Opens the classic Windows property sheets that hold the precise input sliders, through the
/// Control Panel host in System32. Nothing is changed by opening them.
/// </summary>
internal static class NativeSettingsLauncher
{
    /// <summary>Arguments of control.exe per sheet: Mouse Properties (Buttons) and Keyboard Properties.</summary>
    static readonly Dictionary<string, string> Sheets = new(StringComparer.Ordinal)
    {
        ["mouse-buttons"] = "main.cpl",
        ["keyboard-properties"] = "keyboard"
    };

    /// <summary>A sheet that cannot be started is reported in a dialog, like the other Windows links.</summary>
    public static void Open(string sheet)
    {
        try
        {
            if (!Sheets.TryGetValue(sheet, out var arguments))
                throw new ArgumentException("Nieznane okno ustawień Windows: " + sheet);
            using var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "control.exe"), arguments)
            {
                UseShellExecute = false
            });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException or FileNotFoundException)
        {
            NativeDialog.Show(UiText.Translate("Nie otwarto ustawień Windows: ") + error.Message, "OptiControl");
        }
    }
}
