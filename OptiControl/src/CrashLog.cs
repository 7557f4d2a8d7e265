/*
 * Records unhandled exceptions as text reports in a Logs subfolder of the data directory.
 * Initialize must run first, because Write returns null while no directory is set. Install routes
 * AppDomain and unobserved-task exceptions into Write. Each report holds the UTC time, the source,
 * a version line and the redacted exception text, and only the newest KeptLogs reports are kept.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace OptiControl;

/// <summary>Writes redacted, bounded crash reports to a Logs folder in the data directory.</summary>
public static class CrashLog
{
    public const int KeptLogs = 20;
    static string? directory;
    static int installed;

    public static string? Directory => directory;

    public static void Initialize(string dataDirectory) => directory = Path.Combine(dataDirectory, "Logs");

    /// <summary>Install global last-chance handlers once.</summary>
    public static void Install()
    {
        // Interlocked.Exchange makes repeated or concurrent calls subscribe the handlers only
        // once.
        if (Interlocked.Exchange(ref installed, 1) == 1) return;
        // The thrown object need not be an Exception, so a non-Exception value is wrapped using
        // its string form.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write(e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)), "AppDomain (terminating: " + e.IsTerminating + ")");
        // SetObserved is called after the report is written, marking the task exception as
        // handled.
        TaskScheduler.UnobservedTaskException += (_, e) => { Write(e.Exception, "Task"); e.SetObserved(); };
    }

    /// <summary>
    /// Returns the report path, or null when uninitialized or when anything fails; every exception
    /// is swallowed so that a last-chance handler cannot throw again.
    /// </summary>
    public static string? Write(Exception error, string source)
    {
        try
        {
            if (directory is null) return null;
            System.IO.Directory.CreateDirectory(directory);
            // The name uses local time to the millisecond, so two reports in the same millisecond
            // share a name and the later write replaces the earlier one.
            var file = Path.Combine(directory, "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".txt");
            var text = new StringBuilder();
            text.AppendLine("OptiControl crash report");
            text.AppendLine("Time (UTC): " + DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture));
            text.AppendLine("Source: " + source);
            text.AppendLine(SupportBundle.VersionLine());
            text.AppendLine();
            text.AppendLine(Redact(error.ToString()));
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
            // Filenames sort chronologically (local yyyyMMdd); keep newest KeptLogs.
            foreach (var old in new DirectoryInfo(directory).GetFiles("crash-*.txt").OrderByDescending(f => f.Name, StringComparer.Ordinal).Skip(KeptLogs))
                try { old.Delete(); } catch (IOException) { /* a concurrent writer owns it */ }
            return file;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Replaces the user profile root and account/machine name with placeholders.</summary>
    public static string Redact(string text)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Never treat a drive root ("C:") as a redaction anchor: it would garble whole-drive paths.
        if (profile.Length > 3) text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        // Catches profile paths the first replacement missed, on any drive: for example
        // "D:\Users\abc\app" becomes "D:\Users\<user>\app".
        text = Regex.Replace(text, @"(?i)([A-Z]:\\Users\\)[^\\/\r\n""]+", "$1<user>");
        // Names shorter than three characters are skipped, and the \b anchors limit matches to
        // whole words, case-insensitively.
        foreach (var name in new[] { Environment.UserName, Environment.MachineName }.Where(n => n.Length >= 3))
            text = Regex.Replace(text, @"(?i)\b" + Regex.Escape(name) + @"\b", name == Environment.MachineName ? "<pc>" : "<user>");
        return text;
    }
}
