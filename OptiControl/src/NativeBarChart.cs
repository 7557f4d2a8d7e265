using System.Drawing.Drawing2D;
using System.Globalization;

namespace OptiControl;

/// <summary>
/// Horizontal bar chart, one labelled bar per entry, scaled to the largest value. An entry
/// without a value (e.g. a measurement with failures) is listed with "—" and no bar.
/// </summary>
internal sealed class NativeBarChart : Control
{
    private static readonly Font LabelFont = new(UiTheme.TextFamily, 9F, FontStyle.Regular);
    private static readonly Font ValueFont = new(UiTheme.NumberFamily, 9F, FontStyle.Bold);
    private IReadOnlyList<Bar> bars = [];

    public sealed record Bar(string Label, double? Value);

    public IReadOnlyList<Bar> Bars
    {
        get => bars;
        set
        {
            // Null counts as no bars. Height in Px units is 16 plus 30 per row: three bars give
            // 106, and an empty list still keeps one row for the message.
            bars = value ?? [];
            // One row per bar, so the chart grows with the list instead of squeezing it.
            Height = UiTheme.Px(this, 16) + Math.Max(1, bars.Count) * UiTheme.Px(this, 30);
            // The bars are only painted, so screen readers get the labels and values from this
            // text.
            AccessibleDescription = bars.Count == 0 ? UiText.Translate("Brak pomiaru.")
                : string.Join("; ", bars.Select(b => b.Label + ": " + Format(b.Value)));
            Invalidate();
        }
    }

    public NativeBarChart()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        TabStop = false;
        Width = 600;
        Margin = new Padding(0, 6, 0, 10);
        AccessibleRole = AccessibleRole.Chart;
        AccessibleName = "Wykres słupkowy";
        Bars = [];
    }

    private static string Format(double? value) => value is double v ? v.ToString("F1", CultureInfo.CurrentCulture) : "—";

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // In high contrast every color comes from the system palette instead of the theme.
        bool high = SystemInformation.HighContrast;
        var text = high ? SystemColors.WindowText : UiTheme.Text;
        var muted = high ? SystemColors.WindowText : UiTheme.Muted;
        const TextFormatFlags line = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        if (bars.Count == 0)
        {
            TextRenderer.DrawText(g, UiText.Translate("Brak pomiaru."), LabelFont, new Rectangle(P(8), P(8), Width - P(16), P(30)), muted, line);
            return;
        }
        // The label column never takes more than a third of the width.
        int labelWidth = Math.Min(P(180), Width / 3);
        int valueWidth = P(64);
        int track = Math.Max(P(20), Width - labelWidth - valueWidth - P(24));
        // Only positive values set the scale; with none, max is 1, so the division below never
        // meets zero.
        double max = bars.Where(b => b.Value is > 0d).Select(b => b.Value!.Value).DefaultIfEmpty(1).Max();
        using var trackBrush = new SolidBrush(high ? SystemColors.Window : Color.FromArgb(60, UiTheme.Border));
        using var barBrush = new SolidBrush(high ? SystemColors.Highlight : UiTheme.Accent);
        for (int i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            int y = P(8) + i * P(30);
            TextRenderer.DrawText(g, bar.Label, LabelFont, new Rectangle(P(4), y, labelWidth - P(8), P(26)), text, line);
            var back = new Rectangle(labelWidth, y + P(6), track, P(14));
            using (var path = UiTheme.Rounded(back, P(7))) g.FillPath(trackBrush, path);
            // Zero, negative, missing and infinite values draw no bar; their value text is still
            // shown.
            if (bar.Value is double value && value > 0 && !double.IsInfinity(value))
            {
                // Clamped to the track and at least 6 Px wide so a tiny value stays visible: a
                // track of 300 with 5 of max 20 draws 75.
                int width = Math.Max(P(6), (int)(track * Math.Min(1, value / max)));
                using var path = UiTheme.Rounded(new Rectangle(back.X, back.Y, width, back.Height), P(7));
                g.FillPath(barBrush, path);
            }
            TextRenderer.DrawText(g, Format(bar.Value), ValueFont, new Rectangle(labelWidth + track + P(10), y, valueWidth, P(26)),
                bar.Value is null ? muted : text, line | TextFormatFlags.Right);
        }
    }
}
