/*
 * Draws a filled line chart of each sample's used-to-total RAM ratio, spreading Samples evenly
 * across the control's width and scaling the ratio to its height over a fixed grid. Assigning
 * Samples does not repaint the control by itself.
 */
namespace OptiControl;

/// <summary>Wykres procentowego wykorzystania pamięci RAM z ostatnich próbek.</summary>
internal sealed class MemoryHistoryChart : Control
{
    public IReadOnlyList<SystemLoadReading> Samples { get; set; } = Array.Empty<SystemLoadReading>();

    public MemoryHistoryChart()
    {
        DoubleBuffered = true;
        Height = 180;
        BackColor = UiTheme.Panel;
        AccessibleName = "Historia wykorzystania RAM — ostatnie 60 sekund";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The plot area is inset 1 px at the sides and 12 px at the top and bottom.
        var plot = Rectangle.Inflate(ClientRectangle, -1, -12);
        using var grid = new Pen(UiTheme.Border);
        // Five lines are drawn, at 0, 25, 50, 75 and 100 percent of the plot height.
        for (var i = 0; i <= 4; i++)
        {
            e.Graphics.DrawLine(grid, plot.Left, plot.Top + plot.Height * i / 4, plot.Right, plot.Top + plot.Height * i / 4);
        }
        // With no samples, only the background and grid are drawn.
        if (Samples.Count == 0) return;
        using var fill = new SolidBrush(Color.FromArgb(18, UiTheme.Good));
        e.Graphics.FillRectangle(fill, plot);
        var points = new List<PointF>();
        for (var index = 0; index < Samples.Count; index++)
        {
            // Math.Max keeps the divisor at least 1 GB, so a zero total cannot divide by zero; for
            // example, 6 used of 16 total gives 0.375, drawn 37.5 percent of the height above the
            // bottom.
            var normalized = Samples[index].MemoryUsedGb / Math.Max(1d, Samples[index].MemoryTotalGb);
            // X spreads samples from left to right edge: with 60 samples, index 59 lands at
            // plot.Right; Math.Max(1, …) avoids dividing by zero when there is one sample.
            points.Add(new PointF(plot.Left + (float)plot.Width * index / Math.Max(1, Samples.Count - 1),
                plot.Bottom - (float)normalized * plot.Height));
        }
        if (Samples.Count == 1)
        {
            // DrawLines needs at least two points, so a lone sample becomes a flat line across the
            // full width.
            points.Add(new PointF(plot.Right, points[0].Y));
        }
        using var area = new SolidBrush(Color.FromArgb(55, UiTheme.Accent));
        using var line = new Pen(UiTheme.Accent, 2);
        // The bottom-left and bottom-right corners close the polygon, so the area under the line
        // is filled.
        e.Graphics.FillPolygon(area, points.Prepend(new PointF(plot.Left, plot.Bottom))
            .Append(new PointF(plot.Right, plot.Bottom)).ToArray());
        e.Graphics.DrawLines(line, points.ToArray());
    }
}
