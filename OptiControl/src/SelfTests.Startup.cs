namespace OptiControl;

internal static partial class SelfTests
{
    // The startup cases live in aey (SelfTests.StartupAndTransitions.cs); each run gets its own fixture on the
    // self-test directory.
    private static void StartupScopedSnapshotsRoundtripThroughJournal(string directory) => new aey { directory = directory }.jwy();
    private static void StartupTaskUndoRejectsChangedDefinitionAndProtectsMicrosoft(string directory) => new aey { directory = directory }.jwz();
    private static void StartupNativeFolderRestoresBytesMetadataAndRefusesForeignFile(string directory) => new aey { directory = directory }.jxa();
    private static void StartupNativeFolderEnforcesSnapshotSizeBoundary(string directory) => new aey { directory = directory }.jxb();
    private static void StartupInvalidIdentitiesAndNonAdminNeverWrite(string directory) => new aey { directory = directory }.jxc();
}
