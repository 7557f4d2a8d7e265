/*
 * Value-equal record holding a window handle, process id, start ticks and class name.
 */
namespace OptiControl;

public sealed record ShellWindow(long Handle, int ProcessId, long StartTicks, string ClassName);
