/*
 * Paints a fixed-size glass card showing a translated caption above an untranslated value, each on
 * a single line cut off with an ellipsis. The constructor and the Value setter both keep
 * AccessibleName equal to the caption and value joined, and a changed value repaints the card.
 * SetBoundsCore discards any requested size, so the card's size never depends on its text.
 */
namespace OptiControl;

/// <summary>A small metric card: a caption above a value, on the same glass surface as the
/// other setter panes, so summary numbers read as data rather than as floating text.</summary>
internal sealed class StatTile : Control
{
    private string caption;
    private string value;
    private readonly Font captionFont;
    private readonly Font valueFont;

    public StatTile(string caption, string value, Font captionFont, Font valueFont)
    {
        this.caption = UiText.Translate(caption);
        // Unlike the caption, the value is stored as given, without translation.
        this.value = value;
        this.captionFont = captionFont;
        this.valueFont = valueFont;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 10, 10);
        AccessibleRole = AccessibleRole.StaticText;
        AccessibleName = this.caption + ": " + value;
    }

    public string Value
    {
        get => value;
        set
        {
            // Setting the same value again does nothing, so repeated updates don't repaint.
            if (this.value == value) return;
            this.value = value;
            // Screen readers get the caption and value together, in the form "caption: value".
            AccessibleName = caption + ": " + value;
            Invalidate();
        }
    }

    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        // A fixed card size, so the layout doesn't shift when a value changes.
        base.SetBoundsCore(x, y, UiTheme.Px(this, 196), UiTheme.Px(this, 72), specified);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        LiquidGlass.ClearParentGlass(g, this);
        using (var path = UiTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), P(12)))
        {
            using (var fill = new SolidBrush(high ? SystemColors.Window : Color.FromArgb(235, UiTheme.Panel)))
                g.FillPath(fill, path);
            using (var border = new Pen(high ? SystemColors.WindowText : UiTheme.Border))
                g.DrawPath(border, path);
        }
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // Both lines are inset 14 from the left and 10 from the right. The caption sits in an
        // 18-high band 10 from the top, and the value fills from 28 down to 4 above the bottom,
        // centred vertically.
        TextRenderer.DrawText(g, caption, captionFont,
            new Rectangle(P(14), P(10), Width - P(24), P(18)),
            high ? SystemColors.WindowText : UiTheme.Muted, flags);
        TextRenderer.DrawText(g, value, valueFont,
            new Rectangle(P(14), P(28), Width - P(24), Height - P(32)),
            high ? SystemColors.WindowText : UiTheme.Text, flags | TextFormatFlags.VerticalCenter);
    }
}
