using System.ComponentModel;

namespace OptiControl;

/// <summary>
/// A horizontal bar split into coloured parts of one drive (e.g. used and free space), each part
/// as wide as its share of TotalGigabytes, with a legend line under it.
/// </summary>
internal sealed class SegmentedStorageBar : Control
{
    /// <summary>One part of the bar.</summary>
    public sealed record Segment(string Label, double Gigabytes, Color Color);

    private IReadOnlyList<Segment> segments = [];
    private double total;

    public SegmentedStorageBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        Height = 64;
        Margin = new Padding(0, 6, 0, 6);
        AccessibleRole = AccessibleRole.ProgressBar;
    }

    /// <summary>The size the parts are measured against; at most the sum of the parts is drawn.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double TotalGigabytes
    {
        get => total;
        set { total = value; Describe(); Invalidate(); }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IReadOnlyList<Segment> Segments
    {
        get => segments;
        set { segments = value ?? []; Describe(); Invalidate(); }
    }

    private void Describe() => AccessibleName = string.Join(" · ", segments.Select(s => $"{UiText.Translate(s.Label)} {s.Gigabytes:F1} GB"));

    private int P(int value) => UiTheme.Px(this, value);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        LiquidGlass.ClearParentGlass(g, this);
        var bar = new Rectangle(0, P(4), Width - 1, P(18));
        using var clip = UiTheme.Rounded(bar, P(9));
        using (var track = new SolidBrush(high ? SystemColors.Window : UiTheme.Raised)) g.FillPath(track, clip);
        var sum = segments.Sum(s => Math.Max(0, s.Gigabytes));
        var scale = Math.Max(total, sum);
        if (scale > 0)
        {
            var state = g.Save();
            g.SetClip(clip);
            float x = bar.X;
            foreach (var segment in segments)
            {
                float width = (float)(bar.Width * Math.Max(0, segment.Gigabytes) / scale);
                using var brush = new SolidBrush(high ? SystemColors.Highlight : segment.Color);
                g.FillRectangle(brush, x, bar.Y, width, bar.Height);
                x += width;
            }
            g.Restore(state);
        }
        using (var border = new Pen(high ? SystemColors.WindowText : UiTheme.Border)) g.DrawPath(border, clip);

        // Legend: a colour chip, the label and the size of each part.
        int left = 0, top = bar.Bottom + P(10);
        foreach (var segment in segments)
        {
            using (var chip = new SolidBrush(high ? SystemColors.Highlight : segment.Color))
                g.FillEllipse(chip, left, top + P(3), P(10), P(10));
            var text = $"{UiText.Translate(segment.Label)} · {segment.Gigabytes:F1} GB";
            var size = TextRenderer.MeasureText(g, text, Font);
            TextRenderer.DrawText(g, text, Font, new Point(left + P(14), top), high ? SystemColors.WindowText : UiTheme.Text, TextFormatFlags.NoPrefix);
            left += P(14) + size.Width + P(18);
        }
    }
}
