/*
 * Self-test cases that each build a FakeRegistry or FakeMachineRegistry and a ChangeStore in a
 * fresh subdirectory of the given directory. Each test then drives a ChangeManager,
 * OptiProfileManager or cleanup service through apply or move and then restore, and fails through
 * Require or MustFail when the observed state differs. Registry cases check that restore brings
 * back each prior value, value kind and key, including prior absence, while leaving alone values
 * and subkeys the change did not create. Profile cases check that a bad document is rejected
 * before any journal record or registry write.
 */
namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// Checks that finishing a cleanup batch never clobbers a file recreated at the original path
    /// after the move. The restore pass keeps the file as Moved, and the purge pass still marks it
    /// Purged without touching the new file.
    /// </summary>
    private static void CleanupTestOld(string directory)
    {
        var fixture = CleanupFixture(directory, "cleanup-conflict");
        var old = Path.Combine(fixture.directory, "old.txt");
        File.WriteAllText(old, "old");
        // Backdating the file by ten days is what lets the preview below select it for the batch.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
        var batch = fixture.service.Move(fixture.service.Preview("TEMP test"));
        // A new file now occupies the original path, so a restore here would collide with it.
        File.WriteAllText(old, "new");
        // The false argument runs the non-purging finish, which is the restore pass. The assertion
        // below expects the new content to survive and the entry to stay Moved instead of being
        // overwritten.
        fixture.service.Finish(batch, false);
        Require(File.ReadAllText(old) == "new" && batch.Files.Single().State == "Moved", "New original overwritten");
        // Finishing again with true purges the moved copy. The original path must still hold
        // "new", which shows the purge works only on the stored copy.
        fixture.service.Finish(batch, true);
        Require(File.ReadAllText(old) == "new" && batch.Files.Single().State == "Purged", "Purge affected original");
    }

    /// <summary>
    /// Simulates a crash between planning and recording a move. The manifest on disk is rewritten
    /// so the file still reads Planned even though the move already happened. History must then
    /// repair that entry so a normal restore can bring the file back.
    /// </summary>
    private static void CleanupInterruptedRestoresPlannedMove(string directory)
    {
        var fixture = CleanupFixture(directory, "cleanup-interrupted");
        var old = Path.Combine(fixture.directory, "old.txt");
        File.WriteAllText(old, "restore me");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
        var batch = fixture.service.Move(fixture.service.Preview("TEMP test"));
        // The state is changed in memory only. The next line persists it by overwriting
        // manifest.json under the store's Cleanup folder for this batch Id.
        batch.Files.Single().State = "Planned";
        File.WriteAllText(Path.Combine(fixture.store, "Cleanup", batch.Id, "manifest.json"), Json.Encode(batch));
        // Reading history is expected to notice that the planned file is already gone from its
        // source and to report it as Moved.
        var recovered = fixture.service.History().Single();
        Require(recovered.Files.Single().State == "Moved", "Planned move was not recovered");
        fixture.service.Finish(recovered, false);
        Require(File.ReadAllText(old) == "restore me", "Recovered file did not restore");
    }

    /// <summary>
    /// Runs every HKCU setting through apply and restore on one shared FakeRegistry. Each setting
    /// starts absent, so restore must bring it back to absence.
    /// </summary>
    private static void AllHkcuSettingsOwnedAndRollback(string directory)
    {
        var reg = new FakeRegistry();
        // Guards the setting count, so adding or removing an entry in UserSettingTarget.Settings
        // fails here until this number is updated.
        Require(UserSettingTarget.Settings.Length == 24, "Expected 24 HKCU settings");
        foreach (var setting in UserSettingTarget.Settings)
        {
            // A separate store per setting, made unique with a GUID, keeps the journals from
            // seeing each other's records.
            var s = new ChangeStore(Path.Combine(directory, $"hkcu-{setting.Id}-{Guid.NewGuid():N}"));
            // The second argument returns false, which denies the elevated path; these HKCU writes
            // must succeed without it. The factory rebuilds a target from a record's Target id
            // when the manager needs one.
            var manager = new ChangeManager(s, () => false, c => new UserSettingTarget(c.Target, reg));
            var target = new UserSettingTarget(setting.Id, reg);
            // The prior raw read is kept so Equivalent can compare it with the state after
            // restore.
            var prior = target.Read();
            var record = manager.Apply(target, Json.Encode(setting.OptimizedState()));
            Require(setting.IsOptimized(Json.Decode<RegistryState>(target.Read())), $"Setting not optimized: {setting.Id}");
            manager.Restore(record);
            Require(target.Equivalent(prior, target.Read()), $"Setting did not restore to absent: {setting.Id}");
        }
    }
    /// <summary>
    /// Applying the classic menu state on an empty registry must create the InprocServer32 key.
    /// Undo must then delete the whole CLSID tree, because none of it existed before the apply.
    /// </summary>
    private static void OwnedClassicContextMenuCreatePrune(string directory)
    {
        var reg = new FakeRegistry();
        var target = new ClassicContextMenuTarget(reg);
        var store = new ChangeStore(Path.Combine(directory, $"classic-ctx-{Guid.NewGuid():N}"));
        var manager = new ChangeManager(store, () => false, _ => target);
        var record = manager.Apply(target, ClassicContextMenuTarget.EnabledState());
        Require(reg.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"), "InprocServer32 key not created");
        manager.Restore(record);
        Require(!reg.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}"), "CLSID key tree was not deleted on undo");
    }

    /// <summary>
    /// Covers three prior shapes for the classic menu key: foreign content added after the apply,
    /// an existing but empty InprocServer32 key, and a prior default value of kind 2.
    /// </summary>
    private static void OwnedClassicContextMenuValueOnlyDelete(string directory)
    {
        var reg = new FakeRegistry();
        var target1 = new ClassicContextMenuTarget(reg);
        var manager1 = new ChangeManager(new ChangeStore(Path.Combine(directory, $"cr1-ctx-foreign-{Guid.NewGuid():N}")), () => false, _ => target1);
        var ownedRecord = manager1.Apply(target1, ClassicContextMenuTarget.EnabledState());
        // The ThreadingModel value and the TreatAs subkey are added after the apply, so restore
        // must treat them as foreign and keep them while still removing its own default value.
        reg.WriteRaw(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "ThreadingModel", RegistryState.String("Apartment"));
        reg.EnsureSubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\TreatAs");
        manager1.Restore(ownedRecord);
        Require(!reg.ReadRaw(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "").Exists, "Owned default value was not removed");
        Require(reg.ReadRaw(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "ThreadingModel").Exists, "Foreign value in InprocServer32 was deleted");
        Require(reg.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\TreatAs"), "Foreign subkey under CLSID was deleted");

        // Here InprocServer32 already exists with no values. Restore must remove only the default
        // value the apply set and must keep the pre-existing key.
        var reg2 = new FakeRegistry();
        reg2.EnsureSubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32");
        var target2 = new ClassicContextMenuTarget(reg2);
        var manager2 = new ChangeManager(new ChangeStore(Path.Combine(directory, $"cr1-ctx-empty-inproc-{Guid.NewGuid():N}")), () => false, _ => target2);
        var applyRecord = manager2.Apply(target2, ClassicContextMenuTarget.EnabledState());
        Require(reg2.ReadRaw(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "").Exists, "Default value was not set on Apply");
        manager2.Restore(applyRecord);
        Require(reg2.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32") && !reg2.ReadRaw(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "").Exists,
            "Pre-existing empty InprocServer32 did not delete default value or lost key");

        var regKind = new FakeRegistry();
        // Kind 2 is the registry's REG_EXPAND_SZ type. Restore must write the prior default value
        // back with that kind, not as a plain string.
        var priorExpand = new RegistryState { Exists = true, Kind = 2, Data = Json.Encode("%SystemRoot%\\system32\\shell32.dll") };
        regKind.WriteRaw(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "", priorExpand);
        var targetKind = new ClassicContextMenuTarget(regKind);
        var managerKind = new ChangeManager(new ChangeStore(Path.Combine(directory, $"cr1-ctx-kind-{Guid.NewGuid():N}")), () => false, _ => targetKind);
        var before = targetKind.Read();
        var rk = managerKind.Apply(targetKind, ClassicContextMenuTarget.EnabledState());
        managerKind.Restore(rk);
        var after = regKind.ReadRaw(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "");
        Require(after.Exists && after.Kind == 2 && targetKind.Equivalent(before, targetKind.Read()), "Prior REG_EXPAND_SZ Kind was not preserved");
    }

    /// <summary>
    /// Checks ownership in the machine-wide IFEO keys. Values present before the apply, and one
    /// added after it, must survive both apply and restore. Only the CpuPriorityClass value written
    /// by the apply may be removed.
    /// </summary>
    private static void IfeoOwnedPriorityCreateDeletePrune(string directory)
    {
        var reg = new FakeMachineRegistry();
        const string ExeKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\FiveM_GTAProcess.exe";
        const string PerfKeyPath = ExeKeyPath + @"\PerfOptions";
        // IoPriority and UseLargePages are written before the apply, so they are foreign to the
        // change record.
        reg.Write(PerfKeyPath, "IoPriority", RegistryState.Dword(2));
        reg.Write(ExeKeyPath, "UseLargePages", RegistryState.Dword(1));
        var target = new IfeoPriorityTarget("fivem-gtaprocess", reg);
        // The second argument returns true here, which the HKLM writes need;
        // MachineSettingsRequireAdminAndUndo shows that false makes them fail.
        var m0 = new ChangeManager(new ChangeStore(Path.Combine(directory, $"cr1-ifeo-foreign-{Guid.NewGuid():N}")), () => true, _ => target);
        var rec = m0.Apply(target, IfeoPriorityTarget.PriorityState(6));
        Require(reg.Read(PerfKeyPath, "IoPriority").Exists && reg.Read(ExeKeyPath, "UseLargePages").Exists, "Foreign IFEO values lost during Apply");
        m0.Restore(rec);
        Require(!reg.Read(PerfKeyPath, "CpuPriorityClass").Exists, "Owned CpuPriorityClass was not removed on Restore");
        Require(reg.Read(PerfKeyPath, "IoPriority").Exists && reg.Read(ExeKeyPath, "UseLargePages").Exists, "Foreign IFEO values were deleted on Restore");

        var reg2 = new FakeMachineRegistry();
        var target2 = new IfeoPriorityTarget("fivem-exe", reg2);
        var m2 = new ChangeManager(new ChangeStore(Path.Combine(directory, $"cr1-ifeo-after-{Guid.NewGuid():N}")), () => true, _ => target2);
        var rec2 = m2.Apply(target2, IfeoPriorityTarget.PriorityState(6));
        const string ExeKeyPath2 = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\FiveM.exe";
        // PagePriority is written after the apply, into the PerfOptions key that the apply
        // created. Restore must therefore not prune that key while it holds this foreign value.
        reg2.Write(ExeKeyPath2 + @"\PerfOptions", "PagePriority", RegistryState.Dword(5));
        m2.Restore(rec2);
        Require(!reg2.Read(ExeKeyPath2 + @"\PerfOptions", "CpuPriorityClass").Exists, "CpuPriorityClass not removed");
        Require(reg2.Read(ExeKeyPath2 + @"\PerfOptions", "PagePriority").Exists, "Foreign value added after Apply was deleted");
    }

    /// <summary>
    /// Validation must reject a curve state whose X curve is a binary only two bytes long. After
    /// that, the linear state is applied and undone back to an absent curve.
    /// </summary>
    private static void MouseCurveValidationAndDeclarativeUndo(string directory)
    {
        var reg = new FakeRegistry();
        var target = new MouseCurveTarget(reg);
        MustFail(() => target.Validate(Json.Encode(new MouseCurveState { XCurve = RegistryState.Binary("AABB"), YCurve = RegistryState.Binary("0000000000000000000038000000000000007000000000000000A800000000000000E00000000000") })));
        var store = new ChangeStore(Path.Combine(directory, $"mouse-curve-{Guid.NewGuid():N}"));
        var manager = new ChangeManager(store, () => false, _ => target);
        var record = manager.Apply(target, MouseCurveTarget.LinearState());
        Require(target.Equivalent(target.Read(), MouseCurveTarget.LinearState()), "Linear mouse curve not applied");
        manager.Restore(record);
        Require(!Json.Decode<MouseCurveState>(target.Read()).XCurve.Exists, "Prior absent curve not restored");
    }

    private static void ProfilesApplyCaptureAndUndo(string directory)
    {
        var reg = new FakeRegistry();
        var store = new ChangeStore(Path.Combine(directory, $"profiles-{Guid.NewGuid():N}"));
        // The factory picks the target type from the record's Kind, so one manager can restore
        // both classic menu records and user setting records.
        var manager = new ChangeManager(store, () => false, r => r.Kind == "classic-context-menu" ? new ClassicContextMenuTarget(reg) : new UserSettingTarget(r.Target, reg));
        var preset = OptiProfileManager.BuiltInPresets["Czysty Pulpit i Eksplorator Windows 11"];
        var changed = OptiProfileManager.ApplyProfile(manager, preset, reg);
        // Each optimized setting in the preset must give exactly one pending record. For example,
        // a preset with 5 entries must return 5 with 5 pending records.
        Require(changed == preset.OptimizedSettings.Count && store.Records.Count(r => r.Pending) == changed, "Profile did not log individual records");
        var captured = OptiProfileManager.CaptureCurrent("Test", reg);
        Require(captured.OptimizedSettings["taskbar-end-task"] && captured.OptimizedSettings["copilot-taskbar"], "Captured profile state mismatch");
        // Records are restored newest first. That way each undo sees the state its own apply left
        // behind.
        foreach (var record in store.Records.Where(r => r.Pending).Reverse().ToList()) manager.Restore(record);
        Require(store.Records.All(r => !r.Pending), "Profile changes did not restore");
    }

    /// <summary>
    /// Captures exact custom values from one registry: a string "73", a DWORD 9, a kind 2 string,
    /// and absent entries. It applies that capture to a second registry preloaded with every
    /// optimized state and expects those exact values back, including absence. Malformed documents
    /// must be rejected before anything is written.
    /// </summary>
    private static void ExactProfileCaptureApplyPreservesCustomValues(string directory)
    {
        var reg = new FakeRegistry();
        var delay = UserSettingTarget.Settings.First(s => s.Id == "menu-show-delay");
        var gameDvr = UserSettingTarget.Settings.First(s => s.Id == "gameconfig-dvr");
        var expand = UserSettingTarget.Settings.First(s => s.Id == "taskbar-transparency");
        reg.Write(delay, RegistryState.String("73"));
        reg.Write(gameDvr, RegistryState.Dword(9));
        reg.Write(expand, new RegistryState { Exists = true, Kind = 2, Data = Json.Encode("%CUSTOM%") });
        var doc = OptiProfileManager.CaptureCurrent("ExactCapture", reg);
        var targetReg = new FakeRegistry();
        // The destination starts with every setting and the classic menu optimized, so each
        // captured value that differs, or is absent, has to be written or deleted by the profile.
        foreach (var s in UserSettingTarget.Settings) targetReg.Write(s, s.OptimizedState());
        new ClassicContextMenuTarget(targetReg).Write(ClassicContextMenuTarget.EnabledState());
        var store = new ChangeStore(Path.Combine(directory, $"cr2-exact-{Guid.NewGuid():N}"));
        var manager = new ChangeManager(store, () => false, r => r.Kind == "classic-context-menu" ? new ClassicContextMenuTarget(targetReg) : new UserSettingTarget(r.Target, targetReg));
        var changed = OptiProfileManager.ApplyProfile(manager, doc, targetReg);
        Require(changed > 0, "Exact profile did not apply changes");
        Require(Json.Decode<string>(targetReg.Read(delay).Data) == "73", "Custom MenuShowDelay=73 was not preserved");
        Require(Json.Decode<int>(targetReg.Read(gameDvr).Data) == 9, "Custom DWORD 9 was not preserved");
        Require(targetReg.Read(expand).Kind == 2, "Custom REG_EXPAND_SZ was not preserved");
        var absenceTest = UserSettingTarget.Settings.First(s => s.Id == "game-mode");
        // game-mode was never written in the source registry, so the profile must delete it rather
        // than write a default value.
        Require(!targetReg.Read(absenceTest).Exists, "Absent HKCU value was overwritten with synthetic default instead of restoring absence");
        Require(!targetReg.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"), "Classic context menu absence was not restored by profile");

        var rejectStore = new ChangeStore(Path.Combine(directory, $"cr2-reject-{Guid.NewGuid():N}"));
        var rejectReg = new FakeRegistry();
        var rejectManager = new ChangeManager(rejectStore, () => false, r => new UserSettingTarget(r.Target, rejectReg));
        // A null document, an unknown setting id, and a kind 4 value whose data is not an integer
        // must each throw.
        MustFail(() => OptiProfileManager.ApplyProfile(rejectManager, null!, rejectReg));
        var badKeyDoc = new OptiProfileDocument
        {
            Name = "BadKey",
            OptimizedSettings = new Dictionary<string, bool> { ["game-mode"] = true, ["unknown-setting-id"] = true }
        };
        MustFail(() => OptiProfileManager.ApplyProfile(rejectManager, badKeyDoc, rejectReg));
        var badStateDoc = new OptiProfileDocument
        {
            Name = "BadState",
            ExactUserSettings = new Dictionary<string, RegistryState>
            {
                ["game-mode"] = RegistryState.Dword(1),
                ["gameconfig-dvr"] = new RegistryState { Exists = true, Kind = 4, Data = "not-an-int" }
            }
        };
        MustFail(() => OptiProfileManager.ApplyProfile(rejectManager, badStateDoc, rejectReg));
        // Zero records and a still-absent game-mode value show that validation of the whole
        // document finishes before the first write.
        Require(rejectStore.Records.Count == 0 && !rejectReg.Read(absenceTest).Exists,
            "Invalid profile mutated registry before full validation");
    }

    /// <summary>
    /// An earlier applied change must stay untouched when a later profile fails validation. The
    /// failed profile must neither write nor roll back the prior record.
    /// </summary>
    private static void LateInvalidExactProfileDoesNotRoll(string directory)
    {
        var reg = new FakeRegistry();
        var store = new ChangeStore(Path.Combine(directory, $"profile-preflight-{Guid.NewGuid():N}"));
        var manager = new ChangeManager(store, () => false, r => new UserSettingTarget(r.Target, reg));
        var priorTarget = new UserSettingTarget("game-mode", reg);
        var priorValue = RegistryState.Dword(0);
        // This prior game-mode record is the only entry in the store. Each check below expects the
        // count to stay at 1 and the raw read to be unchanged.
        var priorRecord = manager.Apply(priorTarget, Json.Encode(priorValue));
        var priorRaw = priorTarget.Read();
        var doc = new OptiProfileDocument
        {
            Name = "Late invalid",
            ExactUserSettings = new Dictionary<string, RegistryState>
            {
                ["game-mode"] = RegistryState.Dword(1),
                ["gameconfig-dvr"] = RegistryState.Dword(10001)
            }
        };
        // game-mode=1 is valid but gameconfig-dvr=10001 is rejected, so the whole profile fails
        // before game-mode is written.
        MustFail(() => OptiProfileManager.ApplyProfile(manager, doc, reg));
        Require(store.Records.Count == 1 && priorRecord.Status == "Applied" && priorTarget.Read() == priorRaw,
            "Late invalid value restored or changed an earlier setting");
        // A string of 261 characters must also be rejected for this setting.
        doc.ExactUserSettings["gameconfig-dvr"] = RegistryState.String("x".PadRight(261, 'x'));
        MustFail(() => OptiProfileManager.ApplyProfile(manager, doc, reg));

        // Schema versions 0, 3 and 999 must each be rejected.
        foreach (var schemaVersion in new[] { 0, 3, 999 })
        {
            doc.SchemaVersion = schemaVersion;
            MustFail(() => OptiProfileManager.ApplyProfile(manager, doc, reg));
        }
        // With version 1 the call still fails, because the 261-character string from above is
        // still in the document.
        doc.SchemaVersion = 1;
        MustFail(() => OptiProfileManager.ApplyProfile(manager, doc, reg));
        Require(store.Records.Count == 1 && priorRecord.Status == "Applied" && priorTarget.Read() == priorRaw,
            "Invalid schema or string caused writes");
    }
    /// <summary>
    /// The capture source holds only the CLSID parent key. Applying the capture must recreate that
    /// parent without InprocServer32 as one change, and undo must delete the parent it created.
    /// </summary>
    private static void CaptureProfileClassicContextOnlyCreatesParent(string directory)
    {
        var reg0 = new FakeRegistry();
        reg0.EnsureSubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}");
        var doc = OptiProfileManager.CaptureCurrent("Parent only", reg0);
        var reg = new FakeRegistry();
        var target = new ClassicContextMenuTarget(reg);
        var store = new ChangeStore(Path.Combine(directory, $"profile-clsid-{Guid.NewGuid():N}"));
        var manager = new ChangeManager(store, () => false, r => r.Kind == target.Kind ? target : new UserSettingTarget(r.Target, reg));
        // A return value of 1 means the only change was the classic menu state; no user setting
        // differed between the captured and destination registries.
        Require(OptiProfileManager.ApplyProfile(manager, doc, reg) == 1, "Empty parent was not applied");
        Require(reg.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}") && !reg.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"), "Parent-only geometry was not preserved");
        Require(target.Equivalent(target.Read(), Json.Encode(doc.ExactClassicContextMenu!)), "Parent-only state differs from snapshot");
        manager.Restore(store.Records.Single());
        Require(!reg.SubKeyExists(@"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}"), "Undo left a created parent behind");
    }

    /// <summary>
    /// The same store is shared by both managers, so the zero-record check shows the refused apply
    /// left no journal entry behind.
    /// </summary>
    private static void MachineSettingsRequireAdminAndUndo(string directory)
    {
        var reg = new FakeMachineRegistry();
        var store = new ChangeStore(Path.Combine(directory, $"hklm-settings-{Guid.NewGuid():N}"));
        var nonAdmin = new ChangeManager(store, () => false, c => new MachineSettingTarget(c.Target, reg));
        MustFail(() => nonAdmin.Apply(new MachineSettingTarget("win32-priority-separation", reg), MachineSettingTarget.StateFor(38)));
        Require(store.Records.Count == 0, "Non-admin mutated HKLM journal");
        var manager = new ChangeManager(store, () => true, c => new MachineSettingTarget(c.Target, reg));
        foreach (var spec in MachineSettingTarget.Settings)
        {
            var target = new MachineSettingTarget(spec.Id, reg);
            // Picks a value different from the default whenever possible. For example, with
            // options 38 and 2 and a default of 38, the apply uses 2; with a single option, that
            // option is used.
            var applyValue = spec.Options.First().Value == spec.DefaultValue && spec.Options.Count > 1 ? spec.Options[1].Value : spec.Options[0].Value;
            var record = manager.Apply(target, MachineSettingTarget.StateFor(applyValue));
            Require(Json.Decode<int>(Json.Decode<RegistryState>(target.Read()).Data) == applyValue, $"HKLM value not applied: {spec.Id}");
            manager.Restore(record);
            // Every machine setting starts absent here, so restore must remove the value again.
            Require(!Json.Decode<RegistryState>(target.Read()).Exists, $"HKLM absence not restored: {spec.Id}");
        }
        // system-responsiveness must reject 0 even though this validation needs no write.
        MustFail(() => new MachineSettingTarget("system-responsiveness", reg).Validate(MachineSettingTarget.StateFor(0)));
    }

    private static void MmcssAndIfeoRequireAdminAndUndo(string directory)
    {
        var reg = new FakeMachineRegistry();
        // The factory returns the MMCSS target for records of kind mmcss-games and an IFEO target
        // for any other kind.
        var manager = new ChangeManager(new ChangeStore(Path.Combine(directory, $"mmcss-ifeo-{Guid.NewGuid():N}")), () => true, r => r.Kind == "mmcss-games" ? new MmcssGamesTarget(reg) : new IfeoPriorityTarget(r.Target, reg));
        var mmcss = new MmcssGamesTarget(reg);
        // A GpuPriority of 99 must fail validation.
        MustFail(() => mmcss.Validate(Json.Encode(new MmcssGamesState { GpuPriority = RegistryState.Dword(99) })));
        var mr = manager.Apply(mmcss, MmcssGamesTarget.OptimizedState());
        manager.Restore(mr);
        Require(!Json.Decode<MmcssGamesState>(mmcss.Read()).GpuPriority.Exists, "MMCSS prior absence not restored");
        var ifeo = new IfeoPriorityTarget("fivem-gtaprocess", reg);
        // This IFEO target rejects priority 4 but accepts 6 on the next apply.
        MustFail(() => ifeo.Validate(IfeoPriorityTarget.PriorityState(4)));
        var ir = manager.Apply(ifeo, IfeoPriorityTarget.PriorityState(6));
        Require(Json.Decode<IfeoPriorityState>(ifeo.Read()).PerfOptionsKeyPresent, "IFEO PerfOptions key not created");
        manager.Restore(ir);
        // The executable key did not exist before the apply, so restore must remove the whole key
        // tree, not just PerfOptions.
        Require(!Json.Decode<IfeoPriorityState>(ifeo.Read()).ExeKeyPresent, "IFEO key tree was not removed on restore");
    }
}
