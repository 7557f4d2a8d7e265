/*
 * Binds system-level case names to their checks in three ways. Some build a fresh TestRun with the
 * folder and call one instance method. Others pass the folder to a static SelfTests helper, and
 * the rest make a fresh RegressionSuite per case. Session cases also receive a ProcessRow and a
 * plan Guid, which are copied onto the TestRun before the call, so the check works with the
 * background process row and session plan chosen by the caller. No object is reused between cases;
 * only the folder is shared.
 */
namespace OptiControl;

// The Run cases of SelfTests.Run.cs whose checks are written in SelfTests.ChangeManager, SelfTests.RegistryTargets and SelfTests.AdminTargets under the names
// used there: each case below runs that check against the self-test directory.
internal static partial class SelfTests
{
    /// <summary>
    /// Only directory is set here, so backgroundRow and sessionPlan keep their default values for
    /// these two checks.
    /// </summary>
    static void PortableProgramFolderIsNotTrusted(string directory) => new TestRun { directory = directory }.UserWritableDataCountsAsUnprotected();
    static void NativePriorityAndAffinityOnTestChild(string directory) => new TestRun { directory = directory }.NativePresetInvertsAndRestores();

    /// <summary>
    /// Every session case forwards the same three arguments unchanged. When the caller passes one
    /// row and one plan id to all of them, each session check works against that same background
    /// process row and plan.
    /// </summary>
    static void SessionRestoresPlanPriorityBackgroundAndTimer(string directory, ProcessRow backgroundRow, Guid sessionPlan) =>
        new TestRun { directory = directory, backgroundRow = backgroundRow, sessionPlan = sessionPlan }.GameSessionAppliesAndRestoresCompleteProfile();
    static void SessionPreservesEarlierTimer(string directory, ProcessRow backgroundRow, Guid sessionPlan) =>
        new TestRun { directory = directory, backgroundRow = backgroundRow, sessionPlan = sessionPlan }.GameSessionDoesNotReleaseBorrowedTimer();
    static void ProfileStartFailureRollsBack(string directory, ProcessRow backgroundRow, Guid sessionPlan) =>
        new TestRun { directory = directory, backgroundRow = backgroundRow, sessionPlan = sessionPlan }.GameSessionStartupFailureRollsBackKnownChanges();
    static void SessionRetainsRecoveryRecord(string directory, ProcessRow backgroundRow, Guid sessionPlan) =>
        new TestRun { directory = directory, backgroundRow = backgroundRow, sessionPlan = sessionPlan }.GameSessionStopDoesNotForgetUnknownState();
    static void SessionMonitorsPreselectedSettings(string directory, ProcessRow backgroundRow, Guid sessionPlan) =>
        new TestRun { directory = directory, backgroundRow = backgroundRow, sessionPlan = sessionPlan }.GameSessionHandlesAlreadyCurrentValues();
    static void SessionExcludesGameFromBackground(string directory, ProcessRow backgroundRow, Guid sessionPlan) =>
        new TestRun { directory = directory, backgroundRow = backgroundRow, sessionPlan = sessionPlan }.BackgroundCannotDemoteGameOrDuplicateName();
    static void EndedGameRejectedBeforeWrites(string directory, ProcessRow backgroundRow, Guid sessionPlan) =>
        new TestRun { directory = directory, backgroundRow = backgroundRow, sessionPlan = sessionPlan }.EndedGameStopsAtomicSession();

    /// <summary>
    /// The first two registry cases go through TestRun, and the rest forward the folder to static
    /// helpers. The helper names do not match the case names, so search by the helper when tracing
    /// a failure.
    /// </summary>
    static void RegistryUndoRestoresAbsence(string directory) => new TestRun { directory = directory }.RegistryTargetTreatsMissingValuesAsSemantic();
    static void RegistryUndoPreservesValueType(string directory) => new TestRun { directory = directory }.RegistryTargetRestoresOriginalValueKind();
    static void UserSettingsApplyAndRestore(string directory) => AllHkcuSettingsOwnedAndRollback(directory);
    static void ClassicContextMenuKeyTree(string directory) => OwnedClassicContextMenuCreatePrune(directory);
    static void ClassicContextMenuPreservesForeignData(string directory) => OwnedClassicContextMenuValueOnlyDelete(directory);
    static void IfeoPriorityPreservesForeignEntries(string directory) => IfeoOwnedPriorityCreateDeletePrune(directory);
    static void MouseCurvesRestorePriorCurve(string directory) => MouseCurveValidationAndDeclarativeUndo(directory);
    static void ProfileManagerRecordsChanges(string directory) => ProfilesApplyCaptureAndUndo(directory);
    static void ProfileManagerRoundTripsRegistryState(string directory) => ExactProfileCaptureApplyPreservesCustomValues(directory);
    static void ProfilePreflightRejectsLateErrors(string directory) => LateInvalidExactProfileDoesNotRoll(directory);
    static void ExactProfileRecreatesEmptyClsid(string directory) => CaptureProfileClassicContextOnlyCreatesParent(directory);
    static void MachineSettingsRequireAdmin(string directory) => MachineSettingsRequireAdminAndUndo(directory);
    static void MmcssAndIfeoCleanUpKeys(string directory) => MmcssAndIfeoRequireAdminAndUndo(directory);

    /// <summary>
    /// Each regression case builds its own RegressionSuite on the folder and runs one Run method.
    /// Several of those method names are plural, such as RunPriorValueRoundTripTests, and each
    /// still reports under the single case name given here.
    /// </summary>
    static void RestoreNonStandardRegistryState(string directory) => new RegressionSuite { directory = directory }.RunPriorValueRoundTripTests();
    static void ServiceTargetRestoresStartTypeAndStatus(string directory) => new RegressionSuite { directory = directory }.RunServiceRoundTripTest();
    static void ServiceControlApiStates(string directory) => new RegressionSuite { directory = directory }.RunServiceNativeTests();
    static void BcdAndNetshRestorePriorState(string directory) => new RegressionSuite { directory = directory }.RunBcdAndNetshRoundTripTest();
    static void NetshTcpOutputParsing(string directory) => new RegressionSuite { directory = directory }.RunNetshParsingAndRoundTripTests();
    static void RescueRestoreUndoesEverything(string directory) => new RegressionSuite { directory = directory }.RunRescueRestoreTest();
    static void RestorePointEnsuredDaily(string directory) => new RegressionSuite { directory = directory }.RunRestorePointTest();
}
