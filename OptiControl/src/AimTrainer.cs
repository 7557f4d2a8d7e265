/*
 * Provides a cached CPU and memory reading, a timed aim-training window, and two IChangeTarget
 * implementations whose state is passed around as JSON strings. SystemLoad works out CPU use from
 * the change in kernel counters between two samples, so the first sample has no CPU value.
 * AimTrainer is driven by a 16 ms WinForms timer: each tick moves the target in tracking phases
 * and ends the session when time runs out, while mouse clicks count hits and misses.
 * DesktopColorTarget reads and sets a full-screen 5×5 colour matrix through the Magnification API.
 * WindowsUpdatePauseTarget reads and writes six pause timestamps under HKLM.
 */
using System.Globalization;
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OptiControl;

public sealed record SystemLoadReading(double? CpuPercent, double MemoryUsedGb, double MemoryTotalGb)
{
    /// <summary>
    /// CPU is null on the first sample, or when the counters have not moved, so it is shown as an
    /// ellipsis rather than 0%.
    /// </summary>
    public override string ToString() => "CPU " + (CpuPercent is null ? "…" : $"{CpuPercent:F0}%") + $" · RAM {MemoryUsedGb:F1}/{MemoryTotalGb:F1} GB";
}

public static class SystemLoad
{
    /// <summary>
    /// The lock protects the previous counters, the last sample time and the cached reading, which
    /// all callers share.
    /// </summary>
    static readonly object sync = new();
    static ulong previousIdle, previousTotal;
    static long lastSample;
    static SystemLoadReading? cached;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    public static string Read() => Sample().ToString();

    /// <summary>
    /// Divides the byte count by 1,048,576 with integer division, so the result is whole mebibytes
    /// rounded down.
    /// </summary>
    public static long AvailableMb()
    {
        Native.MemoryStatus memory = new() { Length = (uint)Marshal.SizeOf<Native.MemoryStatus>() };
        Native.Check(Native.GlobalMemoryStatusEx(ref memory));
        return (long)(memory.AvailablePhysical / 1_048_576);
    }

    /// <summary>
    /// CPU use is 100 × (1 − idle delta ÷ (kernel+user) delta) between this call and the last one
    /// that was not served from cache. For example, idle rising by 300 while kernel+user rises by
    /// 1000 gives 100 × (1 − 0.3) = 70%.
    /// </summary>
    public static SystemLoadReading Sample()
    {
        lock (sync)
        {
            long now = Environment.TickCount64;
            // A call within 500 ms of the last real sample returns the cached reading and leaves
            // the baselines alone, so every CPU delta covers at least 500 ms.
            if (cached is not null && now - lastSample < 500) return cached;
            Native.Check(GetSystemTimes(out ulong idle, out ulong kernel, out ulong user));
            ulong total = kernel + user;
            double? cpu = null;
            // The first call, or counters that have not advanced, leave CPU null instead of
            // dividing by zero or by a wrapped value.
            if (previousTotal > 0 && total > previousTotal && idle >= previousIdle)
                cpu = 100 * (1 - Math.Clamp((double)(idle - previousIdle) / (total - previousTotal), 0, 1));
            // The baselines are updated even when CPU stays null, so the next call has something
            // to compare against.
            previousIdle = idle; previousTotal = total;
            Native.MemoryStatus memory = new() { Length = (uint)Marshal.SizeOf<Native.MemoryStatus>() };
            Native.Check(Native.GlobalMemoryStatusEx(ref memory));
            lastSample = now;
            // Bytes are divided by 2^30, so the figures are GiB labelled as GB.
            return cached = new(cpu, (memory.TotalPhysical - memory.AvailablePhysical) / 1_073_741_824.0, memory.TotalPhysical / 1_073_741_824.0);
        }
    }
}

/// <summary>
/// Holds a 5×5 colour matrix flattened row by row into 25 floats, in the shape that is serialized
/// to JSON.
/// </summary>
public sealed class ColorMatrixState { public float[] Values { get; set; } = []; }

