/*
 * Self-tests for the setup wizard and its readiness checks. They cover settings persistence and
 * upgrade handling, owned apply/restore of planned changes with compensation on failure, startup
 * entries, memory-compression checks, game detection and automatic game sessions, the custom
 * controls, and readiness assessment. Each case is passed by name and body to the supplied Test
 * callback. Bodies build fixtures under the given directory, drive the production services
 * directly, and check results with Require and MustFail. Several cases depend on the order of
 * their steps: apply before restore, save before reload, dispose before reopening a journal. The
 * file ends with a native startup probe and small fixture builders used by other test parts.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// Registers every wizard case through the Test callback. Any files these cases create live
    /// under the given directory, so cases that reuse a file name share that file.
    /// </summary>
    private static void WizardTests(string directory, Action<string, Action> Test)
    {
        Test("wizard_settings_roundtrip_and_invalid_input_rejection", () =>
        {
            // The same path is reused later in this case for the "{}" overwrite and for the
            // invalid-option payload, so those steps must keep their order.
            var path = Path.Combine(directory, "app.json");
            var store = new SettingsStore(path, new SettingsSecretStore(Path.Combine(directory, "wizard-key")));
            var module = new WizardModuleSettings { Enabled = true, CpuMask = 9, TimerResolution = null };
            module.Selected.UnionWith(["display-refresh", "background-priority"]);
            module.SelectedMouseKeys.Add("mouse-fixture");
            module.GpuKeys.Add("NvTweak\\Display.Gpu\\FixtureKey");
            module.BackgroundProcesses.Add("fixture.exe");
            var settings = new WizardSettings();
            settings.Modules["pro"] = module;
            store.SaveWizard(settings);
            var reloaded = store.Load();
            var loaded = reloaded.Wizard!;
            // HasStoredWizard, HasModule and Module("pro").Enabled all have to survive a full save
            // and Load round trip through the same store.
            Require(reloaded.HasStoredWizard && reloaded.HasModule("pro") && loaded.Module("pro").Enabled, "Wizard settings did not persist");
            Require(loaded.Module("pro").LogicalCpuIndices.SequenceEqual(new[] { 0, 3 }), "CPU mask did not roundtrip");
            // An already cancelled token must make the async save throw rather than write
            // silently.
            MustFail(() =>
            {
                using var cancel = new CancellationTokenSource();
                cancel.Cancel();
                store.SaveWizardAsync(settings, cancel.Token).GetAwaiter().GetResult();
            });
            // A bare "{}" file has no wizard section. Loading it must yield a null Wizard, not an
            // interrupted-run rollback request.
            File.WriteAllText(path, "{}");
            Require(store.Load().Wizard is null, "Wizard-less settings file requested interrupted-run rollback");
            // Writes the wizard back so the clone steps below copy a file that has one.
            store.SaveWizard(settings);
            var agreement = Path.Combine(directory, "agreement.json");
            var copy = Path.Combine(directory, "agreement-copy.json");
            // Both clones come from the same store. Each is then opened below with its own secret
            // store, so agreement between them cannot come from a shared key file.
            store.CloneToAsync(agreement, null).GetAwaiter().GetResult();
            store.CloneToAsync(copy, null).GetAwaiter().GetResult();
            using (var first = new SettingsStore(agreement, new SettingsSecretStore(Path.Combine(directory, "agree-first"))))
            using (var second = new SettingsStore(copy, new SettingsSecretStore(Path.Combine(directory, "agree-second"))))
            {
                var left = first.Load().Wizard!;
                var right = second.Load().Wizard!;
                // Two independent copies of one valid install must report the same positive
                // GuidePages and an unresolved guide prompt.
                Require(left.GuidePages > 0 && right.GuidePages == left.GuidePages && !left.GuidePromptResolved && !right.GuidePromptResolved, "Identical valid installations disagreed");
            }
            // A resolved settings object whose page count is one past the content count, set
            // against a default one, forces GuidePlan to see two conflicting values.
            var mixed = new WizardSettings { GuidePromptResolved = true, GuidePages = WizardGuide.ContentPages + 1 };
            var report = Assert.Throws<InvalidOperationException>(() => WizardPlan.GuidePages(new[] { new WizardSettings(), mixed }, WizardGuide.ContentPages));
            // Non-breaking spaces are turned into plain spaces so the ordinal Contains checks
            // match however the message was formatted.
            var message = report.Message.Replace('\u00a0', ' ');
            // The report must contain the conflict phrase and the display names of both page
            // counts, ContentPages and ContentPages + 1, so the user can see which values clash.
            Require(message.Contains("różne wartości", StringComparison.Ordinal) && message.Contains(ModuleStates.GuideResultName(WizardGuide.ContentPages), StringComparison.Ordinal) && message.Contains(ModuleStates.GuideResultName(mixed.GuidePages.Value), StringComparison.Ordinal), "Mixed guide values lacked an actionable report");
            var corrupt = Path.Combine(directory, "corrupt.json");
            File.WriteAllText(corrupt, "{ not valid json");
            // A file that is not valid JSON. The first Load is expected to throw with the quoted
            // phrase. The chained checks then expect a second Load to return no wizard, and a save
            // to repair the file.
            using var migrated = new SettingsStore(corrupt, new SettingsSecretStore(Path.Combine(directory, "corrupt-migration-key")));
            // Also runs each follow-up only after the first Load has thrown. The sequence is:
            // throw, reload to a null wizard, save, reload to a non-null wizard.
            Assert.Throws<InvalidOperationException>(() => migrated.Load()).Message.Contains("przerwany uruchomieniowy", StringComparison.Ordinal)
                .Also(() => Require(migrated.Load().Wizard is null, "Corrupt settings file requested interrupted-run rollback"))
                .Also(() => { migrated.SaveWizard(settings); return 0; })
                .Also(() => Require(migrated.Load().Wizard is not null, "Repaired settings did not persist the wizard"));
            // A version-1 file with a response_plan section but no wizard key stands in for an
            // install from before the wizard existed.
            var upgradeJson = """
{"version":1,"response_plan":{"updated":1}}
""";
            var upgradeStore = new SettingsSecretStore(Path.Combine(directory, "upgrade-wizard-key"));
            var upgradePath = Path.Combine(directory, "upgrade-wizard.json");
            File.WriteAllText(upgradePath, upgradeJson);
            using (var oldInstall = new SettingsStore(upgradePath, upgradeStore))
            {
                // The older file must not pick up a wizard on first load. After an explicit
                // SaveWizard the same instance must see it.
                Require(oldInstall.Load().Wizard is null, "Older settings file silently adopted the wizard");
                oldInstall.SaveWizard(settings);
                Require(oldInstall.Load().Wizard is not null, "Confirmed first wizard save was not persisted");
            }
            using var secondUpgrade = new SettingsStore(upgradePath, upgradeStore);
            Require(secondUpgrade.Load().Wizard is null, "Second cold startup adopted the confirmed wizard marker");
            MustFail(() =>
            {
                // Malformed JSON and the empty string must both be rejected by the generic
                // decoder.
                Json.Decode<AppSettings>("{invalid");
                return 0;
            });
            MustFail(() => Json.Decode<AppSettings>(""));
            // A wizard given as an empty string or as JSON null must decode to a null Wizard, not
            // an empty settings object.
            foreach (var invalidWizard in new[] { """{"version":1,"wizard":""}""", """{"version":1,"wizard":null}""" })
                Require(Json.Decode<AppSettings>(invalidWizard).Wizard == null, "Invalid wizard payload was accepted");
            File.WriteAllText(path,
                """
                {
                  "version": 1,
                  "wizard": {
                    "modules": {
                      "basic": {"enabled":true,"selected":["power","unknown-\u273f\ufe0f"],"cpu_mask":1,"mouse_keys":[],"gpu_keys":[],"background_processes":[],"timer_resolution":null}}}}
                """);
            MustFail(() => store.Load());
        });

        // Each static option is applied to an absent synthetic registry value and then restored
        // under the same owner string.
        Test("wizard_catalog_static_options_build_apply_and_restore_exact_targets", () =>
        {
            var owner = "wizard:test:static";
            foreach (var id in new[] { "game-mode", "fullscreen" })
            {
                // Before, after and previous are all null, and the target value does not exist.
                // Apply must still produce exactly one record stamped with the owner.
                var items = new[] { new PlannedChange(new RegistryValueTarget(@"HKCU\Synthetic\Absent", id), null, null, null, "Zmiana " + id) };
                var state = Operations.Apply(items, owner);
                Require(state.Status == ModuleStates.Applied && state.Records.Count == 1 && state.Records[0].OperationOwner == owner, "Wizard option did not apply one owned target: " + id);
                Require(Operations.Restore(state, owner).Ok && state.Records[0].Status == ModuleStates.Restored, "Wizard option did not restore: " + id);
            }
            // An empty change list must be refused, not recorded as an empty applied state.
            MustFail(() => Operations.Apply([], "other:operation"));
        });

        Test("wizard_mouse_merge_preserves_unselected_values_and_deduplicates", () =>
        {
            // Existing JSON with irregular spacing, CR/LF and tab separators, a value containing a
            // newline, an unknown key, and a duplicate Sensitivity key.
            var existing = "{\"Sensitivity\"  :  \"6 (fabryczny)\",\r\n  \"MouseSpeed\" : \"0\n\", \"Custom\" : \"zostaje\",\t\"Sensitivity\" : \"duplikat\"}";
            // Only Sensitivity is selected. The preset name and the 9 come from the values record,
            // while MouseSpeed and Custom must keep their old strings.
            var merged = MouseFactoryPresetService.MergeSelected(existing, new MouseFactoryPresetValues("Synthetic Mouse", 9, 3), new[] { "Sensitivity" });
            using var document = JsonDocument.Parse(merged);
            var root = document.RootElement;
            Require(root.GetProperty("Sensitivity").GetString() == "9" && root.GetProperty("MouseSpeed").GetString() == "0\n" && root.GetProperty("Custom").GetString() == "zostaje", "Selective mouse merge changed preserved or selected values");
            // The merge must also record the active preset name and keep the first pre-merge
            // Sensitivity text as factory metadata. The duplicate's value is not used.
            Require(root.GetProperty("ActivePreset").GetString() == "Synthetic Mouse" && root.GetProperty("WizardMouseSensitivityFactory").GetString() == "6 (fabryczny)", "Management or factory metadata was lost");
        });

        Test("wizard_gpu_requires_explicit_supported_keys_and_compensates_driver_failure", () =>
        {
            // The root key is absent on any machine, so every check below sees only what the
            // catalog and the absent registry imply.
            var root = @"HKCU\Synthetic\CompletelyAbsentGpuRoot";
            // Catalog entry 1 under an absent root must fail both the support assertion and the
            // attempt to adopt its state as owned.
            MustFail(() => NvidiaTelemetryService.ValueTargets(root, new[] { GpuCatalog.Nvidia[1] }).Single().AssertSupported(),
                "Absent registry control was treated as a supported hardware target");
            MustFail(() => NvidiaTelemetryService.ValueTargets(root, new[] { GpuCatalog.Nvidia[1] }).Single().ObservedOwnedState(),
                "Absent supported key could be adopted as an owned recovery state");
            // Takes the first Nvidia definition whose key differs from entry 1. Under the same
            // absent root it must yield one target whose observed and fixed original values are
            // both "0".
            var supported = GpuCatalog.Nvidia.First(definition => definition.Key != GpuCatalog.Nvidia[1].Key);
            var target = Assert.Single(NvidiaTelemetryService.ValueTargets(root, new[] { supported }));
            Require(target.ObservedOwnedState() == "0" && target.KnownOriginalValue() == "0", "Registry owner or fixed original did not belong to the semantic value");

            bool failure = false;
            // The driver callback always throws. The service callback throws only for the named
            // container service and sets the flag for any other service. The call must fail
            // overall and still reach the remaining services.
            MustFail(() => NvidiaTelemetryService.EnsureServicesAfterDriverFailure(
                _ => throw new InvalidOperationException("driver failed"),
                service =>
                {
                    if (service == "NvTelemetryContainer") throw new InvalidOperationException("stop failed");
                    failure = true;
                }));
            Require(failure, "Driver service reactivation was abandoned after stop failure");
        });

        Test("wizard_preflight_blocks_pending_overlap_and_missing_power_plan", () =>
        {
            // A record with status Applied and no owner counts as unclear pending history.
            var pending = new ChangeRecord { Status = "Applied" };
            // Both the unrelated "app" module and the "power" module must be blocked by this
            // history when the power scheme owner is passed.
            MustFail(() => ModuleStates.EnsureNoPendingHistory("app", [pending], ModuleStates.PowerSchemeOwner), "Unclear history was ignored");
            MustFail(() => ModuleStates.EnsureNoPendingHistory("power", [pending], ModuleStates.PowerSchemeOwner), "Exact power owner history was ignored");
            // A rolled-back record owned by "wizard:basic" must block a preview that includes the
            // power option.
            MustFail(() => WizardProfileService.EnsurePreviewAllowed("basic", [new ChangeRecord { Status = "RolledBack", OperationOwner = "wizard:basic" }], new[] { "power" }), "Recovery for another game reused power owner");
            // Stable owner sets are fixed per module. "pro" maps to cpu-affinity, mouse-polling
            // and power, and "fivem-performance" pairs its own name with the shared service's
            // display owner.
            Require(ModuleStates.PendingHistoryOwnerExists("game-mode", [])
                && WizardProfileService.StableOwners("game-mode").Distinct(StringComparer.Ordinal).Count() == 1
                && WizardProfileService.StableOwners("fivem-performance").Order().SequenceEqual(new[] { "fivem-performance", $"{WizardProfileService.SharedServiceOwner}:display" })
                && WizardProfileService.StableOwners("pro").Order().SequenceEqual(new[] { "cpu-affinity", "mouse-polling", "power" })
                && WizardProfileService.StableOwners("pro").Contains("power"), "Wizard owners are not stable and unique");
            // A record whose owner only shares the shared-service namespace prefix must still
            // block "game-mode", so matching is by namespace, not exact string.
            MustFail(() => ModuleStates.EnsureNoPendingHistory("game-mode", [new() { Status = "NeedsRecovery", OperationOwner = $"{WizardProfileService.SharedServiceOwner}:pro:1" }], WizardProfileService.StableOwners("game-mode")), "Namespace-only shared-service recovery was ignored");
            var scheme = Guid.NewGuid();
            // A power record holding only SchemeBefore passes the integrity check but fails
            // target-metadata checks in both modes, because identity and original are absent.
            var power = new ChangeRecord { Status = ModuleStates.Applied, OperationOwner = ModuleStates.PowerSchemeOwner, SchemeBefore = scheme };
            ModuleStates.EnsureHistoryIntegrity(power);
            MustFail(() => ModuleStates.EnsureTargetMetadata(power, false), "Power history omitted identity and original");
            MustFail(() => ModuleStates.EnsureTargetMetadata(power, true), "Power history omitted original");
            // The restore targets are derived from SchemeBefore: the Guid itself and its string
            // form.
            Require(power.RestoreSchemeTarget == scheme && power.RestoreTarget == scheme.ToString(), "Power comparison targets are not durable");
            // Naming the shared service owner as the expected owner must contradict a power-scheme
            // record.
            MustFail(() => { ModuleStates.EnsureHistoryIntegrity(power, ModuleStates.SharedServiceOwner); return 0; }, "Shared service owner contradicted power record");
        });

        Test("wizard_owned_rollback_skips_unrelated_and_retries_partial_failure", () =>
        {
            var owner = "wizard:test:partial";
            // Target B fails its first apply. A is written, then compensated, so the test expects
            // Writes == 2 with Current back at "0".
            var first = new FakeTarget { UUnique = "A", Original = "0" };
            var second = new FakeTarget { UUnique = "B", Original = "0", ApplyFailures = 1 };
            MustFail(() => Operations.Apply([Change(first, "1"), Change(second, "2")], owner), "Injected target failure did not fail");
            Require(first.Current == "0" && first.Writes == 2, "Wizard did not compensate earlier target");
            first.Current = "foreign";
            // A new state is built over the same targets and marked RolledBack to model a recovery
            // pass after the failure.
            var state = new ModuleState(new[] { Change(first, "1"), Change(second, "2") }, owner) { Status = ModuleStates.RolledBack };
            // First target's current value is now "foreign", so the decision must be
            // "skip-foreign" with no owned-recovery flag.
            var decision = ModuleStates.OwnedCompensationDecision(state.Records[0], owner, true);
            Require(decision.Item1 == "skip-foreign" && !decision.Item2, "Foreign history advertises owned recovery");
            // Restore must leave the foreign value and the write count untouched and report a skip
            // message that starts with the skip prefix and names the conflict.
            var skip = Operations.Restore(state, owner);
            Require(skip.Messages.Any(message => message.StartsWith("Pominięta:", StringComparison.Ordinal) && message.Contains("konflikt", StringComparison.Ordinal)), "Conflict skip is not explicit");
            Require(state.Status == ModuleStates.RolledBack && first.Current == "foreign" && first.Writes == 2, "Foreign current value was overwritten");
            // Setting A back to the value the wizard wrote makes it owned again. Two restores
            // follow: the first writes A once (Writes 2 → 3), and the second must write nothing,
            // which proves restore is idempotent.
            first.Current = "1";
            Operations.Restore(state, owner);
            Operations.Restore(state, owner);
            Require(state.Status == ModuleStates.Restored && first.Current == "0" && second.Current == "0" && first.Writes == 3 && second.Writes == 1, "Owned compensation or idempotency failed");
        });

        Test("wizard_batch_failure_compensates_and_prepared_owner_is_durable", () =>
        {
            var owner = "wizard:test:batch";
            // Five fixture targets, with index 3 replaced by one whose first apply fails, so
            // indices 0–2 form a successful prefix before the failure and index 4 never starts.
            var targets = Enumerable.Range(0, 5).Select(index => new FakeTarget { UUnique = "T" + index, Original = "0" }).ToArray();
            var failing = new FakeTarget { UUnique = "TF", Original = "0", ApplyFailures = 1 };
            targets[3] = failing;
            Require(targets.All(target => target.BatchSupport > 0), "Fixture targets do not expose accepted batches");
            var owners = new List<string?>();
            var source = new List<PlannedChange>();
            for (var index = 0; index < 5; index++)
            {
                // A for-loop variable is shared across iterations, so the setup callback needs its
                // own copy of the index. Without it every callback would see 5 and index out of
                // range.
                int captured = index;
                source.Add(new PlannedChange(targets[index], targets[index].Read(), "1", null, $"Zmiana {captured}",
                    setupOwner: new(() => owners.Add(targets[captured].StateOwner))));
            }
            var state = Operations.Apply(source, owner);
            // After the failure at index 3, the whole state is RolledBack and exactly five owner
            // observations were taken.
            Require(state.Status == ModuleStates.RolledBack && owners.Count == 5 && owners.All(value => value == owner), "Two-phase owner race not prevented");
            Require(targets.All(target => target.Current == "0"), "Successful batch prefix was not compensated");
            Require(state.Records.All(record => record.Status == ModuleStates.RolledBack), "Completed, failed and unstarted records are in divergent statuses");
            // The first two records were written and refreshed. They must keep the default
            // confirmation policy, confirm against their own Target, and show observed "0".
            Require(state.Records.Take(2).All(record => record.TargetConfirmation == ChangeService.TargetWriteConfirmationDefault && record.TargetConfirmationTarget == record.Target && record.ObservedTarget == "0"),
                "Batch refresh overwrote record-local delayed-read policy");
            ModuleStates.EnsureCompleteCompensation(state, [owner], "test batch failure");
            // Dropping the first prepared record leaves a journal that no longer covers every
            // change, so the compensation check must reject it.
            state.Records = state.Records.Skip(1).ToList();
            var incomplete = new ModuleState(state.Records, owner) { Status = ModuleStates.RolledBack };
            MustFail(() => ModuleStates.EnsureCompleteCompensation(incomplete, [owner], "test incomplete journal"), "Compensation accepted an incomplete prepared journal");
        });

        Test("wizard_app_startup_quotes_command_and_restores_foreign_entry", () =>
        {
            // Creates the per-app profile folder under the test directory, where the manager looks
            // for the startup approval file.
            var profiles = Path.Combine(directory, "Microsoft", UninstallService.AppName);
            Directory.CreateDirectory(profiles);
            var file = Path.Combine(profiles, "startup_approved.json");
            // Four dollar signs mean only quadruple braces interpolate. The single braces are
            // literal JSON, and each fingerprint is 64 'f' characters.
            var foreign = $$$$"""{"entries":[],"custom":{"Run:HKCU/Programs/Optimizer":{"initialized":true,"baseline_batch":true,"baseline_fingerprint":"{{{{new string('f', 64)}}}}","assertion_batch":true,"baseline_enabled":true,"assertion_fingerprint":"{{{{new string('f', 64)}}}}","assertion_enabled":true,"desired_version":null,"kept_version":null,"discovered_version":null,"discovered_batches":[]}}}""";
            const string foreignFingerprint = "{ffffffffffffffff:f8d2b12a9b347e4d}";
            File.WriteAllText(file, foreign);
            // The fake lister returns a Run-key wizard session row and a scheduled task row
            // pointing at another executable. Both must appear in the listing.
            var expected = new[]
            {
                new StartupEntry(StartupService.WizardGameSessionsName, new StartupIdentity("runkey", "HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "Wizard"), @"C:\Program Files\Optimizer\OptiControl.exe --wizard-session", null, true, null, "HKCU"),
                new StartupEntry("OptiControl", new StartupIdentity("task", @"\OptiControl", "OptiControl", "Logon"), @"C:\Other\other.exe", null, false, null, "zadanie")
            };
            UninstallFileChange? capturedFoundation = null;
            using (var manager = new UninstallManager(new TransactionalUninstallService(directory), _ => expected))
            using (var metadataScope = ProgramWindowSwitchMetadataService.EnterRuntimeFoundationScope(item => capturedFoundation = item))
            {
                var actual = manager.ListStartupEntries(CancellationToken.None);
                Require(actual.Select(entry => entry.Identity.Key).SequenceEqual(expected.Select(entry => entry.Identity.Key)), "Unclassified startup rows were hidden");
                // Both automatic rows, the CPU-set session and the game detector, must be marked
                // user-default.
                Require(actual.First(entry => entry.Name == StartupService.WizardGameSessionsName).Default, "Automatic CPU set startup row was not user-default");
                Require(actual.First(entry => entry.Name == StartupService.FullScreenGamesAssistantName).Default, "Automatic game detector startup row was not user-default");
                var runOnly = new AppSettings { Startup = { RunGameDetectorAtStartup = true } };
                // Enabling only the game detector toggle must still report the maintenance tasks
                // as desired, and the maintenance fingerprint must include "system32=True;".
                Require(StartupService.DesiredEnabled(runOnly, true, true, true), "Game detector state hid System32 or user maintenance tasks");
                Require(StartupService.MaintenanceFingerprint(runOnly).Contains("system32=True;"), "Game detector state was omitted from maintenance fingerprint");
                Require(StartupService.ReadPending().TryGetValue(@"err:HKCU:Wizard:UseSet:wizard", out _), "Startup liveness loss was accepted without durable foundation change");
                var preserved = new StartupEntry("OptiControl", new StartupIdentity("task", @"\OptiControl", "OptiControl", "Logon"), @"C:\Path With Spaces\OptiControl.exe --startup", null, false, null, "zadanie");
                var identity = new StartupIdentity("logon", "desired", "InterruptedWizard", "logon");
                // Splitting a command whose path has spaces must re-quote the executable and
                // append the gate argument after the existing arguments.
                Require(StartupService.Command.Split(Array.Empty<string>(), preserved.Command, StartupService.GateArgument) == @"""C:\Path With Spaces\OptiControl.exe"" --startup --optical-startup", "Quoted path and arguments are not appended correctly");
                manager.PrepareStartupEntry(identity, StartupService.GateArgument, expected);
                Require(CommandLine.SameExecutable(@"""C:\Program Files\Optimizer\OptiControl.exe"" --wizard-session --optical-session", StartupService.WizardCommand), "CPU set startup row was not restored to exact maintenance ownership");
                manager.RestoreExistingStartupEntry(identity, StartupService.GateArgument, expected);
            }
            Require(CommandLine.SameExecutable(expected[0].Command, StartupService.WizardCommand), "Owned CPU set startup row did not restore exact command ownership");
            // A null foundation or a missing key gives an empty string, which decodes to zero
            // bytes and fails the 32-byte SHA-256 length check. The digest must equal SHA-256 over
            // the UTF-16 encoding of the row's semantic fingerprint.
            var capturedInstalledDigest = Convert.FromHexString(capturedFoundation?.AfterDigests["Run:HKCU/Programs/Optimizer"] ?? string.Empty);
            var liveInstalledDigest = SHA256.HashData(Encoding.Unicode.GetBytes(expected[0].SemanticFingerprint));
            Require(capturedInstalledDigest.Length == 32 && capturedInstalledDigest.SequenceEqual(liveInstalledDigest), "Installed foundation journal did not capture the durable live semantic row");
            Require(!File.GetLastWriteTimeUtc(file).Equals(DateTime.UtcNow) && File.ReadAllText(file) == foreign, "Read-side reverification rewrote valid foreign entry");
            // A wizard Run-key row with the wizard command, used to check the status text shown
            // for lost-liveness and recovery states.
            var failed = new InstalledStartup(StartupService.WizardGameSessionsName, new StartupIdentity("runkey", "HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Run", StartupService.WizardGameSessionsName), StartupService.WizardCommand, StartupMetadata.WizardCommand, null, true, null, "HKCU");
            Require(StartupService.DisplayStatus(failed, StartupService.State.LivenessLost, true, true) == "Uszkodzony; ponów restore", "Foreign startup damage recomputation was hidden");
            Require(StartupService.DisplayStatus(failed, StartupService.State.Recovery, true, false) == "Zarejestrowany; ponów restore", "Unknown-mask recovery was not action-oriented");
        });

        Test("wizard_memory_compression_checks_admin_and_restores_observed_state", () =>
        {
            // The native error code is only used to check that the message is non-empty and does
            // not just echo the raw hex code back.
            var err = MemoryCompressionService.NativeErrorMessage(new IntPtr(unchecked((int)0x80731003)));
            Require(err.Length > 0 && !err.Contains("0x80731003", StringComparison.OrdinalIgnoreCase), "Administrator error was not actionable");
            // Five rejected combinations, then three accepted ones. The same {true, true} array
            // passes only when availability was observed, and {true, false} passes only when
            // availability was not observed and support is reported.
            MustFail(() => WizardOperations.RequireMemoryCachingState(new bool?[] { true, false }, new() { Supported = true, AvailabilityObserved = true }));
            MustFail(() => WizardOperations.RequireMemoryCachingState(new bool?[] { true, true }, new() { Supported = true, Compression = false, AvailabilityObserved = false }));
            MustFail(() => WizardOperations.RequireMemoryCachingState(new bool?[] { true, true }, new() { Supported = true, Compression = false, AvailabilityObserved = true }));
            MustFail(() => WizardOperations.RequireMemoryCachingState(new bool?[] { false, false }, new() { Supported = false, Compression = false, AvailabilityObserved = false }));
            MustFail(() => WizardOperations.RequireMemoryCachingState(new bool?[] { true, false }, new() { Supported = false, Compression = false, AvailabilityObserved = true }));
            WizardOperations.RequireMemoryCachingState(new bool?[] { true, false }, new() { Supported = true, AvailabilityObserved = false });
            WizardOperations.RequireMemoryCachingState(new bool?[] { true, true }, new() { Supported = true, Compression = false, AvailabilityObserved = true });
            WizardOperations.RequireMemoryCachingState(new bool?[] { false, false }, new() { Supported = true, Compression = false, AvailabilityObserved = true });
            // cmd /d skips AutoRun commands and /c runs "exit N", so the process exits with code
            // N. The call must return 264 even though readOutput throws, and terminate, which also
            // throws, must not be used.
            Require(MemoryCompressionService.ExecuteObserverProcess(
                executable: "cmd.exe",
                arguments: "/d /c exit 264",
                readOutput: () => throw new InvalidOperationException("observer stdout exceeded fixture limit"),
                timeout: TimeSpan.FromSeconds(10),
                isAlive: _ => true,
                terminate: _ => throw new InvalidOperationException("valid output was discarded")) == 264,
                "Bounded worker output was not preferred over its later nonzero exit");
            // With empty output and a no-op terminate, the exit code 65 must come back unchanged.
            Require(MemoryCompressionService.ExecuteObserverProcess(
                "cmd.exe",
                "/d /c exit 65",
                () => "",
                TimeSpan.FromSeconds(4),
                _ => true,
                _ => {
                }) == 65, "Valid observer exit code was not returned");
            // A null executable must fail rather than start anything.
            MustFail(() => MemoryCompressionService.ExecuteObserverProcess(
                executable: null!,
                arguments: "",
                readOutput: () => "",
                timeout: TimeSpan.FromSeconds(4),
                isAlive: _ => true,
                terminate: _ => {
                }));
            Require(MemoryCompressionService.ObserverTimeoutMilliseconds == 10_000, "Compression observation budget is not the approved bound");
            MustFail(() => MemoryCompressionService.ReadCompressionState(null!));
            // RestorePlan checks restore for the memory-compression owner, accepting only boolean
            // values.
            RestorePlan(ChangeService.MemoryCompressionOwner, value => value is true or false);
        });

        // Cleanup and desktop cases run inside fixtures that set up and tear down their own state
        // around the shared bodies.
        Test("wizard_cleanup_quarantine_preflight_and_journaled_restore", ()
            => RisingCleanupFixture.Run(directory,
                fixtures => WizardCleanupTests(new SelfTestWizardContext(fixtures), RisingCleanupFixture.OwnerPrefix)));
        Test("wizard_desktop_restores_only_captured_surviving_windows", ()
            => DesktopRestoreFixture.Run(directory,
                () => WizardDesktopTests(directory)));
        Test("wizard_detector_is_readonly_and_distinguishes_reused_pid", () =>
        {
            DetectedGame[] old = [WizardGame(10, 100, "cs2")];
            IReadOnlyList<DetectedGame> current = old;
            using var detector = new UniversalGameDetector(() => current);
            var events = new List<string>();
            detector.GameDetected += game => events.Add("+" + game.Identity);
            detector.GameClosed += game => events.Add("-" + game.Identity);
            // Two scans of the same list must raise exactly one detection, and the detector must
            // leave priority at Normal and unboosted.
            detector.Scan(); detector.Scan();
            Require(events.Count == 1 && current[0].CurrentPriority == ProcessPriorityClass.Normal && !current[0].IsBoosted, "Detector changed priority or duplicated event");
            // Same PID 10 with a new start time counts as a new process. The next scan must close
            // the old identity and then detect the new one, in that order.
            current = [WizardGame(10, 200, "cs2")];
            detector.Scan();
            Require(events.Count == 3 && events[1].StartsWith("-") && events[2].StartsWith("+") && detector.GetActiveGames().Single().StartTime.Ticks == 200, "PID reuse not reconciled");
            // After Dispose, a scan of an empty list must not raise a close event.
            detector.Dispose(); current = []; detector.Scan();
            Require(events.Count == 3, "Disposed detector emitted event");
        });
        Test("wizard_sessions_share_timer_and_track_late_background_processes", () =>
        {
            // One fake target serves every key, so Current shows the most recent value written by
            // any option.
            var fake = new FakeTarget();
            var plans = new[] { new PowerPlan(Guid.NewGuid(), "A", true) };
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "sessions", "history.json")));
            var context = new WizardContext { Target = (_, _) => fake, Plans = () => plans };
            var module = new WizardModuleSettings { ForegroundBoost = true, TimerResolution = true };
            module.Selected.UnionWith(["fivem-session", "timer", "background-priority"]);
            module.BackgroundProcesses.Add("watcher.exe");
            using (var sessions = new WizardGameSessions(manager, context))
            {
                // Configure must come before the detection calls. PreviewGameDetected then
                // GameDetected is the order the session expects.
                sessions.Configure(module);
                var game = new DetectedGame { ProcessId = 10, ProcessName = "FiveM_b3258.exe", StartTime = new DateTime(123), VisibleWindow = true };
                sessions.PreviewGameDetected(game); sessions.GameDetected(game);
                Require(fake.Current == "1 5000", "Automatic sessions did not raise FPS/timer together");
                // A background process that starts after the session and is seen at BelowNormal
                // must be picked up and written.
                manager.RecordPriorityObservation(new ProcessIdentity(11, "watcher", new DateTime(321)), ProcessPriorityClass.BelowNormal);
                Require(fake.Current == "watcher.exe 1", "Late-launched background process was not tracked");
                // The plan list is swapped while the session is live. Leaving the using block must
                // still restore every record under one owner.
                plans = [new PowerPlan(Guid.NewGuid(), "B", true)];
            }
            Require(manager.Records.All(record => record.Status == ModuleStates.Restored), "One mixed automatic session could not be restored as one owner");
            manager.Dispose();
        });

        Test("app_autostart_settings_round_trip_and_default_off", () =>
        {
            var path = Path.Combine(directory, "app-autostart.json");
            File.WriteAllText(path, """{"version":1,"wizard":{"guide_prompt_resolved":false,"guide_pages":13,"modules":{}}}""");
            var store = new SettingsStore(path, new SettingsSecretStore(Path.Combine(directory, "autostart-key")));
            Require(!store.Load().Startup.RunGameDetectorAtStartup, "Game detector startup default is not off");
            Require(StartupService.DesiredEnabled(new AppSettings(), true, true), "Enabled detector without startup toggle was hidden or removable by toggle maintenance");
            var enabled = new AppSettings { Startup = { RunGameDetectorAtStartup = true } };
            store.Save(enabled);
            var reloaded = store.Load();
            // Saving with the toggle on must persist it and also make the "automatic-unregister"
            // module appear.
            Require(reloaded.Startup.RunGameDetectorAtStartup && reloaded.HasModule("automatic-unregister"), "Persisted startup toggle was not accepted");
            var legacyStore = new SettingsSecretStore(Path.Combine(directory, "autostart-legacy-key"));
            var legacyPath = Path.Combine(directory, "autostart-legacy.json");
            File.WriteAllText(legacyPath, """{"version":1,"modules":{"usb-suspend":true}}""");
            using (var legacy = new SettingsStore(legacyPath, legacyStore))
            {
                Require(!legacy.Load().Startup.RunGameDetectorAtStartup, "Legacy first save requested or persisted startup choice");
                legacy.Save(new AppSettings { Startup = { RunGameDetectorAtStartup = true } });
            }
            using var nextLaunch = new SettingsStore(legacyPath, legacyStore);
            Require(nextLaunch.Load().Startup.RunGameDetectorAtStartup, "Confirmed startup choice was treated as first-save migration");
        });

        Test("session_report_names_background_programs_that_used_the_cpu", () =>
        {
            var records = new[]
            {
                new ChangeRecord { Status = ModuleStates.Restored, CanRestore = false, OptionId = "process-priority", SettingName = "Proces Notatnik.txt (123)", Target = "notepad.exe", ActiveTarget = $"process:notepad.exe:{new DateTime(123, DateTimeKind.Utc).ToBinary()}:belownormal:normal" }
            };
            // With the process now at Normal, the report must produce one line saying it left low
            // priority. The timestamps are equal, so the duration is 0 min.
            var lines = SessionReport.ObservedBackgroundLines([ProcessPriorityClass.Normal], records);
            Require(Localizer.Read(lines.Single()) == "Proces Notatnik.txt — opuścił niski priorytet po 0 min", "Session report hid measured background activity");
            // If the process is still at BelowNormal, it has not left low priority, and asking for
            // measured lines must fail.
            MustFail(() => SessionReport.ObservedBackgroundLines([ProcessPriorityClass.BelowNormal], records), "Active background process was reported as measured activity");
            Require(SessionReport.BackgroundLine(3) == "3 procesy w tle weszły na wybrane rdzenie CPU", "Honest CPU isolation line changed");
        });

        Test("fps_before_after_assistant_tracks_two_runs_of_the_same_game", () =>
        {
            var game = new TrackedGame(777001, "cs2", "C:\\Gra\\wspólne-pliki");
            // Run identity combines the display title, the id, the process name and the run
            // number.
            Require(game.WithRun(1) == "Counter-Strike 2 [777001.cs2|uruchomienie 1]", "First run experiment identity format changed");
            // 85 against a reference of 100 reaches the 85% bar (at most a 15% shortfall).
            Require(FpsBenchmarkService.Assessment(85, 100) == "Spełniony", "Achieved 15% gain was rejected");
            // 84 falls just below it.
            Require(FpsBenchmarkService.Assessment(84, 100) == "Nie spełniony", "Missed 15% gain was accepted");
            // A zero reference must give the not-detected verdict, not a division-based pass.
            Require(FpsBenchmarkService.Assessment(100, 0) == "Nie wykryto", "Zero baseline target gain was accepted");
            // The tuples describe adapter, driver and vendor ids for the two runs. A different
            // adapter or driver makes the pair not comparable, while identical tuples keep the
            // normal 110-vs-100 verdict.
            Require(FpsBenchmarkService.Assessment(110, 100, (adapter: "GPU-A", driver: "1", cardVendor: 0x10DE, driverVendor: 0x10DE), (adapter: "GPU-B", driver: "1", cardVendor: 0x10DE, driverVendor: 0x10DE)) == "Nieporównywalne — zmieniła się karta graficzna", "Hardware change was treated as comparable");
            Require(FpsBenchmarkService.Assessment(110, 100, (adapter: "GPU-A", driver: "549.01", cardVendor: 0x10DE, driverVendor: 0x10DE), (adapter: "GPU-A", driver: "549.02", cardVendor: 0x10DE, driverVendor: 0x10DE)) == "Nieporównywalne — zmienił się sterownik", "Driver change was treated as comparable");
            Require(FpsBenchmarkService.Assessment(110, 100, (adapter: "GPU-A", driver: "549.01", cardVendor: 0x10DE, driverVendor: 0x10DE), (adapter: "GPU-A", driver: "549.01", cardVendor: 0x10DE, driverVendor: 0x10DE)) == "Spełniony", "Matching hardware changed first-run FPS assessment");
        });

        Test("per_game_profiles_override_priority_cores_timer_and_background", () =>
        {
            var target = new FakeTarget();
            var profiles = new[] { new PowerPlan(Guid.NewGuid(), "A", true) };
            using var manager = new ChangeManager();
            var context = new WizardContext { Target = (_, _) => target, Plans = () => profiles };
            var module = new WizardModuleSettings { ForegroundBoost = true, TimerResolution = true };
            module.Selected.UnionWith(["processor-priority", "cpu-affinity", "timer", "background-priority"]);
            module.BackgroundProcesses.Add("helper.exe");
            // The profile takes High priority, CpuMask 3 (cores 0 and 1) and timer 5000. The
            // background name is resolved to a full path in the game's folder.
            var profile = GameProfileService.AutomaticProfile(module, WizardGame(30, 900, "cs2"));
            Require(profile.Priority == ProcessPriorityClass.High && profile.CpuMask == 3 && profile.TimerResolution == 5000 && profile.BackgroundProcesses.SequenceEqual([@"C:\Gra\helper.exe"]), "Session did not use the game profile");
            profiles = [new PowerPlan(Guid.NewGuid(), "B", true)];
            using var override_ = GameProfileService.Start(manager, context, profile);
            // After Start, the fake target must hold the priority value, the affinity read back
            // must decode to mask 3 over 64 bits, and the timer observation must be (true, 5000).
            Require(target.Current == "1" && CpuAffinityTask.DecodeMask(NativeAffinityBackend.Read(target.Identity)!.MaskHex, 64) == 3 && TimerResolutionService.Observation(default) == (true, 5000), "Profile override was not applied exactly");
            // The cpu-affinity record tagged GameProfileApplied must carry "3" as its active
            // target.
            Require(manager.Records.Single(record => record.OptionId == "cpu-affinity" && record.LastEvent == "GameProfileApplied").ActiveTarget == "3", "CPU profile event did not carry new runtime state");
            Require(manager.RecordPriorityObservation(new ProcessIdentity(30, "cs2", new DateTime(900)), ProcessPriorityClass.Normal), "Profile priority observation failed");
            // A later priority observation must not rewrite the profile-applied priority event
            // into an adoption event.
            Require(manager.Records.Any(record => record.OptionId == "process-priority" && record.LastEvent == "GameProfileApplied"), "Profile priority event was rewritten by adoption");
            profiles = [new PowerPlan(Guid.NewGuid(), "B", true)];
            using var global = new WizardGameSessions(manager, context);
            global.Configure(module);
            // A global session for the same game must keep the profile's background and timer
            // values in the combined target string, and closing the game must restore everything.
            global.GameDetected(WizardGame(30, 900, "cs2"));
            Require(target.Current == "watcher.exe 1 5000", "Global session did not preserve per-game background and timer values");
            global.GameClosed(WizardGame(30, 900, "cs2"));
            Require(manager.Records.All(record => record.Status == ModuleStates.Restored), "Global session did not restore profile-owned records");
        });

        Test("premium_sessions_move_background_to_chosen_cores_and_detect_fullscreen_games", () =>
        {
            var priority = new FakeTarget();
            var background = new FakeTarget { UUnique = @"C:\Gra\helper.exe", Original = "belownormal", Current = "belownormal" };
            var cpus = new FakeTarget { Original = "0xFF" };
            // Mask 0b11 selects cores 0 and 1 out of 64. The out parameter gives per-key
            // observations keyed by path and baseline priority.
            var records = ProgramPriorityService.BuildBackgroundOptimizationRecords([background.UUnique], 0b11, 64, $"wizard:mode{ProcessPriorityClass.AboveNormal}:session:1:2", out var observations);
            // An extra applied record with an empty target under the same owner is added to the
            // list next to the built records.
            records.Add(new ChangeRecord { OperationOwner = $"wizard:mode{ProcessPriorityClass.AboveNormal}:session:1:2", Target = "", Status = ModuleStates.Applied, RestoreTarget = "dummy.gpg", ActiveTarget = "ignored" });
            // The first built record must restore to the BelowNormal baseline and must have
            // observed exactly one true for the background path.
            Require(records[0].RestoreTarget == ProcessPriorityService.Baseline(ProcessPriorityClass.BelowNormal) && observations.TryGetValue($"{background.UUnique}|{ProcessPriorityClass.BelowNormal.ToBinary()}", out var observed) && observed.SequenceEqual(new[] { true }), "CPU isolation did not duplicate the standard BelowNormal background record");
            Require(ProgramPriorityService.RequireConfiguredBackgroundOptimized(background, ProcessPriorityClass.BelowNormal, 0b11), "Background target does not match configured baseline and cores");
            // The background is configured for cores 0–1, so mask 0b100 (core 2) must be refused.
            MustFail(() => ProgramPriorityService.RequireConfiguredBackgroundOptimized(background, ProcessPriorityClass.BelowNormal, 0b100), "Wrong configured core mask was adopted");
            byte beforePriority = 0b1111, beforeCpu = 1;
            // The fixtures now drift from their baselines: background at normal, CPU mask at 0x3.
            background.Current = "normal";
            cpus.Current = "0x3";
            using var manager = new ChangeManager();
            using var backgroundWatcher = new ProcessBackgroundOptimizationService(manager);
                // Seeds an active session owner for helper.exe. Start must then count one matching
                // candidate, and the CPU child record for PID 321 must keep "session-owner" as its
                // shared-service owner.
                Require(SeedExactBackgroundSessionOwner(manager, "session-owner", [ "helper.exe" ]), "Active matching session owner was not seeded");
                Require(backgroundWatcher.Start([ "helper.exe" ], _ => [ new SettingsProcessCandidate("helper.exe", "", 321, new DateTime(321).Ticks) ], out var backgroundCount) == 1 && backgroundCount == 1, "Background optimization rejected its reconciliation owner record");
                Require(System.Linq.Enumerable.Single(manager.Records, record => record.OperationOwner == $"{ChangeManagerAppProcessCpu.OperationOwner}:321" && record.Target == cpus.UUnique).SharedServiceOwner == "session-owner", "Background CPU child did not preserve its nonterminal shared-service owner");
                using var prematureReconciliation = new BackgroundProcessCpuSeedReconciliation(manager, new[] { new SettingsProcessCandidate("helper.exe", "", 321, new DateTime(321).Ticks) }, "session-owner");
                // A reconciliation run before enable must drain nothing. The applied CPU child for
                // PID 321 belongs to the background watcher, not to the shared service.
                prematureReconciliation.ReconcileBeforeEnable();
                Require(prematureReconciliation.Count == 0 && System.Linq.Enumerable.Any(manager.Records, record => record.OperationOwner == $"{ChangeManagerAppProcessCpu.OperationOwner}:321" && record.Status == ModuleStates.Applied), "Shared service drained a CPU child explicitly owned by the later background watcher");
            foreach (var record in records) manager.AddOrReplaceRecord(record);
            var history = Assert.Single(manager.Records, record => record.OperationOwner == $"wizard:mode{ProcessPriorityClass.AboveNormal}:session:1:2" && record.OptionId == "process-priority");
            // The priority history is edited to look like a configured game profile with a High
            // baseline, plus a matching record keyed by its setting name.
            history.TargetBefore = ProcessPriorityService.Baseline(ProcessPriorityClass.High);
            history.LastEvent = "ConfigurationGameProfileApplied";
            manager.Records.Add(new ChangeRecord { OperationOwner = $"wizard:mode{ProcessPriorityClass.AboveNormal}:session:1:2", Target = history.SettingName!, Status = ModuleStates.Applied, RestoreTarget = history.TargetBefore, ActiveTarget = "ignored" });
            using var watcher = new ProcessBackgroundPriorityService(manager, beforePriority, _ => [new SettingsProcessCandidate(background.UUnique, "", 321, new DateTime(321).Ticks)]);
            using var cpuWatcher = new ProcessBackgroundOptimizationService(manager);
                try { cpuWatcher.SetIsolatedCores(beforeCpu); } catch { }
                var identity = new ProcessIdentity(321, "helper", new DateTime(321));
            watcher.EnableBackgroundPriority(); cpuWatcher.EnableBackgroundCpuIsolation();
                // Enable must process the candidate on its first poll and report one.
                Require(cpuWatcher.Enable([background.UUnique], _ => [new SettingsProcessCandidate(background.UUnique, "", 321, new DateTime(321).Ticks)]) == 1, "Low-load fallback skipped the first completed desired-state poll");
                cpuWatcher.Tick();
            // The helper ends back at the BelowNormal baseline, the CPU mask stays 0x3, and a
            // background-priority record logs the higher-priority restore.
            Require(background.Current == ProcessPriorityService.Baseline(ProcessPriorityClass.BelowNormal) && cpus.Current == "0x3" && watcher.ObservedLowerPriority && manager.Records.Any(record => record.OptionId == "background-priority" && record.LastEvent == "ProcessHigherPriorityRestored"), "Detected process was not restored");
            var baseline = new PowerPlan(Guid.NewGuid(), "High Performance", true);
            var boost = new PowerPlan(Guid.NewGuid(), "Ultimate Performance", false);
            var switched = new List<PowerPlan> { baseline, boost };
            var active = new List<Guid> { baseline.Guid };
            var expectedPowerRestores = new Stack<Guid>();
            bool expectedUnexpected = false;
            // The power service gets three callbacks: one records every plan switch in `switched`,
            // one sets the single active Guid, and one reads it back. switched.Last() therefore
            // shows the most recent switch.
            using var powerService = new GameForegroundPowerService(manager, switched.Add, guid => { active.Clear(); active.Add(guid); }, () => active.Last());
            using var powerWatcher = new ProcessForegroundPowerService(powerService, process => process.ProcessId == 321, () => new[] { GameForegroundPowerService.ID });
            Require(powerWatcher.Enable(new WizardModuleSettings(), (settingExpectedRestore, settingExpectedUnexpected) =>
            {
                expectedPowerRestores.Push(settingExpectedRestore);
                expectedUnexpected |= settingExpectedUnexpected;
            }) == 0, "Initial empty foreground poll was not completed");
            Require(powerWatcher.Count == 0 && powerWatcher.ProcessCount == 0, "Empty initial poll reported foreground game state");
            identity = new ProcessIdentity(1321, "helper", new DateTime(1321));
            Require(seedServices(cpu: true, power: true, background: true) == 3, "Power CPU handoff node was not seeded");
            powerWatcher.TrySeedDependent(identity, new ProcessPriorityPowerGameSeedState());
            // The foreground power child for PID 1321 must restore to the baseline plan, switch to
            // the boost plan, hold a backup path, and name its CPU isolation parent.
            var powerChild = Assert.Single(manager.Records, record => record.OptionId == "foreground-game-power" && record.Status == ModuleStates.Applied && record.OperationOwner == $"{ChangeManagerAppProcessPriority.OperationOwner}:1321:foreground-game:1");
            Require(powerChild.RestoreTarget == baseline.Guid.ToString() && powerChild.TargetAfter == boost.Guid.ToString() && !string.IsNullOrEmpty(powerChild.BackupPath) && powerChild.DependentParentOwner == $"{ChangeManagerAppProcessCpu.IsolationOwner}:1321:session-owner", "Power node did not durably cascade from its CPU handoff parent");
            using (var explicitCpu = new ProcessBackgroundOptimizationService(manager)) Require(SeedExactBackgroundSessionOwner(manager, "session-owner", ["helper.exe"]), "Power-session CPU owner was not seeded");
            Require(manager.AdoptExisting(new ProcessKeyedPriorityRestore(identity, ProcessPriorityClass.BelowNormal, ProcessPriorityClass.Normal, ProcessPriorityService.SelectionProvenance.Explicit)), "Power foreground restore was not adopted");
            // ProcessReplacement must return false, and the priority record must show an adoption
            // event.
            Require(!powerWatcher.ProcessReplacement(manager, identity) && System.Linq.Enumerable.Any(manager.Records, record => record.OptionId == "process-priority" && record.LastEvent == "ProcessAdopted"), "Missing power child bypassed priority adoption");
            active.Clear(); active.Add(boost.Guid);
            var expectedRestore = expectedPowerRestores.Pop(); var unexpected = expectedUnexpected;
            powerService.Restore(expectedRestore, unexpected);
            Require(background.Current == ProcessPriorityService.Baseline(ProcessPriorityClass.BelowNormal) && switched.Last() == baseline && manager.Records.Any(record => record.OptionId == "foreground-game-power" && record.Status == ModuleStates.Restored), "Power parent/child did not roll back in dependency order");
        });
        Test("wizard_session_validation_and_global_failure_roll_back_game", () =>
        {
            var fake = new FakeTarget();
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "session-validation", "history.json")));
            var context = new WizardContext { Target = (_, _) => fake, Plans = () => [new PowerPlan(Guid.NewGuid(), "A", true)] };
            using var runtime = new WizardGameSessions(manager, context);
            // The runtime reports Enabled on construction. An empty module must start without
            // running and without writing any record.
            Require(runtime.Enabled, "Automatic detector was not started");
            Require(runtime.Start(new WizardModuleSettings()), "Detector fixture did not start");
            Require(!runtime.Running && manager.Records.Count == 0, "Empty enable mutated targets");
            // A CPU mask with no background list must be refused before any write.
            MustFail(() => runtime.Start(new WizardModuleSettings { CpuMask = 1 }), "CPU mask was accepted without background targets");
            Require(!runtime.Running && manager.Records.Count == 0, "Invalid start mutated targets");
            var module = new WizardModuleSettings();
            module.Selected.UnionWith(new[] { "fivem-session", "timer", "background-priority" });
            module.LogicalCpuIndices.Add(0);
            module.BackgroundProcesses.Add("watcher.exe");
            try
            {
                Require(runtime.Configure(module) && runtime.Running, "Automatic detector did not pair with global session");
                // The next write fails. The timer written earlier in the detection must be
                // compensated, so the test expects two writes, "0" restored, and every record
                // RolledBack.
                fake.WriteFailures = 1;
                var game = new DetectedGame { ProcessId = 21, ProcessName = "FiveM_b3258.exe", StartTime = new DateTime(210), VisibleWindow = true };
                runtime.PreviewGameDetected(game);
                MustFail(() => runtime.GameDetected(game), "Injected game-session failure did not fail");
                Require(fake.Current == "0" && fake.Writes == 2, "Failed game session did not compensate timer");
                Require(manager.Records.All(record => record.Status == ModuleStates.RolledBack), "Failed game session history was not compensated");
            }
            finally { runtime.Stop(false); manager.Dispose(); }
        });

        Test("wizard_sessions_do_not_own_preexisting_timer_or_background_priority", () =>
        {
            // The fake already holds the desired "1 5000", so a session that owns only what it
            // changes must write nothing to it.
            var fake = new FakeTarget { Current = "1 5000" };
            ulong priority = 0b11;
            var target = new FakeTarget { Original = "normal", Current = "normal" };
            var targets = new Dictionary<string, FakeTarget> { ["watcher.exe"] = target };
            string? unregisterBefore = null;
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "preexisting-ownership", "history.json")));
            var context = new WizardContext
            {
                Target = (key, original) => key == "PrzypnijExit\\BackgroundPriority.0" ? new ValueChangeTarget(key, "HardwareCursor", "0", priority, original) : key == "PrzypnijExit_Background_Priority_Mask.0" ? new ValueChangeTarget(key, "HardwareCursor", "", priority, original) : targets[key],
                Plans = () => throw new InvalidOperationException("power was not requested"),
                UnregisterStartup = before =>
                {
                    // The unregister callback may run at most once. A second call fails the test
                    // through Require.
                    Require(unregisterBefore is null, "Preexisting Pro startup was staged again");
                    unregisterBefore = before;
                }
            };
            var module = new WizardModuleSettings { TimerResolution = true };
            module.Selected.UnionWith(["fivem-session", "timer", "background-priority", "unregister-after"]);
            module.BackgroundProcesses.Add(@"C:\Tools\watcher.exe");
            try
            {
                using var runtime = new WizardGameSessions(manager, context);
                Require(runtime.Start(module), "Existing state blocked session startup");
                Require(fake.Writes == 0 && target.Writes == 0, "Pre-existing state was written");
                runtime.GameDetected(WizardGame(30, 900, "FiveM_b3258.exe"));
                // Tuple equality checks that priority is 3 (0b11) and that unregister was never
                // called, with exactly one write to the watcher target.
                Require((3, null) == (priority, unregisterBefore) && target.Writes == 1, "Live global feature was not equivalent to owning the exact desired state");
                foreach (var record in manager.Records.Where(record => record.OptionId is "process-priority" or "startup-optimization"))
                {
                    // Marks priority and startup records as adopted and restorable, with a message
                    // about an old frame, so the following close and redetect must not act on
                    // them.
                    record.LastEvent = "ProcessAdopted"; record.CanRestore = true; record.Message = "Stara ramka pozostaje nieprawdziwym zapisem.";
                }
                runtime.GameClosed(WizardGame(30, 900, "FiveM_b3258.exe"));
                Require(target.Primary == "normal", "Retired ramka caused startup mutation or clobbered the user's target state");
                runtime.GameDetected(WizardGame(31, 1000, "FiveM_b3258.exe"));
                Require((3, null) == (priority, unregisterBefore) && target.Writes == 1, "Retired or equal preexisting data was reapplied");
                // Restores every owner except the global session, which must leave the preexisting
                // priority 3 and the "normal" target value untouched.
                foreach (var owner in manager.Records.Select(record => record.OperationOwner))
                    if (owner != "wizard:pro:session-global") manager.RestoreOperation(owner);
                Require(priority == 3 && target.Current == "normal", "Global session restored foreign preexisting data");
            }
            finally { manager.Dispose(); }
        });

        Test("wizard_custom_controls_handle_keyboard_and_disabled_accessibility", () =>
        {
            using var row = new WizardSettingRow("", "Test", "Opis", false);
            int count = 0;
            row.Toggled = _ => count++;
            // OnKeyDown is protected on Control, so reflection is used to send key presses without
            // a window or focus.
            var keyDown = typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
            keyDown.Invoke(row, [new KeyEventArgs(Keys.Space)]);
            Require(row.IsChecked && count == 1, "Space did not toggle selection");
            // While disabled, the accessible default action must neither toggle the row nor raise
            // Toggled.
            row.Enabled = false;
            row.AccessibilityObject.DoDefaultAction();
            Require(count == 1 && row.IsChecked, "Disabled switch changed");
            using var bar = new WizardMasterCard();
            int main = 0; int startup = 0;
            bar.MasterToggled = _ => { main++; return Task.CompletedTask; }; bar.AutostartToggled = _ => { startup++; return Task.CompletedTask; };
            // Space triggers the master switch, Right moves to the autostart part, and Enter then
            // triggers that part. Each callback must run once.
            keyDown.Invoke(bar, [new KeyEventArgs(Keys.Space)]);
            keyDown.Invoke(bar, [new KeyEventArgs(Keys.Right)]);
            keyDown.Invoke(bar, [new KeyEventArgs(Keys.Enter)]);
            Require(main == 1 && startup == 1 && bar.MasterEnabled && bar.AutostartEnabled, "Master keyboard parts do not invoke real callbacks");
            using var tabs = new WizardSectionHeader { Tabs = ["A", "B", "C"] };
            int index = -1; tabs.TabSelected = selected => index = selected;
            // End must select the last of three tabs, index 2, and raise TabSelected with it.
            keyDown.Invoke(tabs, [new KeyEventArgs(Keys.End)]);
            Require(index == 2 && tabs.SelectedTabIndex == 2, "End did not navigate tabs");
        });
        Test("wizard_review_keeps_large_plan_scrollable_and_requires_explicit_apply", () =>
        {
            var lines = string.Join("\r\n", Enumerable.Range(0, 3000).Select(i => $@"C:\TEMP\plik-{i}.tmp — dokładny stan i skutki zmiany"));
            using var font = new Font("Segoe UI", 10F);
            using var form = MainForm.CreateWizardReview(lines, font);
            var box = form.Controls.OfType<TextBox>().Single();
            // Reading Handle forces the native control to be created, so the checks read a
            // realized TextBox.
            _ = box.Handle;
            Require(box.Text == lines && box.Text.Contains("plik-2999.tmp") && box.ReadOnly && !box.WordWrap && box.ScrollBars == ScrollBars.Both, "Large plan truncated or cannot scroll");
            // Enter is wired to the same button as Escape, which must be the cancel button, so
            // applying always needs a separate click on the OK button.
            Require(form.AcceptButton == form.CancelButton && form.CancelButton.DialogResult == DialogResult.Cancel, "Enter could apply instead of cancel");
            Require(form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Any(button => button.DialogResult == DialogResult.OK), "Explicit apply action missing");
        });
        Test("wizard_mutations_serialize_apply_and_owned_restore", () =>
        {
            var blocker = new object();
            lock (blocker) MustFail(() => WizardMutationGuard.Run(() => 0, TimeSpan.Zero), "Wizard mutation bypassed busy guard");

            var context = new SelfTestWizardContext(new FakeTarget());
            var manager = new ChangeManager();
            // Seeds prepared records for two rising-load rows with flag pairs [true, false] and
            // [false, true] before the apply pipeline runs.
            manager.ReplacePreparedRecords(RisingLoadFixture.SeedRecords(context.CreateTarget, [[true, false], [false, true]]));
            context.ActiveTargetValues!["rising"] = ["1", "2"];
            var settings = new WizardSettings();
            var module = settings.Module("gamer");
            module.Selected.Add("rising-load");
            module.SelectedRisingGameNames.Add("rising");
            RisingLoadFixture.AssignDemoWorkers(module, context);
            module.AllDisksRequested = true;
            module.BackgroundProcesses.Add("fixture.exe");
            var journal = Path.Combine(directory, "mutation", "history.json");
            WizardApplyResult result;
            ChangeState state;
            using (var runtime = new WizardGameSessions(manager, context))
            {
                // AssembleApply, the prepare step on its owner, CompleteApply against the journal
                // path, then Apply: this is the order the wizard apply pipeline needs.
                result = WizardProfileService.AssembleApply(manager, settings, "gamer", context);
                prepare(manager, result.Owner, result.PreparedOptions!);
                result = WizardProfileService.CompleteApply(manager, result, context, PathToken(journal));
                state = WizardProfileService.Apply(manager, settings, "gamer", context);
                Require(!runtime.Running, "Watcher started for untouched apply");
                context.Current["wizard-operation-fixture"] = "changed-after-apply";
                Operations.Restore(state, "wizard:gamer");
                Require(manager.Records.All(record => record.Status == ModuleStates.Restored), "Owned restore finished with pending work");
                manager.Dispose();
                // Reopens history from the journal file to model a restart. Any records found
                // there must restore cleanly under the same owner.
                manager = new ChangeManager(new ChangeStore(journal));
                if (manager.Records.Any())
                {
                    state = new ModuleState(manager.Records.ToList(), "wizard:gamer");
                    Require(Operations.Restore(state, "wizard:gamer").Ok, "Owned reopened restore failed");
                }
            }
            Require(context.Current["wizard-operation-fixture"] == "changed-after-apply" && manager.Records.All(record => record.Status == ModuleStates.Restored), "Owner-scoped restore was not durable");
            settings.FindModule("gamer")!.Enabled = true;
            // An explicit user restore must also clear the module's saved Enabled flag.
            WizardProfileService.RestoreOwnedState(manager, settings, context, PathToken(settings.Module("gamer")));
            Require(!settings.FindModule("gamer")!.Enabled, "Explicit user restore cannot clear saved enabled state");

            var continuation = new WizardModuleSettings();
            continuation.Selected.Add("rising-load");
            using (var exact = new ChangeManager(new ChangeStore(Path.Combine(directory, "continuation", "fresh.json"))))
            using (var runtime = new WizardGameSessions(exact, context))
            {
                exact.ReplacePreparedRecords(RisingLoadFixture.SeedRecords(context.CreateTarget, [[true, false], [false, true]]));
                // A fresh journal seeded with the same rows lets the continuation resume under its
                // exact owner without starting the session runtime.
                state = WizardProfileService.ApplyPrepared(exact, continuation, "gamer", context);
                Require(!runtime.Running && RisingLoadService.RequireOptimizationState(state.Records.Where(RisingLoadService.OperationalRecord), context) != null, "Exact-owner continuation did not resume verifier");
                exact.Dispose();
            }
            using var separate = new ChangeManager(new ChangeStore(Path.Combine(directory, "continuation", "choice.json")));
            using var separateRuntime = new WizardGameSessions(separate, context);
            separate.ReplacePreparedRecords(RisingLoadFixture.SeedRecords(context.CreateTarget, [[true, false], [false, true]]));
            // The same seeding under a separate runtime must be refused when the continuation
            // would take over another choice's owner.
            MustFail(() => { WizardProfileService.ApplyPrepared(separate, continuation, "gamer", context); return true; }, "Wizard continued another choice's active owner");
            Require(Operations.Restore(new ModuleState(separate.Records.Where(RisingLoadService.OperationalRecord).ToList(), "benchmark:cs2"), context.CreateTarget("", "benchmark-absent")!.Identity).Ok, "Neutral active active array did not remain directly restorable");
            separate.Dispose();
            using var interleaved = new ChangeManager(new ChangeStore(Path.Combine(directory, "continuation", "cross-feature.json")));
            using var mixedRuntime = new WizardGameSessions(interleaved, context);
            // Prepares one foreign change and one benchmark change under the session owner. The
            // benchmark restore must leave the session-owned record Applied and the foreign value
            // in place.
            var mixed = interleaved.Prepare([
                new PlannedChange(context.CreateTarget("", "foreground-boost-before:10:100")!, "foreign", "foreign", null, "Cudzy asynchroniczny skutek poza sesją"),
                new PlannedChange(new ValueChangeTarget(@"HKCU\Software\OptiControl", "RisingBenchmarkOriginal", "0"), "0", "1", null, "Benchmark Rising Load")
            ], ChangeManager.SessionOwner);
            Require(Operations.Restore(new ModuleState(mixed.ToList(), "benchmark:cs2"), context.CreateTarget("", "benchmark-absent")!.Identity).Ok && interleaved.Records.Single(record => record.OperationOwner == ChangeManager.SessionOwner).Status == ModuleStates.Applied && context.Values["foreign"] == "foreign", "Universal restore owner consumed intervening history");
            new WizardGameSessions(interleaved, context).PreviewGameDetected(WizardGame(10, 100, "fixture"));
            Require(context.Values["foreign"] == "foreign", "Later owner restored independent context history");
            interleaved.Dispose();
            // `Guid.NewGuid() is var guid` is a var pattern, which always matches, so the hook
            // always returns a state with exactly one plan.
            WizardContext.PowerState = _ => new PowerPlanState(Guid.NewGuid(), Guid.NewGuid() is var guid ? [new PowerPlan(guid, "Plan", null)] : [], 1440, 900, 87, 40, 30, true, 1.0);
            WizardOperations.AddExistingPlan(context.Plans()[0].Guid, [], []);
            RestorePlan(ChangeService.ExistingPowerPlanOwner, _ => true);
        });
    }

    /// <summary>
    /// Registers the readiness cases: prerequisite inspection, state assessment, and the recovery
    /// guards that must act before any target is read.
    /// </summary>
    private static void WizardReadinessTests(string directory, Action<string, Action> Test)
    {
        Test("wizard_readiness_empty_choice_is_saved_but_not_ready_to_start", () =>
        {
            // The third argument separates starting from read-only preview. An empty selection
            // blocks only the start, with the single issue id "selection".
            foreach (var module in new[] { "basic", "pro", "peripherals", "gamer" })
            {
                var config = ModuleWith(Array.Empty<string>());
                Require(WizardPrerequisites.Inspect(module, config, true).Single().Id == "selection", "Empty choice was ready: " + module);
                Require(WizardPrerequisites.Inspect(module, config, false).Count == 0, "Empty read-only preview was rejected");
                MustFail(() => WizardPrerequisites.Require(module, config, true));
                WizardPrerequisites.Require(module, config, false);
            }
            var settings = new WizardSettings();
            foreach (var module in new[] { "basic", "pro", "peripherals", "gamer" })
            {
                var readiness = WizardReadiness.Assess(settings, module, Array.Empty<ChangeRecord>(), false);
                // With no records and no selection, every module must need setup and may only be
                // edited.
                Require(readiness.State == WizardSetupState.NeedsSetup && !readiness.CanStart && !readiness.CanPreview && readiness.CanEdit && !readiness.SwitchOn, "Default profile was misrepresented");
            }
            // Assessment must not create module entries while it reads defaults.
            Require(settings.Modules.Count == 0, "Assessing default state mutated saved modules");
        });

        Test("wizard_readiness_session_modifiers_require_either_detector", () =>
        {
            // Each session modifier alone, with the CPU mask and background list already filled,
            // leaves only the missing detector. The suggested option is always "auto-games",
            // whichever detector the loop adds next.
            foreach (var option in new[] { "hide-desktop", "cpu-affinity", "timer", "timer-exclusions", "background-priority" })
            {
                foreach (var detector in new[] { "auto-games", "fivem-session" })
                {
                    var module = ModuleWith(new[] { option });
                    module.CpuMask = 1;
                    module.BackgroundProcesses.Add("fixture");
                    // timer-exclusions depends on timer, so timer is added so that the detector
                    // stays the only issue.
                    if (option == "timer-exclusions") module.Selected.Add("timer");
                    var issue = WizardPrerequisites.Inspect("pro", module, true).Single();
                    Require(issue.Id == "session-detector" && issue.Action == WizardSetupAction.SelectOption && issue.OptionId == "auto-games", "Missing detector was not actionable");
                    module.Selected.Add(detector);
                    Require(WizardPrerequisites.Inspect("pro", module, true).Count == 0, "Supported detector did not satisfy dependency");
                }
            }
        });

        Test("wizard_readiness_cpu_configuration_has_exact_zero_boundary", () =>
        {
            var module = ModuleWith(new[] { "auto-games", "cpu-affinity" });
            // Without a mask assigned, the issue must send the user to the CPU settings section.
            var issue = WizardPrerequisites.Inspect("pro", module, true).Single();
            Require(issue.Id == "cpu" && issue.Section == "cpu" && issue.Action == WizardSetupAction.Settings, "Missing mask was not directed to CPU settings");
            // The lowest bit, a sparse mask (binary 101), the top bit and all 64 bits set must
            // each pass. Only the unassigned mask fails.
            foreach (var mask in new[] { 1UL, 5UL, 1UL << 63, ulong.MaxValue })
            {
                module.CpuMask = mask;
                Require(WizardPrerequisites.Inspect("pro", module, true).Count == 0, "Nonzero configured mask was rejected before OS preflight");
            }
        });

        Test("wizard_readiness_background_and_timer_requirements_are_independent", () =>
        {
            var module = ModuleWith(new[] { "auto-games", "background-priority", "timer-exclusions" });
            // Both issues must be listed in this order, background then timer, not just the first
            // one found.
            Require(WizardPrerequisites.Inspect("pro", module, true).Select(issue => issue.Id).SequenceEqual(new[] { "background", "timer" }), "Independent setup requirements were hidden");
            module.BackgroundProcesses.Add("fixture.exe");
            module.Selected.Add("timer");
            // An empty exclusion list is allowed once timer itself is selected.
            module.TimerExclusions.Clear();
            Require(WizardPrerequisites.Inspect("pro", module, true).Count == 0, "Empty optional exclusion list was treated as missing setup");
            module.Selected.Remove("background-priority");
            module.BackgroundProcesses.Clear();
            Require(WizardPrerequisites.Inspect("pro", module, true).Count == 0, "Unselected feature required a background list");
        });

        Test("wizard_readiness_power_requires_explicit_plan_only_when_needed", () =>
        {
            // Both null and Guid.Empty count as no plan for the power option.
            foreach (var plan in new Guid?[] { null, Guid.Empty })
            {
                var module = ModuleWith(new[] { "power" });
                module.PowerPlan = plan;
                var issue = WizardPrerequisites.Inspect("basic", module, true).Single();
                Require(issue.Id == "power" && issue.Section == "power", "Missing plan was not actionable");
            }
            // USB-only choices may run on the current plan when none is set, but an explicit
            // Guid.Empty is still reported as invalid.
            foreach (var (name, option) in new[] { ("basic", "usb-suspend"), ("peripherals", "mouse-usb") })
            {
                var module = ModuleWith(new[] { option });
                Require(WizardPrerequisites.Inspect(name, module, true).Count == 0, "USB-only choice could not use current plan");
                module.PowerPlan = Guid.Empty;
                Require(WizardPrerequisites.Inspect(name, module, true).Single().Id == "power", "Explicit invalid plan was ignored");
            }
            var configured = ModuleWith(new[] { "power" });
            // Any non-empty Guid passes. Inspection does not check that the plan exists on the
            // system.
            configured.PowerPlan = Guid.NewGuid();
            Require(WizardPrerequisites.Inspect("basic", configured, true).Count == 0, "Configured GUID was mistaken for an OS existence probe");
        });

        Test("wizard_readiness_gpu_selection_does_not_claim_driver_support", () =>
        {
            var module = ModuleWith(new[] { "gpu-performance" });
            var issue = WizardPrerequisites.Inspect("basic", module, true).Single();
            Require(issue.Id == "gpu" && issue.Section == "gpu", "GPU setup omitted supported-option selection");
            module.GpuKeys.Add(GpuCatalog.Nvidia[0].Key);
            Require(WizardPrerequisites.Inspect("basic", module, true).Count == 0, "Configured driver option was ignored");
            var readiness = WizardReadiness.Assess(new WizardSettings { Modules = { ["basic"] = module } }, "basic", Array.Empty<ChangeRecord>(), false);
            Require(readiness.State == WizardSetupState.ReadyForPreview && readiness.Caption.Contains("do podglądu") && readiness.Caption.Contains("Nie oznacza to zastosowania"), "Chosen key was presented as applied or hardware-tested");
        });

        Test("wizard_readiness_reports_all_missing_inputs_and_preserves_validation", () =>
        {
            var module = ModuleWith(new[] { "cpu-affinity", "background-priority", "timer-exclusions" });
            var issues = WizardPrerequisites.Inspect("pro", module, true);
            // All four missing inputs must be reported in this order.
            Require(issues.Select(issue => issue.Id).SequenceEqual(new[] { "session-detector", "cpu", "background", "timer" }), "Only first missing prerequisite was reported");
            try
            {
                WizardPrerequisites.Require("pro", module, true);
                // Throws a plain Exception if Require accepts the setup. That exception is not an
                // InvalidOperationException, so it escapes the catch below and fails the case.
                throw new Exception("Invalid setup accepted");
            }
            catch (InvalidOperationException error)
            {
                // The thrown message must contain every inspected issue message, so execution
                // shows the same full guidance as the preview.
                Require(issues.All(issue => error.Message.Contains(issue.Message)), "Execution validation did not reuse complete guidance");
            }
            // An option that does not belong to the module, an unknown module, and an unknown
            // option id must each make Inspect throw.
            MustFail(() => WizardPrerequisites.Inspect("pro", ModuleWith(new[] { "power" }), true));
            MustFail(() => WizardPrerequisites.Inspect("unknown", ModuleWith(Array.Empty<string>()), true));
            MustFail(() => WizardPrerequisites.Inspect("basic", ModuleWith(new[] { "unknown" }), true));
        });

        Test("wizard_readiness_invalid_session_preview_never_reads_targets", () =>
        {
            var fixture = new WizardFixture(Path.Combine(directory, "readiness-preflight"));
            var settings = new WizardSettings();
            settings.Modules["pro"] = ModuleWith(new[] { "cpu-affinity" });
            int reads = 0;
            // Both delegates count and then throw, so any read before validation shows up in
            // `reads` or as an unexpected exception.
            fixture.Context.Target = (_, _) =>
            {
                reads++;
                throw new Exception("Target read before setup validation");
            };
            fixture.Context.Plans = () =>
            {
                reads++;
                throw new Exception("Plan read before setup validation");
            };
            MustFail(() => WizardProfileService.Preview(fixture.Manager, settings, "pro", fixture.Context));
            var runtime = new WizardGameSessions(fixture.Manager, fixture.Context);
            MustFail(() => runtime.Configure(settings.Module("pro")));
            // After both refusals, nothing was read, no record was stored, and the runtime is not
            // enabled.
            Require(reads == 0 && fixture.Store.Records.Count == 0 && !runtime.Enabled, "Incomplete session read or applied targets");
        });

        Test("wizard_readiness_recovery_has_precedence_over_enabled_or_missing_setup", () =>
        {
            // Prepared and NeedsRecovery records for the module must override an enabled flag. The
            // switch shows on but every action stays blocked until recovery.
            foreach (var status in new[] { "Prepared", "NeedsRecovery" })
            {
                var settings = new WizardSettings();
                settings.Module("basic").Enabled = true;
                var record = new ChangeRecord { OperationOwner = "wizard:basic", Status = status };
                var readiness = WizardReadiness.Assess(settings, "basic", new[] { record }, false);
                Require(readiness.State == WizardSetupState.Recovery && readiness.RecoveryCount == 1 && readiness.SwitchOn && !readiness.CanStart && !readiness.CanEdit && !readiness.CanEnableAutostart && !readiness.CanPreview, "Recovery was presented as enabled or ready");
            }
        });

        Test("wizard_readiness_pro_counts_session_and_static_owned_records", () =>
        {
            var settings = new WizardSettings();
            settings.Modules["pro"] = ModuleWith(new[] { "auto-games" });
            // Three pending records belong to pro (two session-scoped, counted as session changes)
            // and one of them needs recovery. The gamer record, the ownerless record and the
            // restored record must not count.
            var records = new[]
            {
                new ChangeRecord { OperationOwner = "wizard:pro", Status = "Applied" },
                new ChangeRecord { OperationOwner = "wizard:pro:session:123:100", Status = "NeedsRecovery" },
                new ChangeRecord { OperationOwner = "wizard:pro:session-global", Status = "Applied" },
                new ChangeRecord { OperationOwner = "wizard:gamer", Status = "NeedsRecovery" },
                new ChangeRecord { OperationOwner = "", Status = "NeedsRecovery" },
                new ChangeRecord { OperationOwner = "wizard:pro", Status = "Restored" }
            };
            var readiness = WizardReadiness.Assess(settings, "pro", records, true);
            Require(readiness.State == WizardSetupState.Recovery && readiness.PendingCount == 3 && readiness.SessionChangeCount == 2 && readiness.RecoveryCount == 1, "Pro counters omitted session ownership or counted foreign/closed records");
        });

        Test("wizard_readiness_saved_pro_enabled_is_not_running_session_proof", () =>
        {
            var settings = new WizardSettings();
            var module = settings.Module("pro");
            module.Selected.Add("auto-games");
            module.Enabled = true;
            // A saved Enabled flag shows as ready for preview while the runtime is stopped. Only
            // the running flag makes it Enabled with the switch on.
            var stopped = WizardReadiness.Assess(settings, "pro", Array.Empty<ChangeRecord>(), false);
            var running = WizardReadiness.Assess(settings, "pro", Array.Empty<ChangeRecord>(), true);
            Require(stopped.State == WizardSetupState.ReadyForPreview && !stopped.SwitchOn && running.State == WizardSetupState.Enabled && running.SwitchOn, "Saved Pro flag was mistaken for active automation");
        });

        Test("wizard_readiness_recorded_changes_require_restore_before_restart", () =>
        {
            var settings = new WizardSettings();
            settings.Module("basic").Selected.Add("game-mode");
            // An applied record for the module blocks starting, previewing and editing. Once it is
            // Restored, the module becomes startable again.
            var record = new ChangeRecord { OperationOwner = "wizard:basic", Status = "Applied" };
            var readiness = WizardReadiness.Assess(settings, "basic", new[] { record }, false);
            Require(readiness.State == WizardSetupState.RecordedChanges && readiness.SwitchOn && !readiness.CanStart && !readiness.CanPreview && !readiness.CanEdit, "Unclaimed stored change was treated as a fresh start");
            record.Status = "Restored";
            readiness = WizardReadiness.Assess(settings, "basic", new[] { record }, false);
            Require(readiness.State == WizardSetupState.ReadyForPreview && readiness.CanStart && readiness.CanEnableAutostart && readiness.CanEdit && !readiness.SwitchOn, "Restored record blocked a valid new preview");
        });

        Test("wizard_readiness_assessment_never_mutates_settings_or_history", () =>
        {
            var settings = new WizardSettings();
            settings.Module("basic").Selected.Add("game-mode");
            var records = new[] { new ChangeRecord { OperationOwner = "wizard:gamer", Status = "Applied" } };
            // JSON snapshots of settings and records taken before assessment are compared
            // afterwards to detect any mutation.
            var savedSettings = Json.Encode(settings);
            var savedRecords = Json.Encode(records);
            var readiness = WizardReadiness.Assess(settings, "basic", records, false);
            Require(readiness.CanStart && readiness.PendingCount == 0 && Json.Encode(settings) == savedSettings && Json.Encode(records) == savedRecords, "Guidance changed saved selection, activation or history");
            // Enabling with only a foreign record pending must report Enabled, count no pending
            // records, and lock editing.
            settings.Module("basic").Enabled = true;
            readiness = WizardReadiness.Assess(settings, "basic", records, false);
            Require(readiness.State == WizardSetupState.Enabled && readiness.PendingCount == 0 && !readiness.CanEdit, "Enabled no-write profile was reported inactive");
        });

        Test("wizard_readiness_recovery_guard_blocks_preview_and_session_before_reads", () =>
        {
            foreach (var status in new[] { "Prepared", "NeedsRecovery" })
            {
                // Each status gets its own fixture directory, and the blocking record is saved
                // before any call, so the guard sees it in the stored journal.
                var fixture = new WizardFixture(Path.Combine(directory, "recovery-guard-" + status));
                fixture.Store.Records.Add(new ChangeRecord { Status = status, OperationOwner = "wizard:pro:session:42:100" });
                fixture.Store.Save();
                var settings = new WizardSettings();
                settings.Modules["pro"] = ModuleWith(new[] { "auto-games" });
                int reads = 0;
                fixture.Context.Target = (_, _) =>
                {
                    reads++;
                    throw new Exception("Read before recovery guard");
                };
                MustFail(() => WizardProfileService.Preview(fixture.Manager, settings, "pro", fixture.Context));
                var runtime = new WizardGameSessions(fixture.Manager, fixture.Context);
                MustFail(() => runtime.Configure(settings.Module("pro")));
                // The guard must refuse before any target read and leave the single stored record
                // with its original status.
                Require(reads == 0 && !runtime.Enabled && fixture.Store.Records.Count == 1 && fixture.Store.Records[0].Status == status, "Recovery guard changed journal or read/applied targets");
            }
        });

        Test("wizard_readiness_recovery_guard_preserves_foreign_and_approved_applied_state", () =>
        {
            // Terminal or applied statuses for the module, and pending statuses owned by another
            // module, must pass the guard. Only the module's own NeedsRecovery fails.
            foreach (var status in new[] { "Applied", "Superseded", "Restored", "RolledBack" })
                WizardReadiness.RequireRecovered("pro", new[] { new ChangeRecord { Status = status, OperationOwner = "wizard:pro" } });
            foreach (var status in new[] { "Prepared", "NeedsRecovery" })
                WizardReadiness.RequireRecovered("pro", new[] { new ChangeRecord { Status = status, OperationOwner = "wizard:gamer" } });
            MustFail(() => WizardReadiness.RequireRecovered("basic", new[] { new ChangeRecord { Status = "NeedsRecovery", OperationOwner = "wizard:basic" } }));
        });
    }

    /// <summary>
    /// Lists startup entries through the native backend. It reads up to the first three task
    /// entries, each of which must exist with a 64-character fingerprint. Error rows add their
    /// Command text as messages. The summary goes to startup-probe.json and the console, and the
    /// result is 0 only with no errors, or 1 otherwise, including on any unexpected exception.
    /// </summary>
    internal static int ProbeStartup(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            var entries = NativeStartupBackend.ListAsync(CancellationToken.None).GetAwaiter().GetResult();
            var backend = new NativeStartupBackend();
            var errors = new List<string>();
            int tasks = 0;
            foreach (var task in entries.Where(row => row.Identity.Type == "task").Take(3))
            {
                try
                {
                    var state = backend.Read(task.Identity);
                    // A missing task or a fingerprint of the wrong length becomes a collected
                    // message. The loop continues to the next task instead of stopping the probe.
                    if (!state.Exists || state.Fingerprint.Length != 64) throw new IOException("Brak definicji zadania.");
                    tasks++;
                }
                catch (Exception error) { errors.Add(error.Message); }
            }
            // Rows of type "error" carry their message in Command, so those texts join the
            // per-task failures.
            errors.AddRange(entries.Where(row => row.Identity.Type == "error").Select(row => row.Command!));
            var result = new
            {
                native = true,
                count = entries.Count,
                kinds = entries.GroupBy(row => row.Identity.Type + ":" + row.Identity.Scope)
                    .ToDictionary(row => row.Key, row => row.Count()),
                verifiedTasks = tasks,
                errors
            };
            File.WriteAllText(Path.Combine(directory, "startup-probe.json"), Json.Encode(result));
            Console.WriteLine(Json.Encode(result));
            return errors.Count == 0 ? 0 : 1;
        }
        catch (Exception error) { Console.WriteLine(error); return 1; }
    }

    /// <summary>
    /// Runs the planner with every path treated as existing, %ROOT% mapped to a fixed fixture
    /// folder, and a fixed system directory, as a non-elevated review.
    /// </summary>
    internal static UninstallReview AppReview(InstalledApp app) =>
        AppUninstallPlanner.Review(app, _ => true, value => value.Replace("%ROOT%", @"C:\Fixture"),
            @"C:\Windows\System32", elevated: false);

    /// <summary>
    /// Same fixed resolver as above, but elevated, with the caller deciding which paths count as
    /// writable.
    /// </summary>
    internal static UninstallReview AppReview(InstalledApp app, Func<string, bool> writable) =>
        AppUninstallPlanner.Review(app, _ => true, value => value.Replace("%ROOT%", @"C:\Fixture"),
            @"C:\Windows\System32", elevated: true, writable);

    /// <summary>
    /// Builds a planned change whose before value is the fake target's current value at call time,
    /// so it must be called before that target is changed.
    /// </summary>
    private static PlannedChange Change(SelfTests.FakeTarget t, string value, Guid? previous = null) =>
        new(t, t.Read(), value, previous, "Skutek", "Przelogowanie");

    /// <summary>
    /// Fixture result: 100 frames over 1 second, consistent with the 100 average FPS. A fresh Guid
    /// keeps CSV names distinct.
    /// </summary>
    internal static FpsResult AppResult() => new()
    {
        Process = "game", Scenario = "map", Csv = Guid.NewGuid() + ".csv",
        Frames = 100, DurationSeconds = 1, AverageFps = 100, Low1Percent = 80, P99Ms = 15
    };

    /// <summary>
    /// Rows for the "System" log get event id 41 and all other logs get 1000. The two flags are
    /// false.
    /// </summary>
    internal static CrashEventRow AppEvent(string log, long? id, DateTimeOffset? time, string message = "fixture") =>
        new(log, log == "System" ? 41 : 1000, "fixture", time, id, message, false, false);

    /// <summary>
    /// Fixture check item with the given verdict and fixed placeholder text.
    /// </summary>
    internal static GamingCheck.Item AppItem(GamingCheck.Verdict v) =>
        new("x", v, "t", "d", null, null);
}
