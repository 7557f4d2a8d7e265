using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace OptiControl;

/// <summary>
/// Liquid-glass surface for cards and buttons: a soft gradient body with a
/// gradient rim that takes the accent color on hover, plus a layered shadow
/// and a specular crest on cards.
/// Colors follow the theme's semantic palette so both themes stay cohesive.
/// </summary>
internal static class LiquidGlass
{
    public static Color GlassBase => AppTheme.Current.GlassBase;
    public static Color GlassBaseEnd => AppTheme.Current.GlassBaseEnd;
    public static Color RimMint => AppTheme.Accent;
    public static Color RimSky => AppTheme.Current.Dark
        ? Color.FromArgb(120, 138, 165)
        : Color.FromArgb(100, 116, 139);
    public static Color RimViolet => AppTheme.Current.Dark
        ? Color.FromArgb(70, 86, 112)
        : Color.FromArgb(51, 65, 85);
    public static Color SpecularCrest => UiTheme.AdaptShine(Color.FromArgb(250, 255, 255, 255));
    public static Color GlassHoverGlow => Color.FromArgb(28, AppTheme.Accent);

    /// <summary>
    /// Backs a child control with its parent's surface. Walks up the ancestors,
    /// accumulating the child's offset: the nearest IGlassSurfaceHost with a cached
    /// surface is copied 1:1 at that offset; a NativeCard, LiquidGlassCard or
    /// LiquidGamerHeroPanel gets its glass gradient reproduced; otherwise the
    /// window backdrop is painted.
    /// </summary>
    public static void ClearParentGlass(Graphics g, Control child)
    {
        int accX = 0, accY = 0;
        Control? parent = child.Parent;
        Control cur = child;
        while (parent is not null)
        {
            // Each step adds the current control's Left/Top, so accX/accY become the child's
            // position in the coordinates of the ancestor being tested.
            accX += cur.Left;
            accY += cur.Top;
            if (parent is IGlassSurfaceHost host && host.Surface is { } bmp)
            {
                var dstRect = new Rectangle(accX, accY, child.Width, child.Height);
                var bmpRect = new Rectangle(Point.Empty, bmp.Size);
                // When the cached host surface does not fully cover the child's rectangle, clear
                // to the panel color first. DrawImage then paints only the overlap, and the rest
                // shows a flat panel instead of stale pixels.
                if (!bmpRect.Contains(dstRect)) g.Clear(UiTheme.Panel);
                // The cached surface is opaque (rendered over the backdrop or the parent colour), so
                // drawing it over the buffer replaces what was there. No SourceCopy: Mono's
                // libgdiplus loses a double-buffered paint that draws an image in SourceCopy.
                g.DrawImage(bmp, child.ClientRectangle, dstRect, GraphicsUnit.Pixel);
                return;
            }
            if (parent is NativeCard or LiquidGlassCard or LiquidGamerHeroPanel)
            {
                // The gradient starts at -accY and is at least as tall as the parent, so the
                // child's slice lines up with the parent's gradient. Example: accY 40, child
                // height 30, parent height 200 gives a brush rect from y=-40 with height 200.
                int pixelH = Math.Max(child.Height + Math.Max(0, accY), parent.Height);
                using var bg = new LinearGradientBrush(
                    new Rectangle(0, -Math.Max(0, accY), Math.Max(1, child.Width), Math.Max(1, pixelH)),
                    GlassBase, GlassBaseEnd, 90f);
                g.FillRectangle(bg, child.ClientRectangle);
                return;
            }
            cur = parent;
            parent = parent.Parent;
        }
        // Reached only when no ancestor is a glass host or card.
        UiTheme.PaintBackdrop(g, child, child.ClientRectangle);
    }