public sealed class AimTrainer : Form
{
    readonly System.Windows.Forms.Timer pulse = new() { Interval = 16 };
    readonly Stopwatch clock = new();
    readonly Random random = new();
    readonly int duration, difficulty;
    readonly string mode;
    PointF target;
    int hits, misses;
    double previous;
    double tracked;
    bool finished;
    /// <summary>
    /// In "Mieszany" mode the phases swap every 5 s. At 7 s, 7/5 = 1 is odd, so the phase is
    /// tracking; seconds 0–4 are clicking.
    /// </summary>
    bool Tracking => mode == "Tracking" || (mode == "Mieszany" && ((int)clock.Elapsed.TotalSeconds / 5) % 2 == 1);
    /// <summary>
    /// Level 0 gives radius 25, level 1 gives 18, and any other value gives 12.
    /// </summary>
    float Radius => difficulty switch { 0 => 25, 1 => 18, _ => 12 };

    public AimTrainer(string trainingMode, int seconds, int level)
    {
        mode = trainingMode; duration = seconds; difficulty = level;
        Text = "OptiControl · trening " + mode;
        ClientSize = new(860, 580); MinimumSize = new Size(600, 420);
        BackColor = Color.FromArgb(13, 19, 28); ForeColor = Color.White; DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterParent; KeyPreview = true;
        // The clock starts only once the window is shown, so setup time is not taken from the
        // session.
        Shown += (_, _) => { NewTarget(); clock.Start(); pulse.Start(); };
        pulse.Tick += (_, _) => Tick();
        FormClosed += (_, _) => pulse.Dispose();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    void NewTarget()
    {
        // X falls in [50, width−50) and Y starts at 100, which keeps targets clear of the status
        // text. Math.Max keeps the upper bound above the lower one in a narrow window; Next(50,
        // 51) always returns 50.
        target = new(random.Next(50, Math.Max(51, ClientSize.Width - 50)), random.Next(100, Math.Max(101, ClientSize.Height - 50)));
        Invalidate();
    }
    bool Inside(Point p)
    {
        double dx = p.X - target.X, dy = p.Y - target.Y;
        return dx * dx + dy * dy <= Radius * Radius;
    }
    void Tick()
    {
        if (finished) return;
        double now = clock.Elapsed.TotalSeconds;
        // The frame delta is capped at 0.1 s, so a stalled timer cannot add a large chunk of
        // tracking time in one tick.
        double elapsed = Math.Min(.1, now - previous);
        previous = now;
        if (Tracking)
        {
            // The target follows a Lissajous path spanning ±35% of the width and ±24% of the
            // height around the centre. The horizontal frequency is 1 + 0.5 × level rad/s, so
            // level 2 gives 2 rad/s against a vertical 1.7 rad/s.
            target = new((float)(ClientSize.Width / 2 + Math.Sin(now * (1 + difficulty * .5)) * ClientSize.Width * .35),
                (float)(ClientSize.Height / 2 + Math.Sin(now * 1.7) * ClientSize.Height * .24));
            // Tracking time is added only while the form has focus and the cursor is inside the
            // target.
            if (Focused && Inside(PointToClient(Cursor.Position))) tracked += elapsed;
        }
        // Setting finished stops further ticks and clicks, and the final score stays on screen.
        if (now >= duration) { finished = true; pulse.Stop(); Text = "OptiControl · trening zakończony"; }
        Invalidate();
    }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Clicks count nothing during a tracking phase.
        if (finished || Tracking) return;
        if (Inside(e.Location)) { hits++; NewTarget(); } else misses++;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Remaining time is clamped at 0, because the last tick can land slightly after the
        // duration.
        string summary = $"{mode} · pozostało {Math.Max(0, duration - clock.Elapsed.TotalSeconds):F0} s · trafienia {hits} · pudła {misses} · śledzenie {tracked:F1} s";
        using Font font = new("Segoe UI", 12);
        e.Graphics.DrawString(summary, font, Brushes.White, 18, 18);
        if (!finished)
        {
            using SolidBrush targetColour = new(Color.FromArgb(66, 218, 188));
            e.Graphics.FillEllipse(targetColour, target.X - Radius, target.Y - Radius, Radius * 2, Radius * 2);
        }
        else e.Graphics.DrawString("Trening zakończony. Esc zamyka okno.\nTo trening koordynacji, nie pomiar opóźnienia sprzętu.", font, Brushes.White, 40, 160);
    }
}

