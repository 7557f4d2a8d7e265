/*
 * Each startup case builds a new StartupFixture whose directory is the given self-test folder,
 * then runs one of its methods.
 */
namespace OptiControl;

internal static partial class SelfTests
{
    // The startup cases live in StartupFixture (SelfTests.StartupAndTransitions.cs); each run gets its own fixture on the
    // self-test directory.
    private static void StartupScopedSnapshotsRoundtripThroughJournal(string directory) => new StartupFixture { directory = directory }.jwy();
    /// <summary>
    /// All five cases write into the same folder, but none reuses a fixture object, so fields set
    /// by one case never reach the next.
    /// </summary>
    private static void StartupTaskUndoRejectsChangedDefinitionAndProtectsMicrosoft(string directory) => new StartupFixture { directory = directory }.jwz();
    private static void StartupNativeFolderRestoresBytesMetadataAndRefusesForeignFile(string directory) => new StartupFixture { directory = directory }.jxa();
    private static void StartupNativeFolderEnforcesSnapshotSizeBoundary(string directory) => new StartupFixture { directory = directory }.jxb();
    private static void StartupInvalidIdentitiesAndNonAdminNeverWrite(string directory) => new StartupFixture { directory = directory }.jxc();
}
