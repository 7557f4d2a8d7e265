/*
 * Plots a list of optional samples as a line chart whose scale starts at zero. Assigning Samples
 * stores the list, rebuilds the accessible summary and requests a repaint. OnPaint draws the grid
 * and axis labels, then walks the samples in order, joining each valid point to the previous valid
 * one. A null, NaN or infinite sample draws a cross on the baseline and breaks the line.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace OptiControl;

/// <summary>
/// Line chart of a short series of samples in arrival order (e.g. ping times). A missing sample
/// (null: no answer) breaks the line and is marked with a red cross at the bottom.
/// </summary>
internal sealed class NativeSeriesChart : Control
{
    /// <summary>
    /// Static, so one font is shared by every chart.
    /// </summary>
    private static readonly Font AxisFont = new(UiTheme.NumberFamily, 7.8F, FontStyle.Regular);
    private IReadOnlyList<double?> samples = [];

    public IReadOnlyList<double?> Samples
    {
        get => samples;
        set
        {
            // A null list is stored as empty, so painting never sees null.
            samples = value ?? [];
            var valid = samples.Where(s => s.HasValue).Select(s => s!.Value).ToArray();
            // Reads answered/total, then min, max and the last answered value, e.g. "3/5 · min
            // 12.0 · max 40.0 · 31.5".
            AccessibleDescription = samples.Count == 0 ? UiText.Translate("Brak pomiaru.")
                : $"{valid.Length}/{samples.Count}" + (valid.Length == 0 ? "" :
                    string.Format(CultureInfo.CurrentCulture, " · min {0:F1} · max {1:F1} · {2:F1}", valid.Min(), valid.Max(), valid.Last()));
            Invalidate();
        }
    }

    public NativeSeriesChart()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        Width = 600;
        Height = 140;
        Margin = new Padding(0, 6, 0, 10);
        AccessibleRole = AccessibleRole.Chart;
        AccessibleName = "Wykres pomiarów";
        // Going through the property sets the accessible description from the start.
        Samples = [];
    }

    public void Clear() => Samples = [];

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        var muted = high ? SystemColors.WindowText : UiTheme.Muted;
        // The left offset of P(44) leaves room for the axis labels, drawn in a P(38) column.
        var plot = new Rectangle(P(44), P(10), Math.Max(P(20), Width - P(56)), Math.Max(P(20), Height - P(24)));
        using (var grid = new Pen(high ? SystemColors.GrayText : Color.FromArgb(90, UiTheme.Border)))
            for (int i = 0; i <= 4; i++)
                g.DrawLine(grid, plot.Left, plot.Top + plot.Height * i / 4, plot.Right, plot.Top + plot.Height * i / 4);
        const TextFormatFlags axis = TextFormatFlags.SingleLine | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        var values = samples.Where(s => s.HasValue && !double.IsNaN(s.Value) && !double.IsInfinity(s.Value)).Select(s => s!.Value).ToArray();
        // With samples but none valid, the message is drawn and painting continues so each sample
        // still gets its cross.
        if (samples.Count == 0 || values.Length == 0)
        {
            TextRenderer.DrawText(g, UiText.Translate(samples.Count == 0 ? "Brak pomiaru." : "brak odpowiedzi"), AxisFont, plot, muted,
                TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (samples.Count == 0) return;
        }
        // The scale starts at zero and leaves 10% headroom above the largest sample.
        double top = values.Length == 0 ? 1 : Math.Max(1e-9, values.Max() * 1.1);
        for (int i = 0; i <= 4; i++)
            TextRenderer.DrawText(g, (top * (4 - i) / 4).ToString("F0", CultureInfo.CurrentCulture), AxisFont,
                new Rectangle(0, plot.Top + plot.Height * i / 4 - P(8), P(38), P(16)), muted, axis);
        // For 5 samples on a 400 px plot, index 2 lands at Left + 200; a single sample sits in the
        // middle.
        float X(int index) => plot.Left + (samples.Count == 1 ? plot.Width / 2f : plot.Width * index / (float)(samples.Count - 1));
        // With top 44, a value of 22 lands halfway up the plot.
        float Y(double value) => plot.Bottom - (float)(Math.Min(value, top) / top) * plot.Height;
        using var line = new Pen(high ? SystemColors.Highlight : UiTheme.Accent, 2f);
        using var dot = new SolidBrush(high ? SystemColors.Highlight : UiTheme.Accent);
        using var miss = new Pen(high ? SystemColors.WindowText : UiTheme.Danger, 1.6f);
        PointF? previous = null;
        for (int i = 0; i < samples.Count; i++)
        {
            if (samples[i] is not double value || double.IsNaN(value) || double.IsInfinity(value))
            {
                float x = X(i), r = P(4);
                g.DrawLine(miss, x - r, plot.Bottom - r * 2, x + r, plot.Bottom);
                g.DrawLine(miss, x - r, plot.Bottom, x + r, plot.Bottom - r * 2);
                // Clearing previous keeps the next valid point from joining across the gap.
                previous = null;
                continue;
            }
            var point = new PointF(X(i), Y(value));
            if (previous is PointF last) g.DrawLine(line, last, point);
            g.FillEllipse(dot, point.X - P(3), point.Y - P(3), P(6), P(6));
            previous = point;
        }
    }
}
