using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// Acting on one listed process instance: a normal close asks its main window to close (the
/// program may still ask to save), a forced end terminates it. The process is found by its id
/// and start time, so a new process that reused the id is never touched.
/// </summary>
internal static class ProcessTools
{
    /// <summary>What happened to one close request.</summary>
    public sealed record CloseResult(bool Sent, string Message)
    {
        /// <summary>Throws with the reason when the request could not be sent.</summary>
        public void ThrowIfFailed()
        {
            if (!Sent) throw new InvalidOperationException(Message);
        }
    }

    /// <summary>Sends the close (or, with force, the end) to the exact instance of the row.</summary>
    public static Task<CloseResult> CloseAsync(ProcessRow row, bool force) => Task.Run(() =>
    {
        Process process;
        try { process = Process.GetProcessById(row.Id); }
        catch (ArgumentException) { return new CloseResult(false, UiText.Translate("Proces już się zakończył: ") + row.Display); }
        using (process)
        {
            try
            {
                if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != row.StartedUtcTicks)
                    return new CloseResult(false, UiText.Translate("To nie jest już ta sama instancja procesu. Odśwież listę: ") + row.Display);
                if (force)
                {
                    process.Kill();
                    return new CloseResult(true, "");
                }
                return process.CloseMainWindow()
                    ? new CloseResult(true, "")
                    : new CloseResult(false, UiText.Translate("Proces nie ma okna, które można zamknąć. Użyj wymuszonego zakończenia: ") + row.Display);
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                return new CloseResult(false, row.Display + ": " + error.Message);
            }
        }
    });

    /// <summary>
    /// Reports a failure that must not interrupt the user (e.g. while a page is being released)
    /// to the trace listeners, with what was being done.
    /// </summary>
    public static void Report(string context, Exception error) =>
        Trace.TraceWarning("OptiControl: " + context + ": " + error.GetType().Name + ": " + error.Message);
}
