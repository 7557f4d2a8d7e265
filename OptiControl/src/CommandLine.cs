namespace OptiControl;

/// <summary>Splits Windows command lines into the executable and the rest.</summary>
public static class CommandLine
{
    /// <summary>
    /// The executable of a command: the quoted part, or, unquoted, everything up to ".exe" (paths
    /// with spaces are often written unquoted), or else the first word.
    /// </summary>
    public static string Executable(string command) => Split(command).Executable;

    public static (string Executable, string Arguments) Split(string command)
    {
        var text = (command ?? "").Trim();
        if (text.StartsWith("\"", StringComparison.Ordinal))
        {
            var end = text.IndexOf('"', 1);
            if (end < 0) throw new ArgumentException("Niezamknięty cudzysłów w poleceniu: " + command);
            return (text[1..end], text[(end + 1)..].Trim());
        }
        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe >= 0 && (exe + 4 == text.Length || text[exe + 4] == ' '))
            return (text[..(exe + 4)], text[(exe + 4)..].Trim());
        var space = text.IndexOf(' ');
        return space < 0 ? (text, "") : (text[..space], text[(space + 1)..].Trim());
    }

    /// <summary>The executable quoted, then the arguments, with single spaces.</summary>
    public static string Normalize(string command)
    {
        var (exe, args) = Split(command);
        return args.Length == 0 ? Quote(exe) : Quote(exe) + " " + args;
    }

    public static string Quote(string path) => "\"" + path + "\"";

    /// <summary>Both commands start the same program (paths compared without case, either slash).</summary>
    public static bool SameExecutable(string first, string second) =>
        string.Equals(Executable(first).Replace('/', '\\'), Executable(second).Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
}
