namespace OptiControl;

internal static partial class SelfTests
{
    // The crash cases of CrashDiagnosticTests. Most bodies live in SelfTests.GameSessions.cs and
    // SelfTests.CrashEvidence.cs under their own names; the ones in SelfTests.CrashEvidence.cs take no arguments and read
    // the clock and the run's folder from Clock and CrashDir.
    private static CrashFixtureClock Clock = new();
    private static string crashRoot = "";

    private static void CrashFixtureRun(string directory, CrashFixtureClock clock, Action check)
    {
        Clock = clock;
        crashRoot = directory;
        check();
    }

    private static string CrashDir(string name) => CrashTempDirectory(crashRoot, name);

    private static CrashReport Crash(CrashFixtureSource source, int days) => ReadCrashes(Clock, source, days);

    /// <summary>
    /// One allowed event of the log (41 for System, 1000 otherwise); the second argument is the
    /// event's RecordId, which the cases use to tell rows apart.
    /// </summary>
    private static CrashEventRow FixtureCrashEvent(string log, long? recordId, DateTimeOffset? time, string description) =>
        new(log, log == "System" ? 41 : 1000, "Fixture", time, recordId, description, false, false);
    private static CrashEventRow CrashEvent(string log, long? recordId, DateTimeOffset? time, string description) => FixtureCrashEvent(log, recordId, time, description);
    private static CrashEventRow Event(string log, long? recordId, DateTimeOffset? time, string description) => FixtureCrashEvent(log, recordId, time, description);

    private static void CrashSingleSnapshotWindowAndDayBoundaries(string directory, CrashFixtureClock clock) => CrashPeriodsShareOneTimeRead(clock);
    private static void CrashSourceFailuresPreserveOtherEvidence(string directory, CrashFixtureClock clock) => CrashSourceFailuresStayIndependent(clock);
    private static void CrashEmptyPartialAndUnavailableAreDistinct(string directory, CrashFixtureClock clock) => CrashReadStatesAreReported(clock);

    /// <summary>
    /// Both window edges are inclusive, one tick outside either edge is dropped, a duplicate
    /// RecordId is kept once, a foreign ID or log is dropped, and an event without a time is kept
    /// last. The merged list is newest first, then by log name, then by RecordId.
    /// </summary>
    private static void CrashEventWindowIdsDedupAndOrderAreExact(string directory, CrashFixtureClock clock)
    {
        CrashReport report = ReadCrashes(clock, new CrashFixtureSource { OnLog = CrashWindowRows });
        Require(report.Logs.Select(l => l.Log).SequenceEqual(["Application", "System"]) && report.Logs.All(ExpectedCrashOrder)
            && report.Logs.All(l => l.State == CrashReadState.Read && !l.LimitReached && l.Events.Count(MissingTimestamp) == 1
                && l.Events.All(e => e.Log == l.Log && CrashDiagnostics.Allowed(l.Log, e.Id))),
            "Event window, IDs or duplicates were not filtered exactly");
        Require(report.Events.Select(e => e.Log + ":" + e.RecordId).SequenceEqual(
            ["Application:2", "System:2", "Application:1", "System:1", "Application:5", "System:5"]),
            "Merged event order changed");
    }

    private static void CrashEventLimitAndDescriptionFlagsAreTruthful(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, CrashEventBoundsAndUnavailableMetadata);
    private static void CrashProviderAwareMeaningNeverInventsRootCause(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, CrashEvidenceMeaningIsCareful);
    private static void CrashDumpWindowTypeSizeDedupAndLimits(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, CrashDumpBoundsAndSafeOrdering);
    private static void CrashNormalizesOffsetsAndCopiesSourceResults(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, CrashReportIsImmutableAndUtc);
    private static void CrashJsonHasMetadataWithoutDuplicateEventArrays(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, CrashExportSchemaIsSelfDescribing);
    private static void CrashCancellationStopsBeforeAndBetweenSources(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, CrashCancellationStopsBeforeSourceReads);
    private static void CrashNativeQueryUsesFixedLocalSourcesAndWindow(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, NativeEvidenceQueryAndWindowContracts);
    private static void CrashNativeInventoryReadsOnlyTopLevelMetadata(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, DumpInventoryIsNonRecursiveNameOnly);
    private static void CrashNativeInventoryMissingDeniedAndLinkMetadata(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, DumpAccessStatesAreTypedAndLinksAreNotFollowed);
    private static void CrashNativeInventoryPreservesRaceAndScanLimit(string directory, CrashFixtureClock clock) => CrashFixtureRun(directory, clock, DumpChangedDuringScanIsNotComplete);
}
