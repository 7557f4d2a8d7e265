/*
 * Routes each setting-transition case to one method on its own newly built fixture, so every case
 * shares the same signature: it takes a directory string and returns nothing.
 */
namespace OptiControl;

/// <summary>
/// The setting-transition cases of SettingTransitionTests; each one runs its check from SettingTransitionFixture
/// fixture (SelfTests.StartupAndTransitions.cs) against a fresh journal under directory.
/// </summary>
internal static partial class SelfTests
{
    /// <summary>
    /// The object initializer sets directory before any check method can run, and each call builds
    /// a new instance, so no fixture object is reused between cases.
    /// </summary>
    private static SettingTransitionFixture Transitions(string directory) => new() { directory = directory };
    /// <summary>
    /// None of these forwarders catches anything, so any exception from the fixture method reaches
    /// the caller unchanged.
    /// </summary>
    private static void TransitionCallbackAndValidationFailures(string directory) => Transitions(directory).jzo();
    private static void TransitionNoop(string directory) => Transitions(directory).jzp();
    private static void TransitionReplacementReloadAndFullRestore(string directory) => Transitions(directory).jzq();
    private static void TransitionHistoryUndo(string directory) => Transitions(directory).jzr();
    private static void TransitionFailedWriteRollback(string directory) => Transitions(directory).jzs();
    private static void TransitionUnconfirmedRollback(string directory) => Transitions(directory).jzt();
    private static void TransitionExternalChanges(string directory) => Transitions(directory).jzu();
    private static void TransitionProfileOwnership(string directory) => Transitions(directory).jzv();
    private static void TransitionRestoreBoundIdentity(string directory) => Transitions(directory).jzw();
    private static void TransitionRestorePreflight(string directory) => Transitions(directory).jzx();
    private static void TransitionAdminAndSaveFailures(string directory) => Transitions(directory).jzy();
    private static void TransitionRecheckBeforeWrite(string directory) => Transitions(directory).jzz();
    private static void TransitionEndedSessionRestore(string directory) => Transitions(directory).kaa();
}
