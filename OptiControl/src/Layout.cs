/*
 * Two owner-drawn WinForms controls that paint themselves with UiTheme colours and sizes scaled
 * through UiTheme.Px. NavigationGroupHeader is a flat button with two flags, Expanded and
 * Collapsed. Each flag repaints it and raises StateChanged. When collapsed it paints only a
 * divider line; otherwise it paints a label, a chevron on the right and a hover backdrop.
 * NativeComboBox keeps the native drop-down list but draws every item itself, splitting item text
 * at " · " into a bold label and a muted description. After each native WM_PAINT it draws a
 * rounded border and its own chevron over the square button area.
 */
namespace OptiControl;

using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// A Windows 11 navigation group: a secondary, quiet, chevron-disclosed heading.
/// </summary>
internal sealed class NavigationGroupHeader : Button
{
    /// <summary>
    /// Chevron state, which drives the glyph and the accessible description; it starts true so a
    /// new header paints as open.
    /// </summary>
    private bool expanded = true;
    /// <summary>
    /// Compact mode, independent of expanded: the header shrinks to a divider line and leaves
    /// keyboard navigation.
    /// </summary>
    private bool collapsed;
    /// <summary>
    /// Set by mouse enter and leave; OnPaint reads it to choose the raised backdrop and the
    /// brighter text colour.
    /// </summary>
    private bool hovering;

    public NavigationGroupHeader()
    {
        // UserPaint with double buffering hands all painting to OnPaint. ResizeRedraw repaints on
        // every size change because the text and chevron rectangles are computed from Width and
        // Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        // Mnemonics are off so an ampersand in a group name shows as typed, matching the NoPrefix
        // flags used when drawing.
        UseMnemonic = false;
        // Keeps AccessibleName in step with Text; the call after it covers the text present at
        // construction.
        TextChanged += (_, _) => UpdateAccessibility();
        UpdateAccessibility();
    }

    /// <summary>The font the disclosure chevron glyph is drawn with; the header's own
    /// font when unset.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Font? ChevronFont { get; set; }

    [DefaultValue(true)]
    public bool Expanded
    {
        get => expanded;
        set
        {
            // Equal values return early, so StateChanged fires only on a real change.
            if (expanded == value) { return; }
            expanded = value;
            UpdateAccessibility();
            Invalidate();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [DefaultValue(false)]
    public bool Collapsed
    {
        get => collapsed;
        set
        {
            if (collapsed == value) { return; }
            collapsed = value;
            // Height is 13 logical pixels for the divider and 28 for the full heading, both scaled
            // by Px.
            Height = UiTheme.Px(this, collapsed ? 13 : 28);
            Cursor = collapsed ? Cursors.Default : Cursors.Hand;
            // A collapsed header only draws a line, so it gets no hand cursor and is skipped by
            // Tab.
            TabStop = !collapsed;
            Invalidate();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raised after either Expanded or Collapsed changes, once the field and repaint request are
    /// done, so handlers read the new value.
    /// </summary>
    public event EventHandler? StateChanged;

    private void UpdateAccessibility()
    {
        AccessibleName = Text;
        // The description states the current state and what a press does, so it must be refreshed
        // on every change of expanded.
        AccessibleDescription = expanded ? "Grupa rozwinięta. Naciśnij, aby zwinąć." : "Grupa zwinięta. Naciśnij, aby rozwinąć.";
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovering = true;
        // In compact mode hover changes nothing visible, so no repaint is requested; hovering is
        // still tracked so the right fill shows once Collapsed is cleared.
        if (!Collapsed) { Invalidate(); }
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovering = false;
        if (!Collapsed) { Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        LiquidGlass.ClearParentGlass(graphics, this);

        if (Collapsed)
        {
            // The divider sits at mid-height, inset 10 scaled pixels from each side. For example,
            // a 200-pixel-wide header with Px(10) = 10 draws from x=10 to x=190.
            int lineY = Height / 2;
            int inset = UiTheme.Px(this, 10);
            using Pen pen = new(UiTheme.Border);
            graphics.DrawLine(pen, inset, lineY, Width - inset, lineY);
            return;
        }

        // The hover backdrop and the focus rectangle share this rectangle, which leaves 2 pixels
        // free above and below.
        Rectangle bounds = new(0, 2, Width - 1, Height - 4);
        if (hovering)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using GraphicsPath path = UiTheme.Rounded(bounds, UiTheme.Px(this, 6));
            using SolidBrush background = new(UiTheme.Raised);
            graphics.FillPath(background, path);
        }

        Color textColour = hovering ? UiTheme.Text : ForeColor;
        const TextFormatFlags format = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        int chevronWidth = UiTheme.Px(this, 22);
        // The label starts 12 scaled pixels in and stops where the 22-pixel chevron column begins,
        // so EndEllipsis trims long names before they reach the chevron.
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(UiTheme.Px(this, 12), 0, Width - chevronWidth - UiTheme.Px(this, 12), Height), textColour, format);

        // The glyph switches with expanded and is drawn in textColour, so it brightens on hover
        // together with the label.
        string glyph = expanded ? "\uE70D" : "\uE76C";
        TextFormatFlags center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // The chevron column is shifted 4 scaled pixels in from the right edge.
        TextRenderer.DrawText(graphics, glyph, ChevronFont ?? Font,
            new Rectangle(Width - chevronWidth - UiTheme.Px(this, 4), 0, chevronWidth, Height), textColour, center);

        // ShowFocusCues limits the rectangle to when Windows shows focus cues, such as after
        // keyboard use. Inflating by -2,-1 keeps it inside the backdrop.
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(bounds, -2, -1));
        }
    }
}

/// <summary>
/// A native owner-drawn combo box with rounded rest and open surfaces.
/// </summary>
internal sealed class NativeComboBox : ComboBox
{
    /// <summary>
    /// The native paint message, matched in WndProc so the extra drawing happens after the system
    /// has painted.
    /// </summary>
    private const int WmPaint = 0x000F;

