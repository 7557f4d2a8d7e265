namespace OptiControl;

/// <summary>
/// The timer step of game profiles: the 0,5 ms request this process holds through its TimerLease
/// (NtSetTimerResolution, see NativeTimerApi).
/// </summary>
public sealed class TimerResolutionService
{
    /// <summary>
    /// Whether the lease (the shared Platform.TimerService when null) holds a request and its
    /// period in 100 ns units. RequestedUnits is 0 exactly when no request is held, so one read
    /// gives both values consistently.
    /// </summary>
    public static (bool Active, int Units) Observation(TimerLease? lease)
    {
        var units = (lease ?? Platform.TimerService).RequestedUnits;
        return (units != 0, (int)units);
    }
}
