/*
 * In-memory registry double keyed by subkey and value name: reading an absent pair gives a
 * non-existing state, and writing a non-existing state deletes the entry.
 */
using Microsoft.Win32;

namespace OptiControl;

sealed class FakeGraphicsRegistry : GraphicsPreferenceTarget.IRegistry
{
    public Dictionary<(string, string), RegistryState> Values { get; } = [];
    public RegistryState Read(string subKey, string valueName) => Values.TryGetValue((subKey, valueName), out var state) ? state : new() { Exists = false };
    public void Write(string subKey, string valueName, RegistryState state)
    {
        if (state.Exists) Values[(subKey, valueName)] = state;
        else Values.Remove((subKey, valueName));
    }
}