    private bool hovering;

    public NativeComboBox()
    {
        // With DropDownList, the closed control shows the selected item through OnDrawItem with
        // the ComboBoxEdit state instead of a text box.
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        // IntegralHeight off lets DropDownHeight set the list height exactly instead of snapping
        // it to whole rows.
        IntegralHeight = false;
        MaxDropDownItems = 12;
        Cursor = Cursors.Hand;
        BackColor = UiTheme.Panel;
        ForeColor = UiTheme.Text;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Both heights use Px on this control. The list shows 1 to 12 rows plus 4 pixels; for
        // example, 20 items at 30 pixels give 30*12+4 = 364.
        ItemHeight = UiTheme.Px(this, 30);
        DropDownHeight = UiTheme.Px(this, 30) * Math.Clamp(Items.Count, 1, 12) + 4;
    }

    protected override void OnDropDown(EventArgs e)
    {
        // Recomputed on every open, because items can change after the handle was created; it uses
        // ItemHeight, which OnHandleCreated already scaled.
        DropDownHeight = ItemHeight * Math.Clamp(Items.Count, 1, 12) + 4;
        int width = Width;
        using (Graphics graphics = CreateGraphics())
        {
            foreach (object item in Items)
            {
                // Each item's text width plus 48 scaled pixels for the inset, marker and
                // scrollbar; the list is never narrower than the control itself.
                width = Math.Max(width, TextRenderer.MeasureText(graphics, GetItemText(item), Font)
                    .Width + UiTheme.Px(this, 48));
            }
        }
        // Capped at 720 scaled pixels; text that still does not fit is cut with an ellipsis in
        // OnDrawItem.
        DropDownWidth = Math.Min(width, UiTheme.Px(this, 720));
        base.OnDropDown(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hovering = true;
        // Hover changes the fill of the edit area and of the button area, and both paint paths
        // read hovering.
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovering = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        Graphics graphics = e.Graphics;
        bool highContrast = SystemInformation.HighContrast;
        // The edit area never counts as selected, so only list rows get the selection fill and the
        // accent marker.
        bool editControl = e.State.HasFlag(DrawItemState.ComboBoxEdit);
        bool selected = !editControl && e.State.HasFlag(DrawItemState.Selected);
        // High contrast uses only system colours. Otherwise selected rows take Selection, the edit
        // area follows hover, and other rows take Panel.
        using (SolidBrush background = new(highContrast
            ? (selected ? SystemColors.Highlight : SystemColors.Window)
            : selected ? UiTheme.Selection
            : editControl ? (hovering ? UiTheme.Raised : UiTheme.Panel)
            : UiTheme.Panel))
        {
            graphics.FillRectangle(background, e.Bounds);
        }
        if (selected && !highContrast)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using SolidBrush marker = new(UiTheme.Accent);
            // A 3-pixel accent bar on the left edge, inset 6 scaled pixels top and bottom; at unit
            // scale a 30-pixel row gets an 18-pixel bar.
            graphics.FillRectangle(marker, e.Bounds.X, e.Bounds.Y + UiTheme.Px(this, 6),
                UiTheme.Px(this, 3), e.Bounds.Height - UiTheme.Px(this, 12));
        }

        // A negative index means there is no item to draw, such as an empty selection in the edit
        // area; the background above is still painted.
        if (e.Index < 0) { return; }
        string raw = UiText.Translate(GetItemText(Items[e.Index]) ?? "");
        // Text before the first " · " is the label and the rest is the description, with later
        // separators widened. For example, "A · b · c" gives label "A" and description "b  ·  c".
        // A separator at index 0 leaves the whole string as the label.
        int separator = raw.IndexOf(" · ", StringComparison.Ordinal);
        string label = separator > 0 ? raw[..separator] : raw;
        string description = separator > 0 ? raw[(separator + 3)..].Replace(" · ", "  ·  ") : "";
        TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        // The closed edit area uses a smaller left inset than list rows.
        int leftInset = UiTheme.Px(this, editControl ? 6 : 12);
        Rectangle textBounds = new(e.Bounds.X + leftInset, e.Bounds.Y,
            e.Bounds.Width - leftInset - UiTheme.Px(this, 4), e.Bounds.Height);
        Color primary = highContrast ? (selected ? SystemColors.HighlightText : SystemColors.WindowText) : UiTheme.Text;
        Color secondary = highContrast ? primary : UiTheme.Muted;
        using Font semiboldFont = new(Font, FontStyle.Bold);
        // The label is bold only when a description follows it. The bold font is created for each
        // item and disposed when the call ends.
        Font labelFont = description.Length > 0 ? semiboldFont : Font;
        // The label is measured so the description can start right after it, capped at the width
        // available.
        int labelWidth = Math.Min(textBounds.Width,
            TextRenderer.MeasureText(graphics, label, labelFont, textBounds.Size, flags).Width);
        TextRenderer.DrawText(graphics, label, labelFont,
            new Rectangle(textBounds.X, textBounds.Y, labelWidth, textBounds.Height), primary, flags);
        int descriptionX = textBounds.X + labelWidth + UiTheme.Px(this, 6);
        // The description is drawn only when more than 30 pixels remain after the label; this
        // threshold is not scaled.
        if (description.Length > 0 && textBounds.Width - labelWidth > 30)
        {
            TextRenderer.DrawText(graphics, description, Font,
                new Rectangle(descriptionX, textBounds.Y, textBounds.Width - labelWidth - UiTheme.Px(this, 6), textBounds.Height),
                secondary, flags);
        }
    }

