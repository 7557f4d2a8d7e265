/*
 * Regression tests that apply a change through ChangeManager and then restore it, against fake or
 * scripted backends: registry values, Windows services, boot configuration, netsh TCP globals,
 * rescue restore and restore points. Each test builds its own ChangeStore in a fresh folder under
 * the suite's directory field. It also passes a boolean delegate and a resolver that maps a
 * journal record back to a target object. The pattern is to seed a prior state, apply, restore,
 * and then compare the backend with the seeded values. Parser tests feed captured English and
 * Polish command output to the native parsers. Expected failures go through MustFail, and checks
 * go through Require with a message naming the broken behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OptiControl;

internal static partial class SelfTests
{
    private sealed partial class RegressionSuite
    {
        /// <summary>
        /// Each block seeds a value that differs in kind, number or size from what the target
        /// writes, applies a change, restores it, and checks that the exact prior value came back.
        /// </summary>
        internal void RunPriorValueRoundTripTests()
        {
            // One FakeMachineRegistry backs the machine-setting, MMCSS and IFEO targets. Each
            // block writes under its own key, so values seeded earlier do not interfere with later
            // blocks.
            var original = new FakeMachineRegistry();
            // First throws if no setting has this Id, so a renamed setting fails the test here
            // rather than later.
            MachineSettingSpec spec = MachineSettingTarget.Settings.First(s => s.Id == "mouse-queue-size");
            // The prior value is a string, so restore must bring back a string value and not a
            // number with the same digits.
            original.Write(spec.SubKey, spec.ValueName, RegistryState.String("120"));
            var machineTarget = new MachineSettingTarget("mouse-queue-size", original);
            // The GUID in "N" format is 32 hex digits without hyphens, so every run gets a new
            // folder and no journal from another run or test is read back.
            var store = new ChangeStore(Path.Combine(directory, "cr6-machine-" + Guid.NewGuid().ToString("N")));
            // The resolver ignores the record and always returns this one target, since the
            // manager only handles this setting.
            var admin = new ChangeManager(
                store,
                () => true,
                _ => machineTarget);

            // A raw RegistryState string payload is expected to be refused by Apply. The accepted
            // form is built by StateFor on the next line.
            MustFail(() => admin.Apply(machineTarget, Json.Encode(RegistryState.String("120"))));
            // The returned record is what Restore uses below to put the seeded "120" string back.
            var record = admin.Apply(machineTarget, MachineSettingTarget.StateFor(50));
            admin.Restore(record);
            var restored = original.Read(spec.SubKey, spec.ValueName);
            // Kind 1 is the Windows registry type code for REG_SZ. Data holds JSON, so it is
            // decoded as a string and compared with "120".
            Require(restored.Exists && restored.Kind == 1 && Json.Decode<string>(restored.Data) == "120",
                "MachineSettingTarget failed to restore non-standard REG_SZ");

            const string gamesKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
            // Zero priorities and a custom category are all non-default. After restore, only
            // Priority and SchedulingCategory are checked.
            original.Write(gamesKey, "GPU Priority", RegistryState.Dword(0));
            original.Write(gamesKey, "Priority", RegistryState.Dword(0));
            original.Write(gamesKey, "Scheduling Category", RegistryState.String("CustomCategory"));
            var mmcssTarget = new MmcssGamesTarget(original);
            var admin2 = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "cr6-mmcss-" + Guid.NewGuid().ToString("N"))),
                () => true,
                _ => mmcssTarget);
            // OptimizedState overwrites the three seeded values, and the record must hold all of
            // them for the restore.
            var mmcssRecord = admin2.Apply(mmcssTarget, MmcssGamesTarget.OptimizedState());
            admin2.Restore(mmcssRecord);
            var mmcssRestored = Json.Decode<MmcssGamesState>(mmcssTarget.Read());
            Require(Json.Decode<int>(mmcssRestored.Priority.Data) == 0 && Json.Decode<string>(mmcssRestored.SchedulingCategory.Data) == "CustomCategory",
                "MmcssGamesTarget failed to restore non-standard prior values");

            // The target id passed below must resolve to this exact key path, because the
            // assertion reads CpuPriorityClass straight from it.
            const string ifeoSub = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\FiveM_GTAProcess.exe\PerfOptions";
            original.Write(ifeoSub, "CpuPriorityClass", RegistryState.Dword(1));
            var ifeoTarget = new IfeoPriorityTarget("fivem-gtaprocess", original);
            var admin3 = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "cr6-ifeo-" + Guid.NewGuid().ToString("N"))),
                () => true,
                _ => ifeoTarget);
            // Priority 6 replaces the seeded 1. Restore must write 1 back and not delete the value
            // or fall back to some default.
            var ifeoRecord = admin3.Apply(ifeoTarget, IfeoPriorityTarget.PriorityState(6));
            admin3.Restore(ifeoRecord);
            Require(Json.Decode<int>(original.Read(ifeoSub, "CpuPriorityClass").Data) == 1,
                "IfeoPriorityTarget failed to restore prior CpuPriorityClass=1");

            // The mouse curve target works on the per-user FakeRegistry filled through WriteRaw,
            // not on the machine registry used above.
            var fakeRegistry = new FakeRegistry();
            // This is a 64-character blob, unlike the 40-byte size named in the failure message,
            // so restore must not assume a fixed curve length.
            var blob = new string('A', 64);
            fakeRegistry.WriteRaw("Control Panel\\Mouse", "SmoothMouseXCurve", RegistryState.Binary(blob));
            fakeRegistry.WriteRaw("Control Panel\\Mouse", "SmoothMouseYCurve", RegistryState.Binary(blob));
            var curveTarget = new MouseCurveTarget(fakeRegistry);
            // The second delegate returns false here, while every other manager in this file gets
            // true.
            var admin4 = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "cr6-curve-" + Guid.NewGuid().ToString("N"))),
                () => false,
                _ => curveTarget);
            var curveRecord = admin4.Apply(curveTarget, MouseCurveTarget.LinearState());
            admin4.Restore(curveRecord);
            var restoredCurveState = Json.Decode<MouseCurveState>(curveTarget.Read());
            // Only the X curve is compared. The Y curve was seeded with the same blob.
            Require(Json.Decode<string>(restoredCurveState.XCurve.Data) == blob,
                "MouseCurveTarget failed to restore non-40-byte prior binary curve");
        }

        /// <summary>
        /// The resolver builds a new WindowsServiceTarget from record.Target over the shared fake,
        /// so Restore acts on the same service states that Apply changed.
        /// </summary>
        internal void RunServiceRoundTripTest()
        {
            var svcApi = new FakeServiceControlApi();
            var admin = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "services-" + Guid.NewGuid().ToString("N"))),
                () => true,
                record => new WindowsServiceTarget(record.Target, svcApi));

            var target = new WindowsServiceTarget("DiagTrack", svcApi);
            var desired = Json.Encode(new WindowsServiceState { StartType = "Disabled", Running = false });
            // DiagTrack's prior state in the fake is captured into the record before the service
            // is disabled and stopped.
            var record = admin.Apply(target, desired);
            Require(svcApi.States["DiagTrack"].StartType == "Disabled" && !svcApi.States["DiagTrack"].Running,
                "Service not disabled");

            admin.Restore(record);
            // Both the start type and the running flag must return. The fake is expected to have
            // DiagTrack as Automatic and running before Apply.
            Require(svcApi.States["DiagTrack"].StartType == "Automatic" && svcApi.States["DiagTrack"].Running,
                "Automatic+Running service was not restored accurately");

            // Running=false Restore
            var target2 = new WindowsServiceTarget("UmRdpService", svcApi);
            // UmRdpService is expected to start Disabled and stopped in the fake. Applying Manual
            // and then restoring must bring back Disabled, not leave the applied Manual.
            var desired2 = Json.Encode(new WindowsServiceState { StartType = "Manual", Running = false });
            var record2 = admin.Apply(target2, desired2);
            admin.Restore(record2);
            Require(svcApi.States["UmRdpService"].StartType == "Disabled" && !svcApi.States["UmRdpService"].Running,
                "Originally Disabled service was overwritten with Manual");
        }

        internal void RunServiceNativeTests()
        {
            // ParseScStateCode returns the state name that follows the numeric code. Both English
            // and Polish state labels must parse, so matching cannot depend on the label word.
            Require(NativeServiceControlApi.ParseScStateCode("SERVICE_NAME: DiagTrack\r\n        STATE              : 4  RUNNING") == "RUNNING", "EN RUNNING failed");
            Require(NativeServiceControlApi.ParseScStateCode("NAZWA_USŁUGI: DiagTrack\r\n        STAN               : 1  STOPPED") == "STOPPED", "PL STOPPED failed");
            Require(NativeServiceControlApi.ParseScStateCode("STATE : 2 START_PENDING") == "START_PENDING", "START_PENDING failed");
            Require(NativeServiceControlApi.ParseScStateCode("STAN : 3 STOP_PENDING") == "STOP_PENDING", "STOP_PENDING failed");
            Require(NativeServiceControlApi.ParseScStateCode("STATE : 7 PAUSED") == "PAUSED", "PAUSED failed");
            // Output with no state line must throw rather than yield a default state.
            MustFail(() => NativeServiceControlApi.ParseScStateCode("Brak stanu w wyjściu"));

            // Native state polling (STOP_PENDING -> STOPPED, START_PENDING -> RUNNING).
            var regStart = 2; // Automatic
            // Together with regStart 2, a delayed flag of 1 is what the restore check below
            // expects to read back as AutomaticDelayed.
            var regDelayed = 1; // AutomaticDelayed
            var currentCode = 4; // RUNNING
            // pendingPolls counts the queries left before the service settles. While it is
            // positive, queries report pendingCode, and the last one reports finalCode.
            var pendingPolls = 0;
            var pendingCode = 0;
            var finalCode = 4;
            // Every sc argument line is recorded so the test can check which config command was
            // issued.
            var scCalls = new List<string>();

            // The three delegates stand in for reading start type and delayed flag, writing the
            // delayed flag, and running sc. The runner returns exit code, stdout and stderr.
            var nativeSvc = new NativeServiceControlApi(
                key => (regStart, regDelayed),
                (key, d) => regDelayed = d,
                args =>
                {
                    var argLine = string.Join(' ', args);
                    scCalls.Add(argLine);
                    if (args[0] == "query")
                    {
                        // Before any stop or start, pendingPolls is 0 and queries keep reporting
                        // currentCode unchanged.
                        if (pendingPolls > 0)
                        {
                            pendingPolls--;
                            // After a stop sets pendingPolls to 3, the next three queries move it
                            // to 2, 1 and 0. They report 3, 3 and then finalCode 1, so the third
                            // query is the first to show STOPPED.
                            currentCode = pendingPolls > 0 ? pendingCode : finalCode;
                        }

                        // The code is followed by the fixed word STATUS, so only the number
                        // changes from poll to poll.
                        return (0, $"SERVICE_NAME: DiagTrack\n   STATE : {currentCode}  STATUS", "");
                    }
                    else if (args[0] == "stop")
                    {
                        pendingPolls = 3;
                        pendingCode = 3;
                        finalCode = 1;
                    }
                    else if (args[0] == "start")
                    {
                        pendingPolls = 3;
                        // Start mirrors stop: two START_PENDING (2) replies, then RUNNING (4).
                        pendingCode = 2;
                        finalCode = 4;
                    }
                    else if (args[0] == "config")
                    {
                        // For "config DiagTrack start= delayed-auto" the argument array is config,
                        // name, "start=", mode, so index 3 is the mode.
                        var arg = args[3];
                        if (arg == "disabled")
                        {
                            regStart = 4;
                            regDelayed = 0;
                        }
                        else if (arg == "demand")
                        {
                            regStart = 3;
                            regDelayed = 0;
                        }
                        else if (arg == "auto")
                        {
                            // Plain auto leaves regDelayed as it is, so clearing or setting the
                            // delayed flag has to go through the write delegate.
                            regStart = 2;
                        }
                        else if (arg == "delayed-auto")
                        {
                            regStart = 2;
                            regDelayed = 1;
                        }
                    }

                    // Every command other than query falls through to this same success reply.
                    return (0, "[SC] Success", "");
                },
                pollMilliseconds: 2000,
                stopTimeoutSeconds: 5);

            var target = new WindowsServiceTarget("DiagTrack", nativeSvc);
            var admin = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "cr4-native-svc-" + Guid.NewGuid().ToString("N"))),
                () => true,
                _ => target);

            // Apply 'Disabled'. This stops the service and waits through STOP_PENDING.
            var desiredStateJson = Json.Encode(new WindowsServiceState { StartType = "Disabled", Running = false });
            // Apply must issue "config ... disabled" (regStart 4), stop the service, and keep
            // polling past the two STOP_PENDING replies.
            var record = admin.Apply(target, desiredStateJson);
            Require(regStart == 4 && !Json.Decode<WindowsServiceState>(target.Read()).Running, "Service did not wait through STOP_PENDING to STOPPED");

            // Restore back to AutomaticDelayed/Running, which also should use phase-aware polling.
            admin.Restore(record);
            // Restore must start the service again through START_PENDING and reissue delayed-auto,
            // because regStart 2 alone reads as plain Automatic.
            var restored = Json.Decode<WindowsServiceState>(target.Read());
            Require(restored.StartType == "AutomaticDelayed" && restored.Running && scCalls.Contains("config DiagTrack start= delayed-auto"),
                "AutomaticDelayed+Running was not restored after START_PENDING");

            // Initial state: Disabled & Running.
            regStart = 4;
            // The prior state is now Disabled yet running. Restore must restart the service while
            // leaving the start type at Disabled.
            regDelayed = 0;
            currentCode = 4;
            pendingPolls = 0;
            // Clearing the call log keeps the earlier delayed-auto call from satisfying any later
            // check.
            scCalls.Clear();

            var desiredState2 = Json.Encode(new WindowsServiceState { StartType = "Disabled", Running = false });
            var record2 = admin.Apply(target, desiredState2);

            admin.Restore(record2);
            var restored2 = Json.Decode<WindowsServiceState>(target.Read());
            Require(restored2.StartType == "Disabled" && restored2.Running,
                "Pre-existing Disabled+Running state failed to restore");

            // Non-RUNNING query polling: PAUSED at Validate must reject, not silently mutate.
            var pausedSvc = new FakeServiceControlApi();
            // A PAUSED service is neither running nor stopped, so Apply must throw before writing
            // anything.
            pausedSvc.States["DiagTrack"] = new WindowsServiceState { StartType = "Automatic", Running = false, ServiceStatus = "PAUSED" };
            var pausedTarget = new WindowsServiceTarget("DiagTrack", pausedSvc);
            var pausedStore = new ChangeStore(Path.Combine(directory, "cr4-paused-" + Guid.NewGuid().ToString("N")));
            var pausedAdmin = new ChangeManager(pausedStore, () => true, _ => pausedTarget);
            MustFail(() => pausedAdmin.Apply(pausedTarget, Json.Encode(new WindowsServiceState { StartType = "Disabled", Running = false })));
            // Zero apply calls and an empty journal show that the rejection came before both the
            // service change and the journal entry.
            Require(pausedSvc.ApplyCalls == 0 && pausedStore.Records.Count == 0,
                "PAUSED service was mutated instead of rejected in Validate");

            // STOP_PENDING that never settles: Apply must fail.
            var stopIssued = false;
            // With a 60 ms poll and a 10 second stop timeout, this service reports STOP_PENDING
            // after every stop, so Apply must give up and throw.
            var stuckSvc = new NativeServiceControlApi(
                _ => (3, 0),
                (_, _) => { },
                args =>
                {
                    if (args[0] == "stop")
                    {
                        // Until stop is issued, queries still report RUNNING, so Apply does see a
                        // running service and does send the stop.
                        stopIssued = true; // Stop IS issued...
                        return (0, "OK", "");
                    }
                    if (args[0] == "query")
                    {
                        // ...but the service never leaves STOP_PENDING.
                        return (0, stopIssued ? "STATE : 3 STOP_PENDING" : "STATE : 4 RUNNING", "");
                    }
                    return (0, "OK", "");
                },
                pollMilliseconds: 60, stopTimeoutSeconds: 10);
            MustFail(() => stuckSvc.Apply("DiagTrack",
                new WindowsServiceState { StartType = "Disabled", Running = false }));

            // Unavailable state: OpenService denied (5) fails the query instead of reporting a false success.
            var deniedSvc = new NativeServiceControlApi(
                _ => (3, 0),
                (_, _) => { },
                _ => (5, "", "[SC] OpenService FAILED 5: Odmowa dostępu."),
                pollMilliseconds: 15_000, stopTimeoutSeconds: 20);
            // Exit code 5 with only an error line on stderr must make Query throw instead of
            // reporting some default state.
            MustFail(() => deniedSvc.Query("DiagTrack"));
        }

        internal void RunBcdAndNetshRoundTripTest()
        {
            var bcdApi = new FakeBcdApi();
            var tcpApi = new FakeNetshTcpApi();

            // The resolver picks the target type from record.Kind, so one manager can restore both
            // BCD and netsh records.
            var admin = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "bcd-tcp-" + Guid.NewGuid().ToString("N"))),
                () => true,
                record => record.Kind == "bcd-setting"
                    ? new BcdSettingTarget(record.Target, bcdApi)
                    : new NetshTcpGlobalTarget(record.Target, tcpApi));

            var bcdTarget = new BcdSettingTarget("disabledynamictick", bcdApi);
            // Fake elements are keyed by entry GUID in "D" format (hyphenated) plus element name,
            // so the same element under another entry is a separate key.
            var key = $"{bcdApi.CurrentEntryId:D}:disabledynamictick";
            // The element is absent before Apply, so the record's prior state is absence, and
            // restoring means deleting the value.
            var record = admin.Apply(bcdTarget, bcdTarget.ValueState("yes"));

            Require(bcdApi.Elements[key].Present && bcdApi.Elements[key].Value == "yes", "BCD value not set");

            // Model bootrec /fixboot: the current entry gets a fresh {guid} while the
            // journal keeps its association. Restore must still hit the exact element.
            var boundEntry = bcdApi.CurrentEntryId;
            // After the current entry id changes, a restore that looked up the current entry would
            // miss the element that Apply wrote.
            bcdApi.CurrentEntryId = Guid.Parse("99999999-8888-7777-6666-555555555555");
            admin.Restore(record);

            // The element must be gone and the delete must name the original entry's GUID, which
            // shows the record keeps the entry it was bound to.
            Require(!bcdApi.Elements.ContainsKey(key) && bcdApi.Calls.Contains($"deletevalue:{boundEntry:D}:disabledynamictick"),
                "BCD restore did not target the bound GUID entry");

            // Netsh restore
            var tcpTarget = new NetshTcpGlobalTarget("autotuninglevel", tcpApi);
            // Validate must reject an unknown tuning mode on its own, before any manager or
            // journal is involved.
            MustFail(() => tcpTarget.Validate(Json.Encode("invalid-mode")));
            var tcpRecord = admin.Apply(tcpTarget, Json.Encode("restricted"));
            Require(tcpApi.Params["autotuninglevel"] == "restricted", "TCP autotuninglevel not updated");

            admin.Restore(tcpRecord);
            // "normal" is the fake's value before Apply, shown only by this check.
            Require(tcpApi.Params["autotuninglevel"] == "normal", "TCP autotuninglevel not restored");
        }

        internal void RunNetshParsingAndRoundTripTests()
        {
            const string enOut = "Querying active state...\r\n\r\nTCP Global Parameters\r\n----------------------------------------------\r\nReceive-Side Scaling State          : enabled\r\nReceive Window Auto-Tuning Level    : highlyrestricted\r\nAdd-On Congestion Control Provider  : default\r\nECN Capability                      : enabled";
            // The parameter name picks the line, and the text after the colon is the value.
            Require(NativeNetshTcpApi.ParseNetshGlobalOutput(enOut, "autotuninglevel") == "highlyrestricted", "EN highlyrestricted parse failed");
            Require(NativeNetshTcpApi.ParseNetshGlobalOutput(enOut, "ecncapability") == "enabled", "EN ecncapability parse failed");

            const string plOut = "Badanie stanu aktywnego...\r\n\r\nParametry globalne TCP\r\n----------------------------------------------\r\nStan skalowania po stronie odbiorczej                  : włączone\r\nPoziom autodostrajania okna odbierania                 : wysoko ograniczony\r\nFunkcja ECN                                            : wyłączone";
            // Polish value phrases must map to the same canonical names that netsh accepts on
            // input, including a two-word phrase.
            Require(NativeNetshTcpApi.ParseNetshGlobalOutput(plOut, "autotuninglevel") == "highlyrestricted", "PL wysoko ograniczony parse failed");
            Require(NativeNetshTcpApi.ParseNetshGlobalOutput(plOut, "ecncapability") == "disabled", "PL wyłączone parse failed");
            Require(NativeNetshTcpApi.ParseNetshGlobalOutput("Poziom autodostrajania okna odbierania : eksperymentalny", "autotuninglevel") == "experimental", "PL eksperymentalny parse failed");

            // No recognizable enum value in the known value-data position → throw, do not silently assume.
            MustFail(() => NativeNetshTcpApi.ParseNetshGlobalOutput("TCP Global Parameters\n---", "autotuninglevel"));
            // An unrecognised value on a matching line must also throw rather than pass through or
            // fall back to a known mode.
            MustFail(() => NativeNetshTcpApi.ParseNetshGlobalOutput("Receive Window Auto-Tuning Level : unknown_future_mode", "autotuninglevel"));

            var tcpApi = new FakeNetshTcpApi();
            // A non-default prior value means the restore cannot pass by just resetting to normal.
            tcpApi.Params["autotuninglevel"] = "highlyrestricted";
            var tcpTarget = new NetshTcpGlobalTarget("autotuninglevel", tcpApi);
            var admin = new ChangeManager(
                new ChangeStore(Path.Combine(directory, "cr3-tcp-" + Guid.NewGuid().ToString("N"))),
                () => true,
                _ => tcpTarget);

            var record = admin.Apply(tcpTarget, Json.Encode("normal"));
            admin.Restore(record);
            Require(tcpApi.Params["autotuninglevel"] == "highlyrestricted", "Failed to restore highlyrestricted TCP state");
        }

        // ---- rescue restore: proof and fixed operating order ----

        internal void RunRescueRestoreTest()
        {
            // Each jhn call below gets the same storeDirectory, so every run after the first sees
            // the records written by earlier ones. Targets are looked up by name in this
            // dictionary.
            var rescue = new RescueManagerFactory();
            rescue.targets = new Dictionary<string, FakeTarget>();
            var storeDirectory = Path.Combine(directory, "rescue-" + Guid.NewGuid().ToString("N"));
            // With an empty journal, the first item of the result must be 0 and the text must say
            // there are no open changes.
            var empty = RescueRestore.Execute(rescue.jhn(storeDirectory, true), true);
            Require(empty.Item1 == 0 && empty.Item2.Contains("Brak otwartych zmian"), "Empty history must be a clean success");

            foreach (var target in new[] { "r1", "r2", "r3" })
            {
                // r1 is a user-level change and r2 and r3 need admin. The unelevated run below
                // must still undo none of them.
                rescue.targets[target] = new FakeTarget
                {
                    Target = target,
                    Value = "1",
                    RequiresAdmin = target != "r1"
                };
            }

            var manager = rescue.jhn(storeDirectory, true);
            foreach (var fake in rescue.targets.Values)
            {
                // All three targets move from "1" to "2", leaving three open records in the shared
                // store.
                manager.Apply(fake, "2");
            }

            // Without elevation nothing is undone and the administrator requirement is reported.
            var unelevated = RescueRestore.Execute(rescue.jhn(storeDirectory, false), false);
            // The unelevated run returns 3, leaves every value at "2" and mentions the
            // administrator requirement.
            Require(unelevated.Item1 == 3 && rescue.targets.Values.All(t => t.Value == "2") && unelevated.Item2.Contains("administrator"),
                "Without admin nothing may be undone");

            // A target that fails on restore must not stop the others.
            rescue.targets["r3"].OnWrite = v =>
            {
                if (v == "1")
                {
                    throw new IOException("locked");
                }
            };
            var partialResult = RescueRestore.Execute(rescue.jhn(storeDirectory, true), true);
            // A failed target gives result 4. The other two are still restored, and the report
            // carries the not-undone marker and the exception text.
            Require(partialResult.Item1 == 4 && rescue.targets["r1"].Value == "1" && rescue.targets["r2"].Value == "1" && partialResult.Item2.Contains("NIE COFNIĘTO") && partialResult.Item2.Contains("locked"),
                "Failure must not stop the others and must be reported");

            // Second run finishes the rest.
            rescue.targets["r3"].OnWrite = null;
            // r3 is reset to "2" by hand because its failed restore left it at the applied value.
            rescue.targets["r3"].Value = "2";
            var resumed = rescue.jhn(storeDirectory, true);
            // Records marked NeedsRecovery after the failed run are set back to Applied and saved,
            // so the next Execute treats them as open and restores r3.
            foreach (var record in resumed.SnapshotRecords().Where(r => r.Status == "NeedsRecovery"))
            {
                record.Status = "Applied";
            }

            resumed.Store.Save();
            // Success means result 0, r3 back at "1" and no pending record left in a freshly
            // loaded manager.
            Require(RescueRestore.Execute(rescue.jhn(storeDirectory, true), true).Item1 == 0 && rescue.targets["r3"].Value == "1" && !rescue.jhn(storeDirectory, true).SnapshotRecords().Any(r => r.Pending),
                "Second run must finish the rest");
        }

        /// <summary>
        /// The restore point is created once per day, before the first administrator change,
        /// and a failure never blocks the change nor repeats before every change.
        /// </summary>
        internal void RunRestorePointTest()
        {
            var pointApi = new FakeRestorePointApi();
            // The guard keeps the last day a point was handled in this local through its getter
            // and setter, and reads the time from now, so the test can move the clock.
            string? day = null;
            var now = new DateTime(2026, 11, 12, 10, 0, 0);
            var guard = new RestorePointGuard(pointApi, () => now, () => day, d => day = d);
            var store = new ChangeStore(Path.Combine(directory, "restore-point-" + Guid.NewGuid().ToString("N")));
            var notices = new List<string>();
            // The resolver throws, so any path that tried to resolve a record would fail the test.
            var manager = new ChangeManager(
                store,
                () => true,
                _ => throw new InvalidOperationException())
            {
                RestorePoints = guard
            };
            manager.Notice += notices.Add;

            // A change without the admin requirement must neither call the restore point API nor
            // raise a notice.
            manager.Apply(new FakeTarget { RequiresAdmin = false, Value = "1" }, "2");
            Require(pointApi.Calls == 0 && notices.Count == 0, "User-level change must not create a restore point");

            var first = new FakeTarget { RequiresAdmin = true, Value = "1", Target = "a1" };
            // This hook runs inside the point creation and checks that the target is unwritten and
            // has no journal entry, which proves the order point, journal, write.
            pointApi.OnEnsure = () =>
            {
                Require(first.Value == "1" && store.Records.All(r => r.Target != "a1"), "Restore point must come before journal and write");
                return true;
            };
            manager.Apply(first, "2");
            // Exactly one notice must exist, and it must be the success notice.
            Require(pointApi.Calls == 1 && first.Value == "2" && notices.Single().StartsWith("Utworzono"),
                "First admin change of the day must create a point");

            manager.Apply(new FakeTarget { RequiresAdmin = true, Value = "1", Target = "a2" }, "2");
            // Same day, second admin change: no second call and no new notice.
            Require(pointApi.Calls == 1 && notices.Count == 1, "Second admin change the same day must not create another point");

            var same = new FakeTarget { RequiresAdmin = true, Value = "2", Target = "a3" };
            // Applying a value equal to the current one is expected to throw. The call count is
            // checked again below and is still 1, so the guard was not reached.
            MustFail(() => manager.Apply(same, "2"));

            // The next day the API throws. The change must still apply, and the notice must
            // include the exception text.
            now = now.AddDays(1);
            pointApi.OnEnsure = () => throw new IOException("System Restore is disabled");
            var failing = new FakeTarget { RequiresAdmin = true, Value = "1", Target = "a4" };
            manager.Apply(failing, "2");
            Require(failing.Value == "2" && pointApi.Calls == 2 && notices.Last().StartsWith("Nie utworzono") && notices.Last().Contains("System Restore is disabled"),
                "Failure must be reported and must not block the change");

            manager.Apply(new FakeTarget { RequiresAdmin = true, Value = "1", Target = "a5" }, "2");
            // The failed day is recorded too, so the next admin change that day does not call the
            // API again.
            Require(pointApi.Calls == 2, "A failed day must not retry before every change");

            now = now.AddDays(1);
            // A false return, unlike a throw, gives a notice that starts with the third prefix.
            pointApi.OnEnsure = () => false;
            var batch = new[]
            {
                new FakeTarget { RequiresAdmin = true, Value = "1", Target = "b1" },
                new FakeTarget { RequiresAdmin = true, Value = "1", Target = "b2" }
            };
            // A batch of two admin changes triggers a single API call, bringing the total from 2
            // to 3.
            manager.ApplyBatch(batch.Select(t => new PlannedChange(t, "1", "2", null, "", "")).ToList(), "");
            Require(pointApi.Calls == 3 && notices.Last().StartsWith("Punkt przywracania") && batch.All(t => t.Value == "2"),
                "Profile batch must check once");

            foreach (var notice in notices.Distinct())
            {
                // Each notice must translate and have an English entry. The failure notice is
                // exempt from the key lookup because it embeds the exception message.
                Require(UiText.Translate(notice) != null && (UiTranslations.En.ContainsKey(notice) || notice.StartsWith("Nie utworzono")),
                    "Notice without English: " + notice);
            }

            // A manager built without setting RestorePoints must have none, so creating restore
            // points is opt-in.
            Require(new ChangeManager(store, () => true, _ => throw new InvalidOperationException()).RestorePoints == null,
                "Tests and read-only tools must not create restore points by default");
        }
    }
}
