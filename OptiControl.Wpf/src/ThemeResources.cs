/*
 * Sets the application's light or dark palette. It sets ThemeMode, stores brushes built from the
 * current accent and theme colours under fixed Opti* resource keys, and merges OptiStyles.xaml the
 * first time it runs. Calling it again overwrites the same keys and does not add the styles again.
 * Every brush is frozen before it is stored.
 */
using System;
using System.Windows;
using System.Windows.Media;

// Paleta jasna/ciemna + akcent.

namespace OptiControl.Wpf;

internal static class ThemeResources
{
    public static void Apply(Application app, bool dark)
    {
        // Turns an opacity from 0 to 1 into a byte with rounding, for example 0.22 × 255 = 56.1
        // becomes 56.
        Color Alpha(Color c, double alpha) => Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B);

        app.ThemeMode = dark ? ThemeMode.Dark : ThemeMode.Light;
        var resources = app.Resources;
        var accent = Wpf(AppTheme.Accent);
        // The gradient's second colour is one fixed colour when the accent id is "violet" and a
        // different fixed colour otherwise.
        var accentB = AppTheme.AccentId == "violet" ? Color.FromRgb(236, 72, 153) : Color.FromRgb(139, 92, 246);
        resources["OptiAccentColor"] = accent;
        resources["OptiAccent"] = Freeze(new SolidColorBrush(accent));
        // The gradient runs diagonally from the accent at the top-left to accentB at the
        // bottom-right.
        resources["OptiAccentGradient"] = Freeze(new LinearGradientBrush(accent, accentB, new Point(0, 0), new Point(1, 1)));
        // Dark mode uses stronger selection tints, 0.22 and 0.45 opacity against 0.12 and 0.35 in
        // light mode.
        resources["OptiSelection"] = Freeze(new SolidColorBrush(Alpha(accent, dark ? 0.22 : 0.12)));
        resources["OptiSelectionBorder"] = Freeze(new SolidColorBrush(Alpha(accent, dark ? 0.45 : 0.35)));
        if (dark)
        {
            resources["OptiBackdrop"] = Freeze(new SolidColorBrush(Color.FromRgb(10, 14, 22)));
            resources["OptiGlow1"] = Glow(Color.FromRgb(37, 99, 235), 0.30);
            resources["OptiGlow2"] = Glow(Color.FromRgb(124, 58, 237), 0.26);
            resources["OptiGlow3"] = Glow(Color.FromRgb(6, 182, 212), 0.18);
            resources["OptiCardBackground"] = Freeze(new SolidColorBrush(Color.FromArgb(205, 22, 30, 44)));
            // An angle of 90 makes this a top-to-bottom gradient.
            resources["OptiCardBorder"] = Freeze(new LinearGradientBrush(Color.FromArgb(46, 255, 255, 255), Color.FromArgb(10, 255, 255, 255), 90));
            resources["OptiRowBackground"] = Freeze(new SolidColorBrush(Color.FromArgb(14, 255, 255, 255)));
            resources["OptiRowBorder"] = Freeze(new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)));
            resources["OptiSidebar"] = Freeze(new SolidColorBrush(Color.FromArgb(150, 16, 22, 33)));
            resources["OptiText"] = Freeze(new SolidColorBrush(Color.FromRgb(232, 237, 245)));
            resources["OptiMuted"] = Freeze(new SolidColorBrush(Color.FromRgb(150, 163, 184)));
            // This resource is a plain double, not a brush.
            resources["OptiShadowOpacity"] = 0.35;
        }
        else
        {
            resources["OptiBackdrop"] = Freeze(new SolidColorBrush(Color.FromRgb(238, 242, 246)));
            resources["OptiGlow1"] = Glow(Color.FromRgb(59, 130, 246), 0.34);
            resources["OptiGlow2"] = Glow(Color.FromRgb(139, 92, 246), 0.28);
            resources["OptiGlow3"] = Glow(Color.FromRgb(6, 182, 212), 0.20);
            resources["OptiCardBackground"] = Freeze(new SolidColorBrush(Color.FromArgb(214, 255, 255, 255)));
            resources["OptiCardBorder"] = Freeze(new LinearGradientBrush(Color.FromArgb(255, 255, 255, 255), Color.FromRgb(214, 222, 233), 90));
            resources["OptiRowBackground"] = Freeze(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)));
            resources["OptiRowBorder"] = Freeze(new SolidColorBrush(Color.FromRgb(222, 228, 238)));
            resources["OptiSidebar"] = Freeze(new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)));
            resources["OptiText"] = Freeze(new SolidColorBrush(Color.FromRgb(17, 24, 39)));
            resources["OptiMuted"] = Freeze(new SolidColorBrush(Color.FromRgb(91, 104, 124)));
            resources["OptiShadowOpacity"] = 0.1;
        }
        // The check keeps repeated Apply calls from merging the style dictionary more than once.
        if (!HasStyles(app))
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/OptiControl;component/src/Wpf/OptiStyles.xaml", UriKind.Relative) });
    }

    private static bool HasStyles(Application app)
    {
        foreach (ResourceDictionary d in app.Resources.MergedDictionaries)
            if (d.Source?.OriginalString.EndsWith("OptiStyles.xaml", StringComparison.OrdinalIgnoreCase) == true) return true;
        return false;
    }

    /// <summary>
    /// Copies only RGB, so the alpha of the System.Drawing colour is dropped.
    /// </summary>
    private static Color Wpf(System.Drawing.Color c) => Color.FromRgb(c.R, c.G, c.B);

    /// <summary>
    /// Freezing makes the brush read-only and usable across threads. The same instance is returned
    /// so the call can sit inline.
    /// </summary>
    private static T Freeze<T>(T brush) where T : Freezable { brush.Freeze(); return brush; }

    /// <summary>
    /// A radial gradient that fades from the colour to full transparency. Here alpha is truncated,
    /// not rounded, so 0.18 × 255 = 45.9 gives 45, where Alpha would give 46.
    /// </summary>
    private static Brush Glow(Color c, double alpha) => Freeze(new RadialGradientBrush(
        Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B)));
}
