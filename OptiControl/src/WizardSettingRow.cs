/*
 * Draws one option row of a wizard profile and keeps its height fitted to the wrapped text. The
 * constructor stores the translated texts and sets the paint, focus and accessibility styles.
 * OnSizeChanged measures the same title, description and badge layout that OnPaint draws, so the
 * row grows with its text. Mouse clicks, Space and Enter, and the accessible default action all go
 * through Toggle, which flips IsChecked, repaints, notifies accessibility clients and then calls
 * Toggled. The hovered flag and the focus state only change how the row is painted.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

/// <summary>
/// One selectable option of a wizard profile: glyph, title, description and a switch drawn at the
/// right. The switch is the user's choice for the profile, not a Windows state. Click, Space,
/// Enter or the accessible default action flip it and call Toggled with the new value.
/// </summary>
internal sealed class WizardSettingRow : Control
{
    /// <summary>
    /// Static fonts shared by every row, so each instance does not create its own.
    /// </summary>
    private static readonly Font GlyphFont = new("Segoe Fluent Icons", 13F, FontStyle.Regular);
    private static readonly Font TitleFont = new(UiTheme.TextFamily, 9.8F, FontStyle.Bold);
    private static readonly Font TextFont = new(UiTheme.TextFamily, 8.8F, FontStyle.Regular);
    private static readonly Font BadgeFont = new(UiTheme.TextFamily, 7.6F, FontStyle.Bold);
    /// <summary>
    /// The same flags are used for measuring and for drawing, so measured heights match the drawn
    /// text; WordBreak wraps at TextWidth and NoPrefix keeps an ampersand as a literal character.
    /// </summary>
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
    private readonly string glyph, description;
    private readonly bool recommended, advanced;
    private bool hovered;

    /// <summary>The option's title as shown (translated).</summary>
    public string SettingTitle { get; }
    /// <summary>Set from code without calling Toggled (e.g. to undo a refused choice).</summary>
    public bool IsChecked { get; set; }
    /// <summary>Called with the new value after the user flipped the switch.</summary>
    public Action<bool>? Toggled { get; set; }

    public WizardSettingRow(string glyph, string title, string description, bool isChecked, bool recommended = false, bool advanced = false)
    {
        this.glyph = glyph;
        SettingTitle = UiText.Translate(title);
        this.description = UiText.Translate(description);
        IsChecked = isChecked;
        this.recommended = recommended;
        this.advanced = advanced;
        // User painting is double-buffered and the background is transparent so the parent's glass
        // shows through; Selectable lets the row take focus for keyboard toggling.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        // With standard double-click off, a quick second click is reported as another click and
        // flips the switch again instead of becoming a double click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        BackColor = Color.Transparent;
        TabStop = true;
        Cursor = Cursors.Hand;
        // These sizes are only a starting point: setting them runs OnSizeChanged, which measures
        // title, description and badges, so those fields must already be assigned above.
        Width = 860;
        Height = 64;
        Margin = new Padding(0, 0, 0, 8);
        AccessibleRole = AccessibleRole.CheckButton;
        AccessibleName = SettingTitle;
        AccessibleDescription = this.description;
    }

    /// <summary>
    /// Every layout distance goes through P so it scales with the control through UiTheme.Px.
    /// </summary>
    private int P(int v) => UiTheme.Px(this, v);
    /// <summary>
    /// A 44 by 22 switch sits 16 from the right edge, vertically centred; at a height of 64 its top
    /// is (64 - 22) / 2 = 21 before scaling.
    /// </summary>
    private Rectangle SwitchRect => new(Width - P(16) - P(44), (Height - P(22)) / 2, P(44), P(22));
    /// <summary>
    /// With a glyph, the text starts at 54, past the glyph column drawn from 14 to 42; without one
    /// it starts at 18.
    /// </summary>
    private int TextLeft => glyph.Length > 0 ? P(54) : P(18);
    /// <summary>
    /// The text ends 14 before the switch but is never narrower than 80; at a width of 860 with a
    /// glyph, the switch starts at 800, so the text is 800 - 14 - 54 = 732 wide.
    /// </summary>
    private int TextWidth => Math.Max(P(80), SwitchRect.Left - P(14) - TextLeft);
    /// <summary>
    /// The recommended badge comes before the advanced one, absent flags are dropped, and the
    /// result is empty when neither flag is set.
    /// </summary>
    private string[] Badges => [.. new[] { recommended ? "Zalecane" : null, advanced ? "Zaawansowane" : null }.OfType<string>().Select(UiText.Translate)];

    /// <summary>The user's flip: ignored while disabled.</summary>
    internal void Toggle()
    {
        // Click, keys and the accessible action all route here, so a disabled row ignores all
        // three.
        if (!Enabled) return;
        IsChecked = !IsChecked;
        Invalidate();
        // Screen readers are told that the checked state changed, but only once a window handle
        // exists.
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        // Toggled runs last, so the handler sees the new IsChecked and can set it back through the
        // property without Toggled being called again.
        Toggled?.Invoke(IsChecked);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // The description wraps to the width, so the height follows it: 12 top, title, 2 gap,
        // description, 12 bottom, at least 60.
        int text = TextRenderer.MeasureText(SettingTitle, TitleFont, new Size(TextWidth, 0), Wrap).Height
                   + (description.Length > 0 ? P(2) + TextRenderer.MeasureText(description, TextFont, new Size(TextWidth, 0), Wrap).Height : 0);
        // Example: a title 18 high and a description 30 high give 12 + 18 + 2 + 30 + 12 = 74, or
        // 94 with a badge row; anything under 60 is raised to 60.
        int height = Math.Max(P(60), P(12) + text + P(12) + (Badges.Length > 0 ? P(20) : 0));
        // Setting Height raises OnSizeChanged again; the next pass computes the same value and
        // stops here, which ends the recursion.
        if (Height != height) Height = height;
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        // The row takes focus before toggling, so the focus cue and keyboard input follow the
        // clicked row.
        Focus();
        Toggle();
    }

    /// <summary>
    /// Declaring Space and Enter as input keys makes them reach OnKeyDown instead of being taken by
    /// the form's own key handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Space or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Space or Keys.Enter)
        {
            e.Handled = true;
            // Suppressing the KeyPress keeps a single key from producing any further character
            // handling after the toggle.
            e.SuppressKeyPress = true;
            Toggle();
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The parent's glass is painted first, so the rounded corners outside the body show the
        // parent.
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // In high contrast, system colours replace every themed colour, the gradient becomes flat
        // and the border becomes plain window text.
        bool high = SystemInformation.HighContrast;
        var body = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = UiTheme.Rounded(body, P(12)))
        {
            // Hover lightens the top of the gradient only while the row is enabled.
            var top = hovered && Enabled ? UiTheme.Adapt(Color.FromArgb(246, 249, 253)) : UiTheme.Adapt(Color.FromArgb(250, 251, 253));
            using (var brush = new LinearGradientBrush(body, high ? SystemColors.Window : Color.FromArgb(235, top),
                       high ? SystemColors.Window : Color.FromArgb(235, UiTheme.Adapt(Color.FromArgb(241, 245, 250))), LinearGradientMode.Vertical))
                g.FillPath(brush, path);
            // An accent border marks a checked row only while it is enabled; a disabled checked
            // row gets the plain border.
            using var border = new Pen(high ? SystemColors.WindowText : IsChecked && Enabled ? Color.FromArgb(140, UiTheme.Accent) : UiTheme.Border);
            g.DrawPath(border, path);
        }
        var text = high ? SystemColors.WindowText : Enabled ? UiTheme.Text : UiTheme.Muted;
        var muted = high ? SystemColors.WindowText : UiTheme.Muted;
        if (glyph.Length > 0)
            TextRenderer.DrawText(g, glyph, GlyphFont, new Rectangle(P(14), 0, P(28), Height), IsChecked && Enabled ? UiTheme.Accent : muted,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        // The layout follows OnSizeChanged: 12 at the top, then the title, a gap of 2, the
        // description, and badges below it.
        int y = P(12);
        int titleHeight = TextRenderer.MeasureText(g, SettingTitle, TitleFont, new Size(TextWidth, 0), Wrap).Height;
        TextRenderer.DrawText(g, SettingTitle, TitleFont, new Rectangle(TextLeft, y, TextWidth, titleHeight), text, Wrap);
        y += titleHeight + P(2);
        if (description.Length > 0)
        {
            int height = TextRenderer.MeasureText(g, description, TextFont, new Size(TextWidth, 0), Wrap).Height;
            TextRenderer.DrawText(g, description, TextFont, new Rectangle(TextLeft, y, TextWidth, height), muted, Wrap);
            y += height;
        }
        int x = TextLeft;
        foreach (var badge in Badges)
        {
            var size = TextRenderer.MeasureText(g, badge, BadgeFont);
            // Each pill is the text width plus 10, 16 high and 4 below the text, and the next pill
            // starts 6 to the right.
            var pill = new Rectangle(x, y + P(4), size.Width + P(10), P(16));
            using (var path = UiTheme.Rounded(pill, P(8)))
            using (var brush = new SolidBrush(Color.FromArgb(36, badge == UiText.Translate("Zalecane") ? UiTheme.Good : UiTheme.Amber)))
                g.FillPath(brush, path);
            TextRenderer.DrawText(g, badge, BadgeFont, pill, high ? SystemColors.WindowText : badge == UiText.Translate("Zalecane") ? UiTheme.Good : UiTheme.Amber,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            x = pill.Right + P(6);
        }

        // The switch shows only IsChecked, passed as 1 or 0, together with the enabled and hover
        // states.
        FluentToggleSwitch.PaintSwitch(g, this, SwitchRect, IsChecked ? 1 : 0, Enabled, hovered);
        // The focus rectangle, inset by 3, appears only while focus cues are shown, for example
        // after keyboard navigation.
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(body, -3, -3));
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new RowAccessibility(this);

    /// <summary>
    /// Reports the row as a check button and reads its name and state from the owner each time they
    /// are asked for.
    /// </summary>
    private sealed class RowAccessibility(WizardSettingRow owner) : ControlAccessibleObject(owner)
    {
        /// <summary>
        /// The name falls back to SettingTitle when AccessibleName is null; setting it writes
        /// through to the control.
        /// </summary>
        public override string Name { get => owner.AccessibleName ?? owner.SettingTitle; set => owner.AccessibleName = value; }
        public override AccessibleRole Role => AccessibleRole.CheckButton;
        public override AccessibleStates State
        {
            get
            {
                // A row is always focusable; the checked, focused and unavailable states are added
                // from the owner's current values.
                var state = AccessibleStates.Focusable;
                if (owner.IsChecked) state |= AccessibleStates.Checked;
                if (owner.Focused) state |= AccessibleStates.Focused;
                if (!owner.Enabled) state |= AccessibleStates.Unavailable;
                return state;
            }
        }
        /// <summary>
        /// The action text switches with IsChecked, so it names what the next toggle will do.
        /// </summary>
        public override string DefaultAction => owner.IsChecked ? "Usuń z profilu" : "Dodaj do profilu";
        /// <summary>Same path as the keyboard, so a disabled row ignores it.</summary>
        public override void DoDefaultAction() => owner.Toggle();
    }
}
