/*
 * A journal that does not parse makes RescueRestore.Run return 1 and leaves the file unchanged.
 */
namespace OptiControl.Tests;

public class RescueRestoreTests
{
    [Fact]
    public void AnUnreadableJournalIsReportedWithoutUndoingAnything()
    {
        var dir = TestDirectory.Create();
        File.WriteAllText(Path.Combine(dir, "changes.json"), "{bad");
        Assert.Equal(1, RescueRestore.Run(dir, null));
        Assert.Equal("{bad", File.ReadAllText(Path.Combine(dir, "changes.json")));
    }
}
