using Microsoft.Win32;

namespace OptiControl;

/// <summary>Runtime proof of the safety invariants.</summary>
internal static partial class SelfTests
{
    private sealed partial class FirmwareRestartFixture
    {
        /// <summary>
        /// Each case must be refused before the restart command runs. The reads, writes and runs
        /// counters are shared by all cases, so the final check also covers the loop, which checks
        /// nothing on each pass.
        /// </summary>
        internal void NonAdminAndUnsupportedApprovalsAreRejected()
        {
            int reads = 0;
            int writes = 0;
            int runs = 0;
            // The admin check answers false, so the request must fail before any fresh read, audit
            // write or command.
            var service = Service(_ => { reads++; return Task.FromResult(good); }, () => false, _ => writes++,
                (_, _) => { runs++; return Task.CompletedTask; });
            MustFail(() => service.RequestAsync(good, default).GetAwaiter().GetResult());
            Require(reads == 0 && writes == 0 && runs == 0, "Nonadmin reached restart path");

            service = Service(_ => { reads++; return Task.FromResult(good); }, null, _ => writes++,
                (_, _) => { runs++; return Task.CompletedTask; });
            // Here the approval passed in is itself the unsupported fixture, so the request must
            // be refused before any fresh read is taken.
            MustFail(() => service.RequestAsync(FirmwareFixture(1u, null, ""), default).GetAwaiter().GetResult());
            Require(reads == 0 && runs == 0 && writes == 0, "Unsupported approval was bypassed");

            // The approval is valid, but each fresh read returns a different unsupported fixture.
            // The request must fail after the re-read. Writes and runs from these passes are
            // checked at the end of the method.
            foreach (var fresh in new[] { FirmwareFixture(1u, null, ""), FirmwareFixture(2u, null, "fixture denied"), FirmwareFixture(2u, 0ul, "") })
            {
                service = Service(_ => Task.FromResult(fresh), null, _ => writes++,
                    (_, _) => { runs++; return Task.CompletedTask; });
                MustFail(() => service.RequestAsync(good, default).GetAwaiter().GetResult());
            }

            int adminCalls = 0;
            // The admin check is true only on its first call, so any later check in the same
            // request fails. That loss of permission must still stop every audit write and the
            // command.
            service = Service(null, () => ++adminCalls == 1, _ => writes++,
                (_, _) => { runs++; return Task.CompletedTask; });
            MustFail(() => service.RequestAsync(good, default).GetAwaiter().GetResult());
            Require(runs == 0 && writes == 0, "Fresh support/permission loss wrote or dispatched command");
        }

        /// <summary>
        /// The command callback runs its checks at the moment of dispatch. That proves the order:
        /// the command is marked ready, the journal is durable on disk, and only then does the
        /// command run.
        /// </summary>
        internal void DispatchFollowsPreparedAudit()
        {
            var folder = Path.Combine(directory, "firmware-audit");
            var states = new List<string>();
            var ready = false;
            // Moving AtUtc by one minute makes the re-read differ from the approval, so the
            // journal check can tell Approved and Rechecked apart.
            var fresh = good with { AtUtc = clock.Now.AddMinutes(1) };
            var service = Service(_ => Task.FromResult(fresh), null, audit =>
            {
                // The journal is really written to disk here, because the dispatch check reads it
                // back from the folder.
                FirmwareRestartService.Save(folder, audit);
                states.Add(audit.State);
            }, (file, args) =>
            {
                // The restart must go through shutdown.exe from the system folder with /r /fw /t 0
                // in that order. /f must be absent, so running programs are not forced closed.
                Require(ready && file == Path.Combine(Environment.SystemDirectory, "shutdown.exe")
                    && args.SequenceEqual(new[] { "/r", "/fw", "/t", "0" }) && !args.Contains("/f"),
                    "Shutdown command forced programs or had wrong args");
                // Single fails unless the journal folder holds exactly one json file at dispatch
                // time.
                var prepared = Json.Decode<FirmwareRequestAudit>(File.ReadAllText(
                    Directory.GetFiles(Path.Combine(folder, "FirmwareRequests"), "*.json").Single()));
                Require(prepared.State == "Prepared" && prepared.Approved == good && prepared.Rechecked == fresh,
                    "Restart dispatched before durable exact audit/fresh read");
                return Task.CompletedTask;
            });
            // The command callback requires ready, so OnCommandReady must fire before dispatch.
            service.OnCommandReady = () => ready = true;
            var result = service.RequestAsync(good, default).GetAwaiter().GetResult();
            // Requested is the last state, so the result claims only that the request was sent,
            // not that the boot happened. No .tmp file may remain in the journal folder.
            Require(service.Attempted && result.State == "Requested" && states.SequenceEqual(new[] { "Prepared", "Requested" })
                && Directory.GetFiles(Path.Combine(folder, "FirmwareRequests"), "*.tmp").Length == 0,
                "Acknowledgement overclaimed boot outcome or leaked journal temp");
        }

