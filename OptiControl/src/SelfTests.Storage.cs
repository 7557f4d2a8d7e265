/*
 * Routes the cleanup, BCD and debloat case names to their checks. The first two cleanup cases
 * build a TestRun on the folder and call an instance method, and the other two pass the folder to
 * static SelfTests helpers. Each BCD and debloat case constructs its own BcdAndDebloatFixture, so
 * fixture fields never carry over, although all cases share the one folder.
 */
namespace OptiControl;

// The cleanup, BCD and debloat cases of SelfTests.Run.cs, whose checks are written in SelfTests.ChangeManager,
// SelfTests.RegistryTargets and SelfTests.DebloatAndDisplay (class BcdAndDebloatFixture) under the names used there.
internal static partial class SelfTests
{
    static void CleanupPreviewSkipsRecentFiles(string directory) => new TestRun { directory = directory }.CleanupMovesOnlyOldPreviewedFilesAndRestoresThem();
    static void CleanupRefusesChangedSources(string directory) => new TestRun { directory = directory }.CleanupRejectsUnknownChangedAndOutsidePaths();
    /// <summary>
    /// These two need no TestRun instance: the helpers take the folder directly.
    /// </summary>
    static void CleanupUndoKeepsNewOriginal(string directory) => CleanupTestOld(directory);
    static void CleanupRecoversPlannedMove(string directory) => CleanupInterruptedRestoresPlannedMove(directory);

    /// <summary>
    /// The case names here differ from the fixture method names, so the case name is the only label
    /// a failure shows.
    /// </summary>
    static void BcdTickSettingsAndExport(string directory) => new BcdAndDebloatFixture { directory = directory }.jeb();
    static void DebloatCatalogFilters(string directory) => new BcdAndDebloatFixture { directory = directory }.jec();
    static void DebloatValidatesSelections(string directory) => new BcdAndDebloatFixture { directory = directory }.jed();
    static void DebloatJournalsPlanBeforeRemoval(string directory) => new BcdAndDebloatFixture { directory = directory }.jee();
    static void DebloatHandlesDebloatedSystem(string directory) => new BcdAndDebloatFixture { directory = directory }.jef();
    static void DebloatRestoresRemovedApps(string directory) => new BcdAndDebloatFixture { directory = directory }.jeg();
    static void DebloatRefusesWithoutJournal(string directory) => new BcdAndDebloatFixture { directory = directory }.jeh();
}
