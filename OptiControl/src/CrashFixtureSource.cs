/*
 * Test doubles for crash-evidence reading. The source counts each call, records every requested
 * time window and answers through an optional callback, or with an empty successful read when no
 * callback is set. The clock returns a settable fixed instant and counts how often it is read.
 */
namespace OptiControl;

sealed class CrashFixtureSource : ICrashEvidenceSource
{
    public int LogCalls, DumpCalls;
    public readonly List<(DateTimeOffset From, DateTimeOffset Until)> Windows = [];
    public Func<string, DateTimeOffset, DateTimeOffset, CancellationToken, CrashLogRead>? OnLog;
    public Func<DateTimeOffset, DateTimeOffset, CancellationToken, MinidumpRead>? OnDumps;
    public CrashLogRead ReadLog(string log, DateTimeOffset from, DateTimeOffset until, CancellationToken token)
    {
        // Interlocked increments keep the counts right under concurrent calls; the cancellation
        // tests compare LogCalls and DumpCalls to prove that no further source was read.
        Interlocked.Increment(ref LogCalls);
        Windows.Add((from, until));
        return OnLog?.Invoke(log, from, until, token) ?? new(log, CrashReadState.Read, []);
    }

    public MinidumpRead ReadDumps(DateTimeOffset from, DateTimeOffset until, CancellationToken token)
    {
        Interlocked.Increment(ref DumpCalls);
        Windows.Add((from, until));
        return OnDumps?.Invoke(from, until, token) ?? new(CrashReadState.Read, []);
    }
}

sealed class CrashFixtureClock : TimeProvider
{
    public int Reads;
    public DateTimeOffset Now = new(2026, 11, 8, 12, 0, 0, TimeSpan.Zero);
    public CrashFixtureClock() { }
    public CrashFixtureClock(DateTimeOffset now) => Now = now;
    public override DateTimeOffset GetUtcNow() { Reads++; return Now; }
}
