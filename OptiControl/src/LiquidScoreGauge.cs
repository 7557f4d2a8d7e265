/*
 * Draws a round gauge whose arc length follows UsedFraction and whose three text lines come from
 * public properties. Setting a property does not repaint by itself, so the caller must invalidate
 * afterwards. Painting clears the parent glass and fills a face circle. It then draws a grey 270°
 * track, with a gradient arc over it for the used part, and centres the value, unit and rating
 * text around the vertical middle. The fonts belong to each instance and are released in Dispose.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

// Round gauge: a 270° track with a gradient arc for the used fraction, the
// value in the middle and a unit and rating line below it.
internal sealed class LiquidScoreGauge : Control
{
    private const TextFormatFlags Centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                           | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;

    /// <summary>
    /// Read as a fraction of the full 270° sweep. Values outside 0–1 are clamped, and NaN or
    /// infinity draws no arc.
    /// </summary>
    public double UsedFraction { get; set; }
    public string ValueText { get; set; } = "—";
    public string UnitText { get; set; } = "brak odczytu";
    public string RatingText { get; set; } = "DOSTĘPNY RAM";

    /// <summary>
    /// Hidden keeps the designer from writing this colour into generated code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color RatingColor { get; set; } = UiTheme.Accent;

    /// <summary>
    /// Per-instance fonts, freed in Dispose.
    /// </summary>
    private readonly Font scoreFont = new(UiTheme.DisplayFamily, 21f, FontStyle.Bold);
    private readonly Font unitFont = new(UiTheme.NumberFamily, 6.8f, FontStyle.Bold);
    private readonly Font ratingFont = new(UiTheme.DisplayFamily, 6.4f, FontStyle.Bold);

    public LiquidScoreGauge()
    {
        // SupportsTransparentBackColor is what lets BackColor be set to Color.Transparent below;
        // WinForms rejects that value without this style.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.SupportsTransparentBackColor, true);
        DoubleBuffered = true;
        Size = new Size(168, 168);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);

        Graphics graphics = e.Graphics;
        LiquidGlass.ClearParentGlass(graphics, this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Ring diameter is the smaller side minus 18. At 168 x 168 and 100% scale it is 150,
        // placed at (9, 9). Below 20 nothing is drawn, text included.
        int size = Math.Min(Width, Height) - P(18);
        if (size < 20) return;
        var ring = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);

        using (var face = new SolidBrush(UiTheme.Adapt(Color.FromArgb(245, 248, 252))))
            graphics.FillEllipse(face, Rectangle.Inflate(ring, -P(4), -P(4)));

        // GDI+ angles run clockwise from the positive x-axis. Starting at 135° (lower left) and
        // sweeping 270° ends at 45° (lower right), which leaves the gap at the bottom.
        int thickness = P(8);
        using (var track = new Pen(UiTheme.Adapt(Color.FromArgb(220, 228, 238)), thickness)
               { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawArc(track, ring, 135f, 270f);

        // For example, 0.5 sweeps 135° and 1.4 is clamped to 270°.
        float sweep = double.IsFinite(UsedFraction) ? (float)Math.Clamp(UsedFraction * 270d, 0d, 270d) : 0f;
        using (var gradient = new LinearGradientBrush(ring, LiquidGlass.RimMint, LiquidGlass.RimViolet, 45f))
        using (var arc = new Pen(gradient, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawArc(arc, ring, 135f, sweep);

        // Text boxes are placed relative to the middle. At height 168 (middle 84, 100% scale) the
        // value fills y 50–80, the unit 82–97 and the rating 97–113.
        int middle = Height / 2;
        var valueBounds = new Rectangle(P(14), middle - P(34), Width - P(28), P(30));
        // ValueText is drawn as given; the unit and rating pass through UiText.Translate.
        TextRenderer.DrawText(graphics, ValueText, scoreFont, valueBounds, UiTheme.Text, Centered);
        var unitBounds = new Rectangle(P(14), middle - P(2), Width - P(28), P(15));
        TextRenderer.DrawText(graphics, UiText.Translate(UnitText), unitFont, unitBounds, UiTheme.Muted, Centered);
        var ratingBounds = new Rectangle(P(16), middle + P(13), Width - P(32), P(16));
        TextRenderer.DrawText(graphics, UiText.Translate(RatingText), ratingFont, ratingBounds, RatingColor,
                              Centered | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Fonts are released only on an explicit dispose, not from a finalizer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            scoreFont.Dispose();
            unitFont.Dispose();
            ratingFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
