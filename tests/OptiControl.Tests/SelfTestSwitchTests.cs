using System.Text.Json;

namespace OptiControl.Tests;

/// <summary>The self-test and probe switches through the SelfTests entries that program.cs calls.</summary>
public class SelfTestSwitchTests
{
    static JsonElement Report(string dir, string file) => JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, file))).RootElement;

    [Fact]
    public void PlatformTestRunsEveryCaseAndPasses()
    {
        var dir = TestDirectory.Create();
        Assert.Equal(0, SelfTests.VerifyPlatform(dir));
        var report = Report(dir, "platform-results.json");
        Assert.True(report.GetProperty("ok").GetBoolean());
        Assert.True(report.GetProperty("tests").GetArrayLength() > 0);
    }

    [Fact]
    public void ReadOnlyProbesReportWhatTheyReadWithoutChangingAnything()
    {
        var dir = TestDirectory.Create();
        Assert.Equal(0, SelfTests.ProbeCrashes(dir));
        Assert.True(Report(dir, "crash-probe.json").GetProperty("read_only").GetBoolean());
        Assert.Equal(0, SelfTests.ProbeApps(dir));
        Assert.True(Report(dir, "app-catalog-probe.json").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void TimerProbeReportsTheFailedWindowsStepInItsOwnReport()
    {
        var dir = TestDirectory.Create();
        Assert.Equal(1, SelfTests.ProbeTimer(dir));
        var report = Report(dir, "timer-probe.json");
        Assert.False(report.GetProperty("ok").GetBoolean());
        Assert.Contains("ntdll", report.GetProperty("error").GetString());
    }
}
