/*
 * Display data for one check row, set only at initialization; the action button is visible only
 * when ActionText is non-empty, and Item optionally links the row to a GamingCheck entry.
 */
using System.Windows;
using System.Windows.Media;

namespace OptiControl.Wpf;

public sealed class CheckRowModel
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Glyph { get; init; } = "";
    public Brush Tone { get; init; } = Brushes.Gray;
    public Brush BadgeBackground { get; init; } = Brushes.Transparent;
    public string ActionText { get; init; } = "";
    public Visibility ActionVisibility => ActionText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public GamingCheck.Item? Item { get; init; }
}
