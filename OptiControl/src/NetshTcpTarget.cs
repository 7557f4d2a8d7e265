/*
 * Reads and sets the global TCP auto-tuning level and ECN capability through netsh int tcp,
 * mapping the English or Polish text netsh prints back to canonical values. ReadParameter runs
 * show global and scans the output for the line of the requested parameter; WriteParameter runs
 * set global with name=value. The records describe each parameter and its allowed options for
 * display.
 */
namespace OptiControl;

public sealed class NativeNetshTcpApi : INetshTcpApi
{
    /// <summary>
    /// Receives the netsh argument array and returns its output; any failure reporting comes from
    /// the runner, since WriteParameter ignores what it returns.
    /// </summary>
    private readonly Func<string[], string> runner;

    public NativeNetshTcpApi() : this(Platform.RunNetsh)
    {
    }

    public NativeNetshTcpApi(Func<string[], string> netshRunner)
    {
        runner = netshRunner;
    }

    /// <summary>
    /// Maps English and Polish auto-tuning labels, with and without diacritics, to the value netsh
    /// accepts; keys compare case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> AutoTuningMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["normal"] = "normal",
        ["normalny"] = "normal",
        ["normalne"] = "normal",
        ["disabled"] = "disabled",
        ["wyłączone"] = "disabled",
        ["wylaczone"] = "disabled",
        ["wyłączony"] = "disabled",
        ["wylaczony"] = "disabled",
        ["restricted"] = "restricted",
        ["ograniczony"] = "restricted",
        ["ograniczone"] = "restricted",
        ["highlyrestricted"] = "highlyrestricted",
        ["wysoko ograniczony"] = "highlyrestricted",
        ["wysoce ograniczony"] = "highlyrestricted",
        ["bardzo ograniczony"] = "highlyrestricted",
        ["experimental"] = "experimental",
        ["eksperymentalny"] = "experimental",
        ["eksperymentalne"] = "experimental"
    };

    /// <summary>
    /// Same mapping for ECN states, with the same case-insensitive English and Polish keys.
    /// </summary>
    private static readonly Dictionary<string, string> EcnMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["enabled"] = "enabled",
        ["włączone"] = "enabled",
        ["wlaczone"] = "enabled",
        ["włączony"] = "enabled",
        ["wlaczony"] = "enabled",
        ["disabled"] = "disabled",
        ["wyłączone"] = "disabled",
        ["wylaczone"] = "disabled",
        ["wyłączony"] = "disabled",
        ["wylaczony"] = "disabled",
        ["default"] = "default",
        ["domyślny"] = "default",
        ["domyslny"] = "default",
        ["domyślne"] = "default"
    };

    /// <summary>
    /// Only autotuninglevel and ecncapability are recognized; for any other name every line is
    /// scanned and the not-found error is thrown.
    /// </summary>
    public static string ParseNetshGlobalOutput(string output, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            throw new IOException("Puste wyjście polecenia netsh int tcp show global.");
        }

        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var colonIndex = line.IndexOf(':');
            // Lines with no colon, or one at the very start, are headers and are skipped; the key
            // is the text before the first colon.
            if (colonIndex <= 0)
            {
                continue;
            }

            var key = line.Substring(0, colonIndex).Trim();
            var value = line.Substring(colonIndex + 1).Trim();

            // The line is found by a substring of the English or Polish label, and the first such
            // line decides. An unmapped value throws rather than trying later lines; for example a
            // value of 'wyłączone' returns disabled.
            if (parameterName.Equals("autotuninglevel", StringComparison.OrdinalIgnoreCase) &&
                (key.Contains("Auto-Tuning", StringComparison.OrdinalIgnoreCase) ||
                 key.Contains("autodostrajania", StringComparison.OrdinalIgnoreCase)))
            {
                if (AutoTuningMap.TryGetValue(value, out var canon))
                {
                    return canon;
                }
                throw new IOException("Nieznany stan autotuninglevel w wyjściu netsh: '" + value + "'");
            }
            // Any key containing ECN matches, so the first such line is taken as ecncapability.
            if (parameterName.Equals("ecncapability", StringComparison.OrdinalIgnoreCase) &&
                key.Contains("ECN", StringComparison.OrdinalIgnoreCase))
            {
                if (EcnMap.TryGetValue(value, out var canon))
                {
                    return canon;
                }
                throw new IOException("Nieznany stan ecncapability w wyjściu netsh: '" + value + "'");
            }
        }

        throw new IOException("Nie znaleziono parametru '" + parameterName + "' w wyjściu netsh int tcp show global.");
    }

    public string ReadParameter(string parameterName)
    {
        var output = runner(new[] { "int", "tcp", "show", "global" });
        return ParseNetshGlobalOutput(output, parameterName);
    }

    public void WriteParameter(string parameterName, string value)
    {
        // The value is passed unmapped and unchecked, so callers must supply a value netsh
        // accepts.
        runner(new[] { "int", "tcp", "set", "global", parameterName + "=" + value });
    }
}

public sealed record NetshTcpOption(string Value, string Label);

/// <summary>
/// AllowedValues pairs each raw netsh value with a display label.
/// </summary>
public sealed record NetshTcpSpec(
    string ParameterName,
    string Title,
    string Description,
    IReadOnlyList<NetshTcpOption> AllowedValues);
