namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// The input-settings cases of InputSettingsTests. The preset, typed-original and key-presence
    /// checks are the three blocks of TestKeyboardResponse, so each of those names runs it in its
    /// own folder; the other cases come from the InputSettingsFixture (SelfTests.InputSettings.cs).
    /// </summary>
    private static class KeyboardResponseTests
    {
        static InputSettingsFixture Fixture(string directory) => new() { directory = directory };
        internal static void PresetValuesParseAndJournal(string directory) => TestKeyboardResponse(Path.Combine(directory, "keyboard-response-preset"));
        internal static void UndoTypedOriginalsAndMissingValues(string directory) => TestKeyboardResponse(Path.Combine(directory, "keyboard-response-originals"));
        internal static void UndoAbsentAndEmptyKeys(string directory) => TestKeyboardResponse(Path.Combine(directory, "keyboard-response-keys"));
        internal static void ForeignDataAndConflict(string directory) => Fixture(directory).jpb();
        internal static void PartialApplyFailureRollsBack(string directory) => Fixture(directory).jpc();
        internal static void FailedRollbackRemainsRecoverable(string directory) => Fixture(directory).jpd();
        internal static void InvalidPayloadsDoNotWrite(string directory) => Fixture(directory).jpe();
        internal static void AccessibilityConflictBothOrders(string directory) => Fixture(directory).jpf();
        /// <summary>Passed to Test without the run's folder, so it journals in a fresh temp folder.</summary>
        internal static void CatalogRequiresExpectedRegistryKind()
            => Fixture(Path.Combine(Path.GetTempPath(), "optictl-input-" + Guid.NewGuid().ToString("N"))).jpg();
        internal static void MousePresetConflicts(string directory) => Fixture(directory).jph();
        internal static void GamerProfileInputPayload(string directory) => Fixture(directory).jpi();
        internal static void GamerProfileOverlapDoesNotWrite(string directory) => Fixture(directory).jpj();
    }

    private sealed partial class InputSettingsFixture
    {
        public string directory = null!;

        /// <summary>
        /// Item1 is the fake registry, Item2 the keyboard-response target over it, Item3 the journal
        /// in its own folder and Item4 a non-admin manager that resolves every record to Item2.
        /// </summary>
        internal (FakeRegistry, KeyboardResponseTarget, ChangeStore, ChangeManager) jox(string name)
        {
            var registry = new FakeRegistry();
            var target = new KeyboardResponseTarget(registry);
            var store = new ChangeStore(Path.Combine(directory, name));
            return (registry, target, store, new ChangeManager(store, () => false, _ => target, null));
        }
    }
}
