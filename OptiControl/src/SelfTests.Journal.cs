/*
 * Each case is registered through the Test callback and is built from a JournalStore over a file
 * in the given directory, a ChangeManager bound to one fake target and a FakeElevation, or a fake
 * native API. A case fails only by throwing when the journal state, restore counts or a fake's
 * value differ from what it expects. Cases that resolve targets by kind register a unique kind
 * with Platform.RegisterTarget and map it back to UnknownTarget in finally, so the fixture factory
 * does not leak into later cases. Many cases reuse the same journal.json path, so each one sees
 * whatever file the earlier cases left there.
 */
namespace OptiControl;
using System.Text;
using System.Text.Json;

// These cases target an earlier journal model (string record ids, JournalStore, a per-target
// ChangeManager with its own targets and fakes) that contradicts ChangeRecord/ChangeManager, so
// the file stays out of the build.
internal static partial class SelfTests
{
    /// <summary>
    /// Test receives each case's name and body. Case order matters because of the shared
    /// journal.json file.
    /// </summary>
    private static void JournalModelTests(string directory, Action<string, Action> Test)
    {
        // A second JournalStore over the same path must load exactly one record, which shows that
        // Append reached the file and was not kept only in memory.
        Test("journal is durable before OS write",()=>{string p=Path.Combine(directory,"journal.json");var s=new JournalStore(p);s.Append(new(){Id=Guid.NewGuid().ToString("N"),Kind="fake",State="Planned"});if(new JournalStore(p).Load().Count!=1)throw new Exception("Record missing");});
        Test("restore everything unwinds all open changes and keeps going past a failing one",()=>
        {
            // The deliberately odd kind name keeps the BrokenTarget registration from colliding
            // with any real kind.
            const string Kind="selftests-restore-everything-failing-kind-unique-zzz";
            // With this factory in place, the broken record's restore builds a BrokenTarget from
            // its stored state, so RestoreEverything has one record that is expected to fail.
            Platform.RegisterTarget(Kind,s=>new BrokenTarget(s));
            try
            {
                string p=Path.Combine(directory,"everything-restore.json");
                var store=new JournalStore(p);
                // The target starts at serialized 1 but already holds "2", standing for a change
                // that was applied. Restoring its Applied record must bring Json back to "1".
                var good=new FakeTarget(JsonSerializer.Serialize(1)){Json="2"};
                var bad=new ChangeRecord(){Id="selftests-bad-"+Guid.NewGuid().ToString("N"),Kind=Kind,DisplayName="Broken",BeforeState=JsonSerializer.Serialize(1),DesiredState=JsonSerializer.Serialize(2),State="Applied",OwnerProcessId=Environment.ProcessId};
                store.Append(Tx(good,"Applied"));store.Append(bad);
                // The counts are checked as lower bounds. One Failed and one Restored together
                // prove that the failing record did not stop the loop before the healthy one.
                var r=ChangeManager.RestoreEverything(p);
                if(r.Failed<1)throw new InvalidOperationException("Expected the broken record to fail");
                if(r.Restored<1)throw new InvalidOperationException("Healthy record was not restored");
                if(good.Json!="1")throw new InvalidOperationException("Healthy target value was not reverted");
            }
            finally{Platform.RegisterTarget(Kind,s=>new UnknownTarget(s));}
        });
        Test("apply and restore previous state",()=>{var t=new FakeTarget("A");var m=new ChangeManager(new JournalStore(Path.Combine(directory,"journal.json")),t,new FakeElevation());Assert.Equal("Applied",m.Apply("B").State);Assert.Equal("B",t.Json);Assert.Equal("Restored",m.Restore().State);Assert.Equal("A",t.Json);});
        Test("admin restore writes back only sealed journal records",()=>{
            string p=Path.Combine(directory,"elevated-journal.json");const string Kind="selftests-elevated-kind-unique-zzz";
            Platform.RegisterTarget(Kind,s=>new FakeTarget(s));
            try{
                var store=new JournalStore(p);
                // Only this record is sealed. The unsealed one is journaled beside it and must
                // never appear among the ids that RestoreRecords returns.
                var sealedRecord=new ChangeRecord{Id="selftests-elevated-"+Guid.NewGuid().ToString("N"),Kind=Kind,BeforeState="1",DesiredState="2",State="Applied",OwnerProcessId=Environment.ProcessId}.Seal();
                var unsealed=new ChangeRecord{Id="selftests-unsealed-"+Guid.NewGuid().ToString("N"),Kind=Kind,BeforeState="3",DesiredState="4",State="Applied",OwnerProcessId=Environment.ProcessId};
                store.Append(sealedRecord);store.Append(unsealed);
                if(JournalStore.RestoreRecords(p).Contains(unsealed.Id))throw new Exception("Elevated restore accepted record Id outside journal");
                if(JournalStore.RestoreRecords(p).Count!=1)throw new Exception("Elevated restore returned records outside the sealed journal");
                // The file is rewritten as two lines, the sealed record's JSON followed by the
                // file's original first line, in UTF-8 without a byte-order mark.
                // RestoreEverything over that file must then report at least one failure.
                string protected_=sealedRecord.Json();string[] lines=File.ReadAllLines(p);File.WriteAllText(p,protected_+Environment.NewLine+lines[0]+Environment.NewLine,new UTF8Encoding(false));
                if(ChangeManager.RestoreEverything(p).Failed==0)
                    throw new Exception("Elevated restore accepted an unsealed journal");
            }finally{Platform.RegisterTarget(Kind,s=>new UnknownTarget(s));}
        });
        Test("closed admin record reopened outside the app cannot be replayed",()=>
        {
            string p=Path.Combine(directory,"protected-restore.json");
            const string Kind="selftests-protected-restore-unique-zzz";
            var ran=false;
            // FakeElevation(false) stands for a session without admin rights. Runs counts
            // elevation attempts, and the case requires it to stay at zero.
            var elevation=new FakeElevation(false);
            // The ran flag records whether the restore ever built a target for this kind.
            Platform.RegisterTarget(Kind,s=>{ran=true;return new FakeTarget(s);});
            try
            {
                // The record is privileged and sealed, and it is left in the Applied state as if
                // it had been reopened.
                var record=new ChangeRecord{Id="selftests-protected-"+Guid.NewGuid().ToString("N"),Kind=Kind,BeforeState="1",DesiredState="2",State="Applied",OwnerProcessId=Environment.ProcessId,Privileged=true}.Seal();
                File.WriteAllText(p,record.Json()+"\n",new UTF8Encoding(false));
                // The permit is written over the journal's current bytes. The case then requires
                // exactly one failure, no elevation run and no target construction.
                ChangeManager.WriteRestorePermit(p,new byte[]{5},File.ReadAllBytes(p),[]);
                var result=ChangeManager.RestoreRecords(p,elevation,null);
                if(result.Failed!=1||elevation.Runs!=0||ran)
                    throw new Exception("Reopened record numbered permit data outside its signed authorization");
            }
            finally{Platform.RegisterTarget(Kind,s=>new UnknownTarget(s));}
        });
        // Fail makes the target's write throw. Apply must throw, and the value must be rolled back
        // to "A".
        Test("failed mutation rolls back partial write",()=>{var t=new FakeTarget("A"){Fail=true};var m=new ChangeManager(new JournalStore(Path.Combine(directory,"journal.json")),t,new FakeElevation());bool failed=false;try{m.Apply("B");}catch{failed=true;}if(!failed||t.Json!="A")throw new Exception("Rollback failed");});
        // Once FailRead is set, the read that confirms Restore fails. Restore must throw
        // InvalidOperationException, and a fresh store must show the record as Recoverable.
        Test("failed rollback remains recoverable",()=>{var p=Path.Combine(directory,"journal.json");var t=new FakeTarget("A");var m=new ChangeManager(new JournalStore(p),t,new FakeElevation());var record=m.Apply("B");t.FailRead=true;try{m.Restore();throw new Exception("Confirmation was skipped");}catch(InvalidOperationException){}if(new JournalStore(p).Load().Single(r=>r.Id==record.Id).State!="Recoverable")throw new Exception("Journal did not retain recovery source");});
        // "C" is set after Apply, outside the manager. Restore must refuse with
        // InvalidOperationException and leave "C" in place.
        Test("external setting is not overwritten on undo",()=>{var p=Path.Combine(directory,"journal.json");var t=new FakeTarget("A");var m=new ChangeManager(new JournalStore(p),t,new FakeElevation());m.Apply("B");t.Json="C";bool conflict=false;try{m.Restore();}catch(InvalidOperationException){conflict=true;}if(!conflict||t.Json!="C")throw new Exception("Foreign setting was changed");});
        // The second Apply fails through NextWriteFails, and "D" is then written from outside.
        // Recover of the first record must refuse rather than overwrite "D".
        Test("recovery does not overwrite a later external change",()=>{var p=Path.Combine(directory,"journal.json");var t=new FakeTarget("A");var m=new ChangeManager(new JournalStore(p),t,new FakeElevation());var record=m.Apply("B");t.NextWriteFails=true;try{m.Apply("C");}catch{}t.Json="D";bool conflict=false;try{m.Recover(record.Id);}catch(InvalidOperationException){conflict=true;}if(!conflict||t.Json!="D")throw new Exception("Recovery overwrote newer state");});
        // A RestoreFailed record left in the journal must make the new Apply throw.
        Test("duplicate pending resource rejected",()=>{var p=Path.Combine(directory,"journal.json");new JournalStore(p).Append(new(){Id=Guid.NewGuid().ToString("N"),Kind="registry-value",Target=@"HKCU\Software\OptiControl\SelfTest|X",State="RestoreFailed"});bool blocked=false;try{new ChangeManager(new JournalStore(p),new FakeTarget("A"),new FakeElevation()).Apply("B");}catch{blocked=true;}if(!blocked)throw new Exception("Conflict was accepted");});
        // A privileged target with elevation denied must make Apply throw. The journal file must
        // not exist afterwards, and the mutation lease must probe as Available.
        Test("admin operation rejected before any mutation",()=>{var p=Path.Combine(directory,"journal.json");var m=new ChangeManager(new JournalStore(p),new FakeTarget("A"){Priv=true},new FakeElevation(false));bool denied=false;try{m.Apply("B");}catch{denied=true;}if(!denied||File.Exists(p)||MutationLease.Probe(true)!=MutationLeaseState.Available)throw new Exception("Missing elevation changed state");});
        Test("ended process restoration does not touch another instance",()=>{
            string p=Path.Combine(directory,"ended-process.json");
            const string Kind="selftests-ended-process-unique-zzz";
            Platform.RegisterTarget(Kind,s=>new FakeTarget(s));
            // Adding 999999999 to this process's id names a different owner. Its OnProcessExit
            // record must be neither restored nor counted as failed here.
            try{new JournalStore(p).Append(new ChangeRecord{Kind=Kind,BeforeState="1",DesiredState="2",State="Recoverable",RestoreTrigger=RestoreTrigger.OnProcessExit,OwnerProcessId=Environment.ProcessId+999999999});
            var r=ChangeManager.RestoreEverything(p);if(r.Restored!=0||r.Failed!=0)throw new Exception("Ended-process setting was restored by another process");}finally{Platform.RegisterTarget(Kind,s=>new UnknownTarget(s));}
        });
        // "{bad" is invalid JSON. Load must throw InvalidDataException, keep the file and leave a
        // journal.json.corrupt-* copy beside it.
        Test("corrupt journal is not silently reset",()=>{string p=Path.Combine(directory,"journal.json");File.WriteAllText(p,"{bad");bool refused=false;try{new JournalStore(p).Load();}catch(InvalidDataException){refused=true;}if(!refused||!File.Exists(p)||Directory.GetFiles(directory,"journal.json.corrupt-*").Length==0)throw new Exception("Corrupt journal handling is unsafe");});
        Test("timer journal undo ignores global requests by other apps",()=>
        {
            var api=new FakeTimerApi{Current=FiveMTimerTarget.IdleUnits,CoarsestUnits=156250};
            // The holder plays another process's timer request, and its first Acquire is the only
            // native call the case allows.
            using var holder=new RealTimeRequestHolder(api);
            holder.Acquire();
            Require(api.Calls.Count==1,"Rival acquire issued a redundant native call");
            var target=new FiveMTimerTarget(api);var state=new ChangeManager(new JournalStore(Path.Combine(directory,"journal-external.json")),target,new FakeElevation());
            // The request that the journal applies while the holder is active must still come back
            // as Applied.
            Require(state.Apply(JsonSerializer.Serialize(new TimerState{RequestedUnits=5000,Enabled=true})).State==ChangeManager.Applied,"Post-only probe did not treat a process-relative request as unchanged");
            holder.Dispose();
            // Releasing the holder must leave Current at 5000 and issue no further native call.
            Require(api.Current==5000u&&api.Calls.Count==1,"Holder release changed the system value without native ownership");
            var disabled=JsonSerializer.Serialize(new TimerState{RequestedUnits=FiveMTimerTarget.IdleUnits,Enabled=false});
            // Validate runs on the disabled state before each Restore, and the restore must
            // succeed without changing Current.
            target.Validate(disabled);Require(state.Restore().State==ChangeManager.Restored&&api.Current==5000u,"External process response was treated as an OptiControl failure");
            holder.Acquire();
            Require(api.Calls.Count==1,"Rival clock was prematurely released");
            Require(state.Apply(JsonSerializer.Serialize(new TimerState{RequestedUnits=5000,Enabled=true})).State==ChangeManager.Applied,"Pre-2004 machine request was accepted for a per-process change");
            // A TimerLease enabled inside this block stands for this process's own request. Its
            // reading must report the request, the coarsest and the current units.
            using(var journal=new TimerLease(api))
            {
                journal.Enable();
                var same=Json.Decode<TimerReading>(target.Read());
                Require(same.RequestedUnits==5000&&same.CoarsestUnits==FiveMTimerTarget.IdleUnits&&same.CurrentUnits==5000,"Timer evidence omitted the native request clock's identity");
                target.Validate(disabled);Require(state.Restore().State==ChangeManager.Restored,"Foreign holder transferred native ownership");
                Require(api.Current==5000u,"Journal undo did not repaint the still-held holder clock");
            }
            Require(api.Current==5000u&&api.Calls.Count==1,"Another process's request was transferred to this journal");
            holder.Dispose();
            // Only the holder's final Dispose may return Current to the idle value.
            Require(api.Current==FiveMTimerTarget.IdleUnits,"Rival Dispose failed to release its own clock");
            new TimerLease(api).Dispose();
        });
        Test("global timer switch is an audited admin HKLM setting shown under the timer on Windows 11",()=>
        {
            var t=new GlobalTimerScopeTarget();
            // The global switch must validate as a machine-registry-value target on every
            // platform. The list checks below run only on Windows build 22000 or later.
            Platform.TargetFor(new(){Kind="machine-registry-value",Target=t.TargetId}).Validate(t.Desired);
            if(OperatingSystem.IsWindows()&&Environment.OSVersion.Version.Build>=22000)
            {
                if(!MachineSettings.List().Any(s=>s.Id==t.TargetId&&s.Recommended.HasValue&&s.Recommended.Value==1))throw new Exception("Global switch not offered with recommended 1");
                if(MachineSettings.Find(t.TargetId)!=null)throw new Exception("Global switch leaked into the runtime status list");
                // Any passes when at least one of the three spellings is matched by
                // TimerTargetMatches.Profile.
                if(!new[]{"GameProfile\0NT HKLM global timer request","NT HKLM global timer request","GameProfile"}.Any(TimerTargetMatches.Profile))throw new Exception("Profile lock spelling not recognized");
            }
        });
        // The first lease is enabled and disposed, and the call log is cleared before the second
        // lease starts. A legacy target that applies a disabled state must validate, report
        // VerifiedNoChange and leave the second lease at 5000.
        Test("old timer record cannot release a new process lease",()=>{var api=new FakeTimerApi();using var first=new TimerLease(api);first.Enable();first.Dispose();api.Calls.Clear();using var second=new TimerLease(api);second.Enable();var legacy=new FiveMTimerTarget(api);var state=JsonSerializer.Serialize(new TimerState{RequestedUnits=5000,Enabled=false});if(!legacy.Validate(state)||!legacy.Apply(state).VerifiedNoChange||second.RequestedUnits!=5000)throw new Exception("Old record claimed another process");});
        // The prior values are Delay 0 and Speed 5. Apply sets Speed to 30, and Restore must bring
        // back 5 while Delay stays 0.
        Test("keyboard repeat restores nondefault prior values",()=>{string p=Path.Combine(directory,"repeat.json");var api=new FakeKeyboardApi{Delay=0,Speed=5};var m=new ChangeManager(new JournalStore(p),new KeyboardRepeatTarget(api),new FakeElevation());m.Apply(JsonSerializer.Serialize(new KeyboardRepeatState{Delay=0,Speed=30}));if(api.Delay!=0||api.Speed!=30)throw new Exception("Apply failed");m.Restore();if(api.Delay!=0||api.Speed!=5)throw new Exception("Restore failed");});
        // FailSet makes the accessibility write fail. The case requires InvalidOperationException,
        // WrittenPath 2, the read-back state equal to the original, and the read flavor matching
        // the set flavor.
        Test("partial accessibility write is fully rolled back",()=>{var api=new FakeKeyboardApi{FailSet=true};var before=api.ReadAccess();bool failed=false;try{new KeyboardAccessTarget(api).Apply(before.Without(true,true,true));}catch(InvalidOperationException){failed=true;}if(!failed||api.WrittenPath!=2||!api.ReadAccess().Equals(before)||api.ReadFlavor!=api.SetFlavor)throw new Exception("Touch Keys recovery path or partial state leaked");});
    }
}
