using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OptiControl.Tests;

/// <summary>Starts OptiControl.exe as a user does (Mono runs a managed .exe given to Process.Start).</summary>
static class ProgramRun
{
    public static Process Start(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OptiControl.exe"))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    /// <summary>
    /// The window start as an ordinary account: root counts as elevated, and the program refuses an
    /// elevated start from a folder that users can write to. Its data folder is under home.
    /// </summary>
    public static Process StartAsUser(string home, params string[] args)
    {
        var data = Path.Combine(home, "data");
        if (Environment.UserName != "root") return Start([.. args, "--data-dir", data]);
        var display = Environment.GetEnvironmentVariable("XAUTHORITY");
        if (display != null) File.Copy(display, Path.Combine(home, "xauth"), true);
        Process.Start("chmod", "-R a+rwX " + home)!.WaitForExit();
        var start = new ProcessStartInfo("setpriv") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "--reuid=65534", "--regid=65534", "--clear-groups", "env", "HOME=" + home, "XAUTHORITY=" + Path.Combine(home, "xauth"),
            "mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OptiControl.exe") }.Concat(args).Concat(["--data-dir", data]))
            start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    public static (int Code, string Output, string Error) Run(params string[] args)
    {
        using var process = Start(args);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "OptiControl.exe did not end");
        return (process.ExitCode, output, error.Result);
    }
}

/// <summary>Top-level windows on the test's X display, closed as a window manager's close button closes them.</summary>
static class X11
{
    const string Lib = "libX11.so.6";
    [DllImport(Lib)] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(Lib)] static extern int XCloseDisplay(IntPtr display);
    [DllImport(Lib)] static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(Lib)] static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
    [DllImport(Lib)] static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
    [DllImport(Lib)] static extern int XFree(IntPtr data);
    [DllImport(Lib)] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport(Lib)] static extern int XGetWindowAttributes(IntPtr display, IntPtr window, IntPtr attributes);
    [DllImport(Lib)] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);

    /// <summary>The top-level windows by id: their title and whether they are shown (mapped).</summary>
    public static Dictionary<IntPtr, (string Name, bool Shown)> Windows()
    {
        var display = XOpenDisplay(IntPtr.Zero);
        try
        {
            XQueryTree(display, XDefaultRootWindow(display), out _, out _, out var children, out var count);
            var found = new Dictionary<IntPtr, (string, bool)>();
            var attributes = Marshal.AllocHGlobal(256);
            for (var i = 0; i < count; i++)
            {
                var window = Marshal.ReadIntPtr(children, i * IntPtr.Size);
                // map_state of a 64-bit XWindowAttributes; 2 is IsViewable.
                var shown = XGetWindowAttributes(display, window, attributes) != 0 && Marshal.ReadInt32(attributes, 92) == 2;
                found[window] = (XFetchName(display, window, out var name) != 0 && name != IntPtr.Zero ? Marshal.PtrToStringAnsi(name)! : "", shown);
                if (name != IntPtr.Zero) XFree(name);
            }
            Marshal.FreeHGlobal(attributes);
            if (children != IntPtr.Zero) XFree(children);
            return found;
        }
        finally { XCloseDisplay(display); }
    }

    /// <summary>The X client that made a window: Xvfb gives each client its own block of 2^21 ids.</summary>
    public static long Client(IntPtr window) => window.ToInt64() >> 21;

    public static IntPtr WaitFor(Func<KeyValuePair<IntPtr, (string Name, bool Shown)>, bool> match, int seconds = 60)
    {
        var wait = Stopwatch.StartNew();
        while (wait.Elapsed.TotalSeconds < seconds)
        {
            var window = Windows().FirstOrDefault(match);
            if (window.Key != IntPtr.Zero) return window.Key;
            Thread.Sleep(250);
        }
        return IntPtr.Zero;
    }

    /// <summary>Sends WM_DELETE_WINDOW, the close request of the title bar's close button.</summary>
    public static void Close(IntPtr window)
    {
        var display = XOpenDisplay(IntPtr.Zero);
        // An XClientMessageEvent laid out in 64-bit longs: type, serial, send_event, display,
        // window, message_type, format, then data.l[0..4].
        var message = new long[24];
        message[0] = 33;
        message[4] = window.ToInt64();
        message[5] = XInternAtom(display, "WM_PROTOCOLS", false).ToInt64();
        message[6] = 32;
        message[7] = XInternAtom(display, "WM_DELETE_WINDOW", false).ToInt64();
        XSendEvent(display, window, false, IntPtr.Zero, message);
        XCloseDisplay(display);
    }
}
