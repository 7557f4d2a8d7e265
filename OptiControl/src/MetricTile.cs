/*
 * A rounded monitoring tile that shows a caption, a large value, a detail line, and at the bottom
 * a track with an optional fill bar and a sparkline. SetReading is its only input: it stores the
 * strings and the ratio, updates the accessible name and requests a repaint. OnPaint then draws
 * everything from those fields. The ratio also feeds a history queue, sampled by a stopwatch and
 * capped at 30 entries, which OnPaint spreads across the track width. The tile owns its three
 * fonts and releases them in Dispose.
 */
namespace OptiControl;

using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// One at-a-glance monitoring measurement. <see cref="SetReading"/> accepts a
/// fraction in 0..1 for a utilisation bar, or <see langword="null"/> when the
/// value has no bounded maximum. Fractions, taken at most once every 1.8 seconds,
/// feed a short sparkline of the last 30 samples.
/// </summary>
internal sealed class MetricTile : Control
{
    private readonly Font valueFont = new(UiTheme.DisplayFamily, 22, FontStyle.Bold);
    private readonly Font captionFont = new(UiTheme.TextFamily, 8.5F, FontStyle.Bold);
    private readonly Font detailFont = new(UiTheme.TextFamily, 9F);
    /// <summary>
    /// Clamped fractions, oldest first; samples leave from the front, so at most 30 remain.
    /// </summary>
    private readonly Queue<double> history = new();
    /// <summary>
    /// Not running until the first ratio arrives, which lets that first sample in at once.
    /// </summary>
    private readonly Stopwatch sampleClock = new();
    /// <summary>
    /// Null hides the fill bar. It is overwritten on every call, so a reading without a ratio
    /// removes the bar while the sparkline stays.
    /// </summary>
    private double? fraction;
    /// <summary>
    /// Shown until the first SetReading call.
    /// </summary>
    private string value = "—";
    private string detail = "";

    /// <summary>Tile caption.</summary>
    [DefaultValue("")]
    public string Caption { get; set; } = "";

    /// <summary>Sparkline colour.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color Accent { get; set; } = UiTheme.Accent;

    public MetricTile()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        // A fixed 150-pixel height, while the contents are placed with Px.
        Height = 150;
        BackColor = UiTheme.Panel;
        Margin = new Padding(0, 0, 12, 0);
        AccessibleRole = AccessibleRole.StaticText;
    }

    public void SetReading(string reading, string description, double? ratio = null)
    {
        if (ratio.HasValue)
        {
            // Bound the history by time instead of the poll rate, so a faster
            // sampling interval does not turn the sparkline into a flicker.
            if (!sampleClock.IsRunning || sampleClock.ElapsedMilliseconds >= 1800)
            {
                sampleClock.Restart();
                // Clamped to 0..1 so the sparkline stays inside its 11-pixel band; for example,
                // 1.3 is stored as 1.
                history.Enqueue(Math.Clamp(ratio.Value, 0, 1));
                // Keeps only the last 30 samples, which at one sample per 1.8 seconds covers about
                // 54 seconds.
                while (history.Count > 30) { history.Dequeue(); }
            }
        }
        value = reading;
        detail = description;
        // The raw ratio is stored, and painting clamps it.
        fraction = ratio;
        // Caption and description are translated here as in OnPaint; the reading is used as given.
        AccessibleName = $"{UiText.Translate(Caption)}: {reading}. {UiText.Translate(description)}";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        LiquidGlass.ClearParentGlass(graphics, this);
        UiTheme.FillSurface(graphics, new Rectangle(0, 0, Width - 1, Height - 1), UiTheme.Panel, P(15), primary: false);
        using GraphicsPath path = UiTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), P(15));
        using Pen border = new(UiTheme.Border);
        graphics.DrawPath(border, path);

        TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis |
            TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(graphics, UiText.Translate(Caption), captionFont,
            new Rectangle(P(16), P(14), Width - P(32), P(20)), UiTheme.Muted, flags);
        TextRenderer.DrawText(graphics, value, valueFont,
            new Rectangle(P(13), P(43), Width - P(26), P(44)), UiTheme.Text, flags);
        TextRenderer.DrawText(graphics, UiText.Translate(detail), detailFont,
            new Rectangle(P(16), P(91), Width - P(32), P(22)), UiTheme.Muted, flags);

        using (SolidBrush track = new(UiTheme.Raised))
        {
            // The track is 3 pixels high and 17 in from each side. Its width is floored at 1 so a
            // narrow tile never gets a zero or negative width.
            graphics.FillRectangle(track, P(17), Height - P(17), Math.Max(1, Width - P(34)), P(3));
            if (fraction.HasValue)
            {
                using LinearGradientBrush fill = new(ClientRectangle, UiTheme.Accent, UiTheme.Secondary, 0F);
                // The fill length is the track width times the clamped fraction; for example, a
                // 200-pixel track at 0.25 fills 50 pixels.
                graphics.FillRectangle(fill, P(17), Height - P(17), (float)(Math.Max(1, Width - P(34)) * Math.Clamp(fraction.Value, 0, 1)), P(3));
            }
            // DrawLines needs at least two points, so a single sample draws no line.
            if (history.Count > 1)
            {
                double[] values = history.ToArray();
                PointF[] points = new PointF[values.Length];
                for (int i = 0; i < points.Length; i++)
                {
                    // Samples are spread evenly across the track, first at the left and last at
                    // the right; 30 samples on a 200-pixel track are about 6.9 pixels apart. The y
                    // position rises up to 11 pixels above a baseline 28 pixels from the bottom,
                    // so 0 sits on the baseline and 1 at the top.
                    points[i] = new PointF(
                        P(17) + i * Math.Max(1, Width - P(34)) / (points.Length - 1F),
                        Height - P(28) - (float)values[i] * P(11));
                }
                using Pen line = new(Accent, 1.5F);
                graphics.DrawLines(line, points);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the three fonts the tile creates.
        if (disposing) { valueFont.Dispose(); captionFont.Dispose(); detailFont.Dispose(); }
        base.Dispose(disposing);
    }
}
