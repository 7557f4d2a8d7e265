namespace OptiControl;

/// <summary>
/// Small helpers of the process, system-settings and platform pages: the toast for a short
/// message, the UI-thread hop for work started in Task.Run, and the rebuild of the page on screen.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Shows a short message as a toast (no dialog, also for errors). The checks' feedback hook
    /// receives it instead; silent checks show nothing.
    /// </summary>
    private void ShowToast(string message, bool error = false)
    {
        if (OperationFeedback != null) { OperationFeedback(message, error); return; }
        if (SilentChecks || IsDisposed) return;
        toast.ShowMessage(this, message, error);
    }

    /// <summary>Runs the action on the UI thread and waits for it; inline when already there.</summary>
    private void InvokeIfNeeded(Action action)
    {
        if (InvokeRequired) Invoke(action);
        else action();
    }

    /// <summary>Builds the page on screen again, so every card shows a fresh read.</summary>
    private void RefreshPage() => ShowPage(page);

    /// <summary>The platform page's state: the handlers in MainForm.FirmwarePage reach the window as eoj.</summary>
    private sealed partial class FirmwarePageScope
    {
        private MainForm eoj => owner;
    }
}
