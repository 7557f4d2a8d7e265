using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

/// <summary>
/// Ring gauge for a used share (e.g. RAM): a full-circle track, an accent arc for Ratio, the
/// percentage in the middle and the caption under it. Callers set Ratio and call Invalidate.
/// </summary>
internal sealed class NativeGauge : Control
{
    private const TextFormatFlags Centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                           | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
    private readonly Font valueFont = new(UiTheme.DisplayFamily, 22f, FontStyle.Bold);
    private readonly Font captionFont = new(UiTheme.TextFamily, 7.5f, FontStyle.Bold);

    /// <summary>Polish source text, translated at paint time.</summary>
    public string Caption { get; set; } = "";

    /// <summary>Used share from 0 to 1; values outside are clamped and NaN draws no arc.</summary>
    public double Ratio { get; set; }

    public NativeGauge()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor, true);
        Size = new Size(174, 174);
        BackColor = Color.Transparent;
        AccessibleRole = AccessibleRole.ProgressBar;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        var graphics = e.Graphics;
        LiquidGlass.ClearParentGlass(graphics, this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        int thickness = P(10);
        // The margin keeps the pen, drawn half outside the ring, inside the control.
        int size = Math.Min(Width, Height) - thickness - P(4);
        if (size < 20) return;
        var ring = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        double ratio = double.IsNaN(Ratio) ? 0 : Math.Max(0, Math.Min(1, Ratio));
        using (var track = new Pen(UiTheme.Adapt(Color.FromArgb(220, 228, 238)), thickness))
            graphics.DrawEllipse(track, ring);
        if (ratio > 0)
        {
            // The arc starts at 12 o'clock and runs clockwise.
            using var gradient = new LinearGradientBrush(ring, UiTheme.Accent, UiTheme.Secondary, 45f);
            using var arc = new Pen(gradient, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            graphics.DrawArc(arc, ring, -90f, (float)(ratio * 360));
        }
        int middle = Height / 2;
        TextRenderer.DrawText(graphics, $"{ratio * 100:F0}%", valueFont, new Rectangle(0, middle - P(26), Width, P(36)), UiTheme.Text, Centered);
        TextRenderer.DrawText(graphics, UiText.Translate(Caption), captionFont, new Rectangle(P(18), middle + P(10), Width - P(36), P(18)),
            UiTheme.Muted, Centered | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { valueFont.Dispose(); captionFont.Dispose(); }
        base.Dispose(disposing);
    }
}
