/*
 * Defines three custom-painted WinForms controls for a wizard page: a section header with a tab
 * strip and an optional action button, a profile bar with a "manage" button, and a category label.
 * Each control paints its whole surface in OnPaint, resizes its own Height to a DPI-scaled value
 * from UiTheme.Px, and translates its strings through UiText.Translate at paint time. The hit
 * rectangles (tabRects, actionRect, manageRect) are rebuilt during painting and then read by the
 * mouse handlers and accessibility objects. Until the first paint these rectangles are empty, so
 * clicks hit nothing. In the header, keyboard, mouse and accessibility selection all go through
 * Choose, which raises TabSelected and repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
#pragma warning disable CA1416

namespace OptiControl;

/// <summary>
/// The selection is an index into Tabs. Choose is the single place that changes it and raises
/// TabSelected, whichever input triggered the change.
/// </summary>
internal sealed class WizardSectionHeader : Control
{
    private static readonly Font TitleFont = new(UiTheme.DisplayFamily, 12.2F, FontStyle.Bold);
    private static readonly Font SubFont = new(UiTheme.TextFamily, 8.8F, FontStyle.Regular);
    private static readonly Font TabFont = new(UiTheme.TextFamily, 8.8F, FontStyle.Bold);
    /// <summary>
    /// Tab hit rectangles in client coordinates, filled by OnPaint in Tabs order so that entry i
    /// matches Tabs[i]. Mouse hit testing and the accessible Bounds read them.
    /// </summary>
    private readonly List<Rectangle> tabRects = new();
    private Rectangle actionRect;
    /// <summary>
    /// -1 means no tab is under the pointer. OnPaint uses this value to give a hovered but
    /// unselected tab its lighter background.
    /// </summary>
    private int hoverTab = -1;
    private bool hoverAction;
    /// <summary>
    /// The setter does not validate the value or repaint. A value outside the range of Tabs leaves
    /// no tab drawn as selected. The Left and Right keys still compute a neighbour from it: with 3
    /// tabs and index 5, Left gives (5+3-1)%3 = 1.
    /// </summary>
    public int SelectedTabIndex { get; set; }
    public string[] Tabs { get; set; } = [];
    public string ActionButtonText { get; set; }
    public Action ActionClicked { get; set; }
    /// <summary>
    /// A public field, not a property. It is invoked by Choose after SelectedTabIndex has already
    /// been updated, so handlers see the new value.
    /// </summary>
    public Action<int> TabSelected;
    public string HeaderTitle { get; set; } = "Zakres optymalizacji";
    public string Subtitle { get; set; } = "Wybierz moduły w poszczególnych podsekcjach. Każda zmiana jest bezpieczna i odwracalna.";

    public WizardSectionHeader()
    {
        // UserPaint with double buffering lets OnPaint draw everything without flicker.
        // ResizeRedraw repaints on every size change, which matters because the layout depends on
        // Width.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        // This is only an initial value. The first paint replaces it with the scaled height for
        // the current layout.
        Height = 56;
        Width = 860;
        Margin = new Padding(0, 0, 0, 10);
        BackColor = Color.Transparent;
        TabStop = true;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleName = "Podsekcje modułu";
    }

    // Klawisze strzałek obsługuje sam nagłówek (tak jak zakładki przeglądarki).
    protected override bool IsInputKey(Keys keyData)
    {
        // Returning true keeps these keys from being used for focus navigation, so they reach
        // OnKeyDown.
        return keyData is Keys.Left or Keys.Right or Keys.Home or Keys.End ||
               base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled || Tabs.Length == 0)
            return;
        // Left and Right wrap around the ends. Adding Tabs.Length before subtracting keeps the
        // left operand of % non-negative. With 3 tabs at index 0, Left gives (0+3-1)%3 = 2, and
        // Right from index 2 gives (2+1)%3 = 0.
        var index = e.KeyCode switch
        {
            Keys.Left => (SelectedTabIndex + Tabs.Length - 1) % Tabs.Length,
            Keys.Right => (SelectedTabIndex + 1) % Tabs.Length,
            Keys.Home => 0,
            Keys.End => Tabs.Length - 1,
            _ => -1
        };
        if (index >= 0)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            Choose(index);
            return;
        }
        // Enter and Space re-choose the current tab, so TabSelected fires again even though the
        // selection does not change.
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            e.Handled = true;
            e.SuppressKeyPress = true;
            Choose(SelectedTabIndex);
        }
    }

    private void Choose(int index)
    {
        // Rejects out-of-range indices and ignores input while the control is disabled, so every
        // caller may pass any index.
        if (!Enabled || index < 0 || index >= Tabs.Length)
            return;
        SelectedTabIndex = index;
        TabSelected?.Invoke(index);
        // This check runs after the handler has run, because the control could have been disposed
        // by then. Invalidating or notifying a disposed control is avoided.
        if (!IsDisposed)
        {
            Invalidate();
            AccessibilityNotifyClients(AccessibleEvents.Selection, -1);
        }
    }

    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new HeaderAccessibility(this);
    }

    /// <summary>
    /// Repainting on focus changes shows or hides the focus rectangle that OnPaint draws around the
    /// selected tab.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var newHoverTab = -1;
        // The first rectangle that contains the point wins. The layout places tabs side by side
        // with gaps, so at most one matches.
        for (var i = 0; i < tabRects.Count; i++)
        {
            if (tabRects[i].Contains(e.Location))
            {
                newHoverTab = i;
                break;
            }
        }
        // The action area counts only when there is button text. OnPaint also resets actionRect to
        // Empty on every pass.
        var newHoverAction = !string.IsNullOrEmpty(ActionButtonText) && actionRect.Contains(e.Location);
        // Repaints and changes the cursor only when the hover state changes, not on every mouse
        // move.
        if (newHoverTab != hoverTab || newHoverAction != hoverAction)
        {
            hoverTab = newHoverTab;
            hoverAction = newHoverAction;
            Cursor = (newHoverTab >= 0 || newHoverAction) ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hoverTab != -1 || hoverAction)
        {
            hoverTab = -1;
            hoverAction = false;
            Cursor = Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left || !Enabled)
            return;
        // Takes focus so that arrow-key navigation works right after a click.
        Focus();
        for (var i = 0; i < tabRects.Count; i++)
        {
            if (tabRects[i].Contains(e.Location))
            {
                // Clicking the tab that is already selected does nothing, unlike Enter or Space,
                // which re-raise TabSelected.
                if (SelectedTabIndex != i)
                    Choose(i);
                return;
            }
        }
        if (!string.IsNullOrEmpty(ActionButtonText) && actionRect.Contains(e.Location))
        {
            ActionClicked?.Invoke();
        }
    }

    /// <summary>
    /// Exposes each entry in Tabs as an accessible child. GetChild builds a new TabAccessibility
    /// for each call and returns null for indices outside Tabs.
    /// </summary>
    private sealed class HeaderAccessibility : ControlAccessibleObject
    {
        private readonly WizardSectionHeader owner;
        public HeaderAccessibility(WizardSectionHeader owner) : base(owner) { this.owner = owner; }
        public override int GetChildCount() => owner.Tabs.Length;
        public override AccessibleObject GetChild(int index) =>
            index >= 0 && index < owner.Tabs.Length ? new TabAccessibility(owner, index) : null;
    }

    private sealed class TabAccessibility : AccessibleObject
    {
        private readonly WizardSectionHeader owner;
        private readonly int index;
        public TabAccessibility(WizardSectionHeader owner, int index)
        {
            this.owner = owner;
            this.index = index;
        }
        /// <summary>
        /// Returns the raw Tabs entry, not the UiText.Translate form drawn on screen. The setter
        /// discards its value.
        /// </summary>
        public override string Name { get => owner.Tabs[index]; set { } }
        public override AccessibleRole Role => AccessibleRole.PageTab;
        public override AccessibleStates State =>
            AccessibleStates.Selectable | AccessibleStates.Focusable |
            (index == owner.SelectedTabIndex ? AccessibleStates.Selected : AccessibleStates.None);
        /// <summary>
        /// Uses the rectangle from the last paint, converted to screen coordinates, and is Empty
        /// before that paint has happened.
        /// </summary>
        public override Rectangle Bounds =>
            index < owner.tabRects.Count ? owner.RectangleToScreen(owner.tabRects[index]) : Rectangle.Empty;
        public override AccessibleObject Parent => owner.AccessibilityObject;
        public override string DefaultAction => "Otwórz podsekcję";
        /// <summary>
        /// Goes through Choose, so range and Enabled checks apply just as they do for mouse and
        /// keyboard input.
        /// </summary>
        public override void DoDefaultAction() => owner.Choose(index);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int gx) => UiTheme.Px(this, gx);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        
        // The two-row layout needs both button text and at least one tab. Button text with no tabs
        // still draws the button, but the control keeps the single-row height.
        var hasAction = !string.IsNullOrEmpty(ActionButtonText) && Tabs.Length > 0;

        // The two-row layout puts the button on top and the tab row at 56 logical pixels, which
        // needs 98 in total. The single row fits in 54.
        var needed = P(hasAction ? 98 : 54);

        // Changing Height here causes a resize and, through ResizeRedraw, another paint. On that
        // second pass the heights match, so the assignment is skipped and painting does not loop.
        if (Height != needed)
            Height = needed;

        tabRects.Clear();
        actionRect = Rectangle.Empty;
        // The right edge of the free space for the title and subtitle. It shrinks to the left of
        // the action button and, in the single-row layout, to the left of the tab pill.
        var reservedRight = Width - P(4);

        // Przycisk akcji po prawej
        if (!string.IsNullOrEmpty(ActionButtonText))
        {
            var actionText = "✦ " + UiText.Translate(ActionButtonText);
            var size = TextRenderer.MeasureText(g, actionText, TabFont, new Size(P(250), P(34)), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            var w = size.Width + P(28);
            var h = P(34);
            // The width is the measured text plus 28 logical pixels of padding, 2 pixels from the
            // right edge. At 100% scaling, text 100 pixels wide gives w = 128, Left = Width - 130
            // and reservedRight = Width - 142.
            actionRect = new Rectangle(Width - w - P(2), P(4), w, h);
            reservedRight = actionRect.Left - P(12);

            using (var actionPath = UiTheme.Rounded(actionRect, P(10)))
            using (var actionBrush = new LinearGradientBrush(actionRect, hoverAction ? Color.FromArgb(59, 130, 246) : Color.FromArgb(37, 99, 235), hoverAction ? Color.FromArgb(37, 99, 235) : Color.FromArgb(29, 78, 216), 90F))
            {
                g.FillPath(actionBrush, actionPath);
                using (var p = new Pen(Color.FromArgb(147, 197, 253), 1F))
                    g.DrawPath(p, actionPath);
                TextRenderer.DrawText(g, UiText.Translate(actionText), TabFont, actionRect, Color.White,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            }
        }

        // Zakładki: gdy jest akcja — osobny rząd POD opisem (opis nie jest
        // zasłaniany przez pastylkę); bez akcji — zakładki do prawej, przy tytule.
        if (Tabs.Length > 0)
        {
            var height = P(32);
            var tabsY = hasAction ? P(56) : P(6);
            var widths = new int[Tabs.Length];
            // Starts at 8, which covers 4 pixels of inner padding at each end, and adds each tab's
            // width plus a 4-pixel gap. Two texts 60 and 80 pixels wide give tab widths 84 and 104
            // and a pill width of 8 + 88 + 108 = 204.
            var measured = P(8);
            for (var i = 0; i < Tabs.Length; i++)
            {
                var txt = UiText.Translate(Tabs[i]);
                var size = TextRenderer.MeasureText(g, txt, TabFont, new Size(P(200), height), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                widths[i] = size.Width + P(24);
                measured += widths[i] + P(4);
            }
            // Two-row layout: the pill starts at the left edge. Single row: the pill is aligned
            // right but never starts left of 200 logical pixels, so the title keeps room.
            var tabsX = hasAction ? 0 : Math.Max(P(200), Width - measured - P(2));
            // The pill is 6 pixels taller than a tab, so each tab sits 3 pixels in from the top
            // and bottom.
            var pill = new Rectangle(tabsX, tabsY, measured, height + P(6));
            if (!hasAction)
                reservedRight = Math.Min(reservedRight, pill.Left - P(12));
            using (var pillPath = UiTheme.Rounded(pill, P(11)))
            using (var pillBackground = new SolidBrush(UiTheme.Adapt(Color.FromArgb(232, 238, 246))))
            {
                g.FillPath(pillBackground, pillPath);
                using (var pillBorder = new Pen(UiTheme.Adapt(Color.FromArgb(204, 214, 228)), 1F))
                    g.DrawPath(pillBorder, pillPath);
            }
            // Tab rectangles are laid out with the same widths and gaps that were used to size the
            // pill, so they fill it exactly.
            var x = pill.X + P(4);
            for (var i = 0; i < Tabs.Length; i++)
            {
                var rect = new Rectangle(x, pill.Y + P(3), widths[i], height);
                tabRects.Add(rect);
                var selected = i == SelectedTabIndex;
                // Only the selected or the hovered tab gets a background. Only the selected tab
                // gets a border.
                if (selected || i == hoverTab)
                {
                    using (var path = UiTheme.Rounded(rect, P(8)))
                    using (var brush = new LinearGradientBrush(rect,
                        selected ? UiTheme.Adapt(Color.White) : UiTheme.Adapt(Color.FromArgb(244, 247, 252)), selected ? UiTheme.Adapt(Color.FromArgb(248, 250, 254)) : UiTheme.Adapt(Color.FromArgb(238, 243, 250)), LinearGradientMode.Vertical))
                    {
                        g.FillPath(brush, path);
                        if (selected)
                            using (var p = new Pen(Color.FromArgb(180, 196, 218), 1.1F))
                                g.DrawPath(p, path);
                    }
                }
                TextRenderer.DrawText(g, UiText.Translate(Tabs[i]), TabFont, rect,
                    selected ? UiTheme.Accent : Color.FromArgb(71, 85, 105),
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
                // The focus cue appears only on the selected tab, only while the control has focus
                // and the system asks for focus cues.
                if (selected && Focused && ShowFocusCues)
                    ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(rect, -3, -3));
                x += widths[i] + P(4);
            }
        }

        // Nagłówek i podtytuł po lewej – szeroki margines, żeby tabulatory
        // (i przycisk akcji) na prawej nie nachodziły teksto­wo.
        var pad = Math.Max(P(120), reservedRight);
        // The width is at least 120 logical pixels even when reservedRight is smaller. The end
        // ellipsis cuts off long titles.
        var titleRect = new Rectangle(0, P(2), pad, P(24));
        TextRenderer.DrawText(g, UiText.Translate(HeaderTitle), TitleFont, titleRect, UiTheme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        var subRect = new Rectangle(0, titleRect.Bottom + P(1), pad, P(20));
        TextRenderer.DrawText(g, UiText.Translate(Subtitle), SubFont, subRect, UiTheme.Muted,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Only the "manage" area responds to the mouse. The profile dropdown and the note are drawn but
/// have no hit handling.
/// </summary>
internal sealed class WizardProfileBar : Control
{
    private static readonly Font IconFont = new("Segoe Fluent Icons", 9.5F, FontStyle.Regular);
    private static readonly Font BtnFont = new(UiTheme.TextFamily, 8.8F, FontStyle.Bold);
    private static readonly Font NoteFont = new(UiTheme.TextFamily, 8.6F, FontStyle.Regular);
    /// <summary>
    /// Set in OnPaint and empty until the first paint, so hovering and clicking do nothing before
    /// then.
    /// </summary>
    private Rectangle manageRect;
    private bool hoverManage;

    public Action ManageClicked { get; set; }
    public string ProfileName { get; set; } = "Profil domyślny (Globalny)";
    public string NoteText { get; set; } = "Ustawienia są automatycznie zapisywane w aktywnym profilu gracza.";

    public WizardProfileBar()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        Height = 48;
        Width = 860;
        Margin = new Padding(0, 0, 0, 10);
        BackColor = Color.Transparent;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover changes both the cursor and the button colours, so a repaint follows only when the
        // hover state flips.
        var h = manageRect.Contains(e.Location);
        if (h != hoverManage)
        {
            hoverManage = h;
            Cursor = h ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && manageRect.Contains(e.Location))
        {
            ManageClicked?.Invoke();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        
        // The bar height is fixed at 48 logical pixels and is reapplied on each paint after
        // scaling changes.
        var neededHeight = P(48);

        if (Height != neededHeight)
            Height = neededHeight;

        var body = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = UiTheme.Rounded(body, P(11)))
        using (var brush = new LinearGradientBrush(body, UiTheme.Adapt(Color.FromArgb(246, 249, 253)), UiTheme.Adapt(Color.FromArgb(238, 243, 250)), LinearGradientMode.Vertical))
        {
            g.FillPath(brush, path);
            using (var p = new Pen(UiTheme.Adapt(Color.FromArgb(210, 218, 230)), 1F))
                g.DrawPath(p, path);
        }

        // The dropdown box is 192 logical pixels wide, with an 8-pixel inset at the top and
        // bottom.
        var dropdown = new Rectangle(P(10), P(8), P(192), Height - P(16));
        using (var path = UiTheme.Rounded(dropdown, P(8)))
        using (var brush = new SolidBrush(UiTheme.Adapt(Color.White)))
        {
            g.FillPath(brush, path);
            using (var p = new Pen(Color.FromArgb(196, 208, 224), 1F)) g.DrawPath(p, path);
        }

        // An icon-font glyph drawn in an 18-pixel column. The profile name starts 28 pixels into
        // the box so it clears the icon.
        TextRenderer.DrawText(g, "\uE77B", IconFont, new Rectangle(dropdown.X + P(8), dropdown.Y, P(18), dropdown.Height), UiTheme.Accent,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
        TextRenderer.DrawText(g, UiText.Translate(ProfileName) + " ▾", BtnFont, new Rectangle(dropdown.X + P(28), dropdown.Y, dropdown.Width - P(34), dropdown.Height), UiTheme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        // The "manage" button sits 8 pixels right of the dropdown and is 92 pixels wide. This
        // rectangle is the click target.
        manageRect = new Rectangle(dropdown.Right + P(8), P(8), P(92), Height - P(16));
        using (var path = UiTheme.Rounded(manageRect, P(8)))
        using (var brush = new SolidBrush(hoverManage ? UiTheme.Adapt(Color.FromArgb(232, 240, 254)) : UiTheme.Adapt(Color.White)))
        {
            g.FillPath(brush, path);
            using (var p = new Pen(hoverManage ? UiTheme.Accent : Color.FromArgb(196, 208, 224), 1F)) g.DrawPath(p, path);
        }
        TextRenderer.DrawText(g, UiText.Translate("Zarządzaj"), BtnFont, manageRect, hoverManage ? UiTheme.Accent : UiTheme.Text,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);

        // The note takes the remaining width, ending 10 pixels before the right edge, and is never
        // narrower than 60 pixels. At Width 860 and 100% scaling, the manage button ends at 302,
        // the note starts at 316 and is 534 wide.
        var noteRect = new Rectangle(manageRect.Right + P(14), 0, Math.Max(P(60), Width - manageRect.Right - P(24)), Height);
        TextRenderer.DrawText(g, UiText.Translate(NoteText), NoteFont, noteRect, UiTheme.Muted,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>
/// A display-only label made of an accent bar and a title. It has no input handling.
/// </summary>
internal sealed class WizardCategoryLabel : Control
{
    private static readonly Font CatFont = new(UiTheme.DisplayFamily, 9.0F, FontStyle.Bold);

    public string CategoryTitle { get; set; }

    /// <summary>
    /// The title is stored untranslated. Translation happens on each paint.
    /// </summary>
    public WizardCategoryLabel(string title)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        DoubleBuffered = true;
        CategoryTitle = title;
        Height = 28;
        Width = 860;
        Margin = new Padding(0, 6, 0, 4);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        
        var neededHeight = P(28);

        if (Height != neededHeight)
            Height = neededHeight;

        // Vertical accent bar
        using (var brush = new SolidBrush(UiTheme.Accent))
        {
            // The bar is 3 logical pixels wide at x = 2, with a 7-pixel margin at the top and
            // bottom, which makes it 14 pixels tall at 28.
            g.FillRectangle(brush, P(2), P(7), P(3), neededHeight - P(14));
        }

        // The text starts at 10, clear of the bar, and leaves a 4-pixel right margin.
        var titleRect = new Rectangle(P(10), 0, Width - P(14), Height);
        TextRenderer.DrawText(g, UiText.Translate(CategoryTitle), CatFont, titleRect, UiTheme.AdaptText(Color.FromArgb(51, 65, 85)),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}
#pragma warning restore CA1416
