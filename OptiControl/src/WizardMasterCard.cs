using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

/// <summary>
/// Head card of a wizard module: title, readiness badge, description, feature pills and a
/// counter line, with two switches: the profile itself (master) and autostart at logon. Each
/// switch is one accessible child; Left/Right pick a switch, Space/Enter flip it. Turning the
/// profile on is refused while CanStart is false (StartBlocked explains why), turning it off is
/// always possible; autostart can only be turned on while CanEnableAutostart.
/// </summary>
internal sealed class WizardMasterCard : Control
{
    /// <summary>
    /// Static fonts are shared by every card and are never disposed with one.
    /// </summary>
    private static readonly Font TitleFont = new(UiTheme.DisplayFamily, 12.2F, FontStyle.Bold);
    private static readonly Font TextFont = new(UiTheme.TextFamily, 8.8F, FontStyle.Regular);
    private static readonly Font SmallFont = new(UiTheme.TextFamily, 8.2F, FontStyle.Regular);
    private static readonly Font PillFont = new(UiTheme.TextFamily, 8.2F, FontStyle.Bold);
    private static readonly Font CounterFont = new(UiTheme.NumberFamily, 7.8F, FontStyle.Bold);
    private static readonly Font GlyphFont = new("Segoe Fluent Icons", 9F, FontStyle.Regular);
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
    private const TextFormatFlags Line = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
    /// <summary>
    /// Index 0 is the profile switch and index 1 is autostart. These rectangles are filled in
    /// OnPaint, so they stay empty until the first paint. Hit tests and accessible Bounds read
    /// them.
    /// </summary>
    private readonly Rectangle[] parts = new Rectangle[2];
    /// <summary>
    /// Each flag blocks a second flip of its switch while that switch's callback is still running.
    /// </summary>
    private readonly bool[] pending = new bool[2];
    private int focusedPart;
    /// <summary>
    /// -1 means the pointer is over neither switch.
    /// </summary>
    private int hoverPart = -1;

    public string HeaderTitle { get; set; } = "";
    public string Description { get; set; } = "";
    public string AutostartSubtitle { get; set; } = "";
    /// <summary>Counter line, e.g. "WYBRANO 2 · HISTORIA 0 · ODZYSKAJ 0".</summary>
    public string TelemetryBadge { get; set; } = "";
    /// <summary>Readiness badge such as "WYBIERZ", "PODGLĄD" or "ODZYSKAJ"; kept as given and translated when drawn.</summary>
    public string StatusText { get; set; } = "";
    public (string Glyph, string Text)[] FeaturePills { get; set; } = [];
    public bool MasterEnabled { get; set; }
    public bool AutostartEnabled { get; set; }
    public bool CanStart { get; set; } = true;
    public bool CanEnableAutostart { get; set; } = true;
    /// <summary>Called with the requested state after the user flipped the profile switch.</summary>
    public Func<bool, Task>? MasterToggled { get; set; }
    /// <summary>Called with the requested state after the user flipped the autostart switch.</summary>
    public Func<bool, Task>? AutostartToggled { get; set; }
    /// <summary>Called instead of MasterToggled when the profile cannot be turned on yet.</summary>
    public Action? StartBlocked { get; set; }

