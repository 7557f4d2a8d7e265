using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace OptiControl;

/// <summary>
/// Live preview of the overlay: the crosshair as configured (sight with RGBA mask and scale, or
/// the line cross), moved by the offset and turned by the lean angle, over a dark game-like scene.
/// </summary>
internal sealed class CrosshairPreview : Control
{
    private static readonly Font HudFont = new(UiTheme.NumberFamily, 8F, FontStyle.Bold);
    private CrosshairSettings settings = new();
    private CrosshairSight? sight;
    private float lean;

    public CrosshairSettings Settings { get => settings; set { settings = value ?? new(); Invalidate(); } }
    public CrosshairSight? Sight { get => sight; set { sight = value; Invalidate(); } }
    /// <summary>Rotation in degrees; negative leans left.</summary>
    public float PreviewLeanAngle { get => lean; set { lean = value; Invalidate(); } }

    public CrosshairPreview()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(260, 180);
        Margin = new Padding(0, 6, 0, 10);
        TabStop = false;
        AccessibleRole = AccessibleRole.Graphic;
        AccessibleName = "Podgląd celownika";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        var bounds = ClientRectangle;
        if (bounds.Width < 2 || bounds.Height < 2) return;
        // The preview always shows a dark scene, as the crosshair is seen over a game.
        using (var scene = new LinearGradientBrush(bounds, Color.FromArgb(38, 46, 58), Color.FromArgb(14, 17, 23), 90f))
            g.FillRectangle(scene, bounds);
        using (var horizon = new Pen(Color.FromArgb(40, 255, 255, 255)))
            g.DrawLine(horizon, 0, bounds.Height * 2 / 3, bounds.Width, bounds.Height * 2 / 3);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Offsets are screen pixels; the preview stands for the primary screen, so they are scaled
        // to the control's width.
        float screenWidth = Screen.PrimaryScreen?.Bounds.Width ?? 1920;
        float ratio = Math.Min(1f, bounds.Width / Math.Max(1f, screenWidth));
        var state = g.Save();
        g.TranslateTransform(bounds.Width / 2f + settings.OffsetX * ratio, bounds.Height / 2f + settings.OffsetY * ratio);
        if (lean != 0) g.RotateTransform(lean);
        float opacity = (float)Math.Clamp(double.IsNaN(settings.Opacity) ? 1 : settings.Opacity, 0, 1);
        if (settings.UseSightImage && sight is not null) DrawSight(g, settings, sight, opacity);
        else DrawCross(g, settings, opacity);
        g.Restore(state);

        if (settings.ShowHud)
        {
            // Marks where the overlay's CPU / RAM counter sits (top-left corner of the screen).
            var hud = new Rectangle(P(8), P(8), P(86), P(20));
            using var back = new SolidBrush(Color.FromArgb(150, 0, 0, 0));
            using var path = UiTheme.Rounded(hud, P(5));
            g.FillPath(back, path);
            TextRenderer.DrawText(g, "CPU · RAM", HudFont, hud, Color.FromArgb(220, 255, 255, 255),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
        using var border = new Pen(SystemInformation.HighContrast ? SystemColors.WindowText : UiTheme.Border);
        g.SmoothingMode = SmoothingMode.None;
        g.DrawRectangle(border, 0, 0, bounds.Width - 1, bounds.Height - 1);
    }

    /// <summary>Also draws the in-game overlay (CrosshairOverlay), so preview and overlay match.</summary>
    internal static void DrawSight(Graphics g, CrosshairSettings settings, CrosshairSight pattern, float opacity)
    {
        using var image = pattern.RenderBitmap(Math.Clamp(settings.ColorMaskR, 0, 255), Math.Clamp(settings.ColorMaskG, 0, 255),
            Math.Clamp(settings.ColorMaskB, 0, 255), Math.Clamp(settings.ColorMaskA, 0, 255));
        float scale = Math.Clamp(settings.ScalePercent, 20, 400) / 100f;
        float width = pattern.Width * scale, height = pattern.Height * scale;
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
        // Nearest neighbour keeps the pixel pattern sharp when scaled up.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        var target = new Rectangle((int)Math.Round(-width / 2), (int)Math.Round(-height / 2), (int)Math.Round(width), (int)Math.Round(height));
        g.DrawImage(image, target, 0, 0, pattern.Width, pattern.Height, GraphicsUnit.Pixel, attributes);
    }

    internal static void DrawCross(Graphics g, CrosshairSettings settings, float opacity)
    {
        var color = Color.FromArgb(settings.Argb);
        color = Color.FromArgb((int)(color.A * opacity), color);
        float size = Math.Max(1, settings.Size), gap = Math.Max(0, settings.Gap), thick = Math.Max(1, settings.Thickness);
        var arms = new[]
        {
            new RectangleF(-gap - size, -thick / 2, size, thick), new RectangleF(gap, -thick / 2, size, thick),
            new RectangleF(-thick / 2, -gap - size, thick, size), new RectangleF(-thick / 2, gap, thick, size)
        };
        var dot = new RectangleF(-thick / 2, -thick / 2, thick, thick);
        g.SmoothingMode = SmoothingMode.None;
        if (settings.Outline)
        {
            using var outline = new SolidBrush(Color.FromArgb((int)(255 * opacity), 0, 0, 0));
            foreach (var arm in arms) g.FillRectangle(outline, RectangleF.Inflate(arm, 1, 1));
            if (settings.Dot) g.FillRectangle(outline, RectangleF.Inflate(dot, 1, 1));
        }
        using var fill = new SolidBrush(color);
        foreach (var arm in arms) g.FillRectangle(fill, arm);
        if (settings.Dot) g.FillRectangle(fill, dot);
    }
}
