namespace OptiControl;

/// <summary>
/// The answers picked on the first-run welcome screen.
/// </summary>
public sealed record WelcomeChoice(bool Simple, CautionLevel Caution, bool ErrorReports);

/// <summary>
/// The person's own answers from the single first-run screen. Kept versioned so a
/// later version may add an answer without nagging people who already passed
/// through the screen.
/// </summary>
public sealed class OnboardingSettings
{
    /// <summary>
    /// Raising this makes every saved file with a lower Version Pending. That also turns
    /// ErrorReportsAllowed off until Version is brought up to date.
    /// </summary>
    public const int CurrentVersion = 2;
    private const string FileName = "onboarding.json";

    /// <summary>
    /// 0 for new or unreadable settings, so they are always Pending.
    /// </summary>
    public int Version { get; set; }
    public CautionLevel Caution { get; set; }
    /// <summary>Consent to send error reports.</summary>
    public bool ErrorReports { get; set; }
    /// <summary>When the person made the ErrorReports choice; null means the
    /// flag is not trustworthy.</summary>
    public DateTime? ErrorReportsDecidedUtc { get; set; }
    /// <summary>True only when the person consented, the choice carries a
    /// timestamp, and no newer onboarding question is pending. Off is the
    /// truthful default, so a missing or legacy value never becomes an assumed yes.</summary>
    public bool ErrorReportsAllowed =>
        ErrorReports && ErrorReportsDecidedUtc.HasValue && !Pending;

    /// <summary>Records a new choice and stamps when it was made.</summary>
    public void SetErrorReports(bool allowed)
    {
        ErrorReports = allowed;
        ErrorReportsDecidedUtc = DateTime.UtcNow;
    }

    /// <summary>True right after an update adds an onboarding question, so the person
    /// still answers it even when they finished setup before.</summary>
    public bool Pending => Version < CurrentVersion;

    /// <summary>Reads the saved answers, or none. A damaged or missing file never
    /// blocks setup; it simply asks again.</summary>
    public static OnboardingSettings Load(string dataDirectory)
    {
        try
        {
            string path = Path.Combine(dataDirectory, FileName);
            // A missing file gives defaults: Version 0 and error reports off.
            if (!File.Exists(path)) { return new OnboardingSettings(); }
            OnboardingSettings settings = Json.Decode<OnboardingSettings>(File.ReadAllText(path));
            // A caution number outside the enum, e.g. from a hand-edited file, falls back to Safe.
            if (!Enum.IsDefined(settings.Caution)) { settings.Caution = CautionLevel.Safe; }
            return settings;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            return new OnboardingSettings();
        }
    }

    /// <summary>Saves the answers atomically.</summary>
    public void Save(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        string path = Path.Combine(dataDirectory, FileName);
        string temporary = path + ".tmp";
        // If writing fails, only the .tmp file is affected and the saved answers stay as they
        // were. The next Save overwrites the .tmp.
        File.WriteAllText(temporary, Json.Encode(this));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Whether <paramref name="optionId"/> starts selected at the chosen caution
    /// level: every tweak at Standard, otherwise only low-risk ones. Tweaks absent from
    /// the catalogue are offered from either level.</summary>
    public bool PreSelect(string optionId) =>
        Caution == CautionLevel.Standard
        || !TweakCatalog.Options.TryGetValue(optionId, out TweakInfo? option)
        || option.Risk == TweakRisk.Low;

    /// <summary>What this PC is, in one plain line for the welcome screen: laptop
    /// or desktop, the processor's kind, and whether administrator mode is on.
    /// Built from facts already on this page rather than a fresh detection.</summary>
    public static string DescribePc(bool? onBattery, CpuTopology cpu, bool admin)
    {
        // A null battery state means desktop; true and false both mean laptop.
        string form = onBattery == null ? "Komputer stacjonarny" : "Laptop";
        string chip = cpu.Layout switch
        {
            CpuLayout.IntelHybrid => "procesor z rdzeniami P i E",
            CpuLayout.AmdDualCcdX3D => "procesor AMD z 3D V-Cache na jednym zestawie rdzeni",
            CpuLayout.Uniform => "procesor z jednakowymi rdzeniami",
            _ => "typ procesora nieznany"
        };
        return $"{form} · {chip} · {(admin ? "tryb administratora" : "bez trybu administratora")}";
    }
}
