namespace OptiControl;

/// <summary>
/// Full crosshair configuration: sight and RGBA mask, drawn-cross geometry, offset, hotkeys,
/// hold/lean modes and the process filter. Plain settable properties, so it round-trips through
/// Json (Data/crosshair-presets.json and the shell's deep copies).
/// </summary>
public sealed class CrosshairSettings
{
    public string SelectedSight { get; set; } = "Classic-Cross";
    /// <summary>Draws the selected 2D sight instead of the line cross.</summary>
    public bool UseSightImage { get; set; }
    // The RGBA mask multiplies each channel of the sight's pixels (white pixels take the mask colour).
    public int ColorMaskR { get; set; }
    public int ColorMaskG { get; set; } = 255;
    public int ColorMaskB { get; set; }
    public int ColorMaskA { get; set; } = 255;
    /// <summary>Scale of the sight image in percent.</summary>
    public int ScalePercent { get; set; } = 100;
    /// <summary>Offset from the screen centre in pixels.</summary>
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    /// <summary>Overall opacity, 0–1.</summary>
    public double Opacity { get; set; } = 1;
    /// <summary>Arm length of the line cross in pixels.</summary>
    public int Size { get; set; } = 12;
    public int Gap { get; set; } = 4;
    public int Thickness { get; set; } = 2;
    public bool Outline { get; set; } = true;
    public bool Dot { get; set; }
    public bool ShowHud { get; set; }
    /// <summary>Colour of the line cross, packed ARGB.</summary>
    public int Argb { get; set; } = unchecked((int)0xFF00FF00);
    public string ToggleHotkey { get; set; } = "F10";
    public bool HoldMode { get; set; }
    /// <summary>With hold mode: hide while the key is held instead of showing.</summary>
    public bool InvertedHoldMode { get; set; }
    public string HoldKey { get; set; } = "RButton";
    public bool EnableLean { get; set; }
    public int LeanAngle { get; set; } = 15;
    public string LeanLeftKey { get; set; } = "Q";
    public string LeanRightKey { get; set; } = "E";
    /// <summary>True: shown only in the listed processes; false: hidden in them.</summary>
    public bool WhitelistMode { get; set; }
    public List<string> FilteredProcesses { get; set; } = ["explorer.exe", "discord.exe", "chrome.exe", "obs64.exe", "photoshop.exe"];

    public void Validate()
    {
        static void Check(bool valid, string message) { if (!valid) throw new ArgumentException(message); }
        Check(Size is >= 2 and <= 60, "Rozmiar celownika: 2–60 px.");
        Check(Thickness is >= 1 and <= 10, "Grubość linii: 1–10 px.");
        Check(OffsetX is >= -2000 and <= 2000 && OffsetY is >= -2000 and <= 2000, "Przesunięcie: od -2000 do 2000 px.");
        Check(ScalePercent is >= 20 and <= 400, "Skala wzoru: 20–400%.");
        Check(LeanAngle is >= 1 and <= 90, "Kąt przechyłu: 1–90°.");
        Check(ColorMaskR is >= 0 and <= 255 && ColorMaskG is >= 0 and <= 255 && ColorMaskB is >= 0 and <= 255 && ColorMaskA is >= 0 and <= 255, "Maska koloru: 0–255 dla każdego kanału.");
        // Written so that NaN fails too.
        Check(Opacity >= 0 && Opacity <= 1, "Krycie: 0–100%.");
    }

    /// <summary>
    /// Process name without folder and ".exe", trimmed: "C:\Games\CS2.exe" gives "CS2". Callers
    /// compare the result ignoring case.
    /// </summary>
    public static string NormalizeProcessName(string? name)
    {
        var text = (name ?? "").Trim();
        text = text.Substring(text.LastIndexOfAny(['\\', '/']) + 1);
        if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) text = text.Substring(0, text.Length - 4);
        return text.Trim();
    }

    /// <summary>
    /// Blacklist: shown unless the process is listed. Whitelist: shown only for a listed process,
    /// never for an empty name.
    /// </summary>
    public bool ShouldShowForProcess(string? processName)
    {
        var key = NormalizeProcessName(processName);
        var listed = key.Length > 0 && FilteredProcesses.Any(p => string.Equals(NormalizeProcessName(p), key, StringComparison.OrdinalIgnoreCase));
        return WhitelistMode ? listed : !listed;
    }
}
