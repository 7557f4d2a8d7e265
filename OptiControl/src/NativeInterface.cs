/*
 * Windows Forms controls for the header and the dashboard: a gradient panel, the brand mark, and a
 * hero panel holding a RAM gauge. All of them paint with UiTheme helpers and scale pixel values
 * through UiTheme.Px. NativeDashboardHero hosts an actions panel supplied by the caller, together
 * with a NativeGauge and a label. SetReading updates the gauge and the label, OnLayout places them
 * in a wide or a stacked arrangement, and the panel paints its own background and text.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using DrawingColor=System.Drawing.Color;
using DrawingContentAlignment=System.Drawing.ContentAlignment;
using DrawingControl=System.Windows.Forms.Control;
using DrawingFont=System.Drawing.Font;
using DrawingGraphics=System.Drawing.Graphics;
using DrawingFontStyle=System.Drawing.FontStyle;
using DrawingImage=System.Drawing.Image;
using DrawingPoint=System.Drawing.Point;
using DrawingRectangle=System.Drawing.Rectangle;
using DrawingSize=System.Drawing.Size;
using DrawingSolidBrush=System.Drawing.SolidBrush;
using IoPath=System.IO.Path;

namespace OptiControl;

internal sealed class NativeGradientPanel : Panel
{
    public NativeGradientPanel()
    {
        // Double buffering avoids flicker, and ResizeRedraw repaints the whole surface on every
        // resize so the fill stays consistent.
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
    protected override void OnPaintBackground(PaintEventArgs e) => UiTheme.FillSurface(e.Graphics, ClientRectangle, BackColor, 0, false);
}

internal sealed class NativeBrand : DrawingControl
{
    private readonly DrawingFont brand;
    private readonly DrawingFont caption;
    private readonly DrawingFont symbol;

    /// <summary>
    /// The image is cached statically and shared by every NativeBrand. The attempted flag makes the
    /// load happen at most once per process, even when the file is missing or fails to load, after
    /// which the monogram is drawn.
    /// </summary>
    private static DrawingImage? brandImage;
    private static bool brandImageAttempted;
    private static DrawingImage? GetBrandImage()
    {
        if (!brandImageAttempted)
        {
            brandImageAttempted = true;
            try
            {
                var path = IoPath.Combine(AppContext.BaseDirectory, "assets", "app_icon.png");
                if (File.Exists(path)) brandImage = DrawingImage.FromFile(path);
            }
            catch { /* fallback do monogramu */ }
        }
        return brandImage;
    }
    public NativeBrand(DrawingFont brand, DrawingFont caption, DrawingFont symbol)
    {
        this.brand = brand;
        this.caption = caption;
        this.symbol = symbol;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Tag = "caption";
        AccessibleName = "OptiControl";
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        e.Graphics.Clear(UiTheme.Panel);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The logo is a 32 px square, 2 px from the left and vertically centred; for example, at
        // scale 1 and a height of 48 its top is 8.
        var logo = new DrawingRectangle(P(2), (Height - P(32)) / 2, P(32), P(32));
        var icon = GetBrandImage();
        if (icon is not null)
        {
            using var round = UiTheme.Rounded(logo, P(8));
            // Graphics state is saved so that the rounded clip and the interpolation setting are
            // undone before the rim is drawn, which keeps the outline from being clipped.
            var state = e.Graphics.Save();
            e.Graphics.SetClip(round);
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(icon, logo);
            e.Graphics.Restore(state);
            using var rim = new Pen(LiquidGlass.RimMint, 1.2f);
            e.Graphics.DrawPath(rim, round);
        }
        else
        {
            // Awaryjny monogram, gdy nie znaleziono assets/app_icon.png.
            UiTheme.FillSurface(e.Graphics, logo, UiTheme.Accent, P(10), true);
            // The glyph from the symbol font is centred inside the accent square.
            TextRenderer.DrawText(e.Graphics, "\uE713", symbol, logo, UiTheme.OnAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // The name starts at 42 px, leaving room for the 32 px logo plus a gap.
        TextRenderer.DrawText(e.Graphics, "OptiControl", brand, new DrawingRectangle(P(42), 0, Width - P(42), Height), UiTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Panel ze stanem komputera i okręgiem wykorzystania RAM.</summary>
internal sealed class NativeDashboardHero : Panel
{
    private readonly FlowLayoutPanel actions;
    private readonly DrawingFont heading = new(UiTheme.DisplayFamily, 28, DrawingFontStyle.Regular);
    private readonly DrawingFont eyebrow = new(UiTheme.TextFamily, 8, DrawingFontStyle.Bold);
    private readonly DrawingFont description = new(UiTheme.TextFamily, 9.5f);
    internal NativeGauge Gauge { get; } = new() { Caption = "PAMIĘĆ W UŻYCIU" };
    private readonly Label available = new()
    {
        AutoSize = false,
        TextAlign = DrawingContentAlignment.MiddleCenter,
        UseMnemonic = false,
        BackColor = DrawingColor.Transparent
    };
    public NativeDashboardHero(FlowLayoutPanel actions)
    {
        this.actions = actions;
        // AutoSize is turned off because OnLayout sets the actions panel's bounds itself;
        // BringToFront below keeps it above the gauge and the label.
        actions.AutoSize = false;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = UiTheme.Panel;
        Size = new DrawingSize(900, 268);
        Margin = new Padding(0, 0, 0, 16);
        available.Font = description; available.ForeColor = UiTheme.Muted;
        Controls.Add(actions); Controls.Add(Gauge); Controls.Add(available);
        actions.BringToFront();
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = "Stan komputera: procesor, pamięć RAM i dysk.";
    }

    public void SetReading(SystemLoadReading reading)
    {
        // Dividing by at least 1 avoids a zero divisor; for example, 6 GB used of 16 gives 0.375,
        // shown as about 38 %.
        Gauge.Ratio = reading.MemoryUsedGb / Math.Max(1.0, reading.MemoryTotalGb);
        Gauge.AccessibleName = $"Wykorzystanie RAM: {Gauge.Ratio:P0}";
        // Free memory is total minus used, with one decimal; 16 − 6 gives 10.0.
        available.Text = $"{reading.MemoryTotalGb - reading.MemoryUsedGb:F1} GB dostępne";
        Gauge.Invalidate();
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        base.OnLayout(e);
        // Below 620 scaled pixels of width the gauge moves under the text and is centred at y 197,
        // and the panel grows to 435. Otherwise a 174 px gauge sits 204 px from the right edge at
        // top 37. Height is only assigned when it changes.
        var stacked = Width < P(620);
        var height = P(stacked ? 435 : 268);
        if (Height != height) Height = height;
        var gauge = P(174);
        var top = P(37);
        Gauge.Bounds = stacked ? new DrawingRectangle((Width - P(174)) / 2, P(197), P(174), P(174)) : new DrawingRectangle(Width - P(204), top, gauge, gauge);
        // The label sits 2 px under the gauge, 24 px tall and 12 px wider on each side.
        available.Bounds = new DrawingRectangle(Gauge.Left - P(12), Gauge.Bottom + P(2), Gauge.Width + P(24), P(24));
        // The actions row is 48 px tall, starts 60 px above the bottom with 24 px side margins,
        // and is never narrower than 80 px.
        actions.Bounds = new DrawingRectangle(P(24), Height - P(60), Math.Max(P(80), Width - P(48)), P(48));
    }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        // The parent's glass is cleared first, then all fills are clipped to the rounded body.
        LiquidGlass.ClearParentGlass(graphics, this);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new DrawingRectangle(0, 0, Width - 1, Height - 1);
        using var body = UiTheme.Rounded(bounds, UiTheme.Px(this, 15));
        var state = graphics.Save();
        graphics.SetClip(body);
        UiTheme.FillSurface(graphics, bounds, UiTheme.Panel, 0, false);
        // The glow rectangles extend far beyond the panel, so only their soft edges fall inside
        // the clip.
        UiTheme.Glow(graphics, new DrawingRectangle(Width / 3, -Height, Width, Height * 3), UiTheme.Secondary, 62);
        UiTheme.Glow(graphics, new DrawingRectangle(-Width / 2, Height / 3, Width, Height * 2), UiTheme.Accent, 47);
        if (!SystemInformation.HighContrast)
        {
            // Delikatna siatka kropek w prawej części panelu, pomijana w trybie wysokiego kontrastu.
            using var dot = new DrawingSolidBrush(DrawingColor.FromArgb(15, UiTheme.Text));
            var step = UiTheme.Px(this, 12);
            // One-pixel dots on a 12 px grid cover only the right third of the panel.
            for (var x = Width * 2 / 3; x < Width; x += step)
                for (var y = step; y < Height; y += step)
                    graphics.FillRectangle(dot, x, y, 1, 1);
        }
        graphics.Restore(state);
        // The border is drawn after Restore so the outline is not clipped. Under high contrast the
        // mix factor is 0, so the plain border colour is used.
        using var border = new Pen(UiTheme.Mix(UiTheme.Border, UiTheme.Secondary, SystemInformation.HighContrast ? 0f : .40f));
        graphics.DrawPath(border, body);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        base.OnPaint(e);
        var graphics = e.Graphics;
        // The text width limit leaves 240 px for the gauge in the wide layout; in the stacked
        // layout the text can use nearly the full width.
        var gaugeX = Width < P(620) ? Width - P(48) : Width - P(240);
        TextRenderer.DrawText(graphics, UiText.Translate("Stan komputera"), heading, new DrawingRectangle(P(22), P(40), gaugeX, P(60)), UiTheme.Text, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(graphics, UiText.Translate("Bieżące użycie procesora, pamięci RAM i dysku. „Przejrzyj ustawienia” otwiera ustawienia Windows dla gier, a „Aplikacje Windows” — listę aplikacji do usunięcia."), description, new DrawingRectangle(P(25), P(112), Math.Min(P(520), gaugeX), P(70)), UiTheme.Muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
    /// <summary>
    /// The fonts are created by this panel, so it disposes them; the child controls are disposed
    /// through the base class.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { heading.Dispose(); eyebrow.Dispose(); description.Dispose(); } base.Dispose(disposing); }
}
