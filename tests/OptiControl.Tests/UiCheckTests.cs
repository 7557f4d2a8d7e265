using System.Text.Json;

namespace OptiControl.Tests;

/// <summary>
/// The window's UI-check switches of OptiControl.exe, under Xvfb and Mono. Each returns its harness's verdict and
/// writes its report; the cases listed fail here for the reason noted, everything else passes.
/// </summary>
public class UiCheckTests
{
    [Theory]
    [InlineData("smoke", "native-ui-results.txt", "Stored and active keyboard state")] // user32 FilterKeys read
    [InlineData("responsiveness", "tweak-responsiveness.json")]
    [InlineData("fps", "fps-ui-results.json")]
    [InlineData("diagnostics", "diagnostic-ui-results.json")]
    [InlineData("session-monitor", "session-monitor-results.json")]
    [InlineData("wizard-guidance", "wizard-guidance-results.json", "native_wizard_guidance_fits_three_window_widths")] // Mono shrinks GrowOnly panels
    [InlineData("crash", "crash-ui-results.json")]
    [InlineData("app-catalog", "app-catalog-ui-results.json", // C:\ paths are not fully qualified off Windows
        "native_apps_local_filter", "native_apps_details_preview", "native_apps_declined_confirmation",
        "native_apps_accepted_fake_launch", "native_apps_changed_registration", "native_apps_start_failure")]
    [InlineData("leftover", "leftover-ui-results.json")]
    [InlineData("platform", "platform-ui-results.json")]
    [InlineData("memory", "memory-probe.json")]
    [InlineData("stress", "stress-ui-results.json", "native_stress_releases_left_pages")] // Mono's ScrollableControl.old_parent
    public void UiCheckRunsItsHarnessAndReturnsItsVerdict(string check, string report, params string[] failing)
    {
        var dir = TestDirectory.Create();
        var run = ProgramRun.Run(check switch
        {
            "memory" => ["--memory-probe", "--data-dir", dir],
            "stress" => ["--ui-stress-test", "--stress-cycles", "10", "--data-dir", dir],
            _ => ["--ui-" + check + "-test", "--data-dir", dir],
        });
        var failed = run.Output.Split('\n').Where(line => line.StartsWith("FAIL ", StringComparison.Ordinal)).ToArray();
        Assert.True(failing.Length == failed.Length && failing.All(name => failed.Any(line => line.Contains(name))), string.Join("\n", failed) + run.Error);
        Assert.Equal(failing.Length == 0 ? 0 : 1, run.Code);
        Assert.Equal(failing.Length, Failures(Path.Combine(dir, report)));
    }

    /// <summary>The failed count the report itself records.</summary>
    static int Failures(string report)
    {
        if (report.EndsWith(".txt", StringComparison.Ordinal)) return File.ReadAllLines(report).Count(line => line.StartsWith("FAIL", StringComparison.Ordinal));
        var root = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        foreach (var property in root.EnumerateObject())
            if (property.Name.Equals("failed", StringComparison.OrdinalIgnoreCase)) return property.Value.GetInt32();
        return root.GetProperty("ok").GetBoolean() ? 0 : 1;
    }
}
