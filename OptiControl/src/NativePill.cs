namespace OptiControl;

/// <summary>
/// A short status badge: the text on a rounded fill of BackColor (usually a faint tint of the
/// text colour), over the glass of the parent.
/// </summary>
internal sealed class NativePill : Label
{
    public NativePill()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        UseMnemonic = false;
        TextAlign = ContentAlignment.MiddleCenter;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        LiquidGlass.ClearParentGlass(g, this);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = UiTheme.Rounded(bounds, Math.Max(1, Height / 2)))
        using (var fill = new SolidBrush(high ? SystemColors.Window : BackColor))
        {
            g.FillPath(fill, path);
            if (high) using (var border = new Pen(SystemColors.WindowText)) g.DrawPath(border, path);
        }
        TextRenderer.DrawText(g, Text, Font, bounds, high ? SystemColors.WindowText : ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}
