using System.Text;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>Runs the action and returns the exception of type T it must throw.</summary>
    private static T Require<T>(Action action) where T : Exception
    {
        try { action(); }
        catch (T expected) { return expected; }
        throw new Exception("Expected " + typeof(T).Name);
    }

    /// <summary>Thrown by fixtures at a point a case must never reach.</summary>
    private sealed class AssertionException(string message) : Exception(message);

    /// <summary>
    /// A PresentMon CSV of <paramref name="frames"/> 10 ms presents of the fixture process (PID
    /// 123, one swap chain) from the named application.
    /// </summary>
    private static string Csv(string application, int frames)
    {
        var text = new StringBuilder("Application,ProcessID,SwapChainAddress,MsBetweenPresents\r\n");
        for (int i = 0; i < frames; i++) text.Append(application).Append(",123,0x1,10\r\n");
        return text.ToString();
    }

    /// <summary>
    /// Stands in for the collector: the action gets (tool, arguments, timeout, output file, token)
    /// and writes the CSV. A cancelled token stops it before the action, as a killed collector
    /// would; fail makes the run fail after writing, exited makes the game count as ended.
    /// </summary>
    private sealed class FakeFpsCaptureRuntime(Action<string, string[], int, string, CancellationToken> run, bool fail = false, bool exited = false) : IFpsCaptureRuntime
    {
        public int Requests, Stops;

        public void VerifyProcess(string identity) => _ = new PriorityTarget(identity);
        public string VerifyTool() => "fixture-presentmon.exe";
        public bool HasEnded(string identity) => exited;

        public Task RunAsync(string tool, string[] arguments, int timeoutSeconds, CancellationToken token)
        {
            Interlocked.Increment(ref Requests);
            try
            {
                token.ThrowIfCancellationRequested();
                run(tool, arguments, timeoutSeconds, arguments[Array.IndexOf(arguments, "--output_file") + 1], token);
                if (fail) throw new IOException("fixture collector failure");
                return Task.CompletedTask;
            }
            catch (Exception error) { return Task.FromException(error); }
        }

        public Task StopTraceAsync(string session)
        {
            if (!OwnedFpsTrace.ValidName(session)) return Task.FromException(new ArgumentException("Foreign session"));
            Interlocked.Increment(ref Stops);
            return Task.CompletedTask;
        }
    }

    /// <summary>The real publisher, with a hook that runs just before its commit gate.</summary>
    private sealed class FakeFpsCapturePublisher(FpsCaptureLocation location) : IFpsCapturePublisher
    {
        private readonly FpsCapturePublisher inner = new(location);
        public Action? BeforeCommit { get; set; }
        public FpsCaptureLocation Location => inner.Location;

        public string Commit(string rawCsv, string name, CancellationToken token)
        {
            BeforeCommit?.Invoke();
            return inner.Commit(rawCsv, name, token);
        }

        public string Retain(string rawCsv, string name) => inner.Retain(rawCsv, name);
        public void PublishSummary(FpsResult result) => inner.PublishSummary(result);
    }

    /// <summary>
    /// Requests of one client view: a capture of the fixture game (PID 123 started at tick 10000,
    /// whose window it is), its status and workspace polls.
    /// </summary>
    private sealed class AppRequestFactory
    {
        private readonly string client = "fixture-view-" + Guid.NewGuid().ToString("N");

        public AppRequest Fps() => new("fps-" + Guid.NewGuid().ToString("N"), client, AppRequest.FpsWorkspace);
        public AppRequest FpsCaptureStatus() => new("fps-status-" + Guid.NewGuid().ToString("N"), client, AppRequest.FpsCaptureStatus);
        public AppRequest FpsCapture() => new("fps-maintained-" + Guid.NewGuid().ToString("N"), client, AppRequest.FpsCaptureStart)
        {
            ProcessId = 123, ProcessStartedUtcTicks = 10_000, WindowProcessId = 123, ProcessName = "fixture-game", Seconds = 30,
            Scenario = "fixture-scene", Configuration = "fixture-config",
        };
    }
}
