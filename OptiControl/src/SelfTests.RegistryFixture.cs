using Microsoft.Win32;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// In-memory registry for the checks: keeps any type number and exact bytes (also ones the real
    /// API cannot write, e.g. type 69), keys and names case-insensitive, views not separated.
    /// </summary>
    internal sealed class FakeRegistryAccess : IRegistryAccess
    {
        readonly Dictionary<string, Dictionary<string, RegistryValueState>> keys = new(StringComparer.OrdinalIgnoreCase);

        public string BackingKey(RegistryHive hive, string? scope) => RegistrySubtreeReader.KeyName(hive, scope);

        public bool TryGetValue(string key, string name, RegistryViewPreference view, out RegistryValueState state)
        {
            lock (keys)
            {
                if (keys.TryGetValue(key, out var values) && values.TryGetValue(name, out var found)) { state = found with { Bytes = found.Bytes.ToArray() }; return true; }
                state = null!;
                return false;
            }
        }

        /// <summary>
        /// Applies all writes or none, and none at all when a value the baseline read has changed.
        /// </summary>
        public RegistryCommit TryTransact(RegistryBaseline baseline, IReadOnlyList<RegistryEntryWrite> writes, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            lock (keys)
            {
                if (!baseline.StillHolds(this)) return new(false, "Rejestr zmienił się od odczytu.");
                if (writes.Any(write => string.IsNullOrEmpty(write.Key) || write.Name is null)) return new(false, "Nieprawidłowy zapis rejestru.");
                foreach (var write in writes)
                {
                    if (write.Bytes is null) { if (keys.TryGetValue(write.Key, out var values)) values.Remove(write.Name); continue; }
                    if (!keys.TryGetValue(write.Key, out var target)) keys[write.Key] = target = new(StringComparer.OrdinalIgnoreCase);
                    target[write.Name] = new(write.RegistryType, write.Bytes.ToArray());
                }
                return new(true);
            }
        }
    }
}
