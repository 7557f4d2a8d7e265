/*
 * Runs the SelfTests entry points the way the program's switches do, giving each one a fresh
 * directory from TestDirectory.Create. Each test then checks the integer exit code and parses the
 * JSON report the entry wrote into that directory. The expected outcomes reflect this environment:
 * platform verification and the crash and app probes return 0, the full self-test and the listed
 * probes return 1, and the display probe throws instead of returning.
 */
using System.Text.Json;

namespace OptiControl.Tests;

/// <summary>The self-test and probe switches through the SelfTests entries that program.cs calls.</summary>
public class SelfTestSwitchTests
{
    /// <summary>
    /// Reads the named report from the run directory and returns its root element, so
    /// File.ReadAllText throws if the entry never wrote that file.
    /// </summary>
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
    public void SelfTestReportsEveryCaseByNameAndFailsWhileAnyCaseFails()
    {
        // As program.cs runs it for a -test switch; the run takes minutes here (see README).
        var dir = TestDirectory.Create();
        // A Pro license dated today is installed before the run and cleared in the finally block,
        // even when Run throws or the assertion fails, so later tests never see it.
        License.SetForChecks(new LicenseInfo("Checks", "Pro", DateOnly.FromDateTime(DateTime.Today), null, null));
        // Exit code 1 means at least one case failed, and the report must still be written.
        try { Assert.Equal(1, SelfTests.Run(dir)); }
        finally { License.SetForChecks(null); }
        var report = Report(dir, "results.json");
        // ToDictionary throws on a repeated name, so every case name in the report must be unique.
        var results = report.GetProperty("results").EnumerateArray()
            .ToDictionary(r => r.GetProperty("name").GetString()!, r => r);
        var failed = results.Values.Where(r => !r.GetProperty("passed").GetBoolean()).ToList();
        // The report's failed count must match the number of entries whose passed flag is false.
        Assert.Equal(failed.Count, report.GetProperty("failed").GetInt32());
        // Each failing entry must give a non-empty reason.
        Assert.All(failed, r => Assert.False(string.IsNullOrEmpty(r.GetProperty("reason").GetString())));
        Assert.True(results["DNS IPv4 validation"].GetProperty("passed").GetBoolean());
        Assert.True(results["staged_changes"].GetProperty("passed").GetBoolean());
        // A profile batch that meets a value of another registry type rolls back to the exact bytes.
        Assert.True(results["hkcu_profile_late_registry_failure_restores_exact_custom_value_and_absence"].GetProperty("passed").GetBoolean());
        Assert.True(results["IdentityMergeAndDeterministicOrder"].GetProperty("passed").GetBoolean());
        // Palette shortcuts such as "gamer:4" (page and cockpit tab) point to a page of the sidebar.
        Assert.True(results["command_palette_finds_features_by_player_words_without_diacritics"].GetProperty("passed").GetBoolean());
        // Only this case's reason is checked, and it must mention SystemParametersInfoW; whether
        // the case passed is not asserted.
        Assert.Contains("SystemParametersInfoW", results["read-only native mouse and power probes"].GetProperty("reason").GetString());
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
        // Here the timer probe fails with 1 and still writes its own report, with ok false and an
        // error text that names ntdll.
        Assert.Equal(1, SelfTests.ProbeTimer(dir));
        var report = Report(dir, "timer-probe.json");
        Assert.False(report.GetProperty("ok").GetBoolean());
        Assert.Contains("ntdll", report.GetProperty("error").GetString());
    }

    [Fact]
    public void DisplayProbeHasNoErrorPathSoTheMissingUser32CallSurfaces()
    {
        var dir = TestDirectory.Create();
        // The exception escapes ProbeDisplays, so no exit code is returned and, as the next check
        // confirms, no report file is left behind.
        var error = Assert.Throws<EntryPointNotFoundException>(() => SelfTests.ProbeDisplays(dir));
        Assert.Contains("EnumDisplayDevicesW", error.Message);
        Assert.False(File.Exists(Path.Combine(dir, "display-probe.json")));
    }

    [Theory]
    [InlineData("--read-only-probe", "read-only-probe.json")]
    [InlineData("--fps-trace-probe", "fps-trace-probe.json")]
    [InlineData("--leftover-probe", "leftover-probe.json")]
    [InlineData("--platform-probe", "platform-probe.json")]
    [InlineData("--security-probe", "system-security-probe.json")]
    [InlineData("--startup-probe", "startup-probe.json")]
    [InlineData("--app-catalog-test", "app-catalog-results.json")]
    [InlineData("--debloat-probe", null)]
    [InlineData("--gpu-probe", null)]
    public void ProbeEndsWithItsOwnExitCodeAndReportWhereWindowsIsMissing(string probe, string? report)
    {
        var dir = TestDirectory.Create();
        // The default arm handles "--gpu-probe" and would also take any unlisted switch.
        var code = probe switch
        {
            "--read-only-probe" => SelfTests.ProbeReadOnly(dir),
            "--fps-trace-probe" => SelfTests.ProbeFpsTrace(dir),
            "--leftover-probe" => SelfTests.ProbeLeftovers(dir),
            "--platform-probe" => SelfTests.ProbePlatform(dir),
            "--security-probe" => SelfTests.ProbeSystemSecurity(dir),
            "--startup-probe" => SelfTests.ProbeStartup(dir),
            "--app-catalog-test" => SelfTests.VerifyAppCatalog(dir),
            "--debloat-probe" => SelfTests.ProbeDebloat(dir),
            _ => SelfTests.ProbeGpu(dir),
        };
        Assert.Equal(1, code);
        // Rows with a null report check only the exit code; the others also require the report
        // file to exist with a JSON object at its root.
        if (report is not null) Assert.True(Report(dir, report).ValueKind == JsonValueKind.Object);
    }
}
