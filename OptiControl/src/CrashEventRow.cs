using System.Text.Json.Serialization;

namespace OptiControl;

/// <summary>
/// One crash-related event as read from a Windows log. Only metadata and the formatted
/// description are kept; TimeUtc may be missing when the log gives no time.
/// </summary>
public sealed record CrashEventRow(
    string Log,
    int Id,
    string Provider,
    DateTimeOffset? TimeUtc,
    long? RecordId,
    string Description,
    bool DescriptionUnavailable,
    bool DescriptionTruncated,
    string Level = "",
    string Task = "",
    string Keywords = "")
{
    /// <summary>Local display time; kept out of the JSON export, which carries TimeUtc.</summary>
    [JsonIgnore]
    public string When => TimeUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") ?? "brak czasu";

    /// <summary>
    /// What the event can and cannot tell. Log, ID and provider must all match before a known
    /// meaning is given; anything else gets a neutral label, so no cause is ever invented.
    /// </summary>
    [JsonIgnore]
    public string Meaning => (Log, Id, Provider) switch
    {
        ("System", 41, "Microsoft-Windows-Kernel-Power") =>
            "Windows uruchomił się ponownie bez poprawnego zamknięcia (np. zanik zasilania, zawieszenie lub twardy reset). Sam wpis 41 nie wskazuje przyczyny.",
        ("System", 1001, "Microsoft-Windows-WER-SystemErrorReporting") =>
            "Raport błędu systemu po niebieskim ekranie (BugCheck). Kod błędu jest w opisie; sam nie wskazuje winnego sterownika ani sprzętu.",
        ("Application", 1000, "Application Error") =>
            "Awaria aplikacji: program zakończył się błędem. Opis podaje nazwę programu i modułu, w którym wystąpił błąd.",
        ("Application", 1001, "Windows Error Reporting") =>
            "Raport Windows Error Reporting. Może dotyczyć awarii lub zawieszenia programu, ale też zwykłej diagnostyki Windows.",
        ("System", _, _) => $"Zdarzenie systemowe {Id} ({Provider}). Opis pochodzi z dziennika; nie wskazuje przyczyny.",
        _ => $"Zdarzenie aplikacji {Id} ({Provider}). Opis pochodzi z dziennika; nie wskazuje przyczyny."
    };
}
