    /*
     * Runs a fixed sequence of asynchronous checks against the main form's game-session monitor,
     * and separately counts how UI pages first appear and paint. Each case builds a disposable
     * fixture with fake write targets, drives the form through ReconcileWizardGamesAsync,
     * SetWizardModuleAsync or Work, and reports through RunCaseAsync and Expect. Several cases
     * block the fixture's background read on a ManualResetEventSlim, so a stop, reconfigure or
     * runtime swap can happen while an observation is still in flight. Whatever happens, a JSON
     * results file is written and the root form and message loop are closed at the end.
     */
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    namespace OptiControl;

    public sealed partial class MainForm : Form
    {
        private sealed partial class SessionMonitorHarness
        {
            /// <summary>
            /// Being async void, nothing can await this handler, so every exception must be handled
            /// inside it: anything escaping a case lands in the catch below, and the finally block
            /// still writes the results and ends the message loop.
            /// </summary>
            internal async void RunSessionMonitorTests(object? sender, EventArgs e)
            {
                try
                {
                    // Expects a failed process read to stop the Pro runtime, disable the stored
                    // module and restore game priority, background priority and the static target,
                    // while the unrelated profile's target keeps its applied value.
                    await RunCaseAsync("native_session_monitor_read_failure_restores_only_own_profile", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("read-failure");
                        // Throwing from the background-process delegate stands for a failed
                        // observation of running processes.
                        f.Background = () => throw new IOException("fixture observation failed");
                        await f.Form.ReconcileWizardGamesAsync();
                        Expect(!f.Runtime.Enabled && !f.Form.WizardStore.Load().Module("pro").Enabled && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && f.BackgroundTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && f.StaticTarget.Value == "original", "Read failure left session or static Pro changes active");
                        // Only records whose owner starts with wizard:pro must end up not pending;
                        // the ordinal comparison keeps the prefix match independent of culture
                        // rules.
                        Expect(f.ForeignTarget.Value == "foreign applied" && f.Store.Records.Where(r => r.OperationOwner.StartsWith("wizard:pro", StringComparison.Ordinal)).All(r => !r.Pending), "Read failure restored unrelated changes or lost own rollback");
                        // The failure must show in the status text together with the rollback
                        // message, produce no feedback entry, and leave the reconcile guard, busy
                        // flag and disabled body all released.
                        Expect(f.Form.status.Text.Contains("fixture observation failed") && f.Form.status.Text.Contains("Cofnięto własne zmiany") && f.Feedback.Count == 0 && !f.Form.wizardReconcileActive && !f.Form.busy && f.Form.body.Enabled, "Read failure lost cause, showed feedback or left guard locked");
                    });
                    await RunCaseAsync("native_session_monitor_failed_cleanup_keeps_recovery_and_can_retry", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("recovery");
                        f.Background = () => throw new IOException("fixture observation failed");
                        // The hook fails only the restoring write of Normal, after leaving "known
                        // partial" in the target, so the earlier apply write still succeeds and
                        // the rollback breaks halfway.
                        f.GameTarget.OnWrite = value =>
                        {
                            if (value == Json.Encode((int)ProcessPriorityClass.Normal))
                            {
                                f.GameTarget.Value = "known partial";
                                throw new IOException("fixture rollback failed");
                            }
                        };
                        await f.Form.ReconcileWizardGamesAsync();
                        // A new ChangeStore over the same directory reads what was saved, so the
                        // recovery state must be stored in that directory, not only held in
                        // memory; Single also requires exactly one priority record for this game.
                        ChangeRecord record = new ChangeStore(f.Store.DirectoryPath).Records.Single(r => r.Kind == "priority" && r.Target == f.Game.Identity);
                        Expect(record.Status == "NeedsRecovery" && record.RecoveryObserved == "known partial" && !f.Runtime.Enabled && !f.Form.WizardStore.Load().Module("pro").Enabled, "Failed cleanup was hidden or not durable");
                        // The remaining targets must still be restored after the game restore
                        // failed, and the status must carry both the observation error and the
                        // rollback error.
                        Expect(f.StaticTarget.Value == "original" && f.BackgroundTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && f.ForeignTarget.Value == "foreign applied" && f.Form.status.Text.Contains("fixture observation failed") && f.Form.status.Text.Contains("fixture rollback failed"), "Cleanup stopped after one error or hid initial error");
                        // Removing the hook lets the next restore succeed, so the user stop below
                        // must complete the pending recovery from "known partial" back to Normal.
                        f.GameTarget.OnWrite = null;
                        await f.Form.SetWizardModuleAsync("pro", false, true, null);
                        Expect(f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && f.Store.Records.Where(r => r.OperationOwner.StartsWith("wizard:pro", StringComparison.Ordinal)).All(r => !r.Pending), "User stop could not recover the known partial state");
                    });
                    await RunCaseAsync("native_session_monitor_profile_save_failure_does_not_prevent_rollback", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("save-failure");
                        f.Background = () => throw new IOException("fixture observation failed");
                        // Holding the temporary profile file open with FileShare.None makes the
                        // profile save fail during this one reconcile; the using without braces
                        // covers only the next statement, so the lock is gone before the retry.
                        using (new FileStream(Path.Combine(f.Store.DirectoryPath, "wizard-profiles.json.tmp"), FileMode.Create, FileAccess.Write, FileShare.None))
                            await f.Form.ReconcileWizardGamesAsync();
                        Expect(!f.Runtime.Enabled && f.StaticTarget.Value == "original" && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && f.Form.status.Text.Contains("Zapis profilu") && f.Form.status.Text.Contains("fixture observation failed"), "Profile save error hid or prevented rollback");
                        // Because the save failed, the stored profile must still read as enabled
                        // even though the runtime was rolled back.
                        Expect(f.Form.WizardStore.Load().Module("pro").Enabled && !f.Form.wizardReconcileActive && f.Feedback.Count == 0, "Save failure was falsely presented as a persisted disabled profile");
                        // With the file released, an explicit stop must now save the disabled
                        // profile.
                        await f.Form.SetWizardModuleAsync("pro", false, true, null);
                        Expect(!f.Form.WizardStore.Load().Module("pro").Enabled, "Save retry failed");
                    });
                    // A read blocked for up to ten seconds must stay the only read while the timer
                    // and four direct calls try to start more.
                    await RunCaseAsync("native_session_monitor_timer_does_not_overlap_slow_observations", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("overlap");
                        using ManualResetEventSlim release = new();
                        // RunContinuationsAsynchronously keeps the test's continuation from
                        // running inline inside TrySetResult on the thread that is about to block
                        // in the read.
                        TaskCompletionSource<bool> started = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Incremented with Interlocked because the delegate runs on whatever
                        // thread performs the read.
                        int reads = 0;
                        f.Background = () =>
                        {
                            Interlocked.Increment(ref reads);
                            started.TrySetResult(true);
                            // The ten-second cap makes a case that is never released fail with a
                            // timeout instead of hanging the whole harness.
                            if (!release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Fixture not released");
                            return new[] { f.BackgroundProcess };
                        };
                        // Deliberately not awaited, so this reconcile stays in flight while the
                        // later calls run.
                        Task first = f.Form.ReconcileWizardGamesAsync();
                        // Waiting until the read has begun guarantees the later calls overlap it
                        // rather than racing its start.
                        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                        try
                        {
                            // With a 15 ms interval, the 80 ms delay below gives the timer about
                            // five chances to fire (80 / 15 ≈ 5) while the first read is still
                            // blocked.
                            f.Form.sessionTimer.Interval = 15;
                            f.Form.sessionTimer.Start();
                            for (int i = 0; i < 4; i++)
                                await f.Form.ReconcileWizardGamesAsync();
                            await Task.Delay(80);
                            // reads must be exactly 1, the blocked first read, and the UI must
                            // stay usable because an observation does not count as a busy
                            // operation.
                            Expect(reads == 1 && !f.Form.busy && f.Form.body.Enabled, "Timer overlapped read or disabled UI during observation");
                        }
                        finally
                        {
                            // Stopping the timer before releasing the read prevents a new tick
                            // from starting a second read once the guard clears.
                            f.Form.sessionTimer.Stop();
                            release.Set();
                            await first.WaitAsync(TimeSpan.FromSeconds(5));
                        }
                        // A successful observation that returns the background process leaves the
                        // profile running and sends no feedback.
                        Expect(!f.Form.wizardReconcileActive && f.Runtime.Enabled && f.Feedback.Count == 0, "Completed observation retained guard or sent feedback");
                    });
                    // A user stop issued while a read is blocked must win: the late result may not
                    // re-enable the profile, add records or raise game priority again.
                    await RunCaseAsync("native_session_monitor_stale_read_cannot_restart_stopped_profile", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("stale-stop");
                        using ManualResetEventSlim release = new();
                        TaskCompletionSource<bool> started = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        f.Background = () =>
                        {
                            started.TrySetResult(true);
                            if (!release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Fixture not released");
                            return new[] { f.BackgroundProcess };
                        };
                        Task read = f.Form.ReconcileWizardGamesAsync();
                        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                        // Captured right after the stop, so the comparison after release proves
                        // the late read wrote no change records.
                        int records;
                        try
                        {
                            await f.Form.SetWizardModuleAsync("pro", false, true, null);
                            records = f.Store.Records.Count;
                        }
                        finally
                        {
                            release.Set();
                            await read.WaitAsync(TimeSpan.FromSeconds(5));
                        }
                        Expect(!f.Runtime.Enabled && !f.Form.WizardStore.Load().Module("pro").Enabled && f.Store.Records.Count == records && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && !f.Form.wizardReconcileActive, "Late observation reactivated manually stopped profile");
                    });
                    // When applying priority to a second game fails, the whole Pro scope must roll
                    // back, including the first game and the static target.
                    await RunCaseAsync("native_session_monitor_apply_failure_restores_full_pro_scope", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("apply-failure");
                        // A different process id and a start time five ticks later make this a
                        // distinct game next to the fixture's own game.
                        DetectedGame second = new() { ProcessId = 125, ProcessName = "fixture-game-two", DisplayName = "fixture second game", StartTime = f.Game.StartTime.AddTicks(5), CurrentPriority = ProcessPriorityClass.Normal };
                        // The hook is attached before the game list changes, so the very first
                        // AboveNormal write to this target throws.
                        SessionMonitorTarget target = f.Get("priority", second.Identity);
                        target.OnWrite = value =>
                        {
                            if (value == Json.Encode((int)ProcessPriorityClass.AboveNormal))
                                throw new IOException("fixture apply failed");
                        };
                        f.UpdateGames(new[] { f.Game, second });
                        await f.Form.ReconcileWizardGamesAsync();
                        Expect(!f.Runtime.Enabled && !f.Form.WizardStore.Load().Module("pro").Enabled && f.StaticTarget.Value == "original" && target.Value == Json.Encode((int)ProcessPriorityClass.Normal) && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal), "Session apply failure left part of Pro active");
                        Expect(f.Form.status.Text.Contains("fixture apply failed") && f.Feedback.Count == 0 && f.ForeignTarget.Value == "foreign applied", "Apply failure hid error or touched unrelated profile");
                    });
                    // A failing static restore must be saved as needing recovery without stopping
                    // the session rollback, then succeed on an explicit stop.
                    await RunCaseAsync("native_session_monitor_static_cleanup_failure_remains_recoverable", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("static-recovery");
                        f.Background = () => throw new IOException("fixture observation failed");
                        // Only the restoring write of "original" fails, after leaving "partial
                        // static" in the target as the observed state.
                        f.StaticTarget.OnWrite = value =>
                        {
                            if (value == "original")
                            {
                                f.StaticTarget.Value = "partial static";
                                throw new IOException("fixture static restore failed");
                            }
                        };
                        await f.Form.ReconcileWizardGamesAsync();
                        // Read back from disk by target alone; Single requires exactly one record
                        // for the static target.
                        ChangeRecord record = new ChangeStore(f.Store.DirectoryPath).Records.Single(r => r.Target == f.StaticTarget.Target);
                        Expect(record.Status == "NeedsRecovery" && record.RecoveryObserved == "partial static" && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && !f.Runtime.Enabled && !f.Form.WizardStore.Load().Module("pro").Enabled, "Static cleanup failure was lost or prevented session rollback");
                        // The status must keep the original observation error, the profile section
                        // and the static restore error together.
                        Expect(f.Form.status.Text.Contains("fixture observation failed") && f.Form.status.Text.Contains("Profil:") && f.Form.status.Text.Contains("fixture static restore failed") && f.ForeignTarget.Value == "foreign applied", "Static recovery lost cause or affected foreign profile");
                        f.StaticTarget.OnWrite = null;
                        await f.Form.SetWizardModuleAsync("pro", false, true, null);
                        // The retry must restore the static value and clear the pending state of
                        // the same record, found again by its Id.
                        Expect(f.StaticTarget.Value == "original" && !new ChangeStore(f.Store.DirectoryPath).Records.Single(r => r.Id == record.Id).Pending, "Static recovery retry failed");
                    });
                    // Stops and re-enables the same runtime object while an old read is blocked;
                    // the old read's later failure must be ignored.
                    await RunCaseAsync("native_session_monitor_stale_error_preserves_reconfigured_same_runtime", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("stale-reconfigure");
                        using ManualResetEventSlim release = new();
                        TaskCompletionSource<bool> started = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        f.Background = () =>
                        {
                            started.TrySetResult(true);
                            if (!release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Fixture not released");
                            throw new IOException("obsolete observation failed");
                        };
                        Task observation = f.Form.ReconcileWizardGamesAsync();
                        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                        int records;
                        int feedback;
                        try
                        {
                            await f.Form.SetWizardModuleAsync("pro", false, true, null);
                            // Replaced before re-enabling so observations under the new
                            // configuration succeed, while the blocked delegate still throws its
                            // old error.
                            f.Background = () => new[] { f.BackgroundProcess };
                            await f.Form.SetWizardModuleAsync("pro", true, true, null);
                            // The reference check proves the case really exercises reuse of the
                            // same runtime object and not a new one.
                            Expect(ReferenceEquals(f.Form.wizardGameSessions, f.Runtime) && f.Runtime.Enabled, "Fixture did not reconfigure the same runtime");
                            records = f.Store.Records.Count;
                            feedback = f.Feedback.Count;
                        }
                        finally
                        {
                            release.Set();
                            await observation.WaitAsync(TimeSpan.FromSeconds(5));
                        }
                        // The reconfigured profile must still be active with the game at
                        // AboveNormal after the obsolete error arrives.
                        Expect(f.Runtime.Enabled && f.Form.WizardStore.Load().Module("pro").Enabled && f.Runtime.ActiveIdentities.Contains(f.Game.Identity) && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.AboveNormal), "Old observation disabled a newly reconfigured profile");
                        // Comparing against counts taken before release shows the stale failure
                        // added no records or feedback and did not overwrite the status.
                        Expect(f.Store.Records.Count == records && f.Feedback.Count == feedback && !f.Form.status.Text.Contains("obsolete observation failed") && !f.Form.wizardReconcileActive, "Old observation created records or replaced current status");
                    });
                    // Installs a replacement runtime while the old one's read is blocked; the old
                    // runtime's failure must not stop or disable the replacement.
                    await RunCaseAsync("native_session_monitor_stale_error_preserves_replacement_runtime", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("stale-instance");
                        using ManualResetEventSlim release = new();
                        TaskCompletionSource<bool> started = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        f.Background = () =>
                        {
                            started.TrySetResult(true);
                            if (!release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Fixture not released");
                            throw new IOException("old runtime failed");
                        };
                        Task observation = f.Form.ReconcileWizardGamesAsync();
                        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                        // The target delegate routes the replacement's writes to the same fixture
                        // targets, so its effects are visible in the same checks.
                        WizardGameSessions replacement = new(f.Manager, new WizardExecutionContext(f.Store.DirectoryPath) { Target = (kind, target) => f.Get(kind, target) })
                        {
                            Background = () => new[] { f.BackgroundProcess }
                        };
                        try
                        {
                            // Configured from the stored Pro module and reconciled with the
                            // current games before being placed on the form, so it is already
                            // active when the swap happens.
                            replacement.Configure(f.Form.WizardStore.Load().Module("pro"));
                            replacement.Reconcile(f.Games);
                            f.Form.wizardGameSessions = replacement;
                        }
                        finally
                        {
                            release.Set();
                            await observation.WaitAsync(TimeSpan.FromSeconds(5));
                        }
                        // The static target keeps its applied value, showing the old runtime's
                        // error triggered no rollback through the replacement.
                        Expect(replacement.Enabled && replacement.ActiveIdentities.Contains(f.Game.Identity) && f.Form.WizardStore.Load().Module("pro").Enabled && f.StaticTarget.Value == "static applied" && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.AboveNormal), "Old runtime observation stopped its replacement");
                        Expect(!f.Form.status.Text.Contains("old runtime failed") && f.Feedback.Count == 0 && !f.Form.wizardReconcileActive, "Old instance error reached the new runtime UI");
                    });
                    // An empty game list ends only the game session: the profile stays enabled and
                    // the static change stays applied, and a returning game starts a new session
                    // without feedback.
                    await RunCaseAsync("native_session_monitor_normal_lifecycle_preserves_enabled_profile", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("lifecycle");
                        f.UpdateGames(Array.Empty<DetectedGame>());
                        await f.Form.ReconcileWizardGamesAsync();
                        // With no games, no identities may remain active and the game priority
                        // must be back at Normal.
                        Expect(f.Runtime.Enabled && f.Form.WizardStore.Load().Module("pro").Enabled && f.Runtime.ActiveIdentities.Count == 0 && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.Normal) && f.StaticTarget.Value == "static applied", "Last game close disabled static profile or leaked game priority");
                        f.UpdateGames(new[] { f.Game });
                        await f.Form.ReconcileWizardGamesAsync();
                        Expect(f.Runtime.ActiveIdentities.Contains(f.Game.Identity) && f.GameTarget.Value == Json.Encode((int)ProcessPriorityClass.AboveNormal) && f.Feedback.Count == 0, "Next game did not start a scoped session quietly");
                    });
                    // Three conditions must each skip observation: a busy form, a running FPS
                    // capture and a stopped runtime; reads must stay at zero throughout.
                    await RunCaseAsync("native_session_monitor_busy_fps_and_inactive_paths_do_not_observe", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("paused");
                        int reads = 0;
                        f.Background = () =>
                        {
                            reads++;
                            return new[] { f.BackgroundProcess };
                        };
                        // Setting busy directly simulates another operation already running.
                        f.Form.busy = true;
                        await f.Form.ReconcileWizardGamesAsync();
                        f.Form.busy = false;
                        Expect(reads == 0, "Busy operation allowed an overlapping observation");
                        // Hold keeps the fake capture running until it is stopped, and Started
                        // completes once it begins, so the reconcile below runs during a live
                        // capture.
                        FpsLifecycleFixtureRuntime runtime = new() { Hold = true };
                        string fpsDirectory = Path.Combine(f.Store.DirectoryPath, "Fps");
                        f.Form.fpsJob = new FpsCaptureJob(fpsDirectory, runtime, null);
                        f.Form.fpsJob.Start(new FpsCaptureRequest(123, f.Game.StartTime.Ticks, "fixture-game", 30, fpsDirectory, "fixture", "fixture"));
                        await runtime.Started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                        try
                        {
                            await f.Form.ReconcileWizardGamesAsync();
                            Expect(reads == 0 && f.Runtime.Enabled, "FPS measurement triggered session reads or changes");
                        }
                        finally
                        {
                            // Stopped in finally so the capture job cannot outlive the case even
                            // when the expectation fails.
                            await f.Form.fpsJob.StopAsync();
                        }
                        // Stopping the runtime makes the session inactive, so the third reconcile
                        // must return without reading processes.
                        f.Runtime.Stop();
                        await f.Form.ReconcileWizardGamesAsync();
                        Expect(reads == 0 && !f.Form.wizardReconcileActive, "Inactive session still observed processes");
                    });
                    // The third argument marks work as background: it must report through the
                    // status only, while foreground work records one feedback entry per call.
                    await RunCaseAsync("native_background_work_suppresses_feedback_and_foreground_keeps_it", async () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("feedback");
                        // Both background calls, success and failure, must leave the feedback list
                        // empty, yet the failure text must reach the status.
                        await f.Form.Work(() => Task.CompletedTask, "quiet success", true);
                        await f.Form.Work(() => Task.FromException(new IOException("quiet failure")), "unused", true);
                        Expect(f.Feedback.Count == 0 && f.Form.status.Text.Contains("quiet failure") && !f.Form.busy && f.Form.body.Enabled, "Background work notified or lost failure status");
                        await f.Form.Work(() => Task.CompletedTask, "foreground success", false);
                        await f.Form.Work(() => Task.FromException(new IOException("foreground failure")), "unused", false);
                        // Feedback holds (message, isError) pairs; for the failed foreground call
                        // the recorded message is the exception text "foreground failure", not the
                        // "unused" argument.
                        Expect(f.Feedback.SequenceEqual(new[] { ("foreground success", false), ("foreground failure", true) }), "Explicit operation feedback was removed or duplicated");
                    });
                    // Synchronous case wrapped as a completed task, since detection runs through
                    // an explicit Scan call.
                    await RunCaseAsync("native_game_detection_updates_status_without_toast_or_mutation", () =>
                    {
                        using SessionMonitorFixture f = CreateFixture("detection");
                        // The existing detector is disposed and cleared so
                        // EnsureGameDetectorStarted installs one that reads the fixture's game
                        // list.
                        f.Form.gameDetector.Dispose();
                        f.Form.gameDetector = null;
                        int records = f.Store.Records.Count;
                        f.Form.EnsureGameDetectorStarted(new UniversalGameDetector(() => f.Games));
                        // Stopping the detector and then scanning once by hand yields exactly one
                        // deterministic detection pass.
                        f.Form.gameDetector.Stop();
                        f.Form.gameDetector.Scan();
                        // Detection may only update the status: no toast attached to a parent, no
                        // new change records, and silent checks, zero opacity, hidden taskbar
                        // entry and the overlay hotkey flag left as they were.
                        Expect(f.Form.status.Text.Contains("Wykryto grę: fixture game") && f.Form.toast.Parent == null && f.Store.Records.Count == records && f.Form.SilentChecks && f.Form.Opacity == 0d && !f.Form.ShowInTaskbar && !f.Form.overlayHotkey, "Detector opened feedback or changed settings");
                        return Task.CompletedTask;
                    });
                }
                catch (Exception exception)
                {
                    // Only exceptions not reported inside a case reach here; they count as one
                    // extra failure, kept with the full exception text.
                    failed++;
                    results.Add(new { name = "native_session_monitor_harness", passed = false, detail = exception.ToString() });
                }
                finally
                {
                    // Always written, even after an unexpected exception; ok is true only when
                    // failed is 0, and complete with timedOut false marks a normal finish.
                    File.WriteAllText(Path.Combine(directory, "session-monitor-results.json"), Json.Encode(new { ok = failed == 0, failed, results, complete = true, timedOut = false }));
                    root.Close();
                    // Closing the root form alone does not end the run; ExitThread stops the
                    // application context's message loop.
                    context.ExitThread();
                }
            }
        }

        private sealed partial class UiHarness
        {
            /// <summary>
            /// Keyed by change-record target; a record whose target has a fixture is routed to that
            /// fixture instead of the platform.
            /// </summary>
            public Dictionary<string, UiFixture> fixtures;
            /// <summary>
            /// Counts pages that were already visible when added to the body.
            /// </summary>
            public int prematurePages;
            public int paintedPages;
            /// <summary>
            /// Counts pages whose first paint happened with bounds different from the body's client
            /// area.
            /// </summary>
            public int badFirstPaints;
            public StringBuilder output;
            public List<object> timings;
            public KeyboardResponseTarget inputRegistryTarget;
            public string originalInputRegistry;
            public int exit;

            /// <summary>
            /// Records without a matching fixture fall back to Platform.TargetFor, so fixture and
            /// real targets can be mixed in one change store.
            /// </summary>
            internal IChangeTarget ResolveTarget(ChangeRecord record) =>
                fixtures.TryGetValue(record.Target, out UiFixture? fixture) ? fixture : Platform.TargetFor(record);

            /// <summary>
            /// Handles a page control being added: a page already visible at that moment counts as
            /// premature, and a paint handler checks its first paint.
            /// </summary>
            internal void OnPageAdded(object? sender, ControlEventArgs args)
            {
                Control root = args.Control;
                if (root.Visible) prematurePages++;
                // Each page gets its own flag through the closure, so only its first paint is
                // counted and checked.
                bool first = true;
                root.Paint += (_, _) =>
                {
                    if (!first) return;
                    first = false;
                    paintedPages++;
                    // A first paint whose bounds differ from the body's client rectangle means the
                    // page was painted before being sized to fill the body.
                    if (root.Bounds != form.body.ClientRectangle) badFirstPaints++;
                };
            }
        }
    }
