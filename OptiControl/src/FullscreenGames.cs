using System.Runtime.InteropServices;

namespace OptiControl;

/// <summary>
/// Full-screen detection for games outside the lists: a program whose window covers its whole
/// monitor may be a game, unless it is a browser, video player or on the user's exclusion list.
/// </summary>
public static class FullscreenGames
{
    /// <summary>Switched on by the Premium "fullscreen-games" option.</summary>
    public static bool Enabled { get; set; }

    /// <summary>Programs the user never wants treated as games. Shared: take its lock to read or change it.</summary>
    public static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Programs that commonly go full screen but are not games.</summary>
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore", "msedgewebview2",
        "vlc", "mpc-hc", "mpc-hc64", "mpc-be", "mpc-be64", "mpv", "potplayermini", "potplayermini64", "wmplayer",
        "video.ui", "microsoft.media.player", "kodi", "netflix", "spotify", "obs64", "obs32",
        "powerpnt", "acrord32", "acrobat", "explorer", "applicationframehost", "steamwebhelper", "discord",
    };

    /// <summary>A name (with or without ".exe") that is neither a known non-game nor excluded.</summary>
    public static bool MayBeGame(string name)
    {
        name = name.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        if (name.Length == 0 || NotGames.Contains(name)) return false;
        lock (Excluded) return !Excluded.Contains(name);
    }

    /// <summary>True when the window rectangle reaches every edge of the monitor rectangle.</summary>
    public static bool CoversMonitor((int Left, int Top, int Right, int Bottom) window, (int Left, int Top, int Right, int Bottom) monitor) =>
        window.Left <= monitor.Left && window.Top <= monitor.Top && window.Right >= monitor.Right && window.Bottom >= monitor.Bottom;

    /// <summary>Reads the window and its nearest monitor from user32 and checks that it covers it.</summary>
    public static bool IsFullscreen(IntPtr window)
    {
        if (!IsWindowVisible(window) || IsIconic(window) || !GetWindowRect(window, out var rect)) return false;
        var monitor = MonitorFromWindow(window, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return false;
        return CoversMonitor((rect.Left, rect.Top, rect.Right, rect.Bottom),
            (info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom));
    }

    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
