using System.Diagnostics;

namespace OptiControl;

/// <summary>Timing of the app's request handling.</summary>
public static class AppTiming
{
    /// <summary>How long a workspace poll waits for news before it answers "nothing new".</summary>
    public const int PollMilliseconds = 250;

    /// <summary>A deadline <paramref name="milliseconds"/> from now on the monotonic clock.</summary>
    public static AppDeadline Deadline(int milliseconds)
    {
        if (milliseconds < 0) throw new ArgumentOutOfRangeException(nameof(milliseconds));
        return new(Stopwatch.GetTimestamp() + (long)(milliseconds * (double)Stopwatch.Frequency / 1000));
    }
}

/// <summary>A point on the Stopwatch clock, so changes of the wall clock do not move it.</summary>
public readonly struct AppDeadline(long timestamp)
{
    public bool IsExpired => Stopwatch.GetTimestamp() >= timestamp;

    public TimeSpan Remaining
    {
        get
        {
            long left = timestamp - Stopwatch.GetTimestamp();
            return left <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(left / (double)Stopwatch.Frequency);
        }
    }
}