// Desktop-wide image adjustment: Magnification color effect translates colours in all windows.
// No driver, no injected process: only MagGetFullscreenColorEffect/MagSetFullscreenColorEffect.
public sealed class DesktopColorTarget : IChangeTarget
{
    private static readonly object sync = new();
    private static bool initialized;
    [StructLayout(LayoutKind.Sequential)] private struct Effect { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] public float[] Values; }
    [DllImport("Magnification.dll", SetLastError = true)] private static extern bool MagInitialize();
    [DllImport("Magnification.dll", SetLastError = true)] private static extern bool MagUninitialize();
    [DllImport("Magnification.dll", SetLastError = true)] private static extern bool MagGetFullscreenColorEffect(out Effect value);
    [DllImport("Magnification.dll", SetLastError = true)] private static extern bool MagSetFullscreenColorEffect(ref Effect value);
    /// <summary>
    /// MagInitialize runs once per process and only on first use. Shutdown clears the flag, so a
    /// later Read or Write initializes again.
    /// </summary>
    private static void Initialize() { lock (sync) { if (!initialized) { Native.Check(MagInitialize()); initialized = true; } } }
    public static void Shutdown() { lock (sync) if (initialized) { MagUninitialize(); initialized = false; } }
    /// <summary>
    /// Each element [c*5+o] is (1 if c==o else 0, plus (1−s) × luma[c]) × gain[o] × brightness.
    /// With s=1, warmth=0 and brightness=1 this is the identity; s=0 gives grayscale weighted by
    /// Rec. 709 luma. Warmth 0.5 makes the red gain 1.1 and the blue gain 0.9.
    /// </summary>
    public static ColorMatrixState Matrix(double saturation, double warmth, double brightness)
    {
        if (!double.IsFinite(saturation) || saturation < 0 || saturation > 2 || !double.IsFinite(warmth) || warmth < -1 || warmth > 1 || !double.IsFinite(brightness) || brightness < 0.5 || brightness > 1.5)
            throw new ArgumentException("Parametry koloru poza zakresem.");
        float[] matrix = new float[25];
        double[] luma = [.2126, .7152, .0722];
        double[] gains = [1 + warmth*.2, 1, 1 - warmth*.2];
        for (int c = 0; c < 3; c++)
            for (int o = 0; o < 3; o++)
                matrix[c*5+o] = (float)(((c == o ? saturation : 0) + (1 - saturation) * luma[c]) * gains[o] * brightness);
        // Indices 18 and 24 are the diagonal entries (3,3) and (4,4), which keep alpha and the
        // homogeneous term at 1.
        matrix[18] = 1; matrix[24] = 1;
        return new ColorMatrixState { Values = matrix };
    }
    public string Kind => "desktop-color"; public string Target => "desktop"; public string Title => "Kolor całego pulpitu"; public bool RequiresAdmin => false; public bool HasEnded => false;
    public string Read() { Initialize(); Effect value; Native.Check(MagGetFullscreenColorEffect(out value)); return Json.Encode(new ColorMatrixState { Values = value.Values }); }
    /// <summary>
    /// A valid state has exactly 25 values, all finite.
    /// </summary>
    public void Validate(string state) { var m = Json.Decode<ColorMatrixState>(state); if (m.Values.Length != 25 || m.Values.Any(x => !float.IsFinite(x))) throw new ArgumentException("Nieprawidłowa macierz koloru."); }
    public void Write(string state) { Validate(state); Initialize(); Effect value = new() { Values = Json.Decode<ColorMatrixState>(state).Values }; Native.Check(MagSetFullscreenColorEffect(ref value)); }
    /// <summary>
    /// Values match when each element differs by less than 0.0001. The result is false if either
    /// array is not 25 long.
    /// </summary>
    public bool Equivalent(string a, string b) { var x = Json.Decode<ColorMatrixState>(a).Values; var y = Json.Decode<ColorMatrixState>(b).Values; return x.Length == 25 && y.Length == 25 && x.Zip(y, (p, q) => Math.Abs(p - q) < .0001).All(v => v); }
}

