namespace OptiControl.Tests;

/// <summary>The window's UI-check entries that program.cs calls, under Xvfb and Mono.</summary>
public class UiCheckTests
{
    [Theory]
    [InlineData("platform", "platform-ui-results.json")]
    [InlineData("diagnostics", "diagnostic-ui-results.json")]
    [InlineData("fps", "fps-ui-results.json")]
    public void UiCheckRunsItsHarnessAndReturnsItsVerdict(string check, string results)
    {
        var dir = TestDirectory.Create();
        var code = check switch
        {
            "platform" => MainForm.VerifyPlatformUi(dir),
            "diagnostics" => MainForm.VerifyDiagnosticUi(dir),
            _ => MainForm.VerifyFpsUi(dir),
        };
        Assert.Equal(0, code);
        Assert.Contains("\"failed\": 0", File.ReadAllText(Path.Combine(dir, results)));
    }
}
