/*
 * Models autostart entries as change targets that are read, validated and written as JSON state
 * snapshots. StartupItemTarget covers registry values, scheduled tasks and Startup-folder files
 * through an IStartupBackend. NativeStartupBackend implements that backend with the registry,
 * PowerShell scripts against the Task Scheduler COM service, and direct file I/O.
 * StartupRegistrationTarget covers a single per-user Run value through IUserRegistry. In both
 * targets, Validate rejects any request that would create or enable an entry, and ConflictsWith
 * names the other target kinds that address the same entry.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;

namespace OptiControl;

public sealed class StartupItemTarget : IChangeTarget
{
    private readonly StartupIdentity identity;
    private readonly IStartupBackend backend;
    public StartupItemTarget(string encoded, IStartupBackend? backend = null)
    {
        // The identity is validated in the constructor, so a malformed encoded target fails before
        // any read or write.
        identity = Json.Decode<StartupIdentity>(encoded);
        identity.Validate();
        this.backend = backend ?? new NativeStartupBackend();
    }
    public string Kind => "startup-item";
    public string Target => identity.Encode();
    public string Title => "Autostart: " + identity.Name;
    /// <summary>
    /// HKLM values and the all-users Startup folder need elevation.
    /// </summary>
    public bool RequiresAdmin => identity.Scope is "HKLM" or "all";
    public bool HasEnded => false;
    /// <summary>
    /// Only HKCU registry values under a key ending in \Run overlap a startup-run target; a value
    /// named OptiControl also conflicts with app-startup.
    /// </summary>
    public IEnumerable<(string Kind,string Target)> ConflictsWith => identity.Type == "registry" && identity.Scope == "HKCU" && identity.Path.EndsWith(@"\Run", StringComparison.OrdinalIgnoreCase)
        ? new[] { ("startup-run", identity.Name) }.Concat(identity.Name == "OptiControl" ? new[] { ("app-startup", identity.Name) } : [])
        : Array.Empty<(string,string)>();
    public string Read() => Json.Encode(backend.Read(identity));
    /// <summary>
    /// Builds the disabled form of a snapshot. A task keeps existing with Enabled set to false. A
    /// registry value or file becomes absent, with empty registry state and payload. The
    /// fingerprint is kept as read, and Write compares it with the live file before deleting that
    /// file.
    /// </summary>
    public static string Disabled(string snapshot, string type)
    {
        var state = Json.Decode<StartupState>(snapshot);
        if (type == "task") state.Enabled = false;
        else { state.Exists = false; state.Registry = new RegistryState(); state.Payload = ""; }
        return Json.Encode(state);
    }
    public void Validate(string state)
    {
        var requested = Json.Decode<StartupState>(state);
        var current = backend.Read(identity);
        // Tasks under \Microsoft\ are refused whatever state is requested.
        if (identity.Type == "task" && identity.Path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Zadania Microsoft są tylko do odczytu.");
        // A task request passes only if the task still exists and the request keeps it existing,
        // disabled, with the current fingerprint. A registry or file request passes only if it is
        // absent and carries the current fingerprint. A missing entry always fails.
        if (!current.Exists || (identity.Type == "task" ? requested.Enabled || !requested.Exists || requested.Fingerprint != current.Fingerprint : requested.Exists || requested.Fingerprint != current.Fingerprint))
            throw new ArgumentException("Można wyłączyć tylko istniejący, niezmieniony wpis. Włączanie odbywa się przez Historię.");
    }
    public void Write(string state) => backend.Write(identity, Json.Decode<StartupState>(state));
    /// <summary>
    /// Two absent states are equal whatever their other fields hold. Present states are compared by
    /// type, and files are compared by payload, attributes and timestamp rather than by
    /// fingerprint.
    /// </summary>
    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<StartupState>(a); var y = Json.Decode<StartupState>(b);
        if (x.Exists != y.Exists) return false;
        if (!x.Exists) return true;
        return identity.Type switch
        {
            "registry" => x.Registry.Kind == y.Registry.Kind && x.Registry.Data == y.Registry.Data,
            "task" => x.Enabled == y.Enabled && x.Fingerprint == y.Fingerprint,
            _ => x.Payload == y.Payload && x.Attributes == y.Attributes && x.LastWriteUtc == y.LastWriteUtc,
        };
    }
}

public sealed partial class NativeStartupBackend : IStartupBackend
{
    private readonly Func<Environment.SpecialFolder, string> startupPath;
    /// <summary>
    /// The internal constructor lets another folder resolver replace Environment.GetFolderPath.
    /// </summary>
    public NativeStartupBackend() : this(folder => Environment.GetFolderPath(folder)) { }
    internal NativeStartupBackend(Func<Environment.SpecialFolder, string> startupPath) => this.startupPath = startupPath;
    private static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    /// <summary>
    /// View 32 selects the 32-bit registry view, and any other value selects the 64-bit view.
    /// </summary>
    private static RegistryKey Hive(StartupIdentity id) => RegistryKey.OpenBaseKey(id.Scope == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, id.View == 32 ? RegistryView.Registry32 : RegistryView.Registry64);
    /// <summary>
    /// The file must sit directly in the per-user Startup folder, or in the common one for scope
    /// "all". For example, Startup\sub\a.lnk fails because its directory is sub. The check also
    /// refuses the file if that folder, any ancestor of it or the file itself is a reparse point.
    /// </summary>
    private void CheckFile(StartupIdentity id)
    {
        var allowed = startupPath(id.Scope == "all" ? Environment.SpecialFolder.CommonStartup : Environment.SpecialFolder.Startup);
        var full = Path.GetFullPath(id.Path);
        if (!(Path.GetDirectoryName(full) ?? "").Equals(allowed, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Plik musi należeć bezpośrednio do folderu Autostart.");
        for (var d = new DirectoryInfo(allowed); d is not null; d = d.Parent)
            if (d.Exists && d.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Autostart zawiera przekierowanie katalogu.");
        if (File.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Plik Autostart jest dowiązaniem.");
    }
    // Task path is passed Base64-encoded.
    private static string TaskPrelude(StartupIdentity id) => $"$s=New-Object -ComObject Schedule.Service;$s.Connect();$t=$s.GetFolder('\\').GetTask([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{Convert.ToBase64String(Encoding.UTF8.GetBytes(id.Path))}')));";
    /// <summary>
    /// Removes Settings/Enabled from the task XML before hashing, so enabling or disabling a task
    /// leaves its fingerprint unchanged; $f ends up as uppercase hex without dashes.
    /// </summary>
    private const string TaskFingerprint = "[xml]$x=$t.Xml;$n=$x.SelectSingleNode('/*[local-name()=\"Task\"]/*[local-name()=\"Settings\"]/*[local-name()=\"Enabled\"]');if($n){[void]$n.ParentNode.RemoveChild($n)};$h=[Security.Cryptography.SHA256]::Create();$f=([BitConverter]::ToString($h.ComputeHash([Text.Encoding]::UTF8.GetBytes($x.OuterXml)))).Replace('-','');";

    public StartupState Read(StartupIdentity id)
    {
        id.Validate();
        if (id.Type == "registry")
        {
            using var key = Hive(id);
            var raw = RegistryHiveHelper.ReadValue(key, id.Path, id.Name);
            // A registry fingerprint is the SHA-256 of the JSON-encoded raw value, and it is empty
            // when the value is absent.
            return new StartupState { Exists = raw.Exists, Enabled = raw.Exists, Registry = raw, Fingerprint = raw.Exists ? Hash(Encoding.UTF8.GetBytes(Json.Encode(raw))) : "" };
        }
        // Blocks synchronously on the script and decodes its compressed JSON output into a
        // StartupState.
        if (id.Type == "task") return Json.Decode<StartupState>(Maintenance.Script(TaskPrelude(id) + TaskFingerprint + "[pscustomobject]@{Exists=$true;Enabled=[bool]$t.Enabled;Fingerprint=$f}|ConvertTo-Json -Compress", 15, default).GetAwaiter().GetResult());
        // CheckFile runs before the existence check, so a path outside the Startup folder throws
        // even when no file is there.
        CheckFile(id); if (!File.Exists(id.Path)) return new StartupState();
        var info = new FileInfo(id.Path); if (info.Length > 1048576) throw new IOException("Wpis większy niż 1 MB jest tylko do odczytu.");
        var bytes = File.ReadAllBytes(id.Path);
        // The size is checked again after reading because the file can grow between the two calls.
        if (bytes.Length > 1048576) throw new IOException("Plik Autostart przekroczył 1 MB podczas odczytu.");
        return new StartupState { Exists = true, Enabled = true, Payload = Convert.ToBase64String(bytes), Fingerprint = Hash(bytes), Attributes = (int)info.Attributes, LastWriteUtc = info.LastWriteTimeUtc };
    }
    public void Write(StartupIdentity id, StartupState state)
    {
        id.Validate();
        // An absent state writes an empty RegistryState.
        if (id.Type == "registry") { using var key = Hive(id); RegistryHiveHelper.ValidateStructuralState(state.Registry); RegistryHiveHelper.WriteValue(key, id.Path, id.Name, state.Exists ? state.Registry : new RegistryState()); return; }
        if (id.Type == "task")
        {
            // The fingerprint must be exactly 64 hex digits; it is concatenated into the script
            // text, so only hex digits reach it.
            if (!state.Exists || state.Fingerprint.Length != 64 || state.Fingerprint.Any(c => !Uri.IsHexDigit(c)))
                throw new ArgumentException("Nieprawidłowy stan zadania.");
            // The script throws when the live fingerprint differs from the snapshot's, so a task
            // whose definition changed is not toggled.
            Maintenance.Script(TaskPrelude(id) + TaskFingerprint + "if($f -ne '" + state.Fingerprint + "'){throw 'Definicja zadania zostala zmieniona.'};$t.Enabled=$" + (state.Enabled ? "true" : "false"), 15, default).GetAwaiter().GetResult();
            return;
        }
        CheckFile(id);
        // The file is deleted only while its current fingerprint still matches the snapshot.
        if (!state.Exists) { if (File.Exists(id.Path)) { if (Read(id).Fingerprint != state.Fingerprint) throw new IOException("Plik został zmieniony; nie usunięto go."); File.Delete(id.Path); } return; }
        // The payload must decode to at most 1 MB and hash to the stored fingerprint.
        var data = Convert.FromBase64String(state.Payload); if (data.Length > 1048576 || Hash(data) != state.Fingerprint) throw new InvalidDataException("Uszkodzona kopia wpisu Autostart.");
        if (File.Exists(id.Path))
        {
            // An existing file with matching content is left in place, and only its timestamp and
            // attributes are restored below.
            if (Read(id).Fingerprint != state.Fingerprint) throw new IOException("Nie nadpisano istniejącego pliku Autostart.");
        }
        else
        {
            // CreateNew fails if the file appears in the meantime, and Flush(true) pushes the
            // bytes to disk before the metadata is set.
            using var stream = new FileStream(id.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None); stream.Write(data); stream.Flush(true);
        }
        // Restoring the timestamp and attributes lets Equivalent match the written file against
        // its snapshot.
        File.SetLastWriteTimeUtc(id.Path, state.LastWriteUtc); File.SetAttributes(id.Path, (FileAttributes)state.Attributes);
    }
    private sealed class TaskRow { public bool Enabled { get; set; } public string Path { get; set; } = ""; public string Name { get; set; } = ""; public string Command { get; set; } = ""; }
}

public sealed class StartupRegistrationTarget(string name, IUserRegistry? registry = null) : IChangeTarget
{
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// An empty or whitespace name, a name longer than 512 characters or one containing NUL throws
    /// during construction.
    /// </summary>
    private readonly string name = string.IsNullOrWhiteSpace(name) || name.Length > 512 || name.Contains('\0') ? throw new ArgumentException("Nieprawidłowa nazwa wpisu autostartu.") : name;
    private readonly IUserRegistry registry = registry ?? new NativeUserRegistry();
    public string Kind => "startup-run";
    public string Target => name;
    public string Title => "Autostart użytkownika: " + name;
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    /// <summary>
    /// Conflicts with startup-item identities for both the 32-bit and 64-bit views of the same HKCU
    /// Run value.
    /// </summary>
    public IEnumerable<(string Kind,string Target)> ConflictsWith => new[] { 32, 64 }.Select(v => ("startup-item", new StartupIdentity("registry", "HKCU", RunKey, name, v).Encode()))
        .Concat(name == "OptiControl" ? [("app-startup", name)] : Array.Empty<(string,string)>());
    public string Read() => Json.Encode(registry.ReadRaw(RunKey, name));
    /// <summary>
    /// The request may only remove the value, and the current value must pass the structural check
    /// before any write.
    /// </summary>
    public void Validate(string state) { if (Json.Decode<RegistryState>(state).Exists) throw new ArgumentException("Nowa operacja może tylko wyłączyć wpis Run. Włączenie wymaga cofnięcia zapisu z Historii."); RegistryHiveHelper.ValidateStructuralState(registry.ReadRaw(RunKey, name)); }
    public void Write(string state) => registry.WriteRaw(RunKey, name, Json.Decode<RegistryState>(state));
    public bool Equivalent(string a, string b) { var x = Json.Decode<RegistryState>(a); var y = Json.Decode<RegistryState>(b); return x.Exists == y.Exists && (!x.Exists || x.Kind == y.Kind && x.Data == y.Data); }
    /// <summary>
    /// For "\"C:\Program Files\App\a.exe\" /min", splitting on quotes and skipping the first empty
    /// piece gives the quoted path. For "C:\Tools\b.exe -x", the first space-separated token is
    /// used. A result that is relative or starts with \\ becomes empty.
    /// </summary>
    public static string ExecutablePath(string command)
    {
        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        var candidate = expanded.StartsWith('"') ? expanded.Split('"', StringSplitOptions.None).Skip(1).FirstOrDefault() ?? "" : expanded.Split(' ', 2)[0];
        return Path.IsPathFullyQualified(candidate) && !candidate.StartsWith(@"\\", StringComparison.Ordinal) ? candidate : "";
    }
    public static string Publisher(string command)
    {
        // Falls back to the same placeholder text when the path is empty, the file is missing,
        // CompanyName is null or any exception occurs.
        try { var path = ExecutablePath(command); return File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).CompanyName ?? "Nieustalony" : "Nieustalony"; } catch { return "Nieustalony"; }
    }
}
