/*
 * Self-tests that check how the change journal applies, restores and refuses changes, with nothing
 * shown on screen. Most tests build a ChangeStore in a new subfolder of the run's directory. They
 * then build a ChangeManager from that store, an admin-rights check and a factory that maps a
 * saved record back to the target it came from. Each test drives Apply and Restore on fake,
 * registry or native targets and judges the result with Require and MustFail. Further tests cover
 * closed-record lists, game sessions that group several changes, the global timer switch and
 * cleanup quarantine.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>Runs without WinForms and with an error code.</summary>
internal static partial class SelfTests
{
    private sealed partial class TestRun
    {
        /// <summary>
        /// Restored admin records are listed as closed, so a record saved by an earlier run
        /// cannot be replayed.
        /// </summary>
        internal void RecordClosedHistory()
        {
            // The in-memory list is given to the manager through ClosedRecords, so the checks
            // below can read which record IDs the manager closed.
            var closed = new InMemoryClosedRecords();
            // A GUID in "N" format is 32 hex digits with no hyphens, so every store gets its own
            // folder and no records from other tests can leak in.
            var store = new ChangeStore(Path.Combine(directory, "replay-" + Guid.NewGuid().ToString("N")));
            // A new 32-byte random key for each run; the same seal object later checks that a
            // record it sealed still verifies.
            var seal = new HmacRecordSeal(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            // Two admin targets and one user target let the test compare which restores add an ID
            // to the closed list.
            var target = new FakeTarget { RequiresAdmin = true };
            var user = new FakeTarget { RequiresAdmin = false, Target = "user" };
            var failing = new FakeTarget { RequiresAdmin = true, Target = "failing" };
            // The target factory resolves each record to its own fake by Target, so a restore acts
            // on the fake that made the change.
            var manager = new ChangeManager(store, () => true, r => r.Target switch { "user" => user, "failing" => failing, _ => target }, seal) { ClosedRecords = closed };

            // The check below shows the fake starts at "1", so Apply moves it to "2", and Restore
            // returns it to "1" and closes the admin record.
            var old = manager.Apply(target, "2");
            manager.Restore(old);
            Require(target.Value == "1" && closed.Contains(old.Id), "Restored admin record must be listed as closed");

            // A second change and restore; this record is later expected in the closed history
            // rebuilt from the store.
            var current = manager.Apply(target, "3");
            manager.Restore(current);
            // The next three steps make the old record look active again: the target holds that
            // record's desired value, its status is reset, and the store is saved with it.
            target.Value = "2";                 // nothing puts the old value back
            old.Status = "Applied";             // left behind by a crashed write
            store.Save();
            // The seal still verifies, so refusing the replay must come from the closed list and
            // not from a broken seal.
            Require(seal.Verify(old), "Fixture: the seal itself is still valid");
            // The restore must throw, leave the target at "2", and keep the old record pending.
            MustFail(() => manager.Restore(old));
            Require(target.Value == "2" && old.Pending, "Replayed record wrote its old state");

            // A user-level record never needed admin rights and appears in no list.
            var userRecord = manager.Apply(user, "2");
            // A user-level restore succeeds here, but the record must not be added to the closed
            // list.
            manager.Restore(userRecord);
            Require(!closed.Contains(userRecord.Id), "User-level record must not need the admin list");

            // Only a write of "5" fails, so the rollback write of the previous value can succeed
            // and the record ends as RolledBack.
            failing.OnWrite = v => { if (v == "5") throw new IOException("write failed"); };
            MustFail(() => manager.Apply(failing, "5"));
            // Single throws unless exactly one record in the store has Target "failing".
            var rolledBack = store.Records.Single(r => r.Target == "failing");
            // A rollback also counts as closing an admin record.
            Require(rolledBack.Status == "RolledBack" && closed.Contains(rolledBack.Id), "Rolled back admin record must be closed");

            // A second manager reads the same store with an empty list, as a new process would
            // after a restart.
            var reopened = new InMemoryClosedRecords();
            var second = new ChangeManager(store, () => true, (ChangeRecord _) => target, seal) { ClosedRecords = reopened };
            // The first call must record at least the two closed admin records and skip the old
            // record, which is still pending. Because && short-circuits, the second call only runs
            // if those checks pass, and it must add nothing.
            Require(second.RecordClosedHistory() >= 2 && reopened.Contains(current.Id)
                && !reopened.Contains(old.Id) && second.RecordClosedHistory() == 0,
                "Closed history not recorded exactly once");

            // Across restarts the list is kept in this one file.
            var folder = Path.Combine(directory, "closed-" + Guid.NewGuid().ToString("N"));
            // The folder must exist before MachineClosedRecords writes its file into it.
            Directory.CreateDirectory(folder);
            // The folder comes through a delegate, so a fresh instance built on the same delegate
            // reads the list back from disk.
            var persistent = new MachineClosedRecords(() => folder);
            var once = Guid.NewGuid();
            // Adding the same ID twice must leave a single line in closed-records.txt.
            persistent.Add(once);
            persistent.Add(once);
            Require(new MachineClosedRecords(() => folder).Contains(once)
                && File.ReadAllLines(Path.Combine(folder, "closed-records.txt")).Length == 1,
                "Closed list not persisted once");
        }

        /// <summary>
        /// Data in a folder that ordinary users may change counts as unprotected.
        /// </summary>
        internal void UserWritableDataCountsAsUnprotected()
        {
            // The test's working directory can be changed by the current user, so it must count
            // both as non-admin-writable and as an unsafe program folder.
            Require(InstallSecurity.WritableByNonAdmins(directory) && InstallSecurity.ProgramFolderUnsafe(directory),
                "User-writable folder treated as protected");
            // The system directory must count as not writable by non-admins.
            Require(!InstallSecurity.WritableByNonAdmins(Environment.SystemDirectory),
                "System32 treated as writable");
            // The Accessories folder is checked only if it exists, so the test still passes on
            // machines that don't have it.
            var acc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Windows NT", "Accessories");
            // Skipping when the folder is missing keeps the check from failing on a path that
            // isn't there.
            if (Directory.Exists(acc))
                Require(!InstallSecurity.ProgramFolderUnsafe(acc), "Protected Program Files folder treated as unsafe");
        }

        /// <summary>
        /// The fixture's target starts at "1". Writing "2" throws, so the manager must put back "1"
        /// and mark the record RolledBack.
        /// </summary>
        internal void PartialWriteKeepsRestorePoint()
        {
            // Fixture returns the store, the manager and a fake target, each built for this test's
            // name.
            var (store, manager, target) = Fixture("partial");
            target.OnWrite = s => { if (s == "2") throw new IOException("Injected partial failure"); };
            MustFail(() => manager.Apply(target, "2"));
            Require(target.Value == "1" && store.Records[0].Status == "RolledBack", "Partial write left active");
        }

        /// <summary>
        /// Every write throws, rollback included, so the record can't be closed and must stay in
        /// the journal as NeedsRecovery.
        /// </summary>
        internal void FailedRestoreStaysPending()
        {
            var (store, manager, target) = Fixture("recovery");
            // Because the rollback write fails too, the record has nothing to fall back to and
            // must wait for a later recovery.
            target.OnWrite = _ => throw new IOException("Injected failure");
            MustFail(() => manager.Apply(target, "2"));
            Require(store.Records[0].Status == "NeedsRecovery", "Recovery lost");
        }

        /// <summary>
        /// The value is changed to "3" after Apply, so it no longer matches the recorded change;
        /// Restore must refuse and leave the record pending.
        /// </summary>
        internal void ExternalChangePreventsBlindRestore()
        {
            var (_, manager, target) = Fixture("conflict");
            var r = manager.Apply(target, "2");
            target.Value = "3";
            // MustFail expects the restore to throw rather than overwrite "3".
            MustFail(() => manager.Restore(r));
            Require(target.Value == "3" && r.Pending, "Foreign change overwritten");
        }

        /// <summary>
        /// A failed Apply leaves a recovery record. After writes work again, the value is changed
        /// to "4", and restoring that record must still refuse to overwrite it.
        /// </summary>
        internal void RecoveryConflictIsNotOverwritten()
        {
            var (store, manager, target) = Fixture("recovery-conflict");
            target.OnWrite = _ => throw new IOException("Injected failure");
            MustFail(() => manager.Apply(target, "2"));
            // Clearing OnWrite shows that the refusal comes from the changed value and not from a
            // failing write.
            target.OnWrite = null;
            target.Value = "4";
            MustFail(() => manager.Restore(store.Records[0]));
            Require(target.Value == "4", "Recovery overwrote external value");
        }

        /// <summary>
        /// After a first change to "2", a second Apply on the same target must throw and leave the
        /// value at "2".
        /// </summary>
        internal void DuplicateCurrentValueIsNotApplied()
        {
            var (_, manager, target) = Fixture("duplicate");
            manager.Apply(target, "2");
            MustFail(() => manager.Apply(target, "3"));
            Require(target.Value == "2", "Duplicate write");
        }

        /// <summary>
        /// The target needs admin, and the fixture's admin check must reject it before anything is
        /// written or journaled, so the record count stays zero.
        /// </summary>
        internal void AdministratorGuardRunsFirst()
        {
            var (store, manager, target) = Fixture("admin");
            target.RequiresAdmin = true;
            MustFail(() => manager.Apply(target, "2"));
            Require(target.Value == "1" && store.Records.Count == 0, "Admin guard too late");
        }

        /// <summary>
        /// Once the target reports an ended process, any write throws. Restore must still finish
        /// and close the record without writing.
        /// </summary>
        internal void EndedProcessIsClosedWithoutWrite()
        {
            var (_, manager, target) = Fixture("ended");
            var r = manager.Apply(target, "2");
            target.HasEnded = true;
            target.OnWrite = _ => throw new Exception("Unexpected write");
            manager.Restore(r);
            Require(!r.Pending, "Ended process not closed");
        }

        /// <summary>Starts the worker through the same executable path used by the UI.</summary>
        internal void NativePresetInvertsAndRestores()
        {
            // The worker child is started from this process's own executable with no window, and
            // its output is redirected to read the ready line.
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            // When the executable is the dotnet host, the entry assembly path must come first so
            // the host knows which app to run.
            if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase))
                start.ArgumentList.Add(AppHost.EntryAssemblyPath);
            start.ArgumentList.Add("--test-worker");
            using var process = Process.Start(start) ?? throw new IOException("No test child");
            try
            {
                // The first output line must be the ready text within 5 seconds, so the native
                // calls below act on a running worker.
                Require(process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult()
                    == "OptiControl test worker ready", "Isolated worker did not reach managed entry point");
                // Refresh drops cached process data before the start time is read.
                process.Refresh();
                // The target ID is "pid:start ticks in UTC", so the process is identified by its
                // start time as well as its PID.
                var target = new PriorityTarget(process.Id + ":" + process.StartTime.ToUniversalTime().Ticks);
                // The admin check returns false, and Platform.TargetFor maps records back to real
                // targets.
                var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "native-priority-" + Guid.NewGuid().ToString("N"))),
                    () => false, Platform.TargetFor);
                var before = target.Read();
                // The new priority is read back to confirm the native setter, then restored and
                // compared with Equivalent against the value before.
                var record = manager.Apply(target, Json.Encode(32768));
                Require(Json.Decode<int>(target.Read()) == 32768, "Native setter not verified");
                manager.Restore(record);
                Require(target.Equivalent(target.Read(), before), "Native priority did not restore");

                var affinity = new AffinityTarget(target.Target);
                var (_, systemAffinity, _) = affinity.Masks();
                var previousAffinity = affinity.Read();
                // Unary ~ binds tighter than + and &, so this is mask & (-mask), which keeps the
                // lowest set bit. Example: 0b1100 gives ~ = ...0011, +1 = ...0100, and & = 0b0100,
                // which pins the worker to a single CPU.
                var originalProcessMask = systemAffinity & ~systemAffinity + 1UL;
                var affinityRecord = manager.Apply(affinity, Json.Encode(originalProcessMask));
                Require(Json.Decode<ulong>(affinity.Read()) == originalProcessMask, "Native affinity setter failed");
                manager.Restore(affinityRecord);
                Require(affinity.Equivalent(previousAffinity, affinity.Read()), "Native affinity did not restore");

                // An old PID is not enough after Windows reuses it.
                Require(new PriorityTarget(process.Id + ":" + (process.StartTime.ToUniversalTime().Ticks + 1)).HasEnded,
                    "Reused PID protection failed");
            }
            finally
            {
                // The worker is killed if it is still running, waiting up to 5000 ms so it doesn't
                // outlive the test.
                if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); }
            }
        }

        internal void CorruptDatabaseIsRejected()
        {
            var path = Path.Combine(directory, "corrupt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            // Unreadable JSON in changes.json must make the ChangeStore constructor throw rather
            // than open an empty journal.
            File.WriteAllText(Path.Combine(path, "changes.json"), "not json");
            MustFail(() => new ChangeStore(path));
        }

        internal void TimerOwnershipIsIndependent()
        {
            // The fake reports 5000 units as the system's current resolution, standing for a value
            // another program already chose.
            var api = new FakeTimerApi { Current = 5000 };
            using var lease = new TimerLease(api);
            var target = new TimerLeaseTarget(lease);
            // The factory builds a new target on the same lease for the record's Target, so
            // Restore releases the lease this test took.
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "timer-journal-" + Guid.NewGuid().ToString("N"))),
                () => false, r => new TimerLeaseTarget(lease, r.Target));

            // Other programs may already have chosen a different system resolution.
            var record = manager.Apply(target, Json.Encode(true));
            // After restore the lease must be inactive, and the reported current value must still
            // be 5000.
            manager.Restore(record);
            Require(!lease.IsActive && lease.Query().CurrentUnits == 5000 && record.Status == "Restored",
                "Confused global timer with owned request");
        }

        internal void GlobalTimerSwitchIsExplicitAndCancellable()
        {
            // Single throws unless exactly one setting has this ID. The checks pin the registry
            // key, value name, recommended and default values, and require a restart note.
            var spec = MachineSettingTarget.Settings.Single(s => s.Id == "global-timer-resolution");
            Require(spec.SubKey == "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel"
                && spec.ValueName == "GlobalTimerResolutionRequests"
                && spec.RecommendedValue == 1 && spec.DefaultValue == 0
                && spec.RestartNote.Contains("restart", StringComparison.OrdinalIgnoreCase),
                "Spec wrong");

            // The machine setting must require admin and use the "machine-setting" kind.
            var immutable = new MachineSettingTarget("global-timer-resolution");
            Require(immutable.RequiresAdmin && immutable.Kind == "machine-setting",
                "Must need admin and go through History");

            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "global-timer-" + Guid.NewGuid().ToString("N"))),
                () => false, Platform.TargetFor);
            // The games list is built with a manager whose admin check returns false.
            var games = SystemTweaks.For("games", manager);

            // FindIndex returns -1 for a missing ID, so where the global switch isn't available
            // the check expects it to be absent.
            var timer = games.ToList().FindIndex(t => t.Id == "timer-0.5");
            var switchIndex = games.ToList().FindIndex(t => t.Id == "timer-global");
            // When the switch is available, it must sit right after timer-0.5, target the global
            // setting, and not be marked Safe.
            Require(TimerScope.GlobalSwitchAvailable
                ? switchIndex == timer + 1 && games[switchIndex].Target?.Target == "global-timer-resolution"
                    && !games[switchIndex].Safe
                : switchIndex < 0, "Switch must sit right under the timer only on Windows 11");
            if (switchIndex >= 0)
            {
                // The displayed state must come from the same check that decides whether the switch is offered.
                var (enabled, text) = games[switchIndex].Read();
                // Read returns the switch's state and its label; the label must not be empty.
                Require(enabled == TimerScope.GlobalRequestsEnabled() && text.Length > 0,
                    "Switch reading disagrees with the scope check");
            }

            // When the switch is absent, this loop runs zero times, so the translation check
            // applies only to a switch that is shown.
            foreach (var tweak in games.Where(t => t.Id == "timer-global"))
                Require(UiTranslations.En.ContainsKey(tweak.Title) && UiTranslations.En.ContainsKey(tweak.Description),
                    "Switch without English");
        }

        internal void ApplyingClosesInvertedEndedState()
        {
            // The lease is enabled before the stale record is restored, so the test can see
            // whether that restore releases it.
            var api = new FakeTimerApi();
            using var lease = new TimerLease(api);
            lease.Enable();
            var store = new ChangeStore(Path.Combine(directory, "old-timer-" + Guid.NewGuid().ToString("N")));
            // A record as an earlier run could have left it: target "1:1", before false, desired
            // true, still Applied.
            var record = new ChangeRecord
            {
                Kind = "timer-lease",
                Target = "1:1",
                Before = Json.Encode(false),
                Desired = Json.Encode(true),
                Status = "Applied"
            };
            store.Records.Add(record);
            store.Save();
            var manager = new ChangeManager(store, () => false, r => new TimerLeaseTarget(lease, r.Target));
            // Restoring it must close the record while the lease stays active and the fake still
            // holds a single call.
            manager.Restore(record);
            Require(lease.IsActive && api.Calls.Count == 1 && !record.Pending, "Old record released current lease");
        }

        internal void KeyboardRepeatHasInverseRestore()
        {
            var api = new FakeKeyboardApi();
            var target = new KeyboardRepeatTarget(api);
            var beforeState = target.Read();
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "keyboard-repeat-" + Guid.NewGuid().ToString("N"))),
                () => false, _ => target);
            // Delay 0 and Speed 31 are applied, then restored. Equivalent compares against the
            // state read before, not the raw text.
            var record = manager.Apply(target, Json.Encode(new KeyboardRepeatState { Delay = 0, Speed = 31 }));
            manager.Restore(record);
            Require(target.Equivalent(target.Read(), beforeState), "Nondefault repeat settings lost");
        }

        internal void PartialKeyboardConfigurationRollsBack()
        {
            // The access write fails once, so the change fails partway and the part already
            // written must be rolled back.
            var api = new FakeKeyboardApi { FailAccessOnce = true };
            var target = new KeyboardAccessTarget(api);
            var before = target.Read();
            var store = new ChangeStore(Path.Combine(directory, "keyboard-partial-" + Guid.NewGuid().ToString("N")));
            var manager = new ChangeManager(store, () => false, _ => target);
            // Apply must throw, the target must read as before, and the record must be RolledBack.
            MustFail(() => manager.Apply(target, Json.Encode(api.ReadAccess().Without(true, true, true))));
            Require(target.Equivalent(target.Read(), before) && store.Records[0].Status == "RolledBack",
                "Partial keyboard configuration remained");
        }

        internal void InvalidKeyboardSettingsAreRejectedBeforeWriting()
        {
            var api = new FakeKeyboardApi();
            var target = new KeyboardRepeatTarget(api);
            var store = new ChangeStore(Path.Combine(directory, "keyboard-invalid-" + Guid.NewGuid().ToString("N")));
            // A delay of 4 is refused during validation, before any write or journal entry.
            MustFail(() => new ChangeManager(store, () => false, _ => target).Apply(target, Json.Encode(new KeyboardRepeatState { Delay = 4, Speed = 31 })));
            // Zero writes and zero records show the refusal happened before anything was changed
            // or journaled.
            Require(api.Writes == 0 && store.Records.Count == 0, "Validation happened after mutation");
        }

        internal (GameSession Session, ChangeStore Store, FakeTarget Power, FakeTarget Focused, FakeTarget Timer, FakeTarget Background) SessionWithTargets(string name)
        {
            // Both priority fakes share a kind but use different targets, so the factory's Single
            // match can tell them apart.
            var power = new FakeTarget { Kind = "power-fixture", Value = Json.Encode(Guid.Empty) };
            var focused = new FakeTarget { Kind = "priority-fixture", Target = "100:100", Value = "32" };
            var timer = new FakeTarget { Kind = "timer-fixture", Value = "false" };
            var background = new FakeTarget { Kind = "priority-fixture", Target = "200:200", Value = "32" };
            var targets = new IChangeTarget[] { power, focused, timer, background };
            var store = new ChangeStore(Path.Combine(directory, name + "-" + Guid.NewGuid().ToString("N")));
            // The factory uses Single on Kind and Target, which throws if a record matches no
            // target or more than one.
            var session = new GameSession(new ChangeManager(store, () => false,
                record => targets.Single(t => t.Kind == record.Kind && t.Target == record.Target)), focused, "FiveM fixture",
                power, timer, _ => background);
            return (session, store, power, focused, timer, background);
        }

        internal void GameSessionAppliesAndRestoresCompleteProfile()
        {
            var (session, store, power, focused, timer, background) = SessionWithTargets("session-restore");
            // Start with the timer flag on and one background row. It must record power, game
            // priority, background priority and timer, giving four records.
            session.Start(sessionPlan, true, new[] { backgroundRow });
            Require(session.Active && store.Records.Count == 4 && focused.Value == "32768" && background.Value == "16384" && timer.Value == "true",
                "Incomplete profile");
            // Stop must bring all four values back and leave no pending records.
            session.Stop();
            Require(!session.Active && power.Value == Json.Encode(Guid.Empty) && focused.Value == "32" && background.Value == "32" && timer.Value == "false",
                "Profile did not restore");
            Require(store.Records.All(r => !r.Pending), "Pending records after restore");
        }

        internal void GameSessionDoesNotReleaseBorrowedTimer()
        {
            var (session, store, _, _, timer, _) = SessionWithTargets("session-borrowed-timer");
            // The timer is already on before the session, so it must be neither recorded nor
            // released.
            timer.Value = "true";
            session.Start(sessionPlan, true);
            session.Stop();
            Require(timer.Value == "true" && store.Records.All(r => r.Kind != "timer-fixture"), "Released borrowed timer");
        }

        internal void GameSessionStartupFailureRollsBackKnownChanges()
        {
            var (session, _, power, focused, timer, background) = SessionWithTargets("session-start-failure");
            // Only turning the timer on fails, so the earlier power and priority changes must be
            // undone by the failed Start.
            timer.OnWrite = value => { if (value == "true") throw new IOException("Timer unavailable"); };
            MustFail(() => session.Start(sessionPlan, true, new[] { backgroundRow }));
            Require(!session.Active && power.Value == Json.Encode(Guid.Empty) && focused.Value == "32" && background.Value == "32" && timer.Value == "false",
                "Partial profile escaped rollback");
        }

        internal void GameSessionStopDoesNotForgetUnknownState()
        {
            var (session, store, power, _, _, _) = SessionWithTargets("session-recovery");
            power.OnWrite = _ =>
            {
                // A failure after the write and before verification leaves the target changed, while tracking stays open.
                power.Value = Json.Encode(sessionPlan);
                throw new IOException("Cannot confirm write");
            };
            // The failed write leaves a pending record, and the session stays active. Once OnWrite
            // is cleared, Stop retries that restore and ends the session.
            MustFail(() => session.Start(sessionPlan, false));
            Require(session.Active && store.Records.Any(r => r.Pending), "Recovery record lost");
            power.OnWrite = null;
            session.Stop();
            Require(!session.Active, "Recovery retry failed");
        }

        internal void GameSessionHandlesAlreadyCurrentValues()
        {
            var (session, store, power, focused, _, _) = SessionWithTargets("session-noop");
            // The values already match the plan, so Start makes no records but must still mark the
            // session active.
            power.Value = Json.Encode(sessionPlan);
            focused.Value = "32768";
            session.Start(sessionPlan, false);
            Require(session.Active && store.Records.Count == 0, "No-op session lost monitoring");
            // A second Start while active must throw.
            MustFail(() => session.Start(sessionPlan, false));
            session.Stop();
            Require(!session.Active, "No-op stop failed");
        }

        internal void BackgroundCannotDemoteGameOrDuplicateName()
        {
            var (session, store, _, focused, _, _) = SessionWithTargets("session-deduplicate");
            // One row has the game's own ID and start ticks, and the background row appears twice.
            // The result must be three records: power, game and one background.
            session.Start(sessionPlan, false,
                new[] { new ProcessRow { Id = 100, StartedUtcTicks = 100 }, backgroundRow, backgroundRow });
            Require(focused.Value == "32768" && store.Records.Count == 3, "Game was demoted or background duplicated");
            session.Stop();
        }

        internal void EndedGameStopsAtomicSession()
        {
            var (session, store, power, focused, _, _) = SessionWithTargets("session-ended");
            // The game process has ended, so Start must throw before writing anything, leaving the
            // power value and the store untouched.
            focused.HasEnded = true;
            MustFail(() => session.Start(sessionPlan, true));
            Require(store.Records.Count == 0 && power.Value == Json.Encode(Guid.Empty), "Plan changed for ended process");
        }

        internal void RegistryTargetTreatsMissingValuesAsSemantic()
        {
            // The fake registry starts without the value, and the restore must delete it again
            // rather than write a default.
            var registry = new FakeRegistry();
            var target = new UserSettingTarget("game-mode", registry);
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "registry-absence")), () => false, _ => target);
            var record = manager.Apply(target, Json.Encode(RegistryState.Dword(1)));
            manager.Restore(record);
            Require(!registry.State.Exists, "Missing value was replaced by a default");
        }

        internal void RegistryTargetRestoresOriginalValueKind()
        {
            // An existing ExpandString value is stored; Equivalent checks that the restore brings
            // back both its kind and its data.
            var registry = new FakeRegistry { State = new RegistryState { Exists = true, Kind = (int)RegistryValueKind.ExpandString, Data = Json.Encode("%USERPROFILE%") } };
            var target = new UserSettingTarget("game-mode", registry);
            var before = target.Read();
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "registry-type")), () => false, _ => target);
            var record = manager.Apply(target, Json.Encode(RegistryState.Dword(1)));
            manager.Restore(record);
            Require(target.Equivalent(before, target.Read()), "Original registry type was lost");
        }

        internal (CleanupService Cleanup, string Root, string Data) CleanupFixture(string name)
        {
            // The root is the folder scanned under the "TEMP test" category; data is where the
            // service keeps its own files.
            var root = Path.Combine(directory, name + "-root");
            var data = Path.Combine(directory, name + "-data");
            Directory.CreateDirectory(root);
            return (new CleanupService(data, new Dictionary<string, string> { ["TEMP test"] = root }), root, data);
        }

        /// <summary>Validates the destructive cleanup path without touching real Windows storage.</summary>
        internal void CleanupMovesOnlyOldPreviewedFilesAndRestoresThem()
        {
            var (cleanup, root, _) = CleanupFixture("cleanup-undo");
            var old = Path.Combine(root, "old.txt");
            var recent = Path.Combine(root, "recent.txt");
            File.WriteAllText(old, "old data");
            // The file is backdated 10 days so the preview picks it, while the file just written
            // is left out.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
            File.WriteAllText(recent, "recent");
            var preview = cleanup.Preview("TEMP test");
            Require(preview.Count == 1, "Recent data selected");
            // Move must take the previewed file away from the root while the recent file stays.
            var batch = cleanup.Move(preview);
            Require(!File.Exists(old) && File.Exists(recent) && batch.Files.Single().State == "Moved", "Quarantine failed");
            // Finish with false must put the file back with its content and mark it Restored.
            cleanup.Finish(batch, false);
            Require(File.ReadAllText(old) == "old data" && batch.Files.Single().State == "Restored", "Cleanup undo failed");
        }

        internal void CleanupRejectsUnknownChangedAndOutsidePaths()
        {
            var (cleanup, root, _) = CleanupFixture("cleanup-changed");
            var old = Path.Combine(root, "old.txt");
            File.WriteAllText(old, "old");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
            var preview = cleanup.Preview("TEMP test");
            // The file changes after the preview, so Move must skip it and leave the new content
            // in place.
            File.WriteAllText(old, "new content");
            var batch = cleanup.Move(preview);
            Require(File.ReadAllText(old) == "new content" && batch.Files.Single().State == "Skipped",
                "Changed source was moved");
            // Path.Combine keeps "..", so Under must resolve the path itself to reject a file
            // outside the root.
            Require(!CleanupService.Under(Path.Combine(root, "..", "escape.txt"), root), "Traversal accepted");
        }
    }
}
