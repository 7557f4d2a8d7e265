namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>xunit-style checks the wizard cases use.</summary>
    internal static partial class Assert
    {
        /// <summary>Runs the action and returns its exception, which must be exactly of type T.</summary>
        public static T Throws<T>(Action action) where T : Exception
        {
            try { action(); }
            catch (Exception error) when (error.GetType() == typeof(T)) { return (T)error; }
            catch (Exception error) { throw new Exception($"Expected {typeof(T).Name}, got {error.GetType().Name}: {error.Message}", error); }
            throw new Exception($"Expected {typeof(T).Name}, nothing was thrown");
        }

        public static T Single<T>(IEnumerable<T> items) => Single(items, _ => true);

        public static T Single<T>(IEnumerable<T> items, Func<T, bool> match)
        {
            var found = items.Where(match).Take(2).ToArray();
            if (found.Length != 1) throw new Exception($"Expected exactly one matching item, found {(found.Length == 0 ? "none" : "more than one")}");
            return found[0];
        }
    }

    private static void MustFail(Action action, string message)
    {
        bool failed = false;
        try { action(); }
        catch { failed = true; }
        Require(failed, message);
    }

    private static void MustFail<T>(Func<T> action) => MustFail(() => { action(); }, "Expected failure");

    private static void MustFail<T>(Func<T> action, string message) => MustFail(() => { action(); }, message);

    /// <summary>Runs the next step and passes the value on, so steps can be chained in order.</summary>
    private static T Also<T>(this T value, Action next) { next(); return value; }

    private static T Also<T, TNext>(this T value, Func<TNext> next) { next(); return value; }

    /// <summary>Module settings with exactly these options selected.</summary>
    private static WizardModuleSettings ModuleWith(IEnumerable<string> options)
    {
        var module = new WizardModuleSettings();
        module.Selected.UnionWith(options);
        return module;
    }

    /// <summary>
    /// Fixture part of FakeTarget for owned operations: a unique identity, a fixed original, write
    /// counting and injected failures. A failing write keeps the previous value.
    /// </summary>
    sealed partial class FakeTarget : IOwnedChangeTarget
    {
        string committed;
        public FakeTarget()
        {
            committed = Value;
            OnWrite = state =>
            {
                if (WriteFailures > 0) { WriteFailures--; Value = committed; throw new IOException("fixture write failure"); }
                Writes++;
                if (ApplyFailures > 0) { ApplyFailures--; Value = committed; throw new IOException("fixture apply failure"); }
                committed = state;
            };
        }
        /// <summary>Writes that fail after being counted.</summary>
        public int ApplyFailures { get; set; }
        /// <summary>Writes that fail before they reach the target (not counted).</summary>
        public int WriteFailures { get; set; }
        public int Writes { get; set; }
        public string UUnique { get => Target; set => Target = value; }
        public string Current { get => Read(); set => committed = Value = value; }
        public string Primary => Current;
        string? original;
        /// <summary>Sets the starting value too, and is the fixed original a restore goes back to.</summary>
        public string? Original { get => original; set { original = value; if (value is not null) committed = Value = value; } }
        public string Identity => Kind + ":" + Target;
        public string? StateOwner { get; set; }
        public int BatchSupport { get; set; } = 4;
        public string? KnownOriginalState => original;
        public string? OptimizedState => null;
    }

    /// <summary>The restore plan of the owner must exist and every value in it must pass the check.</summary>
    private static void RestorePlan(string owner, Func<object?, bool> valid)
    {
        var plan = WizardOperations.RestorePlanFor(owner);
        Require(plan.Count > 0 && plan.All(valid), "Restore plan of " + owner + " is missing or holds an invalid value");
    }

    /// <summary>Journals an active session owner for the programs and checks that the watcher resolves exactly it.</summary>
    private static bool SeedExactBackgroundSessionOwner(ChangeManager manager, string owner, string[] programs)
    {
        foreach (var program in programs)
            manager.AddOrReplaceRecord(new ChangeRecord
            {
                Kind = "background-session", Target = program, Title = "Sesja programu w tle: " + program, OptionId = "background-session",
                OperationOwner = owner, SharedServiceOwner = owner, Status = ModuleStates.Applied, CanRestore = false,
            });
        return programs.All(program => ProcessBackgroundOptimizationService.SessionOwnerFor(manager, program) == owner);
    }

    /// <summary>Seeds the chosen shared process services (CPU handoff, foreground power, background priority); returns how many are seeded.</summary>
    private static int seedServices(bool cpu, bool power, bool background) =>
        new[] { (cpu, ChangeManagerAppProcessCpu.IsolationOwner), (power, GameForegroundPowerService.ID), (background, ChangeManagerAppProcessPriority.OperationOwner) }
            .Count(service => service.Item1 && ProcessServiceSeeds.Seed(service.Item2));

    /// <summary>The prepared options must have no pending history under their stable owners before the apply completes.</summary>
    private static void prepare(ChangeManager manager, string owner, IReadOnlyList<string> options) =>
        ModuleStates.EnsureNoPendingHistory(owner, manager.SnapshotRecords(), options.SelectMany(WizardProfileService.StableOwners).Where(o => o != owner));

    private static string PathToken(string path) => WizardProfileService.Token(path);
    private static string PathToken(WizardModuleSettings module) => WizardProfileService.Token(module);

    /// <summary>
    /// A wizard context over fake targets: each (kind, id) gets one FakeTarget whose value lives in
    /// Current; Values holds seed values by id; ActiveTargetValues the values a feature keeps active.
    /// </summary>
    private sealed class SelfTestWizardContext : WizardContext
    {
        readonly Dictionary<(string, string), FakeTarget> targets = [];
        public FakeTarget Primary { get; }
        public Dictionary<string, string> Current { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string[]>? ActiveTargetValues { get; set; } = new(StringComparer.Ordinal);

        public SelfTestWizardContext(FakeTarget primary) : this(primary, Path.Combine(Path.GetTempPath(), "OptiControl-selftest-context")) { }

        public SelfTestWizardContext(RisingCleanupFixture fixtures) : this(new FakeTarget(), fixtures.DataDirectory)
        {
            Cleanup = fixtures.Service;
            CleanupTarget = () => new CleanupMoveTarget(Guid.NewGuid().ToString("N"), fixtures.DataDirectory, fixtures.Service);
        }

        SelfTestWizardContext(FakeTarget primary, string data) : base(data)
        {
            Primary = primary;
            Target = (kind, id) => CreateTarget(kind, id)!;
        }

        public FakeTarget? CreateTarget(string kind, string id)
        {
            var key = (kind, id);
            if (targets.TryGetValue(key, out var existing)) return existing;
            var target = new FakeTarget { Kind = kind.Length == 0 ? "fixture" : kind, UUnique = id };
            target.Current = Current.TryGetValue(id, out var current) ? current : Values.TryGetValue(id, out var seed) ? seed : Primary.Current;
            target.OnRead = () => Current.TryGetValue(id, out var live) ? live : target.Value;
            var count = target.OnWrite;
            target.OnWrite = state => { count?.Invoke(state); Current[id] = target.Value; };
            Current[id] = target.Value;
            return targets[key] = target;
        }
    }

    /// <summary>
    /// A TEMP folder with old and new files under the case directory, and a CleanupService whose
    /// only root is that folder, so a quarantine never leaves the case directory.
    /// </summary>
    private sealed class RisingCleanupFixture
    {
        public const string OwnerPrefix = "wizard:basic:cleanup-fixture";
        public string DataDirectory { get; }
        public string TempRoot { get; }
        public CleanupService Service { get; }
        public IReadOnlyList<string> OldFiles { get; }
        public string NewFile { get; }

        RisingCleanupFixture(string directory)
        {
            DataDirectory = Path.Combine(directory, "cleanup-fixture", "data");
            TempRoot = Path.Combine(directory, "cleanup-fixture", "Temp");
            if (Directory.Exists(Path.Combine(directory, "cleanup-fixture"))) Directory.Delete(Path.Combine(directory, "cleanup-fixture"), true);
            Directory.CreateDirectory(Path.Combine(TempRoot, "nested"));
            Directory.CreateDirectory(DataDirectory);
            var old = new[] { Path.Combine(TempRoot, "old-1.tmp"), Path.Combine(TempRoot, "nested", "old-2.log") };
            foreach (var file in old) { File.WriteAllText(file, "stary plik " + Path.GetFileName(file)); File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-30)); }
            NewFile = Path.Combine(TempRoot, "new.tmp");
            File.WriteAllText(NewFile, "nowy plik");
            OldFiles = old.Select(Path.GetFullPath).ToArray();
            Service = new CleanupService(DataDirectory, new Dictionary<string, string> { ["TEMP użytkownika"] = TempRoot });
        }

        /// <summary>Runs the body over a fresh fixture; the fixture folder is removed afterwards.</summary>
        public static void Run(string directory, Action<RisingCleanupFixture> body)
        {
            var fixture = new RisingCleanupFixture(directory);
            try { body(fixture); }
            finally { try { Directory.Delete(Path.Combine(directory, "cleanup-fixture"), true); } catch (IOException) { } }
        }
    }

    /// <summary>
    /// Cleanup preflight lists only files older than 7 days; the quarantine move is journaled under
    /// the owner and removes exactly those files; a changed file fails the preflight before any move;
    /// the owned restore puts every file back and a second restore writes nothing.
    /// </summary>
    private static void WizardCleanupTests(SelfTestWizardContext context, string ownerPrefix)
    {
        var preview = context.Cleanup.Preview("TEMP użytkownika");
        var files = preview.Select(f => f.Original).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        var fixture = preview.Count == 0 ? [] : files;
        Require(fixture.Length == 2 && fixture.All(f => !f.EndsWith("new.tmp", StringComparison.Ordinal)), "Cleanup preflight listed the wrong files");
        var target = context.CleanupTarget!();
        var desired = Json.Encode(new CleanupMoveState { Moved = true, Files = preview });
        // A file touched after the preview must stop the move before anything leaves its place.
        var touched = preview[0].Original;
        var stamp = File.GetLastWriteTimeUtc(touched);
        File.SetLastWriteTimeUtc(touched, stamp.AddMinutes(1));
        MustFail(() => Operations.Apply([new PlannedChange(target, target.Read(), desired, null, "Kwarantanna TEMP")], ownerPrefix + ":stale"), "Changed file passed the cleanup preflight");
        Require(files.All(File.Exists), "Failed preflight moved files");
        File.SetLastWriteTimeUtc(touched, stamp);
        var owner = ownerPrefix + ":apply";
        var state = Operations.Apply([new PlannedChange(target, target.Read(), desired, null, "Kwarantanna TEMP")], owner);
        Require(state.Status == ModuleStates.Applied && state.Records.Single().OperationOwner == owner && files.All(f => !File.Exists(f)), "Quarantine move was not journaled or left files in place");
        Require(context.Cleanup.History().Single().Files.All(f => f.State == "Moved"), "Quarantine manifest does not list the moved files");
        Require(Operations.Restore(state, owner).Ok && state.Status == ModuleStates.Restored && files.All(File.Exists), "Journaled restore did not put the files back");
        var history = context.Cleanup.History().Single();
        Require(history.Files.All(f => f.State == "Restored") && Operations.Restore(state, owner).Ok && files.All(File.Exists), "Repeated restore was not idempotent");
    }

    /// <summary>A journal folder for desktop restores; after the body no desktop record may stay pending there.</summary>
    private static class DesktopRestoreFixture
    {
        public const string Folder = "desktop-restore";

        public static void Run(string directory, Action body)
        {
            var journal = Path.Combine(directory, Folder);
            if (Directory.Exists(journal)) Directory.Delete(journal, true);
            body();
            var store = new ChangeStore(journal);
            Require(store.Records.Count > 0 && store.Records.All(r => r.Kind != "desktop-visibility" || !r.Pending), "Desktop restore left a pending journal record");
        }
    }

    /// <summary>
    /// Hides the captured shell windows through History; a captured window that closed meanwhile is
    /// skipped and a window that appeared later is never touched by the restore.
    /// </summary>
    private static void WizardDesktopTests(string directory)
    {
        var shell = new FakeShell();
        var captured = shell.Discover();
        var target = new DesktopVisibilityTarget(Json.Encode(captured), shell);
        var store = new ChangeStore(Path.Combine(directory, DesktopRestoreFixture.Folder));
        var manager = new ChangeManager(store, () => true, _ => target);
        const string owner = ChangeOwners.GameSessionPrefix + "-global";
        manager.ApplyBatch([new PlannedChange(target, target.Read(), target.Hidden(), null, "Ukrycie powłoki")], owner);
        Require(captured.All(w => !shell.Windows[w]), "Desktop was not hidden");
        var gone = captured.First(w => w.ClassName == "SHELLDLL_DefView");
        shell.Windows.Remove(gone);
        var later = new ShellWindow(102, 4, 10, "Progman");
        shell.Windows[later] = false;
        var writes = shell.Writes;
        manager.RestoreOwned(owner);
        var kept = captured.Single(w => w != gone);
        Require(shell.Windows[kept] && !shell.Windows.ContainsKey(gone) && !shell.Windows[later] && shell.Writes == writes + 1, "Restore touched a window it did not capture or missed a surviving one");
        Require(store.Records.Single().Status == ModuleStates.Restored, "Desktop restore was not journaled");
    }

    /// <summary>Prepared rising-load records over fake targets: one per true cell of the matrix (worker row, step column).</summary>
    private static class RisingLoadFixture
    {
        public static IEnumerable<ChangeRecord> SeedRecords(Func<string, string, FakeTarget?> createTarget, bool[][] matrix)
        {
            var batch = Guid.NewGuid();
            var cells = matrix.SelectMany((row, worker) => row.Select((on, step) => (on, worker, step))).Where(c => c.on).ToArray();
            return cells.Select((cell, index) =>
            {
                var target = createTarget("rising-load", $"rising-worker-{cell.worker}-step-{cell.step}")!;
                return new ChangeRecord
                {
                    Kind = target.Kind, Target = target.Target, Title = $"Obciążenie narastające: wątek {cell.worker}, krok {cell.step}",
                    Before = target.Read(), Desired = (cell.step + 1).ToString(), OptionId = RisingLoadService.OptionId,
                    OperationOwner = WizardProfileService.Owner("gamer"), Status = ModuleStates.Prepared, BatchId = batch, BatchSize = cells.Length, BatchIndex = index,
                    LiveTarget = target,
                };
            }).ToArray();
        }

        /// <summary>The demo workers are the rising games' active values, listed as background programs.</summary>
        public static void AssignDemoWorkers(WizardModuleSettings module, SelfTestWizardContext context)
        {
            foreach (var game in module.SelectedRisingGameNames)
                if (context.ActiveTargetValues?.TryGetValue(game, out var values) == true)
                    foreach (var value in values) module.BackgroundProcesses.Add($"{game}-worker-{value}.exe");
        }
    }
}

