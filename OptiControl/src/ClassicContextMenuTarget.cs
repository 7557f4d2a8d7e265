/*
 * Mirrors a CLSID key, its InprocServer32 subkey and that subkey's default value as a JSON
 * ClassicContextMenuState, and writes such a state back through an IUserRegistry. Validate and
 * Write both reject an InprocServer32 key without its CLSID parent. Write handles the child key
 * before the parent. Equivalent treats a key that holds foreign data as matching a desired absent
 * key.
 */
using System;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// HasForeignData is set only by Read; EnabledState and DisabledState leave it false.
/// </summary>
public sealed class ClassicContextMenuState
{
    public bool ClsidKeyPresent { get; set; }
    public bool InprocKeyPresent { get; set; }
    public RegistryState DefaultValue { get; set; } = new();
    public bool HasForeignData { get; set; }
}

public sealed class ClassicContextMenuTarget : IChangeTarget
{
    public const string ClsidKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
    /// <summary>
    /// InprocKey nests under ClsidKey, and Write relies on this when it handles the child before
    /// the parent.
    /// </summary>
    public const string InprocKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32";
    private readonly IUserRegistry registry;

    public ClassicContextMenuTarget() : this(new NativeUserRegistry()) { }
    public ClassicContextMenuTarget(IUserRegistry userRegistry) { registry = userRegistry; }

    public string Kind => "classic-context-menu";
    public string Target => "win11-context-menu";
    public string Title => "Klasyczne menu kontekstowe Windows 11 (CLSID InprocServer32)";
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    public static string EnabledState() => Json.Encode(new ClassicContextMenuState
    {
        ClsidKeyPresent = true,
        InprocKeyPresent = true,
        DefaultValue = RegistryState.String(string.Empty),
    });
    public static string DisabledState() => Json.Encode(new ClassicContextMenuState
    {
        ClsidKeyPresent = false,
        InprocKeyPresent = false,
        DefaultValue = new RegistryState { Exists = false },
    });

    public string Read()
    {
        var clsid = registry.SubKeyExists(ClsidKey);
        var inproc = registry.SubKeyExists(InprocKey);
        var value = registry.ReadRaw(InprocKey, string.Empty);
        // HasForeignData is true when either call reports true: one call is on InprocKey with the
        // empty value name, the other on ClsidKey with the InprocServer32 child name.
        var foreign = registry.HasForeignEntries(InprocKey, string.Empty, null) || registry.HasForeignEntries(ClsidKey, null, "InprocServer32");
        return Json.Encode(new ClassicContextMenuState
        {
            ClsidKeyPresent = clsid,
            InprocKeyPresent = inproc,
            DefaultValue = value,
            HasForeignData = foreign,
        });
    }

    public void Validate(string state)
    {
        var value = Json.Decode<ClassicContextMenuState>(state);
        if (value.InprocKeyPresent && !value.ClsidKeyPresent)
            throw new ArgumentException("Niespójny stan klucza CLSID menu kontekstowego.");
        RegistryHiveHelper.ValidateStructuralState(value.DefaultValue);
        // Only a desired state without InprocServer32 triggers this live check, so removing a key
        // that holds other entries is refused before Write runs.
        if (!value.InprocKeyPresent && registry.HasForeignEntries(InprocKey, string.Empty, null))
            throw new InvalidOperationException("Klucz InprocServer32 zawiera obce wartości. Nie usunięto klucza.");
    }

    public void Write(string state)
    {
        var value = Json.Decode<ClassicContextMenuState>(state);
        if (value.InprocKeyPresent && !value.ClsidKeyPresent)
            throw new ArgumentException("Niespójny stan klucza CLSID menu kontekstowego.");
        RegistryHiveHelper.ValidateStructuralState(value.DefaultValue);
        // The early return leaves ClsidKey as it is, and the check above guarantees that
        // ClsidKeyPresent is also true here.
        if (value.InprocKeyPresent)
        {
            registry.EnsureSubKeyExists(InprocKey);
            registry.WriteRaw(InprocKey, string.Empty, value.DefaultValue);
            return;
        }
        // The default value is removed first, so the key no longer holds that value when
        // TryDeleteEmptySubKey is called. ClsidKey is handled only after its child.
        registry.WriteRaw(InprocKey, string.Empty, new RegistryState { Exists = false });
        registry.TryDeleteEmptySubKey(InprocKey);
        if (value.ClsidKeyPresent)
        {
            registry.EnsureSubKeyExists(ClsidKey);
        }
        else
        {
            registry.TryDeleteEmptySubKey(ClsidKey);
        }
    }

    public bool Equivalent(string a, string b)
    {
        var left = Json.Decode<ClassicContextMenuState>(a);
        var right = Json.Decode<ClassicContextMenuState>(b);
        var defaultValue = left.DefaultValue.Exists == right.DefaultValue.Exists
            && (!left.DefaultValue.Exists || (left.DefaultValue.Kind == right.DefaultValue.Kind && string.Equals(left.DefaultValue.Data, right.DefaultValue.Data, StringComparison.Ordinal)));
        // A presence mismatch still counts as equivalent when the side wanting the key absent
        // meets a side with HasForeignData, e.g. a Read result with foreign entries against
        // DisabledState. The default value must still match: Exists must be equal and, if the
        // value is present, Kind and ordinal Data must match too.
        return defaultValue
            && (left.InprocKeyPresent == right.InprocKeyPresent || (!right.InprocKeyPresent && left.HasForeignData) || (!left.InprocKeyPresent && right.HasForeignData))
            && (left.ClsidKeyPresent == right.ClsidKeyPresent || (!right.ClsidKeyPresent && left.HasForeignData) || (!left.ClsidKeyPresent && right.HasForeignData));
    }
}
