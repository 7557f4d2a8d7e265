/*
 * Self-tests that drive the FPS capture pipeline, its background job, staged change commits and
 * the keyboard-response registry target through fakes, then check the outcome with Require and
 * MustFail. TestFpsLifecycle gives each scenario its own capture folder under one fresh temp
 * directory, so files and locks from one scenario cannot satisfy another's checks. Each scenario
 * sets flags on an FpsLifecycleFixtureRuntime, runs a capture or job, and then inspects the
 * runtime's Runs and Stops counters, the files left in the folder and the FpsCaptureStore record.
 * The ChangeManager tests apply a value, optionally stage, change or reload it, restore it, and
 * compare against the state read beforehand.
 */
using System.Runtime.InteropServices;

namespace OptiControl;
internal static partial class SelfTests {
    static void TestFpsLifecycle() {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own root folder
        // and cannot see leftovers from another run.
        string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "optictl-fps-" + Guid.NewGuid().ToString("N"))).FullName;
        // Only builds a path; it does not create the folder. For example, "success" becomes
        // "capture-success" under the run's root, and the cancellation checks below allow that
        // folder to still be missing.
        string Folder(string name) => Path.Combine(directory, "capture-" + name);
        // A successful capture has a durable owner before launch, stops its trace once, and publishes the CSV with its summary.
        {
            string folder = Folder("success");
            // OnRun fires when the runtime is asked to launch the trace. At that moment the store
            // must already hold a manifest in state "Prepared" whose Session equals the argument
            // that follows "--session_name", which proves ownership is persisted before ETW is
            // touched.
            var runtime = new FpsLifecycleFixtureRuntime { OnRun = args => { var store = new FpsCaptureStore(folder).Read(); Require(store!.State == "Prepared" && args[Array.IndexOf(args, "--session_name") + 1] == store.Session, "Trace launched without durable owner"); } };
            var result = FpsCapture.CaptureAsync(CaptureRequest(folder), default, runtime).GetAwaiter().GetResult();
            // Stops must be exactly 1 even on success, so the trace is always stopped once. The
            // recorded arguments must include the two listed flags and must not include
            // "--stop_existing_session".
            Require(runtime.Stops == 1 && runtime.Arguments!.Contains("--no_track_input") && runtime.Arguments.Contains("--terminate_after_timed") && !runtime.Arguments.Contains("--stop_existing_session"), "Capture used unsafe session flags or skipped cleanup");
            // On success the active record is gone and a JSON summary sits next to the CSV;
            // Path.ChangeExtension maps "x.csv" to "x.json".
            Require(new FpsCaptureStore(folder).Read() == null && File.Exists(Path.Combine(folder, result.Csv)) && File.Exists(Path.Combine(folder, Path.ChangeExtension(result.Csv, ".json"))), "Success lost evidence or left active manifest");
            // Process and Scenario come from CaptureRequest, and Low01Percent equal to 100 can
            // only come from analysing the fixture's CSV.
            Require(result.Process == "fixture-game" && result.Scenario == "fixture-scene" && result.Low01Percent == 100, "Capture lost metadata or did not analyze CSV");
        }
        // Cancellation while PresentMon is running stops the trace once and is classified as cancellation.
        {
            string folder = Folder("cancel");
            // Hold keeps the fixture run from returning, so cancellation arrives while the trace
            // is live; Started completes once the run has begun.
            var runtime = new FpsLifecycleFixtureRuntime { Hold = true };
            using CancellationTokenSource cancel = new();
            // Task.Run lets this thread wait for Started and then cancel while the capture is
            // still blocked.
            var task = Task.Run(() => FpsCapture.CaptureAsync(CaptureRequest(folder), cancel.Token, runtime));
            // WaitAsync throws TimeoutException after 5 seconds if the run never starts, so a
            // broken launch fails the test instead of hanging it.
            runtime.Started.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            cancel.Cancel();
            MustFail(() => task.GetAwaiter().GetResult());
            // IsCanceled separates a cancelled capture from a faulted one; a faulted task would
            // fail this check even though MustFail passed.
            Require(task.IsCanceled && runtime.Stops == 1 && new FpsCaptureStore(folder).Read() == null, "Cancelled trace not stopped/cleared");
            // Exactly one raw CSV must remain as evidence, with no JSON summary and no leftover
            // .tmp file.
            Require(Directory.GetFiles(folder, "*.csv").Length == 1 && Directory.GetFiles(folder, "*.json").Length == 0 && Directory.GetFiles(folder, "*.tmp").Length == 0, "Cancelled capture published a success or deleted raw evidence");
        }
        // Cancellation before launch or at any later stage leaves no summary and no recovery record.
        foreach (var phase in new[] { "before", "Prepared", "Analyzing", "Saving" }) {
            // "before" cancels the token before the call; the other phases are stage names passed
            // to the stage callback, which cancels synchronously when the capture reports that
            // stage.
            string folder = Folder("cancel-" + phase);
            using CancellationTokenSource cancel = new();
            var runtime = new FpsLifecycleFixtureRuntime();
            if (phase == "before") cancel.Cancel();
            MustFail(() => FpsCapture.CaptureAsync(CaptureRequest(folder), cancel.Token, runtime, stage => { if (stage == phase) cancel.Cancel(); }).GetAwaiter().GetResult());
            // The folder may never be created when cancellation comes first, so a missing folder
            // counts as having no summary.
            Require(!Directory.Exists(folder) || Directory.GetFiles(folder, "*.json").Length == 0, "Cancellation committed a summary: " + phase);
            Require(new FpsCaptureStore(folder).Read() == null, "Cancellation left recovery despite no live trace: " + phase);
            // Cancelling at "Prepared" must still come before launch, so neither that phase nor
            // "before" may record a run or a stop.
            if (phase is "before" or "Prepared") Require(runtime.Runs == 0 && runtime.Stops == 0, "Prelaunch cancellation touched ETW");
        }
        // A failed and an ended PresentMon run both stop the trace once and do not publish a success.
        {
            // false makes the run throw an IOException; true sets Ended with no error, a run that
            // ends on its own. Both must end as a failure.
            foreach (bool phase in new[] { false, true }) {
                string folder = Folder("failure-" + phase);
                var runtime = new FpsLifecycleFixtureRuntime { Ended = phase, RunError = phase ? null : new IOException("fixture run failed") };
                MustFail(() => FpsCapture.CaptureAsync(CaptureRequest(folder), default, runtime).GetAwaiter().GetResult());
                // One stop, a cleared record, the raw CSV kept and no summary: the same outcome as
                // cancellation.
                Require(runtime.Stops == 1 && new FpsCaptureStore(folder).Read() == null && Directory.GetFiles(folder, "*.csv").Length == 1 && Directory.GetFiles(folder, "*.json").Length == 0, "Failure was published or leaked a trace");
            }
            // ToolError makes tool validation throw, which must happen before any run or stop is
            // attempted.
            var badTool = new FpsLifecycleFixtureRuntime { ToolError = new InvalidDataException("bad binary") };
            MustFail(() => FpsCapture.CaptureAsync(CaptureRequest(Folder("bad-tool")), default, badTool).GetAwaiter().GetResult());
            Require(badTool.Runs == 0 && badTool.Stops == 0, "Invalid tool launched or stopped traces");
        }
        // A persisted owner survives failed cleanup, blocks a new run, and can only be retried/completed with the same record.
        {
            string folder = Folder("recovery");
            // FailStop makes stopping the trace fail. Only FpsCleanupException is caught, so any
            // other exception type escapes and fails the test.
            var runtime = new FpsLifecycleFixtureRuntime { FailStop = true };
            FpsCleanupException? failure = null;
            try { FpsCapture.CaptureAsync(CaptureRequest(folder), default, runtime).GetAwaiter().GetResult(); }
            catch (FpsCleanupException ex) { failure = ex; }
            var manifest = new FpsCaptureStore(folder).Read();
            // Cleanup failure must leave the manifest in state "Recovery" and publish no summary.
            Require(failure != null && manifest?.State == "Recovery" && Directory.GetFiles(folder, "*.json").Length == 0, "Cleanup failure falsely succeeded or lost recovery");
            // Saving the run count proves that the refused capture below never reached a launch.
            int before = runtime.Runs;
            MustFail(() => FpsCapture.CaptureAsync(CaptureRequest(folder), default, runtime).GetAwaiter().GetResult());
            Require(runtime.Runs == before, "New measurement overwrote pending recovery");
            runtime.FailStop = false;
            // Once stopping works again, RecoverAsync must stop exactly the session named in the
            // persisted manifest and then clear it.
            FpsCapture.RecoverAsync(folder, runtime).GetAwaiter().GetResult();
            Require(new FpsCaptureStore(folder).Read() == null && runtime.LastStopped == manifest!.Session, "Recovery stopped another owner or kept stale manifest");
        }
        // Only owned trace names and well-formed manifests are accepted, and a pending manifest cannot be overwritten or cleared by another capture.
        {
            // Every listed name must fail ValidName, including a fresh GUID-based name that has a
            // path-like suffix after it.
            foreach (string name in new[] { "PresentMon", "NT Kernel Logger", "OptiControl-", "OptiControl-" + Guid.Empty.ToString("N"), "OptiControl-" + Guid.NewGuid().ToString("N") + "/other" }) Require(!OwnedFpsTrace.ValidName(name), "Foreign trace accepted");
            // Marshal.SizeOf checks the native layout of both structs; Properties must measure 120
            // bytes in a 64-bit process and 116 in a 32-bit one, chosen by IntPtr.Size.
            Require(Marshal.SizeOf<OwnedFpsTrace.Wnode>() == 48 && Marshal.SizeOf<OwnedFpsTrace.Properties>() == (IntPtr.Size == 8 ? 120 : 116), "Native ETW structure layout wrong");
            string folder = Folder("manifest");
            var store = new FpsCaptureStore(folder);
            // The lock from Acquire is held until the end of this block, so the Save and Clear
            // calls below run while it is held.
            using var owner = store.Acquire();
            var foreign = new FpsCaptureManifest { Identity = "123:10000", Seconds = 30 };
            // Session and CSV names are built from the manifest's own Id, the form that Validate
            // accepts.
            foreign.Session = "OptiControl-" + foreign.Id.ToString("N");
            foreign.Csv = "fixture-" + foreign.Id.ToString("N") + ".csv";
            store.Save(foreign);
            // A JSON round trip clones the manifest. A new Id with matching names makes a second
            // record that is well-formed but belongs to a different owner.
            var second = Json.Decode<FpsCaptureManifest>(Json.Encode(foreign))!;
            second.Id = Guid.NewGuid();
            second.Session = "OptiControl-" + second.Id.ToString("N");
            second.Csv = "fixture-" + second.Id.ToString("N") + ".csv";
            // While the first manifest is pending, neither saving nor clearing by a different Id
            // may succeed.
            MustFail(() => store.Save(second));
            MustFail(() => store.Clear(second.Id));
            Require(store.Read()!.Id == foreign.Id, "Foreign pending manifest overwritten");
            // Each name is rejected by Validate: one climbs out of the folder, one is an absolute
            // path, and one does not follow the manifest's Id.
            foreach (string csv in new[] { "../x.csv", @"C:\x.csv", "other.csv" }) {
                var bad = Json.Decode<FpsCaptureManifest>(Json.Encode(foreign))!;
                bad.Csv = csv;
                MustFail(bad.Validate);
            }
            // The session must be an owned name, and it must also match this manifest's Id; the
            // second record's valid session is rejected here.
            foreign.Session = "PresentMon";
            MustFail(foreign.Validate);
            foreign.Session = second.Session;
            MustFail(foreign.Validate);
        }
        // A held capture lock or an unusable session store blocks a new trace before launch.
        {
            string folder = Folder("lock");
            var runtime = new FpsLifecycleFixtureRuntime();
            var store = new FpsCaptureStore(folder);
            // While another holder has the capture lock, a new capture must fail without running
            // anything.
            using (store.Acquire()) {
                MustFail(() => FpsCapture.CaptureAsync(CaptureRequest(folder), default, runtime).GetAwaiter().GetResult());
            }
            Require(runtime.Runs == 0 && runtime.Stops == 0, "Concurrent capture launched");
            string blocked = Folder("storage");
            Directory.CreateDirectory(blocked);
            // A plain file at ".sessions" takes the path where the store keeps its records, as the
            // corrupt case below shows with ".sessions/active.json". The store therefore cannot be
            // used, and the capture must fail before Runs increases.
            File.WriteAllText(Path.Combine(blocked, ".sessions"), "blocked");
            MustFail(() => FpsCapture.CaptureAsync(CaptureRequest(blocked), default, runtime).GetAwaiter().GetResult());
            Require(runtime.Runs == 0, "Trace launched before durable journal");
        }
        // A background job reports its running capture, refuses a second start, and cancels on stop.
        {
            string folder = Folder("job");
            var runtime = new FpsLifecycleFixtureRuntime { Hold = true };
            // The job shares the held fixture runtime, so the snapshot below is taken while the
            // capture is still running.
            var job = new FpsCaptureJob(folder, runtime, null);
            var request = CaptureRequest(folder);
            job.Start(request);
            runtime.Started.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            var state = job.Snapshot();
            // Request is compared with ==; the request supports with-expressions, so this is a
            // record value comparison.
            Require(state != null && state.Active && state.Result == null && job.Snapshot().Request == request, "Job lost capture state");
            // A second Start is refused both for the same request and for one aimed at a different
            // directory.
            MustFail(() => job.Start(request));
            MustFail(() => job.Start(request with { Directory = Folder("wrong") }));
            // StopAsync cancels the running capture; the resulting state must be "Cancelled" with
            // no result and exactly one trace stop.
            job.StopAsync().GetAwaiter().GetResult();
            state = job.Snapshot();
            Require(state != null && !state.Active && !state.Recovery && state.Phase == "Cancelled" && state.Result == null && runtime.Stops == 1, "Stop did not cancel background job");
        }
        // A job with failed cleanup stays in recovery until a retry succeeds; a corrupt record never looks idle.
        {
            string folder = Folder("job-recovery");
            var runtime = new FpsLifecycleFixtureRuntime { FailStop = true };
            var job = new FpsCaptureJob(folder, runtime, null);
            job.Start(CaptureRequest(folder));
            // Completion is awaited with the same 5-second limit so that a job that never ends
            // fails instead of hanging.
            job.Completion.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            var state = job.Snapshot();
            // Failed cleanup leaves the job inactive but in phase "Recovery", not failed or idle.
            Require(state != null && !state.Active && state.Recovery && state.Phase == "Recovery" && state.Result == null, "Job hid failed cleanup");
            MustFail(() => job.Start(CaptureRequest(folder)));
            // While stopping still fails, a retry through StopAsync must also fail, and the job
            // stays in recovery.
            MustFail(() => job.StopAsync().GetAwaiter().GetResult());
            runtime.FailStop = false;
            // With stopping fixed, StopAsync now serves as the cleanup retry and clears recovery.
            job.StopAsync().GetAwaiter().GetResult();
            Require(!job.Snapshot().Recovery, "Job could not retry cleanup");
            string corruptFolder = Folder("corrupt");
            // An unparsable active.json must make a new job report Recovery, and StopAsync must
            // not be able to clear it.
            Directory.CreateDirectory(Path.Combine(corruptFolder, ".sessions"));
            File.WriteAllText(Path.Combine(corruptFolder, ".sessions", "active.json"), "{broken");
            var corrupt = new FpsCaptureJob(corruptFolder, runtime, null);
            Require(corrupt.Snapshot().Recovery, "Corrupt recovery pretended idle");
            MustFail(() => corrupt.StopAsync().GetAwaiter().GetResult());
            Require(corrupt.Snapshot().Recovery, "Corrupt record treated as stopped");
        }
        // A completed job keeps its published result when stopped late.
        {
            string folder = Folder("job-complete");
            var runtime = new FpsLifecycleFixtureRuntime();
            var job = new FpsCaptureJob(folder, runtime, null);
            job.Start(CaptureRequest(folder));
            // Without Hold, the fixture run returns at once, so the job finishes on its own.
            job.Completion.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            var state = job.Snapshot();
            Require(state != null && state.Phase == "Completed" && !state.Active && !state.Recovery && state.Result != null, "Completed capture not published");
            job.StopAsync().GetAwaiter().GetResult();
            // Stopping after completion must keep phase "Completed" and the published JSON, and
            // must not stop the trace a second time.
            Require(job.Snapshot().Phase == "Completed" && File.Exists(Path.Combine(folder, Path.ChangeExtension(state!.Result!.Csv, ".json"))) && runtime.Stops == 1, "Late stop invalidated a committed result");
        }
    }

    static void TestStagedChanges() {
        // A display-mode trial keeps the saved preference until confirmed, and one undo restores both.
        {
            var api = new FakeDisplayModeApi();
            var target = new DisplayModeTarget(Json.Encode(api.Identity), api);
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => target, null);
            string before = target.Read();
            // final changes the refresh rate to 144; trial takes final's current mode but keeps
            // the stored mode, so only the live mode changes at first.
            var final = DisplayModeTarget.WithRefresh(api.State, 144);
            var trial = new DisplaySnapshot(final.Current, api.State.Stored);
            var record = manager.Apply(target, Json.Encode(trial), null, null, null, "");
            Require(api.State.Current.Hertz == 144 && api.State.Stored.Hertz == 72, "Trial persisted new frequency before confirmation");
            // The hook runs inside CommitStage's write and reads the journal from disk through a
            // fresh ChangeStore. It checks that the record is Prepared, keeps the original Before,
            // and already holds both the final target and the trial checkpoint.
            api.OnWrite = _ => {
                var durable = new ChangeStore(store.DirectoryPath).Records.Single();
                Require(durable.Status == "Prepared" && durable.Before == before && durable.Desired == Json.Encode(final) && durable.RecoveryObserved == Json.Encode(trial), "Final stage not durable before mutation");
            };
            manager.CommitStage(record, Json.Encode(final));
            // Confirming the stage must not add records; the single original record is what undo
            // uses.
            Require(api.State.Stored.Hertz == 144 && store.Records.Count == 1, "Confirmation did not preserve one original undo record");
            api.OnWrite = null;
            manager.Restore(record);
            Require(target.Read() == before, "One undo did not restore pre-trial mode and saved preference");
        }
        // A prepared stage written to disk before a crash is restored by a fresh manager.
        {
            // FakeTarget starts at "1", the value Restore must bring back below.
            var target = new FakeTarget();
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => target, null);
            var record = manager.Apply(target, "2", null, null, null, "");
            // These assignments and the Save copy by hand a commit that was journaled as Prepared
            // with checkpoint "2" but never finished.
            record.Desired = "3";
            record.Status = "Prepared";
            record.RecoveryObserved = "2";
            store.Save();
            // The journal is reloaded from disk and handed to a new manager, just as after a
            // restart.
            var reloaded = new ChangeStore(store.DirectoryPath);
            var recovered = new ChangeManager(reloaded, () => false, _ => target, null);
            recovered.Restore(reloaded.Records.Single());
            Require(target.Value == "1" && !reloaded.Records.Single().Pending, "Prepared stage checkpoint not recoverable after crash");
        }
        // A failed stage write records what it left behind and can still restore the original.
        {
            var target = new FakeTarget();
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => target, null);
            var record = manager.Apply(target, "2", null, null, null, "");
            // The write of "3" leaves "partial" behind and then throws, like an interrupted
            // mutation.
            target.OnWrite = s => {
                if (s == "3") {
                    target.Value = "partial";
                    throw new IOException("stage failure");
                }
            };
            MustFail(() => manager.CommitStage(record, "3"));
            // The record must move to NeedsRecovery, record "partial" as what it left behind, and
            // keep "1" as the baseline.
            Require(record.Status == "NeedsRecovery" && record.RecoveryObserved == "partial" && record.Before == "1", "Failed commit lost original state or recovery checkpoint");
            target.OnWrite = null;
            manager.Restore(record);
            Require(target.Value == "1", "Failed commit cannot restore baseline");
        }
        // A stage never overwrites a value changed by someone else, and a closed record cannot be committed.
        {
            var target = new FakeTarget();
            var store = NewStore();
            var manager = new ChangeManager(store, () => false, _ => target, null);
            var record = manager.Apply(target, "2", null, null, null, "");
            // An outside change makes the current value differ from the record's Desired "2", so
            // the stage must be refused without touching the value or the record.
            target.Value = "external";
            MustFail(() => manager.CommitStage(record, "3"));
            Require(target.Value == "external" && record.Desired == "2" && record.Status == "Applied", "Stage overwrote foreign state");
            // Puts the applied value back before Restore; after the restore, a further commit on
            // the closed record must fail and leave "1".
            target.Value = "2";
            manager.Restore(record);
            MustFail(() => manager.CommitStage(record, "3"));
            Require(target.Value == "1", "Closed record was committed");
        }
    }

    static void TestKeyboardResponse(string directory) {
        const string key = @"Control Panel\Accessibility\Keyboard Response";
        (FakeRegistry Registry, KeyboardResponseTarget Target, ChangeStore Store, ChangeManager Manager) Fixture(string name) {
            var registry = new FakeRegistry();
            var target = new KeyboardResponseTarget(registry);
            var store = new ChangeStore(Path.Combine(directory, name));
            return (registry, target, store, new ChangeManager(store, () => false, _ => target, null));
        }
        // The preset is journaled before any registry write and verified afterwards.
        {
            var (registry, target, store, manager) = Fixture("response-preset");
            var preset = KeyboardResponseTarget.OptimizedState();
            // The preset stores 150 ms repeat delay and 15 ms repeat rate, and FilterKeys Flags
            // "27" as JSON string data with zero bounce and acceptance delays.
            Require(KeyboardResponseTarget.ParseMilliseconds(preset, "AutoRepeatDelay") == 150 && KeyboardResponseTarget.ParseMilliseconds(preset, "AutoRepeatRate") == 15, "Wrong repeat timings");
            Require(Json.Decode<string>(preset.Values["Flags"].Data) == "27" && KeyboardResponseTarget.ParseMilliseconds(preset, "BounceTime") == 0 && KeyboardResponseTarget.ParseMilliseconds(preset, "DelayBeforeAcceptance") == 0, "Wrong FilterKeys registry preset");
            // The observer fires on every raw registry write and rereads the journal from disk, so
            // a write made before the record is durably Prepared fails.
            registry.RawWriteObserver = (_, _, _) => Require(new ChangeStore(store.DirectoryPath).Records.Single().Status == "Prepared", "Registry mutation before durable journal");
            // Five raw writes are expected, one per preset value, and reading the target back must
            // be equivalent to the preset.
            Require(manager.Apply(target, Json.Encode(preset), null, null, null, "").Status == "Applied" && registry.RawWrites == 5 && target.Equivalent(target.Read(), Json.Encode(preset)), "Preset not written or verified");
        }
        // Undo restores the original types, values and absent values.
        {
            var (registry, target, _, manager) = Fixture("response-originals");
            // The originals are string-typed timings, a DWORD Flags and an odd BounceTime string,
            // while DelayBeforeAcceptance stays absent.
            registry.WriteRaw(key, "AutoRepeatDelay", RegistryState.String("1000"));
            registry.WriteRaw(key, "AutoRepeatRate", RegistryState.String("500"));
            registry.WriteRaw(key, "Flags", RegistryState.Dword(126));
            registry.WriteRaw(key, "BounceTime", RegistryState.String("unusual-original"));
            string before = target.Read();
            var record = manager.Apply(target, Json.Encode(KeyboardResponseTarget.OptimizedState()), null, null, null, "");
            manager.Restore(record);
            Require(target.Equivalent(before, target.Read()), "Original types/values/absence were replaced with defaults");
            // Kind 4 is the Windows registry type code REG_DWORD, matching the Dword seed, and the
            // value that was absent must still be absent.
            Require(!registry.ReadRaw(key, "DelayBeforeAcceptance").Exists && registry.ReadRaw(key, "Flags").Kind == 4, "Original absence/type lost");
        }
        // Undo restores whether the key existed and recreates no absent value.
        foreach (bool existed in new[] { false, true }) {
            var (registry, target, _, manager) = Fixture("response-key-" + existed);
            // Each pass starts with the key either missing or present; Restore must bring back
            // exactly that state.
            if (existed) registry.EnsureSubKeyExists(key);
            var record = manager.Apply(target, Json.Encode(KeyboardResponseTarget.OptimizedState()), null, null, null, "");
            manager.Restore(record);
            Require(registry.SubKeyExists(key) == existed, "Original key presence lost");
            // None of the preset's value names may remain after undo, since none existed before.
            Require(KeyboardResponseTarget.ValueNames.All(name => !registry.ReadRaw(key, name).Exists), "Absent original recreated as default value");
        }
    }
}
