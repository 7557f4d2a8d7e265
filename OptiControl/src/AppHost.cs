using System.Reflection;

namespace OptiControl;

/// <summary>Facts about the running program that worker processes and autostart need.</summary>
public static class AppHost
{
    /// <summary>
    /// How long a status or navigation request may wait before it counts as blocked.
    /// </summary>
    public const int ResponsivenessTimeoutMilliseconds = 2000;

    /// <summary>
    /// Full path of the program's entry assembly; a host such as dotnet needs it as the first
    /// argument to start this same program again.
    /// </summary>
    public static string EntryAssemblyPath =>
        (Assembly.GetEntryAssembly() ?? typeof(AppHost).Assembly).Location is { Length: > 0 } path
            ? path : throw new IOException("Brak ścieżki programu.");
}
