/*
 * Defines owner-drawn WinForms controls for buttons, navigation items, page hosts, scrolling pages
 * and cards, all painted with UiTheme colors and helpers. Mouse handlers only flip hover and press
 * flags and call Invalidate; every visual decision is made in the paint overrides from those flags
 * and the public properties. The buttons clear the parent glass first and then draw a rounded
 * capsule on top. A NativePage paints the shared backdrop that descendants line up with through
 * UiTheme.BackdropOffset. A NativeCard draws a cached glass bitmap chosen by its hover state, and
 * repaints when its position changes the backdrop underneath it.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms.VisualStyles;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using static OptiControl.Native;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using Clipboard = System.Windows.Forms.Clipboard;
using ComboBox = System.Windows.Forms.ComboBox;
using Console = System.Console;
using Control = System.Windows.Forms.Control;
using DataObject = System.Windows.Forms.DataObject;
using Environment = System.Environment;
using File = System.IO.File;
using Form = System.Windows.Forms.Form;
using Glyphs = OptiControl;
using Keys = System.Windows.Forms.Keys;
using Label = System.Windows.Forms.Label;
using Message = System.Windows.Forms.Message;
using MessageBox = System.Windows.Forms.MessageBox;
using Path = System.IO.Path;
using Process = System.Diagnostics.Process;
using Regex = System.Text.RegularExpressions.Regex;
using Timer = System.Windows.Forms.Timer;
using ToolTip = System.Windows.Forms.ToolTip;

namespace OptiControl;

/// <summary>
/// A button drawn entirely in OnPaint. It has a compact centered-label layout, and a larger layout
/// with glyph, title and description that is used whenever Description is not empty.
/// </summary>
internal sealed class NativeButton : Button
{
    private bool hovering;
    private bool pressed;
    [DefaultValue(false)] public bool Primary { get; set; }
    [DefaultValue(false)] public bool Danger { get; set; }
    [DefaultValue("")] public string Description { get; set; } = "";
    [DefaultValue("")] public string Glyph { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Font? GlyphFont { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Font? DescriptionFont { get; set; }

    public NativeButton()
    {
        // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint. ResizeRedraw repaints
        // the whole face on resize, because the capsule is scaled to the bounds.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        // Ampersands display literally here, which matches the NoPrefix flags used when drawing.
        UseMnemonic = false;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovering = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovering = false;
        // Pressed is cleared as well, so a press dragged off the button does not leave the pressed
        // look behind.
        pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        pressed = true;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        LiquidGlass.ClearParentGlass(e.Graphics, this);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset by 1 on the left and top and 3 in size, so the 1-pixel border stroke stays inside
        // the client area and is not clipped.
        var bounds = new Rectangle(1, 1, Width - 3, Height - 3);
        using var path = UiTheme.Rounded(bounds, P(8));
        var fill = Danger ? System.Drawing.Color.FromArgb(64, 24, 32) : BackColor;
        // Disabled takes priority over pressed, and pressed over hover. Pressed darkens the fill
        // by 12% and hover lightens it by 12%.
        fill = !Enabled ? UiTheme.Panel : pressed ? ControlPaint.Dark(fill, .12f)
            : hovering ? ControlPaint.Light(fill, .12f) : fill;
        // Border priority: Danger, then Primary, then hover (Muted), otherwise Border.
        using var border = new System.Drawing.Pen(Danger ? UiTheme.Danger : Primary
            ? UiTheme.Accent : hovering ? UiTheme.Muted : UiTheme.Border);
        // Primary buttons take the accent-to-secondary wash.
        UiTheme.FillSurface(e.Graphics, bounds, fill, P(8), Primary && Enabled && !Danger);
        e.Graphics.DrawPath(border, path);
        // Two-line layout: a glyph column 30 logical pixels wide at x 12, then the title at y 18
        // and the description at y 42, both starting at x 48. The text width is clamped to at
        // least 1 so very narrow buttons still get a valid rectangle.
        if (Description.Length > 0)
        {
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis |
                TextFormatFlags.SingleLine | TextFormatFlags.Left;
            TextRenderer.DrawText(e.Graphics, Glyph, GlyphFont ?? Font,
                new Rectangle(P(12), 0, P(30), Height), Enabled ? UiTheme.Accent : UiTheme.Muted,
                flags | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(P(48), P(18),
                Math.Max(1, Width - P(58)), P(23)), UiTheme.Text, flags);
            // The description is passed through UiText.Translate every time the button paints.
            TextRenderer.DrawText(e.Graphics, UiText.Translate(Description), DescriptionFont ?? Font,
                new Rectangle(P(48), P(42), Math.Max(1, Width - P(58)), P(22)),
                UiTheme.Muted, flags);
        }
        else
        {
            // Compact controls do not have room for global horizontal padding.
            // Keep their own edge clear while preserving a usable content line.
            int inset = Width <= P(48) ? 2 : P(10);
            // At 96 DPI a 40-pixel-wide button gets an inset of 2, and a 120-pixel one gets 10.
            // The label color is Muted when disabled, Text for Danger, OnAccent for Primary, and
            // otherwise ForeColor.
            TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Inflate(bounds, -inset, -2),
                Enabled ? Danger ? UiTheme.Text : Primary ? UiTheme.OnAccent : ForeColor : UiTheme.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter);
        }
        // The focus ring is drawn only when Windows shows keyboard cues, 4 pixels inside the
        // capsule.
        if (Focused && ShowFocusCues)
        {
            using var focus = new System.Drawing.Pen(UiTheme.Accent, 2);
            e.Graphics.DrawRectangle(focus, Rectangle.Inflate(bounds, -4, -4));
        }
    }
}

/// <summary>
/// A sidebar item drawn with a glyph and label. With Collapsed set it shows only a centered glyph;
/// with Selected set it shows a tinted capsule and a left-edge indicator.
/// </summary>
internal sealed class NavigationButton : Button
{
    private bool hovering;
    [DefaultValue(false)] public bool Selected { get; set; }
    [DefaultValue(false)] public bool Collapsed { get; set; }
    [DefaultValue("")] public string Glyph { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Font? GlyphFont { get; set; }

    public NavigationButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        UseMnemonic = false;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovering = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovering = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        LiquidGlass.ClearParentGlass(e.Graphics, this);
        // Bottom edge inset by 3 so stacked items keep a gap between their capsules.
        var selection = new Rectangle(0, 1, Width - 1, Height - 3);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // An item that is neither selected nor hovered draws no capsule and leaves the cleared
        // parent glass visible.
        if (Selected || hovering)
            using (var capsule = UiTheme.Rounded(selection, UiTheme.Px(this, 8)))
            {
                if (Selected)
                {
                    // Active item only: an accent-to-secondary wash plus a
                    // hairline tinted with the accent. Hover stays neutral.
                    using var wash = new LinearGradientBrush(selection,
                        UiTheme.Mix(UiTheme.Panel, UiTheme.Accent, .14f),
                        UiTheme.Mix(UiTheme.Panel, UiTheme.Secondary, .07f),
                        8);
                    e.Graphics.FillPath(wash, capsule);
                    using var hairline = new System.Drawing.Pen(
                        UiTheme.Mix(UiTheme.Border, UiTheme.Accent, .22f));
                    e.Graphics.DrawPath(hairline, capsule);
                }
                else
                {
                    using var hover = new SolidBrush(UiTheme.Raised);
                    e.Graphics.FillPath(hover, capsule);
                }
            }
        if (Selected)
        {
            // The active item carries a single-hue indicator at its left edge.
            using var indicator = new SolidBrush(UiTheme.Accent);
            // A 2×12 logical-pixel bar centered vertically: for a 40-pixel-tall item at 96 DPI it
            // spans y 14 to 26.
            e.Graphics.FillRectangle(indicator, 0, Height / 2 - UiTheme.Px(this, 6),
                UiTheme.Px(this, 2), UiTheme.Px(this, 12));
        }
        var color = Selected ? UiTheme.Accent : UiTheme.Muted;
        // Collapsed items center this 26-pixel glyph box in the width; expanded items put it at x
        // 10 and the label at x 43.
        int glyphWidth = UiTheme.Px(this, 26);
        TextRenderer.DrawText(e.Graphics, Glyph, GlyphFont ?? Font,
            new Rectangle(Collapsed ? (Width - glyphWidth) / 2 : UiTheme.Px(this, 10), 0,
            glyphWidth, Height), color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine);
        if (!Collapsed)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(UiTheme.Px(this, 43), 0,
                Width - UiTheme.Px(this, 47), Height), Selected ? UiTheme.Text : UiTheme.Muted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine);
        }
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(selection, -4, -4));
        }
    }
}

/// <summary>
/// A panel that paints a centered status message when it has nothing else to show.
/// </summary>
internal sealed class NativePageHost : Panel
{
    public NativePageHost()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    /// <summary>
    /// Setting this or PageError does not repaint the panel; the message changes on the next paint.
    /// </summary>
    public bool PreparingPage { get; set; }
    public string? PageError { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The preparing message takes precedence over PageError. When neither applies, nothing is
        // drawn over the base background.
        string? message = PreparingPage ? "Ładowanie widoku…" : PageError;
        if (message != null)
            TextRenderer.DrawText(e.Graphics, message, Font, Rectangle.Inflate(ClientRectangle, -24, -24),
                UiTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}

/// <summary>
/// A scrolling flow panel whose background is the shared wallpaper-and-glow backdrop. Descendants
/// measure their offsets from this panel through UiTheme.BackdropOffset.
/// </summary>
internal sealed class NativePage : FlowLayoutPanel
{
    public System.Drawing.Color Glow { get; set; } = UiTheme.Accent;

    public NativePage()
    {
        DoubleBuffered = true;
        // A full repaint on resize is needed because the glow positions are computed from the
        // client width.
        ResizeRedraw = true;
    }

    /// <summary>
    /// Only the invalidated clip rectangle is painted; PaintBackdrop skips glows outside it.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) =>
        UiTheme.PaintBackdrop(e.Graphics, this, e.ClipRectangle);
}

/// <summary>
/// A vertically stacking card that grows and shrinks to its content and draws a glass surface from
/// a per-card cache.
/// </summary>
internal sealed class NativeCard : FlowLayoutPanel, IGlassSurfaceHost
{
    private bool hovering;
    private readonly GlassSurfaceCache surface = new();

    /// <summary>
    /// Returns the same bitmap that OnPaintBackground draws, with the same 16-logical-pixel radius
    /// and hover state.
    /// </summary>
    System.Drawing.Bitmap? IGlassSurfaceHost.Surface =>
        surface.Get(this, UiTheme.Px(this, 16), hovering);

    public NativeCard()
    {
        DoubleBuffered = true;
        AutoSize = true;
        // GrowAndShrink, together with TopDown and no wrapping, sizes the card to its single
        // column of children.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        BackColor = UiTheme.Panel;
        Padding = new Padding(20, 16, 20, 16);
        Margin = new Padding(0, 0, 0, 12);
        HoverTracking.Attach(this, hovered =>
        {
            // Repeated reports of the same hover state are ignored, which avoids needless
            // repaints. Invalidate(false) repaints only the card, not its children.
            if (hovered == hovering) return;
            hovering = hovered;
            Invalidate(false);
        });
        LocationChanged += (_, _) =>
        {
            // The cache decides whether the move changes the backdrop behind the card. If it does,
            // the children are invalidated too, so they also repaint.
            if (surface.BackdropMoved(this)) Invalidate(true);
        };
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var image = surface.Get(this, UiTheme.Px(this, 16), hovering);
        // When the cache returns no bitmap, the card falls back to clearing the parent glass.
        if (image == null) { LiquidGlass.ClearParentGlass(e.Graphics, this); return; }
        GlassSurfaceCache.Blit(e.Graphics, image, e.ClipRectangle);
    }

    protected override void Dispose(bool disposing)
    {
        // The cached bitmaps are released only on an explicit dispose, not from a finalizer.
        if (disposing) surface.Dispose();
        base.Dispose(disposing);
    }
}
