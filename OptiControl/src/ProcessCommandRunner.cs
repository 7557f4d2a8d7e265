using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// Runs a console tool with each argument passed on its own, captures both outputs and returns the
/// exit code; the caller decides what a non-zero code means. Past the timeout the tool is killed
/// and TimeoutException is thrown.
/// </summary>
public static class ProcessCommandRunner
{
    public static (int ExitCode, string Output, string Error) Run(string fileName, IEnumerable<string> arguments, int timeoutMs)
    {
        if (timeoutMs <= 0) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        var info = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Nie uruchomiono narzędzia: " + Path.GetFileName(fileName));
        // Both pipes are drained at once so a chatty tool cannot block on a full buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutMs))
        {
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); }
            catch (InvalidOperationException) { }
            throw new TimeoutException("Narzędzie " + Path.GetFileName(fileName) + " nie zakończyło się w ciągu " + timeoutMs + " ms.");
        }
        // The pipes close at exit, but a child that inherited them could hold them open.
        if (!Task.WaitAll([output, error], 5000)) throw new TimeoutException("Nie odczytano wyjścia narzędzia " + Path.GetFileName(fileName) + ".");
        return (process.ExitCode, output.Result, error.Result);
    }
}
