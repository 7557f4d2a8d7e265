namespace OptiControl;

/// <summary>
/// "--restore-all": undoes every open change of the History without any window, newest first, and
/// reports what it could not undo. Exit codes: 0 nothing left open, 1 the History could not be
/// read, 3 administrator needed (nothing was undone), 4 some changes were not undone.
/// </summary>
public static class RescueRestore
{
    public static int Run(string dataDirectory, string? reportPath)
    {
        int code;
        string report;
        try
        {
            var admin = Platform.IsAdmin;
            var changes = new ChangeManager(new ChangeStore(dataDirectory), () => Platform.IsAdmin, Platform.TargetFor, new MachineRecordSeal());
            if (admin) changes.ClosedRecords = new MachineClosedRecords();
            (code, report) = Execute(changes, admin);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            code = 1;
            report = "Nie odczytano Historii zmian: " + error.Message;
        }
        Console.WriteLine(report);
        if (reportPath is not null) File.WriteAllText(reportPath, report + Environment.NewLine);
        return code;
    }

    public static (int Code, string Report) Execute(ChangeManager changes, bool admin)
    {
        var open = changes.SnapshotRecords().Where(r => r.Pending).ToList();
        if (open.Count == 0) return (0, "Brak otwartych zmian. Nie było nic do cofnięcia.");
        // Changes are undone newest first and may build on each other, so without elevation none
        // is touched when any of them needs an administrator.
        var needAdmin = open.Where(r => NeedsAdmin(changes, r)).ToList();
        if (!admin && needAdmin.Count > 0)
            return (3, $"Otwarte zmiany: {open.Count}. {needAdmin.Count} z nich wymaga uprawnień administratora. Niczego nie cofnięto. Uruchom OptiControl --restore-all jako administrator.");
        var (restored, failed) = changes.RestoreAllPending();
        var lines = new List<string> { $"Cofnięto zmian: {restored} z {open.Count}." };
        lines.AddRange(failed.Select(f => "NIE COFNIĘTO: " + f));
        if (failed.Count > 0) lines.Add("Sprawdź te pozycje w Historii zmian i uruchom cofanie ponownie.");
        return (failed.Count == 0 ? 0 : 4, string.Join(Environment.NewLine, lines));
    }

    /// <summary>A target that cannot even be built is tried anyway; its restore then fails and is reported.</summary>
    private static bool NeedsAdmin(ChangeManager changes, ChangeRecord record)
    {
        try { return changes.ResolveTarget(record.Kind, record.Target).RequiresAdmin; }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException) { return false; }
    }
}
