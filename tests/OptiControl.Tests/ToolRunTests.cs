using System.Diagnostics;

namespace OptiControl.Tests;

public class ToolRunTests
{
    /// <summary>
    /// A tool that has already exited when the wait begins must still end for a caller that blocks
    /// on a thread with a window context (as --self-test does once its window cases have run).
    /// </summary>
    [Theory]
    [InlineData("maintenance")]
    [InlineData("fps")]
    public void ToolThatExitedFirstEndsForABlockingCallerOnAWindowThread(string runner)
    {
        Process Exited(ProcessStartInfo info) { var process = Process.Start(info)!; process.WaitForExit(); return process; }
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            // The hang depends on thread timing, so a few runs are made.
            for (int i = 0; i < 5; i++)
            {
                Task run = runner == "maintenance"
                    ? Maintenance.RunCore("/bin/true", [], 10, CancellationToken.None, Exited)
                    : new NativeFpsCaptureRuntime(Exited).RunAsync("/bin/true", [], 10, CancellationToken.None);
                Assert.True(((IAsyncResult)run).AsyncWaitHandle.WaitOne(10_000), "The run never ended");
                Assert.Equal(TaskStatus.RanToCompletion, run.Status);
            }
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }
}
