/*
 * Tests ChangeManager journal behaviour: restore refusals, rollback of failed writes, sealed
 * records, closed records and restore points. Each test builds a manager over a ChangeStore in a
 * fresh test directory, with a predicate, a target resolver and, where needed, an HmacRecordSeal,
 * a closed-records store or a restore-point guard. ValueTarget is an in-memory string target whose
 * write hook can fail on chosen values.
 */
namespace OptiControl.Tests;

public class ChangeJournalTests
{
    /// <summary>
    /// The value starts at "1"; OnWrite runs before the value is stored, so a throwing hook leaves
    /// Value unchanged, and Equivalent is plain string equality.
    /// </summary>
    sealed class ValueTarget(string target = "value", bool admin = false) : IChangeTarget
    {
        public string Value = "1";
        public Action<string>? OnWrite;
        public string Kind => "test";
        public string Target => target;
        public string Title => "Test " + target;
        public bool RequiresAdmin => admin;
        public bool HasEnded => false;
        public string Read() => Value;
        public void Write(string state) { OnWrite?.Invoke(state); Value = state; }
        public bool Equivalent(string a, string b) => a == b;
    }

    [Fact]
    public void RestoreRefusesToOverwriteAValueChangedOutsideTheApp()
    {
        var target = new ValueTarget();
        var manager = new ChangeManager(new ChangeStore(TestDirectory.Create()), () => false, _ => target);
        var record = manager.Apply(target, "2");
        // After the apply to "2", an outside change to "3" must make restore refuse, keep "3" and
        // leave the record pending.
        target.Value = "3";
        Assert.Throws<InvalidOperationException>(() => manager.Restore(record));
        Assert.Equal("3", target.Value);
        Assert.True(record.Pending);
    }

    [Fact]
    public void FailedWriteIsRolledBackAndClosed()
    {
        // The hook throws only for "2", so the apply fails while the write back to "1" succeeds,
        // which ends with RolledBack, value "1" and the id closed.
        var target = new ValueTarget(admin: true) { OnWrite = v => { if (v == "2") throw new IOException("denied"); } };
        var closed = new InMemoryClosedRecords();
        var seal = new HmacRecordSeal(new byte[32]);
        var manager = new ChangeManager(new ChangeStore(TestDirectory.Create()), () => true, _ => target, seal) { ClosedRecords = closed };
        Assert.Throws<InvalidOperationException>(() => manager.Apply(target, "2"));
        var record = manager.Store.Records.Single();
        Assert.Equal(("RolledBack", "1"), (record.Status, target.Value));
        Assert.True(closed.Contains(record.Id));
    }

    [Fact]
    public void AdminRestoreRefusesARecordWhoseBeforeWasEditedOutsideTheApp()
    {
        var dir = TestDirectory.Create();
        var target = new ValueTarget(admin: true);
        var seal = new HmacRecordSeal(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        var manager = new ChangeManager(new ChangeStore(dir), () => true, _ => target, seal);
        var record = manager.Apply(target, "2");
        Assert.True(seal.Verify(record));

        // Editing Before after sealing makes restore throw InvalidDataException with the target
        // untouched; restoring the sealed Before value lets the restore succeed, so the seal
        // covers Before.
        record.Before = "0";
        Assert.Throws<InvalidDataException>(() => manager.Restore(record));
        Assert.Equal("2", target.Value);
        record.Before = "1";
        manager.Restore(record);
        Assert.Equal("1", target.Value);
    }

    [Fact]
    public void ClosedAdminRecordReopenedOutsideTheAppIsNotReplayed()
    {
        var target = new ValueTarget(admin: true);
        var seal = new HmacRecordSeal(new byte[32]);
        var folder = TestDirectory.Create();
        var manager = new ChangeManager(new ChangeStore(TestDirectory.Create()), () => true, _ => target, seal) { ClosedRecords = new MachineClosedRecords(() => folder) };
        var record = manager.Apply(target, "2");
        manager.Restore(record);
        // The value and status are set back by hand, and a new manager over the same store and
        // closed-records folder still refuses, because the closed list keeps the id.
        target.Value = "2";
        record.Status = "Applied";
        var restarted = new ChangeManager(manager.Store, () => true, _ => target, seal) { ClosedRecords = new MachineClosedRecords(() => folder) };
        Assert.Throws<InvalidDataException>(() => restarted.Restore(record));
        Assert.Equal("2", target.Value);
    }

    [Fact]
    public void RestorePointIsAskedForOncePerDayAndItsFailureDoesNotBlockTheChange()
    {
        var calls = 0;
        // The restore-point call counts its attempts and always throws.
        var api = new RestorePoints(() => { calls++; throw new IOException("System Restore is disabled"); });
        string? day = null;
        var notices = new List<string>();
        var manager = new ChangeManager(new ChangeStore(TestDirectory.Create()), () => true, _ => throw new InvalidOperationException())
        { RestorePoints = new RestorePointGuard(api, () => new DateTime(2026, 11, 12), () => day, d => day = d) };
        manager.Notice += notices.Add;
        var first = new ValueTarget("a", admin: true);
        manager.Apply(first, "2");
        manager.Apply(new ValueTarget("b", admin: true), "2");
        // The first change was still written even though the restore point failed, and two admin
        // applies made only one restore-point call.
        Assert.Equal(("2", 1), (first.Value, calls));
        Assert.Contains("System Restore is disabled", notices.Single());
    }

    sealed class RestorePoints(Func<bool> ensure) : IRestorePointApi
    {
        public bool EnsureRecent() => ensure();
    }
}
