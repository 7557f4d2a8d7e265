namespace OptiControl;

// The display and staged-change cases of DisplayTests (SelfTests.Run.cs). The first five run the
// checks written in SelfTests.DebloatAndDisplay (class DisplayModeFixture); the staged cases use ChangeManager.CommitStage.
internal static partial class SelfTests
{
    static void DisplayChangePreservesActiveAndStoredModes(string directory) => new DisplayModeFixture { directory = directory }.jiv();
    static void DisplayPartialSavedModeFailureRollsBack(string directory) => new DisplayModeFixture { directory = directory }.jiw();
    static void DisplayFailedRollbackRetainsPartialState(string directory) => new DisplayModeFixture { directory = directory }.jix();
    static void DisplayValidationRejectsUnsupportedChanges(string directory) => new DisplayModeFixture { directory = directory }.jiy();
    static void DisplayUndoRefusesForeignChange(string directory) => new DisplayModeFixture { directory = directory }.jiz();

    static void DisplayTrialPersistsOnlyWhenConfirmed(string directory)
    {
        var api = new FakeDisplayModeApi();
        var target = new DisplayModeTarget(Json.Encode(api.Identity), api);
        var store = new ChangeStore(Path.Combine(directory, "display-trial-" + Guid.NewGuid().ToString("N")));
        var manager = new ChangeManager(store, () => false, _ => target);
        var before = target.Read();
        var final = DisplayModeTarget.WithRefresh(api.State, 144);
        // The trial changes only the active mode; the saved preference stays at the original 72 Hz.
        var trial = new DisplaySnapshot(final.Current, api.State.Stored);
        var record = manager.Apply(target, Json.Encode(trial));
        Require(api.State.Current.Hertz == 144 && api.State.Stored.Hertz == 72, "Trial persisted the new rate before confirmation");
        // At the confirming write the journal on disk must already name the original, the final
        // mode and the trial it leaves, so a crash in between can still be undone.
        api.OnWrite = _ =>
        {
            var durable = new ChangeStore(store.DirectoryPath).Records.Single();
            Require(durable.Status == "Prepared" && durable.Before == before && durable.Desired == Json.Encode(final) && durable.RecoveryObserved == Json.Encode(trial),
                "Confirmation was not durable before the driver write");
        };
        manager.CommitStage(record, Json.Encode(final));
        Require(api.State.Current.Hertz == 144 && api.State.Stored.Hertz == 144 && store.Records.Count == 1 && record.Status == "Applied",
            "Confirmation did not keep one record for the whole change");
        api.OnWrite = null;
        manager.Restore(record);
        Require(target.Read() == before && !record.Pending, "One undo did not return to the mode and preference before the trial");
    }

    static void StagedChangeRestoresAfterJournalReload(string directory)
    {
        // The process dies during the final write, once with the write not landed and once with it
        // landed. A fresh manager over the journal as it was on disk at that moment must undo both.
        foreach (var landed in new[] { false, true })
        {
            var target = new FakeTarget();
            var store = new ChangeStore(Path.Combine(directory, "staged-reload-" + Guid.NewGuid().ToString("N")));
            var manager = new ChangeManager(store, () => false, _ => target);
            var record = manager.Apply(target, "2");
            var crashed = Path.Combine(directory, "staged-crash-" + Guid.NewGuid().ToString("N"));
            target.OnWrite = value =>
            {
                if (value != "3") return;
                Directory.CreateDirectory(crashed);
                File.Copy(Path.Combine(store.DirectoryPath, "changes.json"), Path.Combine(crashed, "changes.json"));
                if (!landed) target.Value = "2";
                throw new IOException("process ended");
            };
            MustFail(() => manager.CommitStage(record, "3"));
            target.OnWrite = null;
            var reloaded = new ChangeStore(crashed);
            var checkpoint = reloaded.Records.Single();
            Require(checkpoint.Status == "Prepared" && checkpoint.Before == "1" && checkpoint.Desired == "3" && checkpoint.RecoveryObserved == "2",
                "Prepared checkpoint was not on disk before the final write");
            new ChangeManager(reloaded, () => false, _ => target).Restore(checkpoint);
            Require(target.Value == "1" && !new ChangeStore(crashed).Records.Single().Pending, "Prepared checkpoint not recoverable after reload");
        }
    }

    static void StagedChangeFailedCommitStaysRecoverable(string directory)
    {
        var target = new FakeTarget();
        var store = new ChangeStore(Path.Combine(directory, "staged-failed-" + Guid.NewGuid().ToString("N")));
        var manager = new ChangeManager(store, () => false, _ => target);
        var record = manager.Apply(target, "2");
        // The final write fails halfway and leaves a value that is neither the stage nor the goal.
        target.OnWrite = value =>
        {
            if (value != "3") return;
            target.Value = "partial";
            throw new IOException("stage failure");
        };
        MustFail(() => manager.CommitStage(record, "3"));
        var durable = new ChangeStore(store.DirectoryPath).Records.Single();
        Require(record.Status == "NeedsRecovery" && record.RecoveryObserved == "partial" && record.Before == "1"
            && durable.Status == "NeedsRecovery" && durable.RecoveryObserved == "partial" && durable.Before == "1",
            "Failed commit lost the original state or what it left behind");
        target.OnWrite = null;
        manager.Restore(record);
        Require(target.Value == "1" && !record.Pending, "Failed commit cannot restore the baseline");
    }

    static void StagedChangeRejectsForeignOrClosedRecords(string directory)
    {
        var target = new FakeTarget();
        var writes = 0;
        var store = new ChangeStore(Path.Combine(directory, "staged-foreign-" + Guid.NewGuid().ToString("N")));
        var manager = new ChangeManager(store, () => false, _ => target);
        var record = manager.Apply(target, "2");
        target.OnWrite = _ => writes++;
        // A value changed outside the app since the stage is never overwritten.
        target.Value = "external";
        MustFail(() => manager.CommitStage(record, "3"));
        Require(writes == 0 && target.Value == "external" && record.Desired == "2" && record.Status == "Applied", "Stage overwrote a foreign value");
        target.Value = "2";
        // A record of another journal cannot be committed through this manager, even with the same
        // content.
        var other = new ChangeStore(Path.Combine(directory, "staged-other-" + Guid.NewGuid().ToString("N")));
        other.Records.Add(Json.Decode<ChangeRecord>(Json.Encode(record)));
        other.Save();
        MustFail(() => manager.CommitStage(other.Records.Single(), "3"));
        Require(writes == 0 && target.Value == "2", "Record of another journal was committed");
        manager.Restore(record);
        writes = 0;
        // A closed record cannot be reopened by a commit.
        MustFail(() => manager.CommitStage(record, "3"));
        Require(writes == 0 && target.Value == "1" && record.Status == "Restored", "Closed record was committed");
    }
}
