/*
 * Decides whether an installed app's registered uninstaller may be launched. The result is either
 * a plan (executable, arguments, working folder) or a reason for refusal. Checks run in order:
 * identity, registration validity, metadata issues, and the protected flag. MSI products then get
 * msiexec from the system folder with /x and the product code. Other entries have their registered
 * command split into an executable and arguments. The executable must be a local .exe, must not be
 * a shell host, and must exist. When the process is elevated, entries from HKCU or user-writable
 * locations are also refused. File checks, environment expansion, the system folder, elevation and
 * writability are all injectable.
 */
using System.IO;

namespace OptiControl;

public sealed record UninstallPlan(string FileName, string Arguments, string WorkingDirectory, string Mode)
{
    public string Preview => "\"" + FileName + "\"" + (Arguments.Length == 0 ? "" : " " + Arguments);
}

public sealed record UninstallReview(UninstallPlan? Plan, string Reason)
{
    /// <summary>
    /// Reason is filled in whether or not a plan exists. Only a plan makes the review launchable.
    /// </summary>
    public bool CanLaunch => Plan is not null;
}

public static class AppUninstallPlanner
{
    internal const string ElevatedUserEntryMessage =
        "Ten deinstalator mógł zapisać lub podmienić program bez uprawnień administratora (wpis z rejestru bieżącego konta albo plik w niechronionym folderze). " +
        "Nie uruchamiamy go jako administrator: usuń program z OptiControl otwartego bez trybu administratora albo w Ustawieniach Windows.";

    public static UninstallReview Review(InstalledApp app, Func<string, bool>? fileExists = null,
        Func<string, string>? expand = null, string? systemDirectory = null,
        bool? elevated = null, Func<string, bool>? writableByUser = null)
    {
        app.Identity.Validate();
        var r = app.Registration;
        if (!AppUninstallCatalog.Valid(r)) return new(null, "Nieprawidłowe dane rejestracji. Odśwież katalog.");
        if (r.MetadataIssue.Length > 0) return new(null, r.MetadataIssue + " Nie zgadujemy polecenia; użyj ustawień Windows.");
        if (r.Protected) return new(null, "Wpis oznacza składnik, aktualizację lub blokadę usuwania. Użyj ustawień aplikacji Windows.");
        fileExists ??= File.Exists;
        expand ??= Environment.ExpandEnvironmentVariables;
        systemDirectory ??= Environment.SystemDirectory;
        if (r.WindowsInstaller)
        {
            // The key must be a braced GUID. Formatting it again with "B" writes the code in a
            // consistent form in the msiexec argument.
            if (!Guid.TryParseExact(app.Identity.Key, "B", out var code) || code == Guid.Empty)
                return new(null, "Brak poprawnego kodu produktu MSI. Użyj ustawień Windows.");
            // msiexec comes from the system folder and never from the registered command.
            var msi = Path.Combine(systemDirectory, "msiexec.exe");
            if (!LocalExe(msi) || !fileExists(msi)) return new(null, "Nie znaleziono systemowego Windows Installer.");
            return new(new(msi, "/x " + code.ToString("B") + " /norestart", systemDirectory, "MSI"),
                "Interaktywny Windows Installer. Nie wymuszamy cichego usuwania ani restartu.");
        }
        // Variables such as %ProgramFiles% are expanded before parsing, so the later path checks
        // see the real path.
        var command = expand(r.Command).Trim();
        if (command.Length == 0) return new(null, "Producent nie zarejestrował deinstalatora. Użyj ustawień Windows.");
        if (command.Length > 32_767 || command.Any(char.IsControl))
            return new(null, "Nieprawidłowa długość lub znaki polecenia.");
        string file, arguments;
        if (command[0] == '"')
        {
            var close = command.IndexOf('"', 1);
            if (close <= 1 || close + 1 < command.Length && !char.IsWhiteSpace(command[close + 1]))
                return new(null, "Nieprawidłowe cudzysłowy polecenia.");
            file = command[1..close];
            arguments = command[(close + 1)..].TrimStart();
        }
        else
        {
            var split = command.IndexOf(' ');
            file = split < 0 ? command : command[..split];
            arguments = split < 0 ? "" : command[(split + 1)..].TrimStart();
        }
        if (!LocalExe(file)) return new(null, "Deinstalator wymaga jednoznacznej, lokalnej ścieżki EXE; ścieżkę ze spacjami muszą obejmować cudzysłowy. Użyj ustawień Windows.");
        var name = Path.GetFileName(file);
        // Only the file name is compared, ignoring case, so a shell host is refused from any
        // folder.
        if (shells.Contains(name, StringComparer.OrdinalIgnoreCase))
            return new(null, "Wpis używa pośrednika systemowego. Nie uruchamiamy go z katalogu; użyj ustawień Windows.");
        if (!fileExists(file)) return new(null, "Nie znaleziono wskazanego pliku deinstalatora. Odśwież katalog lub użyj ustawień Windows.");
        // When no value is given, elevation is taken from Platform.IsAdmin.
        if (elevated ?? Platform.IsAdmin)
        {
            writableByUser ??= InstallSecurity.WritableByNonAdmins;
            // Wpis bieżącego konta albo plik lub katalog zapisywalny bez uprawnień administratora mógł zostać podmieniony.
            if (app.Identity.Hive == "HKCU" || writableByUser(file) || writableByUser(Path.GetDirectoryName(file)!))
                return new(null, ElevatedUserEntryMessage);
        }
        // The uninstaller runs with its own folder as the working directory.
        return new(new(file, arguments, Path.GetDirectoryName(file)!, "Producent"),
            "Uruchomimy polecenie zapisane przez producenta. Jego argumenty i skutki sprawdź przed potwierdzeniem.");
    }

    /// <summary>
    /// The path must start with a drive letter and ":\", with no further colon. This rules out UNC
    /// and relative paths. It must contain no quotes, %, forward slashes, wildcards, redirection
    /// characters or control characters, and it must end in .exe (any case).
    /// </summary>
    private static bool LocalExe(string file) =>
        file.Length >= 7 && char.IsAsciiLetter(file[0]) && file[1] == ':' && file[2] == '\\' && file[3..].IndexOf(':') < 0 &&
        file.IndexOfAny(['"', '%', '/', '*', '?', '<', '>', '|']) < 0 && file.All(c => !char.IsControl(c)) &&
        Path.IsPathFullyQualified(file) && string.Equals(Path.GetExtension(file), ".exe", StringComparison.OrdinalIgnoreCase) &&
        // Segment „.” wskazuje katalog bieżący, a „..” katalog nadrzędny —
        // oba zrobiłyby polecenie od innego pliku, niż w nim stoi.
        !file.Split('\\').Any(segment => segment is "." or "..");

    /// <summary>
    /// This list includes msiexec.exe, so MSI uninstalls can only come from the Windows Installer
    /// branch, which builds its own arguments.
    /// </summary>
    private static readonly string[] shells =
    [
        "cmd.exe", "powershell.exe", "pwsh.exe", "rundll32.exe", "regsvr32.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "msiexec.exe", "reg.exe", "control.exe", "explorer.exe", "shutdown.exe", "conhost.exe",
        "wt.exe", "wmic.exe", "msbuild.exe", "installutil.exe", "certutil.exe", "bitsadmin.exe"
    ];
}
