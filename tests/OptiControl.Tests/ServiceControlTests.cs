/*
 * A fake command runner reports the service stopped and fails its start with 1058. Apply must
 * first set the start type to demand, try the start, set disabled back, then throw IOException.
 */
namespace OptiControl.Tests;

public class ServiceControlTests
{
    [Fact]
    public void DisabledServiceThatFailsToStartIsSetBackToDisabled()
    {
        var calls = new List<string>();
        var api = new NativeServiceControlApi(_ => (4, 0), (_, _) => { }, args =>
        {
            calls.Add(string.Join(" ", args));
            return args[0] switch { "query" => (0, "STATE : 1 STOPPED", ""), "start" => (1058, "", "disabled"), _ => (0, "", "") };
        });
        Assert.Throws<IOException>(() => api.Apply("SysMain", new WindowsServiceState { StartType = "Disabled", Running = true }));
        Assert.Equal(new[] { "query SysMain", "config SysMain start= demand", "start SysMain", "config SysMain start= disabled" }, calls);
    }
}
