namespace OptiControl;

/// <summary>
/// NVIDIA driver values kept in the registry, and the driver's telemetry services that must run
/// again when a driver step fails.
/// </summary>
public static class NvidiaTelemetryService
{
    /// <summary>Services the driver step stops; they are brought back after a failed step.</summary>
    public static readonly IReadOnlyList<string> Services = ["NvTelemetryContainer", "NVDisplay.ContainerLocalSystem"];

    /// <summary>
    /// Values whose absence has a documented driver meaning: no power preference (adaptive) and
    /// no frame limit are both stored as 0. Other options need the value to exist.
    /// </summary>
    static readonly Dictionary<string, string> KnownDefaults = new(StringComparer.Ordinal)
    {
        ["nvidia:global:power"] = "0",
        ["nvidia:global:frame-limit"] = "0",
    };

    /// <summary>One registry target per catalogue option, named by the option's setting under root.</summary>
    public static IEnumerable<RegistryValueTarget> ValueTargets(string root, IEnumerable<GpuOption> options) =>
        options.Select(option => new RegistryValueTarget(root, GpuCatalog.Parse(option.Key).Setting, option.Desired.ToString(),
            KnownDefaults.TryGetValue(option.Key, out var known) ? known : null)).ToArray();

    /// <summary>
    /// Runs the driver step with the service list. When it fails, every service is brought back,
    /// each on its own, so one service that fails does not leave the others stopped; the driver
    /// error and all service errors are then thrown together.
    /// </summary>
    public static void EnsureServicesAfterDriverFailure(Action<IReadOnlyList<string>> driverStep, Action<string> ensureService)
    {
        try { driverStep(Services); return; }
        catch (Exception driverError) when (driverError is not OutOfMemoryException)
        {
            var errors = new List<Exception> { driverError };
            foreach (var service in Services)
            {
                try { ensureService(service); }
                catch (Exception serviceError) when (serviceError is not OutOfMemoryException) { errors.Add(serviceError); }
            }
            throw new AggregateException("Zmiana sterownika NVIDIA nie powiodła się; usługi sterownika uruchomiono ponownie" + (errors.Count > 1 ? " z błędami." : "."), errors);
        }
    }
}
