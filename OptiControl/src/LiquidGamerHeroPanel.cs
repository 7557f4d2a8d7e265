using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

/// <summary>
/// Glass banner of the gamer cockpit: the package state, how many changes it holds, and the
/// apply and undo buttons under the text. Its height follows the wrapped status text, so the
/// page only sets its width. The body is the GlassBase gradient that
/// LiquidGlass.ClearParentGlass reproduces behind the buttons.
/// </summary>
internal sealed class LiquidGamerHeroPanel : Panel
{
    private readonly Button apply;
    private readonly Button revert;
    private readonly Font heading = new(UiTheme.DisplayFamily, 20f, FontStyle.Regular);
    private readonly Font eyebrow = new(UiTheme.TextFamily, 8f, FontStyle.Bold);
    private readonly Font body = new(UiTheme.TextFamily, 9.5f);
    private string status = "";
    private bool active;
    private int applied;
    private int total;

    public LiquidGamerHeroPanel(Button apply, Button revert)
    {
        this.apply = apply;
        this.revert = revert;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = UiTheme.Panel;
        Size = new Size(900, 220);
        Margin = new Padding(0, 0, 0, 16);
        Controls.Add(apply);
        Controls.Add(revert);
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = UiText.Translate("Profil gracza");
    }

    /// <summary>
    /// applied is the number of changes the package holds and total the number it has recorded;
    /// the bar under the caption shows their ratio. active tints the caption and the rim.
    /// </summary>
    public void SetHeroState(string status, bool active, int applied, int total)
    {
        this.status = status;
        this.active = active;
        this.applied = applied;
        this.total = total;
        AccessibleDescription = UiText.Translate(status);
        PerformLayout();
        Invalidate();
    }

    private int TextWidth => Math.Max(UiTheme.Px(this, 120), Width - UiTheme.Px(this, 48));

    protected override void OnLayout(LayoutEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        base.OnLayout(e);
        int textHeight = TextRenderer.MeasureText(UiText.Translate(status), body, new Size(TextWidth, 0),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        int top = P(100) + textHeight + P(14);
        apply.Location = new Point(P(24), top);
        // The undo button goes beside the apply button when both fit, otherwise under it.
        bool beside = P(24) + apply.Width + P(10) + revert.Width <= Width - P(24);
        revert.Location = beside ? new Point(apply.Right + P(10), top) : new Point(P(24), apply.Bottom + P(8));
        int height = Math.Max(apply.Bottom, revert.Bottom) + P(22);
        // Setting Height only when it differs avoids a layout loop.
        if (Height != height) Height = height;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // The corners outside the rounded body show what lies behind the panel.
        LiquidGlass.ClearParentGlass(graphics, this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = UiTheme.Rounded(bounds, UiTheme.Px(this, 15));
        using (var fill = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)),
                   LiquidGlass.GlassBase, LiquidGlass.GlassBaseEnd, 90f))
            graphics.FillPath(fill, path);
        using var border = new Pen(active ? UiTheme.Mix(UiTheme.Border, UiTheme.Accent, 0.5f) : UiTheme.Border);
        graphics.DrawPath(border, path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(graphics, UiText.Translate($"ZAPISANE ZMIANY TEGO PAKIETU: {applied}"), eyebrow,
            new Rectangle(P(24), P(20), TextWidth, P(18)), active ? UiTheme.Accent : UiTheme.Muted, flags);
        // Progress of the package: applied of total recorded changes; an empty package shows the bare track.
        var track = new Rectangle(P(24), P(42), Math.Min(P(220), TextWidth), P(4));
        using (var trackBrush = new SolidBrush(UiTheme.Raised)) graphics.FillRectangle(trackBrush, track);
        if (total > 0 && applied > 0)
        {
            using var fill = new SolidBrush(UiTheme.Accent);
            graphics.FillRectangle(fill, new Rectangle(track.X, track.Y, Math.Max(1, track.Width * Math.Min(applied, total) / total), track.Height));
        }
        TextRenderer.DrawText(graphics, UiText.Translate("Profil gracza"), heading, new Rectangle(P(22), P(52), TextWidth, P(40)), UiTheme.Text, flags);
        TextRenderer.DrawText(graphics, UiText.Translate(status), body, new Rectangle(P(24), P(100), TextWidth, Math.Max(1, apply.Top - P(100))),
            UiTheme.Muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }

    /// <summary>The fonts are created here; the buttons are children and are disposed with the panel.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) { heading.Dispose(); eyebrow.Dispose(); body.Dispose(); }
        base.Dispose(disposing);
    }
}
