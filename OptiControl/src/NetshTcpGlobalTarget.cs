/*
 * Change target for a single global TCP setting read and written through an INetshTcpApi. The
 * constructor picks its spec from Parameters by a case-insensitive name match. States are
 * JSON-encoded keywords and are compared case-insensitively. Write validates the keyword, maps it
 * to the spelling in the spec, writes it through the API and confirms it by reading it back.
 */
namespace OptiControl;

/// <summary>
/// One global TCP parameter of "netsh int tcp" (autotuning level or ECN). The state is the netsh
/// keyword as a JSON string; only the listed keywords are accepted. Reading and writing go through
/// INetshTcpApi (netsh.exe by default) and need an administrator.
/// </summary>
public sealed class NetshTcpGlobalTarget : IChangeTarget
{
    /// <summary>
    /// Each spec holds a parameter name, a title, a description and the list of keywords that
    /// Validate and Write accept.
    /// </summary>
    public static readonly IReadOnlyList<NetshTcpSpec> Parameters =
    [
        new NetshTcpSpec("autotuninglevel",
            "TCP: autodostrajanie okna odbierania (autotuninglevel)",
            "netsh int tcp set global autotuninglevel=… Domyślnie normal. Ograniczenie okna może zmniejszyć przepustowość pobierania; wartość experimental bywa niestabilna. Cofnięcie przywraca poprzedni poziom.",
            [
                new NetshTcpOption("normal", "normal (domyślne Windows)"),
                new NetshTcpOption("disabled", "disabled (wyłączone)"),
                new NetshTcpOption("restricted", "restricted (ograniczone)"),
                new NetshTcpOption("highlyrestricted", "highlyrestricted (mocno ograniczone)"),
                new NetshTcpOption("experimental", "experimental (eksperymentalne)"),
            ]),
        new NetshTcpSpec("ecncapability",
            "TCP: obsługa ECN (ecncapability)",
            "netsh int tcp set global ecncapability=… Sygnalizacja przeciążenia ECN; część routerów źle ją obsługuje. Cofnięcie przywraca poprzednią wartość.",
            [
                new NetshTcpOption("default", "default (domyślne Windows)"),
                new NetshTcpOption("enabled", "enabled (włączone)"),
                new NetshTcpOption("disabled", "disabled (wyłączone)"),
            ]),
    ];

    private readonly NetshTcpSpec spec;
    private readonly INetshTcpApi api;

    public NetshTcpGlobalTarget(string parameterName, INetshTcpApi? api = null)
    {
        // Matches regardless of case, so "AutoTuningLevel" finds the first spec; an unknown name
        // throws ArgumentException.
        spec = Parameters.FirstOrDefault(p => p.ParameterName.Equals(parameterName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("Nieobsługiwany parametr TCP: " + parameterName);
        this.api = api ?? new NativeNetshTcpApi();
    }

    public NetshTcpSpec Spec => spec;
    public string Kind => "netsh-tcp";
    public string Target => spec.ParameterName;
    public string Title => spec.Title;
    public bool RequiresAdmin => true;
    /// <summary>
    /// Always false: the target stays usable for its whole life.
    /// </summary>
    public bool HasEnded => false;

    /// <summary>
    /// Wraps the API's raw value as a JSON string, the same form that Validate, Write and
    /// Equivalent decode.
    /// </summary>
    public string Read() => Json.Encode(api.ReadParameter(spec.ParameterName));

    public void Validate(string state)
    {
        // A decoded null matches no option, so it is refused like any unknown keyword.
        var value = Json.Decode<string>(state);
        if (!spec.AllowedValues.Any(o => o.Value.Equals(value, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Nieobsługiwana wartość " + spec.ParameterName + ": " + value);
    }

    /// <summary>The keyword is written in its canonical lower-case form and read back to confirm it.</summary>
    public void Write(string state)
    {
        Validate(state);
        // Takes the spelling stored in the spec; e.g. the state "Normal" passes validation and is
        // written as "normal".
        var value = spec.AllowedValues.First(o => o.Value.Equals(Json.Decode<string>(state), StringComparison.OrdinalIgnoreCase)).Value;
        api.WriteParameter(spec.ParameterName, value);
        // Compared through Equivalent, so a read-back that differs only in case still confirms the
        // write.
        if (!Equivalent(Read(), state))
            throw new IOException("netsh nie potwierdził zmiany " + spec.ParameterName + " na " + value + ".");
    }

    public bool Equivalent(string a, string b) => string.Equals(Json.Decode<string>(a), Json.Decode<string>(b), StringComparison.OrdinalIgnoreCase);
}
