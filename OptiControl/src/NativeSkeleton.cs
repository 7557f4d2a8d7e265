using System.Drawing.Drawing2D;

namespace OptiControl;

/// <summary>
/// Loading placeholder: grey text bars with a light sweep while it is shown (no sweep when
/// animations are off). Docked over a grid it hides the stale rows until the read finishes.
/// </summary>
internal sealed class NativeSkeleton : Control
{
    private readonly System.Windows.Forms.Timer sweep = new() { Interval = 40 };
    // Position of the sweep from 0 to 1 across the width.
    private float phase;

    public NativeSkeleton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        Height = 90;
        Width = 600;
        Margin = new Padding(0, 4, 0, 8);
        AccessibleRole = AccessibleRole.ProgressBar;
        AccessibleName = "Wczytywanie…";
        sweep.Tick += (_, _) => { phase = (phase + 0.025f) % 1f; Invalidate(); };
    }

    private void UpdateSweep()
    {
        bool run = Visible && IsHandleCreated && !IsDisposed;
        if (run)
        {
            // A system animation setting that cannot be read counts as motion off.
            try { run = UiTheme.MotionEnabled; }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { run = false; }
        }
        if (run) sweep.Start(); else sweep.Stop();
    }

    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateSweep(); }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateSweep(); }
    protected override void OnHandleDestroyed(EventArgs e) { sweep.Stop(); base.OnHandleDestroyed(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        var bar = high ? SystemColors.GrayText : Color.FromArgb(UiTheme.Dark ? 60 : 110, UiTheme.Border);
        using var brush = new SolidBrush(bar);
        // Text-like lines of 14 px every 24 px; every third line is shorter.
        int line = 0;
        for (int y = P(8); y + P(14) <= Height - P(4); y += P(24), line++)
        {
            int width = (Width - P(16)) * (line % 3 == 2 ? 55 : line % 3 == 1 ? 80 : 95) / 100;
            if (width < P(8)) break;
            using var path = UiTheme.Rounded(new Rectangle(P(8), y, width, P(14)), P(7));
            g.FillPath(brush, path);
        }
        if (high || !sweep.Enabled) return;
        // The sweep is a soft white band that runs across the bars.
        int band = Math.Max(P(60), Width / 4);
        float left = -band + (Width + band) * phase;
        var area = new RectangleF(left, 0, band, Height);
        using var shine = new LinearGradientBrush(new RectangleF(left - 1, 0, band + 2, Height), Color.FromArgb(0, Color.White), Color.FromArgb(0, Color.White), 0f)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(0, Color.White), UiTheme.AdaptShine(Color.FromArgb(90, Color.White)), Color.FromArgb(0, Color.White)],
                Positions = [0f, 0.5f, 1f]
            }
        };
        g.FillRectangle(shine, area);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) sweep.Dispose();
        base.Dispose(disposing);
    }
}
