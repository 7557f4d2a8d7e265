/*
 * Self-tests for power-mode and GPU-profile changes made through ChangeManager, plus a live probe
 * of the GPU and power modes and a list of setting-transition tests. Each power or GPU test builds
 * fake driver APIs, a ChangeStore in its own subdirectory, and a ChangeManager whose factory
 * rebuilds a target from a stored record's Target string against the same fake. It then applies
 * and restores changes and checks the fake's state with Require and MustFail. Tests are passed to
 * the Test callback by name, and the caller decides how they run.
 */
namespace OptiControl;
static partial class SelfTests
{
    static void PowerGpuTests(string directory, Action<string, Action> Test)
    {
        Test("power_mode_ac_dc_apply_and_exact_undo", () =>
        {
            var api = new FakePowerModes();
            // The factory rebuilds the target from the record's key using the same fake, so
            // Restore acts on the state Apply changed.
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "power-mode-scopes")), () => false, record => new PowerModeTarget(record.Target, api));
            var ac = manager.Apply(new PowerModeTarget("ac", api), Json.Encode(PowerModeTarget.BestPerformance));
            Require(api.Ac == PowerModeTarget.BestPerformance && api.Dc == Guid.Empty, "AC change touched DC");
            manager.Restore(ac);
            // Restoring brings back the fake's starting values: BestEfficiency on AC and
            // Guid.Empty on DC.
            Require(api.Ac == PowerModeTarget.BestEfficiency && api.Dc == Guid.Empty, "AC original lost");
            var dc = manager.Apply(new PowerModeTarget("dc", api), Json.Encode(PowerModeTarget.BestPerformance));
            Require(api.Dc == PowerModeTarget.BestPerformance && api.Ac == PowerModeTarget.BestEfficiency, "DC change touched AC");
            manager.Restore(dc);
            Require(api.Dc == Guid.Empty, "DC original lost");
        });
        Test("power_mode_invalid_and_external_change_rejected", () =>
        {
            var api = new FakePowerModes();
            var target = new PowerModeTarget("ac", api);
            // Every record resolves to this one target instance, so Restore sees the external edit
            // made through api below.
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, "power-mode-conflict")), () => false, _ => target);
            // Only the "ac" and "dc" scopes are accepted, so "global" must throw in the
            // constructor.
            MustFail(() => new PowerModeTarget("global", api));
            MustFail(() => manager.Apply(target, Json.Encode(Guid.NewGuid())));
            Require(api.Writes == 0 && manager.Store.Records.Count == 0, "Invalid mode was written");
            var record = manager.Apply(target, Json.Encode(PowerModeTarget.BestPerformance));
            // Simulates another program changing the mode. Restore must refuse, leave the new
            // value alone and keep the record pending.
            api.Ac = Guid.Empty;
            MustFail(() => manager.Restore(record));
            Require(api.Ac == Guid.Empty && record.Pending, "External power mode overwritten");
        });
        Test("gpu_global_profile_journals_before_write_and_restores_inheritance", () =>
        {
            var api = new FakeGpuProfiles();
            var store = new ChangeStore(Path.Combine(directory, "gpu-journal"));
            var manager = new ChangeManager(store, () => false, record => new GpuSettingTarget(record.Target, api));
            // The hook opens a fresh ChangeStore on the same directory, so it reads what is on
            // disk. That proves the pending record was persisted before each driver write.
            api.BeforeWrite = (key, _) => Require(new ChangeStore(store.DirectoryPath).Records.Any(r => r.Target == key && r.Pending), "Driver write preceded durable journal");
            var result = GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0], GpuCatalog.Nvidia[1]]);
            // The preset for the first two NVIDIA catalog entries writes the values 1 and 20.
            Require(result.Applied == 2 && api.States[GpuCatalog.Nvidia[0].Key].Value == 1 && api.States[GpuCatalog.Nvidia[1].Key].Value == 20, "Wrong global preset");
            // Records are restored newest first, over a copied array rather than the live list.
            foreach (var r in store.Records.AsEnumerable().Reverse().ToArray()) manager.Restore(r);
            // UserOverride false everywhere means restore returned the settings to inherited state
            // instead of writing explicit default values.
            Require(api.States.Values.All(s => !s.UserOverride), "Restore replaced inherited settings with explicit defaults");
        });
        Test("gpu_existing_override_and_external_value_preserved", () =>
        {
            var api = new FakeGpuProfiles();
            var key = GpuCatalog.Nvidia[0].Key;
            // Seeds an existing user override of 5, which restore must bring back with its
            // override flag.
            api.States[key] = new GpuSettingState { UserOverride = true, Value = 5 };
            var store = new ChangeStore(Path.Combine(directory, "gpu-existing"));
            var manager = new ChangeManager(store, () => false, record => new GpuSettingTarget(record.Target, api));
            GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0]]);
            manager.Restore(store.Records[0]);
            Require(api.States[key].Value == 5 && api.States[key].UserOverride, "Custom driver override lost");
            // The second apply adds Records[1]. Changing the value to 7 afterwards must make
            // restoring that record fail and leave 7 in place.
            GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0]]);
            api.States[key].Value = 7;
            MustFail(() => manager.Restore(store.Records[1]));
            Require(api.States[key].Value == 7, "External driver edit overwritten");
        });
        Test("gpu_batch_preflight_rejects_unsupported_duplicate_and_pending", () =>
        {
            var api = new FakeGpuProfiles();
            var store = new ChangeStore(Path.Combine(directory, "gpu-preflight"));
            var manager = new ChangeManager(store, () => false, record => new GpuSettingTarget(record.Target, api));
            api.Supported.RemoveAt(1);
            MustFail(() => GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0], GpuCatalog.Nvidia[1]]));
            MustFail(() => GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0], GpuCatalog.Nvidia[0]]));
            MustFail(() => GpuProfileService.Apply(manager, api, []));
            Require(api.Writes == 0 && store.Records.Count == 0, "Preflight partially applied a batch");
            GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0]]);
            var writes = api.Writes;
            // Applying the same setting again while its first record is still pending must fail
            // without any driver write.
            MustFail(() => GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0]]));
            Require(api.Writes == writes, "Pending record replaced");
        });
        Test("gpu_partial_batch_failure_rolls_back_all_own_changes", () =>
        {
            var api = new FakeGpuProfiles();
            var store = new ChangeStore(Path.Combine(directory, "gpu-partial"));
            var manager = new ChangeManager(store, () => false, record => new GpuSettingTarget(record.Target, api));
            // The write for the second option fails once, after the first option has already been
            // written.
            api.FailOnce = GpuCatalog.Nvidia[1].Key;
            MustFail(() => GpuProfileService.Apply(manager, api, [GpuCatalog.Nvidia[0], GpuCatalog.Nvidia[1]]));
            // The first option's value is rolled back to 0. Both records remain, none pending, so
            // the journal still covers the failed item.
            Require(api.States[GpuCatalog.Nvidia[0].Key].Value == 0 && api.States[GpuCatalog.Nvidia[1].Key].Value == 0, "Batch left an earlier applied value");
            Require(store.Records.All(r => !r.Pending) && store.Records.Count == 2, "Partial batch lost recovery records");
        });
        Test("gpu_already_matching_profile_is_not_rewritten", () =>
        {
            var api = new FakeGpuProfiles();
            api.States[GpuCatalog.Nvidia[0].Key].Value = 1;
            var store = new ChangeStore(Path.Combine(directory, "gpu-already"));
            var result = GpuProfileService.Apply(new ChangeManager(store, () => false, record => new GpuSettingTarget(record.Target, api)), api, [GpuCatalog.Nvidia[0]]);
            Require(result.Applied == 0 && result.AlreadyMatched == 1 && api.Writes == 0 && store.Records.Count == 0, "Matching defaults were overwritten");
        });
        Test("amd_chill_undo_rejects_external_anti_lag_or_boost_changes", () =>
        {
            var api = new FakeGpuProfiles();
            // The AMD key is built from the vendor prefix, the Base64 of a device string and the
            // feature name. This is the shape GpuCatalog.Parse checks below.
            var key = "amd:" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("PCI\\VEN_1002&DEV_TEST")) + ":chill";
            var option = new GpuOption(key, "AMD Chill", "fixture", 0, true);
            api.Supported.Add(option);
            // Context holds related feature values alongside the main value. Restore compares them
            // as well as Value.
            api.States[key] = new GpuSettingState { Value = 1, UserOverride = true, Context = new Dictionary<string, uint> { ["anti-lag"] = 0, ["boost"] = 0 } };
            var store = new ChangeStore(Path.Combine(directory, "gpu-amd-context"));
            var manager = new ChangeManager(store, () => false, record => new GpuSettingTarget(record.Target, api));
            GpuProfileService.Apply(manager, api, [option]);
            // An external change to a related feature must block restore even though the main
            // value is untouched.
            api.States[key].Context["anti-lag"] = 1;
            MustFail(() => manager.Restore(store.Records[0]));
            Require(api.States[key].Value == 0 && api.States[key].Context["anti-lag"] == 1, "Undo overwrote an external related feature");
            // Once the context matches the recorded state again, restore succeeds and returns the
            // original value 1.
            api.States[key].Context["anti-lag"] = 0;
            manager.Restore(store.Records[0]);
            Require(api.States[key].Value == 1, "AMD original not restored");
        });
        Test("gpu_catalog_and_nvapi_wire_layout_are_bounded", () =>
        {
            // Parse must reject, in order, an unaccepted NVIDIA setting name, a device segment
            // that is not valid Base64, an empty device segment and an unknown vendor prefix.
            MustFail(() => GpuCatalog.Parse("nvidia:global:voltage"));
            MustFail(() => GpuCatalog.Parse("amd:!:chill"));
            MustFail(() => GpuCatalog.Parse("amd::frame-limit"));
            MustFail(() => GpuCatalog.Parse("other:global:power"));
            var target = new GpuSettingTarget(GpuCatalog.Nvidia[0].Key, new FakeGpuProfiles());
            // Value 2 is out of range for this option, so Validate must throw.
            MustFail(() => target.Validate(Json.Encode(new GpuSettingState { Value = 2, UserOverride = true })));
            var buffer = NvidiaProfileSession.Buffer(0x1057EB71, 1);
            // The version word packs structure version 1 above the size: 0x10000 + 12320 (0x3020)
            // = 0x13020 = 77856.
            Require(buffer.Length == 12320 && BitConverter.ToUInt32(buffer, 0) == 77856, "NVDRS_SETTING_V1 version/size mismatch");
            // After the 4-byte version and a 2048-character UTF-16 name (4096 bytes), the setting
            // ID sits at 4100 and type 0 at 4104 marks a DWORD. The current value follows five
            // header words and a 4100-byte predefined-value union: 4120 + 4100 = 8220.
            Require(BitConverter.ToUInt32(buffer, 4100) == 0x1057EB71 && BitConverter.ToUInt32(buffer, 4104) == 0 && BitConverter.ToUInt32(buffer, 8220) == 1, "NVAPI DWORD layout mismatch");
        });
    }
    /// <summary>
    /// Probes the GPU through the worker API and reads the AC and DC power modes, then writes the
    /// result as JSON to gpu-power-probe.json and the console. It returns 0, or 1 after printing
    /// the exception if the GPU probe, encoding or file write throws.
    /// </summary>
    internal static int ProbeGpu(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            var gpu = new WorkerGpuProfileApi().Probe();
            var power = new Dictionary<string, string>();
            foreach (var scope in new[] { "ac", "dc" })
            {
                // Each scope is read in its own try, so a failing read stores its error message
                // for that scope instead of aborting the probe. The boolean argument selects DC.
                try { power[scope] = PowerModeTarget.Describe(new NativePowerModeApi().Read(scope == "dc")); }
                catch (Exception e) { power[scope] = e.Message; }
            }
            var output = Json.Encode(new { Ok = true, Gpu = gpu, Power = power });
            File.WriteAllText(Path.Combine(directory, "gpu-power-probe.json"), output);
            Console.WriteLine(output);
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return 1;
        }
    }
    /// <summary>
    /// Registers the setting-transition tests. Each one passes the same directory to its own helper
    /// method.
    /// </summary>
    static void SettingTransitionTests(string directory, Action<string, Action> Test)
    {
        Test("setting_transition_callback_and_validation_failures_preserve_active_state", () => TransitionCallbackAndValidationFailures(directory));
        Test("setting_transition_noop_keeps_original_journal_without_writes", () => TransitionNoop(directory));
        Test("setting_transition_replacement_reload_and_full_restore_recover_original", () => TransitionReplacementReloadAndFullRestore(directory));
        Test("setting_transition_history_undo_remains_single_step", () => TransitionHistoryUndo(directory));
        Test("setting_transition_failed_write_rolls_back_to_active_predecessor", () => TransitionFailedWriteRollback(directory));
        Test("setting_transition_unconfirmed_rollback_blocks_replacement_until_recovery", () => TransitionUnconfirmedRollback(directory));
        Test("setting_transition_external_changes_are_preserved_even_for_noop", () => TransitionExternalChanges(directory));
        Test("setting_transition_profile_ownership_and_alias_conflicts_are_preserved", () => TransitionProfileOwnership(directory));
        Test("setting_transition_restore_uses_bound_identity_without_suffix_matching", () => TransitionRestoreBoundIdentity(directory));
        Test("setting_transition_restore_preflights_corrupt_or_foreign_ancestors", () => TransitionRestorePreflight(directory));
        Test("setting_transition_admin_and_durable_save_failures_preserve_predecessor", () => TransitionAdminAndSaveFailures(directory));
        Test("setting_transition_rechecks_state_before_replacement_write", () => TransitionRecheckBeforeWrite(directory));
        Test("setting_transition_ended_session_restore_does_not_read_dead_process", () => TransitionEndedSessionRestore(directory));
    }
}