// Oficjalne wstrzymanie aktualizacji: sześć dat UTC w UX\Settings.
public sealed class WindowsUpdatePauseTarget : IChangeTarget
{
    /// <summary>
    /// Registry access goes through this interface and the clock through a delegate, so the
    /// internal constructor can take substitutes.
    /// </summary>
    public interface IRegistry { RegistryState Read(string name); void Write(string name, RegistryState state); }
    private sealed class MachineRegistry : IRegistry
    {
        public RegistryState Read(string name) => RegistryHiveHelper.ReadValue(Microsoft.Win32.Registry.LocalMachine, Key, name);
        public void Write(string name, RegistryState state) => RegistryHiveHelper.WriteValue(Microsoft.Win32.Registry.LocalMachine, Key, name, state);
    }
    public const string Key = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
    public const int Days = 7;
    public static readonly string[] Values = ["PauseUpdatesStartTime", "PauseUpdatesExpiryTime", "PauseFeatureUpdatesStartTime", "PauseFeatureUpdatesEndTime", "PauseQualityUpdatesStartTime", "PauseQualityUpdatesEndTime"];
    private readonly IRegistry registry;
    private readonly Func<DateTime> utcNow;

    public WindowsUpdatePauseTarget() : this(new MachineRegistry(), () => DateTime.UtcNow) { }

    internal WindowsUpdatePauseTarget(IRegistry registry, Func<DateTime> utcNow) { this.registry = registry; this.utcNow = utcNow; }
    public string Kind => "updates-pause";
    public string Target => "system";
    public string Title => "Wstrzymanie aktualizacji Windows";
    public bool RequiresAdmin => true;
    public bool HasEnded => false;

    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    /// <summary>
    /// All six names are captured, including missing ones, so a later Write can restore the earlier
    /// state.
    /// </summary>
    public string Read() => Json.Encode(Values.ToDictionary(v => v, v => registry.Read(v)));
    /// <summary>
    /// Names ending in "StartTime" get the current time, and the expiry and end names get that time
    /// plus seven days, all as ISO UTC strings.
    /// </summary>
    public string Paused()
    {
        DateTime now = utcNow();
        string start = Iso(now), end = Iso(now.AddDays(Days));
        return Json.Encode(Values.ToDictionary(v => v, v => RegistryState.String(v.EndsWith("StartTime", StringComparison.Ordinal) ? start : end)));
    }
    /// <summary>
    /// Returns true only when the expiry value exists, is a string, parses as UTC, and is strictly
    /// later than utcNow. Its Data is decoded as a JSON string before parsing.
    /// </summary>
    public static bool IsPaused(string state, DateTime utcNow)
    {
        Dictionary<string, RegistryState> values = Json.Decode<Dictionary<string, RegistryState>>(state);
        return values.TryGetValue("PauseUpdatesExpiryTime", out RegistryState expiry) && expiry.Exists && expiry.Kind == RegistryKind.String
            && DateTime.TryParse(Json.Decode<string>(expiry.Data), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime end)
            && end > utcNow;
    }
    public void Write(string state)
    {
        Validate(state);
        foreach (KeyValuePair<string, RegistryState> value in Json.Decode<Dictionary<string, RegistryState>>(state))
            registry.Write(value.Key, value.Value);
    }
    public void Validate(string state)
    {
        Dictionary<string, RegistryState> values = Json.Decode<Dictionary<string, RegistryState>>(state);
        // The state must contain exactly the six known names, no more and no fewer.
        if (values.Count != Values.Length || Values.Any(v => !values.ContainsKey(v))) throw new ArgumentException("Nieprawidłowy stan wstrzymania aktualizacji.");
        foreach (RegistryState value in values.Values)
            if (value.Exists && value.Kind != RegistryKind.String) throw new ArgumentException("Daty wstrzymania są zapisywane jako tekst (REG_SZ).");
    }
    // Time advances after every pause; identity requires the same present/missing values.
    public bool Equivalent(string a, string b)
    {
        Dictionary<string, RegistryState> x = Json.Decode<Dictionary<string, RegistryState>>(a), y = Json.Decode<Dictionary<string, RegistryState>>(b);
        // Each name must be present in both states with the same existence, and existing values
        // must have the same raw Data. Keys beyond the six are not compared.
        return Values.All(v => x.TryGetValue(v, out RegistryState left) && y.TryGetValue(v, out RegistryState right) && left.Exists == right.Exists && (!left.Exists || left.Data == right.Data));
    }
}
