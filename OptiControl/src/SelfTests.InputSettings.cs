/*
 * Self-checks for input-setting changes made through ChangeManager. They cover a keyboard-response
 * target on a fake registry, the mouse and keyboard entries of the user-setting catalog, and a
 * built-in safe profile. Each case builds a fake registry, a target, a ChangeStore journal and a
 * manager, then applies an encoded state and either restores the returned record or expects the
 * call to throw. Afterwards it checks raw write counts, journal records and registry values.
 * Together the cases cover foreign values, external edits, failed writes and recovery, rejected
 * snapshots, overlapping targets and whole-profile application.
 */
namespace OptiControl;

internal static partial class SelfTests
{
    private sealed partial class InputSettingsFixture
    {
        internal void jpb()
        {
            // The tuple items are used this way throughout: Item1 is the fake registry with raw
            // read and write access, Item2 the keyboard-response target, Item3 the journal and
            // Item4 the manager.
            var fixture = jox("response-foreign");
            var record = fixture.Item4.Apply(fixture.Item2, Json.Encode(KeyboardResponseTarget.OptimizedState()));
            // A value that the target does not track is written under the same key after Apply.
            // Restore must reset only the tracked values, keep this one, and not let its presence
            // block the restore.
            fixture.Item1.WriteRaw(@"Control Panel\Accessibility\Keyboard Response", "ForeignSetting", RegistryState.String("keep"));
            fixture.Item4.Restore(record);
            Require(record.Status == "Restored" && fixture.Item1.ReadRaw(@"Control Panel\Accessibility\Keyboard Response", "ForeignSetting").Exists,
                "Foreign data deleted or prevented tracked-state restore");
            // Second round: AutoRepeatRate is changed outside the manager after Apply. Restore
            // must then throw without any raw write, and the externally written "22" must stay.
            var second = fixture.Item4.Apply(fixture.Item2, Json.Encode(KeyboardResponseTarget.OptimizedState()));
            fixture.Item1.WriteRaw(@"Control Panel\Accessibility\Keyboard Response", "AutoRepeatRate", RegistryState.String("22"));
            // Snapshot of the raw write counter, compared after the failed Restore to prove it
            // gave up before touching the registry.
            var writes = fixture.Item1.RawWrites;
            MustFail(() => fixture.Item4.Restore(second));
            Require(fixture.Item1.RawWrites == writes &&
                    Json.Decode<string>(fixture.Item1.ReadRaw(@"Control Panel\Accessibility\Keyboard Response", "AutoRepeatRate").Data) == "22",
                "External edit overwritten");
        }
        internal void jpc()
        {
            var fixture = jox("response-partial");
            var before = fixture.Item2.Read();
            var failed = true;
            // The observer throws only once, on the first raw write named Flags, so Apply fails
            // partway while the later rollback writes to that name succeed.
            fixture.Item1.RawWriteObserver = (_, name, _) =>
            {
                if (failed && name == "Flags")
                {
                    failed = false;
                    throw new IOException("fixture partial registry failure");
                }
            };
            MustFail(() => fixture.Item4.Apply(fixture.Item2, Json.Encode(KeyboardResponseTarget.OptimizedState())));
            // After the failure, the single journal record must be RolledBack and the target must
            // read back equivalent to its state before Apply. The Keyboard Response subkey must
            // also be absent.
            Require(fixture.Item3.Records.Single().Status == "RolledBack" &&
                    fixture.Item2.Equivalent(before, fixture.Item2.Read()) &&
                    !fixture.Item1.SubKeyExists(@"Control Panel\Accessibility\Keyboard Response"),
                "Partial write left input settings changed");
        }
        internal void jpd()
        {
            var fixture = jox("response-recovery");
            var before = fixture.Item2.Read();
            // Every write of AutoRepeatRate throws here, so both Apply and its rollback fail, and
            // the record is left in NeedsRecovery instead of RolledBack.
            fixture.Item1.RawWriteObserver = (_, name, _) =>
            {
                if (name == "AutoRepeatRate") throw new IOException("fixture deployment and restore failure");
            };
            MustFail(() => fixture.Item4.Apply(fixture.Item2, Json.Encode(KeyboardResponseTarget.OptimizedState())));
            var record = fixture.Item3.Records.Single();
            // RecoveryObserved must be non-empty, meaning that what was observed during the failed
            // rollback was stored in the record.
            Require(record.Status == "NeedsRecovery" && record.RecoveryObserved.Length > 0,
                "Recovery observation was not durable");
            // Removing the observer lets the later Restore finish recovery from the NeedsRecovery
            // record and bring back the original state.
            fixture.Item1.RawWriteObserver = null;
            fixture.Item4.Restore(record);
            Require(record.Status == "Restored" && fixture.Item2.Equivalent(before, fixture.Item2.Read()),
                "Partial state could not be recovered");
        }
        internal void jpe()
        {
            var fixture = jox("response-invalid");
            // Each snapshot below breaks one rule: Flags missing, an extra value, AutoRepeatRate
            // stored as a DWORD instead of a string, bad rates, or a wrong value for another
            // field. The rate list includes negative, too large, non-numeric, empty and zero
            // values, and also the neighbouring values 14 and 16.
            var invalid = new List<KeyboardResponseState>();
            var missing = KeyboardResponseTarget.OptimizedState();
            missing.Values.Remove("Flags");
            invalid.Add(missing);
            var extra = KeyboardResponseTarget.OptimizedState();
            extra.Values["Other"] = RegistryState.String("1");
            invalid.Add(extra);
            var wrongKind = KeyboardResponseTarget.OptimizedState();
            wrongKind.Values["AutoRepeatRate"] = RegistryState.Dword(15);
            invalid.Add(wrongKind);
            foreach (var rate in new[] { "-15", "20001", "x", "", "0", "14", "16" })
            {
                var state = KeyboardResponseTarget.OptimizedState();
                state.Values["AutoRepeatRate"] = RegistryState.String(rate);
                invalid.Add(state);
            }
            foreach (var change in new[]
            {
                ("Flags", "126"), ("AutoRepeatDelay", "0"), ("BounceTime", "1"), ("DelayBeforeAcceptance", "1")
            })
            {
                var state = KeyboardResponseTarget.OptimizedState();
                state.Values[change.Item1] = RegistryState.String(change.Item2);
                invalid.Add(state);
            }
            // Every invalid snapshot must make Apply throw, and a direct Write of the snapshot
            // without Flags must throw too.
            foreach (var state in invalid)
                MustFail(() => fixture.Item4.Apply(fixture.Item2, Json.Encode(state)));
            MustFail(() => fixture.Item2.Write(Json.Encode(missing)));
            // None of the rejected calls may perform a raw write or add a journal record, so
            // validation has to run before anything is journaled or written.
            Require(fixture.Item1.RawWrites == 0 && fixture.Item3.Records.Count == 0,
                "Invalid snapshot mutated registry or journal");
        }
        internal void jpf()
        {
            // Runs the overlap check in both orders, applying either the response target or the
            // access target first.
            foreach (var responseFirst in new[] { false, true })
            {
                var registry = new FakeRegistry();
                var response = new KeyboardResponseTarget(registry);
                IChangeTarget access = new KeyboardAccessTarget(new FakeKeyboardApi());
                // The fake access target copies ConflictsWith from a real KeyboardAccessTarget, so
                // the real conflict rule is used while no keyboard API state changes.
                var accessTarget = new FakeTarget
                {
                    Kind = "keyboard-access",
                    Target = "current-user",
                    ConflictsWith = access.ConflictsWith
                };
                var journal = new ChangeStore(Path.Combine(directory, "response-conflict-" + responseFirst));
                // The resolver returns the response target for records of its kind and the fake
                // access target for any other record.
                var manager = new ChangeManager(
                    journal,
                    () => false,
                    record => record.Kind == response.Kind ? response : accessTarget);
                IChangeTarget first = responseFirst ? response : accessTarget;
                IChangeTarget second = responseFirst ? accessTarget : response;
                // The access target receives "2", and the response target receives the
                // JSON-encoded optimized state.
                var record = manager.Apply(first,
                    responseFirst ? Json.Encode(KeyboardResponseTarget.OptimizedState()) : "2");
                var writes = registry.RawWrites;
                // While the first record is pending, applying the overlapping target must throw
                // with no raw writes and no second journal record.
                MustFail(() => manager.Apply(second,
                    responseFirst ? "2" : Json.Encode(KeyboardResponseTarget.OptimizedState())));
                Require(registry.RawWrites == writes && journal.Records.Count == 1,
                    "Overlapping target overwrote pending state");
                // After the first record is restored, the same second Apply must succeed, showing
                // the block lasts only while that record is pending.
                manager.Restore(record);
                manager.Apply(second, responseFirst ? "2" : Json.Encode(KeyboardResponseTarget.OptimizedState()));
            }
        }
        internal void jpg()
        {
            // The catalog category must hold exactly five entries, all stored as REG_SZ strings.
            var inputSettings = UserSettingTarget.Settings.Where(s => s.Category == "Mysz i Klawiatura (HKCU)").ToArray();
            Require(inputSettings.Length == 5 &&
                    inputSettings.All(s => s.ValueKind == Microsoft.Win32.RegistryValueKind.String), "Input catalog schema changed");
            foreach (var setting in inputSettings)
            {
                var registry = new FakeRegistry();
                // Each value is first written as DWORD 77, so the later Restore has to bring back
                // the original value kind as well as its data.
                registry.Write(setting, RegistryState.Dword(77));
                var target = new UserSettingTarget(setting.Id, registry);
                var before = target.Read();
                var manager = new ChangeManager(
                    new ChangeStore(Path.Combine(directory, "input-catalog-" + setting.Id)),
                    () => false,
                    _ => target);
                var record = manager.Apply(target, Json.Encode(setting.OptimizedState()));
                // After Apply, the value read back must satisfy IsOptimized for its catalog entry.
                Require(setting.IsOptimized(Json.Decode<RegistryState>(target.Read())),
                    "Input preset not applied as REG_SZ");
                manager.Restore(record);
                Require(target.Equivalent(before, target.Read()), "Input setting original type lost");
            }
        }
        internal void jph()
        {
            // Both mouse-speed and mouse-sensitivity-raw are checked against a fake mouse target
            // that borrows ConflictsWith from MouseTarget, in both orders. The second Apply must
            // throw and leave a single journal record.
            foreach (var id in new[] { "mouse-speed", "mouse-sensitivity-raw" })
                foreach (var apiFirst in new[] { false, true })
                {
                    var registry = new FakeRegistry();
                    var setting = new UserSettingTarget(id, registry);
                    IChangeTarget api = new MouseTarget();
                    var mouse = new FakeTarget { Kind = "mouse", Target = "current-user", ConflictsWith = api.ConflictsWith };
                    var journal = new ChangeStore(Path.Combine(directory, id + "-conflict-" + apiFirst));
                    var manager = new ChangeManager(journal, () => false,
                        record => record.Kind == "mouse" ? mouse : setting);
                    manager.Apply(apiFirst ? mouse : setting, apiFirst ? "2" :
                        Json.Encode(setting.Spec.OptimizedState()));
                    MustFail(() => manager.Apply(apiFirst ? setting : mouse, apiFirst ?
                        Json.Encode(setting.Spec.OptimizedState()) : "2"));
                    Require(journal.Records.Count == 1, "Mouse alias created overlapping pending records");
                }
        }
        internal void jpi()
        {
            // The safe preset must mark mouse-speed and the three hotkey settings as optimized,
            // and must exclude mouse-sensitivity-raw and any id containing "response".
            var profile = OptiProfileManager.BuiltInPresets["Gracz · Bezpieczny profil HKCU"];
            foreach (var id in new[] { "mouse-speed", "keyboard-layout-hotkey", "keyboard-language-hotkey", "keyboard-switch-layout-hotkey" })
                Require(profile.OptimizedSettings.TryGetValue(id, out var exact) && exact, "Safe preset lacks input setting");
            Require(!profile.OptimizedSettings.ContainsKey("mouse-sensitivity-raw") &&
                    profile.OptimizedSettings.Keys.All(id => !id.Contains("response", StringComparison.Ordinal)),
                "Experimental behavior added to safe preset");
            var registry = new FakeRegistry();
            // The resolver rebuilds a UserSettingTarget from each record's Target over the same
            // fake registry used by ApplyProfile.
            OptiProfileManager.ApplyProfile(new ChangeManager(new ChangeStore(Path.Combine(directory, "input-profile")),
                () => false, record => new UserSettingTarget(record.Target, registry)), profile, registry);
            // Each of the three Toggle values must read back as the string "3", and the Keyboard
            // Response subkey must stay absent.
            Require(new[] { "Hotkey", "Language Hotkey", "Layout Hotkey" }.All(name =>
                    Json.Decode<string>(registry.ReadRaw(@"Keyboard Layout\Toggle", name).Data) == "3"),
                "Shortcut block incomplete");
            Require(!registry.SubKeyExists(@"Control Panel\Accessibility\Keyboard Response"),
                "Safe profile enabled FilterKeys");
        }
        internal void jpj()
        {
            var registry = new FakeRegistry();
            // A fake mouse record is applied first and stays pending, so the preset's mouse
            // settings overlap with it.
            var target = new FakeTarget { Kind = "mouse", Target = "current-user" };
            var journal = new ChangeStore(Path.Combine(directory, "input-profile-conflict"));
            var manager = new ChangeManager(journal, () => false, _ => target);
            manager.Apply(target, "2");
            MustFail(() => OptiProfileManager.ApplyProfile(manager,
                OptiProfileManager.BuiltInPresets["Gracz · Bezpieczny profil HKCU"], registry));
            // A JSON round trip makes an independent copy of the preset. The copy is then set to
            // schema version 2 with an empty ExactUserSettings list, and ApplyProfile must reject
            // it as well.
            var withEmptyExact = Json.Decode<OptiProfileDocument>(
                Json.Encode(OptiProfileManager.BuiltInPresets["Gracz · Bezpieczny profil HKCU"]))!;
            withEmptyExact.SchemaVersion = 2;
            withEmptyExact.ExactUserSettings = [];
            MustFail(() => OptiProfileManager.ApplyProfile(manager, withEmptyExact, registry));
            // Only the mouse record may exist afterwards, and game-mode must never have been
            // written, so the profile must fail before applying any of its settings.
            Require(journal.Records.Count == 1 &&
                    !registry.Read(UserSettingTarget.Settings.Single(s => s.Id == "game-mode")).Exists,
                "Preset partially applied before overlap was detected");
        }
    }
}
