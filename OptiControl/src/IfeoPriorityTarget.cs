/*
 * Manages the Image File Execution Options entries for one of two fixed executable names. It
 * handles whether the executable's key and its PerfOptions child exist, and the CpuPriorityClass
 * value inside PerfOptions. Read snapshots these as a JSON IfeoPriorityState through the injected
 * IMachineRegistry, and Validate, Write and Equivalent decode that same shape. The priority range
 * is checked in Validate only; Write repeats just the parent-key and structural checks.
 */
namespace OptiControl;

/// <summary>
/// Image File Execution Options PerfOptions for a fixed game executable name.
/// </summary>
public sealed class IfeoPriorityTarget : IChangeTarget
{
    /// <summary>
    /// Lookup ignores case, so an id differing only in letter case is accepted; the mapped
    /// executable name is what forms the registry path.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> SupportedExecutables =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["fivem-gtaprocess"] = "FiveM_GTAProcess.exe",
            ["fivem-exe"] = "FiveM.exe"
        };

    private readonly string id;
    private readonly string exeName;
    private readonly IMachineRegistry registry;

    public IfeoPriorityTarget(string targetId)
        : this(targetId, new NativeMachineRegistry())
    {
    }

    public IfeoPriorityTarget(string targetId, IMachineRegistry machineRegistry)
    {
        // Both constructors pass through here, so exeName is always one of the mapped names.
        if (!SupportedExecutables.TryGetValue(targetId, out var exe))
        {
            throw new ArgumentException("Nieobsługiwany cel IFEO: " + targetId);
        }

        id = targetId;
        exeName = exe;
        registry = machineRegistry;
    }

    /// <summary>
    /// PerfOptions is a child of the executable key, which is why desired states may not have
    /// PerfOptions without the executable key.
    /// </summary>
    private string ExeSubKey => "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\" + exeName;
    private string PerfSubKey => ExeSubKey + "\\PerfOptions";

    public string Kind => "ifeo-priority";
    public string Target => id;
    public string Title => "IFEO PerfOptions (" + exeName + ")";
    public bool RequiresAdmin => true;
    public bool HasEnded => false;

    /// <summary>
    /// Builds the JSON for an installed priority with both keys present, e.g. PriorityState(3) for
    /// the High class named in Validate's message.
    /// </summary>
    public static string PriorityState(int cpuPriorityClass)
    {
        return Json.Encode(new IfeoPriorityState
        {
            ExeKeyPresent = true,
            PerfOptionsKeyPresent = true,
            CpuPriorityClass = RegistryState.Dword(cpuPriorityClass)
        });
    }

    /// <summary>
    /// Builds the JSON for full removal; passed to Write, it clears the value, then tries
    /// PerfOptions, then the executable key.
    /// </summary>
    public static string AbsentState()
    {
        return Json.Encode(new IfeoPriorityState
        {
            ExeKeyPresent = false,
            PerfOptionsKeyPresent = false,
            CpuPriorityClass = new RegistryState { Exists = false }
        });
    }

    public string Read()
    {
        // HasForeignData is true if either HasForeignEntries check is true: on PerfOptions passing
        // CpuPriorityClass, or on the executable key passing PerfOptions. Equivalent uses it to
        // tolerate key-presence differences.
        return Json.Encode(new IfeoPriorityState
        {
            ExeKeyPresent = registry.SubKeyExists(ExeSubKey),
            PerfOptionsKeyPresent = registry.SubKeyExists(PerfSubKey),
            CpuPriorityClass = registry.Read(PerfSubKey, "CpuPriorityClass"),
            HasForeignData = registry.HasForeignEntries(PerfSubKey, "CpuPriorityClass", null)
                || registry.HasForeignEntries(ExeSubKey, null, "PerfOptions")
        });
    }

    public void Validate(string state)
    {
        var desired = Json.Decode<IfeoPriorityState>(state);
        if (desired.PerfOptionsKeyPresent && !desired.ExeKeyPresent)
        {
            throw new ArgumentException("Klucz PerfOptions wymaga obecności klucza nadrzędnego IFEO.");
        }

        if (desired.CpuPriorityClass.Exists)
        {
            // Only kind 4 (REG_DWORD, per the message) passes, and its data must decode as a JSON
            // int. For example, 3 passes and 4 throws.
            if (desired.CpuPriorityClass.Kind != 4)
            {
                throw new ArgumentException("Docelowe CpuPriorityClass w IFEO wymaga REG_DWORD.");
            }

            var priority = Json.Decode<int>(desired.CpuPriorityClass.Data);
            if (priority != 2
                && priority != 3
                && priority != 6)
            {
                throw new ArgumentException(
                    "Dozwolone klasy priorytetu IFEO to 2 (Normal), 6 (AboveNormal) lub 3 (High).");
            }
        }

        // The current value, not the desired one, goes through ValidateStructuralState here; Write
        // applies the same helper to the desired value.
        var current = Json.Decode<IfeoPriorityState>(Read());
        RegistryHiveHelper.ValidateStructuralState(current.CpuPriorityClass);
    }

    public void Write(string state)
    {
        var desired = Json.Decode<IfeoPriorityState>(state);
        if (desired.PerfOptionsKeyPresent && !desired.ExeKeyPresent)
        {
            throw new ArgumentException("Klucz PerfOptions wymaga obecności klucza nadrzędnego IFEO.");
        }

        RegistryHiveHelper.ValidateStructuralState(desired.CpuPriorityClass);

        // A wanted PerfOptions key returns early, so the executable-key branch below is skipped.
        if (desired.PerfOptionsKeyPresent)
        {
            registry.EnsureSubKeyExists(PerfSubKey);
            registry.Write(PerfSubKey, "CpuPriorityClass", desired.CpuPriorityClass);
            return;
        }

        // Removal runs innermost first: the value is cleared before PerfOptions, and PerfOptions
        // is handled before its parent key.
        registry.Write(PerfSubKey, "CpuPriorityClass", new RegistryState { Exists = false });
        registry.TryDeleteEmptySubKey(PerfSubKey);

        if (desired.ExeKeyPresent)
        {
            registry.EnsureSubKeyExists(ExeSubKey);
        }
        else
        {
            registry.TryDeleteEmptySubKey(ExeSubKey);
        }
    }

    public bool Equivalent(string a, string b)
    {
        var left = Json.Decode<IfeoPriorityState>(a);
        var right = Json.Decode<IfeoPriorityState>(b);
        // Value comparison is exact: existence, kind and ordinal data must all match, and data is
        // ignored when both sides lack the value.
        if (left.CpuPriorityClass.Exists != right.CpuPriorityClass.Exists) return false;
        if (left.CpuPriorityClass.Exists && (left.CpuPriorityClass.Kind != right.CpuPriorityClass.Kind
            || !string.Equals(left.CpuPriorityClass.Data, right.CpuPriorityClass.Data, StringComparison.Ordinal)))
        {
            return false;
        }

        // A differing presence flag still counts as equal when the side holding the key carries
        // foreign data. For example, left PerfOptions present with HasForeignData true against
        // right absent passes through the second clause.
        var perfEquivalent = left.PerfOptionsKeyPresent == right.PerfOptionsKeyPresent
            || (!right.PerfOptionsKeyPresent && left.HasForeignData)
            || (!left.PerfOptionsKeyPresent && right.HasForeignData);
        var exeEquivalent = left.ExeKeyPresent == right.ExeKeyPresent
            || (!right.ExeKeyPresent && left.HasForeignData)
            || (!left.ExeKeyPresent && right.HasForeignData);
        return perfEquivalent && exeEquivalent;
    }
}
