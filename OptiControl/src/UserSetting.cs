using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// One catalogued HKCU value (see UserSettingTarget.Settings): Key is the subkey, Value the value
/// name. DWORD settings use the numbers, REG_SZ settings the texts.
/// </summary>
public sealed record UserSetting(
    string Id,
    string Title,
    string Key,
    string Value,
    string Description,
    int OptimizedNumber,
    int NormalNumber,
    RegistryValueKind ValueKind,
    string OptimizedText,
    string NormalText,
    string Category,
    string Risk,
    string RestartNote)
{
    public RegistryState OptimizedState() => ValueKind == RegistryValueKind.DWord ? RegistryState.Dword(OptimizedNumber) : RegistryState.String(OptimizedText);
    public RegistryState NormalState() => ValueKind == RegistryValueKind.DWord ? RegistryState.Dword(NormalNumber) : RegistryState.String(NormalText);
    /// <summary>
    /// Optimized only with the catalogued kind and exactly the optimized data; a REG_SZ "0" does
    /// not count for a DWORD setting.
    /// </summary>
    public bool IsOptimized(RegistryState state)
    {
        var optimized = OptimizedState();
        return state.Exists && state.Kind == optimized.Kind && state.Data == optimized.Data;
    }
}
