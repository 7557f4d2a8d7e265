/*
 * Self-tests for the wizard profile features. They cover settings persistence and validation,
 * preview/apply/restore of every catalog option, and all-or-nothing compensation when GPU, batch
 * and shell writes fail. They also check ownership-scoped restore, startup registration, memory
 * compression, temp cleanup quarantine, desktop shell hiding and per-game sessions. Most tests
 * pair a ChangeManager with a ChangeStore under a Child directory, apply changes tagged with an
 * owner string, call RestoreOwned for that owner, and compare the targets with their earlier
 * state. Conditions are asserted through Require, and expected exceptions through MustFail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OptiControl;

internal static partial class SelfTests
{
    private sealed partial class Fixture
    {
        /// <summary>
        /// Prefixes "wizard-" so every fixture gets its own subdirectory; for example, Child("gpu")
        /// becomes "&lt;directory&gt;/wizard-gpu".
        /// </summary>
        internal string Child(string name) => Path.Combine(directory, "wizard-" + name);
        /// <summary>
        /// Round-trips module choices through WizardSettingsStore, then checks the validation rules
        /// one at a time, undoing each invalid edit before the next so that every MustFail is
        /// caused by a single violation.
        /// </summary>
        internal void Profiles()
        {
            var store = new WizardSettingsStore(Child("settings"));
            var value = store.Load();
            Require(value.Modules.Count == 0, "Fresh settings should not enable profiles");
            // Module returns an entry that lives in Modules, so it is saved and can later be
            // dropped with Modules.Remove.
            var gaming = value.Module("pro");
            gaming.Selected.UnionWith(["auto-games", "timer"]);
            // 0x5 is binary 101: bits 0 and 2 are set.
            gaming.CpuMask = 0x5;
            gaming.Autostart = true;
            gaming.BackgroundProcesses.Add("discord.exe");
            value.CustomGames.Add("mygame");
            store.Save(value);
            var loaded = store.Load();
            Require(loaded.Module("pro").Selected.SetEquals(gaming.Selected) &&
                loaded.Module("pro").CpuMask == 0x5 &&
                loaded.Module("pro").Autostart &&
                loaded.CustomGames.SequenceEqual(value.CustomGames), "Lost persisted choices");
            // Process names with a relative path, an absolute path, an empty value or an embedded
            // newline must all be rejected.
            foreach (var invalid in new[] { "../game.exe", @"C:\game.exe", "", "bad\nname" })
                MustFail(() => WizardSettings.NormalizeProcess(invalid));
            MustFail(new WizardSettings { CustomGames = ["../bad"] }.Validate);
            // The "timer" id is accepted under "pro" above, but selecting it under "basic" must
            // fail validation.
            value.Module("basic").Selected.Add("timer");
            MustFail(value.Validate);
            value.Modules.Remove("basic");
            // Selecting these two keyboard options together must fail validation, so the module is
            // removed again afterwards.
            value.Module("peripherals").Selected.UnionWith(["keyboard-access", "keyboard-response"]);
            MustFail(value.Validate);
            value.Modules.Remove("peripherals");
            value.Version = 2;
            MustFail(value.Validate);
            value.Version = 1;
            // 129 custom game entries must exceed the allowed count.
            value.CustomGames = Enumerable.Repeat("game", 129).ToList();
            MustFail(value.Validate);
            // 1,048,577 bytes is one byte over 1 MiB, so Load must refuse this oversized profile
            // file rather than parse it.
            File.WriteAllText(Path.Combine(Child("settings"), "wizard-profiles.json"), new string(' ', 1_048_577));
            MustFail(() => store.Load());
        }
        /// <summary>
        /// Checks that every non-session catalog option produces at least one planned change, and
        /// that applying and then restoring it leaves each target equivalent to its pre-apply read.
        /// </summary>
        internal void AllOptions()
        {
            // gpu-performance is left out because its preview fails without configured GPU keys
            // (see GpuAtomic); cleanup-temp is also excluded here.
            foreach (var option in WizardCatalog.Options.Where(o => !o.Session && o.Id is not ("gpu-performance" or "cleanup-temp")))
            {
                // A fresh fixture per option keeps history records from one option out of the next
                // option's assertions.
                var f = new WizardFixture(Child("option-" + option.Id));
                var settings = new WizardSettings();
                var m = settings.Module(option.Module);
                m.Selected.Add(option.Id);
                // A fixed plan id that differs from the fixture's current plan; Plans lists both,
                // so preflight finds the selected plan.
                m.PowerPlan = Guid.Parse("22222222-2222-2222-2222-222222222222");
                f.Context.Plans = () => [new PowerPlan { Id = f.Plan, Name = "Current" }, new PowerPlan { Id = m.PowerPlan!.Value, Name = "Selected" }];
                var plan = (WizardProfileService.Preview(f.Manager, settings, option.Module, f.Context));
                Require(plan.Count > 0, "Unwired option: " + option.Id);
                Require(f.Store.Records.Count == 0, "Preview mutated history");
                // Snapshots are index-aligned with plan, so before[i] belongs to plan[i] when
                // compared through Equivalent after Restore.
                var before = plan.Select(p => p.Target.Read()).ToArray();
                WizardProfileService.Apply(f.Manager, plan, option.Module);
                // Every record must carry the module's owner tag and be in the Applied state
                // before Restore is called.
                Require(f.Store.Records.All(r => r.OperationOwner == WizardProfileService.Owner(option.Module) && r.Status == "Applied"), "Missing durable ownership");
                WizardProfileService.Restore(f.Manager, option.Module);
                Require(plan.Select((p, i) => p.Target.Equivalent(p.Target.Read(), before[i])).All(x => x), "Incomplete rollback: " + option.Id);
                // The timer option must plan exactly one change against the current-owner lease
                // with a true payload.
                if (option.Id == "input-timer")
                {
                    Require(plan.Single().Target.Target == TimerLeaseTarget.CurrentOwner &&
                        Json.Decode<bool>(plan.Single().Desired), "Invalid timer owner/payload");
                }
                // The planned mmcss-games payload must also pass a separately built target's
                // Validate.
                if (option.Id == "mmcss") new MmcssGamesTarget(new FakeMachineRegistry()).Validate(plan.Single(p => p.Target.Kind == "mmcss-games").Desired);
            }
        }
        /// <summary>
        /// Each mouse option must change only its own fields and keep the rest of the fixture's
        /// current mouse state.
        /// </summary>
        internal void MouseModes()
        {
            var f = new WizardFixture(Child("mouse"));
            var settings = new WizardSettings();
            var m = settings.Module("peripherals");
            m.Selected.Add("mouse-no-accel");
            var plan = WizardProfileService.Preview(f.Manager, settings, "peripherals", f.Context);
            // With only no-accel selected, the speed stays at 13 while acceleration and both
            // thresholds are zeroed.
            var state = Json.Decode<MouseState>(plan.Single().Desired);
            Require(state.Speed == 13 && state.Acceleration == 0 && state.Threshold1 == 0 && state.Threshold2 == 0,
                "Unselected sensitivity changed");
            m.Selected.Clear();
            m.Selected.Add("mouse-sensitivity");
            // With only sensitivity selected, the speed becomes 10 while acceleration 1 and
            // threshold 6 are kept.
            state = Json.Decode<MouseState>(WizardProfileService.Preview(f.Manager, settings, "peripherals", f.Context).Single().Desired);
            Require(state.Speed == 10 && state.Acceleration == 1 && state.Threshold1 == 6,
                "Unselected acceleration changed");
            // With both options selected, the changes must merge into one planned change instead
            // of two competing writes to the same target.
            m.Selected.Add("mouse-no-accel");
            Require(WizardProfileService.Preview(f.Manager, settings, "peripherals", f.Context).Count == 1,
                "Conflicting duplicate mouse targets");
        }
        /// <summary>
        /// The two-key GPU plan must be all-or-nothing: a driver failure on the second key has to
        /// undo the first key and leave no pending record.
        /// </summary>
        internal void GpuAtomic()
        {
            var api = new FakeGpuProfiles();
            var store = new ChangeStore(Child("gpu"));
            // The second argument is the elevation check (compare Compression); the third rebuilds
            // a target from a stored record.
            var m = new ChangeManager(store, () => true, r => new GpuSettingTarget(r.Target, api));
            var context = new WizardExecutionContext(store.DirectoryPath) { Gpu = api };
            var settings = new WizardSettings();
            var module = settings.Module("basic");
            module.Selected.Add("gpu-performance");
            // Without GpuKeys the preview must fail, and it must not touch the driver.
            MustFail(() => WizardProfileService.Preview(m, settings, "basic", context));
            Require(api.Writes == 0, "Unconfigured GPU changed");
            module.GpuKeys.AddRange(api.Supported.Take(2).Select(o => o.Key));
            // Snapshots the driver states as encoded JSON so they can be compared by value after
            // compensation.
            var original = api.States.ToDictionary(p => p.Key, p => Json.Encode(p.Value));
            var plan = WizardProfileService.Preview(m, settings, "basic", context);
            Require(plan.Count == 2 && api.Writes == 0, "GPU preview is incomplete or wrote driver");
            // Makes only the second key's write fail, so the first key has already been written
            // when Apply throws.
            api.FailOnce = module.GpuKeys[1];
            MustFail(() => WizardProfileService.Apply(m, plan, "basic"));
            Require(!store.Records.Any(r => r.Pending) &&
                original.All(p => Json.Encode(api.States[p.Key]) == p.Value), "Driver failure not fully compensated");
            // Once the keys are no longer reported as supported, the same settings must fail
            // preview.
            api.Supported.Clear();
            MustFail(() => WizardProfileService.Preview(m, settings, "basic", context));
        }
        /// <summary>
        /// Preview must refuse a power option with no chosen plan, or with a plan that
        /// Context.Plans does not list. It must also refuse a target that already has another
        /// pending change, and leave that change untouched.
        /// </summary>
        internal void Preflight()
        {
            var f = new WizardFixture(Child("preflight"));
            var settings = new WizardSettings();
            var basic = settings.Module("basic");
            basic.Selected.Add("power");
            MustFail(() => WizardProfileService.Preview(f.Manager, settings, "basic", f.Context));
            basic.PowerPlan = Guid.NewGuid();
            MustFail(() => WizardProfileService.Preview(f.Manager, settings, "basic", f.Context));
            basic.Selected.Clear();
            basic.Selected.Add("game-mode");
            var fake = f.Get("user-setting", "game-mode");
            // A pending change with no owner, standing in for a change made outside the wizard.
            f.Manager.Apply(fake, "foreign-pending");
            MustFail(() => WizardProfileService.Preview(f.Manager, settings, "basic", f.Context));
            Require(fake.Value == "foreign-pending" && f.Store.Records.Count == 1, "Preview superseded a pending change");
        }
        /// <summary>
        /// RestoreOwned must affect only records with the given owner. It must keep going after one
        /// target fails, and keep the failed record so a later retry can finish.
        /// </summary>
        internal void ScopedRestore()
        {
            var f = new WizardFixture(Child("ownership"));
            var unrelated = f.Get("fixture", "other");
            f.Manager.Apply(unrelated, "2");
            var a = f.Get("fixture", "a");
            var b = f.Get("fixture", "b");
            var sequence = new List<string>();
            f.Manager.Apply(a, "2", owner: "wizard:gamer");
            f.Manager.Apply(b, "2", owner: "wizard:gamer");
            // The sequence shows whether a was written even though b fails.
            a.OnWrite = _ => sequence.Add("a");
            // b now reads a different value than the one recorded, so restoring b must fail.
            b.OnRead = () => "external";
            MustFail(() => f.Manager.RestoreOwned("wizard:gamer"));
            Require(unrelated.Value == "2" && a.Value == "fixture-original" && sequence.SequenceEqual(["a"]), "Scoped rollback touched unrelated record or stopped at first error");
            b.OnRead = null;
            f.Manager.RestoreOwned("wizard:gamer");
            // The retry restores b, while the unowned "other" record stays pending.
            Require(b.Value == "fixture-original" && f.Store.Records.Single(r => r.Target == "other").Pending, "Retry or unrelated pending state lost");
            // An empty owner must be rejected rather than treated as matching every record.
            MustFail(() => f.Manager.RestoreOwned(""));
        }
        /// <summary>
        /// ApplyBatch must persist the owner before mutating any target, and must compensate the
        /// whole batch when a later write fails.
        /// </summary>
        internal void Batch()
        {
            var f = new WizardFixture(Child("batch"));
            var first = f.Get("fixture", "a");
            var second = f.Get("fixture", "b");
            // Opening a new ChangeStore on the same directory reads the records from disk, which
            // proves the owner was written before this target changed.
            first.OnWrite = _ => Require(new ChangeStore(f.Store.DirectoryPath).Records.Last().OperationOwner == "wizard:basic", "Owner saved after mutation");
            var failed = false;
            second.OnWrite = value =>
            {
                // Only the first write of "2" throws, so the failure happens partway through the
                // batch.
                if (value == "2" && !failed)
                {
                    failed = true;
                    throw new IOException("fixture");
                }
            };
            MustFail(() => f.Manager.ApplyBatch(
            [
                new PlannedChange(first, first.Read(), "2", null, "", ""),
                new PlannedChange(second, second.Read(), "2", null, "", "")
            ], "wizard:basic"));
            Require(first.Value == "fixture-original" && second.Value == "fixture-original" && !f.Store.Records.Any(r => r.Pending), "Partial package escaped compensation");
        }
        /// <summary>
        /// The Run entry already holds a foreign command. The test checks command quoting and
        /// flags, then that restoring after an owned apply brings the foreign value back, and that
        /// other startup targets name this entry as a conflict.
        /// </summary>
        internal void StartupRun()
        {
            var registry = new FakeRegistry();
            registry.WriteRaw("Software\\Microsoft\\Windows\\CurrentVersion\\Run", "OptiControl", RegistryState.String("old command"));
            var target = new ApplicationStartupTarget(Child("data with spaces"), registry,
                @"C:\Program Files\OptiControl\OptiControl.exe");
            var manager = new ChangeManager(new ChangeStore(Child("startup")), () => false, _ => target);
            var original = target.Read();
            // The stored data is a JSON string nested inside the encoded RegistryState, hence the
            // double decode. The data directory contains spaces and must appear quoted after
            // --data-dir.
            Require(Json.Decode<string>(Json.Decode<RegistryState>(target.EnabledState()).Data!)
                .StartsWith("\"C:\\Program Files\\OptiControl\\OptiControl.exe\" --wizard-autostart --data-dir \"", StringComparison.Ordinal), "Command quoting/flags missing");
            // A trailing backslash is doubled so that it cannot escape the closing quote under
            // Windows command-line parsing: abc\ becomes "abc\\".
            Require(ApplicationStartupTarget.Quote("abc\\") == "\"abc\\\\\"", "Trailing slash quoting invalid");
            MustFail(() => ApplicationStartupTarget.Quote("a\nb"));
            // A Run value that points at a different executable must fail validation.
            MustFail(() => target.Validate(Json.Encode(RegistryState.String("foreign.exe"))));
            manager.Apply(target, target.EnabledState(), owner: "wizard:startup");
            manager.RestoreOwned("wizard:startup");
            Require(target.Equivalent(original, target.Read()), "Foreign Run entry not restored");
            // StartupRegistrationTarget and StartupItemTarget must both declare a conflict with
            // ("app-startup", "OptiControl"), so the same Run value is recognised whichever target
            // manages it.
            Require(new StartupRegistrationTarget("OptiControl", registry).ConflictsWith.Contains(("app-startup", "OptiControl")), "Missing reverse Run alias");
            var identity = new StartupIdentity("registry", "HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run", "OptiControl", 64);
            Require(new StartupItemTarget(identity.Encode(), new FakeStartupBackend()).ConflictsWith.Contains(("app-startup", "OptiControl")), "Missing reverse startup catalog alias");
        }
        /// <summary>
        /// Memory compression must only change under an elevated manager. After an owned disable,
        /// restore must turn it back on, giving exactly two writes.
        /// </summary>
        internal void Compression()
        {
            var api = new FakeCompression();
            var target = new MemoryCompressionTarget(api);
            var store = new ChangeStore(Child("compression"));
            var user = new ChangeManager(store, () => false, _ => target);
            // The non-elevated manager must reject the change before any write is made or any
            // record is stored.
            MustFail(() => user.Apply(target, "false"));
            Require(api.Writes == 0 && store.Records.Count == 0, "Non-admin mutation");
            // The payload must be a JSON boolean; a JSON string "false" is rejected.
            MustFail(() => target.Validate("\"false\""));
            var admin = new ChangeManager(store, () => true, _ => target);
            admin.Apply(target, "false", owner: "wizard:basic");
            Require(!api.Enabled, "No write");
            admin.RestoreOwned("wizard:basic");
            Require(api.Enabled && api.Writes == 2, "Compression original lost");
        }
        /// <summary>
        /// Cleanup moves previewed temp files into quarantine and moves them back unchanged on
        /// restore. A preview that has gone stale must be refused before anything is removed.
        /// </summary>
        internal void Cleanup()
        {
            var root = Child("temp-root");
            var quarantine = Child("cleanup");
            Directory.CreateDirectory(root);
            var original = Path.Combine(root, "old.tmp");
            File.WriteAllText(original, "retained bytes");
            // The file is dated ten days back; the preview must then list exactly this one file.
            File.SetLastWriteTimeUtc(original, DateTime.UtcNow.AddDays(-10));
            // The location is looked up by this display key, so later Preview calls must use the
            // same text.
            var service = new CleanupService(quarantine, new() { ["TEMP użytkownika"] = root });
            var target = new CleanupMoveTarget(Guid.NewGuid().ToString("N"), quarantine, service);
            var files = service.Preview("TEMP użytkownika");
            Require(files.Count == 1, "Fixture preview failed");
            var manager = new ChangeManager(new ChangeStore(quarantine), () => false, _ => target);
            var desired = Json.Encode(new CleanupMoveState { Moved = true, Files = files });
            manager.Apply(target, desired, owner: "wizard:basic");
            Require(!File.Exists(original) && Json.Decode<CleanupMoveState>(target.Read()).Moved, "No quarantine move");
            manager.RestoreOwned("wizard:basic");
            Require(File.ReadAllText(original) == "retained bytes" && !Json.Decode<CleanupMoveState>(target.Read()).Moved, "No original restoration");
            files = service.Preview("TEMP użytkownika");
            // Changing the file after preview makes the preview stale, so validation must fail and
            // leave the file in place.
            File.AppendAllText(original, "changed");
            MustFail(() => service.ValidatePreview(files));
            Require(File.Exists(original), "Stale preview removed file");
        }
        /// <summary>
        /// Hiding the shell records the windows that were found. Restore must reshow surviving
        /// windows but leave a replacement window alone, even when it shares the same class, and a
        /// failed apply must be undone.
        /// </summary>
        internal void DesktopShell()
        {
            var fake = new FakeShell();
            var windows = fake.Discover();
            var target = new DesktopVisibilityTarget(Json.Encode(windows), fake);
            var manager = new ChangeManager(new ChangeStore(Child("shell")), () => false, _ => target);
            manager.Apply(target, target.Hidden(), owner: "session");
            Require(fake.Windows.Values.All(v => !v), "Shell not hidden");
            // The second window is swapped for a new handle with the same class name; it stays
            // hidden because it was never recorded.
            fake.Windows.Remove(windows[1]);
            var replacement = new ShellWindow(102, 9, 20, "Shell_TrayWnd");
            fake.Windows.Add(replacement, false);
            manager.RestoreOwned("session");
            Require(fake.Windows[windows[0]] && !fake.Windows[replacement], "Replaced shell modified or surviving window not restored");
            // FailOnce makes Apply fail partway, so the compensation path runs.
            fake = new FakeShell { FailOnce = true };
            target = new DesktopVisibilityTarget(Json.Encode(fake.Discover()), fake);
            manager = new ChangeManager(new ChangeStore(Child("shell-fail")), () => false, _ => target);
            MustFail(() => manager.Apply(target, target.Hidden()));
            Require(fake.Windows.Values.SequenceEqual(new[] { true, false }) && !manager.Store.Records.Any(r => r.Pending), "Partial shell change not compensated");
        }
        /// <summary>
        /// Game sessions share one timer lease across every running game that is not excluded.
        /// Background process leases follow the background list, and Stop must release everything.
        /// </summary>
        internal void Sessions()
        {
            var f = new WizardFixture(Child("sessions"));
            var sessions = new WizardGameSessions(f.Manager, f.Context);
            var module = new WizardModuleSettings();
            module.Selected.UnionWith(["auto-games", "timer", "timer-exclusions", "background-priority", "cpu-affinity"]);
            module.CpuMask = 0x5;
            module.BackgroundProcesses.Add("discord");
            var background = new List<ProcessRow>();
            sessions.Background = () => background;
            sessions.Configure(module);
            // Two cs2 processes with different ids, plus one valorant process; only the ids tell
            // the first two apart.
            var first = WizardGame(10, 100, "cs2");
            var second = WizardGame(11, 100, "cs2");
            var heroic = WizardGame(12, 100, "valorant-win64-shipping");
            sessions.Reconcile([first, second, heroic]);
            // Three active identities but only one pending timer lease, because the games share
            // it.
            Require(sessions.ActiveIdentities.Count == 3 &&
                f.Store.Records.Count(r => r.Pending && r.Kind == "timer-lease") == 1, "Shared timer duplicated");
            background.Add(new ProcessRow { Id = 20, StartedUtcTicks = 100, Name = "discord" });
            Require(sessions.NeedsReconcile([first, second, heroic]), "Late background process ignored");
            sessions.Reconcile([first, second, heroic]);
            // The background process's priority record holds the 0x4000 value once it is picked
            // up.
            Require(f.Get("priority", background[0].Identity).Value == Json.Encode(0x4000), "Background priority unchanged");
            sessions.Reconcile([second, heroic]);
            // Dropping the first game writes 0x20 to its priority record, but the lease stays
            // because the second cs2 still runs.
            Require(f.Get("priority", first.Identity).Value == Json.Encode(0x20) &&
                f.Store.Records.Any(r => r.Pending && r.Kind == "timer-lease"), "First game released shared timer");
            background.Clear();
            Require(sessions.NeedsReconcile([second, heroic]), "Ended background process ignored");
            sessions.Reconcile([second, heroic]);
            // "20:100" is the background process identity, built from its Id and start ticks.
            Require(!f.Store.Records.Any(r => r.Pending && r.Target == "20:100"), "Ended background lease retained");
            sessions.Reconcile([heroic]);
            // Only the valorant game remains, and with timer-exclusions selected it must not hold
            // the timer.
            Require(!f.Store.Records.Any(r => r.Pending && r.Kind == "timer-lease"), "Excluded game retained timer");
            sessions.Stop();
            Require(!f.Store.Records.Any(r => r.Pending) && !sessions.Enabled, "Session stop incomplete");
        }

        /// <summary>
        /// New and older settings files must both load with autostart off and start-minimized on,
        /// saved values must survive a reload, and the Run command must carry the autostart flag.
        /// </summary>
        internal void AppAutostart()
        {
            var dataDirectory = Child("app-autostart");
            var store = new WizardSettingsStore(dataDirectory);
            var settings = store.Load();
            Require(!settings.AppAutostart && settings.StartMinimized, "New settings must not start with Windows and must start minimized when enabled");
            settings.AppAutostart = true;
            settings.StartMinimized = false;
            store.Save(settings);
            var loaded = new WizardSettingsStore(dataDirectory).Load();
            Require(loaded.AppAutostart && !loaded.StartMinimized, "Autostart settings not saved");
            // An older version-1 file without the autostart fields must load with those same
            // defaults.
            File.WriteAllText(Path.Combine(dataDirectory, "wizard-profiles.json"), "{\"Version\":1,\"Modules\":{}}");
            var legacy = new WizardSettingsStore(dataDirectory).Load();
            Require(!legacy.AppAutostart && legacy.StartMinimized, "Older settings file must keep autostart off");
            var target = new ApplicationStartupTarget(dataDirectory, new FakeRegistry(), @"C:\Apps\OptiControl.exe");
            Require(Json.Decode<string>(Json.Decode<RegistryState>(target.EnabledState()).Data!).Contains("--wizard-autostart"), "Autostart entry must mark the start as automatic");
        }
    }
}
