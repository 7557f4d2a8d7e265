namespace OptiControl.Tests;

public class RescueRestoreTests
{
    [Fact]
    public void RestoreAllUndoesEveryOpenChangeOfTheJournalAndWritesTheReport()
    {
        var setting = UserSettingTarget.Settings.First(s => s.Id == "keyboard-layout-hotkey");
        var registry = new NativeUserRegistry();
        registry.WriteRaw(setting.Key, setting.Value, RegistryState.String(setting.NormalText));
        var dir = TestDirectory.Create();
        new ChangeManager(new ChangeStore(dir), () => false, Platform.TargetFor).Apply(new UserSettingTarget(setting.Id), Json.Encode(setting.OptimizedState()));

        var report = Path.Combine(dir, "report.txt");
        Assert.Equal(0, RescueRestore.Run(dir, report));
        Assert.Equal(Json.Encode(setting.NormalText), registry.ReadRaw(setting.Key, setting.Value).Data);
        Assert.Contains("1 z 1", File.ReadAllText(report));
        Assert.Equal(0, RescueRestore.Run(dir, null));
    }

    [Fact]
    public void AnUnreadableJournalIsReportedWithoutUndoingAnything()
    {
        var dir = TestDirectory.Create();
        File.WriteAllText(Path.Combine(dir, "changes.json"), "{bad");
        Assert.Equal(1, RescueRestore.Run(dir, null));
        Assert.Equal("{bad", File.ReadAllText(Path.Combine(dir, "changes.json")));
    }
}
