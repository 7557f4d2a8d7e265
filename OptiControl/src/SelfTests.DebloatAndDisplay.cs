/*
 * Self-tests for three kinds of change, each driven through an in-memory fake. Boot configuration
 * writes go through NativeBcdApi with a scripted bcdedit callback. App removal and restore go
 * through DebloatService over FakeDebloatApi. Display mode changes go through ChangeManager and
 * DisplayModeTarget over FakeDisplayModeApi. Each test builds its fake and a service over its own
 * folder under `directory`, runs the operation, and then checks the fake's counters, the on-disk
 * journal and the resulting state. The small nested classes supply the ChangeManager constructions
 * and target-resolving callbacks used by other tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace OptiControl;

internal static partial class SelfTests
{
    private sealed partial class BcdAndDebloatFixture
    {
        /// <summary>
        /// Covers four BCD rules. Unlisted element names are refused before bcdedit can run. A
        /// backup export must come before each write. Writing a value that is already present
        /// writes nothing. A failed export blocks the change, and old backups are pruned down to
        /// five.
        /// </summary>
        internal void jeb()
{
    // BCD values remain typed: unsafe normal/recovery/hypervisor controls are unreachable.
    foreach (var dangerous in new[] { "testsigning", "nointegritychecks", "hypervisorlaunchtype", "nx", "bootstatuspolicy", "recoveryenabled", "safeboot", "{current}:testsigning" })
        MustFail(() => new BcdSettingTarget(dangerous, new NativeBcdApi(_ => throw new InvalidOperationException("bcdedit must not run"))));

    // The fixed GUID is echoed in the fake /enum output, so reads and writes refer to the same
    // entry.
    var id = Guid.Parse("abcdef01-2345-6789-abcd-ef0123456789");
    // A fresh folder per run keeps the backup-count check at the end from seeing files left by
    // earlier runs.
    var folder = Path.Combine(directory, "bcd-backups-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    bool present = false;
    var calls = new List<string>();
    bool failExport = false;
    // The fake records each call's arguments in `calls`, and the flag `present` stands in for the
    // BCD value itself.
    var api = new NativeBcdApi(args =>
    {
        calls.Add(string.Join(" ", args));
        switch (args[0])
        {
            case "/enum":
                // The enumeration shows the "disabledynamictick Yes" line only while `present` is
                // set, so a read after /set sees the value and a read after /deletevalue does not.
                return (0, $"identifier {{{id}}}\r\n" + (present ? "disabledynamictick Yes\r\n" : ""), "");
            // This guarded case must stay above the plain /export case, otherwise the failure
            // switch would never take effect.
            case "/export" when failExport:
                return (1, "", "Access denied");
            case "/export":
                // Writes a real file at the path bcdedit was given, so the test can check
                // `api.LastBackup` on disk.
                File.WriteAllText(args[1], "BCD");
                return (0, "The operation completed successfully.", "");
            case "/set":
                present = true;
                return (0, "", "");
            case "/deletevalue":
                present = false;
                return (0, "", "");
            default:
                throw new InvalidOperationException("Unexpected bcdedit call: " + string.Join(" ", args));
        }
    }, () => folder);
    // Even an API-level write of an unlisted element must throw, and the next check confirms
    // nothing matching `ikg` was logged.
    MustFail(() => api.WriteEntry(id, "testsigning", new BcdSettingState { EntryId = id, Present = true, Value = "yes" }));
    Require(!calls.Any(BcdCommandPredicates.her.ikg), "Unlisted element reached bcdedit");
    api.WriteEntry(id, "disabledynamictick", new BcdSettingState { EntryId = id, Present = true, Value = "yes" });
    var exportAt = calls.FindIndex(BcdCommandPredicates.her.ikh);
    var writeAt = calls.FindIndex(BcdCommandPredicates.her.iki);
    // Requires the export index to be found and to be lower than the write index, and the reported
    // backup file to exist.
    Require(present && exportAt >= 0 && exportAt < writeAt && api.LastBackup is not null && File.Exists(api.LastBackup), "Backup must precede the change");
    // Counts matching calls before the repeat write, so the next check can require that count to
    // be unchanged.
    var before = calls.Count(BcdCommandPredicates.her.ikj);
    api.WriteEntry(id, "disabledynamictick", new BcdSettingState { EntryId = id, Present = true, Value = "yes" });
    // The value is already present, so the repeat write must add no export and leave exactly one
    // matching write in the log.
    Require(calls.Count(BcdCommandPredicates.her.ikk) == before && calls.Count(BcdCommandPredicates.her.ikl) == 1, "Unchanged value must not export or write again");
    failExport = true;
    // The export fails before any file is written, so a delete request must throw while `present`
    // stays true.
    MustFail(() => api.WriteEntry(id, "disabledynamictick", new BcdSettingState { EntryId = id, Present = false }));
    Require(present && !calls.Any(BcdCommandPredicates.her.ikm), "Failed backup must block the change");
    failExport = false;
    // Resetting `present` each time makes every write a real change that takes a fresh backup.
    // Together with the earlier export that makes eight backups, and only five may remain.
    for (var i = 0; i < 7; i++) { present = false; Thread.Sleep(2); api.WriteEntry(id, "disabledynamictick", new BcdSettingState { EntryId = id, Present = true, Value = "yes" }); }
    Require(Directory.GetFiles(folder, "bcd-*.bak").Length == 5, "Old BCD backups not pruned");
}

    /// <summary>
    /// A read-only scan must filter the installed list down to catalog entries that can be removed,
    /// with no duplicates.
    /// </summary>
    internal void jec()
{
    var api = new FakeDebloatApi();
    var bing = DebloatFixture("Microsoft.BingNews");
    // The bing package appears twice, then as framework, resource and non-removable copies, with a
    // foreign publisher, and with a quote-and-semicolon suffix on its full name.
    api.Packages[DebloatScope.CurrentUser].AddRange([bing, bing, DebloatFixture("Microsoft.WindowsStore"), bing with { IsFramework = true }, bing with { IsResourcePackage = true }, bing with { NonRemovable = true }, bing with { PublisherId = "foreign" }, bing with { PackageFullName = bing.PackageFullName + "' ; bad" }]);
    var service = new DebloatService(Path.Combine(directory, "debloat-filter"), api, () => false);
    var scan = service.ScanAsync(DebloatScope.CurrentUser).GetAwaiter().GetResult();
    // Exactly one candidate must survive, the original bing record. Duplicates collapse to it, and
    // the store package and every altered copy are excluded.
    Require(scan.Count == 1 && scan[0].Package == bing, "Catalog exposed a protected or foreign package");
    Require(DebloatService.Catalog.Select(spec => spec.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == DebloatService.Catalog.Count, "Catalog contains duplicates");
    Require(api.Removed.Count == 0, "Read-only scan removed a package");
}

    /// <summary>
    /// Removal requests that break the input rules must be rejected before any package is removed
    /// or any journal folder is created.
    /// </summary>
    internal void jed()
{
    var api = new FakeDebloatApi();
    var good = new DebloatCandidate(DebloatFixture("Microsoft.BingNews"), DebloatScope.CurrentUser);
    var folder = Path.Combine(directory, "debloat-reject");
    var service = new DebloatService(folder, api, () => false);
    // One entry in the batch is not removable, so the whole batch fails, including the valid
    // `good`.
    MustFail(() => service.RemoveAsync([good, new(DebloatFixture("Microsoft.DesktopAppInstaller"), DebloatScope.CurrentUser)]).GetAwaiter().GetResult());
    // The same package in two scopes, listed twice, and an enum value outside the defined scopes
    // are each refused.
    MustFail(() => service.RemoveAsync([good, good with { Scope = DebloatScope.NewUsers }]).GetAwaiter().GetResult());
    MustFail(() => service.RemoveAsync([good, good]).GetAwaiter().GetResult());
    MustFail(() => service.RemoveAsync([good with { Scope = (DebloatScope)42 }]).GetAwaiter().GetResult());
    MustFail(() => service.RemoveAsync([]).GetAwaiter().GetResult());
    // No "Debloat" folder may exist, which shows validation ran before the journal was created.
    Require(api.Removed.Count == 0 && !Directory.Exists(Path.Combine(folder, "Debloat")), "Invalid input performed a write");
}

    /// <summary>Plan must already be on disk when the removal starts.</summary>
    internal void jee()
{
    var api = new FakeDebloatApi();
    var package = DebloatFixture("Microsoft.BingNews");
    api.Packages[DebloatScope.CurrentUser].Add(package);
    api.Packages[DebloatScope.NewUsers].Add(package);
    var folder = Path.Combine(directory, "debloat-new-users");
    // Unlike the other debloat tests, the service's callback here returns true.
    var service = new DebloatService(folder, api, () => true);
    // The hook runs inside the fake's removal call and reads the journal file from disk. It
    // requires one "Prepared" entry naming the same package and scope that are about to be
    // removed.
    api.BeforeRemove = (p, s) =>
    {
        var file = Directory.GetFiles(Path.Combine(folder, "Debloat"), "*.json").Single();
        var plan = Json.Decode<DebloatRun>(File.ReadAllText(file));
        Require(plan.Entries.Single().State == "Prepared" && plan.Entries[0].Package == p && plan.Entries[0].Scope == s, "Plan was not durable before removal");
    };
    var run = service.RemoveAsync([new(package, DebloatScope.NewUsers)]).GetAwaiter().GetResult();
    Require(run.Entries.Single().State == "Removed" && api.Removed.Single().Scope == DebloatScope.NewUsers, "Wrong scope or unverified result");
    // The same package is installed for both scopes, and only the NewUsers copy may disappear.
    Require(api.Packages[DebloatScope.CurrentUser].Single() == package && api.Packages[DebloatScope.NewUsers].Count == 0, "New user mode removed an existing user app");
}

    /// <summary>An updated copy has a different full name — the selection must be skipped, not removed.</summary>
    internal void jef()
{
    var api = new FakeDebloatApi();
    var service = new DebloatService(Path.Combine(directory, "debloat-stale"), api, () => false);
    // With nothing installed, the scan returns an empty list rather than failing.
    Require(service.ScanAsync(DebloatScope.CurrentUser).GetAwaiter().GetResult().Count == 0, "Empty system reported installed apps");
    var selected = DebloatFixture("Microsoft.BingNews");
    api.Packages[DebloatScope.CurrentUser].Add(selected with { PackageFullName = selected.PackageFullName.Replace("1.0.0.0", "2.0.0.0") });
    var run = service.RemoveAsync([new(selected, DebloatScope.CurrentUser)]).GetAwaiter().GetResult();
    // A mismatch is recorded as "Skipped", and the updated package stays installed.
    Require(run.Entries.Single().State == "Skipped" && api.Removed.Count == 0 && api.Packages[DebloatScope.CurrentUser].Count == 1, "Stale selection removed an updated package");
}

    /// <summary>
    /// Walks the restore outcomes: Registered when files remain, OpenStore when they do not, and
    /// AlreadyInstalled after a manual reinstall. It also checks that a forged journal entry is
    /// refused.
    /// </summary>
    internal void jeg()
{
    var api = new FakeDebloatApi();
    var calc = DebloatFixture("Microsoft.WindowsCalculator");
    var bing = DebloatFixture("Microsoft.BingNews");
    api.Packages[DebloatScope.CurrentUser].AddRange([calc, bing]);
    var folder = Path.Combine(directory, "debloat-restore-" + Guid.NewGuid().ToString("N"));
    var service = new DebloatService(folder, api, () => false);
    // Removed() reads the journal, and a new folder has none.
    Require(service.Removed().Count == 0, "Fresh install must list nothing");

    var scan = service.ScanAsync(DebloatScope.CurrentUser).GetAwaiter().GetResult();
    service.RemoveAsync(scan).GetAwaiter().GetResult();
    var removed = service.Removed();
    Require(removed.Count == 2 && removed.All(r => r.Spec is not null), "Both removals must be listed");
    // Simulate a store manifest with files left in WindowsApps: re-register it in place.
    api.KeptFiles.Add(calc.PackageFullName);
    var fresh = removed.Single(r => r.Entry.Package.Name == calc.Name);
    Require(service.RestoreAsync(fresh).GetAwaiter().GetResult() == DebloatService.RestoreOutcome.Registered && api.Packages[DebloatScope.CurrentUser].Contains(calc), "Kept files must be registered again");
    // Removed() is called twice to check that the restored app has left the journal list.
    Require(service.Removed().Count == 1 && service.Removed().Single().Entry.Package.Name == bing.Name, "Restored app must leave the list (also after reload)");

    // Removed files: registration cannot work — Store page opens, entry kept.
    var second = service.Removed().Single();
    // Without kept files the result is OpenStore, and the entry stays listed so it can be retried.
    Require(service.RestoreAsync(second).GetAwaiter().GetResult() == DebloatService.RestoreOutcome.OpenStore && service.Removed().Count == 1, "Without files the Store page opens and the entry stays");

    // Reinstalled manually = already done.
    api.Packages[DebloatScope.CurrentUser].Add(bing);
    // Once the fake lists bing as installed again, restoring reports AlreadyInstalled and clears
    // the last entry.
    Require(service.RestoreAsync(service.Removed().Single()).GetAwaiter().GetResult() == DebloatService.RestoreOutcome.AlreadyInstalled && service.Removed().Count == 0, "App installed from the Store must be marked restored");

    // A forged journal entry naming anything outside the catalog must never reach Add-AppxPackage.
    var registers = api.Registers;
    // A hand-built entry for a package outside the catalog, marked "Removed", stands in for an
    // edited journal.
    var forged = new DebloatService.RemovedApp(new DebloatRun(), new DebloatEntry { Package = new("Microsoft.WindowsStore", "Microsoft.WindowsStore_1_x64__8wekyb3d8bbwe", "8wekyb3d8bbwe", false, false, false), Scope = DebloatScope.CurrentUser, State = "Removed" });
    MustFail(() => service.RestoreAsync(forged).GetAwaiter().GetResult());
    // The register count is compared with the value saved before the forged restore, so any
    // register attempt would show.
    Require(api.Registers == registers, "Edited journal entry outside the catalog must never reach Add-AppxPackage");
    // The manifest path must end in the WindowsApps folder named after the package's full name.
    Require(NativeDebloatApi.ManifestPath(calc).EndsWith(@"\WindowsApps\" + calc.PackageFullName + @"\AppxManifest.xml", StringComparison.OrdinalIgnoreCase), "Manifest must come from WindowsApps");
    Require(DebloatService.Catalog.Single(s => s.Name == "Microsoft.WindowsCalculator").StoreUri == "ms-windows-store://pdp/?ProductId=9WZDNCRFHVN5", "Store page id wrong");
    // Every catalog entry must carry a Store link using the ms-windows-store scheme.
    Require(DebloatService.Catalog.All(s => s.StoreUri.StartsWith("ms-windows-store://", StringComparison.Ordinal)), "Every app needs a Store link");
}

    /// <summary>
    /// Covers three failure paths: the journal cannot be written, the package is still present
    /// after removal, or the removal call throws.
    /// </summary>
    internal void jeh()
{
    var api = new FakeDebloatApi();
    var package = DebloatFixture("Microsoft.BingNews");
    api.Packages[DebloatScope.CurrentUser].Add(package);
    var blocked = Path.Combine(directory, "debloat-storage-failure");
    Directory.CreateDirectory(blocked);
    // A plain file named "Debloat" takes the place of the journal folder, so the plan cannot be
    // saved.
    File.WriteAllText(Path.Combine(blocked, "Debloat"), "occupied");
    // Removal must fail while no package has been removed, because no durable plan exists.
    MustFail(() => new DebloatService(blocked, api, () => false).RemoveAsync([new(package, DebloatScope.CurrentUser)]).GetAwaiter().GetResult());
    Require(api.Removed.Count == 0, "Removal preceded a durable plan");

    // The fake keeps the package after removal, so the check afterwards still finds it installed.
    api.KeepPackage = true;
    var unconfirmed = new DebloatService(Path.Combine(directory, "debloat-unconfirmed"), api, () => false).RemoveAsync([new(package, DebloatScope.CurrentUser)]).GetAwaiter().GetResult();
    // The entry must be "Unconfirmed", and its detail must contain the word the fixture expects.
    Require(unconfirmed.Entries.Single().State == "Unconfirmed" && unconfirmed.Entries[0].Detail.Contains("nadal"), "Still installed app was reported removed");

    // The hook now throws from inside the removal call, with the package still in place from the
    // previous step.
    api.BeforeRemove = (_, _) => throw new IOException("fixture deployment failure");
    var native = new DebloatService(Path.Combine(directory, "debloat-api-failure"), api, () => false).RemoveAsync([new(package, DebloatScope.CurrentUser)]).GetAwaiter().GetResult();
    // The exception message must be copied unchanged into the entry's Detail.
    Require(native.Entries.Single().State == "Unconfirmed" && native.Entries[0].Detail == "fixture deployment failure", "Native error was lost");
}
    }

    /// <summary>
    /// Holds a change store and a keyboard target for one keyboard-repeat apply.
    /// </summary>
    private sealed class yn
    {
        public ChangeStore store = null!;
        public KeyboardRepeatTarget target = null!;

        internal void jet()
{
    // Applies a repeat state with Delay 4 and Speed 32. `jeu` resolves every record back to the
    // same target.
    new ChangeManager(store, () => false, jeu).Apply(target, Json.Encode(new KeyboardRepeatState { Delay = 4, Speed = 32 }));
}

        internal IChangeTarget jeu(ChangeRecord record) => target;
    }

    /// <summary>
    /// Builds ChangeManagers over a given folder, with a fixed admin answer and targets looked up
    /// by name.
    /// </summary>
    private sealed class RescueManagerFactory
    {
        public Dictionary<string, FakeTarget> targets = null!;

        /// <summary>
        /// A record naming a target missing from `targets` makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        internal ChangeManager jhn(string dir, bool admin) => new(new ChangeStore(dir), () => admin, record => targets[record.Target]);
    }

    /// <summary>
    /// Shared state for a test with three fake targets, exposing the record lookup and actions as
    /// methods.
    /// </summary>
    private sealed class zw
    {
        internal FakeTarget user = null!, failing = null!, target = null!;
        internal ChangeManager manager = null!;
        internal ChangeRecord old = null!;
        internal string folder = null!;
internal IChangeTarget jif(ChangeRecord r)
    {
        // Maps "user" and "failing" to their fakes, and any other name to `target`.
        return r.Target switch { "user" => user, "failing" => failing, _ => target };
    }
    /// <summary>
    /// Restores the saved record `old` through the shared manager.
    /// </summary>
    internal void jig() => manager.Restore(old);
    /// <summary>
    /// Applies the string "5" to the `failing` target.
    /// </summary>
    internal void jih() => manager.Apply(failing, "5");
    internal string jii() => folder;
    internal string jij() => folder;
    }

    private sealed partial class DisplayModeFixture
    {
        /// <summary>
        /// The root under which each store gets its own "display-" folder.
        /// </summary>
        public string directory = null!;

        /// <summary>
        /// A new GUID per call gives every test an empty journal.
        /// </summary>
        internal ChangeStore jiu() => new(Path.Combine(directory, "display-" + Guid.NewGuid().ToString("N")));

        /// <summary>
        /// A 144 Hz apply must be journaled before the driver write and must keep the layout.
        /// Restore must bring back the different current and stored rates.
        /// </summary>
        internal void jiv()
{
    var api = new FakeDisplayModeApi();
    var target = new DisplayModeTarget(Json.Encode(api.Identity), api);
    var store = jiu();
    var manager = new ChangeManager(store, () => false, _ => target);
    var original = target.Read();
    var requested = DisplayModeTarget.WithRefresh(api.State, 144);
    // A separate ChangeStore opened on the same directory must already see one pending record
    // during the write, which proves the journal reached disk first.
    api.OnWrite = _ => Require(new ChangeStore(store.DirectoryPath).Records.Single().Pending, "Display wrote before durable audit");
    var record = manager.Apply(target, Json.Encode(requested), expectedBefore: original);
    // Both current and stored rates reach 144 Hz, the position stays at X -1920, and the driver
    // test ran twice.
    Require(api.State.Current.Hertz == 144 && api.State.Stored.Hertz == 144 && api.State.Current.X == -1920 && api.Tests == 2, "Hz or layout changed incorrectly");
    manager.Restore(record);
    // The original state had current 60 Hz and stored 72 Hz, and each must return to its own
    // value.
    Require(target.Read() == original && api.State.Current.Hertz == 60 && api.State.Stored.Hertz == 72, "Rollback merged different current and persisted rates");
    // Two writes, one for the apply and one for the undo, and the record is no longer pending.
    Require(!record.Pending && api.Writes == 2, "Display undo not journaled");
}

    /// <summary>
    /// A failure on the 144 Hz write must roll the display back and mark the record "RolledBack".
    /// </summary>
    internal void jiw()
{
    var api = new FakeDisplayModeApi();
    var target = new DisplayModeTarget(Json.Encode(api.Identity), api);
    var original = target.Read();
    var store = jiu();
    api.OnWrite = snapshot =>
    {
        // Only the 144 Hz write throws, so the rollback write with the original rates succeeds.
        if (snapshot.Current.Hertz == 144) throw new IOException("Failed after saved mode write");
    };
    var manager = new ChangeManager(store, () => false, _ => target);
    MustFail(() => manager.Apply(target, Json.Encode(DisplayModeTarget.WithRefresh(api.State, 144))));
    Require(target.Read() == original && store.Records.Single().Status == "RolledBack" && api.Writes == 2, "Partial display mode not restored");
}

    /// <summary>
    /// If every write fails, the record must end as "NeedsRecovery" with observed details, and a
    /// later Restore must finish the job.
    /// </summary>
    internal void jix()
{
    var api = new FakeDisplayModeApi();
    var target = new DisplayModeTarget(Json.Encode(api.Identity), api);
    var store = jiu();
    var manager = new ChangeManager(store, () => false, _ => target);
    var original = target.Read();
    var requested = DisplayModeTarget.WithRefresh(api.State, 144);
    api.OnWrite = _ => throw new IOException("Driver write unavailable");
    MustFail(() => manager.Apply(target, Json.Encode(requested)));
    var failedRecord = store.Records.Single();
    // RecoveryObserved must be non-empty, so a later recovery has the observed state to work from.
    Require(failedRecord.Status == "NeedsRecovery" && failedRecord.RecoveryObserved.Length > 0, "Recovery details missing");
    // Clears the failing hook so the recovery write can go through.
    api.OnWrite = null;
    manager.Restore(failedRecord);
    Require(target.Read() == original && !failedRecord.Pending, "Display recovery did not finish");
}

    /// <summary>
    /// Malformed display payloads must be refused before any driver test or write, and a rejected
    /// driver test must block the write.
    /// </summary>
    internal void jiy()
{
    var checks = new DisplayPayloadChecks { jju = this };
    var api = new FakeDisplayModeApi();
    checks.target = new DisplayModeTarget(Json.Encode(api.Identity), api);
    checks.baseState = DisplayModeTarget.WithRefresh(api.State, 144);
    // Each mode changes one field of the 144 Hz state, such as 0, 1 or 500 Hz, 1280 width, 720
    // height, 16 bits, an origin shift, orientation, scaling, flags or fields.
    var invalidModes = new[]
    {
        checks.baseState.Current with { Hertz = 0 },
        checks.baseState.Current with { Hertz = 1 },
        checks.baseState.Current with { Hertz = 500 },
        checks.baseState.Current with { Width = 1280 },
        checks.baseState.Current with { Height = 720 },
        checks.baseState.Current with { Bits = 16 },
        checks.baseState.Current with { X = 0 },
        checks.baseState.Current with { Y = 1 },
        checks.baseState.Current with { Orientation = 1 },
        checks.baseState.Current with { Scaling = 1 },
        checks.baseState.Current with { Flags = 2 },
        checks.baseState.Current with { Fields = 0 },
    };
    foreach (var mode in invalidModes)
        MustFail(new InvalidDisplayModeCase { jjz = checks, mode = mode }.jka);
    MustFail(checks.jjw);
    // Neither a test nor a write may have reached the fake.
    Require(api.Writes == 0 && api.Tests == 0, "Invalid display payload reached driver test/write");
    // The fake driver now rejects the test step, and `jjx` is expected to fail without a write.
    api.RejectTest = true;
    MustFail(checks.jjx);
    Require(api.Writes == 0, "Rejected driver test wrote display settings");
}

    /// <summary>Restore refuses to overwrite a display state changed by someone else since the apply.</summary>
internal void jiz()
{
    // Runs once with the current rate changed by someone else and once with the stored rate
    // changed.
    foreach (var changeStored in new[] { false, true })
    {
        var api = new FakeDisplayModeApi();
        var target = new DisplayModeTarget(Json.Encode(api.Identity), api);
        var manager = new ChangeManager(jiu(), () => false, _ => target);
        var record = manager.Apply(target, Json.Encode(DisplayModeTarget.WithRefresh(api.State, 144)));
        var applied = api.State;
        // Changes one rate to 240 Hz after the apply, so the live state no longer matches the
        // applied one.
        api.State = changeStored
            ? api.State with { Stored = api.State.Stored with { Hertz = 240 } }
            : api.State with { Current = api.State.Current with { Hertz = 240 } };
        MustFail(() => manager.Restore(record));
        // Only the apply's write happened, and the record stays pending for a later retry.
        Require(api.Writes == 1 && record.Pending, "Foreign display state was overwritten");
        // Putting back the applied state removes the conflict, so the retried Restore can return
        // the current rate to 60 Hz.
        api.State = applied;
        manager.Restore(record);
        Require(api.State.Current.Hertz == 60, "Display original not recoverable");
    }
}
    }
}
