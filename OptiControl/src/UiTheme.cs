/*
 * Supplies the app's palette, fonts, DPI scaling, motion setting and shared painting helpers for
 * custom-drawn WinForms controls. Every color property checks SystemInformation.HighContrast on
 * each read and returns a system color when it is on, so the theme needs no refresh when the user
 * switches modes. PaintBackdrop, BackdropOffset and the Glows table work together: each control
 * walks up to its NativePage, converts its position into page space before scrolling, and paints
 * its slice of one shared wallpaper, so neighbouring controls line up. Adapt, AdaptText and
 * AdaptShine remap fixed light-mode colors only when Dark is true.
 */
using System;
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

internal static class UiTheme
{
    public static System.Drawing.Color Canvas => SystemInformation.HighContrast
        ? SystemColors.Window : AppTheme.Current.Canvas;
    public static System.Drawing.Color Panel => SystemInformation.HighContrast
        ? SystemColors.Control : AppTheme.Current.Panel;
    public static System.Drawing.Color Raised => SystemInformation.HighContrast
        ? SystemColors.Control : AppTheme.Current.Raised;
    public static System.Drawing.Color Border => SystemInformation.HighContrast
        ? SystemColors.WindowText : AppTheme.Current.Border;
    public static System.Drawing.Color Text => SystemInformation.HighContrast
        ? SystemColors.WindowText : AppTheme.Current.Text;
    public static System.Drawing.Color Muted => SystemInformation.HighContrast
        ? SystemColors.WindowText : AppTheme.Current.Muted;
    public static System.Drawing.Color Selection => SystemInformation.HighContrast
        ? SystemColors.Highlight : AppTheme.Current.Selection;
    public static System.Drawing.Color Divider => SystemInformation.HighContrast
        ? SystemColors.GrayText : AppTheme.Current.Divider;
    public static bool Dark => !SystemInformation.HighContrast && AppTheme.Current.Dark;
    public static System.Drawing.Color Accent => SystemInformation.HighContrast
        ? SystemColors.Highlight : AppTheme.Accent;
    // A non-chromatic second accent for "in progress" chrome so that success
    // states (Accent, Good) stay unambiguous.
    public static System.Drawing.Color Secondary => SystemInformation.HighContrast
        ? SystemColors.Highlight
        : AppTheme.Current.Dark ? System.Drawing.Color.FromArgb(170, 182, 200)
        : System.Drawing.Color.FromArgb(71, 85, 105);
    // The page tints built at runtime are fixed light and faint in dark mode;
    // lift only pale fills so user-chosen wallpaper colors keep their meaning.
    public static System.Drawing.Color Adapt(System.Drawing.Color light)
    {
        // In light mode the color is used unchanged.
        if (!Dark) return light;
        // Luminance here is the plain average of the channels scaled to 0–1, with no perceptual
        // weighting: (240, 240, 240) gives 720 / 765 ≈ 0.94.
        float luminance = (light.R + light.G + light.B) / 765f;
        // Darker fills are kept as they are, so saturated colors chosen by the user still read the
        // same.
        if (luminance < 0.72f) return light;
        // Fills between 0.72 and 0.82 clamp to 0 and take Panel; pure white reaches 1 and takes
        // Raised. For (250, 230, 210), luminance 0.902 gives strength ≈ 0.46.
        float strength = Math.Clamp((luminance - 0.82f) / 0.18f, 0f, 1f);
        var fill = Mix(AppTheme.Current.Panel, AppTheme.Current.Raised, strength);
        // Each channel's distance from this average, halved, is added onto the dark fill, so the
        // hue survives at half strength. For (250, 230, 210) the average is 230, which lifts red
        // by 10 and lowers blue by 10. A pure gray gives back the fill exactly.
        int average = (light.R + light.G + light.B) / 3;
        int Tint(int baseChannel, int channel) =>
            Math.Clamp(baseChannel + (channel - average) / 2, 0, 255);
        return System.Drawing.Color.FromArgb(light.A, Tint(fill.R, light.R),
            Tint(fill.G, light.G), Tint(fill.B, light.B));
    }

