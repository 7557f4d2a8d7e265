/*
 * Starts a reviewed plan through the shell in the plan's working folder. It returns a handle
 * exposing the process id, exit status and disposal, or null when Process.Start returns no
 * process.
 */
using System.Diagnostics;

namespace OptiControl;

public sealed class NativeAppUninstallLauncher : IAppUninstallLauncher
{
    public IUninstallProcess? Start(UninstallPlan plan)
    {
        var process = Process.Start(new ProcessStartInfo(plan.FileName, plan.Arguments)
        { WorkingDirectory = plan.WorkingDirectory, UseShellExecute = true });
        return process is null ? null : new Handle(process);
    }
    private sealed class Handle(Process process) : IUninstallProcess
    {
        public int? Id => process.Id; public bool HasExited => process.HasExited;
        public void Dispose() => process.Dispose();
    }
}