        /// <summary>
        /// The first attempt fails while the Prepared journal is saved, so the command must never
        /// run. The same service must then accept a retry once saving works again.
        /// </summary>
        internal void JournalFailureBlocksDispatch()
        {
            int runs = 0;
            var fail = true;
            var service = Service(null, null, _ =>
            {
                if (fail)
                {
                    throw new IOException("fixture full disk");
                }
            }, (_, _) => { runs++; return Task.CompletedTask; });
            MustFail(() => service.RequestAsync(good, default).GetAwaiter().GetResult());
            Require(!service.Attempted && runs == 0, "No prepared journal but command dispatched");
            fail = false;
            Require(service.RequestAsync(good, default).GetAwaiter().GetResult().State == "Requested" && runs == 1,
                "Safe pre-dispatch failure cannot retry");
        }

        /// <summary>
        /// Two uncertain outcomes are covered. Either the command throws a timeout, which is
        /// journaled as Unconfirmed, or the command returns but saving Requested throws. Both count
        /// as attempted. A second request on the same service must then fail without running the
        /// command again.
        /// </summary>
        internal void UncertainDispatchIsNotRepeated()
        {
            foreach (var finalSaveFails in new[] { false, true })
            {
                int calls = 0;
                var states = new List<string>();
                var service = Service(null, null, audit =>
                {
                    states.Add(audit.State);
                    if (finalSaveFails && audit.State == "Requested")
                    {
                        throw new IOException("fixture log failed");
                    }
                }, (_, _) =>
                {
                    calls++;
                    if (!finalSaveFails)
                    {
                        throw new TimeoutException("fixture command timeout");
                    }
                    return Task.CompletedTask;
                });
                MustFail(() => service.RequestAsync(good, default).GetAwaiter().GetResult());
                Require(service.Attempted && calls == 1 && states.SequenceEqual(finalSaveFails
                    ? new[] { "Prepared", "Requested" }
                    : new[] { "Prepared", "Unconfirmed" }), "Uncertain operation became unattempted or successful boot");
                // The repeat uses the same service instance, which keeps the knowledge that the
                // command may already have been sent.
                MustFail(() => service.RequestAsync(good, default).GetAwaiter().GetResult());
                Require(calls == 1, "Uncertain restart automatically repeated");
            }
        }

        /// <summary>
        /// A cancellation that lands while the Prepared journal is saved must stop the request and
        /// record Cancelled. A cancellation after the command has run must leave the result at
        /// Requested.
        /// </summary>
        internal void CancellationStopsOnlyBeforeDispatch()
        {
            using var token = new CancellationTokenSource();
            int runs = 0;
            var states = new List<string>();
            var service = Service(null, null, audit =>
            {
                states.Add(audit.State);
                if (audit.State == "Prepared")
                {
                    // Cancelling inside the save puts the cancellation between the durable journal
                    // and the dispatch.
                    token.Cancel();
                }
            }, (_, _) => { runs++; return Task.CompletedTask; });
            try
            {
                service.RequestAsync(good, token.Token).GetAwaiter().GetResult();
                // This exception is not an OperationCanceledException, so it escapes the catch and
                // fails the test.
                throw new Exception("Cancelled restart accepted");
            }
            catch (OperationCanceledException)
            {
            }
            Require(!service.Attempted && runs == 0 && states.SequenceEqual(new[] { "Prepared", "Cancelled" }),
                "Pre-dispatch cancellation sent command");

            using var later = new CancellationTokenSource();
            service = Service(null, null, null, (_, _) =>
            {
                runs++;
                // The token is cancelled only after the command has run, when the OS request can
                // no longer be withdrawn.
                later.Cancel();
                return Task.CompletedTask;
            });
            Require(service.RequestAsync(good, later.Token).GetAwaiter().GetResult().State == "Requested" && runs == 1 && service.Attempted,
                "Post-dispatch cancellation pretended OS request could be undone");
        }

