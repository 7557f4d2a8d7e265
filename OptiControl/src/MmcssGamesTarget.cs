/*
 * Manages three values under one fixed registry subkey (GPU Priority, Priority and Scheduling
 * Category) as a single JSON-encoded MmcssGamesState passed through IMachineRegistry. Read gathers
 * all three values. Validate checks each present value's kind and range, then checks the structure
 * of the live values. Write checks the structure of the proposed values and writes them one after
 * another. Two static builders supply preset states, and Equivalent compares the three fields
 * pairwise.
 */
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// The JSON shape shared by Read, the presets, Validate, Write and Equivalent. Each property starts
/// as a new RegistryState instead of null.
/// </summary>
public sealed class MmcssGamesState
{
    public RegistryState GpuPriority { get; set; } = new RegistryState();
    public RegistryState Priority { get; set; } = new RegistryState();
    public RegistryState SchedulingCategory { get; set; } = new RegistryState();
}

public sealed class MmcssGamesTarget : IChangeTarget
{
    /// <summary>
    /// All three value names are read and written under this one subkey.
    /// </summary>
    public const string GamesSubKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";

    private readonly IMachineRegistry registry;

    public MmcssGamesTarget()
        : this(new NativeMachineRegistry())
    {
    }

    public MmcssGamesTarget(IMachineRegistry machineRegistry)
    {
        registry = machineRegistry;
    }

    public string Kind => "mmcss-games";

    public string Target => "tasks-games";

    public string Title => "Profil MMCSS Tasks\\Games (Priority & Scheduling Category)";

    public bool RequiresAdmin => true;

    public bool HasEnded => false;

    /// <summary>
    /// Differs from DefaultWindowsState only in Priority (6 against 2) and Scheduling Category
    /// (High against Medium). GPU Priority is 8 in both, and both presets fall within Validate's
    /// ranges.
    /// </summary>
    public static string OptimizedState() => Json.Encode(new MmcssGamesState
    {
        GpuPriority = RegistryState.Dword(8),
        Priority = RegistryState.Dword(6),
        SchedulingCategory = RegistryState.String("High")
    });

    public static string DefaultWindowsState() => Json.Encode(new MmcssGamesState
    {
        GpuPriority = RegistryState.Dword(8),
        Priority = RegistryState.Dword(2),
        SchedulingCategory = RegistryState.String("Medium")
    });

    public string Read() => Json.Encode(new MmcssGamesState
    {
        GpuPriority = registry.Read(GamesSubKey, "GPU Priority"),
        Priority = registry.Read(GamesSubKey, "Priority"),
        SchedulingCategory = registry.Read(GamesSubKey, "Scheduling Category")
    });

    /// <summary>
    /// Each field is checked only when it exists, so an absent field means the value should be
    /// removed. Kind is checked first and range second, and the first failure throws.
    /// </summary>
    public void Validate(string state)
    {
        var parsed = Json.Decode<MmcssGamesState>(state);
        if (parsed.GpuPriority.Exists)
        {
            if (parsed.GpuPriority.Kind != (int)RegistryValueKind.DWord)
            {
                throw new ArgumentException("GPU Priority wymaga REG_DWORD.");
            }
            var gpuPriority = Json.Decode<int>(parsed.GpuPriority.Data);
            // Accepted range is 1 to 31 inclusive; for example, 0 or 32 throws.
            if (gpuPriority < 1 || gpuPriority > 31)
            {
                throw new ArgumentException("GPU Priority w MMCSS musi mieścić się w przedziale 1–31.");
            }
        }

        if (parsed.Priority.Exists)
        {
            if (parsed.Priority.Kind != (int)RegistryValueKind.DWord)
            {
                throw new ArgumentException("Priority wymaga REG_DWORD.");
            }
            var priority = Json.Decode<int>(parsed.Priority.Data);
            // Accepted range is 1 to 8 inclusive; the optimized preset's 6 passes.
            if (priority < 1 || priority > 8)
            {
                throw new ArgumentException("Priority w MMCSS musi mieścić się w przedziale 1–8.");
            }
        }

        if (parsed.SchedulingCategory.Exists)
        {
            if (parsed.SchedulingCategory.Kind != (int)RegistryValueKind.String)
            {
                throw new ArgumentException("Scheduling Category wymaga REG_SZ.");
            }
            // String data is stored as JSON text and decoded back to a plain string before
            // comparison.
            var category = Json.Decode<string>(parsed.SchedulingCategory.Data);
            // The comparison is exact and case-sensitive, so "high" is refused while "High"
            // passes.
            if (category != "Low" && category != "Medium" && category != "High")
            {
                throw new ArgumentException("Scheduling Category wymaga Low, Medium lub High.");
            }
        }

        // The live values are taken through Read, which encodes them, and then decoded again. All
        // three must pass the structural check even if the proposed state leaves some of them
        // absent.
        var current = Json.Decode<MmcssGamesState>(Read());
        RegistryHiveHelper.ValidateStructuralState(current.GpuPriority);
        RegistryHiveHelper.ValidateStructuralState(current.Priority);
        RegistryHiveHelper.ValidateStructuralState(current.SchedulingCategory);
    }

    /// <summary>
    /// The three writes are separate calls. If a later one throws, the values already written stay
    /// in place.
    /// </summary>
    public void Write(string state)
    {
        var parsed = Json.Decode<MmcssGamesState>(state);
        RegistryHiveHelper.ValidateStructuralState(parsed.GpuPriority);
        RegistryHiveHelper.ValidateStructuralState(parsed.Priority);
        RegistryHiveHelper.ValidateStructuralState(parsed.SchedulingCategory);

        registry.Write(GamesSubKey, "GPU Priority", parsed.GpuPriority);
        registry.Write(GamesSubKey, "Priority", parsed.Priority);
        registry.Write(GamesSubKey, "Scheduling Category", parsed.SchedulingCategory);
    }

    public bool Equivalent(string a, string b)
    {
        var left = Json.Decode<MmcssGamesState>(a);
        var right = Json.Decode<MmcssGamesState>(b);
        return Same(left.GpuPriority, right.GpuPriority)
            && Same(left.Priority, right.Priority)
            && Same(left.SchedulingCategory, right.SchedulingCategory);
    }

    /// <summary>
    /// Applies the same equality rule as MachineSettingTarget.Equivalent to one value: absent
    /// equals absent, and present values need the same kind and ordinally identical Data text.
    /// </summary>
    private static bool Same(RegistryState a, RegistryState b)
    {
        return a.Exists == b.Exists && (!a.Exists || (a.Kind == b.Kind && string.Equals(a.Data, b.Data, StringComparison.Ordinal)));
    }
}
