/*
 * Registers this copy of OptiControl to start at logon through a value named OptiControl under the
 * current user's Run key. The constructor builds the only command line the target accepts, and
 * EnabledState wraps that command as a string registry state. Validate allows only that state or
 * an absent value, while Read and Write pass states to the registry abstraction.
 */
using System.Text;

namespace OptiControl;

public sealed class ApplicationStartupTarget : IChangeTarget
{
    public const string EntryName = "OptiControl";
    readonly IUserRegistry registry;
    readonly string command;

    /// <summary>
    /// Without an explicit executable, the current process path is used, and an IOException is
    /// thrown if it is missing. When the executable is the dotnet host, the assembly path is added
    /// so the host has something to run. The data directory defaults to Data beside the application
    /// and is made absolute.
    /// </summary>
    public ApplicationStartupTarget(string? dataDirectory = null, IUserRegistry? registry = null,
        string? executable = null, string? assembly = null)
    {
        this.registry = registry ?? new NativeUserRegistry();
        executable ??= Environment.ProcessPath ?? throw new IOException("Brak ścieżki aplikacji.");
        command = Quote(executable) + (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            ? " " + Quote(assembly ?? AppHost.EntryAssemblyPath) : "") +
            " --wizard-autostart --data-dir " + Quote(Path.GetFullPath(dataDirectory ??
            Path.Combine(AppContext.BaseDirectory, "Data")));
    }

    /// <summary>
    /// Quotes one argument so the standard Windows command-line parsing reads it back unchanged,
    /// and rejects NUL, CR and LF. A run of backslashes before a quote is doubled, plus one more to
    /// escape the quote, and a trailing run is doubled before the closing quote. For example, C:\a\
    /// becomes "C:\a\\" and a"b becomes "a\"b".
    /// </summary>
    public static string Quote(string argument)
    {
        if (argument.IndexOfAny(['\0', '\r', '\n']) >= 0) throw new ArgumentException("Niedozwolony argument autostartu.");
        var sb = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in argument)
        {
            switch (c)
            {
                case '\\': slashes++; break;
                case '"': sb.Append('\\', slashes * 2 + 1).Append(c); slashes = 0; break;
                default: sb.Append('\\', slashes).Append(c); slashes = 0; break;
            }
        }
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }

    public string EnabledState() => Json.Encode(RegistryState.String(command));
    public string Kind => "app-startup";
    public string Target => EntryName;
    public string Title => "Uruchamianie OptiControl przy logowaniu";
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    /// <summary>
    /// Declares the other targets that address the same Run value: a startup-run entry and two HKCU
    /// startup-item identities that differ only in the values 32 and 64.
    /// </summary>
    public IEnumerable<(string Kind, string Target)> ConflictsWith =>
    [
        ("startup-run", EntryName),
        .. new[] { 32, 64 }.Select(v => ("startup-item", new StartupIdentity("registry", "HKCU",
            @"Software\Microsoft\Windows\CurrentVersion\Run", EntryName, v).Encode()))
    ];

    public string Read() => Json.Encode(registry.ReadRaw(
        @"Software\Microsoft\Windows\CurrentVersion\Run", EntryName));

    public void Validate(string state)
    {
        var value = Json.Decode<RegistryState>(state);
        RegistryHiveHelper.ValidateStructuralState(value);
        // An absent value passes, and an existing value must be a string whose decoded data equals
        // the constructor's command exactly.
        if (value.Exists && (value.Kind != RegistryKind.String || Json.Decode<string>(value.Data) != command))
            throw new ArgumentException("Autostart może uruchamiać tylko tę kopię OptiControl z jej katalogiem danych.");
    }

    public void Write(string state)
    {
        var parsed = Json.Decode<RegistryState>(state);
        RegistryHiveHelper.ValidateStructuralState(parsed);
        registry.WriteRaw(@"Software\Microsoft\Windows\CurrentVersion\Run", EntryName, parsed);
    }

    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<RegistryState>(a); var y = Json.Decode<RegistryState>(b);
        // Two absent values are equivalent whatever their kind and data.
        return x.Exists == y.Exists && (!x.Exists || (x.Kind == y.Kind && x.Data == y.Data));
    }
}
