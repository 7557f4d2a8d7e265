using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OptiControl.Wpf;

public sealed partial class OverlayToolsView
{
    private sealed partial class PixelEditor
    {
        /// <summary>
        /// Edits the given sight in place (the caller passes a clone): the bitmap under a canvas
        /// with the centre lines, zoom 10 and an opaque green pen, as the editor's sliders start.
        /// </summary>
        public PixelEditor(CrosshairSight sight)
        {
            this.sight = sight;
            cell = 10;
            Pen = unchecked((int)0xFF00FF00);
            image = new Image { Stretch = Stretch.Fill };
            // Each pattern pixel stays a sharp square at any zoom.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            axes = new Canvas { IsHitTestVisible = false };
            Children.Add(image);
            Children.Add(axes);
            // A transparent background makes the whole grid take the mouse, not only drawn pixels.
            Background = Brushes.Transparent;
            Cursor = Cursors.Cross;
            AutomationProperties.SetName(this, "Edytor wzoru celownika");
            MouseMove += OnMouseMoved;
            MouseDown += OnMousePressed;
            MouseUp += OnMouseReleased;
            Rebuild();
        }
    }
}
