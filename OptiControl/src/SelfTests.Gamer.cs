/*
 * Self-tests for the gaming features: ownership-scoped status, graphics and compatibility
 * preferences, power plans, process throttling, FPS statistics, full-screen detection, update
 * pausing, crash recovery, app tweaks, themes, hardware parsing, the PC check, signed updates,
 * onboarding, CPU topology, config backups, search, translation and the crosshair overlay. Each
 * test builds fakes (registries, power scheme APIs, check sources, an update server) or scratch
 * folders under the given directory and drives the real classes. Changes go through
 * ChangeManager.Apply and come back through RestoreOwned, so undo is checked as well as apply.
 * Static state such as the theme, the language, the crash log folder and the exclusion and
 * custom-game sets is put back in finally blocks or at the end of its test. A few tests touch the
 * live machine: a child worker process, memory lists when running as administrator, and the CPU
 * topology.
 */
using System.Diagnostics;
using System.Text.Json;
using OptiControl;
using OptiControl;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// Registers every gamer-feature check by handing a name and a body to test; the caller decides
    /// how bodies run and how failures are reported. directory is one shared scratch root. Each
    /// test that persists anything makes its own subfolder named with a fresh GUID in "N" form (32
    /// hex digits, no dashes), so tests and repeated runs never share a journal or a settings file.
    /// Require takes a condition and the message to report, and MustFail wraps an action that is
    /// expected to throw.
    /// </summary>
    private static void RunGamerTests(Action<string, Action> test, string directory)
    {
        test("gamer_status_reports_only_owned_history_without_scoring", () =>
        {
            // The journal folder is unique to this test, so only the two records added below exist
            // in it. The first has no owner; only the second carries the owner string
            // WizardProfileService.Owner builds for "gamer".
            var store = new ChangeStore(Path.Combine(directory, "gamer-owned-" + Guid.NewGuid().ToString("N")));
            store.Records.Add(new ChangeRecord { Kind = "fixture", Target = "unrelated", Status = ChangeStatus.Applied });
            store.Records.Add(new ChangeRecord { Kind = "fixture", Target = "own", Status = ChangeStatus.Applied, OperationOwner = WizardProfileService.Owner("gamer") });
            // The factory returns a FakeTarget for any journal record, so the manager can resolve
            // records without touching the real system.
            var manager = new ChangeManager(store, static () => false, static _ => new FakeTarget());
            var status = GamerOptimizer.GetStatus(manager);
            // Counts of one for active, total and details show that the unowned fixture record is
            // left out of every figure, not just out of the active count.
            Require(status.ActiveCount == 1 && status.TotalCount == 1 && status.Details.Count == 1, "Unrelated history counted as gamer state");
        });
        test("graphics_preferences_merge_own_flag_and_keep_foreign_ones", () =>
        {
            // SetPair works on a semicolon-terminated list of Key=Value pairs. A null string
            // becomes a single pair, an existing key has its value replaced in place, and pairs
            // with other keys keep their text and order. For example, adding
            // SwapEffectUpgradeEnable=1 to the string holding AutoHDREnable=1 and
            // SwapEffectUpgradeEnable=0 changes only the second pair.
            Require(GraphicsPreferenceTarget.SetPair(null, "GpuPreference", "2") == "GpuPreference=2;", "New GPU preference string");
            Require(GraphicsPreferenceTarget.SetPair("AutoHDREnable=1;SwapEffectUpgradeEnable=0;", "SwapEffectUpgradeEnable", "1") == "AutoHDREnable=1;SwapEffectUpgradeEnable=1;", "Global settings lost a foreign flag");
            Require(GraphicsPreferenceTarget.SetPair("GpuPreference=1;", "GpuPreference", "2") == "GpuPreference=2;", "GPU preference was not replaced");
            // AddLayerFlag works on a string that starts with "~ " followed by space-separated
            // flags. Null gives "~ FLAG", a foreign flag is kept and the new one appended after a
            // space, and a flag already present is not added twice, so applying twice leaves the
            // string unchanged.
            Require(GraphicsPreferenceTarget.AddLayerFlag(null, "DISABLEDXMAXIMIZEDWINDOWEDMODE") == "~ DISABLEDXMAXIMIZEDWINDOWEDMODE", "New layer string");
            Require(GraphicsPreferenceTarget.AddLayerFlag("~ RUNASADMIN", "DISABLEDXMAXIMIZEDWINDOWEDMODE")
                == "~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE", "Layer string lost RUNASADMIN");
            Require(GraphicsPreferenceTarget.AddLayerFlag("~ DISABLEDXMAXIMIZEDWINDOWEDMODE", "DISABLEDXMAXIMIZEDWINDOWEDMODE")
                == "~ DISABLEDXMAXIMIZEDWINDOWEDMODE", "Layer flag duplicated");
            var rejected = false;
            // A target id has the form kind:path. "game.exe" has no rooted path, so the
            // constructor must throw ArgumentException before any write can happen.
            try { _ = new GraphicsPreferenceTarget("gpu-high:game.exe"); } catch (ArgumentException) { rejected = true; }
            Require(rejected, "Relative game path accepted");
        });
        test("graphics_preferences_apply_and_restore_exact_previous_value", () =>
        {
            // The fake registry is keyed by (subkey, value name). Seeding the per-executable
            // compatibility value with a foreign flag lets the test check that apply merges into
            // it and restore brings it back exactly.
            var registry = new FakeGraphicsRegistry();
            var exe = @"C:\Games\Test\game.exe";
            registry.Values[("Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers", exe)] = RegistryState.String("~ RUNASADMIN");
            // The factory rebuilds each target from its journal record id against the same fake
            // registry, so RestoreOwned writes to the store the test inspects.
            var manager = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "graphics-" + Guid.NewGuid().ToString("N"))),
                static () => false,
                record => new GraphicsPreferenceTarget(record.Target, registry));
            var fso = new GraphicsPreferenceTarget("fso-off:" + exe, registry);
            var gpu = new GraphicsPreferenceTarget("gpu-high:" + exe, registry);
            // Both steps share the owner "graphics:test", so one RestoreOwned call below undoes
            // them together. The three nulls are optional arguments this test does not need.
            manager.Apply(fso, fso.Desired(), null, null, null, "graphics:test");
            manager.Apply(gpu, gpu.Desired(), null, null, null, "graphics:test");
            Require(fso.IsOn() && gpu.IsOn(), "Graphics preferences were not applied");
            // Registry values are held as JSON-encoded RegistryState data, so the string is
            // decoded before comparison. The foreign flag must stay first, with the new flag
            // appended after it.
            Require(Json.Decode<string>(registry.Values[("Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers", exe)].Data)
                == "~ RUNASADMIN DISABLEDXMAXIMIZEDWINDOWEDMODE", "Foreign compat flag lost");
            manager.RestoreOwned("graphics:test");
            // IsOn reads the fake registry again, so false here shows the values themselves
            // changed back, not just the journal status.
            Require(!fso.IsOn() && !gpu.IsOn(), "Graphics preferences were not restored");
            Require(Json.Decode<string>(registry.Values[("Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers", exe)].Data)
                == "~ RUNASADMIN", "Previous compat value not restored exactly");
            // The GPU preference value did not exist before apply, so a correct restore deletes it
            // instead of leaving an empty or default string behind.
            Require(!registry.Values.ContainsKey(("Software\\Microsoft\\DirectX\\UserGpuPreferences", exe)),
                "Absent GPU value was not removed on restore");
            // Global settings: shared string merged without losing foreign flags, restored exactly.
            registry.Values[("Software\\Microsoft\\DirectX\\UserGpuPreferences", "DirectXUserGlobalSettings")] = RegistryState.String("AutoHDREnable=1;");
            // Global targets carry no executable path. Both edit the one shared
            // DirectXUserGlobalSettings string seeded above with a foreign pair.
            var windowed = new GraphicsPreferenceTarget("global-windowed", registry);
            var vrr = new GraphicsPreferenceTarget("global-vrr", registry);
            // Each global target gets its own owner, built from its Target, so the two can be
            // undone one at a time.
            manager.Apply(windowed, windowed.Desired(), null, null, null, "graphics:" + windowed.Target);
            manager.Apply(vrr, vrr.Desired(), null, null, null, "graphics:" + vrr.Target);
            // The expected string keeps the seeded pair first, then SwapEffectUpgradeEnable from
            // the windowed step and VRROptimizeEnable from the VRR step, appended in the order
            // they were applied.
            Require(windowed.IsOn() && vrr.IsOn()
                && Json.Decode<string>(registry.Values[("Software\\Microsoft\\DirectX\\UserGpuPreferences", "DirectXUserGlobalSettings")].Data)
                    == "AutoHDREnable=1;SwapEffectUpgradeEnable=1;VRROptimizeEnable=1;",
                "Global graphics flags were not merged");
            // Restores run in the reverse of the apply order. The value saved before the VRR step
            // already held the windowed pair, so undoing VRR first and then windowed ends at the
            // seeded string.
            manager.RestoreOwned("graphics:" + vrr.Target);
            manager.RestoreOwned("graphics:" + windowed.Target);
            Require(Json.Decode<string>(registry.Values[("Software\\Microsoft\\DirectX\\UserGpuPreferences", "DirectXUserGlobalSettings")].Data) == "AutoHDREnable=1;",
                "Global graphics value not restored exactly");
        });
        test("ultimate_plan_is_created_and_undone_without_deleting_active_plan", () =>
        {
            // The fake scheme API keeps the plan list, the active plan and a Duplicates counter.
            // The counter shows how many times a plan was actually created from the template.
            var api = new FakeSchemeApi();
            var store = new ChangeStore(Path.Combine(directory, "scheme-" + Guid.NewGuid().ToString("N")));
            var manager = new ChangeManager(store, static () => false, record => new PowerSchemeTarget(record.Target, api));
            // The only target id this class accepts is the string form of the
            // PowerSchemeTarget.Ultimate GUID. A random GUID is rejected below.
            var target = new PowerSchemeTarget(PowerSchemeTarget.Ultimate.ToString(), api);
            // The encoded value 1 asks for the plan to exist and 0 asks for it to be removed.
            // Apply must create the copy under the template GUID itself, not under a new random
            // one.
            manager.Apply(target, Json.Encode(1), null, null, null, "power-ultimate");
            Require(api.Plans.Contains(PowerSchemeTarget.Ultimate) && api.Duplicates == 1, "Plan was not created under its template GUID");
            api.ActivePlan = PowerSchemeTarget.Ultimate;
            // Removing a plan while it is active must throw, and the plan must stay in the list.
            // Making some other GUID active lifts this guard, so the undo afterwards can delete
            // the copy.
            MustFail(() => target.Write(Json.Encode(0)));
            Require(api.Plans.Contains(PowerSchemeTarget.Ultimate), "Active plan must never be deleted");
            api.ActivePlan = Guid.NewGuid();
            manager.RestoreOwned("power-ultimate");
            Require(!api.Plans.Contains(PowerSchemeTarget.Ultimate), "Undo did not remove the created plan");
            MustFail(() => new PowerSchemeTarget(Guid.NewGuid().ToString(), api));
            manager.Apply(target, Json.Encode(1), null, null, null, "power-ultimate");
            // A second Apply with the same owner while the first record is still applied must be
            // refused. Direct Write(1) calls, however, are idempotent: the plan already exists, so
            // Duplicates stays at 2 (the first creation plus the re-creation after undo) and only
            // one copy exists.
            MustFail(() => manager.Apply(target, Json.Encode(1), null, null, null, "power-ultimate"));
            target.Write(Json.Encode(1));
            target.Write(Json.Encode(1));
            Require(api.Duplicates == 2 && api.Plans.Count(p => p == PowerSchemeTarget.Ultimate) == 1,
                "Applying again created another plan copy");
            var first = new PowerPlan { Id = Guid.NewGuid(), Name = "Najwyższa wydajność" };
            var second = new PowerPlan { Id = Guid.NewGuid(), Name = "Najwyższa wydajność" };
            var highPerformance = new PowerPlan { Id = GamingCheck.HighPerformance, Name = "Wysoka wydajność" };
            // ExistingUltimate looks for a plan with the shared name other than the built-in High
            // performance plan, and prefers the active one. With both copies present and the
            // second active it returns the second. With High performance active it falls back to
            // the first copy. With no copy it returns null, so a new one has to be created.
            Require(PowerSchemeTarget.ExistingUltimate([highPerformance, first, second], second.Id) == second
                && PowerSchemeTarget.ExistingUltimate([highPerformance, first], highPerformance.Id) == first
                && PowerSchemeTarget.ExistingUltimate([highPerformance], highPerformance.Id) == null, "Existing Ultimate copy not reused");
        });
        test("duplicate_power_plans_keep_one_per_name_and_restore_from_backup", () =>
        {
            // The random active GUID belongs to one of the same-named plans, so the active plan
            // has a duplicate that must survive.
            var active = Guid.NewGuid();
            var plans = new List<PowerPlan>
            {
                new() { Id = GamingCheck.HighPerformance, Name = "Wysoka wydajność" },
                new() { Id = Guid.NewGuid(), Name = "Najwyższa wydajność" },
                new() { Id = active, Name = "Najwyższa wydajność" },
                new() { Id = Guid.NewGuid(), Name = "najwyższa wydajność " },
                new() { Id = Guid.NewGuid(), Name = "Inny program" },
                new() { Id = new Guid("381b4222-f694-41f0-9685-ff5bb260df2e"), Name = "Zrównoważony" },
                new() { Id = Guid.NewGuid(), Name = "Zrównoważony" }
            };
            // Candidates are the plans that are neither active nor built in: the second entry, the
            // lower-case name with a trailing space, the uniquely named plan and the second
            // balanced-named plan. Three duplicates means the name match ignores case and trailing
            // space, and that the uniquely named plan has nothing to duplicate.
            var duplicates = PowerPlanDuplicates.Find(plans, active);
            Require(duplicates.Count == 3 && duplicates.All(p => p.Id != active && !PowerPlanDuplicates.BuiltIn.Contains(p.Id))
                && duplicates.All(p => p.Name != "Inny program"),
                "Wrong duplicates chosen: " + duplicates.Count);
            var directory2 = Path.Combine(directory, "plans-" + Guid.NewGuid().ToString("N"));
            // The fake copy API starts with every plan id installed and the same active plan, so
            // deletions and re-imports can be counted against it.
            var api = new FakeCopyApi { ActivePlan = active };
            foreach (var plan in plans)
            {
                api.Plans.Add(plan.Id);
            }

            var manager = new ChangeManager(new ChangeStore(directory2), static () => false,
                record => new PowerPlanCopyTarget(record.Target, api));
            foreach (var duplicate in duplicates)
            {
                // PowerPlanCopyTarget.For builds a target id from the plan GUID and the data
                // folder. Writing 0 exports a .pow backup into that folder's power-plans subfolder
                // and then deletes the plan, all under the single owner "power-duplicates".
                manager.Apply(new PowerPlanCopyTarget(PowerPlanCopyTarget.For(duplicate.Id, directory2), api),
                    Json.Encode(0), null, null, null, "power-duplicates");
            }

            Require(duplicates.All(p => !api.Plans.Contains(p.Id)) && duplicates.All(p => File.Exists(
                Path.Combine(directory2, "power-plans", p.Id + ".pow"))), "Duplicates not removed with backups");
            // Deleting the active plan must throw at write time, while a target for the built-in
            // High performance plan is refused when it is constructed.
            MustFail(() => new PowerPlanCopyTarget(PowerPlanCopyTarget.For(active, directory2), api).Write(Json.Encode(0)));
            Require(api.Plans.Contains(active), "Active plan was deleted");
            MustFail(() => new PowerPlanCopyTarget(PowerPlanCopyTarget.For(GamingCheck.HighPerformance, directory2), api));
            manager.RestoreOwned("power-duplicates");
            // The undo re-imports each plan from its backup, and the check is on the original
            // GUIDs, so a plan imported under a new id would fail.
            Require(duplicates.All(p => api.Plans.Contains(p.Id)), "Undo did not import the plans back under the same GUID");
        });
        test("game_power_throttling_opt_out_applies_and_reverts_on_real_process", () =>
        {
            // Starts this same program as a worker so the test has a real, disposable process to
            // change. Standard output is redirected so the test can wait for the worker to report
            // that it is ready.
            var start = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // When the host executable is the dotnet launcher, the entry assembly path has to come
            // first so the worker starts the program rather than the bare launcher.
            if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath!), "dotnet", StringComparison.OrdinalIgnoreCase))
            {
                start.ArgumentList.Add(AppHost.EntryAssemblyPath!);
            }

            start.ArgumentList.Add("--test-worker");
            using var process = Process.Start(start)!;
            try
            {
                // Blocks until the worker writes its first line, so its start time and throttling
                // state can be read reliably.
                process.StandardOutput.ReadLine();
                // The target id pairs the process id with its start time in UTC ticks. This ties
                // the change to one process instance even if the id is later reused by another
                // process.
                var target = new PowerThrottlingTarget(
                    process.Id + ":" + process.StartTime.ToUniversalTime().Ticks);
                // 0 means Windows manages the process's power throttling and 1 means the EcoQoS
                // opt-out is set. Any other value, such as 2, must be rejected by Write.
                Require(target.Read() == Json.Encode(0), "Fresh process should be managed by Windows");
                target.Write(Json.Encode(1));
                Require(target.Read() == Json.Encode(1), "EcoQoS opt-out not applied");
                target.Write(Json.Encode(0));
                Require(target.Read() == Json.Encode(0), "EcoQoS opt-out not reverted");
                MustFail(() => target.Write(Json.Encode(2)));
            }
            finally
            {
                try
                {
                    // The worker may already have exited, in which case Kill throws
                    // InvalidOperationException. That is ignored so cleanup never hides the test's
                    // own result.
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
        });
        test("fps_live_stats_average_and_one_percent_low", () =>
        {
            // 990 frames of 10 ms and 10 frames of 40 ms. The slowest 1 percent of 1000 frames is
            // the ten 40 ms frames, and 1000 / 40 gives the expected 1 percent low of 25 fps.
            var stats = new FpsLiveStats();
            for (var i = 0; i < 990; i++)
            {
                stats.Add(10);
            }

            for (var i = 0; i < 10; i++)
            {
                stats.Add(40);
            }

            var (fps, low) = stats.Snapshot();
            Require(low == 25 && fps == 70, "1% low or FPS wrong: " + fps + "/" + low);
            // The header is split on commas and MsBetweenPresents is the tenth name, index 9
            // counting from zero. TryFrameTime then reads field 9 of the data row, which is 6.94.
            var column = FpsLiveStats.ColumnIndex(
                "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,Dropped,TimeInSeconds,MsInPresentAPI,MsBetweenPresents,AllowsTearing");
            Require(column == 9 && FpsLiveStats.TryFrameTime("game.exe,1,0x1,DXGI,0,0,0,1.5,0.2,6.94,1", column, out var ms)
                && Math.Abs(ms - 6.94) < 0.001, "PresentMon CSV not parsed");
            // A negative, a NaN and a 5000 ms frame time must each be dropped. The 1 percent low
            // staying at 25 proves none of them entered the sample set.
            stats.Add(-1);
            stats.Add(double.NaN);
            stats.Add(5000);
            Require(stats.Snapshot().LowFps == low, "Invalid frame times must be ignored");
        });
        test("fullscreen_detection_covers_monitor_and_skips_browsers_and_exclusions", () =>
        {
            // A window covers the monitor when its edges reach or pass the monitor's. A window one
            // pixel larger on every side still counts, while one 40 pixels short in height or
            // lying on the next monitor to the right does not.
            Require(FullscreenGames.CoversMonitor((0, 0, 1920, 1080), (0, 0, 1920, 1080))
                && FullscreenGames.CoversMonitor((-1, -1, 1921, 1081), (0, 0, 1920, 1080)), "Full-screen window not recognised");
            Require(!FullscreenGames.CoversMonitor((0, 0, 1920, 1040), (0, 0, 1920, 1080))
                && !FullscreenGames.CoversMonitor((1920, 0, 3840, 1080), (0, 0, 1920, 1080)), "Windowed or other-monitor window treated as full screen");
            // Excluded is a shared static set, so it is locked while edited and cleared again at
            // the end of the test. The mixed-case "ObsStudio" matching the lower-case entry shows
            // the lookup ignores case, as the "VLC" check does for the built-in non-game names.
            lock (FullscreenGames.Excluded) { FullscreenGames.Excluded.Clear(); FullscreenGames.Excluded.Add("obsstudio"); }
            Require(FullscreenGames.MayBeGame("cs2") && !FullscreenGames.MayBeGame("chrome") && !FullscreenGames.MayBeGame("VLC")
                && !FullscreenGames.MayBeGame("ObsStudio"), "Browser, player or excluded program treated as a game");
            lock (FullscreenGames.Excluded) { FullscreenGames.Excluded.Clear(); }
        });
        test("windows_update_pause_writes_seven_days_and_restores_absence", () =>
        {
            var registry = new FakeUpdateRegistry();
            // The clock is injected as a fixed UTC instant, so the written pause dates and the
            // expiry check are deterministic.
            var now = new DateTime(2026, 11, 10, 12, 0, 0, DateTimeKind.Utc);
            var target = new WindowsUpdatePauseTarget(registry, () => now);
            // The factory always returns the same target instance, so the restore writes through
            // the same fake registry the test reads.
            var manager = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "wu-" + Guid.NewGuid().ToString("N"))),
                static () => true, _ => target);
            Require(!WindowsUpdatePauseTarget.IsPaused(target.Read(), now), "Fresh registry must not read as paused");
            manager.Apply(target, target.Paused(), null, null, null, "wu-test");
            // The pause start is stored as the injected instant and the expiry exactly seven days
            // later at the same time of day, both as UTC ISO strings ending in Z.
            Require(Json.Decode<string>(registry.Values["PauseUpdatesExpiryTime"].Data) == "2026-11-17T12:00:00Z"
                && Json.Decode<string>(registry.Values["PauseQualityUpdatesStartTime"].Data) == "2026-11-10T12:00:00Z", "Pause dates wrong");
            // IsPaused compares the stored expiry with the given time. Eight days later lies past
            // the seven-day expiry, so it must read as not paused.
            Require(WindowsUpdatePauseTarget.IsPaused(target.Read(), now)
                && !WindowsUpdatePauseTarget.IsPaused(target.Read(), now.AddDays(8)), "Pause end not respected");
            manager.RestoreOwned("wu-test");
            // The registry started empty, so restore must delete every value it wrote rather than
            // reset them, leaving zero entries.
            Require(registry.Values.Count == 0, "Undo must remove every pause value");
        });
        test("system_guardian_restores_steps_interrupted_while_writing", () =>
        {
            var registry = new FakeGraphicsRegistry();
            var exe = @"C:\Games\G\g.exe";
            var directory2 = Path.Combine(directory, "guardian-" + Guid.NewGuid().ToString("N"));
            var store = new ChangeStore(directory2);
            var manager = new ChangeManager(store, static () => false, record => new GraphicsPreferenceTarget(record.Target, registry));
            var target = new GraphicsPreferenceTarget("gpu-high:" + exe, registry);
            var record = manager.Apply(target, target.Desired(), null, null, null, "guardian-test");
            // Setting the status back to Prepared and saving the journal makes the record look
            // like a step that was interrupted between preparing and finishing its write.
            record.Status = ChangeStatus.Prepared;
            store.Save();
            Require(SystemGuardian.Interrupted(manager).Count == 1, "Interrupted step not found");
            // Recover must restore the interrupted step, turning the GPU preference off again, and
            // leave nothing interrupted, so running it a second time finds no work.
            var result = SystemGuardian.Recover(manager);
            Require(result.Restored == 1 && result.Failures.Count == 0 && !target.IsOn()
                && SystemGuardian.Interrupted(manager).Count == 0, "Interrupted step not restored");
            // With no saved setting the guardian is on. SetEnabled writes its choice into the same
            // data folder, and IsEnabled reads it back.
            Require(SystemGuardian.IsEnabled(directory2), "Guardian must be on by default");
            SystemGuardian.SetEnabled(directory2, false);
            Require(!SystemGuardian.IsEnabled(directory2), "Guardian setting not saved");
        });
        test("app_tweaks_edit_only_their_key_refuse_running_app_and_restore_exactly", () =>
        {
            var directory2 = Path.Combine(directory, "app-tweaks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory2);
            var json = Path.Combine(directory2, "settings.json");
            var prefs = Path.Combine(directory2, "prefs");
            // The JSON file and the prefs file each hold a setting the tweaks must never touch, so
            // the checks below can prove that only the tweaked keys change.
            File.WriteAllText(json, "{\"BACKGROUND_COLOR\":\"#202225\",\"enableHardwareAcceleration\":true}");
            File.WriteAllText(prefs, "autologin.username=\"x\"\napp.autostart-mode=\"normal\"\n");
            var appRunning = false;
            // appRunning is captured by the local factory, so flipping the variable changes the
            // running-app answer of every tweak built here, including those the manager rebuilds
            // from records.
            AppTweakTarget tweak(string key, string path) => new(key, path, () => appRunning);
            var manager = new ChangeManager(new ChangeStore(Path.Combine(directory2, "data")), static () => false,
                record => tweak(record.Target, record.Target.StartsWith("discord", StringComparison.Ordinal) ? json : prefs));
            var discord = tweak("discord-hw-accel", json);
            var spotify = tweak("spotify-autostart", prefs);
            var spotifyHardware = tweak("spotify-hw-accel", prefs);
            // While the app is reported as running, a direct write must throw, so the app cannot
            // overwrite the file when it closes.
            appRunning = true;
            MustFail(() => discord.Write(discord.Optimized()));
            appRunning = false;
            manager.Apply(discord, discord.Optimized(), null, null, null, "app-test");
            manager.Apply(spotify, spotify.Optimized(), null, null, null, "app-test");
            manager.Apply(spotifyHardware, spotifyHardware.Optimized(), null, null, null, "app-test");
            var json1 = File.ReadAllText(json);
            var prefs1 = File.ReadAllText(prefs);
            // The rewritten JSON has a space after the colon, so the check is on that exact text.
            // The colour entry proves the other keys were kept.
            Require(json1.Contains("\"enableHardwareAcceleration\": false") && json1.Contains("#202225"), "Discord key not set or other settings lost");
            // The hardware line did not exist before apply, so it is added. The autostart line is
            // edited in place and the login line is kept.
            Require(prefs1.Contains("app.autostart-mode=\"off\"") && prefs1.Contains("ui.hardware_acceleration=false")
                && prefs1.Contains("autologin.username=\"x\""), "Spotify prefs not set or other lines lost");
            Require(discord.IsOptimized(discord.Read()) && spotify.IsOptimized(spotify.Read()), "Read-back does not show optimized state");
            manager.RestoreOwned("app-test");
            // Restore puts back the original values and deletes the added hardware line
            // altogether, rather than writing it with some default.
            Require(File.ReadAllText(json).Contains("\"enableHardwareAcceleration\": true")
                && File.ReadAllText(prefs).Contains("app.autostart-mode=\"normal\"")
                && !File.ReadAllText(prefs).Contains("ui.hardware_acceleration"), "Undo did not restore exact values or absence");
            // Every catalog tweak names an app that the app list can detect.
            Require(AppTweakCatalog.Tweaks.All(t => AppTweakCatalog.Apps.Any(a => a.Name == t.App)), "Tweak points to an app without detection");
        });
        test("themes_switch_palette_accent_and_adapt_light_colors", () =>
        {
            try
            {
                // Apply takes the mode, the accent id and a system-dark flag that only "system"
                // mode uses. Accents[1] is the violet entry, and its dark variant must become the
                // current accent.
                AppTheme.Apply("dark", "violet", null);
                Require(AppTheme.Current.Dark && AppTheme.Accent == AppTheme.Accents[1].Dark, "Dark violet theme not applied");
                // In dark mode, Adapt turns light surfaces into dark ones and AdaptText turns dark
                // text light. The saturated accent blue is returned unchanged, so accent colours
                // keep their identity.
                var glass = UiTheme.Adapt(Color.White);
                Require(glass.R < 60 && glass.G < 70 && glass.B < 90, "White surface must become dark glass");
                var darkText = UiTheme.AdaptText(Color.FromArgb(30, 41, 59));
                Require(darkText.R > 200, "Dark text must become light on the dark theme");
                Require(UiTheme.Adapt(Color.FromArgb(37, 99, 235)) == Color.FromArgb(37, 99, 235), "Accent colors must not be adapted");
                // "system" mode follows the flag, here dark. The unknown accent id falls back to
                // "blue".
                AppTheme.Apply("system", "nope", true);
                Require(AppTheme.Current.Dark && AppTheme.AccentId == "blue", "Following Windows dark or unknown accent failed");
                AppTheme.Apply("light", "blue", null);
                Require(!AppTheme.Current.Dark && UiTheme.Adapt(Color.White) == Color.White, "Light theme must keep colors unchanged");
                var directory2 = Path.Combine(directory, "theme-" + Guid.NewGuid().ToString("N"));
                // Save writes theme.json into the folder and Initialize reads it. A file that
                // cannot be parsed makes Initialize fall back to light mode instead of throwing.
                AppTheme.Save(directory2, "dark", "mint");
                AppTheme.Initialize(directory2);
                Require(AppTheme.Mode == "dark" && AppTheme.AccentId == "mint", "theme.json not saved or read");
                File.WriteAllText(Path.Combine(directory2, "theme.json"), "{broken");
                AppTheme.Initialize(directory2);
                Require(AppTheme.Mode == "light", "Damaged theme.json must fall back to light");
            }
            finally
            {
                // AppTheme is static, so the test always resets it to light and blue, letting
                // later tests start from the same theme.
                AppTheme.Apply("light", "blue", null);
            }
        });
        test("cockpit_cleanup_groups_use_only_allowed_cleanup_roots", () =>
        {
            // Every kind listed in a cockpit cleanup group must be a key of DefaultRoots, so the
            // cockpit can only clean folders the cleanup service knows.
            var roots = CleanupService.DefaultRoots();
            Require(MainForm.CockpitCleanupGroups.All(g => g.Kinds.All(roots.ContainsKey)), "Cockpit cleanup points to an unknown folder");
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // One shader cache lies under the local application data folder and the other under
            // LocalLow, which has no SpecialFolder value, so only its path ending is compared.
            Require(roots["AMD VkCache"] == Path.Combine(local, "AMD\\VkCache")
                && roots["Intel ShaderCache"].EndsWith("AppData\\LocalLow\\Intel\\ShaderCache", StringComparison.OrdinalIgnoreCase),
                "Shader cache paths are wrong");
            // No kind in any cockpit group may start with the excluded prefix; those caches stay
            // out of the cockpit.
            Require(!MainForm.CockpitCleanupGroups.SelectMany(g => g.Kinds).Any(r => r.StartsWith("FiveM", StringComparison.Ordinal)),
                "Cockpit must not clean FiveM caches");
        });
        test("pc_condition_score_counts_only_good_and_improve", () =>
        {
            static GamingCheck.Item item(GamingCheck.Verdict verdict) => new(null, verdict, "", "");
            // The score is the share of Good among Good and Improve items. Three Good and one
            // Improve give 3 / 4 = 75, and the Info item changes nothing.
            Require(GamingCheck.Score([item(GamingCheck.Verdict.Good), item(GamingCheck.Verdict.Good),
                    item(GamingCheck.Verdict.Good), item(GamingCheck.Verdict.Improve), item(GamingCheck.Verdict.Info)]) == 75,
                "Info items must not lower the score");
            // With only Info items there is nothing to score, so the result is null rather than 0.
            // A single Good gives 100.
            Require(GamingCheck.Score([item(GamingCheck.Verdict.Info)]) is null
                && GamingCheck.Score([item(GamingCheck.Verdict.Good)]) == 100, "Score edge cases wrong");
        });
        test("pc_inventory_and_gpu_sensors_parse_real_output", () =>
        {
            // The input uses one line per KEY=VALUE and one pipe-separated MEM line per module.
            // Trailing spaces after the CPU name are trimmed.
            var inventory = PcInventory.Parse(
                "BOARD_MAKER=ASUSTeK COMPUTER INC.\nBOARD_MODEL=PRIME B650-PLUS\nBIOS_MAKER=American Megatrends Inc.\n" +
                "BIOS_VERSION=3881\nBIOS_DATE=2026-06-17\nCPU=AMD Ryzen 7 9800X3D 8-Core Processor            \n" +
                "CORES=8\nTHREADS=16\nBASE=4700\nL3=98304\nVIRT=True\nHYPERVISOR=True\n" +
                "MEM|P0 CHANNEL A DIMM 1|Kingston|KF552C40-16|17179869184|4800|5200|34\n" +
                "MEM|P0 CHANNEL B DIMM 1|Kingston|KF552C40-16|17179869184|4800|5200|34\n" +
                "GPU=NVIDIA GeForce RTX 5070\nGPU=Microsoft Remote Display Adapter\n", true);
            // L3 is given in KB, and 98304 / 1024 = 96 MB.
            Require(inventory.BoardModel == "PRIME B650-PLUS" && inventory.CpuName == "AMD Ryzen 7 9800X3D 8-Core Processor"
                && inventory.Cores == 8 && inventory.Threads == 16 && inventory.L3Mb == 96, "Board or CPU not parsed");
            // 17179869184 bytes is 16 GiB. With type 34 the generation reads as DDR5. The profile
            // counts as on because the configured speed, 5200, is above the base speed, 4800.
            Require(inventory.Memory.Count == 2 && inventory.Memory[0].Generation == "DDR5" && inventory.Memory[0].CapacityGb == 16
                && inventory.MemoryProfileOn == true, "Memory or XMP state not parsed");
            // The remote display adapter is dropped, leaving one GPU. The second Parse argument
            // gives the secure boot state.
            Require(inventory.Gpus.Count == 1 && !inventory.HasIntegratedGpu && inventory.SecureBoot == true
                && inventory.Hypervisor == true, "GPU list or flags not parsed");
            // With the configured speed equal to the base speed, the profile reads as a known
            // false, not as null.
            var freshInstall = PcInventory.Parse(
                "MEM|A|x|y|17179869184|4800|4800|34\n", null).MemoryProfileOn;
            Require(freshInstall == false && freshInstall.HasValue, "Base DDR5 speed must read as profile off");
            // The fields are comma-separated sensor values. The VRAM total of 12227 MiB becomes
            // 12227 / 1024 = 11.94 GB, shown with one decimal as 11.9.
            var gpu = GpuSensors.Parse("NVIDIA GeForce RTX 5070, 2865, 15101, 4, 27, 39.44, 300.00, 40, 1292, 12227, 617.14");
            Require(gpu != null && gpu.CoreMhz == 2865 && gpu.TemperatureC == 27 && gpu.PowerLimitW == 300
                && gpu.FanPercent == 40 && gpu.VramTotalGb == 11.9 && gpu.Driver == "617.14", "nvidia-smi line not parsed");
            // "[N/A]" in a field leaves that reading null rather than zero, so an unknown fan is
            // not shown as stopped.
            Require(GpuSensors.Parse("Laptop GPU, 1500, 7000, 3, 50, [N/A], [N/A], [N/A], 100, 4096, 600.1")!.FanPercent is null,
                "N/A fan must stay unknown");
        });
        test("running_apps_group_processes_games_first_and_hide_background", () =>
        {
            // Three samples share one process name with memory figures of 50, 400 and 30 MB, and
            // only the 400 MB one has the true flag. The game has an empty description, and the
            // worker sample has the false flag.
            var samples = new[]
            {
                new RunningApps.Sample(10, 1, "brave", "b.exe", "Brave Browser", 50, false),
                new RunningApps.Sample(11, 1, "brave", "b.exe", "Brave Browser", 400, true),
                new RunningApps.Sample(12, 1, "brave", "b.exe", "Brave Browser", 30, false),
                new RunningApps.Sample(20, 1, "cs2", "c.exe", "", 3000, true),
                new RunningApps.Sample(30, 1, "svcworker", "s.exe", "", 20, false)
            };
            // The third argument marks names as games. With the background flag off, the worker is
            // hidden and the game sorts before the grouped browser.
            var grouped = RunningApps.Group(samples, false, name => name == "cs2");
            Require(grouped.Count == 2 && grouped[0].Name == "cs2" && grouped[0].IsGame
                && grouped[0].Title == "cs2", "Game must come first and use its name when there is no description");
            var brave = grouped[1];
            // The grouped entry counts 3 processes and 50 + 400 + 30 = 480 MB. Its representative
            // is sample 11, the 400 MB sample with the true flag.
            Require(brave.Count == 3 && brave.MemoryMb == 480 && brave.Main.Id == 11 && brave.Title == "Brave Browser",
                "Processes not grouped or wrong representative");
            // Passing true for background brings the hidden worker back into the list.
            Require(RunningApps.Group(samples, true, _ => false).Any(a => a.Name == "svcworker"),
                "Background processes missing when requested");
        });
        test("ram_release_purges_standby_only_when_free_memory_is_low", () =>
        {
            // MemoryLists takes free, standby and modified sizes in MB. A purge is worth it only
            // when free memory is low and the standby list is large. Plenty of free memory, or a
            // small standby list, is left alone.
            Require(RamRelease.ShouldPurge(new MemoryLists(500, 4000, 0)), "Low free + big standby must purge");
            Require(!RamRelease.ShouldPurge(new MemoryLists(4000, 8000, 0)), "Enough free memory must not purge");
            Require(!RamRelease.ShouldPurge(new MemoryLists(500, 300, 0)), "Small standby list is not worth purging");

            var freed = new FakeMemoryLists { Lists = new MemoryLists(400, 6000, 10) };
            // The fake reports free memory growing from 400 to 5600 MB after the purge, a gain of
            // 5200 MB. Describe shows the before and after figures.
            var result = RamRelease.Run(freed, true);
            Require(result.Outcome == RamRelease.Outcome.Purged && freed.Purges == 1
                && result.FreedMb == 5200 && RamRelease.Describe(result).Contains("400 → 5600"), "Purge not reported");

            var already = new FakeMemoryLists { Lists = new MemoryLists(9000, 6000, 10) };
            Require(RamRelease.Run(already, true).Outcome == RamRelease.Outcome.NotNeeded && already.Purges == 0,
                "Purged without need");
            // Without administrator rights Run stops before reading, so the fake counts no reads
            // and no purges.
            var nonAdmin = new FakeMemoryLists { Lists = new MemoryLists(100, 6000, 10) };
            Require(RamRelease.Run(nonAdmin, false).Outcome == RamRelease.Outcome.NeedsAdmin && nonAdmin.Purges == 0
                && nonAdmin.Reads == 0, "Non-admin must not touch memory lists");

            foreach (var result2 in new[] { result, RamRelease.Run(new FakeMemoryLists { Lists = new MemoryLists(9000, 6000, 0) }, true),
                RamRelease.Run(new FakeMemoryLists(), false) })
            {
                // Describe can embed changing figures, so English coverage is checked on the first
                // 12 characters of each text, and every outcome text must be at least that long.
                Require(UiText.Translate(RamRelease.Describe(result2)) != null
                    && UiTranslations.En.Keys.Any(k => k.StartsWith(RamRelease.Describe(result2)[..12])), "Result text without English");
            }
        });
        test("ram_release_reads_memory_list_layout", () =>
        {
            var pages = new byte[256];
            // Thirteen page counts are written as 8-byte values for the 64-bit layout, and below
            // as 4-byte values for the 32-bit layout. With a page size of 1048576 bytes, one page
            // equals one MB.
            var values = new long[] { 100, 156, 50, 0, 0, 10, 20, 30, 40, 50, 60, 70, 80 };
            for (var i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(pages, i * 8);
            }

            var x64 = NativeMemoryListApi.Parse(pages, 8, 1048576);
            // Free is the first two counts added (100 + 156 = 256). Modified is the third count
            // (50). Standby is the last eight counts added (10 + 20 + ... + 80 = 360).
            Require(x64.FreeMb == 256 && x64.StandbyMb == 360 && x64.ModifiedMb == 50, "x64 layout misread");
            var x86 = new byte[256];
            for (var i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes((uint)values[i]).CopyTo(x86, i * 4);
            }

            // The 32-bit buffer must give the same result as the 64-bit one, so the element size
            // is the only layout difference.
            Require(NativeMemoryListApi.Parse(x86, 4, 1048576) == x64, "x86 layout misread");
            // Reading live memory lists needs administrator rights, so the live check runs only
            // when the process has them.
            if (Platform.IsAdmin)
            {
                var live = new NativeMemoryListApi().Read();
                Require(live.FreeMb + live.StandbyMb > 0, "Live memory lists empty");
            }
        });
        test("gaming_check_parses_hardware_query", () =>
        {
            // The input mixes CRLF and LF endings. A MEM line whose size is not a number is
            // skipped, and a GPU line with an empty date field gives a null date.
            var (memory, gpus) = GamingCheck.ParseHardware(
                "MEM|17179869184|6000|4800|34\r\nMEM|bad|1|1|1\nGPU|NVIDIA GeForce RTX 4070|2026-05-01\nGPU|Microsoft Remote Display Adapter|\n");
            // MEM fields are size in bytes, rated speed, configured speed and SMBIOS memory type.
            Require(memory.Count == 1 && memory[0].RatedMts == 6000 && memory[0].ConfiguredMts == 4800 && memory[0].SmbiosType == 34,
                "Memory line not parsed");
            Require(gpus.Count == 2 && gpus[0].Date == new DateTime(2026, 5, 1) && gpus[1].Date == null,
                "GPU lines not parsed");
            // Virtual display adapters are parsed but not counted as gaming GPUs.
            Require(GamingCheck.IsGamingGpu(gpus[0].Name) && !GamingCheck.IsGamingGpu(gpus[1].Name),
                "Virtual adapters must be ignored");
        });
        test("resizable_bar_read_from_nvidia_smi_memory_report", () =>
        {
            // The state comes from comparing the BAR1 aperture with the framebuffer. 16384 MiB
            // covers the 12227 MiB framebuffer, so the state is Enabled, while a 256 MiB aperture
            // reads as Disabled.
            IReadOnlyList<ResizableBar.Gpu> enabled = ResizableBar.Parse(
                "GPU 00000000:01:00.0\r\n    FB Memory Usage\r\n        Total : 12227 MiB\r\n        Reserved : 284 MiB\r\n        Used : 7614 MiB\r\n        Free : 4330 MiB\r\n    BAR1 Memory Usage\r\n        Total : 16384 MiB\r\n        Used : 16355 MiB\r\n        Free : 29 MiB\r\n    Conf Compute Protected Memory Usage\r\n        Total : N/A\r\n");
            Require(enabled.Count == 1 && enabled[0].State == ResizableBar.State.Enabled
                && enabled[0].FramebufferMiB == 12227 && enabled[0].Bar1MiB == 16384, "ReBAR enabled card not recognised");
            IReadOnlyList<ResizableBar.Gpu> disabled = ResizableBar.Parse(
                "GPU 00000000:02:00.0\n    FB Memory Usage\n        Total : 8192 MiB\n    BAR1 Memory Usage\n        Total : 256 MiB\n");
            Require(disabled.Count == 1 && disabled[0].State == ResizableBar.State.Disabled, "ReBAR disabled card not recognised");
            // Two GPUs in one machine are reported separately, not merged.
            IReadOnlyList<ResizableBar.Gpu> both = ResizableBar.Parse(
                "GPU 00000000:01:00.0\r\n    FB Memory Usage\r\n        Total : 12227 MiB\r\n        Reserved : 284 MiB\r\n        Used : 7614 MiB\r\n        Free : 4330 MiB\r\n    BAR1 Memory Usage\r\n        Total : 16384 MiB\r\n        Used : 16355 MiB\r\n        Free : 29 MiB\r\n    Conf Compute Protected Memory Usage\r\n        Total : N/A\r\nGPU 00000000:02:00.0\n    FB Memory Usage\n        Total : 8192 MiB\n    BAR1 Memory Usage\n        Total : 256 MiB\n");
            // Each "GPU" header starts a new entry, so two cards give two entries, each with its
            // own state.
            Require(both.Count == 2 && both[0].State == ResizableBar.State.Enabled && both[1].State == ResizableBar.State.Disabled,
                "Two GPUs were not read separately");
            // Unreadable output must never look like a known state.
            Require(ResizableBar.Parse("brak danych").Count == 0 && ResizableBar.Describe("").Contains("nie podał"),
                "Empty report should not invent a state");
            // For a card whose resizable BAR is off, the description must point to the firmware
            // setting.
            Require(ResizableBar.Describe("GPU 00000000:02:00.0\n    FB Memory Usage\n        Total : 8192 MiB\n    BAR1 Memory Usage\n        Total : 256 MiB\n").Contains("BIOS/UEFI"),
                "Disabled ReBAR should explain where to enable it");
        });
        test("tweak_catalog_describes_every_option_and_matches_the_real_plan", () =>
        {
            // 1. Every option in the wizard must say what it changes and what could go wrong with it.
            var unexplained = WizardCatalog.Options.Where(o => !TweakCatalog.Options.ContainsKey(o.Id)).Select(o => o.Id).ToList();
            // Every wizard option needs a catalog entry, and every catalog entry needs a wizard
            // option, so neither list can drift from the other.
            Require(unexplained.Count == 0, "Options without risk info: " + string.Join(", ", unexplained));
            var orphaned = TweakCatalog.Options.Keys.Where(k => WizardCatalog.Options.All(o => o.Id != k)).ToList();
            Require(orphaned.Count == 0, "Risk info for unknown options: " + string.Join(", ", orphaned));

            // 2. The catalog must match the plan the wizard really builds: no restart or administrator
            //    surprises, no forgotten registry keys. Placeholder steps are cheap; nothing is applied here.
            var plan = Guid.NewGuid();
            // Mismatches are collected rather than failing at the first one, so a single run
            // reports every wrong catalog entry.
            var mismatches = new List<string>();
            var scratch = Path.Combine(directory, "tweak-catalog-" + Guid.NewGuid().ToString("N"));
            // The manager's own target factory always throws, while targets for the plan come from
            // the context's ProbeTarget. A plan that reaches the real factory therefore fails with
            // a clear "plan failed" message.
            var manager = new ChangeManager(new ChangeStore(scratch), static () => true, static _ => throw new InvalidOperationException());
            // Session options and two options whose plans depend on the machine are skipped. Every
            // other option is previewed alone in a fresh WizardSettings.
            foreach (var option in WizardCatalog.Options.Where(o => !o.Session && o.Id != "cleanup-temp" && o.Id != "gpu-performance"))
            {
                var settings = new WizardSettings();
                var selection = settings.Module(option.Module);
                selection.Selected.Add(option.Id);
                selection.PowerPlan = plan;
                // The context offers one fake power plan with the same GUID the selection uses, so
                // plan-based options always find their plan. ProbeTarget wraps the real platform
                // target so its kind, id and notes match the real ones without writing anything.
                WizardExecutionContext context = new(scratch)
                {
                    Plans = () => [new PowerPlan { Id = plan, Name = "probe" }],
                    Target = (kind, id) => new ProbeTarget(Platform.TargetFor(new ChangeRecord { Kind = kind, Target = id }), plan)
                };
                IReadOnlyList<PlannedChange> steps;
                try
                {
                    steps = WizardProfileService.Preview(manager, settings, option.Module, context);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // Any failure other than running out of memory is recorded against the option,
                    // and the loop moves on to the next one.
                    mismatches.Add(option.Id + ": plan failed: " + exception.Message);
                    continue;
                }

                if (steps.Count == 0)
                {
                    mismatches.Add(option.Id + ": empty plan");
                    continue;
                }

                var info = TweakCatalog.Get(option.Id);
                var admin = steps.Any(s => s.Target.RequiresAdmin);
                // The restart notes of all steps are joined and lower-cased. The phrase with "bez"
                // is removed first because it contains the word "restart" and would otherwise
                // count as a reboot. Reboot phrases win over sign-out phrases, and no match means
                // no restart.
                var notes = string.Join(" | ", steps.Select(s => s.RestartNote)).ToLowerInvariant().Replace("bez restartu", "");
                var restart = notes.Contains("restart") || notes.Contains("ponowne uruchomienie") || notes.Contains("uruchom ponownie")
                    ? TweakRestart.Reboot
                    : notes.Contains("przelog") ? TweakRestart.SignOut : TweakRestart.None;
                // The catalog's administrator flag must equal whether any planned step needs
                // administrator rights.
                if (admin != info.Admin)
                {
                    mismatches.Add($"{option.Id}: admin {info.Admin} in catalog, plan says {admin}");
                }

                // Every planned step must fall under some catalog target prefix.
                foreach (var step in steps.Where(s => !info.Covers(s.Target.Kind, s.Target.Target)))
                {
                    mismatches.Add($"{option.Id}: target {step.Target.Kind}/{step.Target.Target} missing in catalog");
                }

                // The other direction: a one-prefix TweakInfo is built for each catalog prefix,
                // and some planned step must match it, so a stale prefix is reported.
                foreach (var prefix in info.Targets.Where(p => !steps.Any(s => new TweakInfo("x", TweakRisk.Low, false, TweakRestart.None, false, [p]).Covers(s.Target.Kind, s.Target.Target))))
                {
                    mismatches.Add($"{option.Id}: catalog target {prefix} not in plan");
                }

                if (restart != info.Restart)
                {
                    mismatches.Add($"{option.Id}: restart {info.Restart} in catalog, plan notes say {restart} ({notes})");
                }
            }

            Require(mismatches.Count == 0, string.Join("\n", mismatches));

            // 3. Every shown txt phrase needs an English text when the language is switched.
            foreach (var info in TweakCatalog.Options.Values)
            {
                foreach (var line in info.Labels)
                {
                    // Each label a catalog entry shows must exist as a key in the English table.
                    Require(UiTranslations.En.ContainsKey(line), "Label without English: " + line);
                }
            }

            Require(UiTranslations.En.ContainsKey("Zmienia proces gry. Gry z ochroną anti-cheat (np. Vanguard, EAC, BattlEye) mogą odmówić dostępu; wtedy zmiana nie zostanie zastosowana."), "Anti-cheat note without English");
        });
        test("update_manifest_is_signed_https_only_and_rejects_tampering", () =>
        {
            // Each Keys call makes a new key pair, so the second public key belongs to an
            // unrelated signer.
            var (privateKey, publicKey) = FakeUpdateServer.Keys();
            var foreignKey = FakeUpdateServer.Keys().publicKey;
            var manifest = new UpdateManifest("1.2.3", new DateTime(2026, 11, 1, 0, 0, 0, DateTimeKind.Utc),
                "https://example.invalid/OptiControl-1.2.3-x64.msi", new string('A', 64), "Poprawki",
                [new DisabledOption("core-parking", "Psuje usypianie na 26100", 26100, 26199)]);
            // Sign produces a token starting with "OCU1-" whose body comes before the first dot.
            // Verify returns the manifest only when the signature matches the given public key,
            // and null otherwise.
            var token = UpdateManifestCodec.Sign(privateKey, manifest);
            var verified = UpdateManifestCodec.Verify(token, publicKey, out _);
            Require(verified != null && verified.Version == "1.2.3" && verified.Disabled.Single().Id == "core-parking",
                "Round trip failed");
            Require(UpdateManifestCodec.Verify(token, foreignKey, out _) == null, "Foreign key accepted");
            var body = token["OCU1-".Length..].Split('.')[0];
            // Replacing the last four characters of the body keeps the token's shape but changes
            // the signed bytes, so verification must fail. Bodies of ten characters or fewer are
            // left unchanged.
            var tampered = token.Replace(body, body.Length > 10 ? body[..^4] + "AAAA" : body);
            Require(UpdateManifestCodec.Verify(tampered, publicKey, out _) == null, "Tampered manifest accepted");
            // Signing refuses a plain HTTP installer address and a SHA-256 value that is not 64
            // characters long.
            MustFail(() => UpdateManifestCodec.Sign(privateKey, manifest with { MsiUrl = "http://example.invalid/x.msi" }));
            MustFail(() => UpdateManifestCodec.Sign(privateKey, manifest with { Sha256 = "123" }));
            var window = manifest.Disabled.Single();
            // Applies covers the build range with both ends included: 26100 and 26199 match, while
            // 26200 and an older build do not.
            Require(window.Applies(26100) && window.Applies(26199) && !window.Applies(26200) && !window.Applies(22631),
                "Build range wrong");
            // && binds tighter than ||, so an unconfigured channel passes, and a configured one
            // needs an HTTPS address and a non-empty key.
            Require(!UpdateConfig.Configured || UpdateConfig.ManifestUrl?.StartsWith("https://") == true
                && UpdateConfig.PublicKey?.Length > 0, "Configured channel must be HTTPS with a key");
        });
        test("update_client_checks_stores_switches_ignores_replays_and_verifies_the_installer", () =>
        {
            var (privateKey, publicKey) = FakeUpdateServer.Keys();
            var directory2 = Path.Combine(directory, "updates-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory2);
            var msi = new byte[] { 1, 2, 3, 4, 5 };
            var server = new FakeUpdateServer { Msi = msi };
            var first = new UpdateManifest("9.0.0", new DateTime(2026, 11, 10, 0, 0, 0, DateTimeKind.Utc),
                "https://updates.invalid/OptiControl-9.0.0-x64.msi", FakeUpdateServer.Sha(msi), "Nowości",
                [new DisabledOption("core-parking", "Test", null, null)]);
            server.Manifest = UpdateManifestCodec.Sign(privateKey, first);
            // The client gets a fake HTTP handler, the channel address, the public key, its data
            // folder and the current version of the program.
            var client = new UpdateClient(new HttpClient(server), "https://updates.invalid/update.oc1", publicKey,
                directory2, new Version(0, 7, 0));
            // Available: both files are stored.
            var check = client.CheckAsync().GetAwaiter().GetResult();
            Require(check.State == UpdateState.Available && check.Manifest!.Version == "9.0.0", "Newer version not offered: " + check.Message);
            Require(RemoteSwitches.Load(directory2, publicKey).Disabled("core-parking") == "Test"
                && RemoteSwitches.Load(directory2, publicKey).Disabled("game-mode") == null, "Remote switch not stored");
            // Locally edited file fails verification.
            File.AppendAllText(Path.Combine(directory2, "remote-switches.oc1"), "x");
            Require(RemoteSwitches.Load(directory2, publicKey).Disabled("core-parking") == null, "Edited switch file must not be trusted");
            // Replay of an older manifest than the one stored.
            server.Manifest = UpdateManifestCodec.Sign(privateKey, first with { PublishedUtc = first.PublishedUtc.AddDays(-5) });
            Require(client.CheckAsync().GetAwaiter().GetResult().State == UpdateState.Failed, "Replayed older manifest accepted");
            // Same or older version offered.
            server.Manifest = UpdateManifestCodec.Sign(privateKey, first with { Version = "0.7.0", PublishedUtc = first.PublishedUtc.AddDays(1) });
            Require(client.CheckAsync().GetAwaiter().GetResult().State == UpdateState.UpToDate, "Same version offered as update");
            // A plain HTTP channel is refused.
            Require(new UpdateClient(new HttpClient(server), "http://updates.invalid/update.oc1", publicKey, directory2,
                new Version(0, 7, 0)).CheckAsync().GetAwaiter().GetResult().State == UpdateState.Failed, "Plain HTTP channel accepted");
            // The installer is fetched, verified and saved.
            var incoming = Path.Combine(directory2, "download");
            // The download is checked against the manifest's SHA-256 before it is kept. A
            // mismatching file raises InvalidDataException, and no .msi may remain in the folder
            // afterwards.
            var downloaded = client.DownloadAsync(first, incoming).GetAwaiter().GetResult();
            Require(File.ReadAllBytes(downloaded).SequenceEqual(msi), "Installer not saved");
            // A mismatching installer is deleted.
            server.Msi = new byte[] { 9, 9, 9 };
            try
            {
                client.DownloadAsync(first, incoming).GetAwaiter().GetResult();
                // This exception type differs from the one caught below, so if the download
                // wrongly succeeds it escapes and fails the test.
                throw new InvalidOperationException("Mismatched installer accepted");
            }
            catch (InvalidDataException)
            {
            }
            Require(!Directory.GetFiles(incoming, "*.msi").Any(), "Mismatched installer left on disk");
            // Loading from a folder that does not exist gives an empty switch set.
            var switches = RemoteSwitches.Load(Path.Combine(directory2, "none"), publicKey);
            // A switch set built directly for the running Windows build disables "game-mode" with
            // a reason. The preview below must refuse to plan that option.
            var stored = new RemoteSwitches([new DisabledOption("game-mode", "Zepsute w tej wersji Windows", null, null)], Environment.OSVersion.Version.Build);
            var switchJournal = new ChangeStore(Path.Combine(directory2, "journal"));
            var switchManager = new ChangeManager(switchJournal, static () => true, static _ => throw new InvalidOperationException());
            var plan = new WizardSettings();
            plan.Module("basic").Selected.Add("game-mode");
            WizardExecutionContext context = new(switchJournal.DirectoryPath)
            {
                Remote = stored,
                Target = (kind, target) => new ProbeTarget(Platform.TargetFor(new ChangeRecord { Kind = kind, Target = target }), Guid.NewGuid())
            };
            try
            {
                WizardProfileService.Preview(switchManager, plan, "basic", context);
                // IOException is not caught by the handler below, so a preview that does not
                // refuse fails the test instead of passing silently.
                throw new IOException("Disabled option planned");
            }
            catch (InvalidOperationException exception)
            {
                Require(exception.Message.Contains("Zepsute w tej wersji Windows"), "Reason missing: " + exception.Message);
            }

            // The advice screen must not offer a fix for a disabled setting.
            var disabledAdvice = new GamingCheck.Item[]
            {
                new("game-mode", GamingCheck.Verdict.Improve, "Tryb gry", "Wyłączony.", "basic-opt", "game-mode")
            };
            // WithoutDisabled keeps the advice item but removes its fix option and puts the
            // switch's reason into the detail. With no switches, the item stays as it was.
            var filtered = GamingCheck.WithoutDisabled(disabledAdvice, stored);
            Require(filtered.Single().OptionId == null && filtered.Single().Detail.Contains("Zepsute"),
                "Recommended fix not removed");
            Require(GamingCheck.WithoutDisabled(disabledAdvice, RemoteSwitches.None).Single().OptionId == "game-mode"
                && switches.Disabled("game-mode") == null, "No switches must change nothing");
        });
        test("crash_log_and_support_bundle_stay_local_and_leave_out_private_data", () =>
        {
            var directory2 = Path.Combine(directory, "support-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory2);
            // The crash log folder is static state, so it is saved here and restored in the
            // finally block.
            var crashDirectory = CrashLog.Directory;
            try
            {
                CrashLog.Initialize(directory2);
                // A message that embeds private paths, as a real Windows exception can.
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string file;
                try
                {
                    // The message embeds the user profile path and the machine name, as a real
                    // Windows exception can.
                    throw new IOException("Cannot open " + Path.Combine(profile, "Documents", "x.txt") + " on " + Environment.MachineName);
                }
                catch (IOException exception)
                {
                    file = CrashLog.Write(exception, "test") ?? throw new InvalidOperationException("Crash log not written");
                }

                var content = File.ReadAllText(file);
                // The profile path must be replaced by %USERPROFILE%. The log must still name its
                // source and the program.
                Require(content.Contains("%USERPROFILE%") && !content.Contains(profile, StringComparison.OrdinalIgnoreCase)
                    && content.Contains("Source: test") && content.Contains("OptiControl "),
                    "Crash log not redacted or incomplete");
                // Very short machine names may appear inside unrelated text, so the leak check
                // runs only for names of three characters or more.
                if (Environment.MachineName.Length >= 3)
                {
                    Require(!content.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase), "Computer name left in crash log");
                }

                // One log already exists and 23 more are written, 24 in total, and pruning must
                // keep 20. The short pause keeps successive logs from being created at the same
                // instant.
                for (var i = 0; i < 23; i++)
                {
                    Thread.Sleep(2);
                    CrashLog.Write(new Exception("x" + i), "prune");
                }

                Require(Directory.GetFiles(Path.Combine(directory2, "Logs"), "crash-*.txt").Length == 20,
                    "Old crash logs not pruned");
                // Redact also hides paths of other user profiles, replacing the user folder name
                // with <user>.
                Require(CrashLog.Redact("C:\\Users\\Someone Else\\AppData\\x") == "C:\\Users\\<user>\\AppData\\x",
                    "Foreign user path not redacted");

                // Bundle: only the diagnostic files the program can produce, nothing personal or heavy.
                File.WriteAllText(Path.Combine(directory2, "changes.json"), "[{\"Target\":\"" + profile.Replace("\\", "\\\\") + "\"}]");
                File.WriteAllText(Path.Combine(directory2, "license.key"), "OC1-secret");
                Directory.CreateDirectory(Path.Combine(directory2, "WebView2Cache", "Default"));
                File.WriteAllText(Path.Combine(directory2, "WebView2Cache", "Default", "Cookies"), "secret");
                Directory.CreateDirectory(Path.Combine(directory2, "power-plans"));
                File.WriteAllText(Path.Combine(directory2, "power-plans", "a.pow"), "x");
                var entries = SupportBundle.Collect(directory2);
                // The bundle holds a system summary, the history and 10 of the 20 crash logs.
                Require(entries.Any(e => e.Name == "system.txt" && e.Content.Contains("OptiControl "))
                    && entries.Any(e => e.Name == "data/changes.json") && entries.Count(e => e.Name.StartsWith("logs/")) == 10,
                    "Bundle misses expected files");
                Require(!entries.Any(e => e.Name.Contains("license") || e.Name.Contains("Cookies")
                    || e.Name.EndsWith(".pow") || e.Content.Contains("OC1-secret")), "Bundle contains private data");
                // The history must not keep the profile path in its JSON-escaped form. The check
                // is skipped only when the profile path does not contain the user name, since then
                // nothing personal is left to hide.
                Require(!entries.Single(e => e.Name == "data/changes.json").Content.Contains(
                        profile.Replace("\\", "\\\\"), StringComparison.OrdinalIgnoreCase)
                    || !profile.Contains(Environment.UserName, StringComparison.OrdinalIgnoreCase), "History in bundle keeps the user name");
                var zip = Path.Combine(directory2, "bundle.zip");
                SupportBundle.Write(zip, entries);
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                {
                    // The ZIP entries must equal the preview entries in name and order, so what
                    // the user saw is exactly what gets written.
                    Require(archive.Entries.Select(e => e.FullName).SequenceEqual(entries.Select(e => e.Name)),
                        "ZIP content differs from the preview");
                }

                Require(SupportBundle.Describe(entries).Contains("system.txt") && UiTranslations.En.Keys.Any(
                    k => SupportBundle.Describe(entries).StartsWith(k)), "Preview text wrong");
            }
            finally
            {
                if (crashDirectory is not null)
                {
                    // Initialize takes the data folder, so the parent of the saved log folder is
                    // passed to return to the earlier setup.
                    CrashLog.Initialize(Path.GetDirectoryName(crashDirectory));
                }
            }
        });
        test("onboarding_choices_persist_and_safe_mode_ticks_only_low_risk", () =>
        {
            var directory2 = Path.Combine(directory, "onboarding-" + Guid.NewGuid().ToString("N"));
            // First start: must ask, default to safe and send nothing.
            var first = OnboardingSettings.Load(directory2);
            Require(first.Pending && first.Caution == CautionLevel.Safe && !first.ErrorReports
                && !first.ErrorReportsAllowed, "New install must ask once, default to safe and send no reports");
            // Consent is only a choice the user makes while a decision still exists.
            var answered = new OnboardingSettings { Version = 2 };
            Require(!answered.ErrorReportsAllowed, "Reports without an explicit yes");
            answered.SetErrorReports(true);
            answered.Save(directory2);
            Require(OnboardingSettings.Load(directory2).ErrorReportsAllowed, "Consent not saved");
            // An answer from the old welcome screen carried no decision: consent must not survive it.
            File.WriteAllText(Path.Combine(directory2, "onboarding.json"), "{\"Version\":1,\"Caution\":0,\"ErrorReports\":true}");
            Require(OnboardingSettings.Load(directory2).Pending && !OnboardingSettings.Load(directory2).ErrorReportsAllowed,
                "An older welcome or a value without a decision is not consent");
            answered.SetErrorReports(false);
            // Withdrawing consent still records a decision time, so a withdrawal is not mistaken
            // for a question never asked.
            Require(!answered.ErrorReportsAllowed && answered.ErrorReportsDecidedUtc != null, "Withdrawing consent not recorded");
            File.Delete(Path.Combine(directory2, "onboarding.json"));
            var settings = OnboardingSettings.Load(directory2);
            // At the safe level only low-risk options are preselected. An option the catalog does
            // not know is preselected as well.
            Require(settings.PreSelect("game-mode") && !settings.PreSelect("core-parking")
                && !settings.PreSelect("cpu-affinity") && settings.PreSelect("unknown-option"), "Safe mode must tick only low risk");
            settings.Caution = CautionLevel.Standard;
            settings.Version = 2;
            settings.Save(directory2);
            var reloaded = OnboardingSettings.Load(directory2);
            // Standard caution also preselects core parking, and the saved choices survive a
            // reload.
            Require(!reloaded.Pending && reloaded.Caution == CautionLevel.Standard && reloaded.PreSelect("core-parking"),
                "Choices not saved");
            // Damaged and out-of-range files never break the program.
            File.WriteAllText(Path.Combine(directory2, "onboarding.json"), "{ broken");
            Require(OnboardingSettings.Load(directory2).Pending, "Damaged file must fall back to asking again with safe defaults");
            File.WriteAllText(Path.Combine(directory2, "onboarding.json"), "{\"Version\":1,\"Caution\":7}");
            // An out-of-range caution value falls back to the safe level.
            Require(OnboardingSettings.Load(directory2).Caution == CautionLevel.Safe, "Unknown caution must fall back to safe");
            // The topology line for the PC setup.
            var topology = CpuTopology.Classify("AMD Ryzen 9 7950X3D", Enumerable.Range(0, 16)
                .Select(i => new CpuTopology.Core(0, [i])).ToArray(),
                [new CpuTopology.L3Cache(96L << 20, [.. Enumerable.Range(0, 8)]), new CpuTopology.L3Cache(32L << 20, [.. Enumerable.Range(8, 8)])]);
            // The parts of the PC line are joined with " · ", and each part, including those of
            // the unknown-PC line, must have an English text.
            var pcLine = OnboardingSettings.DescribePc(false, topology, true);
            Require(pcLine.StartsWith("Laptop") && pcLine.Contains("3D V-Cache") && pcLine.EndsWith("tryb administratora"),
                "PC line wrong: " + pcLine);
            foreach (var part in pcLine.Split(" · ").Concat(OnboardingSettings.DescribePc(null, CpuTopology.Unknown, false).Split(" · ")))
            {
                Require(UiTranslations.En.ContainsKey(part), "PC line part without English: " + part);
            }
        });
        test("history_names_the_same_source_of_a_setting_on_every_screen", () =>
        {
            // 1. Every owner that a screen writes has a phrase.
            foreach (var owner in new[] { "", "wizard:basic", "wizard:pro", "wizard:pro:session:42:100", "wizard:peripherals",
                "wizard:gamer", "wizard:startup", "power-ultimate", "power-duplicates", "graphics:cs2", "game-manual:1:2", "something-new" })
            {
                var phrase = ChangeOwners.Describe(owner);
                Require(phrase.Length > 0 && UiTranslations.En.ContainsKey(phrase), "Owner without English: " + owner + " -> " + phrase);
            }

            Require(ChangeOwners.Describe("wizard:basic") == "profil Podstawowy" && ChangeOwners.Describe("") == "ręcznie (Historia)"
                && ChangeOwners.Describe("wizard:pro:session:1:2").StartsWith("sesja gry"), "Owner names wrong");
            // 2. Two kinds of record: other operations' records are reported, own ones are not.
            var records = new List<ChangeRecord>
            {
                new() { Kind = "user-setting", Target = "game-mode", Status = ChangeStatus.Applied, OperationOwner = "" },
                new() { Kind = "power-timeout", Target = Guid.NewGuid() + ":core-parking", Status = ChangeStatus.Applied, OperationOwner = "wizard:basic" },
                new() { Kind = "machine-setting", Target = "hags", Status = ChangeStatus.Restored, OperationOwner = "" }
            };
            // A record is reported as held elsewhere when it is still applied, matches the option
            // and belongs to a different owner. A manual record with an empty owner counts as
            // another owner, while the profile's own record does not.
            Require(WizardReadiness.HeldElsewhere("basic", "game-mode", records)?.OperationOwner == "",
                "Manual switch must be reported to the profile");
            Require(WizardReadiness.HeldElsewhere("basic", "core-parking", records) == null, "Own profile record is not 'elsewhere'");
            // Records for options outside the plan never match, and a restored record holds
            // nothing.
            Require(WizardReadiness.HeldElsewhere("peripherals", "mouse-usb", records) == null
                && WizardReadiness.HeldElsewhere("basic", "usb-suspend", records) == null, "Other plan settings must not match");
            Require(WizardReadiness.HeldElsewhere("pro", "core-parking", records)?.OperationOwner == "wizard:basic",
                "Another profile's record must be reported");
            Require(WizardReadiness.HeldElsewhere("basic", "hags", records) == null, "Closed records hold nothing");
            // 3. The status line reads the same source.
            Require(UiText.Translate(ChangeOwners.ChangedBy(records[1])) != null && ChangeOwners.ChangedBy(records[1]) == "Zmienione przez: profil Podstawowy",
                "Status line wrong");
            // 4. A conflict message from the journal names the source.
            var conflictJournal = new ChangeStore(Path.Combine(directory, "owner-conflict-" + Guid.NewGuid().ToString("N")));
            var conflictTarget = new ProbeOwnerTarget();
            var conflictManager = new ChangeManager(conflictJournal, static () => false, _ => conflictTarget);
            // The first apply is owned by the peripherals profile. A manual apply of another value
            // to the same target must then throw, naming that owner.
            conflictManager.Apply(conflictTarget, "2", null, null, null, "wizard:peripherals");
            try
            {
                conflictManager.Apply(conflictTarget, "3", null, null, null, "");
                // Even if this line runs, the handler below catches it and the message check
                // fails, so a missing conflict cannot pass.
                throw new InvalidOperationException("expected conflict");
            }
            catch (InvalidOperationException exception)
            {
                Require(exception.Message.Contains("Zmienione przez: profil Peryferia"),
                    "Conflict message lacks the source: " + exception.Message);
            }
        });
        test("cpu_topology_recognises_hybrid_and_two_ccd_x3d_layouts", () =>
        {
            // Two CCDs of eight cores with SMT; only the first one carries the large V-Cache L3.
            var cores = Enumerable.Range(0, 16).Select(i => new CpuTopology.Core(0, [i * 2, i * 2 + 1])).ToArray();
            var caches = new[]
            {
                new CpuTopology.L3Cache(96L << 20, [.. Enumerable.Range(0, 16)]),
                new CpuTopology.L3Cache(32L << 20, [.. Enumerable.Range(16, 16)])
            };
            var x3d = CpuTopology.Classify("AMD Ryzen 9 7950X3D 16-Core Processor", cores, caches);
            // Ranges collapses consecutive numbers with an en dash. The advice names the preferred
            // side of the larger cache.
            Require(x3d.Layout == CpuLayout.AmdDualCcdX3D && x3d.LogicalProcessors == 32
                && CpuTopology.Ranges(x3d.PreferredCpus) == "0–15" && x3d.AffinityAdvice.Contains("CPU 0–15"), "Two-CCD X3D not recognised");
            // A single CCD with V-Cache has no side to pick.
            var single = CpuTopology.Classify("AMD Ryzen 7 9800X3D 8-Core Processor",
                Enumerable.Range(0, 8).Select(i => new CpuTopology.Core(0, [i * 2, i * 2 + 1])).ToArray(),
                [new CpuTopology.L3Cache(96L << 20, [.. Enumerable.Range(0, 16)])]);
            // With a single cache there is no side to choose, so the layout is Uniform and the
            // advice is empty.
            Require(single.Layout == CpuLayout.Uniform && single.AffinityAdvice == "", "Single-CCD X3D needs no special advice");
            // Two CCDs without V-Cache (Ryzen 9 7950X) must stay uniform.
            Require(CpuTopology.Classify("AMD Ryzen 9 7950X 16-Core Processor", cores,
                    [new CpuTopology.L3Cache(32L << 20, [.. Enumerable.Range(0, 16)]), new CpuTopology.L3Cache(32L << 20, [.. Enumerable.Range(16, 16)])]).Layout
                == CpuLayout.Uniform, "Equal CCDs are not X3D");
            // Intel hybrid: 8 P-cores with two threads each and 16 E-cores.
            var hybrid = CpuTopology.Classify("13th Gen Intel(R) Core(TM) i9-13900K",
                Enumerable.Range(0, 8).Select(i => new CpuTopology.Core(1, [i * 2, i * 2 + 1]))
                    .Concat(Enumerable.Range(16, 16).Select(i => new CpuTopology.Core(0, [i]))).ToArray(),
                [new CpuTopology.L3Cache(36L << 20, [.. Enumerable.Range(0, 32)])]);
            Require(hybrid.Layout == CpuLayout.IntelHybrid && CpuTopology.Ranges(hybrid.PreferredCpus) == "0–15"
                && hybrid.AffinityAdvice.Contains("rdzenie P"), "Intel P-cores not found");
            // No information must say so rather than invent a layout.
            Require(CpuTopology.Classify(null, [], []).Layout == CpuLayout.Unknown, "Empty data must stay unknown");
            // Runs of consecutive CPUs collapse to start–end, even runs of two as in 7–8, while
            // single CPUs stay as they are.
            Require(CpuTopology.Ranges([0, 1, 2, 5, 7, 8]) == "0–2, 5, 7–8", "Ranges wrong");
            // Advice texts must exist in English; the real machine must not contradict Windows.
            foreach (var topology in new[] { x3d, hybrid })
            {
                // Advice texts embed CPU ranges, so only their first 30 characters are checked
                // against English keys.
                Require(UiTranslations.En.Keys.Any(k => k.StartsWith(topology.AffinityAdvice[..30])), "Advice without English text");
            }

            var live = CpuTopology.Current();
            // The live topology may be unknown, but when it is known it must count the same
            // logical processors as Windows.
            Require(live.Layout == CpuLayout.Unknown || live.LogicalProcessors == Environment.ProcessorCount,
                "Live topology disagrees with Windows: " + live.LogicalProcessors + " vs " + Environment.ProcessorCount);
        });
        test("cpu_topology_parses_windows_records", () =>
        {
            // One P-core (2 threads), one L3 cache in group 1 — the group changes the CPU numbers.
            var core = Relation(0, 48, r =>
            {
                r[9] = 1; // EfficiencyClass
                BitConverter.GetBytes((ushort)1).CopyTo(r, 30);
                BitConverter.GetBytes(0b11UL).CopyTo(r, 32);
            });
            var cache = Relation(2, 56, r =>
            {
                // The first cache record is level 2 and must be skipped, since only L3 records are
                // collected.
                r[8] = 2; // L2, ignored
                BitConverter.GetBytes(1 << 20).CopyTo(r, 12);
                BitConverter.GetBytes(0b11UL).CopyTo(r, 40);
            });
            var cache2 = Relation(2, 56, r =>
            {
                // The second cache record is level 3 in processor group 1 with mask bits 4 to 7.
                // Group 1 adds 64, so the expected CPUs are 68 to 71.
                r[8] = 3;
                BitConverter.GetBytes(32 << 20).CopyTo(r, 12);
                BitConverter.GetBytes((ushort)1).CopyTo(r, 38);
                BitConverter.GetBytes(0xF0UL).CopyTo(r, 40);
                BitConverter.GetBytes((ushort)1).CopyTo(r, 48);
            });
            // Three stray bytes after the last record are shorter than any record header, so
            // parsing must stop there without reading past the end.
            var stream = core.Concat(cache).Concat(cache2).Concat<byte>([1, 2, 3]).ToArray(); // records never overrun
            var (cores, caches) = CpuTopology.Parse(stream);
            Require(cores.Count == 1 && cores[0].EfficiencyClass == 1 && cores[0].Cpus.SequenceEqual(new[] { 0, 1 }),
                "Core record misread");
            Require(caches.Count == 1 && caches[0].Bytes == 32 << 20 && caches[0].Cpus.SequenceEqual(new[] { 68, 69, 70, 71 }),
                "L3 record misread (group 1 = CPU 64+)");
        });
        test("gaming_check_follows_amd_x3d_advice_and_never_offers_unparking", () =>
        {
            // The X3D layout is built as in the topology test: 16 two-thread cores with the large
            // cache on the first 16 CPUs.
            var x3d = CpuTopology.Classify("AMD Ryzen 9 9950X3D",
                Enumerable.Range(0, 16).Select(i => new CpuTopology.Core(0, [i * 2, i * 2 + 1])).ToArray(),
                [new CpuTopology.L3Cache(96L << 20, [.. Enumerable.Range(0, 16)]), new CpuTopology.L3Cache(32L << 20, [.. Enumerable.Range(16, 16)])]);
            // On High performance an X3D part is told to switch to Balanced by hand.
            var onHighPerformance = GamingCheck.Run(new FakeCheckSource
            {
                Plan = (GamingCheck.HighPerformance, "Wysoka wydajność"),
                Topo = x3d,
                PlanValues = { ["core-parking"] = new TimeoutState { AcSeconds = 100, DcSeconds = 100 } }
            });
            // On High performance an X3D part gets an Improve item that points to the power page
            // without a fix option, so the user switches plans by hand.
            var power = onHighPerformance.Single(i => i.Id == "power-plan");
            Require(power.Verdict == GamingCheck.Verdict.Improve && power.OptionId == null && power.Page == "power",
                "X3D on High performance must be told to use Balanced by hand");
            var parking = onHighPerformance.Single(i => i.Id == "core-parking");
            // In this item the core-parking value 100 reads as parking off. That is reported as
            // Info with no fix, because the X3D advice below wants parking on.
            Require(parking.Verdict == GamingCheck.Verdict.Info && parking.OptionId == null, "X3D with parking off is not a fixable item");
            // Parking on X3D is the desired state, so it is good here.
            var x3dBalanced = GamingCheck.Run(new FakeCheckSource
            {
                Plan = (new Guid("381b4222-f694-41f0-9685-ff5bb260df2e"), "Zrównoważony"),
                Topo = x3d,
                PlanValues = { ["core-parking"] = new TimeoutState { AcSeconds = 10, DcSeconds = 10 } }
            });
            // Balanced with a parking value of 10 is the wanted state for X3D, so both items are
            // Good.
            Require(x3dBalanced.Single(i => i.Id == "power-plan").Verdict == GamingCheck.Verdict.Good
                && x3dBalanced.Single(i => i.Id == "core-parking").Verdict == GamingCheck.Verdict.Good, "X3D with Balanced and parking must be good");
            // Fix-all must never push X3D onto High performance or unpark its cores.
            Require(!x3dBalanced.Any(i => i.OptionId is "power" or "core-parking")
                && !onHighPerformance.Any(i => i.OptionId is "power" or "core-parking"), "Fix all must never offer High performance or unparking on X3D");
        });
        test("gaming_check_reports_good_improve_and_info_without_writing", () =>
        {
            // A well-configured machine: High performance, a BAR1 aperture equal to the
            // framebuffer, game mode on, the global graphics pairs set, two modules at their rated
            // speed, a recent driver, a monitor at its maximum refresh rate and the listed machine
            // values.
            var source = new FakeCheckSource
            {
                Plan = (GamingCheck.HighPerformance, "Wysoka wydajność"),
                Nvidia = "GPU 1\nFB Memory Usage\nTotal : 8192 MiB\nBAR1 Memory Usage\nTotal : 8192 MiB\n",
                UserValues =
                {
                    [(@"Software\Microsoft\GameBar", "AutoGameModeEnabled")] = RegistryState.Dword(1),
                    [(@"Software\Microsoft\DirectX\UserGpuPreferences", "DirectXUserGlobalSettings")] = RegistryState.String("SwapEffectUpgradeEnable=1;VRROptimizeEnable=1;"),
                    [(@"Control Panel\Mouse", "MouseSpeed")] = RegistryState.String("0")
                },
                Hw = new GamingCheck.HardwareInfo(
                    [new GamingCheck.MemoryModule(17179869184, 6000, 6000, 34), new GamingCheck.MemoryModule(17179869184, 6000, 6000, 34)],
                    [new GamingCheck.GpuDriver("NVIDIA GeForce RTX 4070", new DateTime(2026, 11, 10).AddDays(-30))],
                    "C:", 429496729600, 1073741824000, new DateTime(2026, 11, 10)),
                Rates = { ("Monitor A", 144, 144) },
                MachineValues =
                {
                    [(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode")] = RegistryState.Dword(2),
                    [(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex")] = RegistryState.Dword(unchecked((int)0xFFFFFFFF))
                },
                PlanValues = { ["core-parking"] = new TimeoutState { AcSeconds = 100, DcSeconds = 10 } }
            };
            var all = GamingCheck.Run(source);
            // The check always returns 20 items. All of them are Good except memory integrity,
            // which stays Info whatever its state.
            Require(all.Count == 20 && all.Where(i => i.Id != "memory-integrity").All(i => i.Verdict == GamingCheck.Verdict.Good),
                "Well configured PC should report only good items: " + string.Join(", ", all.Where(i => i.Verdict != GamingCheck.Verdict.Good).Select(i => i.Id)));
            Require(all.Single(i => i.Id == "memory-integrity").Verdict == GamingCheck.Verdict.Info, "Security must stay informational");
            // Misconfigured equivalent.
            var broken = new FakeCheckSource
            {
                Plan = (Guid.NewGuid(), "Zrównoważony"),
                Nvidia = "GPU 1\nFB Memory Usage\nTotal : 8192 MiB\nBAR1 Memory Usage\nTotal : 256 MiB\n",
                UserValues =
                {
                    [(@"Software\Microsoft\GameBar", "AutoGameModeEnabled")] = RegistryState.Dword(0),
                    [(@"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled")] = RegistryState.Dword(1),
                    [(@"Control Panel\Mouse", "MouseSpeed")] = RegistryState.String("1")
                },
                Rates = { ("Monitor A", 60, 144), ("Monitor B", 75, 75) },
                MachineValues =
                {
                    [(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode")] = RegistryState.Dword(1)
                },
                Battery = true,
                MachineKeys = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired" },
                Plans = { new PowerPlan { Id = Guid.NewGuid(), Name = "Najwyższa wydajność" }, new PowerPlan { Id = Guid.NewGuid(), Name = "Najwyższa wydajność" } },
                PlanValues =
                {
                    ["core-parking"] = new TimeoutState { AcSeconds = 10, DcSeconds = 10 },
                    ["usb-suspend"] = new TimeoutState { AcSeconds = 1, DcSeconds = 1 }
                },
                Hw = new GamingCheck.HardwareInfo(
                    [new GamingCheck.MemoryModule(8589934592, 3200, 2133, 26)],
                    [new GamingCheck.GpuDriver("AMD Radeon RX 6600", new DateTime(2026, 11, 10).AddDays(-400)),
                     new GamingCheck.GpuDriver("Microsoft Basic Display Adapter", null)],
                    "C:", 5L << 30, 500L << 30, new DateTime(2026, 11, 10))
            };
            var result = GamingCheck.Run(broken);
            // On battery, the battery item and the pending-restart key each give Improve.
            Require(result.Single(i => i.Id == "battery").Verdict == GamingCheck.Verdict.Improve
                && result.Single(i => i.Id == "pending-restart").Verdict == GamingCheck.Verdict.Improve, "Battery and pending restart must be reported");
            // A single 8 GB module is explained as Info and mentions 16 GB, instead of being
            // called a fault.
            Require(result.Single(i => i.Id == "ram-config").Verdict == GamingCheck.Verdict.Info
                && result.Single(i => i.Id == "ram-config").Detail.Contains("Jedna kość") && result.Single(i => i.Id == "ram-config").Detail.Contains("16 GB"),
                "Single small module should be explained, not called broken");
            // The real GPU is chosen, not the virtual Microsoft adapter.
            Require(result.Single(i => i.Id == "gpu-driver").Verdict == GamingCheck.Verdict.Improve
                && result.Single(i => i.Id == "gpu-driver").Detail.StartsWith("AMD Radeon RX 6600"), "Old driver of the real GPU should be reported");
            // DDR5 at its base speed of 4800 is a hint, not a problem.
            var laptop = new FakeCheckSource
            {
                Hw = new GamingCheck.HardwareInfo([new GamingCheck.MemoryModule(17179869184, 4800, 4800, 34)], [], null, 0, 0, new DateTime(2026, 11, 10))
            };
            // DDR5 at its 4800 base speed gives only an Info hint.
            Require(GamingCheck.Run(laptop).Single(i => i.Id == "ram-speed").Verdict == GamingCheck.Verdict.Info,
                "Base DDR5 speed is a hint, not proof of a problem");
            Require(new[] { "game-mode", "background-capture", "hags", "rebar", "windowed", "mouse-accel",
                "refresh-rate", "vrr", "ram-speed", "disk-space", "usb-suspend", "network-mmcss", "plan-duplicates" }
                .All(id => result.Single(i => i.Id == id).Verdict == GamingCheck.Verdict.Improve && result.Single(i => i.Id == id).Page != null),
                "Every misconfigured item should point to a page");
            // On battery the power plan and parking are left alone.
            Require(result.Single(i => i.Id == "power-plan").Verdict == GamingCheck.Verdict.Good
                && result.Single(i => i.Id == "core-parking").Verdict == GamingCheck.Verdict.Good,
                "Laptop must not be pushed to High performance or unparked cores");
            // On battery, 5 items offer a fix and each one points to a basic-profile option.
            // Without the battery the power plan and parking become Improve, adding two fixes for
            // 7.
            Require(result.Count(i => i.OptionId != null) == 5 && result.Where(i => i.OptionId != null)
                .All(i => WizardCatalog.Options.Any(o => o.Id == i.OptionId && o.Module == "basic")),
                "Change buttons must point to existing basic profile options");
            broken.Battery = null;
            var desk = GamingCheck.Run(broken);
            Require(new[] { "power-plan", "core-parking" }.All(id => desk.Single(i => i.Id == id).Verdict == GamingCheck.Verdict.Improve)
                && desk.Count(i => i.OptionId != null) == 7, "Desktop advice must stay as before");
            // Read-back BAR must never claim a problem, and a GPU name read without nvidia-smi counts.
            var hud = GamingCheck.Run(new FakeCheckSource { Adapters = { new ResizableBar.Adapter("AMD Radeon RX 7800 XT", 16384, ResizableBar.State.Enabled) } });
            Require(hud.Single(i => i.Id == "rebar").Verdict == GamingCheck.Verdict.Good, "AMD resized BAR not recognised without nvidia-smi");
            var intel = GamingCheck.Run(new FakeCheckSource { Adapters = { new ResizableBar.Adapter("Intel UHD Graphics", 256, ResizableBar.State.Unknown) } });
            Require(intel.Single(i => i.Id == "rebar").Verdict == GamingCheck.Verdict.Info, "Small aperture must stay informational, not a problem");
            // Refresh check names only the monitor that is below its maximum.
            var refresh = result.Single(i => i.Id == "refresh-rate");
            // Only the monitor running below its maximum (60 of 144 Hz) is named. A monitor at its
            // own maximum is left out.
            Require(refresh.Detail.Contains("Monitor A 60/144 Hz") && !refresh.Detail.Contains("Monitor B"),
                "Refresh check must name only the monitor below its maximum");
            // Read errors must not stop the check or invent a problem.
            var crashedSource = GamingCheck.Run(new FakeCheckSource { Throw = true });
            // A source whose reads throw still gives all 20 items, each as Info, so failures never
            // pass as problems.
            Require(crashedSource.Count == 20 && crashedSource.All(i => i.Verdict == GamingCheck.Verdict.Info),
                "Read errors must not stop the check or invent problems");
        });
        test("game_config_backup_restores_files_and_keeps_undo_copy", () =>
        {
            var sandbox = Path.Combine(directory, "game-configs-" + Guid.NewGuid().ToString("N"));
            // Known folders resolve inside the sandbox. The x86 program folder keeps its usual
            // name so the catalog's path patterns match.
            string knownFolder(string name) => Path.Combine(sandbox, name == "ProgramFilesX86" ? @"Program Files (x86)" : @"Games\" + name);
            var profiles = new GameConfigBackup(Path.Combine(sandbox, "backups"), knownFolder);
            var cs2 = GameConfigBackup.Catalog.Single(g => g.Id == "cs2");
            var gta5 = GameConfigBackup.Catalog.Single(g => g.Id == "gta5");
            Require(profiles.Find(cs2).Count == 0, "Missing game reported files");
            // Nothing to save yet must say so rather than writing an empty backup.
            var rejected = false;
            // A backup with no files found throws FileNotFoundException instead of saving an empty
            // snapshot.
            try { profiles.Backup(cs2, "Kopia ręczna"); } catch (FileNotFoundException) { rejected = true; }
            Require(rejected, "Backup of a missing game should explain that files were not found");
            foreach (var account in new[] { "111", "222" })
            {
                var folder = Path.Combine(knownFolder("ProgramFilesX86"), "Steam", "userdata", account, "730", "local", "cfg");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "cs2_video.txt"), "res " + account);
            }

            var found = profiles.Find(cs2);
            // The catalog pattern has a wildcard for the account folder, so both accounts' config
            // files are found.
            Require(found.Count == 2 && found.All(f => f.EndsWith("cs2_video.txt")), "Steam account wildcard did not find both configs");
            // Back up, damage, restore: the file comes back and an undo copy is kept.
            var snapshot = profiles.Backup(cs2, "Kopia ręczna");
            File.WriteAllText(found[0], "broken by game update");
            // Restore returns an automatic snapshot of the files as they were just before
            // restoring. It is listed next to the manual one, two in total.
            var undo = profiles.Restore(cs2, snapshot);
            Require(File.ReadAllText(found[0]).StartsWith("res "), "Restore did not bring back the saved file");
            Require(undo != null && profiles.List(cs2).Count == 2 && profiles.List(cs2).Any(s => s.Reason.StartsWith("Automatycznie")),
                "Restore did not keep an undo copy");
            // Undoing the undo returns the file exactly as it was before the restore.
            profiles.Restore(cs2, undo!);
            Require(File.ReadAllText(found[0]) == "broken by game update", "Undo copy did not hold the pre-restore file");
            // Backups of one game cannot be restored into another.
            var wrongGame = false;
            // A snapshot belongs to one game, and restoring it into another throws
            // InvalidDataException.
            try { profiles.Restore(gta5, snapshot); } catch (InvalidDataException) { wrongGame = true; }
            Require(wrongGame, "Snapshot of one game restored into another");
        });
        test("command_palette_finds_features_by_player_words_without_diacritics", () =>
        {
            var entries = MainForm.PaletteShortcuts.Select(s => new CommandPaletteDialog.CommandEntry(s.Label, s.Area, () => { })).ToList();
            // MatchCount returns the label of the best match, or null when nothing matches. A new
            // dialog is made and disposed for each query.
            string? topMatch(string query)
            {
                using var dialog = new CommandPaletteDialog { Commands = entries };
                return dialog.MatchCount(query);
            }

            Require(topMatch("klawiatura")?.StartsWith("Klawiatura") == true, "Keyboard not found");
            // Queries without Polish letters still match labels that have them, and queries with
            // several words must match together.
            Require(topMatch("opoznienie klawiszy")?.StartsWith("Klawiatura") == true, "Search without Polish letters failed");
            Require(topMatch("rebar")?.Contains("Resizable BAR") == true, "ReBAR not found");
            Require(topMatch("kopie gier")?.StartsWith("Kopie ustawień gier") == true, "Multi-word search failed");
            Require(topMatch("ŁĄCZNOŚĆ xyz") == null, "Unrelated query matched");
            // Every jump target is a page the sidebar actually has.
            var pages = new[] { "keyboard", "mouse", "timer", "processes", "startup", "power", "network", "storage", "debloat",
                "tweaks", "addons", "fps", "gamer", "hardware", "memory", "tools", "safety", "settings" };
            // A shortcut's page may carry a suffix after a colon, and only the part before it must
            // be a known sidebar page.
            Require(MainForm.PaletteShortcuts.All(s => pages.Contains(s.Page.Split(':')[0])), "Palette shortcut points to an unknown page");
        });
        test("english_ui_translates_menu_search_and_pc_check", () =>
        {
            var directory2 = Path.Combine(directory, "lang-en-" + Guid.NewGuid().ToString("N"));
            try
            {
                UiText.SetLanguage("en", directory2);
                var missing = new List<string>();
                var same = new[] { "FPS", "FiveM", "System", "SYSTEM", "Resizable BAR" };
                // Empty text, separator-only text, names kept as they are and text containing
                // digits are skipped. Every other text without a translation is collected.
                void mustTranslate(string text)
                {
                    if (text.Length == 0 || text.All(ch => ch is ' ' or '·' or '-' or ' ' or '+'))
                    {
                        return;
                    }

                    var without = UiText.Translate(text) == null;
                    var unchanged = same.Contains(text) || text.Any(char.IsDigit);
                    if (without && !unchanged)
                    {
                        missing.Add(text);
                    }
                }

                foreach (var group in MainForm.NavigationLayout)
                {
                    mustTranslate(group.Category);
                    foreach (var entry in group.Items)
                    {
                        mustTranslate(entry.Label);
                    }
                }

                foreach (var note in new[] { "Wszystkie funkcje", "Widok uproszczony", "Ustawienia aplikacji", "Kokpit gracza", "Stan komputera",
                    "Sprawdzenie komputera", "Szybki start — 3 kroki", "Więcej dla gier", "Grafika w grze",
                    "Kopie ustawień", "O aplikacji" })
                {
                    mustTranslate(note);
                }

                foreach (var entry in MainForm.PaletteShortcuts)
                {
                    mustTranslate(entry.Label);
                    mustTranslate(entry.Area);
                }

                var source = new FakeCheckSource
                {
                    Plan = (Guid.NewGuid(), "Zrównoważony"),
                    Nvidia = "GPU 1\nFB Memory Usage\nTotal : 8192 MiB\nBAR1 Memory Usage\nTotal : 256 MiB\n",
                    UserValues = { [(@"Software\Microsoft\GameBar", "AutoGameModeEnabled")] = RegistryState.Dword(0) }
                };
                // Every title and detail of a PC check run must translate. The power-plan detail
                // is skipped.
                foreach (var item in GamingCheck.Run(source))
                {
                    mustTranslate(item.Title);
                    if (item.Id != "power-plan")
                    {
                        mustTranslate(item.Detail);
                    }
                }

                mustTranslate("Popraw wszystko (3)");
                mustTranslate("Popraw");
                mustTranslate("Profil Podstawowy jest już włączony. Cofnij go w Historii zmian, a potem kliknij ponownie — poprawki dojdą do podglądu.");
                Require(missing.Count == 0, "Untranslated in English: " + string.Join(" | ", missing));
                // Upper-case captions and per-page notes compose through the lower-case table.
                Require(UiText.Translate("OBSZAR ROBOCZY / PRZEGLĄD") == "WORKSPACE / OVERVIEW", "Upper-case breadcrumb not translated");
                Require(UiText.Translate("Stan kontrolny: Opóźnienie 0/3 · tempo 31/31") == "Audit state: Delay 0/3 · rate 31/31", "Composite state not translated");
            }
            finally
            {
                // The language is static and saved to disk, so it is always set back to Polish.
                UiText.SetLanguage("pl", directory2);
            }
        });
        test("power_plan_processor_settings_accept_only_percent", () =>
        {
            // Both values one target writes together, so the read-back must not call a mixed pair "changed".
            foreach (var name in new[] { "core-parking", "min-cpu-state" })
            {
                PowerTimeoutTarget target = new(Guid.NewGuid() + ":" + name);
                // Values are percentages, with AC at most 100. A DC value of uint.MaxValue passes
                // validation and counts as equivalent to any applied DC value, here 40, so the
                // pair does not read as changed.
                target.Validate(Json.Encode(new TimeoutState { AcSeconds = 100, DcSeconds = 5 }));
                target.Validate(Json.Encode(new TimeoutState { AcSeconds = 100, DcSeconds = uint.MaxValue }));
                Require(target.Equivalent(Json.Encode(new TimeoutState { AcSeconds = 100, DcSeconds = uint.MaxValue }),
                    Json.Encode(new TimeoutState { AcSeconds = 100, DcSeconds = 40 })), "Keep-battery desired state not equivalent to applied state");
                var rejected = false;
                try { target.Validate(Json.Encode(new TimeoutState { AcSeconds = 101, DcSeconds = 5 })); } catch (ArgumentException) { rejected = true; }
                Require(rejected, "Processor percent above 100 accepted: " + name);
                Require(WizardCatalog.Options.Any(o => o.Id == name && o.Module == "basic"), "Option missing from basic profile: " + name);
            }
        });
        test("universal_game_detector_known_games_and_custom_registration", () =>
        {
            Require(UniversalGameDetector.KnownGames.ContainsKey("cs2"), "CS2 must be in known games");
            Require(UniversalGameDetector.KnownGames.ContainsKey("valorant-win64-shipping"), "Valorant must be in known games");
            Require(UniversalGameDetector.KnownGames.ContainsKey("fortniteclient-win64-shipping"), "Fortnite must be in known games");
            Require(UniversalGameDetector.KnownGames.ContainsKey("robloxplayerbeta"), "Roblox must be in known games");
            // The custom set is shared static state, so the random name is removed again at the
            // end.
            var name = "mytestgame_" + Guid.NewGuid().ToString("N");
            UniversalGameDetector.CustomGames.Add(name);
            Require(UniversalGameDetector.CustomGames.Contains(name), "Custom game should be registered");
            UniversalGameDetector.CustomGames.Remove(name);
        });
        test("liquid_glass_rendering_and_gauge_bounds", () =>
        {
            using var bmp = new Bitmap(300, 200);
            using (var g = Graphics.FromImage(bmp))
            {
                // The three calls draw the plain, first-flag and second-flag variants into nested
                // rectangles. The test passes when drawing completes without an exception.
                LiquidGlass.PaintGlassSurface(g, new Rectangle(0, 0, 300, 200), 14, false, false, 1f);
                LiquidGlass.PaintGlassSurface(g, new Rectangle(10, 10, 280, 180), 10, true, false, 1f);
                LiquidGlass.PaintGlassSurface(g, new Rectangle(20, 20, 260, 160), 8, false, true, 1f);
            }

            using var gauge1 = new LiquidScoreGauge { UsedFraction = 0.5, ValueText = "8 GB", Width = 220, Height = 220 };
            using var bmp2 = new Bitmap(220, 220);
            using var g2 = Graphics.FromImage(bmp2);
            using var pe = new PaintEventArgs(g2, new Rectangle(0, 0, 220, 220));
            gauge1.UsedFraction = 0.5;
            gauge1.Invalidate();
        });
        test("hudsight_crosshair_settings_validation_and_bounds", () =>
        {
            // A settings object with every field inside its range must validate. Each MustFail
            // below moves one field just past a tested bound, for example size 1 or 61, scale 19
            // or 401 and colour components -1 or 256.
            new CrosshairSettings
            {
                Size = 12, Gap = 4, Thickness = 2, OffsetX = -150, OffsetY = 200,
                ScalePercent = 200, LeanAngle = 25, ColorMaskR = 0, ColorMaskG = 255, ColorMaskB = 128, ColorMaskA = 240
            }.Validate();

            MustFail(() => new CrosshairSettings { Size = 1 }.Validate());
            MustFail(() => new CrosshairSettings { Size = 61 }.Validate());
            MustFail(() => new CrosshairSettings { Thickness = 0 }.Validate());
            MustFail(() => new CrosshairSettings { Thickness = 11 }.Validate());
            MustFail(() => new CrosshairSettings { OffsetX = 2001 }.Validate());
            MustFail(() => new CrosshairSettings { OffsetY = -2001 }.Validate());
            MustFail(() => new CrosshairSettings { ScalePercent = 19 }.Validate());
            MustFail(() => new CrosshairSettings { ScalePercent = 401 }.Validate());
            MustFail(() => new CrosshairSettings { LeanAngle = 0 }.Validate());
            MustFail(() => new CrosshairSettings { LeanAngle = 91 }.Validate());
            MustFail(() => new CrosshairSettings { ColorMaskR = -1 }.Validate());
            MustFail(() => new CrosshairSettings { ColorMaskA = 256 }.Validate());
        });
        test("hudsight_crosshair_blacklist_and_whitelist_process_filtering", () =>
        {
            var settings = new CrosshairSettings { WhitelistMode = false };
            settings.FilteredProcesses = new List<string> { "explorer.exe", "Discord.exe", "obs64" };

            // Process names match ignoring case and the .exe ending, and a full path is reduced to
            // its file name. In blacklist mode listed names are hidden and all others shown.
            Require(!settings.ShouldShowForProcess("explorer"), "explorer should be blocked in blacklist mode");
            Require(!settings.ShouldShowForProcess("EXPLORER.EXE"), "EXPLORER.EXE should be blocked in blacklist mode");
            Require(!settings.ShouldShowForProcess("C:\\App\\discord.exe"), "discord.exe path should be blocked in blacklist mode");
            Require(!settings.ShouldShowForProcess("OBS64.exe"), "OBS64.exe should be blocked in blacklist mode");
            Require(settings.ShouldShowForProcess("cs2.exe"), "cs2.exe should be allowed in blacklist mode");
            Require(settings.ShouldShowForProcess("valorant"), "valorant should be allowed in blacklist mode");

            settings.WhitelistMode = true;
            settings.FilteredProcesses = new List<string> { "cs2.exe", "FiveM_GTAProcess.exe" };

            // In whitelist mode only listed names are shown, and an empty name is hidden.
            Require(settings.ShouldShowForProcess("CS2"), "CS2 should be allowed in whitelist mode");
            Require(settings.ShouldShowForProcess("fivem_gtaprocess.exe"), "FiveM should be allowed in whitelist mode");
            Require(!settings.ShouldShowForProcess("explorer.exe"), "explorer.exe should be hidden in whitelist mode");
            Require(!settings.ShouldShowForProcess(""), "empty process should be hidden in whitelist mode");
        });
        test("hudsight_crosshair_sights_and_pixel_editor_operations", () =>
        {
            var sights = CrosshairSightCatalog.CreateDefaultSights();
            Require(sights.Any(s => s.Name == "Dot-2x2"), "Missing Dot-2x2 sight");
            Require(sights.Any(s => s.Name == "Dot-4x4"), "Missing Dot-4x4 sight");
            Require(sights.Any(s => s.Name == "Classic-Cross"), "Missing Classic-Cross sight");
            Require(sights.Any(s => s.Name == "Circle-Dot"), "Missing Circle-Dot sight");
            Require(sights.Any(s => s.Name == "Gap-Cross"), "Missing Gap-Cross sight");

            var dot = sights.First(s => s.Name == "Dot-2x2");
            using var rendered = dot.RenderBitmap(255, 0, 128, 200);
            // Pixel (7, 7) of the rendered Dot-2x2 sight must take every component of the colour
            // mask passed in.
            var pixel = rendered.GetPixel(7, 7);
            Require(pixel.R == 255 && pixel.G == 0 && pixel.B == 128 && pixel.A == 200, "RGBA color mask was not applied to center pixel");

            using var editor = new CrosshairPixelEditor();
            // The grid size and the cell size are set separately. Clearing makes every pixel
            // transparent, and the export keeps the drawn pixel's colour.
            editor.SetGridSize(32);
            editor.SetCellSize(8);
            Require(editor.GridWidth == 32 && editor.GridHeight == 32 && editor.CellSize == 8, "Editor grid/cell size mismatch");
            editor.ClearCanvas();
            Require(editor.GetPixel(10, 10).A == 0, "Cleared pixel should be transparent");
            editor.SetPixel(10, 10, Color.FromArgb(220, 20, 240, 100));
            var exported = editor.ExportSight("Unit-Test-Sight");
            Require(exported.Name == "Unit-Test-Sight" && exported.GetPixel(10, 10).G == 240, "Exported sight did not preserve drawn RGBA pixel");
        });
        test("bilingual_ui_text_crosshair_and_gamer_controls_roundtrip", () =>
        {
            var testStorage = Path.Combine(directory, "lang-crosshair-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Initialize with a fresh folder starts in Polish. SetLanguage saves language.json
                // there.
                UiText.Initialize(testStorage);
                Require(UiText.Language == "pl", "Default language must be Polish");

                using var testPanel = new Panel();
                var testBtn = new Button { Text = "Crosshair (Nakładka)", AccessibleName = "Crosshair (Nakładka)" };
                var userBox = new TextBox { Text = "Własny wpis użytkownika 123" };
                var numeric = new NumericUpDown { Minimum = 0m, Maximum = 500m, Value = 175m };
                testPanel.Controls.AddRange(new Control[] { testBtn, userBox, numeric });

                UiText.SetLanguage("en", testStorage);
                Require(File.Exists(Path.Combine(testStorage, "language.json")), "language.json was not saved");

                // Apply translates control captions but leaves user-entered text and numeric
                // values as they are.
                UiText.Apply(testPanel);
                Require(testBtn.Text == "Crosshair (Overlay)", "Crosshair tab button did not translate to English");
                Require(userBox.Text == "Własny wpis użytkownika 123", "User TextBox input must not be overwritten");
                Require(numeric.Value == 175m, "User NumericUpDown value must not be altered");

                UiText.SetLanguage("pl", testStorage);
                UiText.Apply(testPanel);
                Require(testBtn.Text == "Crosshair (Nakładka)", "Crosshair tab button did not restore to Polish");
            }
            finally
            {
                // The language is static and saved to disk, so it is always reset to Polish, even
                // after a failure.
                UiText.SetLanguage("pl", testStorage);
            }
        });

    }
}