    public static System.Drawing.Color AdaptText(System.Drawing.Color dark)
    {
        // Text colors are remapped only in dark mode.
        if (!Dark) return dark;
        float luminance = (dark.R + dark.G + dark.B) / 765f;
        // Text that is already light (above 0.6) stays readable on a dark surface.
        if (luminance > 0.6f) return dark;
        // Near-black text becomes the theme's Text color; mid tones become a blend that sits 35%
        // of the way from Muted toward Text.
        return luminance < 0.2f ? AppTheme.Current.Text
            : Mix(AppTheme.Current.Muted, AppTheme.Current.Text, 0.35f);
    }

    /// <summary>
    /// In dark mode a white highlight keeps its RGB but drops to a sixth of its alpha, never below
    /// 10: alpha 255 becomes 42, and alpha 30 becomes 10.
    /// </summary>
    public static System.Drawing.Color AdaptShine(System.Drawing.Color white) =>
        Dark ? System.Drawing.Color.FromArgb(Math.Max(10, white.A / 6), white) : white;
    public static System.Drawing.Color OnAccent => SystemInformation.HighContrast
        ? SystemColors.HighlightText : System.Drawing.Color.FromArgb(255, 255, 255);
    public static System.Drawing.Color Good => SystemInformation.HighContrast
        ? SystemColors.Highlight : System.Drawing.Color.FromArgb(16, 163, 112);
    public static System.Drawing.Color Danger => SystemInformation.HighContrast
        ? SystemColors.Highlight : System.Drawing.Color.FromArgb(220, 38, 38);
    /// <summary>
    /// Each family is resolved once, when the class is first used.
    /// </summary>
    public static readonly string TextFamily = ChooseFont("Segoe UI Variable Text", "Segoe UI");
    public static readonly string DisplayFamily = ChooseFont("Segoe UI Variable Display", "Segoe UI");
    public static readonly string NumberFamily = ChooseFont("Segoe UI Variable Display", "Segoe UI");
    /// <summary>
    /// The in-app animation switch. MotionEnabled checks it before the cached system setting, so a
    /// change takes effect on the next read.
    /// </summary>
    public static bool UserAnimations { get; set; } = true;