    /// <summary>
    /// Depth edge + glass body + gradient rim. Hovered and pressed states
    /// shift the body colors; hover also brings out the accent rim.
    /// A selected surface takes the accent rim like hover; a non-neutral one
    /// tints its body with the accent; edgeScale widens the rim pen.
    /// </summary>
    public static void PaintGlassSurface(Graphics g, Rectangle bounds, int radius,
        bool isHovered = false, bool isPressed = false, float glowIntensity = 1f,
        bool selected = false, bool neutral = true, float edgeScale = 1f)
    {
        // Below 4 px a rounded path would degenerate, so nothing is drawn.
        if (bounds.Width < 4 || bounds.Height < 4) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Dark edge under the surface, not a decorative cyan shadow.
        using (var deep = UiTheme.Rounded(new Rectangle(bounds.X, bounds.Y + 1, bounds.Width, bounds.Height), radius))
        using (var depthPen = new Pen(Color.FromArgb(18, 15, 23, 42), 2f))
            g.DrawPath(depthPen, deep);

        Color top = isHovered ? UiTheme.Adapt(Color.FromArgb(255, 255, 255)) : GlassBase;
        Color bot = isHovered ? UiTheme.Adapt(Color.FromArgb(238, 243, 250)) : GlassBaseEnd;
        if (isPressed)
        {
            top = UiTheme.Adapt(Color.FromArgb(234, 239, 246));
            bot = UiTheme.Adapt(Color.FromArgb(226, 232, 240));
        }

        if (!neutral)
        {
            top = UiTheme.Mix(top, RimMint, 0.08f);
            bot = UiTheme.Mix(bot, RimMint, 0.14f);
        }

        PaintBodyAndRim(g, bounds, radius, top, bot, isHovered || selected, edgeScale);
    }

    /// <summary>Gradient body + inner highlight + gradient rim, shared by every glass surface.</summary>
    private static void PaintBodyAndRim(Graphics g, Rectangle bounds, int radius,
        Color topColor, Color botColor, bool isHovered, float edgeScale = 1f)
    {
        using var path = UiTheme.Rounded(bounds, radius);

        using (var body = new LinearGradientBrush(bounds, topColor, botColor, 90f))
            g.FillPath(body, path);

        // Top highlight band (inner edge - specular "curving" effect)
        var hi = Rectangle.Inflate(bounds, -1, -1);
        // After the 1 px inset, the highlight path needs more than 4 px per side.
        if (hi.Width > 4 && hi.Height > 4)
        {
            using var hiPath = UiTheme.Rounded(hi, Math.Max(2, radius - 1));
            using var hiPen = new Pen(UiTheme.AdaptShine(Color.FromArgb(235, 255, 255, 255)), 1.2f);
            g.DrawPath(hiPen, hiPath);
        }

        // Rim: mint top-left -> sky middle -> quiet violet bottom-right
        Color rimTop = isHovered
            ? Color.FromArgb(150, RimMint)
            : (UiTheme.Dark ? UiTheme.Mix(UiTheme.Border, Color.White, 0.12f) : Color.FromArgb(195, 206, 220));
        Color rimMid = isHovered
            ? Color.FromArgb(130, RimSky)
            : (UiTheme.Dark ? UiTheme.Border : Color.FromArgb(212, 220, 232));
        Color rimBot = isHovered
            ? Color.FromArgb(140, RimViolet)
            : (UiTheme.Dark ? UiTheme.Border : Color.FromArgb(186, 198, 214));

        using (var rimBrush = new LinearGradientBrush(bounds, rimTop, rimBot, 45f))
        {
            // The blend overrides the two constructor colors, adding the middle stop at 0.5.
            rimBrush.InterpolationColors = new ColorBlend(3)
            {
                Colors = new[] { rimTop, rimMid, rimBot },
                Positions = new[] { 0f, 0.5f, 1f }
            };
            using var rim = new Pen(rimBrush, (isHovered ? 1.4f : 1.1f) * edgeScale);
            g.DrawPath(rim, path);
        }
    }