        internal void ParallelRequestIsGated()
        {
            // The first request waits on this task at its fresh read.
            // RunContinuationsAsynchronously keeps SetResult from running the rest of that request
            // inline on this thread.
            var release = new TaskCompletionSource<FirmwareSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
            int runs = 0;
            var service = Service(_ => release.Task, null, null, (_, _) => { runs++; return Task.CompletedTask; });
            var first = service.RequestAsync(good, default);
            // The second request arrives while the first is still waiting and must fail at once.
            MustFail(() => service.RequestAsync(good, default).GetAwaiter().GetResult());
            Require(runs == 0, "Parallel command escaped gate");
            release.SetResult(good);
            Require(first.GetAwaiter().GetResult().State == "Requested" && runs == 1, "First confirmed request did not dispatch once");
        }

        internal void AuditIdCannotEscapeDirectory()
        {
            // An audit id containing "../" must be refused by Save.
            MustFail(() => FirmwareRestartService.Save(directory,
                new FirmwareRequestAudit("../escape", clock.Now, good, good, "Prepared", "unused", "")));
        }
    }

    /// <summary>
    /// Builds worker output from rows plus one more row with Identity 33 and parses it as
    /// gpu-memory. rows and fixture must be set before the call.
    /// </summary>
    private sealed class GpuMemoryDuplicate
    {
        public GpuMemoryEvidence[] rows = null!;
        public FirmwareRestartFixture fixture = null!;

        internal void ParseWithExtraRow()
        {
            PlatformReadWorker.Parse(fixture.WorkerOutput(rows.Append(MemoryFixture() with { Identity = "33" }).ToArray()), "gpu-memory");
        }
    }

    private sealed partial class ChangeHistoryFixture
    {
        public string directory = null!;

        /// <summary>
        /// Each store gets its own new folder, so no test sees another test's records.
        /// </summary>
        internal ChangeStore NewStore() => new(Path.Combine(directory, "completion-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// b fails on its own new write after a has already been written. Compensation must write
        /// back in reverse order, b first and then a, and close every record.
        /// </summary>
        internal void FailedBatchCompensatesInReverse()
        {
            var a = new FakeTarget { Target = "a", Value = "custom" };
            var b = new FakeTarget { Target = "b", Value = "old" };
            var writes = new List<string>();
            a.OnWrite = s => writes.Add("a:" + s);
            b.OnWrite = s =>
            {
                writes.Add("b:" + s);
                // Only the value new throws, so the compensating write of old succeeds.
                if (s == "new")
                {
                    throw new IOException("late failure");
                }
            };
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, r => r.Target == "a" ? a : b, null);
            MustFail(() => manager.ApplyBatch(new[] { Planned(a, "new", null), Planned(b, "new", null) }, ""));
            Require(a.Value == "custom" && b.Value == "old" && store.Records.All(r => !r.Pending), "Batch did not restore initial values");
            Require(writes.SequenceEqual(new[] { "a:new", "b:new", "b:old", "a:custom" }), "Compensation order changed");
        }

        /// <summary>
        /// The second change names the first as its predecessor. A store reloaded from disk must
        /// keep that link. Undoing the second change must reopen the first, so the original
        /// baseline stays reachable.
        /// </summary>
        internal void ChainedProfileKeepsHistory()
        {
            var a = new FakeTarget { Value = "initial" };
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => a, null);
            var first = manager.Apply(a, "first", null, null, null, "");
            manager.ApplyBatch(new[] { Planned(a, "second", first.Id) }, "");
            var reloaded = new ChangeStore(store.DirectoryPath);
            var reloadedManager = new ChangeManager(reloaded, () => false, _ => a, null);
            var last = reloaded.Records.Last();
            Require(last.PreviousRecordId == first.Id && last.BatchId.HasValue, "Missing durable predecessor/batch");
            reloadedManager.Restore(last);
            Require(a.Value == "first" && reloaded.Records[0].Pending, "Undo lost previous profile");
            reloadedManager.Restore(reloaded.Records[0]);
            Require(a.Value == "initial", "Original baseline lost");
        }

