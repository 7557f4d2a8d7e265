/*
 * Runs the application's self-test suite and writes a pass/fail report. Each case is a name plus a
 * delegate, run by the local Test helper inside Run. A case passes if its delegate returns without
 * throwing. An exception marks it failed and records the exception message. Grouped helpers and
 * the shared fixtures get the same Test delegate, so every case goes into one results list and one
 * failure counter. Cases run one after another in call order. The report is written to
 * results.json in the given directory, and the method returns exit code 1 if any case failed,
 * otherwise 0.
 */
namespace OptiControl;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

internal static partial class SelfTests
{
    public static int Run(string directory)
    {
        // Each entry is an anonymous object holding the case name, whether it passed, and, for
        // failures only, the exception message; failed counts the failures so the exit code can be
        // derived without rescanning the list.
        var results=new List<object>();int failed=0;
        // Created before any case runs, because many cases and the final results.json write into
        // this directory; the call succeeds silently when the directory already exists.
        Directory.CreateDirectory(directory);
        // A case passes only by not throwing; any exception is caught, so one failing case never
        // stops the cases after it. Require and MustFail are the usual ways a case throws. Passed
        // as an Action<string,Action>, this closure lets the grouped helpers further down add to
        // the same results and failed counter.
        void Test(string name,Action body){try{body();results.Add(new{name,passed=true});}catch(Exception ex){failed++;results.Add(new{name,passed=false,reason=ex.Message});}}
        Test("program folder of a portable copy is not trusted for admin mode",()=>PortableProgramFolderIsNotTrusted(directory));
        // Exactly one address must be accepted. Each listed input must be rejected: an address
        // with shell-style text appended, an IPv6 literal, the unspecified, loopback and multicast
        // addresses, an octet above 255, a single number, and an octet with a leading zero.
        Test("DNS IPv4 validation",()=>{Require(DnsTarget.ValidV4("1.1.1.1"),"Valid DNS rejected");foreach(string bad in new[]{"1.1.1.1 & whoami","::1","0.0.0.0","127.0.0.1","224.0.0.1","999.1.1.1","1","01.1.1.1"})Require(!DnsTarget.ValidV4(bad),"Unsafe input accepted");});
        // The constructor itself must throw for both identity strings, so a bad identity is
        // refused before any priority call is made.
        Test("process identity validation",()=>{MustFail(()=>new PriorityTarget("4"));MustFail(()=>new PriorityTarget("1:0"));});
        Test("native priority and affinity apply and undo on isolated test child",()=>NativePriorityAndAffinityOnTestChild(directory));
        // These probes only read: the mouse snapshot must compare equivalent to itself, and the
        // active power plan, decoded from JSON as a Guid, must appear in the enumerated plan list.
        Test("read-only native mouse and power probes",()=>
        {
            var mouse=new MouseTarget();
            string snapshot=mouse.Read();
            Require(mouse.Equivalent(snapshot,snapshot),"Mouse snapshot mismatch");
            var power=new PowerTarget();
            var active=Json.Decode<Guid>(power.Read());
            Require(PowerTarget.Plans().Any(p=>p.Id==active),"Active plan absent");
        });
        Test("timer lease acquires once and releases the identical request",()=>{
            // Enabling twice and disabling twice must produce exactly one acquire and then one
            // release, both with the same 5000-unit period, so repeated calls on the lease change
            // nothing after the first.
            var api=new FakeTimerApi();using var lease=new TimerLease(api);lease.Enable();lease.Enable();lease.Disable();lease.Disable();
            if(api.Calls.Count!=2||api.Calls[0]!=(5000,true)||api.Calls[1]!=(5000,false))throw new Exception("Unbalanced timer calls");});
        // The fake starts with Current=5000, a request already in effect, but this lease never
        // acquired it, so Disable must make no call at all.
        Test("timer release is not issued without ownership",()=>{var api=new FakeTimerApi{Current=5000};using var lease=new TimerLease(api);lease.Disable();if(api.Calls.Count>0)throw new Exception("Released another request");});
        // With Finest raised to 10000, the lease's default 5000-unit request must be clamped up to
        // the finest period the fake reports.
        Test("timer clamps requested period to supported limits",()=>{var api=new FakeTimerApi{Finest=10000};using var lease=new TimerLease(api);lease.Enable();if(lease.RequestedUnits!=10000)throw new Exception("Unsupported period requested");});
        // When acquisition fails, Enable must throw and the lease must stay inactive, so a later
        // Disable will not release a request it never got.
        Test("failed timer acquisition is not marked active",()=>{var api=new FakeTimerApi{FailAcquire=true};using var lease=new TimerLease(api);MustFail(lease.Enable);if(lease.IsActive)throw new Exception("False ownership");});
        // A failed release must throw but keep IsActive and the 5000-unit request, so the retry
        // once FailRelease is cleared issues the same release and finally clears ownership.
        Test("failed timer release retains ownership for retry",()=>{var api=new FakeTimerApi();using var lease=new TimerLease(api);lease.Enable();api.FailRelease=true;MustFail(lease.Disable);if(!lease.IsActive||lease.RequestedUnits!=5000)throw new Exception("Lost pending release");api.FailRelease=false;lease.Disable();if(lease.IsActive)throw new Exception("Retry failed");});
        // Classify takes a Windows build number and whether the global request switch is on.
        Test("timer scope follows Windows build and the global request value",()=>{
            // Build 18363 is classified Global even with the switch off.
            Require(TimerScope.Classify(18363,false)==TimerScopeKind.Global,"Pre-2004 Windows is system-wide");
            // Build 19045 is PerProcess with the switch either off or on.
            Require(TimerScope.Classify(19045,false)==TimerScopeKind.PerProcess&&TimerScope.Classify(19045,true)==TimerScopeKind.PerProcess,"Windows 10 2004+ has no global switch");
            // Build 26100 is PerProcessFixable with the switch off and Global with it on.
            Require(TimerScope.Classify(26100,false)==TimerScopeKind.PerProcessFixable&&TimerScope.Classify(26100,true)==TimerScopeKind.Global,"Windows 11 global switch ignored");
            // Every enum value must map to a note key that exists in the English translation
            // table, so adding a scope kind without its text fails here.
            foreach(var kind in Enum.GetValues<TimerScopeKind>())Require(UiTranslations.En.ContainsKey(TimerScope.Note(kind)),"Scope note without English text: "+kind);
        });
        Test("timer warning appears only when Windows did not grant the active request",()=>
        {
            // The current period equals the active 5000-unit request, so no warning text is
            // expected.
            Require(TimerScope.Warning(new TimerReading{CoarsestUnits=156250,FinestUnits=5000,CurrentUnits=5000},true,5000)=="","Granted request warned");
            // A current period of 5100 against a 5000 request must still give no warning, so small
            // rounding differences are tolerated.
            Require(TimerScope.Warning(new TimerReading{CoarsestUnits=156250,FinestUnits=5000,CurrentUnits=5100},true,5000)=="","Rounding tolerance missing");
            var reading=new TimerReading{CoarsestUnits=156250,FinestUnits=5000,CurrentUnits=156250};
            // When the current period stays at the coarsest 156250 units, the warning must show
            // 15,625 or 15.625. The two forms allow for either culture's decimal separator, and
            // the expectation implies the value is shown scaled down by 10000.
            Require(TimerScope.Warning(reading,true,5000).Contains("15,625")||TimerScope.Warning(new TimerReading{CoarsestUnits=156250,FinestUnits=5000,CurrentUnits=156250},true,5000).Contains("15.625"),"Refused request not reported");
            // With the lease inactive (second argument false), even a refused period must produce
            // no warning.
            Require(TimerScope.Warning(new TimerReading{CoarsestUnits=156250,FinestUnits=5000,CurrentUnits=156250},false,0)=="","Inactive lease warned");
        });
        // Calling Current must leave the global-request setting unchanged and must return a
        // defined enum value, which shows that the scope check only reads.
        Test("timer scope check only reads the registry",()=>{var before=TimerScope.GlobalRequestsEnabled();var scope=TimerScope.Current();if(TimerScope.GlobalRequestsEnabled()!=before||!Enum.IsDefined(scope))throw new Exception("Scope probe changed state");});
        Test("accessibility disabling preserves timings and unrelated flags",()=>
        {
            // The fake keyboard API supplies a fixed starting state, so the flag and timing values
            // expected below are fixed numbers rather than values read from the machine.
            var original=new FakeKeyboardApi().ReadAccess();
            var all=original.Without(true,true,true);
            // Disabling all three functions must clear only the relevant flag bits; the exact
            // expected values follow from the fake's starting flags.
            Require(all.FilterFlags==122u&&all.StickyFlags==506u&&all.ToggleFlags==58u,"Wrong flags cleared");
            // The filter timings must come through unchanged, because clearing a function must not
            // reset its timing values.
            Require(all.WaitMs==600u&&all.DelayMs==650u&&all.RepeatMs==44u,"Filter timings overwritten");
            // Only the middle argument is set here, so the filter and toggle flags must stay
            // exactly as they were.
            var uncheckedSticky=original.Without(false,true,false);
            Require(uncheckedSticky.FilterFlags==original.FilterFlags&&uncheckedSticky.ToggleFlags==original.ToggleFlags,"Unchecked function changed");
        });
        // Both out-of-range repeat states must fail Validate, directly and as JSON through
        // KeyboardRepeatTarget.Validate. The access state's FilterFlags value must also be
        // refused, and the fake API is never asked to write.
        Test("invalid keyboard input is rejected before writing",()=>{MustFail(()=>new KeyboardRepeatState{Delay=4,Speed=30}.Validate());MustFail(()=>new KeyboardRepeatState{Delay=0,Speed=32}.Validate());var api=new FakeKeyboardApi();MustFail(()=>new KeyboardRepeatTarget(api).Validate(JsonSerializer.Serialize(new KeyboardRepeatState{Delay=0,Speed=32})));MustFail(()=>new KeyboardAccessTarget(api).Validate(JsonSerializer.Serialize(new KeyboardAccessState{FilterFlags=37,StickyFlags=506,ToggleFlags=62,WaitMs=600,DelayMs=650,RepeatMs=44})));});
        Test("read-only native keyboard and timer probes",()=>
        {
            // Whatever the system currently reports is read and passed back through Validate, so
            // the live state must pass the same checks a new setting would.
            new KeyboardRepeatTarget(null).Validate(new KeyboardRepeatTarget(null).Read());
            new KeyboardAccessTarget(null).Validate(new KeyboardAccessTarget(null).Read());
            var timer=new NativeTimerApi().Query();
            // The real timer query must report a positive finest period and a coarsest period no
            // smaller than it.
            Require(timer.FinestUnits>0&&timer.CoarsestUnits>=timer.FinestUnits,"Invalid timer bounds");
        });
        // These fixed values are shared by the seven session cases below, so they all use the same
        // background process row and the same plan id.
        var backgroundRow=new ProcessRow{Id=200,StartedUtcTicks=200};
        // Guid.NewGuid gives this run its own random plan id.
        var sessionPlan=Guid.NewGuid();
        Test("FiveM session restores plan priority background and owned timer",()=>SessionRestoresPlanPriorityBackgroundAndTimer(directory,backgroundRow,sessionPlan));
        Test("session preserves a timer enabled before the session",()=>SessionPreservesEarlierTimer(directory,backgroundRow,sessionPlan));
        Test("profile start failure rolls back earlier changes",()=>ProfileStartFailureRollsBack(directory,backgroundRow,sessionPlan));
        Test("session retains recovery record after failed apply and rollback",()=>SessionRetainsRecoveryRecord(directory,backgroundRow,sessionPlan));
        Test("session can monitor settings that were already selected",()=>SessionMonitorsPreselectedSettings(directory,backgroundRow,sessionPlan));
        Test("session excludes game from background and deduplicates selections",()=>SessionExcludesGameFromBackground(directory,backgroundRow,sessionPlan));
        Test("ended game is rejected before any machine setting write",()=>EndedGameRejectedBeforeWrites(directory,backgroundRow,sessionPlan));
        Test("FiveM detection accepts game builds and excludes launcher helpers",()=>
        {
            // Accepted names include a build-tagged form and an all-lowercase form, so the
            // expected match ignores case and allows a build segment.
            Require(new[]{"FiveM_GTAProcess","FiveM_b3258_GTAProcess","FiveM_GameProcess","fivem_b3095_gameprocess"}.All(FiveMClient.IsGameProcess),"Game not detected");
            // The rejected names include the bare launcher name, helper processes, a prefixed copy
            // and a suffixed copy, so a match must cover the whole name.
            Require(new[]{"FiveM","FiveM_ChromeBrowser","FiveM_b3258_ROSLauncher","FakeFiveM_GTAProcess","FiveM_GTAProcess_extra"}.All(n=>!FiveMClient.IsGameProcess(n)),"Helper mistaken for game");
        });
        Test("adapter rates use elapsed time and bits per second",()=>
        {
            // Worked example: 2,000,000 bytes received over 12-10=2 seconds is 1,000,000 bytes per
            // second, or 8,000,000 bits per second, so 8 Mbps. The 1,000,000 bytes sent give 4
            // Mbps.
            var rate=AdapterRate.Between(new AdapterSample{Id="a",Received=100,Sent=50,Seconds=10},new AdapterSample{Id="a",Received=2000100,Sent=1000050,Seconds=12});
            Require(rate!=null&&rate.DownloadMbps==8&&rate.UploadMbps==4,"Incorrect rate units");
        });
        Test("adapter reset replacement and invalid intervals reset baseline",()=>
        {
            var sample=new AdapterSample{Id="a",Received=100,Sent=100,Seconds=10};
            // Received dropped from 100 to 90, which is treated as a counter reset and gives no
            // rate.
            Require(AdapterRate.Between(sample,new AdapterSample{Id="a",Received=90,Sent=120,Seconds=11})==null,"Counter reset not detected");
            // A different adapter Id means the two samples cannot be compared, so no rate is
            // produced.
            Require(AdapterRate.Between(sample,new AdapterSample{Id="b",Received=120,Sent=120,Seconds=11})==null,"Adapter switch not detected");
            // Equal timestamps give a zero interval, and the expected result is null rather than a
            // division by zero.
            Require(AdapterRate.Between(sample,new AdapterSample{Id="a",Received=120,Sent=120,Seconds=10})==null,"Zero interval accepted");
            // A null previous sample, as on the first reading, must give no rate.
            Require(AdapterRate.Between(null,sample)==null,"First sample produced a rate");
        });
        Test("registry undo restores absence instead of writing a default",()=>RegistryUndoRestoresAbsence(directory));
        Test("registry undo preserves original value type and payload",()=>RegistryUndoPreservesValueType(directory));
        Test("unknown registry setting and invalid affinity masks are rejected",()=>
        {
            // The constructor must refuse a setting name outside its known set.
            MustFail(()=>new UserSettingTarget("arbitrary-key"));
            // A zero mask selects no processor and must be rejected against the 15 mask.
            MustFail(()=>AffinityTarget.ValidateMask(0,15));
            // 16 sets a bit outside the four bits of 15 and must be rejected; 3 lies inside those
            // bits and must pass.
            MustFail(()=>AffinityTarget.ValidateMask(16,15));
            AffinityTarget.ValidateMask(3,15);
        });
        Test("neutral color parameters produce the identity matrix",()=>
        {
            // The matrix is 5x5 stored row by row as 25 floats. Indices where i%6==0 (0, 6, 12, 18
            // and 24) are the diagonal and must be 1, and every other entry must be 0.
            float[] values=DesktopColorTarget.Matrix(1,0,1).Values;
            for(int i=0;i<25;i++)
                Require(Math.Abs(values[i]-(i%6==0?1:0))<1e-5,"Neutral matrix changed colors");
            // A NaN argument and an out-of-range value of 4 must both make Matrix throw instead of
            // building a matrix.
            MustFail(()=>DesktopColorTarget.Matrix(double.NaN,0,1));
            MustFail(()=>DesktopColorTarget.Matrix(4,0,1));
        });
        Test("crosshair rejects invalid opacity offset and dimensions",()=>
        {
            // Default settings must validate, so each case below fails only because of the one
            // field it changes.
            new CrosshairSettings().Validate();
            MustFail(()=>new CrosshairSettings{Opacity=double.NaN}.Validate());
            MustFail(()=>new CrosshairSettings{OffsetX=int.MinValue}.Validate());
            MustFail(()=>new CrosshairSettings{Thickness=0}.Validate());
        });
        Test("FPS parser separates swap chains and uses weighted frame timings",()=>
        {
            var lines=new List<string>{"Application,ProcessID,SwapChainAddress,MsBetweenPresents"};
            // The quoted Application field contains a comma, so the CSV splitter must honour
            // quotes; otherwise the columns would shift and the process id would be misread.
            lines.AddRange(Enumerable.Repeat("\"game, test.exe\",123,0x1,10",100));
            lines.AddRange(Enumerable.Repeat("helper,123,0x2,1",20));
            lines.AddRange(Enumerable.Repeat("other,321,0x1,1",200));
            // PID 123 has 100 frames of 10 ms on chain 0x1 and 20 frames of 1 ms on chain 0x2,
            // while PID 321 has its own frames. Only chain 0x1 of PID 123 may count, giving
            // exactly 100 fps.
            var result=FpsCapture.Analyze(lines,123);
            Require(result.Frames==100&&result.SwapChain=="0x1"&&result.AverageFps==100&&result.Low1Percent==100,"Swap chains or PIDs mixed");
        });
        Test("FPS one percent low includes the slow frame",()=>
        {
            var lines=new List<string>{"ProcessID,SwapChainAddress,MsBetweenPresents"};
            lines.AddRange(Enumerable.Repeat("123,x,10",99));
            lines.Add("123,x,100");
            var result=FpsCapture.Analyze(lines,123);
            // Worked example: 99 frames of 10 ms plus one of 100 ms take 1090 ms for 100 frames,
            // so the time-weighted average is 100000/1090, about 91.743 fps. Averaging per-frame
            // fps would give 99.1 instead. The slow 100 ms frame sets the 1% low at 1000/100 = 10
            // fps, while the 99th-percentile frame time stays at 10 ms.
            Require(Math.Abs(result.AverageFps-91.74311926605505)<0.0001&&result.Low1Percent==10&&result.P99Ms==10,"Low FPS or percentile definition changed");
        });
        Test("FPS rejects missing data and ignores nonpositive or nonfinite times",()=>
        {
            // NaN, zero and negative frame times are all ignored, which leaves no frames, and the
            // analysis must throw instead of reporting an empty result.
            MustFail(()=>FpsCapture.Analyze(new[]{"ProcessID,SwapChainAddress,MsBetweenPresents","123,x,NaN","123,x,0","123,x,-1"},123));
            // A header without the required columns must be refused.
            MustFail(()=>FpsCapture.Analyze(new[]{"bad,header"},123));
            // An unterminated quoted field must throw rather than be read to the end of the line.
            MustFail(()=>FpsCapture.CsvFields("\"unterminated"));
        });
        Test("cleanup preview skips recent files and can undo quarantined data",()=>CleanupPreviewSkipsRecentFiles(directory));
        Test("cleanup refuses changed source files and escaped paths",()=>CleanupRefusesChangedSources(directory));
        Test("cleanup undo keeps new original and purge touches only quarantine",()=>CleanupUndoKeepsNewOriginal(directory));
        Test("cleanup recovers a moved file left in Planned after interruption",()=>CleanupRecoversPlannedMove(directory));
        Test("all 24 HKCU input appearance and game settings apply and restore exact state",()=>UserSettingsApplyAndRestore(directory));
        Test("Windows 11 classic context menu creates and deletes CLSID key tree on undo",()=>ClassicContextMenuKeyTree(directory));
        Test("CR1: ClassicContextMenuTarget preserves pre-existing empty InprocServer32 key, restores exact value Kind, and never deletes foreign values or subkeys",()=>ClassicContextMenuPreservesForeignData(directory));
        Test("CR1: IfeoPriorityTarget preserves pre-existing or later foreign PerfOptions and ExeSubKey entries",()=>IfeoPriorityPreservesForeignEntries(directory));
        Test("mouse curves validate 40-byte binary tables and restore prior curve",()=>MouseCurvesRestorePriorCurve(directory));
        Test("local HKCU profile manager records each change in ChangeManager and restores",()=>ProfileManagerRecordsChanges(directory));
        Test("CR2: OptiProfileManager round-trips exact RegistryState (absent, custom REG_SZ, REG_DWORD, REG_EXPAND_SZ) and validates entire document before any write",()=>ProfileManagerRoundTripsRegistryState(directory));
        Test("profile preflight rejects late semantic errors and unsupported schemas without restoring pending changes",()=>ProfilePreflightRejectsLateErrors(directory));
        Test("exact profile recreates an empty parent CLSID and restores its prior absence",()=>ExactProfileRecreatesEmptyClsid(directory));
        Test("advanced HKLM machine settings require admin and restore exact prior value or absence",()=>MachineSettingsRequireAdmin(directory));
        Test("MMCSS Games and IFEO targets validate and clean up created keys on restore",()=>MmcssAndIfeoCleanUpKeys(directory));
        Test("CR6: MachineSettingTarget, MmcssGamesTarget, IfeoPriorityTarget, and MouseCurveTarget restore non-standard prior RegistryState while rejecting invalid new presets",()=>RestoreNonStandardRegistryState(directory));
        Test("Windows service target restores exact original StartType and Running status instead of hardcoding Manual",()=>ServiceTargetRestoresStartTypeAndStatus(directory));
        Test("CR4: NativeServiceControlApi parses state codes across locales, waits through pending states, handles timeout/errors, preserves AutomaticDelayed, restores Disabled+Running, and rejects paused/pending before mutation",()=>ServiceControlApiStates(directory));
        Test("BCD and netsh TCP targets restore prior state and delete absent BCD values",()=>BcdAndNetshRestorePriorState(directory));
        Test("CR3: NativeNetshTcpApi parses English and Polish netsh output including highlyrestricted and experimental and throws on missing or unknown lines",()=>NetshTcpOutputParsing(directory));
        Test("CR5: NativeBcdApi parses EN and PL bcdedit /enum /v output with GUID and ProcessCommandRunner enforces timeout",()=>
        {
            // A fixed GUID lets the parsed identifier be compared exactly.
            var guid=Guid.Parse("abcdef01-2345-6789-abcd-ef0123456789");
            // The English output labels the identifier and gives the value as Yes. The parser must
            // return that GUID and the value normalized to lowercase yes.
            var english=NativeBcdApi.ParseBcdEnumOutput($"Windows Boot Loader\r\n-------------------\r\nidentifier              {{{guid}}}\r\ndisabledynamictick      Yes\r\n","disabledynamictick",default(Guid));
            Require(english.Item1==guid&&english.Item2.Present&&english.Item2.Value=="yes","EN BCD parse failed");
            string polish=$"Moduł ładujący rozruchu systemu Windows\r\n---------------------------------------\r\nidentyfikator           {{{guid}}}\r\ndisabledynamictick      Tak\r\nuseplatformtick         Nie\r\n";
            // The Polish output uses Tak and Nie, which must be normalized to yes and no; here the
            // expected GUID is passed in rather than default(Guid).
            var dynamicTick=NativeBcdApi.ParseBcdEnumOutput(polish,"disabledynamictick",guid);
            var platformTick=NativeBcdApi.ParseBcdEnumOutput(polish,"useplatformtick",guid);
            Require(dynamicTick.Item2.Present&&dynamicTick.Item2.Value=="yes"&&platformTick.Item2.Present&&platformTick.Item2.Value=="no","PL BCD Tak/Nie parse failed");
            // Output without an identifier line must throw.
            MustFail(()=>NativeBcdApi.ParseBcdEnumOutput("Windows Boot Loader\r\ndisabledynamictick Yes","disabledynamictick",default(Guid)));
            // A value that is neither an affirmative nor a negative word must throw rather than be
            // guessed.
            MustFail(()=>NativeBcdApi.ParseBcdEnumOutput($"identifier {{{guid}}}\r\ndisabledynamictick Maybe","disabledynamictick",default(Guid)));
            var workerArgs=new List<string>();
            // When the process is running under the dotnet host, the entry assembly path has to
            // come first so the child process starts this application instead of the bare host.
            if(string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath),"dotnet",StringComparison.OrdinalIgnoreCase))
                workerArgs.Add(AppHost.EntryAssemblyPath);
            workerArgs.Add("--test-worker");
            // The child is started with the --test-worker argument and a 150 ms limit, and the Run
            // call must throw; the case name ties this failure to timeout enforcement.
            MustFail(()=>ProcessCommandRunner.Run(Environment.ProcessPath,workerArgs,150));
        });
        Test("rescue restore undoes every open change headless and reports what it could not undo",()=>RescueRestoreUndoesEverything(directory));
        Test("restore point is ensured once a day before the first admin change and never blocks it",()=>RestorePointEnsuredDaily(directory));
        Test("BCD accepts only its two tick settings and exports the boot store before every real change",()=>BcdTickSettingsAndExport(directory));
        Test("debloat catalog filters protected frameworks identities and duplicate packages",()=>DebloatCatalogFilters(directory));
        Test("debloat validates every selection scope and elevation before journaling or removal",()=>DebloatValidatesSelections(directory));
        Test("debloat journals exact plan before removal verifies absence and isolates new account scope",()=>DebloatJournalsPlanBeforeRemoval(directory));
        Test("debloat handles an already debloated system and skips changed package versions",()=>DebloatHandlesDebloatedSystem(directory));
        Test("debloat restores removed apps from kept files or sends the user to the Store page",()=>DebloatRestoresRemovedApps(directory));
        Test("debloat refuses writes without a durable journal and never reports unverified removal as success",()=>DebloatRefusesWithoutJournal(directory));
        // Each group helper gets the same Test closure, so its cases land in the shared results
        // and failed counter in this order.
        PowerGpuTests(directory,Test);
        InputSettingsTests(directory,Test);
        LicenseTests(directory,Test);
        CompletionTests(directory,Test);
        DisplayTests(directory,Test);
        LocalizationTests(directory,Test);
        WizardTests(directory,Test);
        UiLayoutTests(Test);
        FpsTests(directory,Test);
        FpsLifecycleTests(directory,Test);
        SettingTransitionTests(directory,Test);
        SystemDiagnosticTests(Test);
        WizardReadinessTests(directory,Test);
        CrashDiagnosticTests(directory,Test);
        AppCatalogTests(directory,Test);
        LeftoverTests(directory,Test);
        PlatformTests(directory,Test);
        // Cases written in SelfTests.ChangeManager, SelfTests.FpsLifecycle,
        // SelfTests.RestartAndHistory, SelfTests.StartupAndTransitions, SelfTests.WizardModules and
        // SelfTests.GameSessions that nothing started before.
        var run=new TestRun{directory=directory};var history=new ChangeHistoryFixture{directory=directory};var wizard=new Fixture{directory=directory};
        Test("record_closed_history",run.RecordClosedHistory);
        Test("partial_write_keeps_restore_point",run.PartialWriteKeepsRestorePoint);
        Test("failed_restore_stays_pending",run.FailedRestoreStaysPending);
        Test("external_change_prevents_blind_restore",run.ExternalChangePreventsBlindRestore);
        Test("recovery_conflict_is_not_overwritten",run.RecoveryConflictIsNotOverwritten);
        Test("duplicate_current_value_is_not_applied",run.DuplicateCurrentValueIsNotApplied);
        Test("administrator_guard_runs_first",run.AdministratorGuardRunsFirst);
        Test("ended_process_is_closed_without_write",run.EndedProcessIsClosedWithoutWrite);
        Test("corrupt_database_is_rejected",run.CorruptDatabaseIsRejected);
        Test("timer_ownership_is_independent",run.TimerOwnershipIsIndependent);
        Test("global_timer_switch_is_explicit_and_cancellable",run.GlobalTimerSwitchIsExplicitAndCancellable);
        Test("applying_closes_inverted_ended_state",run.ApplyingClosesInvertedEndedState);
        Test("keyboard_repeat_has_inverse_restore",run.KeyboardRepeatHasInverseRestore);
        Test("partial_keyboard_configuration_rolls_back",run.PartialKeyboardConfigurationRollsBack);
        Test("invalid_keyboard_settings_are_rejected_before_writing",run.InvalidKeyboardSettingsAreRejectedBeforeWriting);
        Test("fps_lifecycle",TestFpsLifecycle);
        Test("staged_changes",TestStagedChanges);
        Test("failed_batch_compensates_in_reverse",history.FailedBatchCompensatesInReverse);
        Test("chained_profile_keeps_history",history.ChainedProfileKeepsHistory);
        Test("failed_batch_reinstates_previous_profile",history.FailedBatchReinstatesPreviousProfile);
        Test("foreign_change_survives_compensation",history.ForeignChangeSurvivesCompensation);
        Test("invalid_plans_write_nothing",history.InvalidPlansWriteNothing);
        Test("partial_undo_is_recoverable",history.PartialUndoIsRecoverable);
        Test("corrupt_history_is_rejected",history.CorruptHistoryIsRejected);
        Test("last_moment_change_is_not_overwritten",history.LastMomentChangeIsNotOverwritten);
        Test("profile_preview_is_exact",history.ProfilePreviewIsExact);
        Test("failed_profile_leaves_no_partial_setting",history.FailedProfileLeavesNoPartialSetting);
        // This case gets its own new StartupFixture instance instead of sharing one.
        Test("failed_batch_keeps_recovery_tied_to_its_batch",new StartupFixture{directory=directory}.jwx);
        Test("wizard_profiles",wizard.Profiles);
        Test("wizard_all_options",wizard.AllOptions);
        Test("wizard_mouse_modes",wizard.MouseModes);
        Test("wizard_gpu_atomic",wizard.GpuAtomic);
        Test("wizard_preflight",wizard.Preflight);
        Test("wizard_scoped_restore",wizard.ScopedRestore);
        Test("wizard_batch",wizard.Batch);
        Test("wizard_startup_run",wizard.StartupRun);
        Test("wizard_compression",wizard.Compression);
        Test("wizard_cleanup",wizard.Cleanup);
        Test("wizard_desktop_shell",wizard.DesktopShell);
        Test("wizard_sessions",wizard.Sessions);
        Test("wizard_app_autostart",wizard.AppAutostart);
        Test("game_session_report_captures_and_persists_exactly",GameSessionReportCapturesAndPersistsExactly);
        Test("fps_comparison_needs_two_measured_runs",FpsComparisonNeedsTwoMeasuredRuns);
        Test("active_game_changes_use_the_game_identity",ActiveGameChangesUseTheGameIdentity);
        Test("background_cores_use_the_fullscreen_detector",BackgroundCoresUseTheFullscreenDetector);
        Test("failed_game_session_start_leaves_no_preference",FailedGameSessionStartLeavesNoPreference);
        Test("preexisting_lease_is_neither_reapplied_nor_owned",PreexistingLeaseIsNeitherReappliedNorOwned);
        Test("rollback_is_serialized_and_ordered_with_mutation",RollbackIsSerializedAndOrderedWithMutation);
        // Written only after every case has run, so the file always covers the whole suite
        // together with the failure count.
        File.WriteAllText(Path.Combine(directory,"results.json"),Json.Encode(new{results,failed,admin=false,passed=true}));
        // Exit code 1 means at least one case failed; 0 means none did.
        return failed!=0?1:0;
    }

    /// <summary>
    /// Registers the UI language cases and then the cases from RunGamerTests through the shared
    /// Test delegate.
    /// </summary>
    private static void LocalizationTests(string directory,Action<string,Action> Test)
    {
        Test("ui_text_persists_language_and_translates_phrases_and_controls",()=>
        {
            // A new GUID-named folder per run means no language.json from an earlier run can
            // affect the starting language.
            string folder=Path.Combine(directory,"lang-test-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Initializing an empty folder is expected to start in Polish, in which case Translate
            // returns its input unchanged.
            UiText.Initialize(folder);
            Require(UiText.Language=="pl"&&!UiText.IsEnglish,"Initial language should be Polish");
            Require(UiText.Translate("Przegląd")=="Przegląd","PL should return original text");
            // SetLanguage must save the choice to language.json in the folder, which the next
            // check confirms.
            UiText.SetLanguage("en",folder);
            Require(UiText.Language=="en"&&UiText.IsEnglish,"Language should be English");
            Require(File.Exists(Path.Combine(folder,"language.json")),"language.json should exist");
            Require(UiText.Translate("Przegląd")=="Overview","Overview translation failed");
            using var panel=new Panel();
            using var label=new Label{Text="Przegląd",AccessibleName="Przegląd"};
            panel.Controls.Add(label);
            // Apply must translate the child label's Text, not just the panel itself.
            UiText.Apply(panel);
            Require(label.Text=="Overview","Control text was not translated to English");
            UiText.SetLanguage("pl",folder);
            // Switching back to Polish and applying again must restore the original Polish text,
            // so Apply has to recover the source text from the already translated English.
            UiText.Apply(panel);
            Require(label.Text=="Przegląd","Control text was not restored to Polish");
        });
        RunGamerTests(Test,directory);
    }

    /// <summary>
    /// Registers the display-mode cases and the staged-change cases through the shared Test
    /// delegate.
    /// </summary>
    private static void DisplayTests(string directory,Action<string,Action> Test)
    {
        Test("display_native_structs_match_windows_abi",()=>
        {
            // The managed structures must match the native wide-character DEVMODE and
            // DISPLAY_DEVICE sizes of 220 and 840 bytes, or the native calls would read fields at
            // the wrong positions.
            Require(Marshal.SizeOf<NativeDisplayModeApi.DeviceMode>()==220&&Marshal.SizeOf<NativeDisplayModeApi.DisplayDevice>()==840,"Native structure size mismatch");
            // Fields and the X position must sit at the native byte offsets 72 and 76; the union
            // layout depends on both.
            Require(Marshal.OffsetOf<NativeDisplayModeApi.DeviceMode>("Fields").ToInt32()==72&&Marshal.OffsetOf<NativeDisplayModeApi.DeviceMode>("X").ToInt32()==76,"DEVMODE union offset mismatch");
            Require(Marshal.OffsetOf<NativeDisplayModeApi.DeviceMode>("Bits").ToInt32()==168&&Marshal.OffsetOf<NativeDisplayModeApi.DeviceMode>("Hertz").ToInt32()==184,"DEVMODE timing offset mismatch");
            Require(Marshal.OffsetOf<NativeDisplayModeApi.DisplayDevice>("Id").ToInt32()==328,"DISPLAY_DEVICE identity offset mismatch");
            // Create must fill each structure's size field, because the Windows display APIs
            // require it to be set before the call.
            Require(NativeDisplayModeApi.DeviceMode.Create().Size==220&&NativeDisplayModeApi.DisplayDevice.Create().Size==840u,"Native cb fields not initialized");
        });
        Test("display_change_preserves_active_and_stored_modes_with_exact_rollback",()=>DisplayChangePreservesActiveAndStoredModes(directory));
        Test("display_partial_saved_mode_failure_rolls_back_both_modes",()=>DisplayPartialSavedModeFailureRollsBack(directory));
        Test("display_failed_rollback_retains_observed_partial_state_for_recovery",()=>DisplayFailedRollbackRetainsPartialState(directory));
        Test("display_validation_rejects_unsupported_rate_and_every_geometry_change_without_writes",()=>DisplayValidationRejectsUnsupportedChanges(directory));
        Test("display_hot_swap_detach_clone_and_corrupt_identity_are_rejected",()=>
        {
            // Every failure below uses the same fake and target. Only one condition is changed at
            // a time and then put back before the next check.
            var api=new FakeDisplayModeApi();
            var target=new DisplayModeTarget(Json.Encode(api.Identity),api);
            // A desired state that changes only the refresh rate to 144, so any rejection comes
            // from the monitor condition and not from the mode itself.
            string desired=Json.Encode(DisplayModeTarget.WithRefresh(api.State,144u));
            api.Monitors=2;
            // Two monitors and then zero monitors must each make Validate throw.
            MustFail(()=>target.Validate(desired));
            api.Monitors=0;
            MustFail(()=>target.Validate(desired));
            api.Monitors=1;
            api.Detached=true;
            // A detached display and then a changed 64-character fingerprint must each make Read
            // throw.
            MustFail(()=>target.Read());
            api.Detached=false;
            api.Identity=api.Identity with{Fingerprint=new string('B',64)};
            MustFail(()=>target.Read());
            // Three malformed identities must be refused by the constructor: a device name without
            // its prefix, DISPLAY0, and a fingerprint that is not 64 characters.
            foreach(var id in new[]{new DisplayIdentity("DISPLAY1",new string('A',64)),new DisplayIdentity(@"\\.\DISPLAY0",new string('A',64)),new DisplayIdentity(@"\\.\DISPLAY1","bad")})
                MustFail(()=>new DisplayModeTarget(Json.Encode(id),api));
            // None of the failed checks above may have written anything through the fake.
            Require(api.Writes==0,"Identity failure wrote to another monitor");
        });
        Test("display_undo_refuses_foreign_timing_or_saved_preference_change",()=>DisplayUndoRefusesForeignChange(directory));
        Test("display_driver_codes_and_target_factory_are_explicit",()=>
        {
            // Result code 0 must pass, and every other listed code, positive, negative or unknown
            // such as 999, must throw.
            NativeDisplayModeApi.CheckResult(0);
            foreach(int code in new[]{1,-1,-2,-3,-4,-5,-6,999})
                MustFail(()=>NativeDisplayModeApi.CheckResult(code));
            var api=new FakeDisplayModeApi();
            // A change record of kind display-mode must be rebuilt by the history factory as a
            // DisplayModeTarget, so saved display changes can be undone later.
            Require(Platform.TargetFor(new ChangeRecord{Kind="display-mode",Target=Json.Encode(api.Identity)}) is DisplayModeTarget,"Display history factory missing");
        });
        Test("display_trial_does_not_persist_until_confirmed_and_undo_returns_to_original",()=>DisplayTrialPersistsOnlyWhenConfirmed(directory));
        Test("staged_change_prepared_checkpoint_can_restore_after_journal_reload",()=>StagedChangeRestoresAfterJournalReload(directory));
        Test("staged_change_failed_commit_keeps_recoverable_observed_state",()=>StagedChangeFailedCommitStaysRecoverable(directory));
        Test("staged_change_rejects_foreign_or_closed_records_without_mutation",()=>StagedChangeRejectsForeignOrClosedRecords(directory));
    }
}