    /// <summary>Cards: layered shadow + glass body + gradient rim + specular crest.</summary>
    internal static void RenderCardSurface(Graphics g, Size size, int radius,
        bool hovered, Color parent, int dpi, Action<Graphics>? backdrop = null)
    {
        // Scales 96-DPI design units to device pixels and never returns less than 1. At 144 DPI,
        // P(4) = 6 and P(1) = 2.
        int P(int x) => Math.Max(1, (int)Math.Round(x * dpi / 96.0));
        // In high contrast the backdrop is ignored and the parent color is used, so the system
        // colors below sit on a plain fill.
        if (backdrop is not null && !SystemInformation.HighContrast) backdrop(g);
        else g.Clear(parent);
        // Over a backdrop the body gets alpha 214/200 so the backdrop shows through. Without one
        // it stays opaque.
        Color top = backdrop is null ? GlassBase : Color.FromArgb(214, GlassBase);
        Color bot = backdrop is null ? GlassBaseEnd : Color.FromArgb(200, GlassBaseEnd);

        if (SystemInformation.HighContrast)
        {
            using var path = UiTheme.Rounded(new Rectangle(0, 0, size.Width - 1, size.Height - 1), radius);
            using var fill = new SolidBrush(SystemColors.Control);
            using var pen = new Pen(SystemColors.WindowText, hovered ? 2f : 1f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
            return;
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The body is inset on the sides and trimmed more at the bottom, leaving room for the
        // shadow layers offset downward.
        int hCollapse = P(3), topPad = P(1), bottomTrim = P(5);
        var body = new Rectangle(hCollapse, topPad, size.Width - hCollapse * 2 - 1,
            size.Height - topPad - bottomTrim - 1);
        // Too small for shadow and crest, so only body and rim are painted, over the full size.
        if (body.Width < 8 || body.Height < 8)
        {
            PaintBodyAndRim(g, new Rectangle(0, 0, size.Width - 1, size.Height - 1), radius, top, bot, hovered);
            return;
        }

        // Layered shadow - glass reads as floating above the backdrop
        Color shadowColor = hovered ? LiquidGlass.RimMint : Color.FromArgb(15, 23, 42);
        int spread = P(4);
        int peakAlpha = hovered ? 9 : 6;
        // Layers go from the outermost (i = spread) inward, all at the same low alpha. The
        // overlaps build up, so the shadow is darkest near the body. The downward offset (i+1)/2+1
        // gives 3 for i=4 and 2 for i=1.
        for (int i = spread; i >= 1; i--)
        {
            var layer = Rectangle.Inflate(body, i - 1, i - 1);
            layer.Offset(0, (i + 1) / 2 + 1);
            using var layerPath = UiTheme.Rounded(layer, radius + (i - 1));
            using var layerBrush = new SolidBrush(Color.FromArgb(peakAlpha, shadowColor));
            g.FillPath(layerBrush, layerPath);
        }

        PaintBodyAndRim(g, body, radius, top, bot, hovered);

        // Specular crest - bright chord at the top edge
        int chordInset = Math.Min(body.Width / 3, radius + P(4));
        using (var crest = new LinearGradientBrush(
            new Rectangle(body.X + chordInset, 0, Math.Max(1, body.Width - chordInset * 2), 1),
            UiTheme.AdaptShine(Color.FromArgb(0, 255, 255, 255)), UiTheme.AdaptShine(Color.FromArgb(0, 255, 255, 255)), 0f))
        {
            crest.InterpolationColors = new ColorBlend(3)
            {
                Colors = new[]
                {
                    UiTheme.AdaptShine(Color.FromArgb(0, 255, 255, 255)),
                    SpecularCrest,
                    UiTheme.AdaptShine(Color.FromArgb(0, 255, 255, 255))
                },
                Positions = new[] { 0f, 0.5f, 1f }
            };
            using var crestPen = new Pen(crest, 1.4f);
            g.DrawLine(crestPen, body.X + chordInset, body.Y + 1, body.Right - chordInset, body.Y + 1);
        }
    }
}

/// <summary>
/// Caches the rendered card surface of a control and re-renders it only when size,
/// radius, hover state, parent color, high-contrast mode, DPI or backdrop offset change.
/// A control nested inside another glass host is rendered without its own backdrop.
/// </summary>
internal sealed class GlassSurfaceCache : IDisposable
{
    private Bitmap? bitmap;
    private (Size size, int radius, bool hovered, int parent, bool hc, int dpi,
        (int x, int y, int radius)? backdrop) key;

    public Bitmap? Current => bitmap;

    public Bitmap? Get(Control owner, int radius, bool hovered)
    {
        var size = owner.ClientSize;
        if (size.Width < 2 || size.Height < 2) return null;
        int dpi = owner.Dpi;
        // A control inside another glass host gets a null backdrop and is rendered over the parent
        // color, not the window backdrop.
        var backdrop = NestedInGlass(owner) ? null : UiTheme.BackdropOffset(owner);
        var k = (size, radius, hovered, UiTheme.ParentColor(owner).ToArgb(),
            SystemInformation.HighContrast, dpi, backdrop);
        // Tuple equality compares every field, including the nullable backdrop offset. Any change
        // re-renders the bitmap.
        if (bitmap is not null && key == k) return bitmap;

        bitmap?.Dispose();
        // The old bitmap is disposed before it is replaced. Callers must not hold a previous
        // bitmap across Get calls.
        bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using (var bg = Graphics.FromImage(bitmap))
            LiquidGlass.RenderCardSurface(bg, size, radius, hovered, UiTheme.ParentColor(owner), dpi,
                backdrop is null ? null : target => UiTheme.PaintBackdrop(target, owner, new Rectangle(Point.Empty, size)));
        key = k;
        return bitmap;
    }

    private static bool NestedInGlass(Control owner)
    {
        for (var p = owner.Parent; p is not null; p = p.Parent)
            if (p is IGlassSurfaceHost) return true;
        return false;
    }

    /// <summary>
    /// Always false while nothing is cached, so a move before the first paint triggers no repaint.
    /// </summary>
    public bool BackdropMoved(Control owner) => bitmap is not null && key.backdrop != (NestedInGlass(owner) ? null : UiTheme.BackdropOffset(owner));

    /// <summary>
    /// Blits the cached surface onto the clipped region without scaling:
    /// source and destination are the same rectangle, the clip intersected
    /// with the bounds of the cached surface.
    /// </summary>
    public static void Blit(Graphics g, Bitmap surface, Rectangle clip)
    {
        // Drawn over, not in SourceCopy: the surface is opaque, and Mono's libgdiplus loses a
        // double-buffered paint that draws an image in SourceCopy.
        // Clipping to the surface bounds keeps source and destination identical, so the copy is
        // 1:1 and never reads outside the bitmap.
        clip.Intersect(new Rectangle(Point.Empty, surface.Size));
        if (clip.Width > 0 && clip.Height > 0)
            g.DrawImage(surface, clip, clip, GraphicsUnit.Pixel);
    }

    public void Dispose()
    {
        bitmap?.Dispose();
        bitmap = null;
    }
}

/// <summary>
/// Hover state of a host that contains children: on every MouseEnter/MouseLeave
/// of the host or any (also later added) child, checks the cursor position.
/// </summary>
internal static class HoverTracking
{
    public static void Attach(Control host, Action<bool> setHovered)
    {
        void Check()
        {
            // Events can arrive after disposal or before the handle exists, and PointToClient
            // needs a handle.
            if (host.IsDisposed || !host.IsHandleCreated) return;
            var pt = host.PointToClient(Cursor.Position);
            // The check uses the cursor position, not the event. Moving from a child to a sibling
            // or to the host keeps hovered true.
            setHovered(host.ClientRectangle.Contains(pt));
        }

        void Hook(Control control)
        {
            control.MouseEnter += (_, _) => Check();
            control.MouseLeave += (_, _) => Check();
            // Controls added later are hooked recursively, including their own children. Handlers
            // are never detached.
            control.ControlAdded += (_, e) => { if (e.Control is not null) Hook(e.Control); };
            foreach (Control child in control.Controls) Hook(child);
        }

        Hook(host);
    }
}

/// <summary>
/// Vertical glass card panel: paints its cached glass surface as background,
/// repaints on hover and when its backdrop offset changes, and exposes the
/// surface to nested controls.
/// </summary>
internal class LiquidGlassCard : FlowLayoutPanel, IGlassSurfaceHost
{
    private bool isHovered;
    /// <summary>
    /// Reading Surface may render and replace the cached bitmap, just as painting does.
    /// </summary>
    Bitmap? IGlassSurfaceHost.Surface => surface.Get(this, UiTheme.Px(this, CornerRadius), isHovered);
    private readonly GlassSurfaceCache surface = new();

    [System.ComponentModel.DefaultValue(16)]
    public int CornerRadius { get; set; } = 16;

    public LiquidGlassCard()
    {
        DoubleBuffered = true;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        BackColor = UiTheme.Panel;
        Padding = new Padding(20, 16, 20, 16);
        Margin = new Padding(0, 0, 0, 12);

        HoverTracking.Attach(this, hovered =>
        {
            // Repaint only on a real change, since enter/leave fire for every child.
            if (hovered == isHovered) return;
            isHovered = hovered;
            Invalidate();
        });

        LocationChanged += (_, _) =>
        {
            // Invalidate(true) also repaints children, because they copy this surface at their
            // offset.
            if (surface.BackdropMoved(this)) Invalidate(true);
        };
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var bmp = surface.Get(this, UiTheme.Px(this, CornerRadius), isHovered);
        // Get returns null below 2×2 px. The parent's glass is painted instead.
        if (bmp is null)
        {
            LiquidGlass.ClearParentGlass(e.Graphics, this);
            return;
        }
        GlassSurfaceCache.Blit(e.Graphics, bmp, e.ClipRectangle);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) surface.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// LiquidGlassButton: glass body + rim with accent hover, or a blue gradient
/// fill when PrimaryGlow is set. An optional Glyph is drawn in the icon font
/// next to the text, the pair centered as a group.
/// </summary>
internal sealed class LiquidGlassButton : Button
{
    private bool isHovered;
    private bool isPressed;

    [System.ComponentModel.DefaultValue(false)]
    public bool PrimaryGlow { get; set; }

    [System.ComponentModel.DefaultValue("")]
    public string Glyph { get; set; } = "";

    public LiquidGlassButton()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor |
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        UseMnemonic = false;
        DoubleBuffered = true;
        BackColor = UiTheme.Panel;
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
        // Leaving also clears the pressed state, so dragging out does not keep the pressed look.
        isPressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        isPressed = true;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        isPressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int val) => UiTheme.Px(this, val);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        int radius = P(10);
        int press = isPressed ? P(1) : 0;
        // Height-2 leaves a pixel for the depth edge drawn one pixel lower. When pressed, the rect
        // shrinks by P(1) on every side.
        var rect = new Rectangle(press, press, Width - 1 - press * 2, Height - 2 - press * 2);
        if (rect.Width < 4 || rect.Height < 4) return;

        Color textColor, iconColor;
        if (PrimaryGlow)
        {
            using var path = UiTheme.Rounded(rect, radius);
            Color top = isPressed ? Color.FromArgb(29, 78, 216)
                : isHovered ? Color.FromArgb(79, 140, 255)
                : Color.FromArgb(59, 130, 246);
            Color bot = isPressed ? Color.FromArgb(30, 64, 175)
                : isHovered ? Color.FromArgb(48, 112, 240)
                : Color.FromArgb(37, 99, 235);
            using (var body = new LinearGradientBrush(rect, top, bot, 25f))
                g.FillPath(body, path);
            using (var shine = new Pen(UiTheme.AdaptShine(Color.FromArgb(95, 255, 255, 255)), 1.2f))
                g.DrawLine(shine, rect.X + radius, rect.Y + 1, rect.Right - radius, rect.Y + 1);
            textColor = Color.White;
            iconColor = Color.White;
        }
        else
        {
            LiquidGlass.PaintGlassSurface(g, rect, radius, isHovered, isPressed);
            textColor = UiTheme.Text;
            iconColor = isHovered ? LiquidGlass.RimMint : LiquidGlass.RimViolet;
        }

        var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;

        if (!string.IsNullOrEmpty(Glyph))
        {
            // Center the icon+text group, not each one in its own column
            var textSize = TextRenderer.MeasureText(g, Text, Font, rect.Size,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            int iconSlot = P(18), gap = P(6);
            // The group width is capped at the rect width minus P(16), and its left edge stays at
            // least P(8) in, so a long text never pushes the icon out.
            int groupW = Math.Min(rect.Width - P(16), iconSlot + gap + textSize.Width);
            int groupLeft = rect.X + Math.Max(P(8), (rect.Width - groupW) / 2);
            TextRenderer.DrawText(g, Glyph, FluentIconFont,
                new Rectangle(groupLeft, rect.Y, iconSlot, rect.Height), iconColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Text, Font,
                new Rectangle(groupLeft + iconSlot + gap, rect.Y, Math.Max(10, rect.Right - (groupLeft + iconSlot + gap) - P(6)), rect.Height), textColor, flags);
        }
        else
        {
            TextRenderer.DrawText(g, Text, Font,
                Rectangle.Inflate(rect, -P(10), 0), textColor, flags | TextFormatFlags.HorizontalCenter);
        }
    }
    private static readonly Font FluentIconFont = new("Segoe Fluent Icons", 10.5F, FontStyle.Regular);
}

/// <summary>
/// Centre search-bar in a header: full-width clickable pill in the same language as the
/// rest of the controls, with a magnifier and a "Ctrl+K" shortcut hint. Default caption is
/// a Polish placeholder passed through UiText.Translate.
/// </summary>
internal sealed class LiquidSearchBar : Button
{
    private static readonly Font SearchIconFont = new("Segoe Fluent Icons", 10F, FontStyle.Regular);
    private static readonly Font ShortcutFont = new(UiTheme.NumberFamily, 7.5F, FontStyle.Bold);
    private bool isHovered;

    public LiquidSearchBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        UseMnemonic = false;
        DoubleBuffered = true;
        Size = new Size(380, 34);
        Text = "Szukaj narzędzia, gry lub funkcji…";
        AccessibleName = "Szukaj narzędzia, gry lub funkcji (Ctrl+K)";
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

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int val) => UiTheme.Px(this, val);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // The 1 px inset on each side keeps the anti-aliased outline inside the control.
        var rect = new Rectangle(1, 1, Width - 3, Height - 3);
        if (rect.Width < 20 || rect.Height < 10) return;
        // A radius of half the height makes the ends fully round (a pill).
        int radius = rect.Height / 2;

        using (var path = UiTheme.Rounded(rect, radius))
        using (var bg = new LinearGradientBrush(
            rect,
            isHovered ? UiTheme.Adapt(Color.FromArgb(248, 250, 253)) : UiTheme.Adapt(Color.FromArgb(238, 242, 247)),
            isHovered ? UiTheme.Adapt(Color.FromArgb(241, 245, 250)) : UiTheme.Adapt(Color.FromArgb(232, 237, 244)),
            90f))
        {
            g.FillPath(bg, path);
            using var pen = new Pen(isHovered ? LiquidGlass.RimMint : UiTheme.Border, 1.1f);
            g.DrawPath(pen, path);
        }

        var iconRect = new Rectangle(rect.X + P(12), rect.Y, P(20), rect.Height);
        TextRenderer.DrawText(g, "\uE721", SearchIconFont, iconRect, isHovered ? LiquidGlass.RimMint : UiTheme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // The hint chip is at least P(18) tall, otherwise 10 px shorter than the bar, and is
        // centered vertically.
        int hintW = P(58), hintH = Math.Max(P(18), rect.Height - P(10));
        var hint = new Rectangle(rect.Right - hintW - P(7), rect.Y + (rect.Height - hintH) / 2, hintW, hintH);
        using (var hp = UiTheme.Rounded(hint, hintH / 2))
        using (var hb = new SolidBrush(UiTheme.Adapt(Color.White)))
        using (var hbp = new Pen(UiTheme.Border, 1f))
        {
            g.FillPath(hb, hp);
            g.DrawPath(hbp, hp);
        }
        TextRenderer.DrawText(g, "Ctrl+K", ShortcutFont, hint, UiTheme.Secondary,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);

        // The caption fills the space between icon and hint, at least 10 px wide, and is
        // translated at paint time.
        var textRect = new Rectangle(iconRect.Right + P(4), rect.Y, Math.Max(10, hint.Left - iconRect.Right - P(10)), rect.Height);
        TextRenderer.DrawText(g, UiText.Translate(Text), Font, textRect,
            isHovered ? UiTheme.Text : UiTheme.Muted,
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
