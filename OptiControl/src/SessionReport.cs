using System.Diagnostics;

namespace OptiControl;

/// <summary>Reads user-facing text in the current UI language.</summary>
public static class Localizer
{
    public static string Read(string text) => UiText.Translate(text);
}

/// <summary>Lines of the end-of-session report about background programs.</summary>
public static class SessionReport
{
    /// <summary>
    /// One line per finished process-priority record whose process left the low priority. The
    /// record's ActiveTarget is "process:name:measured:from:to", measured being the time spent at
    /// the low priority (DateTime.ToBinary of a tick count). observed holds the priority read now
    /// for each record; a process still at BelowNormal is active and cannot be reported as
    /// measured activity.
    /// </summary>
    public static IReadOnlyList<string> ObservedBackgroundLines(IReadOnlyList<ProcessPriorityClass> observed, IReadOnlyList<ChangeRecord> records)
    {
        var relevant = records.Where(r => r.OptionId == "process-priority" && r.Status is ModuleStates.Restored or ModuleStates.RolledBack).ToArray();
        if (observed.Count != relevant.Length) throw new ArgumentException("Liczba odczytów priorytetu nie zgadza się z liczbą procesów w raporcie.");
        var lines = new List<string>();
        for (var i = 0; i < relevant.Length; i++)
        {
            var parts = (relevant[i].ActiveTarget ?? "").Split(':');
            if (parts.Length != 5 || parts[0] != "process" || !long.TryParse(parts[2], out var binary))
                throw new InvalidDataException("Nieprawidłowy zapis procesu w tle: " + relevant[i].ActiveTarget);
            if (observed[i] is ProcessPriorityClass.BelowNormal or ProcessPriorityClass.Idle)
                throw new InvalidOperationException("Proces nadal działa z niskim priorytetem; jego aktywność nie jest zmierzona.");
            var measured = TimeSpan.FromTicks(DateTime.FromBinary(binary).Ticks);
            var name = relevant[i].SettingName ?? parts[1];
            // "Proces Notatnik.txt (123)" → "Proces Notatnik.txt": the PID only identifies the run.
            var cut = name.LastIndexOf(" (", StringComparison.Ordinal);
            if (cut > 0 && name.EndsWith(")", StringComparison.Ordinal)) name = name[..cut];
            lines.Add($"{name} — opuścił niski priorytet po {(int)measured.TotalMinutes} min");
        }
        return lines;
    }

    /// <summary>"3 procesy w tle weszły na wybrane rdzenie CPU", with the Polish plural.</summary>
    public static string BackgroundLine(int count)
    {
        var tens = count % 100;
        var noun = count == 1 ? "proces" : count % 10 is >= 2 and <= 4 && tens is < 12 or > 14 ? "procesy" : "procesów";
        var verb = count == 1 ? "wszedł" : count % 10 is >= 2 and <= 4 && tens is < 12 or > 14 ? "weszły" : "weszło";
        return $"{count} {noun} w tle {verb} na wybrane rdzenie CPU";
    }
}
