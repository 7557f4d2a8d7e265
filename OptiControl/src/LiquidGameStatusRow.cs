/*
 * Draws one game row entirely in OnPaint from values fixed at construction; only the hover flag
 * changes afterwards. Mouse enter and leave flip that flag and invalidate, so the pill repaints in
 * its hover colour. A click anywhere on the row runs the optional callback. Painting clears the
 * parent glass and draws the rounded background, the icon disc and two ellipsized text lines. A
 * running game also gets the pill. Every size is a design-pixel value scaled through UiTheme.Px.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

// One rounded row per game: icon, title and subtitle; a running game gets a
// clickable boost pill on the right.
internal sealed class LiquidGameStatusRow : Control
{
    /// <summary>
    /// Used for the icon glyph and the pill label. NoPrefix draws '&amp;' literally instead of
    /// turning it into a mnemonic underline.
    /// </summary>
    private const TextFormatFlags Centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                                           | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
    /// <summary>
    /// Left-aligned single line that is cut with an ellipsis when the translated text is wider than
    /// its box.
    /// </summary>
    private const TextFormatFlags LeftEllipsis = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                                               | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

    /// <summary>
    /// Static, so every row shares these font instances.
    /// </summary>
    private static readonly Font IconFont = new("Segoe Fluent Icons", 11f, FontStyle.Regular);
    private static readonly Font TitleFont = new(UiTheme.TextFamily, 9f, FontStyle.Bold);
    private static readonly Font SubFont = new(UiTheme.TextFamily, 8f, FontStyle.Regular);
    private static readonly Font ActionFont = new(UiTheme.DisplayFamily, 7.8f, FontStyle.Bold);

    private readonly string title;
    private readonly string subtitle;
    private readonly bool isRunningGame;
    private readonly bool isBoosted;
    private readonly Action? onBoost;
    private bool isHovered;

    public LiquidGameStatusRow(string title, string subtitle, bool isRunningGame, bool isBoosted = false, Action? onBoost = null)
    {
        // The whole row is painted in OnPaint into an off-screen buffer. ResizeRedraw repaints on
        // resize because every position is derived from Width and Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        DoubleBuffered = true;
        this.title = title;
        this.subtitle = subtitle;
        this.isRunningGame = isRunningGame;
        this.isBoosted = isBoosted;
        this.onBoost = onBoost;
        // Unscaled design size; OnPaint replaces Height with the DPI-scaled value.
        Height = 48;
        Width = 360;
        Margin = new Padding(0, 0, 0, 6);
        BackColor = UiTheme.Panel;
        // The hand cursor appears only when there is a callback to run.
        if (onBoost != null) Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        isHovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        isHovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Fires for a click anywhere on the control, not just on the pill. A row that is not running
    /// but was given a callback still triggers it. Click subscribers run before the callback.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        onBoost?.Invoke();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Scales a design-pixel value to this control's DPI.
        int P(int value) => UiTheme.Px(this, value);

        Graphics graphics = e.Graphics;
        LiquidGlass.ClearParentGlass(graphics, this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        int rowHeight = P(48);
        // Keeps the row at the scaled height. After a DPI change the first paint resizes the
        // control, and the next paint finds the heights equal and continues.
        if (Height != rowHeight) Height = rowHeight;

        using GraphicsPath outline = UiTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), P(10));
        // Running rows get a blue tint. The running border colour is used as is, while the other
        // colours pass through UiTheme.Adapt.
        Color fill = isRunningGame ? UiTheme.Adapt(Color.FromArgb(239, 246, 255)) : UiTheme.Adapt(Color.FromArgb(244, 246, 250));
        Color border = isRunningGame ? Color.FromArgb(147, 197, 253) : UiTheme.Adapt(Color.FromArgb(218, 225, 235));
        using (var brush = new SolidBrush(fill)) graphics.FillPath(brush, outline);
        using (var pen = new Pen(border, 1f)) graphics.DrawPath(pen, outline);

        int iconSize = P(30);
        // Vertically centred: at 100% scale, (48 - 30) / 2 = 9.
        var iconBounds = new Rectangle(P(10), (Height - iconSize) / 2, iconSize, iconSize);
        using (var iconBrush = new SolidBrush(UiTheme.Adapt(Color.FromArgb(219, 234, 254))))
            graphics.FillEllipse(iconBrush, iconBounds);
        TextRenderer.DrawText(graphics, "\uE7FC", IconFont, iconBounds, LiquidGlass.RimMint, Centered);

        // 108 reserves room for the 94-wide pill plus its margins. At width 360 and 100% scale the
        // text is 360 - 40 - 108 - 14 = 198 wide, or 294 without a pill. The floor of 10 keeps it
        // positive on very narrow rows.
        int reserved = isRunningGame ? P(108) : P(12);
        int textWidth = Math.Max(10, Width - iconBounds.Right - reserved - P(14));
        // The title spans y 6 to 25, and the subtitle starts exactly at 25.
        var titleBounds = new Rectangle(iconBounds.Right + P(10), P(6), textWidth, P(19));
        var subtitleBounds = new Rectangle(iconBounds.Right + P(10), P(25), textWidth, P(17));
        // Translation happens at paint time, so a language switch shows on the next repaint.
        TextRenderer.DrawText(graphics, UiText.Translate(title), TitleFont, titleBounds, UiTheme.Text, LeftEllipsis);
        TextRenderer.DrawText(graphics, UiText.Translate(subtitle), SubFont, subtitleBounds, UiTheme.Muted, LeftEllipsis);

        // Rows for games that are not running end here and show no pill.
        if (!isRunningGame) return;

        int buttonWidth = P(94);
        int buttonHeight = P(24);
        // Right-aligned 10 px from the edge and vertically centred: at 360 x 48 the pill sits at
        // (256, 12).
        var buttonBounds = new Rectangle(Width - buttonWidth - P(10), (Height - buttonHeight) / 2, buttonWidth, buttonHeight);
        using GraphicsPath button = UiTheme.Rounded(buttonBounds, buttonHeight / 2);
        // The boosted colour wins over hover. Otherwise hovering switches the pill from mint to
        // violet.
        using var buttonBrush = new SolidBrush(isBoosted ? UiTheme.Adapt(Color.FromArgb(209, 250, 229))
                                               : isHovered ? LiquidGlass.RimViolet : LiquidGlass.RimMint);
        graphics.FillPath(buttonBrush, button);
        TextRenderer.DrawText(graphics, UiText.Translate(isBoosted ? "AKTYWNY ✓" : "PODBIJ FPS"), ActionFont,
                              buttonBounds, isBoosted ? UiTheme.Good : Color.White, Centered);
    }
}
