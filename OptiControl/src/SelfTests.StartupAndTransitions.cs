/*
 * Self-test fixtures that drive ChangeManager and ChangeStore against fake and real targets,
 * asserting each outcome with Require and MustFail. The startup tests cover registry, task and
 * folder identities: disabling and restoring, elevation checks, refusing a restore after the item
 * changed outside the manager, and path, size and identity limits. The setting tests cover chains
 * of SetDesired records linked by PreviousRecordId: no-op detection, superseding, reverse-order
 * restore, rollback after failed writes, NeedsRecovery, ownership, alias conflicts and validating
 * the whole chain before any write. Each setting test gets its own journal directory from jzn, so
 * the persisted changes.json of one test never feeds another. The maintenance helpers launch child
 * processes through Maintenance.RunCore with a launcher that checks the start options and records
 * the child's identity.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OptiControl;

internal static partial class SelfTests
{
    private sealed partial class StartupFixture
    {
        /// <summary>
        /// A batch whose only write throws must leave one NeedsRecovery record tied to a BatchId
        /// instead of dropping it. Once writes work again, Restore on that record must return the
        /// fake to its starting value "1" and clear Pending.
        /// </summary>
        public void jwx() { SelfTests.FakeTarget t = new SelfTests.FakeTarget(); ChangeStore store = jwm(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => t, null); t.OnWrite = delegate
            {
                throw new IOException("all writes fail");
            }; SelfTests.MustFail(delegate
            {
                // The single planned change comes from ccc for t with value "2"; because OnWrite
                // throws, ApplyBatch itself must throw.
                manager.ApplyBatch(new PlannedChange[1] { SelfTests.ccc(t, "2") }, "");
            }); ChangeRecord failed = store.Records.Single(); SelfTests.Require(failed.Status == "NeedsRecovery" && failed.BatchId.HasValue, "Failed batch hid current step recovery"); t.OnWrite = null; manager.Restore(failed); SelfTests.Require(t.Value == "1" && !failed.Pending, "Failed batch cannot recover"); }
        /// <summary>
        /// Covers a user Run key, a machine RunOnce key and a shortcut under the fixture directory.
        /// For each, disabling must remove the entry from the fake backend and journal exactly one
        /// record, and restoring must produce a read that is Equivalent to the original snapshot.
        /// Only the HKLM identity may report RequiresAdmin; the predicate passed here returns true,
        /// so the machine entry is still allowed.
        /// </summary>
        public void jwy() { foreach (StartupIdentity identity in new StartupIdentity[3]
            { new StartupIdentity("registry", "HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "app", 64), new StartupIdentity("registry", "HKLM", "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", "app", 32), new StartupIdentity("folder", "user", Path.Combine(Path.GetFullPath(directory), "app.lnk"), "app.lnk", 64) })
            {
                // The fake state fills in registry data, payload, attributes and a timestamp, so
                // the restore round trip is checked on those fields and not only on Exists and
                // Enabled.
                SelfTests.FakeStartupBackend backend = new SelfTests.FakeStartupBackend
                {
                    State = new StartupState
                    {
                        Exists = true, Enabled = true, Fingerprint = "fingerprint",
                        Registry = new RegistryState { Exists = true, Kind = 2, Data = Json.Encode("%APPDATA%\\program.exe") },
                        Payload = "AAEC", Attributes = 32, LastWriteUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                    }
                };
                // The disabled value is derived from the snapshot that was just read. The same
                // snapshot string is later compared through Equivalent rather than by plain string
                // equality.
                StartupItemTarget t = new StartupItemTarget(identity.Encode(), backend); ChangeStore store = jwm(); ChangeManager manager = new ChangeManager(store, delegate { return true; }, (ChangeRecord _) => t, null); string original = t.Read(); ChangeRecord record = manager.Apply(t, StartupItemTarget.Disabled(original, identity.Type), null, null, null, ""); SelfTests.Require(!backend.State.Exists && store.Records.Count == 1, "Startup was not disabled/journaled"); manager.Restore(record); SelfTests.Require(t.Equivalent(t.Read(), original), "Startup snapshot/type/metadata not restored"); SelfTests.Require(t.RequiresAdmin == (identity.Scope == "HKLM"), "Wrong elevation requirement"); } }
        /// <summary>
        /// A task restore must be refused when the backend Fingerprint differs from the one seen at
        /// apply time. With "definition-B", Restore throws, Writes is unchanged and the record
        /// stays Pending. After "definition-A" is put back, Restore succeeds and Enabled is true
        /// again. A task path under \Microsoft\Windows\ must fail Validate even on the fake
        /// backend.
        /// </summary>
        public void jwz() { StartupIdentity identity = new StartupIdentity("task", "all", "\\Vendor\\GameUpdate", "GameUpdate", 64); SelfTests.FakeStartupBackend backend = new SelfTests.FakeStartupBackend { State = new StartupState { Exists = true, Enabled = true, Fingerprint = "definition-A" } }; StartupItemTarget t = new StartupItemTarget(identity.Encode(), backend); ChangeManager m = new ChangeManager(jwm(), delegate { return true; }, (ChangeRecord _) => t, null); ChangeRecord record = m.Apply(t, StartupItemTarget.Disabled(t.Read(), "task"), null, null, null, ""); backend.State.Fingerprint = "definition-B"; int writesBefore = backend.Writes; SelfTests.MustFail(delegate
            {
                m.Restore(record);
            }); SelfTests.Require(backend.Writes == writesBefore && record.Pending, "Task changed outside app was overwritten"); backend.State.Fingerprint = "definition-A"; m.Restore(record); SelfTests.Require(backend.State.Enabled, "Task enabled flag not restored"); StartupItemTarget protectedTask = new StartupItemTarget(new StartupIdentity("task", "all", "\\Microsoft\\Windows\\Task", "Task", 64).Encode(), backend); SelfTests.MustFail(delegate { protectedTask.Validate(StartupItemTarget.Disabled(protectedTask.Read(), "task")); }); }
        /// <summary>
        /// Uses NativeStartupBackend with a real file. The resolver returns the fixture folder for
        /// every special folder, so the shortcut counts as inside the startup folder. Disabling
        /// must delete the file. A different file written at the same path makes Restore throw and
        /// stay Pending without overwriting it. Once that file is removed, Restore must recreate
        /// the exact four bytes and an Equivalent snapshot.
        /// </summary>
        public void jxa() { string root = Path.Combine(directory, "startup-fixture-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); string path = Path.Combine(root, "fixture.lnk"); File.WriteAllBytes(path, new byte[4] { 0, 1, 2, byte.MaxValue }); File.SetLastWriteTimeUtc(path, new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc)); NativeStartupBackend api = new NativeStartupBackend((Environment.SpecialFolder _) => root); StartupIdentity identity = new StartupIdentity("folder", "user", path, "fixture.lnk", 64); StartupItemTarget target = new StartupItemTarget(identity.Encode(), api); ChangeManager manager = new ChangeManager(jwm(), delegate { return false; }, (ChangeRecord _) => target, null); string original = target.Read(); ChangeRecord record = manager.Apply(target, StartupItemTarget.Disabled(original, "folder"), null, null, null, ""); SelfTests.Require(!File.Exists(path), "Real file not disabled"); File.WriteAllText(path, "foreign"); SelfTests.MustFail(delegate
            {
                // Restore must throw here because the path is occupied by content the manager did
                // not produce.
                manager.Restore(record);
            }); SelfTests.Require(File.ReadAllText(path) == "foreign" && record.Pending, "Foreign file overwritten"); File.Delete(path); manager.Restore(record); SelfTests.Require(target.Equivalent(target.Read(), original) && File.ReadAllBytes(path).SequenceEqual(new byte[4] { 0, 1, 2, 255 }), "File bytes or timestamp/attributes changed"); StartupIdentity outside = new StartupIdentity("folder", "user", Path.Combine(directory, "outside.lnk"), "outside.lnk", 64); SelfTests.MustFail(delegate { api.Read(outside); }); }
        /// <summary>
        /// Read must accept a file of exactly 1048576 bytes (1024 × 1024), returning Base64 that
        /// decodes back to that length. It must reject 1048577 bytes. SetLength grows the same file
        /// by one zero byte, and the final length check proves the rejected Read did not truncate
        /// or rewrite it.
        /// </summary>
        public void jxb() { string root = Path.Combine(directory, "startup-size-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); string path = Path.Combine(root, "fixture.lnk"); NativeStartupBackend api = new NativeStartupBackend((Environment.SpecialFolder _) => root); StartupIdentity id = new StartupIdentity("folder", "user", path, "fixture.lnk", 64); File.WriteAllBytes(path, new byte[1048576]); SelfTests.Require(Convert.FromBase64String(api.Read(id).Payload).Length == 1048576, "1 MB boundary rejected"); using (FileStream stream = File.OpenWrite(path)) { stream.SetLength(1048576L + 1L); } SelfTests.MustFail(delegate { api.Read(id); }); SelfTests.Require(new FileInfo(path).Length == 1048576L + 1L, "Oversized read mutated file"); }
        /// <summary>
        /// Each of the four identities must be rejected by the StartupItemTarget constructor
        /// itself, with a null backend, so nothing is ever read. The cases are an HKLM key outside
        /// the Run path, an HKCU Run entry whose last argument is 16 where the accepted cases use
        /// 64 or 32, and task and folder identities with relative paths.
        /// </summary>
        public void jxc() { foreach (StartupIdentity id in new StartupIdentity[4]
            { new StartupIdentity("registry", "HKLM", "SOFTWARE\\Other", "x", 64), new StartupIdentity("registry", "HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "x", 16), new StartupIdentity("task", "user", "relative", "x", 64), new StartupIdentity("folder", "user", "relative.lnk", "relative.lnk", 64) }) { SelfTests.MustFail(delegate { new StartupItemTarget(id.Encode(), null); }); } FakeStartupBackend backend = new FakeStartupBackend { State = new StartupState { Exists = true, Enabled = true } }; StartupItemTarget t = new StartupItemTarget(new StartupIdentity("registry", "HKLM", "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "x", 64).Encode(), backend); SelfTests.MustFail(delegate
            {
                // With the predicate returning false, applying to an HKLM Run entry must throw;
                // the next check confirms the backend recorded no write at all.
                new ChangeManager(jwm(), delegate { return false; }, (ChangeRecord _) => t, null).Apply(t, StartupItemTarget.Disabled(t.Read(), "registry"), null, null, null, "");
            });
            SelfTests.Require(backend.Writes == 0, "Nonadmin wrote machine startup");
            // The registration target built over FakeRegistry must list two conflicting
            // identities. This is the same kind of ConflictsWith list that makes SetDesired refuse
            // an alias in jzv.
            StartupRegistrationTarget registration = new StartupRegistrationTarget("x", new FakeRegistry());
            SelfTests.Require(registration.ConflictsWith.Count() == 2, "Legacy/new startup conflict bridge missing");
        }
    }
    /// <summary>
    /// Transition tests on FakeTarget, whose value starts at "1" unless a test sets it.
    /// </summary>
    private sealed class SettingTransitionFixture
    {
        /// <summary>
        /// Base folder under which jzn creates one journal directory per call.
        /// </summary>
        public string directory;
        /// <summary>
        /// The "N" Guid format gives 32 hex digits with no dashes, so every store gets a distinct
        /// directory and its own changes.json.
        /// </summary>
        public ChangeStore jzn() { return new ChangeStore(Path.Combine(directory, "transitions-" + Guid.NewGuid().ToString("N"))); }
        /// <summary>
        /// Failures before any write must change nothing: neither a throwing desired-value factory
        /// nor a throwing OnValidate may alter state. The value stays "2", the record stays
        /// Applied, the count stays one, changes.json keeps identical text, and OnWrite never runs.
        /// </summary>
        public void jzo() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.Apply(target, "2", null, null, null, ""); string history = File.ReadAllText(Path.Combine(store.DirectoryPath, "changes.json")); int writes = 0; target.OnWrite = delegate { writes++; }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, delegate
                {
                    throw new IOException("desired failed");
                });
            }); target.OnValidate = delegate
            {
                throw new ArgumentException("invalid value");
            }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "3");
            }); SelfTests.Require(writes == 0 && target.Value == "2" && record.Status == "Applied" && store.Records.Count == 1, "Failed input changed active state or history"); SelfTests.Require(File.ReadAllText(Path.Combine(store.DirectoryPath, "changes.json")) == history, "Failed input rewrote durable history"); }
        /// <summary>
        /// SetDesired returns null when the requested value already equals the current one. Asking
        /// for "1" at the start creates no record and no write. Repeating "2" after applying it
        /// leaves a single write, a single record and unchanged changes.json text.
        /// </summary>
        public void jzp() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); int writes = 0; target.OnWrite = delegate { writes++; }; SelfTests.Require(manager.SetDesired(target, () => "1") == null && store.Records.Count == 0 && writes == 0, "Initial no-op produced a transaction"); ChangeRecord record = manager.SetDesired(target, () => "2"); string history = File.ReadAllText(Path.Combine(store.DirectoryPath, "changes.json")); SelfTests.Require(manager.SetDesired(target, () => "2") == null && writes == 1 && store.Records.Count == 1 && record?.Status == "Applied", "Repeated value rewrote the setting"); SelfTests.Require(File.ReadAllText(Path.Combine(store.DirectoryPath, "changes.json")) == history, "Repeated value rewrote history"); }
        /// <summary>
        /// Each replacement writes only its new value ("2", "3", "4") and never goes back to
        /// "custom" in between. Earlier records become Superseded, and each new record's
        /// PreviousRecordId names the record it replaced. After reloading the store from disk,
        /// RestoreTarget walks the chain newest first: undoing "4" writes "3", then "2", then
        /// "custom", and every record ends Restored.
        /// </summary>
        public void jzq() { SelfTests.FakeTarget target = new SelfTests.FakeTarget { Value = "custom" }; ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); List<string> written = new List<string>(); target.OnWrite = new Action<string>(written.Add); ChangeRecord first = manager.SetDesired(target, () => "2"); ChangeRecord second = manager.SetDesired(target, () => "3"); ChangeRecord third = manager.SetDesired(target, () => "4"); SelfTests.Require(written.SequenceEqual(new string[3] { "2", "3", "4" }) && first.Status == "Superseded" && second.Status == "Superseded" && third.PreviousRecordId == second.Id && second.PreviousRecordId == first.Id, "Replacing applied a transient default or lost predecessor"); ChangeStore reloaded = new ChangeStore(store.DirectoryPath); new ChangeManager(reloaded, delegate { return false; }, (ChangeRecord _) => target, null).RestoreTarget(target); SelfTests.Require(target.Value == "custom" && reloaded.Records.All((ChangeRecord r) => r.Status == "Restored"), "Full restore after reload did not recover the exact original"); SelfTests.Require(written.SequenceEqual(new string[6] { "2", "3", "4", "3", "2", "custom" }), "Restore order was not reverse chronological"); }
        /// <summary>
        /// Restoring only the newest record writes its predecessor's value "2" and moves the first
        /// record from Superseded back to Applied. A later RestoreTarget can therefore still undo
        /// that record down to "1".
        /// </summary>
        public void jzr() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeManager manager = new ChangeManager(jzn(), delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord first = manager.SetDesired(target, () => "2"); ChangeRecord second = manager.SetDesired(target, () => "3"); manager.Restore(second); SelfTests.Require(target.Value == "2" && first.Status == "Applied" && second.Status == "Restored", "History undo skipped a predecessor"); manager.RestoreTarget(target); SelfTests.Require(target.Value == "1" && first.Status == "Restored", "Full restore failed after single-step undo"); }
        /// <summary>
        /// When writing the replacement "3" throws, the manager writes "2" back. The predecessor
        /// stays Applied and the failed record is persisted as RolledBack, as a store reloaded from
        /// disk shows. RestoreTarget afterwards must still reach the original "1".
        /// </summary>
        public void jzs() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.SetDesired(target, () => "2"); List<string> writes = new List<string>(); target.OnWrite = delegate(string s)
            { writes.Add(s); if (s == "3") { throw new IOException("write failed"); } }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "3");
            }); ChangeStore reloaded = new ChangeStore(store.DirectoryPath); SelfTests.Require(writes.SequenceEqual(new string[2] { "3", "2" }) && target.Value == "2" && record.Status == "Applied" && reloaded.Records[0].Status == "Applied" && reloaded.Records[1].Status == "RolledBack", "Failed replacement lost the active predecessor"); manager.RestoreTarget(target); SelfTests.Require(target.Value == "1", "Failed replacement lost original rollback"); }
        /// <summary>
        /// If both the replacement write and its rollback write fail, the new record is
        /// NeedsRecovery and the predecessor is already Superseded. While that record needs
        /// recovery, another SetDesired must throw without adding a record. Once writes work again,
        /// RestoreTarget must reach "1" with nothing left Pending.
        /// </summary>
        public void jzt() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.SetDesired(target, () => "2"); target.OnWrite = delegate { throw new IOException("device unavailable"); }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "3");
            }); SelfTests.Require(store.Records[1].Status == "NeedsRecovery" && record.Status == "Superseded", "Failed rollback was presented as applied"); int count = store.Records.Count; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "4");
            }); SelfTests.Require(store.Records.Count == count, "Replacement bypassed recovery"); target.OnWrite = null; manager.RestoreTarget(target); SelfTests.Require(target.Value == "1" && store.Records.All((ChangeRecord r) => !r.Pending), "Recovery failed to restore original chain"); }
        /// <summary>
        /// The value is changed outside the manager to "external". After that, SetDesired to
        /// "external", SetDesired to "3" and RestoreTarget must all throw without writing, unlike
        /// the null no-op in jzp, since the current value no longer matches what the Applied record
        /// set.
        /// </summary>
        public void jzu() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.SetDesired(target, () => "2"); target.Value = "external"; int writes = 0; target.OnWrite = delegate { writes++; }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "external");
            }); SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "3");
            }); SelfTests.MustFail(delegate
            {
                manager.RestoreTarget(target);
            }); SelfTests.Require(writes == 0 && target.Value == "external" && record.Status == "Applied" && store.Records.Count == 1, "Manual action overwrote an external change"); }
        /// <summary>
        /// A record applied with owner "wizard:basic" blocks SetDesired and RestoreTarget from this
        /// manual path, and its owner stays unchanged. An alias whose ConflictsWith lists the first
        /// target's Kind and Target must also be refused, leaving the alias at "1" and the store
        /// with one record.
        /// </summary>
        public void jzv() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.Apply(target, "2", null, null, null, "wizard:basic"); int writes = 0; target.OnWrite = delegate { writes++; }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "3");
            }); SelfTests.MustFail(delegate
            {
                manager.RestoreTarget(target);
            }); SelfTests.Require(writes == 0 && target.Value == "2" && record.Status == "Applied" && record.OperationOwner == "wizard:basic", "Manual action stole profile ownership"); SelfTests.FakeTarget alias = new SelfTests.FakeTarget { Target = "alias", ConflictsWith = new (string, string)[1] { (target.Kind, target.Target) } }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(alias, () => "3");
            }); SelfTests.Require(alias.Value == "1" && store.Records.Count == 1, "Alias conflict modified another target"); }
        /// <summary>
        /// Two entries share the suffix "element". A target named only "element" must not be
        /// matched to either entry by suffix, so RestoreTarget throws until OnRead rewrites Target
        /// to entry A's full name. After that, only entry A returns to "a", and entry B's record,
        /// second in the store, stays Applied.
        /// </summary>
        public void jzw() { SelfTests.FakeTarget entryA = new SelfTests.FakeTarget { Target = "entry-a:element", Value = "a" }; SelfTests.FakeTarget entryB = new SelfTests.FakeTarget { Target = "entry-b:element", Value = "b" }; ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord r) => r.Target == entryA.Target ? entryA : entryB, null); manager.SetDesired(entryA, () => "a-new"); manager.SetDesired(entryB, () => "b-new"); SelfTests.FakeTarget unresolved = new SelfTests.FakeTarget { Target = "element" }; SelfTests.MustFail(delegate
            {
                manager.RestoreTarget(unresolved);
            }); unresolved.OnRead = delegate
            {
                unresolved.Target = entryA.Target; return entryA.Value;
            }; manager.RestoreTarget(unresolved); SelfTests.Require(entryA.Value == "a" && entryB.Value == "b-new" && store.Records[1].Status == "Applied", "Bound restore matched another entry with the same suffix"); unresolved.Target = "element"; unresolved.OnRead = delegate
            {
                // Binding through the read also decides which predecessor SetDesired supersedes.
                // Bound to entry B, the new third record carries entry B's full Target and
                // supersedes that entry's record.
                unresolved.Target = entryB.Target; return entryB.Value;
            }; unresolved.OnWrite = delegate(string s)
            { entryB.Value = s; }; manager.SetDesired(unresolved, () => "b-next"); SelfTests.Require(entryB.Value == "b-next" && store.Records[1].Status == "Superseded" && store.Records[2].Target == entryB.Target, "Apply did not bind identity before predecessor lookup"); }
        /// <summary>
        /// Each mutation breaks one link of a two-record chain after both records are applied. The
        /// cases are an unknown predecessor id, a predecessor on another target, a predecessor
        /// whose Desired no longer matches, one already Restored, one owned by a wizard, and a loop
        /// back to the newer record. RestoreTarget must throw before any write, so the value "3"
        /// and the newer Applied record remain.
        /// </summary>
        public void jzx() { foreach (string mutation in new string[6] { "missing", "target", "state", "status", "owner", "cycle" }) { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord first = manager.SetDesired(target, () => "2"); ChangeRecord second = manager.SetDesired(target, () => "3"); switch (mutation)
                {
                    case "missing": second.PreviousRecordId = Guid.NewGuid(); break;
                    case "target": first.Target = "other"; break;
                    case "state": first.Desired = "bad"; break;
                    case "status": first.Status = "Restored"; break;
                    case "owner": first.OperationOwner = "wizard:basic"; break;
                    // The first record now points at the second, which points at the first, so
                    // following PreviousRecordId alone would cycle between them.
                    case "cycle": first.PreviousRecordId = second.Id; break;
                }
                int writes = 0;
                // The counter is attached after the two setup writes, so any write here can only
                // come from the restore attempt.
                target.OnWrite = delegate { writes++; }; SelfTests.MustFail(delegate
                {
                    manager.RestoreTarget(target);
                });
                SelfTests.Require(writes == 0 && target.Value == "3" && second.Status == "Applied", "Invalid ancestor caused a partial restore: " + mutation); } }
        /// <summary>
        /// Covers two failures that happen before any write. In the first, the target requires
        /// admin while the predicate returns false. In the second, changes.json.tmp is held open
        /// with FileShare.None, so the store cannot write it. In both cases SetDesired must throw
        /// before OnWrite runs, and the predecessor must stay Applied as the only record.
        /// </summary>
        public void jzy() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.SetDesired(target, () => "2"); target.RequiresAdmin = true; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "3");
            }); target.RequiresAdmin = false; int writes = 0; target.OnWrite = delegate { ++writes; }; using (new FileStream(Path.Combine(store.DirectoryPath, "changes.json.tmp"), FileMode.Create, FileAccess.Write, FileShare.None)) { SelfTests.MustFail(delegate
                {
                    manager.SetDesired(target, () => "3");
                }); } SelfTests.Require(writes == 0 && target.Value == "2" && store.Records.Count == 1 && record.Status == "Applied", "Pre-write failure modified state or superseded predecessor"); }
        /// <summary>
        /// SetDesired reads the target twice, once for a preview and once just before writing. Here
        /// the second read returns "external", so SetDesired must stop with reads == 2, no write
        /// and the old record still Applied.
        /// </summary>
        public void jzz() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeStore store = jzn(); ChangeManager manager = new ChangeManager(store, delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.SetDesired(target, () => "2"); int reads = 0; int writes = 0; target.OnRead = delegate { reads++; if (reads == 2) { target.Value = "external"; } return target.Value; }; target.OnWrite = delegate { ++writes; }; SelfTests.MustFail(delegate
            {
                manager.SetDesired(target, () => "3");
            }); SelfTests.Require(reads == 2 && writes == 0 && target.Value == "external" && record.Status == "Applied" && store.Records.Count == 1, "Replacement overwrote a change between preview and final read"); }
        /// <summary>
        /// A target whose HasEnded is true and whose reads throw can still be restored.
        /// RestoreTarget marks the record Restored without writing stale state into it.
        /// </summary>
        public void kaa() { SelfTests.FakeTarget target = new SelfTests.FakeTarget(); ChangeManager manager = new ChangeManager(jzn(), delegate { return false; }, (ChangeRecord _) => target, null); ChangeRecord record = manager.SetDesired(target, () => "2"); target.HasEnded = true; target.OnRead = delegate
            {
                throw new IOException("process ended");
            }; int writes = 0; target.OnWrite = delegate { ++writes; }; manager.RestoreTarget(target); SelfTests.Require(record.Status == "Restored" && writes == 0, "Ended session required a live process or wrote stale state"); }
    }
    /// <summary>
    /// Launcher handed to Maintenance.RunCore; it checks each ProcessStartInfo and records the
    /// child it started.
    /// </summary>
    private sealed class MaintenanceLaunchRecorder
    {
        /// <summary>
        /// The process id combined with the UTC start time in ticks, so a later process that reuses
        /// the same id does not match.
        /// </summary>
        public string identity;
        /// <summary>
        /// Number of children started through kbu.
        /// </summary>
        public int starts;
        public Process kbu(ProcessStartInfo info)
        {
            // The start options must hide the console and redirect both output streams;
            // redirection needs UseShellExecute to be false.
            SelfTests.Require(info.CreateNoWindow && !info.UseShellExecute && info.RedirectStandardOutput && info.RedirectStandardError, "Diagnostic command could show a console or lose output");
            // Process.Start can return null, which is treated as a failed start.
            Process process = Process.Start(info) ?? throw new IOException("Child not started");
            identity = process.Id + ":" + process.StartTime.ToUniversalTime().Ticks;
            starts++;
            return process;
        }
        /// <summary>
        /// Calls RunCore with the current executable, the value from ccq, int.MaxValue as the third
        /// argument, no cancellation and kbu as launcher. It blocks until the returned task
        /// completes.
        /// </summary>
        public void kbv() { Maintenance.RunCore(Environment.ProcessPath, SelfTests.ccq(), int.MaxValue, CancellationToken.None, kbu).GetAwaiter().GetResult(); }
    }
    private sealed class agq
    {
        public CancellationTokenSource stopped;
        public SelfTests.MaintenanceLaunchRecorder kbw;
        /// <summary>
        /// Same call as kbv but with 20 as the third argument and the stopped token, still
        /// launching through kbw.kbu. Cancelling stopped ends the run, and kbw keeps the identity
        /// and start count of the child.
        /// </summary>
        public void kbx() { Maintenance.RunCore(Environment.ProcessPath, SelfTests.ccq(), 20, stopped.Token, kbw.kbu).GetAwaiter().GetResult(); }
    }
    private sealed partial class ahc
    {
        public string directory;
    }
}
