using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// PreferFast64 reads the 64-bit view where Windows has one (no WOW64 redirection); Default is the
/// process's own view.
/// </summary>
public enum RegistryViewPreference { Default, PreferFast64 }

/// <summary>
/// One raw value: the REG_* type number (any number, also ones RegistryValueKind does not name) and
/// its exact bytes.
/// </summary>
public sealed record RegistryValueState(int RegistryType, byte[] Bytes);

/// <summary>
/// Sets a raw value under a full key name (see RegistrySubtreeReader.KeyName); null Bytes deletes the
/// value, so a restore can bring back an absence.
/// </summary>
public sealed record RegistryEntryWrite(string Key, string Name, int RegistryType, byte[]? Bytes);

public sealed record RegistryCommit(bool Committed, string Error = "");

/// <summary>
/// A value as a reader saw it; a null State means the value was absent.
/// </summary>
public sealed record RegistryObservation(string Key, string Name, RegistryViewPreference View, RegistryValueState? State);

/// <summary>
/// Everything a reader saw. A transaction commits only while every observed value is still the same
/// (type and bytes, or still absent), so writes never land on a state the caller did not read.
/// </summary>
public sealed record RegistryBaseline(IReadOnlyList<RegistryObservation> Reads)
{
    public bool StillHolds(IRegistryAccess access) => Reads.All(read =>
        access.TryGetValue(read.Key, read.Name, read.View, out var now)
            ? read.State is { } was && was.RegistryType == now.RegistryType && was.Bytes.SequenceEqual(now.Bytes)
            : read.State is null);
}

/// <summary>
/// Raw registry values addressed by full key name, written only in all-or-nothing transactions.
/// </summary>
public interface IRegistryAccess
{
    bool TryGetValue(string key, string name, RegistryViewPreference view, out RegistryValueState state);
    RegistryCommit TryTransact(RegistryBaseline baseline, IReadOnlyList<RegistryEntryWrite> writes, CancellationToken token);
}

/// <summary>
/// Reads raw values below one key of a hive (Root, or the hive itself) and records each read, so the
/// BaselineToken can guard a later transaction against changes made meanwhile.
/// </summary>
public sealed class RegistrySubtreeReader(IRegistryAccess access, RegistryHive hive, string? root = null,
    RegistryViewPreference view = RegistryViewPreference.Default)
{
    readonly List<RegistryObservation> reads = [];

    public RegistryBaseline BaselineToken { get { lock (reads) return new(reads.ToArray()); } }

    /// <summary>
    /// Scope is a subkey path below Root; null reads from Root itself.
    /// </summary>
    public bool TryRead(string? scope, string name, out RegistryValueState state)
    {
        var key = KeyName(hive, string.IsNullOrEmpty(scope) ? root : string.IsNullOrEmpty(root) ? scope : root!.TrimEnd('\\') + "\\" + scope!.TrimStart('\\'));
        var found = access.TryGetValue(key, name, view, out state);
        lock (reads) reads.Add(new(key, name, view, found ? state : null));
        return found;
    }

    /// <summary>
    /// Full key name as Windows spells it, e.g. HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet.
    /// </summary>
    public static string KeyName(RegistryHive hive, string? path) => (hive switch
    {
        RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
        RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
        RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
        RegistryHive.Users => "HKEY_USERS",
        RegistryHive.CurrentConfig => "HKEY_CURRENT_CONFIG",
        RegistryHive.PerformanceData => "HKEY_PERFORMANCE_DATA",
        _ => throw new ArgumentOutOfRangeException(nameof(hive), "Nieznana gałąź rejestru."),
    }) + (string.IsNullOrEmpty(path) ? "" : "\\" + path!.Trim('\\'));
}