    /// <summary>
    /// Returns the first candidate that GDI+ actually resolves, and falls back to "Segoe UI".
    /// </summary>
    private static string ChooseFont(params string[] candidates)
    {
        foreach (string candidate in candidates)
        {
            // When a family is not installed, GDI+ substitutes another one, so the Name of the
            // created font no longer matches the request.
            using var font = new Font(candidate, 10f);
            if (font.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(font.OriginalFontName, candidate, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }
        return "Segoe UI";
    }

    /// <summary>
    /// Converts a size in 96-DPI logical pixels to device pixels for the control's DPI, with a
    /// minimum of 1. Logical 8 at 144 DPI gives 12, and logical 0 still gives 1.
    /// </summary>
    public static int Px(Control control, int logical) =>
        Math.Max(1, (int)Math.Round(logical * control.Dpi / 96.0));
    /// <summary>SystemParametersInfo action that reads the "animate controls and elements" setting.</summary>
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
    /// <summary>
    /// Cached result of the system query. Null means not read yet, or reset by a preference change.
    /// </summary>
    private static bool? systemMotion;
    /// <summary>
    /// Makes sure the UserPreferenceChanged handler is added only once for the process.
    /// </summary>
    private static bool systemMotionHooked;

    public static bool MotionEnabled
    {
        get
        {
            // The app switch and high contrast both force motion off before the system setting is
            // consulted.
            if (!UserAnimations || SystemInformation.HighContrast) return false;
            if (!systemMotionHooked)
            {
                systemMotionHooked = true;
                // Clearing the cache on any preference change makes the next read query the system
                // again.
                SystemEvents.UserPreferenceChanged += delegate { systemMotion = null; };
            }
            if (systemMotion is bool cached) return cached;
            int enabled = 0;
            // A failed query counts as motion off, also where user32 is missing (not Windows).
            bool motion;
            try { motion = SystemParameterRead(SPI_GETCLIENTAREAANIMATION, 0, ref enabled, 0) && enabled != 0; }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { motion = false; }
            systemMotion = motion;
            return motion;
        }
    }

    public static readonly System.Drawing.Color Blue = System.Drawing.Color.FromArgb(118, 182, 255);
    public static readonly System.Drawing.Color Amber = System.Drawing.Color.FromArgb(245, 158, 11);
    public static readonly System.Drawing.Color ThemeTeal = System.Drawing.Color.FromArgb(35, 139, 144);

    /// <summary>
    /// Linear blend of the two colors that drops alpha and truncates each channel. Mix(black, (200,
    /// 100, 50), 0.5) gives (100, 50, 25). The channels stay within 0–255 only for amounts between
    /// 0 and 1.
    /// </summary>
    public static System.Drawing.Color Mix(System.Drawing.Color first, System.Drawing.Color second, float amount)
        => System.Drawing.Color.FromArgb(
            (int)(first.R + (second.R - first.R) * amount),
            (int)(first.G + (second.G - first.G) * amount),
            (int)(first.B + (second.B - first.B) * amount));

    // The single gradient language: primary action buttons take an
    // accent-to-secondary wash, other surfaces a faint diagonal one.
    public static void FillSurface(System.Drawing.Graphics graphics,
        System.Drawing.Rectangle bounds, System.Drawing.Color surface,
        int radius = 0, bool primary = false)
    {
        // Empty bounds would give the gradient brush a zero-size rectangle, so nothing is drawn.
        if (bounds.Width < 1 || bounds.Height < 1) return;
        System.Drawing.Color start = SystemInformation.HighContrast
            ? surface : primary ? Accent : Mix(surface, Secondary, 0.045f);
        System.Drawing.Color end = SystemInformation.HighContrast
            ? surface : primary ? Mix(Accent, Secondary, 0.4f) : surface;
        // An 8° angle runs the primary wash almost horizontally; 115° gives other surfaces a
        // diagonal that starts lightly tinted toward Secondary.
        using var fill = new LinearGradientBrush(bounds, start, end, primary ? 8 : 115);
        // A radius of 0 draws square corners. Any other radius goes through Rounded, which limits
        // the corners to the smaller side.
        if (radius == 0) { graphics.FillRectangle(fill, bounds); return; }
        using var path = Rounded(bounds, radius);
        graphics.FillPath(fill, path);
    }

    // Tinted atmosphere behind glass: a radial fade of the color from the
    // center of the bounds; nothing under high contrast.
    public static void Glow(System.Drawing.Graphics graphics,
        System.Drawing.Rectangle bounds, System.Drawing.Color color, int opacity)
    {
        // Opacity is used as the center alpha and must be within 0–255. The gradient fades to
        // transparent at the ellipse edge.
        if (SystemInformation.HighContrast || bounds.Width < 1 || bounds.Height < 1) return;
        using var path = new GraphicsPath();
        path.AddEllipse(bounds);
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = System.Drawing.Color.FromArgb(opacity, color),
            SurroundColors = [System.Drawing.Color.Transparent],
        };
        graphics.FillPath(brush, path);
    }

    // Backdrop space (pre-scroll) of a control's origin and width, or null
    // when it sits outside the scrollable areas and cannot share the
    // backdrop and must paint its own wallpaper.
    public static (int Left, int Top, int Width)? BackdropOffset(Control control)
    {
        // Adds up each Left/Top from the control through its parents until it reaches a
        // NativePage.
        int left = 0, top = 0;
        for (Control? current = control; current != null; current = current.Parent)
        {
            // AutoScrollPosition is negative once the page has scrolled, so subtracting it adds
            // the scrolled distance. A control at Top 20 inside a card at Top 400, on a page
            // scrolled down 300, gives top = 720.
            if (current is NativePage page)
                return (left - page.AutoScrollPosition.X,
                    top - page.AutoScrollPosition.Y, page.ClientSize.Width);
            left += current.Left;
            top += current.Top;
        }
        // No NativePage among the ancestors, so the caller falls back to a plain color.
        return null;
    }

    /// <summary>
    /// Rebuilt on every read from the current theme, and needs at least three entries in Glows. X
    /// is a fraction of page width; Y, Radius and Height are logical pixels for the ellipse center
    /// and half-extents.
    /// </summary>
    private static (float X, float Y, float Radius, float Height, System.Drawing.Color Color)[] Glows =>
        [(0.10f, 30f, 560f, 340f, AppTheme.Current.Glows[0]),
         (0.92f, 260f, 600f, 420f, AppTheme.Current.Glows[1]),
         (0.42f, 820f, 720f, 460f, AppTheme.Current.Glows[2])];

    // The wallpaper + glows behind translucent pages. Positions are backdrop
    // space (match BackdropOffset); only the visible area is painted.
    public static void PaintBackdrop(Graphics g, Control control, System.Drawing.Rectangle area)
    {
        // High contrast, or a control that sits outside a page, gets a flat fill in the nearest
        // opaque ancestor color.
        if (SystemInformation.HighContrast || BackdropOffset(control) is not
            var (left, top, totalWidth))
        {
            using var plain = new SolidBrush(ParentColor(control));
            g.FillRectangle(plain, area);
            return;
        }
        using (var wallpaper = new SolidBrush(Canvas)) g.FillRectangle(wallpaper, area);
        // The painted area converted to page space, used to skip glows that cannot touch it.
        var totalBounds = new System.Drawing.Rectangle(area.X + left, area.Y + top,
            area.Width, area.Height);
        float dpi = control.Dpi / 96f;
        // Saving the graphics state lets Restore undo both the clip and the translation, so later
        // painting on this Graphics is unaffected.
        var previous = g.Save();
        g.SetClip(area, CombineMode.Intersect);
        // Shifting by the control's page offset makes every control draw the same glow ellipses at
        // the same page positions.
        g.TranslateTransform(-left, -top);
        foreach (var (x, y, radius, height, color) in Glows)
        {
            // At 1.5× scale and width 1000, the first glow is centered at (100, 45) with bounds
            // (-740, -465, 1680, 1020).
            var bounds = new RectangleF(x * totalWidth - radius * dpi, y * dpi - height * dpi,
                radius * 2 * dpi, height * 2 * dpi);
            if (!bounds.IntersectsWith(totalBounds)) continue;
            using var path = new GraphicsPath();
            path.AddEllipse(bounds);
            using var brush = new PathGradientBrush(path)
            {
                CenterColor = color,
                SurroundColors = [System.Drawing.Color.FromArgb(0, color)],
            };
            g.FillPath(brush, path);
        }
        g.Restore(previous);
    }

    // The background of the nearest opaque ancestor, or the canvas when
    // there is none.
    public static System.Drawing.Color ParentColor(Control control)
    {
        // Starts from the parent, so the control's own BackColor is ignored; translucent ancestors
        // are skipped.
        for (Control? current = control.Parent; current != null; current = current.Parent)
            if (current.BackColor.A == 255) return current.BackColor;
        return Canvas;
    }

    /// <summary>
    /// The caller owns and must dispose the returned path.
    /// </summary>
    public static GraphicsPath Rounded(System.Drawing.Rectangle rectangle, int radius)
    {
        var path = new GraphicsPath();
        // The diameter is limited to the shorter side: a 100×20 rectangle with radius 16 gets
        // diameter 20, which makes fully round ends.
        int diameter = Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height));
        // A zero or negative radius or size returns an empty path, and filling it draws nothing.
        if (diameter <= 0) return path;
        path.AddArc(rectangle.X, rectangle.Y, diameter, diameter, 180f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Y, diameter, diameter, 270f, 90f);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(rectangle.X, rectangle.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
