using System.Management;

namespace OptiControl;

/// <summary>
/// Asks Windows for a restore point before the first administrator change of each day. The day is
/// marked used whatever the outcome, so a failure is reported once and never blocks a change.
/// </summary>
public sealed class RestorePointGuard(IRestorePointApi api, Func<DateTime> now, Func<string?> readDay, Action<string> writeDay)
{
    public static RestorePointGuard ForThisPc()
    {
        var file = Path.Combine(MachineRecordSeal.ProtectedFolder("State"), "restore-point-day.txt");
        return new(new NativeRestorePointApi(), () => DateTime.Now, () => File.Exists(file) ? File.ReadAllText(file).Trim() : null, day => File.WriteAllText(file, day));
    }

    /// <summary>Null when today's point was already handled; otherwise the notice for the user.</summary>
    public string? EnsureForToday()
    {
        var today = now().ToString("yyyy-MM-dd");
        if (readDay() == today) return null;
        writeDay(today);
        try
        {
            return api.EnsureRecent()
                ? "Utworzono punkt przywracania Windows przed pierwszą dzisiejszą zmianą."
                : "Punkt przywracania Windows z ostatnich 24 godzin już istnieje.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return string.Format("Nie utworzono punktu przywracania Windows ({0}). Zmiany nadal cofniesz w Historii. Włącz Ochronę systemu dla dysku C:, żeby mieć też punkt przywracania.", ex.Message);
        }
    }
}

/// <summary>
/// System Restore through WMI (root\default, SystemRestore). True when a point was created now,
/// false when one from the last 24 hours already exists.
/// </summary>
public sealed class NativeRestorePointApi : IRestorePointApi
{
    public bool EnsureRecent()
    {
        var scope = new ManagementScope(@"\\.\root\default");
        using (var points = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT CreationTime FROM SystemRestore")))
            foreach (ManagementObject point in points.Get())
                if (DateTime.Now - ManagementDateTimeConverter.ToDateTime((string)point["CreationTime"]) < TimeSpan.FromHours(24)) return false;
        using var restore = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
        using var input = restore.GetMethodParameters("CreateRestorePoint");
        input["Description"] = "OptiControl";
        input["RestorePointType"] = 12;
        input["EventType"] = 100;
        using var output = restore.InvokeMethod("CreateRestorePoint", input, null);
        var code = Convert.ToUInt32(output["ReturnValue"]);
        return code == 0 ? true : throw new InvalidOperationException("SystemRestore.CreateRestorePoint: " + code);
    }
}
