/*
 * Draws one row per technique with state fixed at construction and no input handling. IsActive
 * switches the fill, border, icon disc and glyph, badge colours and label, and the title's weight
 * and colour. Layout runs from left to right: icon, then title, then a badge right-aligned at the
 * edge. The title width is whatever remains between the icon and the badge.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

// One rounded row per tuning technique: a status icon, its name and a badge
// that reads "active" or the technique's impact.
internal sealed class LiquidTechStatusRow : Control
{
    /// <summary>
    /// NoPrefix keeps '&amp;' from becoming a mnemonic; used for the glyph and badge.
    /// </summary>
    private const TextFormatFlags Centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                           | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
    private const TextFormatFlags LeftEllipsis = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                                               | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

    /// <summary>
    /// Static fonts shared by every row. The two title fonts differ only in weight.
    /// </summary>
    private static readonly Font IconFont = new("Segoe Fluent Icons", 9f, FontStyle.Regular);
    private static readonly Font TitleActiveFont = new(UiTheme.TextFamily, 8.8f, FontStyle.Bold);
    private static readonly Font TitleIdleFont = new(UiTheme.TextFamily, 8.8f, FontStyle.Regular);
    private static readonly Font BadgeFont = new(UiTheme.NumberFamily, 7.2f, FontStyle.Bold);

    /// <summary>
    /// Set once in the constructor, so a row never needs repainting for a state change.
    /// </summary>
    public string TechName { get; }
    public string Impact { get; }
    public bool IsActive { get; }

    public LiquidTechStatusRow(string techName, bool isActive, string impact)
    {
        // Full custom painting into a buffer, and a repaint on every resize because layout depends
        // on the size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        DoubleBuffered = true;
        TechName = techName;
        IsActive = isActive;
        Impact = impact;
        // Unscaled design size; OnPaint enforces the scaled height.
        Height = 30;
        Width = 360;
        Margin = new Padding(0, 0, 0, 4);
        BackColor = UiTheme.Panel;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);

        Graphics graphics = e.Graphics;
        LiquidGlass.ClearParentGlass(graphics, this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        int rowHeight = P(30);
        // Corrects the height to the DPI-scaled value. The resulting resize triggers another
        // paint, which then passes this check.
        if (Height != rowHeight) Height = rowHeight;

        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        // Too small for the rounded shapes, so only the glass clear done above is kept.
        if (bounds.Width < 20 || bounds.Height < 10) return;

        using GraphicsPath outline = UiTheme.Rounded(bounds, P(8));
        Color fill = IsActive ? UiTheme.Adapt(Color.FromArgb(240, 249, 245)) : UiTheme.Adapt(Color.FromArgb(244, 246, 250));
        Color border = IsActive ? Color.FromArgb(167, 232, 206) : UiTheme.Adapt(Color.FromArgb(218, 225, 235));
        using (var brush = new SolidBrush(fill)) graphics.FillPath(brush, outline);
        using (var pen = new Pen(border, 1f)) graphics.DrawPath(pen, outline);

        int iconSize = P(20);
        // At 100% scale the icon is at (8, 5), since (30 - 20) / 2 = 5.
        var iconBounds = new Rectangle(P(8), (Height - iconSize) / 2, iconSize, iconSize);
        using (var iconBrush = new SolidBrush(IsActive ? UiTheme.Adapt(Color.FromArgb(209, 250, 229)) : UiTheme.Adapt(Color.FromArgb(226, 232, 240))))
            graphics.FillEllipse(iconBrush, iconBounds);
        // The glyph and its colour both follow IsActive.
        TextRenderer.DrawText(graphics, IsActive ? "\uE73E" : "\uE917", IconFont, iconBounds,
                              IsActive ? UiTheme.Good : UiTheme.Muted, Centered);

        int badgeWidth = P(74);
        int badgeHeight = P(18);
        // At width 360 and 100% scale the badge sits at (278, 6), 8 px from the right edge.
        var badgeBounds = new Rectangle(Width - badgeWidth - P(8), (Height - badgeHeight) / 2, badgeWidth, badgeHeight);
        Color badgeText = IsActive ? UiTheme.Good : UiTheme.Secondary;
        using (GraphicsPath badge = UiTheme.Rounded(badgeBounds, badgeHeight / 2))
        using (var badgeBrush = new SolidBrush(IsActive ? UiTheme.Adapt(Color.FromArgb(209, 250, 229)) : UiTheme.Adapt(Color.FromArgb(228, 234, 242))))
            graphics.FillPath(badgeBrush, badge);

        // An active row shows a fixed label instead of the impact. Impact is upper-cased before
        // translation, so UiText resolves it through its all-caps table.
        string badgeLabel = UiText.Translate(IsActive ? "AKTYWNE" : Impact.ToUpperInvariant());
        TextRenderer.DrawText(graphics, badgeLabel, BadgeFont, badgeBounds, badgeText, Centered);

        // At 100% scale the title starts at 36 and is 278 - 28 - 12 = 238 wide, ending 4 px before
        // the badge. The floor of 10 applies when the row is very narrow.
        var titleBounds = new Rectangle(iconBounds.Right + P(8), 0,
                                        Math.Max(10, badgeBounds.Left - iconBounds.Right - P(12)), Height);
        TextRenderer.DrawText(graphics, UiText.Translate(TechName), IsActive ? TitleActiveFont : TitleIdleFont,
                              titleBounds, IsActive ? UiTheme.Text : UiTheme.Muted, LeftEllipsis);
    }
}
