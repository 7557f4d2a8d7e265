/*
 * Runs the program's self-tests and read-only diagnostic probes. Test groups take a recording
 * callback of (name, action) and register named actions with it. Any exception thrown inside an
 * action, whether by Require, MustFail or the code under test, counts as that test's failure.
 * VerifyAppCatalog supplies a callback that runs each action, collects PASS or FAIL and writes a
 * JSON report. The Probe methods call the real services, write a JSON file into the given
 * directory (ProbeDebloat only when its scan succeeds) and return 0 on success or 1 on failure,
 * which suits a process exit code.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// Registers the app catalog and uninstall tests in order. The clock, the sample app and the
    /// view values are created once and passed to every uninstall scenario below.
    /// </summary>
    private static void AppCatalogTests(string directory, Action<string, Action> record)
    {
        // A 64-bit OS covers two registry views with 64 as the primary one, for example views=2
        // and primary=64. Otherwise there is one view and the primary is 32.
        int views = Environment.Is64BitOperatingSystem ? 2 : 1;
        int primary = views == 2 ? 64 : 32;
        var clock = new CrashFixtureClock();
        // This sample app lives under HKCU in the primary view and is the registration shared by
        // all the uninstall scenarios.
        var sample = AppFixtureSource.App("Fixture", "HKCU", primary);
        record("app_catalog_identity_restricts_hives_views_and_single_subkeys", () =>
        {
            // All four combinations of HKCU or HKLM with view 32 or 64 must validate with a plain
            // braced subkey name.
            foreach (var hive in new[] { "HKCU", "HKLM" })
                foreach (var view in new[] { 32, 64 }) new AppIdentity(hive, view, "{A}").Validate();
            // Each rejected identity changes one field of a valid one: a hive outside HKCU/HKLM,
            // view 0, an empty name, "..", a backslash or a forward slash separator, an embedded
            // NUL, or a 256-character name.
            foreach (var id in new[] {
                new AppIdentity("HKCR", 64, "A"), new AppIdentity("HKCU", 0, "A"), new AppIdentity("HKCU", 64, ""),
                new AppIdentity("HKCU", 64, ".."), new AppIdentity("HKCU", 64, @"a\b"), new AppIdentity("HKCU", 64, "a/b"),
                new AppIdentity("HKCU", 64, "a\0b"), new AppIdentity("HKCU", 64, new string('a', 256))})
                MustFail(id.Validate);
            // Pins the length boundary: 255 characters pass, while the 256-character name above
            // must fail.
            new AppIdentity("HKCU", 64, new string('a', 255)).Validate();
        });
        record("app_catalog_cancellation_stops_before_and_between_sources", () =>
        {
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before any read, so ReadAsync must throw before
                // consulting the source at all, which the ScopeCalls check confirms.
                cancellation.Cancel();
                var preSource = new AppFixtureSource();
                // The throw after a completed read turns an unexpected success into a failure. The
                // catch accepts only OperationCanceledException, so any other exception escapes
                // and fails the test.
                try { new AppUninstallCatalog(preSource).ReadAsync(cancellation.Token).GetAwaiter().GetResult(); throw new Exception("Cancelled read succeeded"); }
                catch (OperationCanceledException) { }
                Require(preSource.ScopeCalls == 0, "Precancelled source ran");
                using var midCancellation = new CancellationTokenSource();
                // The callback cancels the second token during the first source call and still
                // returns an empty, successfully read part. The catalog must therefore notice the
                // cancellation between sources, not only at the start.
                preSource.OnScope = (hive, view, _) => { midCancellation.Cancel(); return new AppCatalogPart(hive, view, AppReadState.Read, Array.Empty<InstalledApp>(), "", false); };
                try { new AppUninstallCatalog(preSource).ReadAsync(midCancellation.Token).GetAwaiter().GetResult(); throw new Exception("Midcancelled read succeeded"); }
                catch (OperationCanceledException) { }
                // ScopeCalls accumulates on the same fixture. It was 0 after the first read, so 1
                // means the second read stopped right after its first scope.
                Require(preSource.ScopeCalls == 1, "Cancelled read continued into another source");
            }
        });
        // Each uninstall scenario receives the same directory, clock and sample. RunAppUninstall
        // then registers further cases that use the view count and primary view.
        record("app_uninstall_msi_uses_exact_guid_interactive_system_installer", () => UninstallMsiUsesExactGuidInteractiveSystemInstaller(directory, clock, sample));
        record("app_uninstall_vendor_preserves_arguments_and_expands_path_without_shell", () => UninstallVendorPreservesArgumentsAndExpandsPathWithoutShell(directory, clock, sample));
        record("app_uninstall_ambiguous_remote_relative_script_and_control_commands_are_rejected", () => UninstallRejectsAmbiguousRemoteRelativeScriptAndControlCommands(directory, clock, sample));
        record("app_uninstall_admin_mode_refuses_user_writable_uninstallers", () => UninstallAdminModeRefusesUserWritableUninstallers(directory, clock, sample));
        record("app_uninstall_protected_component_update_and_no_remove_never_offer_direct_launch", () => UninstallProtectedComponentUpdateAndNoRemoveNeverOfferDirectLaunch(directory, clock, sample));
        record("app_uninstall_registration_and_approved_plan_are_revalidated_before_audit", () => UninstallRevalidatesRegistrationAndApprovedPlanBeforeAudit(directory, clock, sample));
        record("app_uninstall_durable_prepared_precedes_start_and_started_is_not_removed", () => UninstallDurablePreparedPrecedesStartAndStartedIsNotRemoved(directory, clock, sample));
        record("app_uninstall_start_failure_is_audited_without_success", () => UninstallStartFailureIsAuditedWithoutSuccess(directory, clock, sample));
        record("app_uninstall_audit_failure_blocks_start_or_reports_uncertain_started", () => UninstallAuditFailureBlocksStartOrReportsUncertainStarted(directory, clock, sample));
        record("app_uninstall_cancellation_before_start_never_invokes_launcher", () => UninstallCancellationBeforeStartNeverInvokesLauncher(directory, clock, sample));
        record("app_uninstall_duplicate_and_live_process_guards_release_only_after_exit", () => UninstallDuplicateAndLiveProcessGuardsReleaseOnlyAfterExit(directory, clock, sample));
        record("app_uninstall_disposed_service_and_audit_id_cannot_launch_or_escape_directory", () => UninstallDisposedServiceAndAuditIdCannotLaunchOrEscapeDirectory(directory, clock, sample));
        record("app_uninstall_dispose_during_preparation_cancels_before_launch", () => UninstallDisposeDuringPreparationCancelsBeforeLaunch(directory, clock, sample));
        RunAppUninstall(record, clock, views, primary);
    }

    /// <summary>
    /// Creates the directory, runs every app catalog test through a callback that catches
    /// exceptions, and writes app-catalog-results.json. A failed test keeps the full exception text
    /// in detail, while the console shows only the message. Returns 0 when nothing failed,
    /// otherwise 1.
    /// </summary>
    public static int VerifyAppCatalog(string directory)
    {
        Directory.CreateDirectory(directory);
        // The lambda below updates the captured failures counter and appends anonymous result
        // objects in registration order, and both feed the JSON.
        var tests = new List<object>(); int failures = 0;
        AppCatalogTests(directory, (name, run) =>
        {
            try { run(); tests.Add(new { name, ok = true, detail = "" }); Console.WriteLine($"PASS {name}"); }
            catch (Exception exception) { failures++; tests.Add(new { name, ok = false, detail = exception.ToString() }); Console.WriteLine($"FAIL {name}: {exception.Message}"); }
        });
        // ok is true only when failures is 0. The destructive and hardware flags are always
        // written as false.
        File.WriteAllText(Path.Combine(directory, "app-catalog-results.json"), Json.Encode(new { ok = failures == 0, failures, tests, destructive = false, hardware = false }));
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Reads the machine's uninstall catalog with the parameterless AppUninstallCatalog and writes
    /// either the full report or the exception message to the same app-catalog-probe.json. Returns
    /// 0 or 1 to match.
    /// </summary>
    public static int ProbeApps(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            var report = new AppUninstallCatalog().ReadAsync().GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(directory, "app-catalog-probe.json"),
                Json.Encode(new { ok = true, read_only = true, destructive = false, hardware = false, report }));
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(directory, "app-catalog-probe.json"),
                Json.Encode(new { ok = false, read_only = true, error = exception.Message }));
            return 1;
        }
    }

    /// <summary>
    /// Registers the profile batch, undo, FPS comparison, startup and DNS tests. Each profile test
    /// builds a new store folder named by a fresh GUID under directory, so journals from one test
    /// never meet another.
    /// </summary>
    private static void CompletionTests(string directory, Action<string, Action> Test)
    {
        Test("profile_batch_late_failure_restores_all_steps_in_reverse", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            UndoStore journal = new(store); BatchSource source = new();
            // Injects a failure on the TimerRunning write. With haltOnFailure false, the batch
            // keeps writing past it before compensating.
            source.Fail.Add(BatchStep.TimerRunning);
            ProfileBatchService first = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            ProfileApplyReport report = first.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // Not successful, compensated and with no reported changes means the whole batch was
            // rolled back.
            Require(!report.Success && report.Compensated && report.Changes.Count == 0, "Late failure was not compensated");
            // Expected trace of 12 writes: seven forward writes from GameMode to SmtMitigation,
            // including the failing TimerRunning and the SmtMitigation after it. Then five
            // restores from GamesTask back to GameMode in exact reverse; TimerRunning and
            // SmtMitigation do not appear in the restore half.
            Require(source.Writes.SequenceEqual([BatchStep.GameMode,BatchStep.MouseAcceleration,BatchStep.NetworkThrottling,BatchStep.SystemResponsiveness,BatchStep.GamesTask,BatchStep.TimerRunning,BatchStep.SmtMitigation,BatchStep.GamesTask,BatchStep.SystemResponsiveness,BatchStep.NetworkThrottling,BatchStep.MouseAcceleration,BatchStep.GameMode]), "Reverse order was not exact");
            // A compensated batch must leave no record under its Id and no history, so nothing
            // remains for undo to act on.
            Require(journal.Find(first.Id) is null && journal.History().Count == 0, "Compensated profile committed history");
            // Retries on the same store and source. The retry must succeed, leave GamesDelay at 1
            // and write TimerRunning, so the compensated first attempt must not block it.
            ProfileBatchService second = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            ProfileApplyReport repeat = second.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            Require(repeat.Success && source.GamesDelay == 1 && source.Writes.Contains(BatchStep.TimerRunning), "Retry did not reach original failure");
        });

        Test("profile_batch_supersession_survives_reload_and_undo", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N")); UndoStore journal = new(store); BatchSource source = new();
            ProfileBatchService first = new(tier: "First", store: store, source: source);
            first.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            ProfileBatchService second = new(tier: "Second", store: store, source: source);
            // The second batch on the same store follows the first. UndoManager works from the
            // journal on that store, so its decisions come from what was persisted.
            second.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            UndoManager undo = new(journal, source);
            UndoUnknownException? exception = null;
            // Undo must refuse rather than restore blindly: RestoreLast throws
            // UndoUnknownException, and its FailedStep must name SupersededByLaterBatch.
            try { undo.RestoreLast(); } catch (UndoUnknownException caught) { exception = caught; }
            Require(exception is not null, "Superseded batch claimed it could undo durable state");
            Require(exception!.FailedStep == BatchStep.SupersededByLaterBatch, "Supersession step not journaled");
            // Acknowledging the external reconcile is the only step between the refused call and
            // this one, which must now undo the latest batch successfully.
            undo.AcknowledgeExternalReconcile();
            Require(undo.RestoreLast().Success, "Latest batch could not be undone");
        });

        Test("profile_batch_failure_revives_previous_pending_record", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            // The first apply commits a record. The second, on the same store, fails at
            // NetworkThrottling and is compensated.
            new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            source.Fail.Add(BatchStep.NetworkThrottling);
            ProfileApplyReport failed = new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // The property pattern needs a record to exist under failed.Id and to have Pending
            // status. A null from Find fails the check as well.
            Require(!failed.Success && failed.Compensated && new UndoStore(store).Find(failed.Id) is { Status: UndoStatus.Pending }, "Predecessor was not revived");
        });

        Test("profile_batch_failed_compensation_stays_pending_and_preserves_external_change", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // Two failures: MouseAcceleration during the apply and GameModeRestore during
            // compensation, so the rollback can only be partial.
            source.Fail.Add(BatchStep.MouseAcceleration); source.Fail.Add(BatchStep.GameModeRestore);
            ProfileBatchService second = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            ProfileApplyReport report = second.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // A partial rollback must surface a CompensationError instead of being reported as
            // clean.
            Require(!report.Success && report.CompensationError is not null, "Partial compensation was certified");
            UndoOperation? operation = new UndoStore(store).Find(second.Id);
            // The persisted operation stays Pending and keeps at least one Succeeded step beside
            // at least one that is not, so recovery can tell which steps were undone.
            Require(operation!.Status == UndoStatus.Pending && operation.Steps.Any(step => step.Status == UndoStepStatus.Succeeded) && operation.Steps.Any(step => step.Status != UndoStepStatus.Succeeded), "Pending mixed step states lost");
        });

        Test("profile_batch_stale_or_admin_preflight_writes_nothing", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            // BaselineGameMode 3 gives the preflight a baseline it rejects. The apply returns a
            // report normally, but it must carry no changes, cause no writes and leave no history.
            BatchSource stale = new() { BaselineGameMode = 3 };
            ProfileApplyReport staleReport = new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: stale).ApplyAsync(stale.Selections).GetAwaiter().GetResult();
            Require(staleReport.Changes.Count == 0 && stale.Writes.Count == 0 && new UndoStore(store).History().Count == 0, "Stale preflight wrote");
            // With NonAdmin false the apply must throw instead of returning a report. The separate
            // store suffixed "2" keeps this case's journal apart from the stale case.
            BatchSource admin = new() { NonAdmin = false };
            MustFail(() => new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store + "2", source: admin).ApplyAsync(admin.Selections).GetAwaiter().GetResult());
            Require(admin.Writes.Count == 0 && new UndoStore(store + "2").History().Count == 0, "Admin preflight wrote");
        });

        Test("partial_restore_is_audited_and_recovery_refuses_later_external_change", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N")); UndoStore journal = new(store);
            BatchSource source = new();
            // A Minimal tier apply commits a record. Then an external timer change and a GameMode
            // restore failure are injected before undo.
            new ProfileBatchService(tier: "Minimal", store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            source.Externals.Add("timer"); source.Fail.Add(BatchStep.GameMode);
            UndoManager manager = new(journal, source);
            UndoUnknownException? exception = null;
            // Restore must throw. The reconcile checkout must then report NeverRevived, and the
            // exception must name TimerReference as the failed step.
            try { manager.RestoreLast(); } catch (UndoUnknownException caught) { exception = caught; }
            Require(exception is not null, "Never revived exception");
            Require(journal.CheckoutForReconcile().Status == UndoReconcileStatus.NeverRevived && exception!.FailedStep == BatchStep.TimerReference, "Restore audit missing");
            // FinishReconcile(0) must return true, yet a later async restore must still throw
            // UndoUnknownException. Finishing reconciliation therefore does not clear the external
            // timer change.
            bool reconciled = journal.FinishReconcile(0);
            bool refused = false;
            try { manager.RestoreLastAsync().GetAwaiter().GetResult(); } catch (UndoUnknownException) { refused = true; }
            Require(reconciled && refused, "External change cleared by recovery");
        });

        Test("restore_rejects_corrupt_predecessor_before_any_write", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            ProfileBatchService first = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            first.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // A second apply on the same store makes the first operation its predecessor.
            new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            UndoStore journal = new(store);
            UndoOperation firstOperation = journal.Load().Single(operation => operation.Id == first.Id);
            // Overwrites the entry file of the first operation's first step with "{", which cannot
            // parse as JSON.
            File.WriteAllText(journal.Entry(firstOperation.Steps[0]), "{");
            // Snapshots the write count. RestoreLast must throw and the count must stay the same,
            // so every entry is validated before any restore write.
            long writes = source.Writes.Count;
            MustFail(() => new UndoManager(journal, source).RestoreLast());
            Require(source.Writes.Count == writes, "A prevalidation failure wrote");
        });

        Test("profile_rechecks_approved_snapshot_at_final_apply_read", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource origin = new();
            // Stages (apply false) against origin on the main store to obtain an approval, and
            // that staging must succeed.
            Require(new ProfileBatchService(apply: false, store: store, source: origin).Stage(origin.Selections).Success, "Could not obtain genuine approval");
            // This source reports BaselineGameMode 3 with StaleGameModeRead, so its final read
            // differs from the approved snapshot. Staging origin's selections against it, on a
            // separate store, must throw.
            BatchSource race = new() { BaselineGameMode = 3, StaleGameModeRead = true };
            ProfileBatchService service = new(apply: false, store: store + "2", source: race);
            MustFail(() => service.Stage(origin.Selections));
            BatchSource fresh = new();
            // A fresh source that matches origin on the original store must stage successfully, so
            // the failure above comes from the changed read alone.
            Require(new ProfileBatchService(apply: false, store: store, source: fresh).Stage(origin.Selections).Success, "Fixed source was not the byte-identical approved snapshot");
        });

        Test("profile_preview_has_exact_types_effects_restart_and_no_mutations", () =>
        {
            // StepsFor(Safe, Maximum) must return exactly these seven service types in this order.
            // Any added, missing or reordered step fails.
            List<ProfileStep> steps = ProfileKit.StepsFor(ProfileKit.Safe, ProfileKit.Maximum);
            Require(steps.Select(step => step.Type).SequenceEqual([typeof(GameModeService),typeof(PointerAccelerationService),typeof(NetworkThrottlingService),typeof(VisualEffectsService),typeof(SystemResponsivenessService),typeof(TimerResolutionService),typeof(GpuSchedulingService)]), "Hybrid composition changed");
            TimerInvestigationService timer = new();
            // A timer-only preview must list no writes, must require a restart and must hold no
            // check whose label contains "SMT mitigation", matched ordinally.
            Require(timer.PreviewWrites.Count == 0 && timer.PreviewNeedsRestart && !timer.PreviewChecks.Any(check => check.Label.Contains("SMT mitigation", StringComparison.Ordinal)), "Timer-only preview mixed SMT or used stale restart state");
            BatchSource source = new();
            // apply:false only stages the batch. It must succeed and produce an Operation while
            // the source's write list stays empty.
            var preview = new ProfileBatchService(apply:false, store: Path.Combine(directory,Guid.NewGuid().ToString("N")), source: source).Stage(source.Selections);
            Require(preview.Success, "Preview staging failed");
            Require(source.Writes.Count == 0 && preview.Operation is not null, "Preview wrote");
        });

        Test("hkcu_profile_late_registry_failure_restores_exact_custom_value_and_absence", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new();
            FakeRegistryAccess registry = source.Registry;
            // Seeds a custom value. It first reads the target to obtain the reader's
            // BaselineToken, then commits a transaction tied to that token that stores type 69
            // with bytes 1,2,3. A transaction that is not committed fails the fixture.
            Action<RegistryHive,string?,string> setCustom = (hive,scope,name) =>
            {
                RegistrySubtreeReader reader = source.CreateRegistryReader(hive, RegistryViewPreference.PreferFast64); reader.TryRead(scope, name, out RegistryValueState state);
                Require(registry.TryTransact(reader.BaselineToken, [new RegistryEntryWrite(registry.BackingKey(hive,scope),name,69,new byte[]{1,2,3})], default).Committed, "Fixture custom write failed");
            };
            // Seeds both the HKCU GameDvr value at the root scope and the HKLM network throttling
            // value under its service key.
            setCustom(RegistryHive.CurrentUser,null,ProfileKit.HkcuGameDvrName); setCustom(RegistryHive.LocalMachine,WindowsMediaServicesNetworkThrottlingService.ServiceKeyPath,WindowsMediaServicesNetworkThrottlingService.ValueName);
            // Injects a failure on GameModeRestore. The apply must still end unsuccessful and
            // compensated.
            source.Fail.Add(BatchStep.GameModeRestore);
            ProfileBatchService service = new(tier:"Custom",store:store,source:source); var report = service.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            Require(!report.Success && report.Compensated, "Late custom registry failure was not compensated");
            // Fresh readers read back both values. Each must again be type 69 with bytes 1,2,3, so
            // compensation restored the raw type and data, not a normalized value.
            RegistrySubtreeReader dvr = source.CreateRegistryReader(RegistryHive.CurrentUser),netsh = source.CreateRegistryReader(RegistryHive.LocalMachine,WindowsMediaServicesNetworkThrottlingService.ServiceKeyPath);
            Require(dvr.TryRead(null,ProfileKit.HkcuGameDvrName,out var restoredDvr) && restoredDvr.RegistryType == 69 && restoredDvr.Bytes.SequenceEqual(new byte[]{1,2,3}) &&
                netsh.TryRead(null,WindowsMediaServicesNetworkThrottlingService.ValueName,out var restoredNetsh) && restoredNetsh.RegistryType == 69 && restoredNetsh.Bytes.SequenceEqual(new byte[]{1,2,3}),"Exact custom substrate was not restored");
        });

        Test("profile_failed_apply_and_failed_compensation_remain_recoverable", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            ProfileBatchService failed = new(tier:"Custom",store:store,source:source);
            // NetworkThrottling fails during the apply and GameModeRestore during compensation.
            // The report must be unsuccessful, compensated and flagged NetworkUnknowns.
            source.Fail.Add(BatchStep.NetworkThrottling); source.Fail.Add(BatchStep.GameModeRestore);
            ProfileApplyReport report = failed.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            Require(!report.Success && report.Compensated && report.NetworkUnknowns,"Partial failure was certified");
            BatchSource next = new() { GameModeCount = 3 };
            // A later apply on the same store from a new source must throw and write nothing while
            // the earlier attempt's outcome is unresolved.
            MustFail(() => new ProfileBatchService(tier: "Custom", store: store, source: next).ApplyAsync(next.Selections).GetAwaiter().GetResult());
            Require(next.Writes.Count == 0,"Pending-list failure race wrote");
        });

        Test("fps_comparison_calculates_direction_and_preserves_context", () =>
        {
            // Baseline: 6000 frames in 60 s, an average of 100 fps, a 1% low of 50 and a P99 of 20
            // ms. after is a JSON round-trip copy, so Process, Scenario and the other context
            // fields match.
            FpsResult before = new() { Process = "game", Scenario = "training", Configuration = "before", Csv = "a.csv", Frames = 6000, DurationSeconds = 60, AverageFps = 100, Low1Percent = 50, P99Ms = 20 };
            FpsResult after = Json.Decode<FpsResult>(Json.Encode(before));
            after.Csv = "b.csv";
            after.Configuration = "after";
            after.AverageFps = 120;
            after.Low1Percent = 60;
            after.P99Ms = 15;
            FpsComparison comparison = FpsComparison.Create(before, after);
            // Worked numbers: average (120-100)/100 = +20%, low (60-50)/50 = +20%, P99 (15-20)/20
            // = -25%. A shorter P99 frame time therefore shows as a negative percent. P99 is
            // compared exactly, the others within 1e-9.
            Require(Math.Abs(comparison.AveragePercent - 20) < 1e-9 && Math.Abs(comparison.LowPercent - 20) < 1e-9 && comparison.P99Percent == -25, "Wrong delta or P99 direction");
            FpsComparison exported = Json.Decode<FpsComparison>(Json.Encode(comparison));
            // The comparison must keep both results' context through export.
            Require(exported.Before.Configuration == "before" && exported.After.Csv == "b.csv", "Export lost evidence");
            // With durations of 60 s and 80 s the comparison must still be created, but its
            // Warning must mention "10%".
            after.DurationSeconds = 80;
            Require(FpsComparison.Create(before, after).Warning.Contains("10%"), "Duration mismatch not disclosed");
        });

        Test("fps_comparison_rejects_mismatched_missing_and_invalid_metrics", () =>
        {
            FpsResult baseline = FpsFixture();
            // Comparing a result with itself must be refused.
            MustFail(() => FpsComparison.Create(baseline, baseline));
            // Scenario must be present and equal on both sides. Averages of 0, a negative value,
            // NaN or infinity are rejected, as are a result with 99 frames, a different process
            // and a different MetricVersion.
            foreach (string scenario in new[] { "", "other" })
            {
                FpsResult changed = FpsFixture();
                changed.Scenario = scenario;
                MustFail(() => FpsComparison.Create(baseline, changed));
            }
            foreach (double average in new[] { 0d, -1d, double.NaN, double.PositiveInfinity })
            {
                FpsResult changed = FpsFixture();
                changed.AverageFps = average;
                MustFail(() => FpsComparison.Create(baseline, changed));
            }
            FpsResult low = FpsFixture();
            low.Frames = 99;
            MustFail(() => FpsComparison.Create(baseline, low));
            FpsResult game = FpsFixture();
            game.Process = "other";
            MustFail(() => FpsComparison.Create(baseline, game));
            FpsResult method = FpsFixture();
            method.MetricVersion = "v2";
            MustFail(() => FpsComparison.Create(baseline, method));
        });

        Test("startup_scoped_registry_and_folder_snapshots_roundtrip_through_journal", () => StartupScopedSnapshotsRoundtripThroughJournal(directory));
        Test("startup_task_undo_rejects_changed_definition_and_protects_microsoft", () => StartupTaskUndoRejectsChangedDefinitionAndProtectsMicrosoft(directory));
        Test("startup_native_folder_restores_bytes_metadata_and_refuses_foreign_file", () => StartupNativeFolderRestoresBytesMetadataAndRefusesForeignFile(directory));
        Test("startup_native_folder_enforces_snapshot_size_boundary", () => StartupNativeFolderEnforcesSnapshotSizeBoundary(directory));
        Test("startup_invalid_identities_and_nonadmin_never_write", () => StartupInvalidIdentitiesAndNonAdminNeverWrite(directory));

        Test("dns_wire_validation_rejects_wrong_id_question_rcode_and_truncated_data", () =>
        {
            // Builds a query for the mixed-case, dot-terminated "EXAMPLE.com." with ID 1234.
            // DnsAnswer echoes it into a one-record reply.
            byte[] query = DnsBenchmark.BuildQuery("EXAMPLE.com.", 1234);
            byte[] answer = DnsAnswer(query);
            // ValidateResponse returns false for a complete valid reply and true only when the
            // reply asks for TCP, as in the truncated case below. Malformed replies throw.
            Require(!DnsBenchmark.ValidateResponse(answer, query), "Valid A answer rejected");
            // Offset 0 flips a bit of the ID, 13 changes a byte inside the question (the DNS
            // header is 12 bytes) and length-2 cuts two bytes off the answer record. Each of these
            // must throw.
            foreach (int offset in new[] { 0, 13, answer.Length - 2 })
            {
                byte[] bad = (byte[])answer.Clone();
                if (offset == answer.Length - 2) bad = bad.Take(offset).ToArray();
                else bad[offset] ^= 1;
                MustFail(() => DnsBenchmark.ValidateResponse(bad, query));
            }
            byte[] nx = (byte[])answer.Clone();
            // Writes a different value into header byte 3, which holds the response code, and the
            // result must be rejected.
            nx[3] = 131;
            MustFail(() => DnsBenchmark.ValidateResponse(nx, query));
            byte[] truncated = (byte[])answer.Clone();
            // Sets the TC bit in header byte 2. This otherwise valid reply must return true, which
            // is the request for TCP.
            truncated[2] |= 2;
            Require(DnsBenchmark.ValidateResponse(truncated, query), "TC flag did not request TCP");
            // Keeps only the echoed query part and zeroes the answer count in bytes 6 and 7, so
            // the reply claims no answers and must throw.
            byte[] empty = answer.Take(query.Length).ToArray();
            empty[6] = empty[7] = 0;
            MustFail(() => DnsBenchmark.ValidateResponse(empty, query));
            byte[] loop = (byte[])answer.Clone();
            // Makes the question name at offset 12 a compression pointer aimed at offset 12
            // itself. Name parsing must detect the loop and throw.
            loop[12] = 192;
            loop[13] = 12;
            MustFail(() => DnsBenchmark.ValidateResponse(loop, query));
            // Rejects a URL, an IP literal, an empty label, a leading hyphen and a 64-character
            // label (DNS labels are limited to 63 octets).
            foreach (string domain in new[] { "https://example.com", "1.1.1.1", "a..com", "-bad.com", new string('a', 64) + ".com" })
                MustFail(() => DnsBenchmark.BuildQuery(domain, 1));
            // Internationalized names must be converted to an ASCII "xn--" label.
            Require(DnsBenchmark.NormalizeDomain("żółw.pl").StartsWith("xn--"), "IDN not encoded");
        });

        Test("dns_udp_and_tcp_fallback_use_real_local_resolver_transport", () =>
        {
            // The first pass checks a plain UDP answer. The second sets the TC flag on the UDP
            // reply so the client must retry over TCP.
            foreach (bool tcpFallback in new[] { false, true })
            {
                using UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
                // Port 0 lets the OS choose a free UDP port. The TCP listener binds the same port
                // number, so a single endpoint serves both transports.
                IPEndPoint endpoint = (IPEndPoint)udp.Client.LocalEndPoint!;
                using TcpListener tcp = new(IPAddress.Loopback, endpoint.Port);
                tcp.Start();
                using CancellationTokenSource timeout = new(10000);
                // RunContinuationsAsynchronously keeps SetResult from running the waiting test's
                // continuation inline on the server task.
                TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
                int received = 0;
                Task server = Task.Run(async () =>
                {
                    // Readiness is signalled before the receive. The test thread waits at most 5
                    // seconds for it before querying.
                    ready.SetResult(true);
                    UdpReceiveResult request = await udp.ReceiveAsync(timeout.Token);
                    // received records that a datagram arrived, and only the failure message
                    // reports it.
                    Interlocked.Exchange(ref received, 1);
                    byte[] answer = DnsAnswer(request.Buffer);
                    if (tcpFallback) answer[2] |= 2;
                    await udp.SendAsync(answer, request.RemoteEndPoint, timeout.Token);
                    if (tcpFallback)
                    {
                        using TcpClient client = await tcp.AcceptTcpClientAsync(timeout.Token);
                        using NetworkStream stream = client.GetStream();
                        byte[] length = new byte[2];
                        await stream.ReadExactlyAsync(length, timeout.Token);
                        // DNS over TCP frames each message with a two-byte big-endian length.
                        // Bytes 0 and 29, for example, give a 29-byte query, and the reply is
                        // framed the same way.
                        byte[] query = new byte[length[0] << 8 | length[1]];
                        await stream.ReadExactlyAsync(query, timeout.Token);
                        answer = DnsAnswer(query);
                        length[0] = (byte)(answer.Length >> 8);
                        length[1] = (byte)answer.Length;
                        await stream.WriteAsync(length, timeout.Token);
                        await stream.WriteAsync(answer, timeout.Token);
                    }
                });
                ready.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                DnsSample result = DnsBenchmark.QueryAsync(endpoint, "example.com", timeout.Token, 5000).GetAwaiter().GetResult();
                // A null Milliseconds means the query failed. Cancelling the shared token stops
                // the server from waiting, and its error is collected into the thrown message with
                // the transport and receive state.
                if (result.Milliseconds is null)
                {
                    timeout.Cancel();
                    string serverError = "";
                    try { server.GetAwaiter().GetResult(); }
                    catch (Exception exception) { serverError = exception.Message; }
                    throw new Exception("Local resolver: " + result.Detail + "; TCP=" + tcpFallback + "; received=" + received + "; server=" + serverError);
                }
                server.GetAwaiter().GetResult();
                // Detail must name the path taken exactly, "A · UDP" or "A · UDP→TCP", so a
                // fallback cannot pass as plain UDP or the reverse.
                Require(result.Milliseconds >= 0 && result.Detail == (tcpFallback ? "A · UDP→TCP" : "A · UDP"), "Wrong transport/failure classified as success");
            }
        });

        Test("dns_timeouts_and_user_cancellation_remain_distinct", () =>
        {
            using UdpClient silent = new(new IPEndPoint(IPAddress.Loopback, 0));
            // The socket is bound but never answers. A 30 ms limit must return a sample with no
            // time and a Detail mentioning "limit" rather than throwing.
            IPEndPoint endpoint = (IPEndPoint)silent.Client.LocalEndPoint!;
            DnsSample timedOut = DnsBenchmark.QueryAsync(endpoint, "example.com", CancellationToken.None, 30).GetAwaiter().GetResult();
            Require(timedOut.Milliseconds is null && timedOut.Detail.Contains("limit"), "Timeout became fast DNS answer");
            using CancellationTokenSource cancelled = new();
            cancelled.Cancel();
            // A token cancelled up front must make the query throw, which keeps user cancellation
            // separate from a timeout result.
            MustFail(() => DnsBenchmark.QueryAsync(endpoint, "example.com", cancelled.Token, 1500).GetAwaiter().GetResult());
        });
    }

    /// <summary>
    /// Copies the query so the ID and question are echoed back unchanged. It then overwrites header
    /// bytes 2 and 3 and byte 7, which is the low byte of the answer count, and appends one fixed
    /// 16-byte answer record.
    /// </summary>
    private static byte[] DnsAnswer(byte[] query)
    {
        List<byte> answer = query.ToList();
        answer[2] = 129;
        answer[3] = 128;
        answer[7] = 1;
        answer.AddRange(new byte[] { 192, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 93, 184, 216, 34 });
        return answer.ToArray();
    }

    /// <summary>
    /// Registers the crash diagnostics tests, and all of them share one CrashFixtureClock.
    /// </summary>
    private static void CrashDiagnosticTests(string directory, Action<string, Action> Test)
    {
        var clock = new CrashFixtureClock();
        Test("crash_diagnostics_single_snapshot_window_and_day_boundaries", () => CrashSingleSnapshotWindowAndDayBoundaries(directory, clock));
        Test("crash_diagnostics_source_failures_preserve_other_evidence", () => CrashSourceFailuresPreserveOtherEvidence(directory, clock));
        Test("crash_diagnostics_empty_partial_and_unavailable_are_distinct", () => CrashEmptyPartialAndUnavailableAreDistinct(directory, clock));
        Test("crash_diagnostics_event_window_ids_dedup_and_order_are_exact", () => CrashEventWindowIdsDedupAndOrderAreExact(directory, clock));
        Test("crash_diagnostics_event_limit_and_description_flags_are_truthful", () => CrashEventLimitAndDescriptionFlagsAreTruthful(directory, clock));
        Test("crash_diagnostics_text_limits_preserve_surrogate_pairs", () =>
        {
            // Trace: 2046 'x', a surrogate pair and 'z' make 2049 chars against a limit of 2048.
            // The result must be 2046 'x' plus "…", 2047 chars, so the pair is dropped whole and
            // no lone surrogate remains.
            string bounded = CrashDiagnostics.Bound(new string('x', 2046) + char.ConvertFromUtf32(128512) + "z", 2048);
            Require(bounded == new string('x', 2046) + "…" && !bounded.Any(char.IsSurrogate), "Bound cut a surrogate pair");
            // A string of exactly 2048 chars must keep its full length, and null must become an
            // empty string.
            Require(CrashDiagnostics.Bound(new string('x', 2048), 2048).Length == 2048 && CrashDiagnostics.Bound(null, 10) == "", "Exact length or null text changed");
        });
        Test("crash_diagnostics_provider_aware_meaning_never_invents_root_cause", () => CrashProviderAwareMeaningNeverInventsRootCause(directory, clock));
        Test("crash_diagnostics_dump_window_type_size_dedup_and_limits", () => CrashDumpWindowTypeSizeDedupAndLimits(directory, clock));
        Test("crash_diagnostics_normalizes_offsets_and_copies_source_results", () => CrashNormalizesOffsetsAndCopiesSourceResults(directory, clock));
        Test("crash_diagnostics_json_has_metadata_without_duplicate_event_arrays", () => CrashJsonHasMetadataWithoutDuplicateEventArrays(directory, clock));
        Test("crash_diagnostics_cancellation_stops_before_and_between_sources", () => CrashCancellationStopsBeforeAndBetweenSources(directory, clock));
        Test("crash_diagnostics_native_query_uses_fixed_local_sources_and_window", () => CrashNativeQueryUsesFixedLocalSourcesAndWindow(directory, clock));
        Test("crash_diagnostics_native_inventory_reads_only_top_level_metadata", () => CrashNativeInventoryReadsOnlyTopLevelMetadata(directory, clock));
        Test("crash_diagnostics_native_inventory_missing_denied_and_link_metadata", () => CrashNativeInventoryMissingDeniedAndLinkMetadata(directory, clock));
        Test("crash_diagnostics_native_inventory_preserves_race_and_scan_limit", () => CrashNativeInventoryPreservesRaceAndScanLimit(directory, clock));
    }

    /// <summary>
    /// Builds CrashDiagnostics with two null arguments, reads with argument 7 and writes the report
    /// or the exception message to crash-probe.json. Returns 0 or 1 to match.
    /// </summary>
    public static int ProbeCrashes(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            var report = new CrashDiagnostics(null, null).ReadAsync(7, default).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(directory, "crash-probe.json"),
                Json.Encode(new { ok = true, read_only = true, destructive = false, hardware = false, report }));
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(directory, "crash-probe.json"),
                Json.Encode(new { ok = false, read_only = true, destructive = false, error = exception.Message }));
            return 1;
        }
    }

    /// <summary>
    /// Throws a plain Exception carrying message, which the recording callbacks treat as a test
    /// failure.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    /// <summary>
    /// Passes only if action throws, whatever the exception type. A normal return leads to an
    /// "Expected failure" exception.
    /// </summary>
    private static void MustFail(Action action)
    {
        bool failed = false;
        try { action(); }
        catch { failed = true; }
        Require(failed, "Expected failure");
    }

    private static DebloatPackage DebloatFixture(string name = "Microsoft.BingNews") => new(
        name, name + "_1.0.0.0_x64__8wekyb3d8bbwe", "8wekyb3d8bbwe", false, false, false);

    /// <summary>
    /// Queries the timer, enables the lease, records IsActive and a second reading, then holds the
    /// lease for 200 ms. The finally block always disables it and reads a third time, even after an
    /// earlier error.
    /// </summary>
    public static int ProbeTimer(string directory)
    {
        Directory.CreateDirectory(directory);
        using var lease = new TimerLease(new NativeTimerApi());
        TimerReading? requested = null, active = null, restored = null;
        string error = "";
        bool active0 = false, released = false;
        try
        {
            requested = lease.Query();
            lease.Enable();
            active0 = lease.IsActive;
            active = lease.Query();
            Thread.Sleep(200);
        }
        catch (Exception exception) { error = exception.Message; }
        finally
        {
            try { lease.Disable(); released = !lease.IsActive; restored = lease.Query(); }
            catch (Exception exception) { error += " Release: " + exception.Message; }
        }
        // ok needs no error text, IsActive true right after Enable and false after Disable.
        bool ok = error.Length == 0 && active0 && released;
        File.WriteAllText(Path.Combine(directory, "timer-probe.json"), Json.Encode(new
        {
            ok, active0, released, requested, active, restored, error
        }));
        Console.WriteLine(ok ? "PASS native timer acquired and released" : "FAIL timer: " + error);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Scans the current user's packages and writes and prints the catalog size with the name and
    /// full name of each candidate found. On an exception it prints the message and returns 1
    /// without writing a file.
    /// </summary>
    public static int ProbeDebloat(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            var candidates = new DebloatService(directory).ScanAsync(DebloatScope.CurrentUser)
                .GetAwaiter().GetResult();
            var result = Json.Encode(new
            {
                scope = DebloatScope.CurrentUser.ToString(),
                catalog_entries = DebloatService.Catalog.Count,
                installed_in_current_user_only = candidates.Select(candidate => new
                { candidate.Package.Name, candidate.Package.PackageFullName }),
                destructive = false
            });
            File.WriteAllText(Path.Combine(directory, "debloat-probe.json"), result);
            Console.WriteLine(result);
            return 0;
        }
        catch (Exception exception)
        {
            Console.WriteLine("FAIL debloat inventory: " + exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Runs each read-only probe in its own try, so a failure is stored as "ERROR: message" and the
    /// remaining probes still run. Results are keyed by probe name in read-only-probe.json.
    /// </summary>
    public static int ProbeReadOnly(string directory)
    {
        Directory.CreateDirectory(directory);
        var results = new Dictionary<string, string>();
        int failures = 0;
        foreach (var probe in new (string Name, Func<string> Run)[]
        {
            ("hardware", () => Maintenance.Hardware().GetAwaiter().GetResult()),
            ("services", () => Maintenance.Services().GetAwaiter().GetResult()),
            ("gpu", () => Maintenance.Gpu().GetAwaiter().GetResult()),
            ("crashes", () => Maintenance.Crashes().GetAwaiter().GetResult()),
            ("power-timeouts", () =>
            {
                // Decodes a plan GUID from PowerTarget's JSON, then reads each named timeout
                // through an id of the form "plan:name", one line per name.
                var plan = Json.Decode<Guid>(new PowerTarget().Read());
                return string.Join(Environment.NewLine, PowerTimeoutTarget.Names.Select(
                    name => name + ": " + new PowerTimeoutTarget(plan + ":" + name).Read()));
            }),
            ("cpu-ram", SystemLoad.Read)
        })
        {
            // A later probe with the same name would overwrite its entry; every name in this list
            // is distinct.
            try { results[probe.Name] = probe.Run(); Console.WriteLine("PASS " + probe.Name); }
            catch (Exception exception)
            {
                failures++;
                results[probe.Name] = "ERROR: " + exception.Message;
                Console.WriteLine("FAIL " + probe.Name + ": " + exception.Message);
            }
        }
        File.WriteAllText(Path.Combine(directory, "read-only-probe.json"), Json.Encode(new
        {
            ok = failures == 0,
            results
        }));
        return failures == 0 ? 0 : 1;
    }
}
