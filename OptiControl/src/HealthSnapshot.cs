using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// Processor name and active power plan, as Windows reports them. Read adds the OS and the
/// current load for the exported JSON report.
/// </summary>
public sealed class HealthSnapshot
{
    public string Cpu { get; set; } = "";
    public string Power { get; set; } = "";
    public string Os { get; set; } = "";
    public string Load { get; set; } = "";

    /// <summary>
    /// Throws when the power plan cannot be read, so the diagnostic row reports the error.
    /// </summary>
    public static HealthSnapshot ReadConfiguration() =>
        new() { Cpu = CpuTopology.ProcessorName(), Power = PowerSchemes.Active().Name };

    /// <summary>
    /// For the JSON report each field is read on its own; a failed read is written as its error,
    /// so one missing field does not lose the rest of the report.
    /// </summary>
    public static HealthSnapshot Read() => new()
    {
        Cpu = Field(CpuTopology.ProcessorName),
        Power = Field(() => PowerSchemes.Active().Name),
        Os = RuntimeInformation.OSDescription,
        Load = Field(SystemLoad.Read)
    };

    private static string Field(Func<string> read)
    {
        try { return read(); }
        catch (Exception error) when (error is Win32Exception or DllNotFoundException or EntryPointNotFoundException
                                          or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return "Nie odczytano: " + error.Message; }
    }
}
