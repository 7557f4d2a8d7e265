/*
 * Collects startup entries from three kinds of source in turn: Run and RunOnce registry values,
 * the per-user and all-users startup folders, and scheduled tasks listed by a PowerShell script.
 * Each source has its own try, and Error turns a failure into a row, so one unreadable source does
 * not hide the others. Cancellation is checked between sources, passed to the task script, and
 * rethrown instead of being turned into a row.
 */
using Microsoft.Win32;

namespace OptiControl;

public sealed partial class NativeStartupBackend
{
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// Scheduled tasks with a logon or boot trigger, as JSON rows of TaskRow; the command joins the
    /// task's program actions.
    /// </summary>
    const string TaskList = "$r=@(Get-ScheduledTask | ?{ @($_.Triggers | ?{ $_.CimClass.CimClassName -in 'MSFT_TaskLogonTrigger','MSFT_TaskBootTrigger' }).Count -gt 0 } | %{ [pscustomobject]@{Enabled=($_.State -ne 'Disabled');Path=($_.TaskPath + $_.TaskName);Name=$_.TaskName;Command=((@($_.Actions | ?{ $_.Execute }) | %{ ('\"' + $_.Execute + '\" ' + $_.Arguments).Trim() }) -join ' & ')} });ConvertTo-Json -InputObject $r -Compress";

    /// <summary>
    /// Every startup entry of this PC: Run and RunOnce values (per user, and per machine in both
    /// registry views), files of both startup folders and logon/boot tasks. A source that cannot
    /// be read becomes a row of type "error" whose Command holds the error, so the rest still shows.
    /// </summary>
    public static async Task<List<StartupEntry>> ListAsync(CancellationToken token)
    {
        var rows = new List<StartupEntry>();
        // HKLM is read in both registry views because 32-bit programs' Run values live in a
        // separate 32-bit view; HKCU is read only in the 64-bit view.
        foreach (var (scope, hive, views) in new[] { ("HKCU", RegistryHive.CurrentUser, new[] { 64 }), ("HKLM", RegistryHive.LocalMachine, new[] { 64, 32 }) })
            foreach (var view in views)
                foreach (var path in new[] { RunPath, RunPath + "Once" })
                {
                    // Outside the try, so cancellation stops the listing instead of becoming an
                    // error row.
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        using var root = RegistryKey.OpenBaseKey(hive, view == 32 ? RegistryView.Registry32 : RegistryView.Registry64);
                        using var key = root.OpenSubKey(path);
                        // A missing Run or RunOnce key is skipped, not reported.
                        if (key is null) continue;
                        using var approved = root.OpenSubKey(ApprovedPath);
                        // The filter drops the key's unnamed default value.
                        foreach (var name in key.GetValueNames().Where(n => n.Length > 0))
                        {
                            // Environment variables stay unexpanded, so %VAR% paths show as
                            // stored; a missing value becomes an empty string.
                            var command = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
                            // Task Manager marks a disabled Run value with an odd first byte in StartupApproved.
                            var disabled = approved?.GetValue(name) is byte[] { Length: > 0 } flags && (flags[0] & 1) == 1;
                            // E.g. a disabled value in HKLM's 32-bit RunOnce gets "HKLM RunOnce
                            // (32-bit) (wyłączone w Menedżerze zadań)".
                            var source = $"{scope} {(path.EndsWith("Once", StringComparison.Ordinal) ? "RunOnce" : "Run")}{(view == 32 ? " (32-bit)" : "")}{(disabled ? " (wyłączone w Menedżerze zadań)" : "")}";
                            rows.Add(new StartupEntry(name, new StartupIdentity("registry", scope, path, name, view), command, StartupRegistrationTarget.Publisher(command), false, null, source) { CanChange = true });
                        }
                    }
                    catch (Exception error) when (error is not OutOfMemoryException) { rows.Add(Error("registry", scope, path, error)); }
                }
        foreach (var (scope, folder) in new[] { ("user", Environment.SpecialFolder.Startup), ("all", Environment.SpecialFolder.CommonStartup) })
        {
            token.ThrowIfCancellationRequested();
            var directory = Environment.GetFolderPath(folder);
            // A folder with no path or that does not exist is skipped without an error row.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) continue;
            try
            {
                // desktop.ini is left out, and the files are sorted case-insensitively.
                foreach (var file in Directory.GetFiles(directory).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    rows.Add(new StartupEntry(Path.GetFileNameWithoutExtension(file), new StartupIdentity("folder", scope, file, Path.GetFileName(file)), file, null, false, null,
                        scope == "user" ? "Folder Autostart użytkownika" : "Folder Autostart wszystkich użytkowników") { CanChange = true });
            }
            catch (Exception error) when (error is not OutOfMemoryException) { rows.Add(Error("folder", scope, directory, error)); }
        }
        // Only a cancellation requested through this token is rethrown; any other failure of the
        // script or decoding becomes one error row for all tasks.
        try
        {
            var text = await Maintenance.Script(TaskList, 60, token).ConfigureAwait(false);
            // -InputObject keeps a one-task result as a JSON array, and blank output yields no
            // rows; tasks under \Microsoft\ are marked unchangeable.
            foreach (var task in string.IsNullOrWhiteSpace(text) ? [] : Json.Decode<TaskRow[]>(text))
                rows.Add(new StartupEntry(task.Name, new StartupIdentity("task", "all", task.Path, task.Name), task.Command, StartupRegistrationTarget.Publisher(task.Command), false, null,
                    task.Enabled ? "Zadanie harmonogramu" : "Zadanie harmonogramu (wyłączone)")
                    { CanChange = !task.Path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception error) when (error is not OutOfMemoryException) { rows.Add(Error("task", "all", @"\", error)); }
        return rows;
    }

    /// <summary>
    /// An error row has type "error", keeps the source name in the identity's name slot and carries
    /// the message as its command text.
    /// </summary>
    static StartupEntry Error(string source, string scope, string path, Exception error) =>
        new(new StartupIdentity("error", scope, path, source), $"Nie odczytano źródła {source} ({scope}): {error.Message}", "Błąd odczytu", false);
}