        /// <summary>
        /// a already holds first from an earlier record. When the batch fails, a must go back to
        /// first, and that earlier record must again be Applied and pending.
        /// </summary>
        internal void FailedBatchReinstatesPreviousProfile()
        {
            var a = new FakeTarget { Target = "a", Value = "original" };
            var b = new FakeTarget { Target = "b" };
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, r => r.Target == "a" ? a : b, null);
            var previous = manager.Apply(a, "first", null, null, null, "");
            b.OnWrite = s =>
            {
                if (s == "fail")
                {
                    throw new IOException("fail");
                }
            };
            MustFail(() => manager.ApplyBatch(new[] { Planned(a, "second", previous.Id), Planned(b, "fail", null) }, ""));
            Require(a.Value == "first" && previous.Pending && previous.Status == "Applied", "Previous profile was not reinstated");
            manager.Restore(previous);
            Require(a.Value == "original", "Original history no longer usable");
        }

        internal void ForeignChangeSurvivesCompensation()
        {
            var a = new FakeTarget { Target = "a" };
            var b = new FakeTarget { Target = "b" };
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, r => r.Target == "a" ? a : b, null);
            // The failing write also changes a from outside, after the batch has written a.
            // Compensation must leave that value alone and keep a's record open.
            b.OnWrite = s =>
            {
                if (s == "fail")
                {
                    a.Value = "external";
                    throw new IOException("stop");
                }
            };
            MustFail(() => manager.ApplyBatch(new[] { Planned(a, "new", null), Planned(b, "fail", null) }, ""));
            Require(a.Value == "external" && store.Records.Single(r => r.Target == "a").Pending, "Batch overwrote foreign change or lost recovery");
            // Putting back the value the batch wrote lets the restore match its expected state.
            // The target started as 1, and that is what the restore must bring back.
            a.Value = "new";
            manager.Restore(store.Records.Single(r => r.Target == "a"));
            Require(a.Value == "1", "Recovery failed");
        }

        /// <summary>
        /// Every invalid plan must be rejected in full, before a is written and before any record
        /// exists.
        /// </summary>
        internal void InvalidPlansWriteNothing()
        {
            var a = new FakeTarget { Target = "a" };
            var b = new FakeTarget { Target = "b" };
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => a, null);
            var plan = new[] { Planned(a, "2", null), Planned(b, "2", null) };
            // The plan was built while b still held its starting value, so changing b now makes
            // the plan stale.
            b.Value = "foreign";
            MustFail(() => manager.ApplyBatch(plan, ""));
            Require(a.Value == "1" && store.Records.Count == 0, "Stale plan partially wrote");
            b.Value = "1";
            // The admin check always answers false, so a target that needs admin blocks the whole
            // batch.
            b.RequiresAdmin = true;
            MustFail(() => manager.ApplyBatch(new[] { Planned(a, "2", null), Planned(b, "2", null) }, ""));
            Require(a.Value == "1" && store.Records.Count == 0, "Admin preflight partially wrote");
            // The same target appears twice in one plan.
            MustFail(() => manager.ApplyBatch(new[] { Planned(a, "2", null), Planned(a, "3", null) }, ""));
            Require(store.Records.Count == 0, "Duplicate target wrote");
            b.RequiresAdmin = false;
            // a now declares a conflict naming b.
            a.ConflictsWith = new[] { ("fixture", "b") };
            MustFail(() => manager.ApplyBatch(new[] { Planned(a, "2", null), Planned(b, "2", null) }, ""));
            Require(store.Records.Count == 0, "Overlapping plan partially wrote");
        }

        /// <summary>
        /// The undo write leaves partial and then throws. The record must become NeedsRecovery with
        /// the observed value. It must refuse to write over a value changed later, and it must
        /// complete once the target again shows exactly that observed value.
        /// </summary>
        internal void PartialUndoIsRecoverable()
        {
            var target = new FakeTarget();
            var manager = new ChangeManager(NewStore(), () => false, _ => target, null);
            var record = manager.Apply(target, "2", null, null, null, "");
            target.OnWrite = s =>
            {
                if (s == "1")
                {
                    target.Value = "partial";
                    throw new IOException("undo failure");
                }
            };
            MustFail(() => manager.Restore(record));
            Require(record.Status == "NeedsRecovery" && record.RecoveryObserved == "partial", "Partial undo not auditable");
            target.Value = "foreign";
            MustFail(() => manager.Restore(record));
            Require(target.Value == "foreign", "Recovery overwrote later external state");
            target.Value = "partial";
            target.OnWrite = null;
            manager.Restore(record);
            Require(target.Value == "1" && !record.Pending, "Known partial undo not recoverable");
        }

        internal void CorruptHistoryIsRejected()
        {
            var target = new FakeTarget();
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => target, null);
            var record = manager.Apply(target, "2", null, null, null, "");
            // A predecessor id that matches no record makes the history inconsistent, so restore
            // must fail without touching the target.
            record.PreviousRecordId = Guid.NewGuid();
            MustFail(() => manager.Restore(record));
            Require(target.Value == "2" && record.Pending, "Corrupt history mutated OS state");
        }

        internal void LastMomentChangeIsNotOverwritten()
        {
            var target = new FakeTarget();
            int reads = 0;
            int writes = 0;
            target.OnRead = () =>
            {
                // The fourth read switches the value to external, so an outside change appears
                // partway through the reads. The batch must then fail with no write and no record.
                if (++reads == 4)
                {
                    target.Value = "external";
                }
                return target.Value;
            };
            target.OnWrite = _ => writes++;
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => target, null);
            var plan = new[] { Planned(target, "2", null) };
            MustFail(() => manager.ApplyBatch(plan, ""));
            Require(target.Value == "external" && writes == 0 && store.Records.Count == 0, "Last-moment external update was overwritten");
        }

        internal void ProfilePreviewIsExact()
        {
            var registry = new FakeRegistry();
            var setting = UserSettingTarget.Settings.Single(s => s.Id == "menu-show-delay");
            // 73 is stored as a string, so the preview must carry that exact value and kind rather
            // than a default.
            registry.Write(setting, RegistryState.String("73"));
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, r => new UserSettingTarget(r.Target, (IUserRegistry)registry), null);
            var document = new OptiProfileDocument { Name = "Preview", OptimizedSettings = new Dictionary<string, bool> { [setting.Id] = true } };
            var before = new UserSettingTarget(setting.Id, (IUserRegistry)registry).Read();
            var plan = OptiProfileManager.Preview(manager, document, registry);
            Require(plan.Count == 1 && plan[0].Before == before && Json.Decode<RegistryState>(plan[0].Desired).Kind == (int)RegistryValueKind.String,
                "Preview lost exact value/type");
            var description = MainForm.DescribeProfilePlan(plan);
            // The plan description is checked for the current value, the setting's description,
            // its restart note and the admin line.
            Require(description.Contains("73") && description.Contains(setting.Description) && description.Contains(setting.RestartNote)
                && description.Contains("Administrator: nie"), "Preview lacks required information");
            Require(store.Records.Count == 0 && new UserSettingTarget(setting.Id, (IUserRegistry)registry).Read() == before, "Preview mutated user state");
            manager.ApplyBatch(plan, "");
            Require(setting.IsOptimized(registry.Read(setting)), "Approved plan did not apply");
            // Once the plan is applied the document matches the registry, so a new preview must be
            // empty.
            Require(OptiProfileManager.Preview(manager, document, registry).Count == 0, "Already matching profile not empty");
        }

        /// <summary>
        /// game-mode fails right after its value is written. Both settings must end as they were
        /// before: menu-show-delay back at 73 and game-mode absent again. Both journal records must
        /// be closed.
        /// </summary>
        internal void FailedProfileLeavesNoPartialSetting()
        {
            var registry = new FakeRegistry();
            var setting = UserSettingTarget.Settings.Single(s => s.Id == "menu-show-delay");
            registry.Write(setting, RegistryState.String("73"));
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, r => new UserSettingTarget(r.Target, (IUserRegistry)registry), null);
            registry.SettingWriteObserver = (written, value) =>
            {
                // Only writes that create a value throw, so the rollback that removes game-mode
                // again is not blocked.
                if (written.Id == "game-mode" && value.Exists)
                {
                    throw new IOException("Registry failure after write");
                }
            };
            var document = new OptiProfileDocument
            {
                Name = "Late failure",
                OptimizedSettings = new Dictionary<string, bool> { ["menu-show-delay"] = true, ["game-mode"] = true }
            };
            MustFail(() => OptiProfileManager.ApplyProfile(manager, document, registry));
            Require(Json.Decode<string>(registry.Read(setting).Data) == "73"
                && !registry.Read(UserSettingTarget.Settings.Single(s => s.Id == "game-mode")).Exists,
                "HKCU profile left a partial setting or synthetic default");
            Require(store.Records.Count == 2 && store.Records.All(r => !r.Pending), "Partial HKCU profile journal not closed");
        }
    }
}