    public WizardMasterCard()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        SetStyle(ControlStyles.StandardDoubleClick, false);
        BackColor = Color.Transparent;
        // TabStop together with the Selectable style lets the card take keyboard focus.
        TabStop = true;
        Width = 860;
        Height = 180;
        Margin = new Padding(0, 0, 0, 12);
        AccessibleRole = AccessibleRole.Grouping;
    }

    /// <summary>
    /// Every layout number goes through P, so the layout follows UiTheme.Px scaling.
    /// </summary>
    private int P(int v) => UiTheme.Px(this, v);
    /// <summary>Below this width the switches go under the text instead of beside it.</summary>
    private bool Narrow => Width < P(620);
    private int SwitchColumn => P(250);
    /// <summary>
    /// If P returns its input, an 860-wide card gives 860 − 40 − 250 − 20 = 550 for the text. The
    /// floor of 120 keeps very narrow cards measurable.
    /// </summary>
    private int TextWidth => Math.Max(P(120), Narrow ? Width - P(40) : Width - P(40) - SwitchColumn - P(20));

    /// <summary>Whether the switch can act: the profile can always be turned off, autostart always be turned off.</summary>
    private bool Available(int part) => Enabled && (part == 0 ? MasterEnabled || CanStart : AutostartEnabled || CanEnableAutostart);
    private bool IsOn(int part) => part == 0 ? MasterEnabled : AutostartEnabled;
    private string PartName(int part) => part == 0
        ? UiText.Translate("Profil") + (HeaderTitle.Length > 0 ? ": " + UiText.Translate(HeaderTitle) : "")
        : UiText.Translate("Autostart z systemem");

    /// <summary>The user's flip of one switch.</summary>
    internal async void TogglePart(int part)
    {
        // A flip that is still waiting on its callback ignores further flips of the same switch.
        if (!Enabled || pending[part]) return;
        bool next = !IsOn(part);
        // StartBlocked is raised only for turning the profile on. Turning it off always goes
        // through.
        if (part == 0 && next && !CanStart) { StartBlocked?.Invoke(); return; }
        // A blocked autostart flip is ignored with no callback.
        if (part == 1 && next && !CanEnableAutostart) return;
        var callback = part == 0 ? MasterToggled : AutostartToggled;
        // The switch shows the new state before the callback runs and goes back only if the
        // callback throws. With no callback, the new state simply stays.
        SetPart(part, next);
        if (callback is null) return;
        pending[part] = true;
        try { await callback(next); }
        catch (Exception error)
        {
            // The switch goes back, so it never shows a state that was not saved.
            SetPart(part, !next);
            NativeDialog.Show(FindForm(), error.Message, HeaderTitle.Length > 0 ? UiText.Translate(HeaderTitle) : "OptiControl");
        }
        finally
        {
            pending[part] = false;
            // The card can be disposed while the callback is awaited.
            if (!IsDisposed) Invalidate();
        }
    }

    private void SetPart(int part, bool value)
    {
        if (part == 0) MasterEnabled = value; else AutostartEnabled = value;
        Invalidate();
        // The child id is the part index, matching the GetChild indices.
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, part);
    }

    private void FocusPart(int part)
    {
        focusedPart = part;
        Invalidate();
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.Focus, part);
    }

    /// <summary>
    /// Arrows, Space and Enter are claimed as input keys so that OnKeyDown receives them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Space or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Left or Keys.Up: FocusPart(0); break;
            case Keys.Right or Keys.Down: FocusPart(1); break;
            case Keys.Space or Keys.Enter: TogglePart(focusedPart); break;
            default: return;
        }
        // Handled keys are suppressed, so no KeyPress follows them.
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        for (int part = 0; part < parts.Length; part++)
        {
            if (!parts[part].Contains(e.Location)) continue;
            // Focus is taken before FocusPart, so both the focus cue and the accessibility focus
            // land on the clicked switch.
            Focus();
            FocusPart(part);
            TogglePart(part);
            return;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Before the first paint both rectangles are empty, so nothing counts as hovered.
        int hover = parts[0].Contains(e.Location) ? 0 : parts[1].Contains(e.Location) ? 1 : -1;
        if (hover == hoverPart) return;
        hoverPart = hover;
        // The hand cursor appears only over a switch that can act.
        Cursor = hover >= 0 && Available(hover) ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverPart = -1; Cursor = Cursors.Default; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    /// <summary>
    /// Empty text measures as 0. The translated text is measured, because that is what gets drawn.
    /// </summary>
    private int Measure(string text, Font font, int width) =>
        text.Length == 0 ? 0 : TextRenderer.MeasureText(UiText.Translate(text), font, new Size(width, 0), Wrap).Height;

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        FitHeight();
    }

    private void FitHeight()
    {
        // Height follows the wrapped description: 18 top, title 30, description, pills 30,
        // counter 22, 18 bottom; in the narrow layout the two switch rows (2 × 68) come under it.
        int text = P(18) + P(30) + Measure(Description, TextFont, TextWidth) + (FeaturePills.Length > 0 ? P(34) : 0)
                   + (TelemetryBadge.Length > 0 ? P(22) : 0) + P(18);
        // The wide layout never goes below P(18 + 136 + 18) = P(172), the height of the two switch
        // rows. The narrow layout adds P(144) below the text.
        int height = Narrow ? text + P(2 * 68 + 8) : Math.Max(text, P(18 + 2 * 68 + 18));
        // Setting Height raises OnSizeChanged and runs this again. The equality check ends that
        // second pass.
        if (Height != height) Height = height;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Texts and pills may have changed since the last layout; the height follows them. Not
        // through OnSizeChanged, which drops the double buffer this paint draws into (Mono).
        FitHeight();
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // High contrast replaces the theme colours with system colours throughout.
        bool high = SystemInformation.HighContrast;
        var textColor = high ? SystemColors.WindowText : UiTheme.Text;
        var muted = high ? SystemColors.WindowText : UiTheme.Muted;
        LiquidGlass.PaintGlassSurface(g, new Rectangle(0, 0, Width - 1, Height - 1), P(16), false, false, 1f);

        int x = P(20), y = P(18);
        var title = UiText.Translate(HeaderTitle);
        // The title is capped at 110 below the text width to leave room for the status pill beside
        // it.
        int titleWidth = Math.Min(TextWidth - P(110), TextRenderer.MeasureText(g, title, TitleFont).Width);
        TextRenderer.DrawText(g, title, TitleFont, new Rectangle(x, y, Math.Max(P(40), titleWidth), P(28)), textColor, Line);
        if (StatusText.Length > 0)
        {
            var status = UiText.Translate(StatusText);
            var size = TextRenderer.MeasureText(g, status, PillFont);
            var pill = new Rectangle(x + Math.Max(P(40), titleWidth) + P(10), y + P(4), size.Width + P(14), P(20));
            // The amber statuses are matched on the untranslated StatusText, so these words must
            // stay in the source language.
            var tone = StatusText is "ODZYSKAJ" or "UZUPEŁNIJ" or "BRAK DANYCH" ? UiTheme.Amber : MasterEnabled ? UiTheme.Good : UiTheme.Accent;
            using (var path = UiTheme.Rounded(pill, P(10)))
            using (var brush = new SolidBrush(Color.FromArgb(high ? 0 : 40, tone)))
            using (var pen = new Pen(high ? SystemColors.WindowText : tone))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, status, PillFont, pill, high ? SystemColors.WindowText : tone, Line | TextFormatFlags.HorizontalCenter);
        }
        y += P(30);
        int descriptionHeight = Measure(Description, TextFont, TextWidth);
        TextRenderer.DrawText(g, UiText.Translate(Description), TextFont, new Rectangle(x, y, TextWidth, descriptionHeight), muted, Wrap);
        y += descriptionHeight;
        if (FeaturePills.Length > 0)
        {
            int px = x;
            y += P(8);
            foreach (var (glyph, text) in FeaturePills)
            {
                var label = UiText.Translate(text);
                // A pill with a glyph gets 38 of padding: an 8 inset, an 18 glyph box, and spacing
                // before the label. A pill without one gets 18.
                int width = TextRenderer.MeasureText(g, label, PillFont).Width + P(glyph.Length > 0 ? 38 : 18);
                // Pills that would run past the text column are left out rather than clipped.
                if (px + width > x + TextWidth) break;
                var pill = new Rectangle(px, y, width, P(24));
                using (var path = UiTheme.Rounded(pill, P(12)))
                using (var brush = new SolidBrush(high ? SystemColors.Window : UiTheme.Adapt(Color.FromArgb(236, 242, 250))))
                using (var pen = new Pen(high ? SystemColors.WindowText : UiTheme.Border))
                {
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                if (glyph.Length > 0)
                    TextRenderer.DrawText(g, glyph, GlyphFont, new Rectangle(pill.X + P(8), pill.Y, P(18), pill.Height), UiTheme.Accent, Line | TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, label, PillFont, new Rectangle(pill.X + P(glyph.Length > 0 ? 28 : 9), pill.Y, pill.Width - P(glyph.Length > 0 ? 32 : 14), pill.Height), textColor, Line);
                px = pill.Right + P(8);
            }
            // The pill row advances 8 + 26 = 34, matching the 34 FitHeight reserves. The counter
            // below uses 6 + 16 = 22.
            y += P(26);
        }
        if (TelemetryBadge.Length > 0)
        {
            y += P(6);
            TextRenderer.DrawText(g, UiText.Translate(TelemetryBadge), CounterFont, new Rectangle(x, y, TextWidth, P(16)), muted, Line);
            y += P(16);
        }

        // The switch rows: beside the text on the right, or under it when narrow.
        int columnX = Narrow ? x : Width - P(20) - SwitchColumn;
        int columnWidth = Narrow ? Width - P(40) : SwitchColumn;
        // In the wide layout the rows start at the card's top margin, not below the text.
        int rowY = Narrow ? y + P(8) : P(18);
        for (int part = 0; part < 2; part++)
        {
            // Rows are 62 high and start 68 apart, leaving a gap of 6. The stored rectangles drive
            // clicks, hover and accessible bounds.
            parts[part] = new Rectangle(columnX, rowY + part * P(68), columnWidth, P(62));
            PaintPart(g, part, parts[part], textColor, muted, high);
        }
    }

    private void PaintPart(Graphics g, int part, Rectangle area, Color textColor, Color muted, bool high)
    {
        // A switch whose callback is still pending is drawn as unavailable.
        bool available = Available(part) && !pending[part];
        using (var path = UiTheme.Rounded(area, P(12)))
        {
            var fill = high ? SystemColors.Window : Color.FromArgb(hoverPart == part && available ? 70 : 40, UiTheme.Adapt(Color.White));
            using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            using var pen = new Pen(high ? SystemColors.WindowText : IsOn(part) && Enabled ? Color.FromArgb(150, UiTheme.Accent) : UiTheme.Border);
            g.DrawPath(pen, path);
        }
        // The track is 44 × 22, inset 12 from the row's right edge and centred vertically.
        var track = new Rectangle(area.Right - P(12) - P(44), area.Y + (area.Height - P(22)) / 2, P(44), P(22));
        FluentToggleSwitch.PaintSwitch(g, this, track, IsOn(part) ? 1 : 0, available, hoverPart == part);
        int textWidth = Math.Max(P(40), track.Left - P(10) - (area.X + P(12)));
        string caption = part == 0
            ? UiText.Translate(MasterEnabled ? "Profil włączony" : "Profil wyłączony")
            : UiText.Translate("Autostart z systemem");
        string note = part == 0 ? UiText.Translate(StatusText) : UiText.Translate(AutostartSubtitle);
        TextRenderer.DrawText(g, caption, PillFont, new Rectangle(area.X + P(12), area.Y + P(8), textWidth, P(18)), available ? textColor : muted, Line);
        // Up to two lines, so the autostart explanation stays readable next to its switch.
        TextRenderer.DrawText(g, note, SmallFont, new Rectangle(area.X + P(12), area.Y + P(27), textWidth, P(30)), muted,
            TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl);
        if (Focused && ShowFocusCues && focusedPart == part)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(area, -3, -3));
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new CardAccessibility(this);

    private sealed class CardAccessibility(WizardMasterCard owner) : ControlAccessibleObject(owner)
    {
        public override AccessibleRole Role => AccessibleRole.Grouping;
        /// <summary>
        /// Without an AccessibleName, the translated header title names the group.
        /// </summary>
        public override string Name { get => owner.AccessibleName ?? UiText.Translate(owner.HeaderTitle); set => owner.AccessibleName = value; }
        public override int GetChildCount() => 2;
        /// <summary>
        /// Any index other than 0 or 1 returns null.
        /// </summary>
        public override AccessibleObject GetChild(int index) => index is 0 or 1 ? new PartAccessibility(owner, index) : null!;
        /// <summary>
        /// While the card has focus, the focused child is the switch chosen with the arrows or a
        /// click.
        /// </summary>
        public override AccessibleObject GetFocused() => owner.Focused ? GetChild(owner.focusedPart) : base.GetFocused();
    }

    private sealed class PartAccessibility(WizardMasterCard owner, int part) : AccessibleObject
    {
        public override string Name { get => owner.PartName(part); set { } }
        public override string Description => part == 0 ? owner.AccessibleDescription ?? UiText.Translate(owner.Description) : UiText.Translate(owner.AutostartSubtitle);
        public override AccessibleRole Role => AccessibleRole.CheckButton;
        public override AccessibleStates State
        {
            get
            {
                var state = AccessibleStates.Focusable;
                if (owner.IsOn(part)) state |= AccessibleStates.Checked;
                if (owner.Focused && owner.focusedPart == part) state |= AccessibleStates.Focused;
                if (!owner.Available(part)) state |= AccessibleStates.Unavailable;
                return state;
            }
        }
        /// <summary>
        /// Before the first paint there is no rectangle, so Bounds stays empty.
        /// </summary>
        public override Rectangle Bounds => owner.parts[part].IsEmpty ? Rectangle.Empty : owner.RectangleToScreen(owner.parts[part]);
        public override AccessibleObject Parent => owner.AccessibilityObject;
        public override string DefaultAction => owner.IsOn(part) ? "Wyłącz" : "Włącz";
        /// <summary>Same path as the keyboard: a blocked switch does not change.</summary>
        public override void DoDefaultAction() => owner.TogglePart(part);
        public override void Select(AccessibleSelection flags)
        {
            // Only TakeFocus is honoured. Other selection flags do nothing.
            if (flags.HasFlag(AccessibleSelection.TakeFocus)) { owner.Focus(); owner.FocusPart(part); }
        }
    }
}
