/*
 * Draws a row of translated tab labels as one rounded track and tracks which tab is selected.
 * Preferred measures each label into a hit rectangle, and those rectangles drive the control's
 * size, hover, clicks and painting. Preferred reruns on every bounds change and layout so the
 * rectangles stay current. Clicks and the Left and Right keys go through Select, which repaints
 * and raises TabSelected only when the index actually changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
namespace OptiControl;

/// <summary>
/// A row of tabs drawn as one segmented control: a rounded track with the
/// selected tab raised with an accent fill.
/// </summary>
internal sealed class SegmentedTabs : Control
{
    private readonly string[] tabs;
    private readonly Font font;

    /// <summary>
    /// The index set in the constructor isn't announced through TabSelected.
    /// </summary>
    public int Selected { get; private set; }
    public event Action<int>? TabSelected;
    /// <summary>
    /// -1 means the pointer is over no tab.
    /// </summary>
    private int hover = -1;
    /// <summary>
    /// One rectangle per tab in tab order, rebuilt by Preferred.
    /// </summary>
    private readonly List<Rectangle> hits = [];

    public SegmentedTabs(string[] tabs, int selected, Font font)
    {
        this.tabs = tabs.Select(UiText.Translate).ToArray();
        Selected = selected;
        this.font = font;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 0, 10);
        TabStop = true;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleName = "Zakładki";
    }

    private int P(int v) => UiTheme.Px(this, v);

    /// <summary>
    /// Tabs are laid left to right from x = 4, each as wide as its text plus 28 and 32 high, with a
    /// 2 gap between them. For example, texts 40 and 60 wide give rectangles at 4 (width 68) and 74
    /// (width 88), so the total size is 166 by 40 where P(v) equals v.
    /// </summary>
    private Size Preferred()
    {
        hits.Clear();
        int x = P(4);
        foreach (string text in tabs)
        {
            int tw = TextRenderer.MeasureText(text, font).Width + P(28);
            hits.Add(new Rectangle(x, P(4), tw, P(32)));
            x += tw + P(2);
        }
        return new Size(x + P(2), P(40));
    }

    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        Size preferred = Preferred();
        // MinimumSize is cleared so it can't force the control larger than the measured size.
        MinimumSize = Size.Empty;
        // The requested width and height are ignored; the control always takes its measured size.
        base.SetBoundsCore(x, y, preferred.Width, preferred.Height, specified);
    }

    public override Size GetPreferredSize(Size proposedSize) => Preferred();

    protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Preferred(); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // FindIndex gives -1 off any tab, which clears the hover, and the control repaints only
        // when the hovered tab changes.
        int was = hits.FindIndex(r => r.Contains(e.Location));
        if (was != hover) { hover = was; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int index = hits.FindIndex(r => r.Contains(e.Location));
        if (index >= 0) Select(index);
        base.OnMouseClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The arrows stop at the first and last tab without wrapping around.
        if (e.KeyCode == Keys.Right && Selected < tabs.Length - 1) Select(Selected + 1);
        else if (e.KeyCode == Keys.Left && Selected > 0) Select(Selected - 1);
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Claiming Left and Right as input keys lets them reach OnKeyDown instead of being used for
    /// focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    private void Select(int index)
    {
        if (index == Selected) return;
        Selected = index;
        Invalidate();
        TabSelected?.Invoke(index);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        LiquidGlass.ClearParentGlass(g, this);

        using (var track = UiTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), P(10)))
        {
            using (var fill = new SolidBrush(high ? SystemColors.Window : Color.FromArgb(220, UiTheme.Panel)))
                g.FillPath(fill, track);
            using (var stroke = new Pen(high ? SystemColors.WindowText : UiTheme.Border))
                g.DrawPath(stroke, track);
        }

        // Only the selected and hovered tabs get a pill, and the selected one also gets a ring.
        for (int i = 0; i < hits.Count; i++)
        {
            var r = hits[i];
            bool selected = i == Selected;
            if (!selected && i != hover) continue;
            using var pill = UiTheme.Rounded(r, P(8));
            using var fill = new SolidBrush(high
                    ? selected ? SystemColors.Highlight : SystemColors.Control
                    : selected ? UiTheme.Adapt(Color.FromArgb(232, 240, 254)) : UiTheme.Raised);
            g.FillPath(fill, pill);
            if (selected) using (var ring = new Pen(high ? SystemColors.HighlightText : UiTheme.Accent, 1.4f))
                g.DrawPath(ring, pill);
        }
        // The unsigned comparison rejects negative and too-large indexes in one test, so the focus
        // rectangle is drawn only for a valid selection while the control has focus.
        if ((uint)Selected < (uint)hits.Count && Focused)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(hits[Selected], -3, -3));
        // Labels are drawn in a second pass so they sit on top of the pills.
        for (int i = 0; i < hits.Count; i++)
        {
            TextRenderer.DrawText(g, tabs[i], font, hits[i],
                high ? i == Selected ? SystemColors.HighlightText : SystemColors.WindowText
                     : i == Selected ? UiTheme.Accent : UiTheme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }
}
