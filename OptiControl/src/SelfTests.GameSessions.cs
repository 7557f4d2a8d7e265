/*
 * Self-tests that drive the game-session, FPS comparison, per-game profile, rollback and
 * crash-diagnostics code through injected fakes, then check results with Require and MustFail.
 * Samplers, clocks and sources are lambdas that read local variables, so a test moves time or CPU
 * totals by reassigning those variables between calls. The wizard tests run Configure, then
 * Reconcile, then Stop against a WizardFixture, and judge each step by the fixture's stored change
 * records and target values. The crash helpers share a caller-supplied clock so that its read
 * count can be compared across calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// The reporter reads process CPU totals and the clock only through the lambdas given here, so
    /// reassigning clock or an entry in cpu changes what the next Begin, Sample or End sees.
    /// </summary>
    public static void GameSessionReportCapturesAndPersistsExactly()
    {
        DateTime clock = new DateTime(2026, 1, 1, 20, 0, 0, DateTimeKind.Utc);
        Dictionary<int, (string Name, double Cpu)> cpu = new()
        {
            [1] = ("cs2", 0), [2] = ("MsMpEng", 0), [3] = ("chrome", 0),
            [4] = ("notepad", 0), [5] = ("Idle", 0),
        };
        GameSessionReporter reporter = new(
            () => cpu.Select(p => new ProcessSample(p.Key, p.Value.Name,
                TimeSpan.FromSeconds(p.Value.Cpu), 0)).ToList(),
            () => 12.5, () => clock, 8);
        // Begin is given CPU totals of zero, so the later totals are the whole amounts used during
        // the session.
        reporter.Begin(WizardGame(1, 100, "cs2"));
        Require(reporter.Active, "Session not started");

        // Ten minutes of play: the game takes 20 CPU-minutes and a background
        // scanner 4. Also a process that starts in the middle of the game and
        // must not enter.
        clock = clock.AddMinutes(10);
        cpu[1] = ("cs2", 20 * 60);
        cpu[2] = ("MsMpEng", 4 * 60);
        cpu[3] = ("chrome", 96);
        cpu[4] = ("notepad", 1);
        cpu[5] = ("Idle", 3000);
        cpu[6] = ("TiWorker", 48);
        // Process 6 first appears in this sample, so its 48 seconds are its starting reading and
        // not time used during the session.
        reporter.Sample();
        // Ending with an id that is not the game's must return null and leave the session running.
        Require(reporter.End(999) is null && reporter.Active,
            "Another process closing must not end the session");

        GameSessionReport? report = reporter.End(1);
        // With 8 passed as the last argument, ten minutes give 10 × 8 = 80 CPU-minutes of
        // capacity, so the game's 20 CPU-minutes give 20 / 80 = 25%.
        bool shareOk = report is not null && !reporter.Active
            && Math.Abs(report!.GameCpuPercent - 25) < 0.01;
        Require(shareOk, "Game share wrong: " + report?.GameCpuPercent);
        // MsMpEng's 4 CPU-minutes give 4 / 80 = 5% and must rank first among consumers; notepad's
        // single second and the Idle entry must not be listed.
        Require(report!.Consumers[0].Name == "MsMpEng"
            && Math.Abs(report.Consumers[0].CpuPercent - 5) < 0.01
            && report.Consumers.All(c => c.Name != "Idle" && c.Name != "notepad"),
            "Background consumers wrong");
        // The hints are matched by substrings, one for the scanner and one for the browser, and
        // the peak memory must equal the 12.5 returned by the memory lambda.
        Require(report.Hints.Any(h => h.Contains("Defender"))
            && report.Hints.Any(h => h.Contains("Przegl\u0105darka"))
            && report.PeakMemoryGb == 12.5, "Hints missing");
        Require(report.Consumers.All(c => c.Name != "TiWorker"),
            "A process started during the game counts from its first reading");

        string directory = TempDirectory("reports");
        // Save and Latest must round-trip the report through the directory; the consumer count is
        // used as the check.
        GameSessionReport.Save(directory, report);
        Require(GameSessionReport.Latest(directory)?.Consumers.Count
            == report.Consumers.Count, "Report not saved");

        // The cpu totals are already large at this point, but Begin and End run at the same clock
        // value, so the session has zero length and must produce no report.
        GameSessionReporter quick = new(
            () => cpu.Select(p => new ProcessSample(p.Key, p.Value.Name,
                TimeSpan.FromSeconds(p.Value.Cpu), 0)).ToList(),
            () => 1.0, () => clock, 8);
        quick.Begin(WizardGame(1, 100, "cs2"));
        Require(quick.End(1) is null,
            "Very short sessions are not reported");
    }

    public static void FpsComparisonNeedsTwoMeasuredRuns()
    {
        string directory = TempDirectory("");
        // The session starts in the measuring-before phase, so the next finished capture of any
        // game becomes the before run and sets the process.
        FpsBeforeAfter session = new() { Phase = "measuring-before" };

        // The arguments appear to give the process, a time offset, the average FPS and the low
        // FPS, which is what the 10% and 25% checks below depend on.
        FpsResult before = Fps("cs2", 0, 200, 120);
        FpsResult other = Fps("rocketleague", 5, 300, 200);
        FpsResult after = Fps("cs2", 10, 220, 150);

        Require(session.OnCaptureCompleted(before)
            && session.Phase == "before-done"
            && session.Process == "cs2",
            "Before run not recorded");
        // Saving and loading here checks that the phase and the before timestamp survive a
        // restart.
        session.Save(directory);
        session = FpsBeforeAfter.Load(directory);
        Require(session.Phase == "before-done"
            && session.BeforeUtc == before.Utc,
            "State lost after restart");

        session.Phase = "measuring-after";
        // While measuring after, a capture from a different process must return false and leave
        // the phase unchanged.
        Require(!session.OnCaptureCompleted(other)
            && session.Phase == "measuring-after",
            "A run of another game must not count as 'after'");
        Require(session.OnCaptureCompleted(after)
            && session.Phase == "done",
            "After run not recorded");

        // The runs are passed out of order and include another game, so Compare must pick the runs
        // by process and stored timestamps: average 220 / 200 is +10%, low 150 / 120 is +25%.
        FpsComparison? result = session.Compare(new[] { after, other, before });
        Require(result is not null
            && Math.Abs(result!.AveragePercent - 10) < 0.01
            && Math.Abs(result.LowPercent - 25) < 0.01, "Comparison wrong");

        // Only the after run is supplied, so the before timestamp matches nothing and the
        // comparison must be null.
        Require(new FpsBeforeAfter
        {
            Phase = "done", Process = "cs2",
            BeforeUtc = before.Utc, AfterUtc = after.Utc,
        }.Compare(new[] { after }) is null, "Missing run must give no comparison");
    }

    public static void ActiveGameChangesUseTheGameIdentity()
    {
        WizardFixture fixture = new(TempDirectory("game-profiles"));
        WizardGameSessions session = new(fixture.Manager, fixture.Context);
        WizardModuleSettings config = new();
        config.Selected.UnionWith(["auto-games", "timer", "background-priority"]);
        config.BackgroundProcesses.Add("discord");
        // The comparer ignores case, so the lookup after the store round-trip also depends on Load
        // keeping case-insensitive keys.
        Dictionary<string, GameProfile> profiles = new(
            StringComparer.OrdinalIgnoreCase)
        {
            ["cs2"] = new GameProfile
            {
                Priority = 128,
                CpuMask = 0xfUL, Timer = false, Background = false,
            },
        };
        session.Profiles = () => profiles;
        List<ProcessRow> background = [new ProcessRow
        {
            Id = 50, StartedUtcTicks = 100, Name = "discord",
        }];
        session.Background = () => background; session.Configure(config);
        DetectedGame game = WizardGame(60, 100, "cs2");
        DetectedGame other = WizardGame(61, 100, "rocketleague");

        // cs2 has its own profile, so its priority and mask come from the profile, and the
        // profile's Timer and Background flags of false must leave no pending timer lease or
        // background change.
        session.Reconcile([game]);
        Require(fixture.Get("priority", game.Identity).Value
            == Json.Encode(128)
            && fixture.Get("affinity", game.Identity).Value
            == Json.Encode(15UL), "Game profile priority / cores not applied");
        Require(!fixture.Store.Records.Any(r => r.Pending
                && r.Kind == "timer-lease")
            && !fixture.Store.Records.Any(r => r.Pending
                && r.Target == background[0].Identity),
            "Game profile must turn the timer and background slowdown off");
        // rocketleague has no profile, so adding it must apply the default settings: its own
        // priority, a pending timer lease, and the background program's priority, even though cs2
        // is still running.
        session.Reconcile([game, other]);
        Require(fixture.Get("priority", other.Identity).Value
            == Json.Encode(32768)
            && fixture.Store.Records.Any(r => r.Pending
                && r.Kind == "timer-lease")
            && fixture.Get("priority", background[0].Identity).Value
            == Json.Encode(16384),
            "A game without its own profile must use the Premium profile");
        // Stop must restore every change it made, leaving no pending record.
        session.Stop();
        Require(!fixture.Store.Records.Any(r => r.Pending),
            "Stop must restore everything");

        // Per-game profiles persist and survive a restart.
        string profileDirectory = TempDirectory("game-profile-store");
        GameProfileStore.Save(profileDirectory, profiles);
        // "CS2.exe" becomes "CS2", which finds the "cs2" entry only if the loaded dictionary
        // ignores case.
        Require(GameProfileStore.Load(profileDirectory)
            .TryGetValue("CS2.exe".Replace(".exe", ""), out GameProfile? saved)
            && saved.Priority == 128
            && saved.Timer == false,
            "Game profiles not saved and loaded");
        // A priority of 256 must make Save throw, so invalid values are not written.
        MustFail(() => GameProfileStore.Save(profileDirectory,
            new Dictionary<string, GameProfile>
            {
                ["x"] = new() { Priority = 256 },
            }));
    }

    public static void BackgroundCoresUseTheFullscreenDetector()
    {
        WizardFixture fixture = new(TempDirectory("bg-cores"));
        WizardGameSessions session = new(fixture.Manager, fixture.Context);
        WizardModuleSettings config = new();
        // auto-games is not selected, so only a game flagged as full-screen can start a session.
        config.Selected.UnionWith(["fullscreen-games", "background-cores"]);
        config.BackgroundMask = 0xc0UL;
        config.BackgroundProcesses.Add("discord");
        List<ProcessRow> background = [new ProcessRow
        {
            Id = 30, StartedUtcTicks = 100, Name = "discord",
        }];
        // An empty result from Inspect means full-screen detection is accepted as the detector
        // that background-cores needs.
        Require(WizardPrerequisites.Inspect("pro", config, true).Count == 0,
            "Full-screen detection must count as a session detector");
        session.Background = () => background; session.Configure(config);
        // FullscreenGames.Enabled is static, so Configure changes global state, which Stop must
        // switch off again.
        Require(FullscreenGames.Enabled, "Full-screen detection not switched on");
        DetectedGame fullscreen = WizardGame(40, 100, "cs2");
        DetectedGame unknown = WizardGame(41, 100, "unknowngame");
        unknown.Fullscreen = true;

        // cs2 is not flagged full-screen, so only unknowngame should become active.
        session.Reconcile([fullscreen, unknown]);
        Require(session.ActiveIdentities.Count == 1
            && session.ActiveIdentities.Contains(unknown.Identity),
            "Only the full-screen game should start a session without auto-games");
        // 0xc0 is the BackgroundMask set above; a pending priority record for discord would mean
        // background-priority was applied although it was not selected.
        Require(fixture.Get("affinity", background[0].Identity).Value
            == Json.Encode(0xc0UL)
            && !fixture.Store.Records.Any(r => r.Pending
                && r.Kind == "priority"
                && r.Target == background[0].Identity),
            "Background program not moved to chosen cores (or priority changed without being selected)");
        // Reconciling the same list again must not report any change.
        Require(!session.NeedsReconcile([fullscreen, unknown]),
            "Stable session should not reconcile again");

        session.Stop();
        Require(!fixture.Store.Records.Any(r => r.Pending)
            && !FullscreenGames.Enabled,
            "Stop must restore cores and turn detection off");

        // The missing prerequisite is named.
        WizardModuleSettings missing = new();
        // background-cores is selected without a BackgroundMask, and Inspect must name it as the
        // missing prerequisite.
        missing.Selected.UnionWith(["auto-games", "background-cores"]);
        Require(WizardPrerequisites.Inspect("pro", missing, true)
            .Any(i => i.Id == "background-cores"),
            "Missing background cores not reported");
    }

    public static void FailedGameSessionStartLeavesNoPreference()
    {
        WizardFixture fixture = new(TempDirectory("session-fail"));
        WizardGameSessions session = new(fixture.Manager, fixture.Context);
        WizardModuleSettings config = new();
        // timer alone must fail Configure, and adding cpu-affinity without a CpuMask must fail
        // again; setting the mask lets the third call succeed.
        config.Selected.Add("timer");
        MustFail(() => session.Configure(config));
        config.Selected.Add("auto-games");
        config.Selected.Add("cpu-affinity");
        MustFail(() => session.Configure(config));
        config.CpuMask = 1;
        session.Configure(config);
        FakeTarget timer = fixture.Get("timer-lease",
            TimerLeaseTarget.CurrentOwner);
        bool failed = false;
        // The timer target throws on its first write of "true" only, so the first global setup
        // during Reconcile fails.
        timer.OnWrite = value =>
        {
            if (value == "true" && !failed)
            {
                failed = true;
                throw new IOException("timer failure");
            }
        };
        DetectedGame game = WizardGame(20, 100, "cs2");
        MustFail(() => session.Reconcile([game]));
        // After the failure the session must be disabled with nothing pending, and the game, whose
        // identity is "20:100" (id and start ticks), must still hold the encoded 32 instead of the
        // boosted value.
        Require(!session.Enabled && !fixture.Store.Records.Any(r => r.Pending)
            && fixture.Get("priority", "20:100").Value == Json.Encode(32),
            "Failed global setup left game boosted");
    }

    public static void PreexistingLeaseIsNeitherReappliedNorOwned()
    {
        WizardFixture fixture = new(TempDirectory("preexisting-session"));
        WizardGameSessions session = new(fixture.Manager, fixture.Context);
        WizardModuleSettings config = new();
        config.Selected.UnionWith([
            "auto-games", "timer", "background-priority"]);
        config.BackgroundProcesses.Add("discord");
        FakeTarget timer = fixture.Get("timer-lease",
            TimerLeaseTarget.CurrentOwner);
        // The timer lease is applied beforehand under the "manual-timer" owner, so the session
        // finds it already on and must not take it over.
        fixture.Manager.Apply(timer, "true", null, null, null, "manual-timer");
        FakeTarget background = fixture.Get(
            "priority", "30:100");
        // discord already has the 16384 value that the failure message calls BelowNormal, so the
        // session's wanted value matches and it must not keep asking to reconcile.
        background.Value = Json.Encode(16384);
        session.Background = () =>
        [
            new ProcessRow { Id = 30, StartedUtcTicks = 100, Name = "discord" },
        ];
        session.Configure(config);
        DetectedGame game = WizardGame(20, 100, "cs2");
        session.Reconcile([game]);
        Require(!session.NeedsReconcile([game]),
            "Preexisting BelowNormal causes perpetual reconciliation");
        session.Stop();
        // After Stop the timer, the background value and the manual record must all remain,
        // because the session did not create them.
        Require(timer.Value == "true"
            && background.Value == Json.Encode(16384)
            && fixture.Store.Records.Single(
                r => r.OperationOwner == "manual-timer").Pending,
            "Preexisting preferences released");
    }

    public static void RollbackIsSerializedAndOrderedWithMutation()
    {
        WizardFixture fixture = new(TempDirectory("serialization"));
        using ManualResetEventSlim entered = new();
        using ManualResetEventSlim release = new();
        using ManualResetEventSlim undoStarted = new();
        FakeTarget target = fixture.Get("fixture", "serial");
        // Writing "2" blocks inside the target until release is set, holding Apply in the middle
        // of its write.
        target.OnWrite = value =>
        {
            if (value == "2")
            {
                entered.Set();
                if (!release.Wait(TimeSpan.FromSeconds(5)))
                {
                    throw new TimeoutException();
                }
            }
        };
        Task<ChangeRecord> apply = Task.Run(() => fixture.Manager.Apply(
            target, "2", null, null, null, "serial"));
        Require(entered.Wait(TimeSpan.FromSeconds(5)), "Apply not started");
        Task<int> undo = Task.Run(() =>
        {
            undoStarted.Set();
            // RestoreOwned runs while Apply is still blocked; its result is the number of records
            // restored for the owner.
            return fixture.Manager.RestoreOwned("serial");
        });
        Require(undoStarted.Wait(TimeSpan.FromSeconds(5)),
            "Undo not scheduled");
        // If undo completes within 50 ms, the restore did not wait for the write in progress.
        Require(!undo.Wait(50), "Restore overlapped a write");
        release.Set();
        Task.WaitAll([apply, undo]);
        // The restore ran after Apply finished, so it undid the "2" and returned the target to
        // "fixture-original", restoring one record.
        Require(undo.Result == 1 && target.Value == "fixture-original",
            "Serialized rollback lost mutation");
    }

    private static CrashReport ReadCrashes(CrashFixtureClock clock,
        CrashFixtureSource source, int days = 7)
    {
        // ReadAsync is awaited synchronously with no cancellation, so a test sees exceptions from
        // the read directly.
        return new CrashDiagnostics(source, clock)
            .ReadAsync(days, CancellationToken.None).GetAwaiter().GetResult();
    }

    private static string CrashTempDirectory(string directory, string name)
    {
        // A Guid suffix gives each call its own directory under the given root.
        string path = Path.Combine(directory,
            "crash-" + name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static void CrashPeriodsShareOneTimeRead(CrashFixtureClock clock)
    {
        // For each valid period the clock must be read once, and every source window (two logs and
        // the dump folder) must share that one Now and start days earlier.
        foreach (int days in new[] { 1, 7, 30 })
        {
            CrashFixtureSource source = new();
            int reads = clock.Reads;
            CrashReport report = ReadCrashes(clock, source, days);
            Require(clock.Reads == reads + 1 && source.Windows.Count == 3
                && source.Windows.All(w => w.Item1 == clock.Now.AddDays(-days)
                    && w.Item2 == clock.Now)
                && report.FromUtc == clock.Now.AddDays(-days)
                && report.CapturedUtc == clock.Now,
                "Sources used different windows or time reads");
        }

        // 0, negative, 31 and int.MaxValue must be rejected before any log or dump source is
        // called.
        foreach (int days in new[] { 0, -1, 31, int.MaxValue })
        {
            CrashFixtureSource source = new();
            MustFail(() => ReadCrashes(clock, source, days));
            Require(source.LogCalls == 0 && source.DumpCalls == 0,
                "Invalid period read a source");
        }
    }

    private static void CrashSourceFailuresStayIndependent(CrashFixtureClock clock)
    {
        // Each pass breaks a different source in turn; the other sources must still be read and
        // their results kept.
        foreach (string broken in new[] { "Application", "System", "Minidump" })
        {
            CrashFixtureSource source = new()
            {
                OnLog = (log, _, until, _) =>
                {
                    if (log == broken)
                    {
                        throw new UnauthorizedAccessException("fixture denied");
                    }
                    return new CrashLogRead(log, CrashReadState.Read,
                        [CrashEvent(log, 1, until, "fixture")], "", false);
                },
                OnDumps = (_, until, _) =>
                {
                    if (broken == "Minidump")
                    {
                        throw new IOException("fixture dump denied");
                    }
                    return new MinidumpRead(CrashReadState.Read,
                        [new MinidumpFile("a.dmp", @"C:\fixture\a.dmp", 10, until)],
                        "", false, 0);
                },
            };
            CrashReport report = ReadCrashes(clock, source);
            // Two log reads and one dump read must occur even after one of them throws.
            Require(source.LogCalls == 2 && source.DumpCalls == 1,
                "One source failure aborted later reads");
            // Exactly one source must show as Unavailable; each working log adds one event, and
            // the dump file survives unless the Minidump read failed.
            Require(report.Logs.Count(l => l.State == CrashReadState.Unavailable)
                + (report.Dumps.State == CrashReadState.Unavailable ? 1 : 0) == 1
                && report.Events.Count == (broken == "Minidump" ? 2 : 1)
                && report.Dumps.Files.Count == (broken == "Minidump" ? 0 : 1),
                "Independent evidence was lost");
            // The text output must keep the fixture evidence, and the summary must count one
            // source that could not be read, so a failure is not shown as an empty healthy result.
            Require(report.ToText().Contains("fixture")
                && report.Summary.Contains("źródła bez odczytu: 1"),
                "Source failure was hidden as an empty healthy result");
        }
    }

    private static void CrashReadStatesAreReported(CrashFixtureClock clock)
    {
        // A source that returns nothing but reads successfully must still report every log and the
        // dumps as Read.
        CrashReport empty = ReadCrashes(clock, new CrashFixtureSource());
        Require(empty.Events.Count == 0
            && empty.Logs.All(l => l.State == CrashReadState.Read)
            && empty.Dumps.State == CrashReadState.Read,
            "Empty known sources were called inaccessible");

        // Sources that return data together with Unavailable are expected in the report as
        // Partial, keeping that data.
        CrashReport partial = ReadCrashes(clock, new CrashFixtureSource
        {
            OnLog = (log, _, until, _) => new CrashLogRead(log,
                CrashReadState.Unavailable,
                [CrashEvent(log, 1, until, "fixture")], "partial failure", false),
            OnDumps = (_, until, _) => new MinidumpRead(
                CrashReadState.Unavailable,
                [new MinidumpFile("a.dmp", @"C:\fixture\a.dmp", 10, until)],
                "partial dump", false, 0),
        });
        // Two logs plus the dump read give the three partial sources counted in the summary, and
        // both events must be kept.
        Require(partial.Events.Count == 2
            && partial.Logs.All(l => l.State == CrashReadState.Partial)
            && partial.Dumps.State == CrashReadState.Partial
            && partial.Summary.Contains("niepełne: 3"),
            "Partial evidence was lost or marked fully read");
    }
}
