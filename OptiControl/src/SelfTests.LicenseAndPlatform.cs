/*
 * Registers self-tests for input settings, leftover cleanup, licensing and firmware/GPU platform
 * reads, and provides entry points that either run the tests or probe live state once. Each
 * registration method takes a working directory and a Test callback that receives a name and an
 * action, so the caller decides how each test is run and reported. VerifyLeftovers and
 * VerifyPlatform pass a callback that runs each action in registration order, treats any exception
 * as a failure without stopping later tests, prints PASS or FAIL and collects a record. They then
 * write a JSON results file and return 0 or 1. ProbeLeftovers and ProbePlatform skip the tests,
 * run the real read paths once and write what they found, or the errors, to a probe JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OptiControl;

internal static partial class SelfTests {
    /// <summary>
    /// Registers the keyboard, mouse and gamer-profile input tests, and every one but one gets the
    /// shared directory through a lambda.
    /// </summary>
    private static void InputSettingsTests(string directory, Action<string, Action> Test) {
        Test("keyboard_response_preset_values_parse_and_journal_before_write", () => KeyboardResponseTests.PresetValuesParseAndJournal(directory));
        Test("keyboard_response_restores_typed_originals_and_missing_values", () => KeyboardResponseTests.UndoTypedOriginalsAndMissingValues(directory));
        Test("keyboard_response_restores_absent_and_empty_keys", () => KeyboardResponseTests.UndoAbsentAndEmptyKeys(directory));
        Test("keyboard_response_undo_preserves_foreign_data_and_refuses_external_owned_change", () => KeyboardResponseTests.ForeignDataAndConflict(directory));
        Test("keyboard_response_partial_failure_rolls_back_all_five_values", () => KeyboardResponseTests.PartialApplyFailureRollsBack(directory));
        Test("keyboard_response_failed_rollback_remains_recoverable", () => KeyboardResponseTests.FailedRollbackRemainsRecoverable(directory));
        Test("keyboard_response_invalid_payloads_never_write", () => KeyboardResponseTests.InvalidPayloadsDoNotWrite(directory));
        Test("keyboard_response_and_accessibility_changes_conflict_in_both_orders", () => KeyboardResponseTests.AccessibilityConflictBothOrders(directory));
        // Passed as a method group because this check needs no directory, so it must match the
        // parameterless Action directly.
        Test("input_catalog_strings_preserve_nondefault_registry_types", KeyboardResponseTests.CatalogRequiresExpectedRegistryKind);
        Test("mouse_api_and_registry_presets_conflict_in_both_orders", () => KeyboardResponseTests.MousePresetConflicts(directory));
        Test("gamer_profile_includes_complete_legacy_shortcut_block_without_filterkeys", () => KeyboardResponseTests.GamerProfileInputPayload(directory));
        Test("gamer_profile_overlap_preflight_writes_nothing", () => KeyboardResponseTests.GamerProfileOverlapDoesNotWrite(directory));
    }

    /// <summary>
    /// Registers the leftover-scan, preview, quarantine, restore and manifest tests. Most need the
    /// directory for on-disk fixtures.
    /// </summary>
    private static void LeftoverTests(string directory, Action<string, Action> Test) {
        Test("leftovers_overview_is_read_only_independent_and_never_calls_absence_orphan",
            () => LeftoverSelfTests.OverviewReadOnlyIndependent(directory));
        Test("leftovers_protected_paths_links_and_current_data_are_not_eligible",
            () => LeftoverSelfTests.ProtectedPathsAreIneligible(directory));
        Test("leftovers_name_and_location_matches_are_hints_and_survive_catalog_failure",
            () => LeftoverSelfTests.HintsAloneAreNotActionable(directory));
        Test("leftovers_missing_denied_network_roots_and_file_errors_remain_distinct",
            () => LeftoverSelfTests.ThreeWaySupportedErrorTaxonomy(directory));
        Test("leftovers_preview_exact_age_boundary_empty_and_metadata_sizes",
            () => LeftoverSelfTests.PreviewAgeAndSizeContract(directory));
        Test("leftovers_file_link_and_disappearing_file_make_preview_incomplete",
            () => LeftoverSelfTests.FileChangesMakePreviewIncomplete(directory));
        Test("leftovers_overview_folder_limit_is_truthful", () => LeftoverSelfTests.OverviewLimitIsTruthful(directory));
        Test("leftovers_preview_file_limit_exact_and_exceeded", () => LeftoverSelfTests.PreviewFileLimitContract(directory));
        Test("leftovers_preview_directory_and_depth_limits_block_action", () => LeftoverSelfTests.PreviewDirectoryAndDepthLimitsBlockAction(directory));
        Test("leftovers_cancellation_before_and_during_metadata_reads_stops_scan",
            () => LeftoverSelfTests.CancellationBeforeAndDuringMetadataReads(directory));
        Test("leftovers_recent_override_is_explicit_and_keeps_other_safety_gates",
            () => LeftoverSelfTests.RecentOverrideIsExplicit(directory));
        Test("leftovers_quarantine_rechecks_added_changed_deleted_files_before_any_move",
            () => LeftoverSelfTests.QuarantineOnePassRecheckStopsBeforeWrite(directory));
        Test("leftovers_quarantine_rechecks_program_match_and_refuses_forged_scope",
            () => LeftoverSelfTests.ProgramMatchAndScopeRecheck(directory));
        Test("leftovers_real_isolated_quarantine_history_restore_and_conflict_purge",
            () => LeftoverSelfTests.RealQuarantineHistoryRestoreAndPurge(directory));
        Test("leftovers_restore_rejects_foreign_or_protected_destinations",
            () => LeftoverSelfTests.RestoreValidatesDestination(directory));
        Test("leftovers_locked_file_is_skipped_and_interrupted_planned_history_recovers",
            () => LeftoverSelfTests.LockedSkippedAndPlannedRecovery(directory));
        // Crash-consistency: the durable saver never leaves a half-written file that
        // would lose the manifest after an interruption.
        Test("cleanup_atomic_manifest_failure_keeps_previous_valid_journal",
            () => LeftoverSelfTests.AtomicManifestFailureKeepsPrevious(directory));
        // These last two take no directory and run entirely in memory.
        Test("cleanup_planned_without_stored_file_is_missing_not_a_restore_claim",
            () => LeftoverSelfTests.PlannedWithoutBackupIsMissing());
        Test("cleanup_atomic_manifest_replace_retries_only_transient_sharing_errors",
            () => LeftoverSelfTests.AtomicManifestReplaceRetriesTransientErrors());
    }

    /// <summary>
    /// Creates the directory first because both the test bodies and the results file write into it.
    /// The lambda captures failures and tests, so the callback updates them in place as each test
    /// finishes.
    /// </summary>
    public static int VerifyLeftovers(string directory) {
        Directory.CreateDirectory(directory);
        var tests = new List<object>();
        int failures = 0;
        LeftoverTests(directory, (name, run) => {
            try {
                // An exception from run is the only failure signal, and catching it here lets the
                // remaining tests still run.
                run();
                tests.Add(new { name, ok = true, error = "" });
                Console.WriteLine("PASS " + name);
            } catch (Exception error) {
                failures++;
                // The JSON record keeps the full ToString, stack trace included, while the console
                // line shows only the message.
                tests.Add(new { name, ok = false, error = error.ToString() });
                Console.WriteLine("FAIL " + name + ": " + error.Message);
            }
        });
        // protectedOperations is a constant false written into every results file; nothing in this
        // method sets it.
        File.WriteAllText(Path.Combine(directory, "leftover-results.json"),
            Json.Encode(new { ok = failures == 0, failures, tests, protectedOperations = false }));
        // The process exit code is 0 only when no test threw. For example, one failing test gives
        // failures = 1, ok = false and a return of 1.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs one real scan of the directory and blocks on it; GetAwaiter().GetResult() rethrows the
    /// task's own exception instead of wrapping it in an AggregateException.
    /// </summary>
    public static int ProbeLeftovers(string directory) {
        Directory.CreateDirectory(directory);
        try {
            var report = new LeftoverScanner(directory).ReadAsync().GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(directory, "leftover-probe.json"),
                Json.Encode(new { ok = true, attempted = true, dismissCalled = false, quarantineCalled = false, report }));
            return 0;
        } catch (Exception error) {
            File.WriteAllText(Path.Combine(directory, "leftover-probe.json"),
                Json.Encode(new { ok = false, attempted = true, error = error.Message }));
            return 1;
        }
    }

    /// <summary>
    /// A single fresh key pair is shared by every license test, and a fixed date is used so that
    /// expiry results don't depend on when the tests run.
    /// </summary>
    private static void LicenseTests(string directory, Action<string, Action> Test) {
        var (pem, pub) = License.NewKeyPair();
        var today = new DateOnly(2026, 11, 11);
        Test("license_signed_key_unlocks_and_reads_back_its_fields", () => {
            // The arguments are the private key, name, edition, issue date, expiry 30 days later,
            // and a null machine, which makes the key unbound.
            string key = License.Issue(pem, "Jan Test", "Pro", today, today.AddDays(30), null);
            Require(License.TryVerify(key, pub, today, "AAAA-BBBB-CCCC-DDDD", out var info, out string error),
                "Valid key rejected: " + error);
            Require(info!.Name == "Jan Test" && info.Edition == "Pro" && info.Issued == today
                    && info.Expires == today.AddDays(30) && info.Machine == null,
                "Wrong license fields");
            // Whitespace and line breaks around the key must not matter.
            Require(License.TryVerify(" " + key[..20] + "\r\n" + key[20..] + " ", pub, today, "X", out _, out _),
                "Key with whitespace rejected");
        });
        Test("license_rejects_tampered_foreign_expired_and_wrong_pc_keys", () => {
            string key = License.Issue(pem, "A", "Pro", today, today.AddDays(1), "AAAA-BBBB-CCCC-DDDD");
            // Locates the first '.' so that the tampered character lies three positions before it.
            int bar = key.IndexOf('.');
            char last = key[bar - 3];
            // Replaces only the character at bar - 3 and keeps the rest. It becomes 'B' if it was
            // 'A', and 'A' otherwise, so exactly one character always changes whatever its value.
            string tampered = key[..(bar - 3)] + (last == 'A' ? 'B' : 'A') + key[(bar - 2)..];
            Require(!License.TryVerify(tampered, pub, today, "AAAA-BBBB-CCCC-DDDD", out _, out _), "Tampered key accepted");
            // Item1 of the returned tuple is the private PEM, because the first element is used as
            // pem elsewhere; this key is valid but comes from a signer whose public key isn't pub.
            var otherSigner = License.NewKeyPair();
            Require(!License.TryVerify(License.Issue(otherSigner.Item1, "A", "Pro", today, null), pub, today, "X", out _, out _),
                "Key signed by another private key accepted");
            // The key expires one day after the fixed date, so checking two days later must fail,
            // and the error text must contain the expiry wording.
            Require(!License.TryVerify(key, pub, today.AddDays(2), "AAAA-BBBB-CCCC-DDDD", out _, out string expired) && expired.Contains("wygasła"),
                "Expired key accepted");
            Require(!License.TryVerify(key, pub, today, "1111-2222-3333-4444", out _, out string wrongPc) && wrongPc.Contains("innego komputera"),
                "Key for another PC accepted");
            // Letter case of the machine ID must not matter.
            Require(License.TryVerify(key, pub, today, "aaaa-bbbb-cccc-dddd", out _, out _),
                "Machine ID must not depend on letter case");
            // Three malformed inputs: an empty string, a value with no dot-separated parts, and
            // one with the prefix but characters that can't be decoded.
            Require(!License.TryVerify("", pub, today, "X", out _, out _) && !License.TryVerify("ABC-123", pub, today, "X", out _, out _)
                    && !License.TryVerify("OC1-@@@.###", pub, today, "X", out _, out _), "Garbage accepted");
        });
        // License.Current is global state, so it is saved and restored in finally; otherwise the
        // lock state set here would leak into later tests.
        Test("license_gate_locks_advanced_pages_and_profiles_only", () => {
            var saved = License.Current;
            try {
                License.SetForChecks(null);
                Require(License.PageLocked("pro-opt") && License.PageLocked("tweaks")
                        && License.ModuleLocked("pro") && License.ModuleLocked("peripherals"), "Advanced options not locked");
                // The old page names must still count.
                Require(License.PageLocked("system") && License.PageLocked("tools"), "Classic aliases bypass the license gate");
                // These screens must stay open with no license at all.
                foreach (string page in new[] { "gamer", "basic-opt", "fps", "safety", "history", "settings", "about", "license", "dashboard" })
                    Require(!License.PageLocked(page), "Free screen locked: " + page);
                Require(!License.ModuleLocked("basic"), "Basic profile must stay free");
                // Installs an in-memory unbound Pro license without any key file, to check that
                // the gate opens.
                License.SetForChecks(new LicenseInfo("T", "Pro", today, null, null));
                Require(!License.PageLocked("pro-opt") && !License.ModuleLocked("pro"), "License did not unlock");
            } finally { License.SetForChecks(saved); }
        });
        // The three calls below require EffectiveToday to return the later of the system date and
        // the last date seen. For example, a system date 10 days behind a seen date of today
        // yields today.
        Test("license_clock_turned_back_does_not_extend_expiry", () => {
            // While no newer date is known, the real date still applies.
            Require(License.EffectiveToday(today, null) == today && License.EffectiveToday(today, today.AddDays(-3)) == today, "Normal date changed");
            // After the trusted clock saw a later date, rolling the system clock back
            // must not make the key valid again.
            var effective = License.EffectiveToday(today.AddDays(-10), today);
            Require(effective == today, "Clock turned back was trusted");
            // The key expired the day before effective, so it must be rejected even though the
            // rolled-back system date lies inside its range.
            Require(!License.TryVerify(License.Issue(pem, "A", "Pro", today.AddDays(-30), today.AddDays(-1), null), pub,
                    effective, "X", out _, out string expired), "Expired key accepted after turning the clock back");
        });
        Test("license_issue_requires_explicit_machine_choice", () => {
            // A GUID in the file name keeps parallel or repeated runs from colliding, and finally
            // deletes the PEM even when an assertion throws.
            string keyPath = Path.Combine(directory, "issue-" + Guid.NewGuid().ToString("N") + ".pem");
            File.WriteAllText(keyPath, pem);
            try {
                // No machine and no explicit unbound flag: refuse instead of silently
                // issuing a key that works on every PC.
                Require(License.RunTool(new[] { "--license-issue", "--private-key", keyPath, "--name", "A" }) == 2, "Unbound key issued without --any-machine");
                string outPath = keyPath + ".txt";
                Require(License.RunTool(new[] { "--license-issue", "--private-key", keyPath, "--name", "A", "--machine", "AAAA-BBBB-CCCC-DDDD", "--out", outPath }) == 0, "Bound key not issued");
                // Verification uses the real current date, not the fixed test date, and the
                // machine read back from the key must equal the one requested.
                Require(License.TryVerify(File.ReadAllText(outPath), pub, DateOnly.FromDateTime(DateTime.Now), "AAAA-BBBB-CCCC-DDDD", out var boundInfo, out _)
                        && boundInfo!.Machine == "AAAA-BBBB-CCCC-DDDD", "Bound key wrong");
                // Writes to the same outPath, overwriting the bound key, and the file is removed
                // right afterwards.
                Require(License.RunTool(new[] { "--license-issue", "--private-key", keyPath, "--name", "A", "--any-machine", "--out", outPath }) == 0, "Explicit unbound key not issued");
                File.Delete(outPath);
            } finally { File.Delete(keyPath); }
        });
        Test("license_machine_id_is_stable_and_shaped", () => {
            // Two calls must return the same ID, shaped as four groups of four characters
            // separated by hyphens at indexes 4, 9 and 14, for 19 characters in total.
            string id = License.MachineId();
            Require(id == License.MachineId() && id.Length == 19 && id[4] == '-' && id[9] == '-' && id[14] == '-', "Bad machine ID: " + id);
        });
        Test("license_saved_key_survives_restart_and_can_be_removed", () => {
            string licenseDir = Path.Combine(directory, "license-file");
            Directory.CreateDirectory(licenseDir);
            // A key by someone else first: it must not unlock this app.
            File.WriteAllText(Path.Combine(licenseDir, "license.key"), License.Issue(pem, "A", "Pro", today, null));
            var saved = License.Current;
            try {
                License.Initialize(licenseDir);
                Require(!License.Unlocked, "Key from another signer unlocked the app");
                // Activate returns a non-null value when it rejects a key, and the rejected key
                // must not unlock anything.
                Require(License.Activate("OC1-garbage") != null && !License.Unlocked, "Garbage key activated");
                License.SetForChecks(new LicenseInfo("T", "Pro", today, null, null));
                // Deactivate must clear the in-memory license and also delete the saved file.
                License.Deactivate();
                Require(!License.Unlocked && !File.Exists(Path.Combine(licenseDir, "license.key")), "Remove did not delete the saved key");
            } finally { License.SetForChecks(saved); }
        });
    }

    /// <summary>
    /// Builds a firmware snapshot with a fixed timestamp so that comparisons are deterministic. The
    /// nullable mode and bits let tests pass null for an absent value.
    /// </summary>
    internal static FirmwareSnapshot FirmwareFixture(uint? mode = 2, ulong? bits = 1, string error = "") => new(
        new DateTimeOffset(2026, 11, 8, 12, 0, 0, TimeSpan.Zero),
        new FirmwareEvidence(mode, "", bits, error));

    /// <summary>
    /// 8UL makes the byte count 8 GiB (8,589,934,592) in ulong; int arithmetic would overflow past
    /// int.MaxValue.
    /// </summary>
    internal static GpuMemoryEvidence MemoryFixture() => new(
        "GPU Fixture", "0000000000000001", 4318, 4660, 8UL * 1024 * 1024 * 1024,
        false, 1u, false, true, "");

    /// <summary>
    /// Registers the firmware, GPU memory, platform worker and firmware-restart tests. The restart
    /// and audit tests that touch disk get the directory.
    /// </summary>
    private static void PlatformTests(string directory, Action<string, Action> Test) {
        var clock = new CrashFixtureClock();
        var good = FirmwareFixture();
        Test("firmware_modes_never_conflate_legacy_unknown_and_uefi",
            () => PlatformSelfTests.FirmwareModeContract());
        Test("firmware_support_decodes_only_bit_zero_and_exact_uint64",
            () => PlatformSelfTests.FirmwareSupportContract());
        Test("firmware_errors_preserve_mode_and_always_release_acquired_privilege",
            () => PlatformSelfTests.FirmwareErrorsOwnPrivilege());
        // Passed as a method group because it takes no arguments.
        Test("firmware_privilege_restore_preserves_exact_state_and_native_layout",
            PlatformSelfTests.FirmwarePrivilegeRestoreContract);
        Test("gpu_memory_abi_matches_x64_dxgi_descriptor",
            () => PlatformSelfTests.GpuMemoryAbiContract());
        Test("gpu_memory_positive_evidence_is_indirect_and_never_a_pcie_bit",
            () => PlatformSelfTests.GpuPcieBitUnsupported());
        Test("platform_worker_command_keeps_host_arguments_separate_and_read_only",
            () => PlatformSelfTests.PlatformWorkerCommandContract());
        Test("platform_worker_frames_validate_schema_kind_duplicates_and_bounds",
            () => PlatformSelfTests.PlatformWorkerFramesValidateProtocol());
        Test("platform_worker_gpu_list_limits_identity_and_raw_false_are_preserved",
            () => PlatformSelfTests.PlatformWorkerGpuContractsAreExact());
        Test("platform_worker_cancellation_and_runner_failures_never_publish_results",
            () => PlatformSelfTests.PlatformWorkerRespectsCancellationAndFailures());
        Test("firmware_restart_rejects_admin_unsupported_and_changed_fresh_state_before_audit",
            () => PlatformSelfTests.RestartRejectsBeforeDurablePrepare(directory));
        Test("firmware_restart_durable_prepared_and_exact_no_force_command_precede_dispatch",
            () => PlatformSelfTests.RestartPreparedThenExactCommand(directory));
        Test("firmware_restart_prepared_save_failure_blocks_command_and_allows_retry",
            () => PlatformSelfTests.PreparedSaveFailureBlocksCommand(directory));
        Test("firmware_restart_uncertain_command_or_final_audit_never_retries",
            () => PlatformSelfTests.UncertainCommandAndFinalAuditNeverRetry(directory));
        Test("firmware_restart_cancellation_before_dispatch_differs_from_after_dispatch",
            () => PlatformSelfTests.CancellationBeforeAndAfterDispatch(directory));
        Test("firmware_restart_concurrent_requests_have_one_dispatch",
            () => PlatformSelfTests.FirmwareRestartGateSerializesConcurrentDispatch());
        Test("firmware_close_policy_exempts_only_own_windows_shutdown",
            () => PlatformSelfTests.FirmwareClosePolicyHasReasonException());
        Test("firmware_request_audit_rejects_path_escape_identity",
            () => PlatformSelfTests.RequestAuditRejectsPathEscape(directory));
    }

    /// <summary>
    /// Works like VerifyLeftovers, but writes platform-results.json.
    /// </summary>
    public static int VerifyPlatform(string directory) {
        Directory.CreateDirectory(directory);
        var tests = new List<object>();
        int failures = 0;
        PlatformTests(directory, (name, run) => {
            try {
                run();
                tests.Add(new { name, ok = true, error = "" });
                Console.WriteLine("PASS " + name);
            } catch (Exception error) {
                failures++;
                tests.Add(new { name, ok = false, error = error.ToString() });
                Console.WriteLine("FAIL " + name + ": " + error.Message);
            }
        });
        // The three performed flags are written as constant false values; the method never sets
        // them.
        File.WriteAllText(Path.Combine(directory, "platform-results.json"),
            Json.Encode(new { ok = failures == 0, failures, tests,
                firmwareProtectedPerformed = false,
                firmwareCommandPerformed = false,
                loaderMutationPerformed = false }));
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Reads firmware and GPU memory one after the other with separate try blocks, so a failure in
    /// one read doesn't stop the other. Each error is prefixed with its source.
    /// </summary>
    public static int ProbePlatform(string directory) {
        Directory.CreateDirectory(directory);
        var worker = new PlatformReadWorker();
        FirmwareSnapshot? firmware = null;
        GpuMemoryReport? memory = null;
        var errors = new List<string>();
        try {
            firmware = worker.ReadFirmwareAsync().GetAwaiter().GetResult();
        } catch (Exception error) {
            errors.Add("Firmware: " + error.Message);
        }
        try {
            memory = worker.ReadGpuAsync().GetAwaiter().GetResult();
        } catch (Exception error) {
            errors.Add("GPU: " + error.Message);
        }
        // ok is true when at least one read succeeded. For example, a firmware exception with a
        // good GPU read gives one error, ok = true and a return of 0.
        File.WriteAllText(Path.Combine(directory, "platform-probe.json"),
            Json.Encode(new {
                ok = firmware is not null || memory is not null,
                attempted = true,
                firmwareProtectedPerformed = false,
                firmwareCommandPerformed = false,
                loaderMutationPerformed = false,
                firmware,
                memory,
                errors
            }));
        // Returns 1 only when both reads failed.
        return firmware is null && memory is null ? 1 : 0;
    }
}
