namespace OptiControl;

/// <summary>
/// Tooltip drawn in the app palette (raised surface, border, theme text) instead of the system
/// yellow box, so the technical hints match the light and dark themes.
/// </summary>
internal sealed class NativeToolTip : ToolTip
{
    private static readonly Font TipFont = new(UiTheme.TextFamily, 9f);
    private const int Padding = 8;

    public NativeToolTip()
    {
        OwnerDraw = true;
        InitialDelay = 400;
        AutoPopDelay = 12000;
        // The tip is sized for the wrapped text plus the inner padding on every side.
        Popup += (_, e) =>
        {
            var text = e.AssociatedControl is { } control ? GetToolTip(control) : "";
            var size = TextRenderer.MeasureText(text, TipFont, new Size(420, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            e.ToolTipSize = new Size(size.Width + Padding * 2, size.Height + Padding * 2);
        };
        Draw += (_, e) =>
        {
            using (var fill = new SolidBrush(UiTheme.Raised)) e.Graphics.FillRectangle(fill, e.Bounds);
            using (var border = new Pen(UiTheme.Border)) e.Graphics.DrawRectangle(border, new Rectangle(0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1));
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, TipFont, Rectangle.Inflate(e.Bounds, -Padding, -Padding), UiTheme.Text,
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.Left | TextFormatFlags.Top);
        };
    }
}
