using System.Security.AccessControl;
using System.Security.Principal;

namespace OptiControl;

/// <summary>
/// Ocena, czy instalacja (<see cref="AppContext.BaseDirectory"/>) leży w lokalizacji chronionej
/// przed zapisem przez użytkowników bez uprawnień administratora.
/// </summary>
internal static class InstallSecurity
{
    internal const string InstallFolderName = "OptiControl";

    /// <summary>
    /// The owner check and the ACE check both use this list. CREATOR OWNER counts as trusted.
    /// </summary>
    private static readonly SecurityIdentifier[] Trusted =
    [
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        // NT SERVICE\TrustedInstaller
        new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),
        new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null)
    ];

    /// <summary>
    /// Właściciele i tożsamości uznawane za zaufane dla plików instalacji.
    /// </summary>
    internal static readonly IReadOnlyList<SecurityIdentifier> TrustedOwners = Trusted;

    /// <summary>
    /// These are the generic-rights bits, which can appear in ACEs and are not among the named
    /// FileSystemRights values.
    /// </summary>
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;

    private const FileSystemRights WriteRights =
        FileSystemRights.WriteData | FileSystemRights.AppendData |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership |
        GenericAll | GenericWrite;

    /// <summary>
    /// Sprawdza, czy obiekt ma niezaufanego właściciela albo czy ktoś spoza zaufanych ma w DACL
    /// prawa zapisu. Błąd odczytu DACL jest liczony jako podatność.
    /// </summary>
    internal static bool WritableByNonAdmins(string path) => Grants(path, WriteRights);

    /// <summary>
    /// Sprawdza, czy obiekt ma niezaufanego właściciela albo czy ktoś spoza zaufanych ma w DACL
    /// nadane (nie tylko dziedziczone dalej) którekolwiek z podanych praw. Błąd odczytu liczony jako podatność.
    /// </summary>
    internal static bool Grants(string path, FileSystemRights rights)
    {
        try
        {
            var security = Directory.Exists(path)
                ? (FileSystemSecurity)new DirectoryInfo(path).GetAccessControl()
                : new FileInfo(path).GetAccessControl();
            // An untrusted or unreadable owner counts as writable, because the owner can always
            // change the DACL.
            if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted.Contains(owner))
                return true;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow
                    && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                    && (rule.FileSystemRights & rights) != 0
                    && (rule.IdentityReference is not SecurityIdentifier sid || !Trusted.Contains(sid)))
                    return true;
            return false;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Sprawdza folder instalacji, jego folder nadrzędny oraz wszystkie podfoldery poza <c>Data</c>
    /// wraz z plikami .exe, .dll i .json. Każdy błąd jest liczony jako podatność.
    /// </summary>
    internal static bool ProgramFolderUnsafe(string? baseDirectory = null)
    {
        try
        {
            // Trailing backslashes are trimmed so the parent and Data path comparisons work. For
            // C:\App\ the parent becomes C:\.
            string baseDir = Path.GetFullPath(baseDirectory ?? AppContext.BaseDirectory).TrimEnd('\\');
            if (WritableByNonAdmins(baseDir)) return true;
            string? parent = Path.GetDirectoryName(baseDir);
            // For the parent, only rights that could remove or replace the install folder are
            // checked, not plain file creation.
            if (parent is not null && Grants(parent, GenericAll | FileSystemRights.DeleteSubdirectoriesAndFiles))
                return true;
            string data = Path.Combine(baseDir, "Data");
            // Data and everything below it are excluded, since that folder may legitimately be
            // user-writable. Matching is case-insensitive.
            foreach (string dir in new[] { baseDir }.Concat(Directory.EnumerateDirectories(baseDir, "*", SearchOption.AllDirectories)
                .Where(d => !d.Equals(data, StringComparison.OrdinalIgnoreCase) && !d.StartsWith(data + "\\", StringComparison.OrdinalIgnoreCase))))
            {
                if (WritableByNonAdmins(dir)) return true;
                foreach (string file in Directory.EnumerateFiles(dir))
                    if (Path.GetExtension(file).ToLowerInvariant() is ".exe" or ".dll" or ".json" && WritableByNonAdmins(file))
                        return true;
            }
            return false;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Folder danych: przy bezpiecznej instalacji <c>%LOCALAPPDATA%\OptiControl\Data</c>,
    /// a przy podatnej folder <c>Data</c> obok aplikacji.
    /// </summary>
    internal static string DefaultDataDirectory()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, "Data");
        // An unsafe install keeps data beside the app instead of LocalAppData.
        return ProgramFolderUnsafe() ? beside : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallFolderName, "Data");
    }

    internal const string UnsafeElevationMessage =
        "Tryb administratora jest dostępny tylko po instalacji OptiControl w chronionym folderze "
        + "(Program Files).\n\n" + "Ten folder może zmienić każdy program uruchomiony na Twoim koncie, więc podmieniony plik DLL "
        + "dostałby uprawnienia administratora.\n\nZainstaluj aplikację skryptem Install.ps1 "
        + "(uruchom PowerShell jako administrator) i otwórz ją z menu Start.";
}