    protected override void WndProc(ref Message m)
    {
        // Native painting runs first; the drawing below must come after it, or the native paint
        // would cover it.
        base.WndProc(ref m);
        // After the native WM_PAINT, cover the square drop-down button and draw a
        // rounded border and a chevron over it.
        if (m.Msg != WmPaint || SystemInformation.HighContrast) { return; }

        using Graphics graphics = Graphics.FromHwnd(Handle);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        int radius = UiTheme.Px(this, 7);
        // The button area is taken as the system scrollbar width plus 2 pixels.
        int scrollbarWidth = SystemInformation.VerticalScrollBarWidth + 2;
        Rectangle bounds = new(0, 0, Width - 1, Height - 1);
        using (SolidBrush background = new(hovering ? UiTheme.Raised : UiTheme.Panel))
        {
            // Covers the native drop-down button with the same fill the edit area uses at the
            // current hover state.
            graphics.FillRectangle(background, Width - scrollbarWidth - 1, 1, scrollbarWidth, Height - 2);
        }
        using (Pen parentBackground = new(UiTheme.ParentColor(this), 3))
        {
            // A 3-pixel pen in the parent's colour around the outer edge paints over the native
            // square corners outside the rounded border.
            graphics.DrawRectangle(parentBackground, -1, -1, Width + 1, Height + 1);
        }
        // The border turns to the accent colour while focused or open, and focus also thickens it
        // to 1.5.
        using (GraphicsPath path = UiTheme.Rounded(bounds, radius))
        using (Pen border = new(Focused || DroppedDown ? UiTheme.Accent : UiTheme.Border, Focused ? 1.5F : 1))
        {
            graphics.DrawPath(border, path);
        }

        // The chevron is centred in the button area, 2 pixels left of its middle; size is its
        // half-width.
        float chevronX = Width - scrollbarWidth / 2F - 2;
        float chevronY = Height / 2F;
        float size = UiTheme.Px(this, 4);
        using Pen chevron = new(UiTheme.Muted, Math.Max(1.4F, UiTheme.Px(this, 2) * 0.8F))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // Three points form a downward V: both arms end size/2 above centre and the tip sits
        // size/2 below it.
        graphics.DrawLines(chevron, new[]
        {
            new PointF(chevronX - size, chevronY - size / 2F),
            new PointF(chevronX, chevronY + size / 2F),
            new PointF(chevronX + size, chevronY - size / 2F)
        });
    }
}
