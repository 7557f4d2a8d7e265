namespace OptiControl;

sealed class FpsLifecycleFixtureRuntime : IFpsCaptureRuntime
{
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiting test code from running inline inside the
    /// runtime call that signals it.
    /// </summary>
    public readonly TaskCompletionSource<bool> Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public readonly TaskCompletionSource<bool> StopEntered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public volatile bool Hold, FailStop, Ended;
    public Exception? RunError, ToolError;
    public int Runs, Stops, Verifies;
    public string[] Arguments = [];
    public string LastStopped = "";
    public Action<string[]>? OnRun;
    public Task? HoldStop;
    public void VerifyProcess(string identity) { _ = new PriorityTarget(identity); Interlocked.Increment(ref Verifies); }
    public bool HasEnded(string identity) => Ended;
    public string VerifyTool() { if (ToolError != null) throw ToolError; return "fixture-presentmon.exe"; }
    public async Task RunAsync(string tool, string[] arguments, int seconds, CancellationToken token)
    {
        Arguments = arguments.ToArray();
        Interlocked.Increment(ref Runs);
        OnRun?.Invoke(arguments);
        string file = arguments[Array.IndexOf(arguments, "--output_file") + 1];
        string process = arguments[Array.IndexOf(arguments, "--process_id") + 1];
        File.WriteAllLines(file, ["ProcessID,SwapChainAddress,MsBetweenPresents",
            .. Enumerable.Repeat(process + ",x,10", 1000)]);
        Started.TrySetResult(true);
        if (Hold) await Task.Delay(-1, token).ConfigureAwait(false);
        if (RunError != null) throw RunError;
    }
    public async Task StopTraceAsync(string session)
    {
        if (!OwnedFpsTrace.ValidName(session)) throw new ArgumentException("Foreign session");
        LastStopped = session;
        Interlocked.Increment(ref Stops);
        StopEntered.TrySetResult(true);
        if (HoldStop != null) await HoldStop.ConfigureAwait(false);
        if (FailStop) throw new IOException("fixture stop denied");
    }
}
