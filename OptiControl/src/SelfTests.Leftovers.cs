/*
 * Maps each leftover test case name to the check that runs it. The first ten cases build a new
 * LeftoverScanFixture on the run's folder and call one of its methods. The later cases pass the
 * folder to shared SelfTests helpers. The two cases without a folder parameter either work in a
 * fresh temp path from Scratch or take no path at all. Analyze and cck both return Preview(f,
 * path) unchanged, so the default preview and the fixture's preview cannot drift apart.
 */
namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// The leftover cases of LeftoverTests: the overview and preview checks come from LeftoverScanFixture
    /// fixture (SelfTestsOptimization.cs), the quarantine and restore checks from SelfTests.QuarantineAndFirmware.cs.
    /// </summary>
    private static class LeftoverSelfTests
    {
        /// <summary>
        /// A new fixture per call, so the only thing the cases share is the folder path, not any
        /// fixture field.
        /// </summary>
        static LeftoverScanFixture Fixture(string directory) => new() { directory = directory };
        /// <summary>
        /// Guid format "N" is 32 hex digits without dashes, so each call yields a distinct path
        /// under the temp folder; Path.Combine only builds the string and creates nothing on disk.
        /// </summary>
        static string Scratch() => Path.Combine(Path.GetTempPath(), "optictl-leftovers-" + Guid.NewGuid().ToString("N"));
        internal static void OverviewReadOnlyIndependent(string directory) => Fixture(directory).jqe();
        internal static void ProtectedPathsAreIneligible(string directory) => Fixture(directory).jqf();
        internal static void HintsAloneAreNotActionable(string directory) => Fixture(directory).jqg();
        internal static void ThreeWaySupportedErrorTaxonomy(string directory) => Fixture(directory).jqh();
        internal static void PreviewAgeAndSizeContract(string directory) => Fixture(directory).jqi();
        internal static void FileChangesMakePreviewIncomplete(string directory) => Fixture(directory).jqj();
        internal static void OverviewLimitIsTruthful(string directory) => Fixture(directory).jqk();
        internal static void PreviewFileLimitContract(string directory) => Fixture(directory).jql();
        internal static void PreviewDirectoryAndDepthLimitsBlockAction(string directory) => Fixture(directory).jqm();
        internal static void CancellationBeforeAndDuringMetadataReads(string directory) => Fixture(directory).jqn();
        internal static void RecentOverrideIsExplicit(string directory) => LeftoverOverride(directory);
        // LeftoverRevalidation covers both the one-pass file recheck and the program-match and
        // forged-scope recheck.
        internal static void QuarantineOnePassRecheckStopsBeforeWrite(string directory) => LeftoverRevalidation(directory);
        /// <summary>
        /// This is the same full LeftoverRevalidation run as the case above, not a separate part of
        /// it.
        /// </summary>
        internal static void ProgramMatchAndScopeRecheck(string directory) => LeftoverRevalidation(directory);
        internal static void RealQuarantineHistoryRestoreAndPurge(string directory) => LeftoverMoveRestorePurge(directory);
        internal static void RestoreValidatesDestination(string directory) => LeftoverPathContainment(directory);
        internal static void LockedSkippedAndPlannedRecovery(string directory) => LeftoverInterruptedRecovery(directory);
        internal static void AtomicManifestFailureKeepsPrevious(string directory) => LeftoverAtomicManifest(directory);
        /// <summary>
        /// Each call gets a new Scratch path, so this case never sees files left by the run's
        /// folder or by earlier calls.
        /// </summary>
        internal static void PlannedWithoutBackupIsMissing() => LeftoverPreparedManifest(Scratch());
        internal static void AtomicManifestReplaceRetriesTransientErrors() => ManifestReplaceRetries();
    }

    /// <summary>The default preview: recent files are not included.</summary>
    private static LeftoverPreview Analyze(LeftoverFixture f, string path) => Preview(f, path);

    private sealed partial class LeftoverScanFixture
    {
        /// <summary>
        /// A plain pass-through to Preview, the same call Analyze makes, so fixture checks get
        /// exactly the default preview.
        /// </summary>
        internal LeftoverPreview cck(LeftoverFixture f, string path) => Preview(f, path);
    }
}
