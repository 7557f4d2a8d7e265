using System.Drawing.Drawing2D;

namespace OptiControl;

/// <summary>
/// Windows 11 style on/off switch. Setting Checked from code only repaints; a click, Space or
/// Enter, or the accessible default action flips it and raises UserToggled.
/// </summary>
internal sealed class FluentToggleSwitch : Control
{
    private bool isChecked;
    private bool hovered;
    // Knob position from 0 (off) to 1 (on); follows isChecked through a short animation.
    private float knob;
    private readonly System.Windows.Forms.Timer motion = new() { Interval = 15 };

    /// <summary>Raised after the user flipped the switch; Checked already holds the new value.</summary>
    public event EventHandler? UserToggled;

    public bool Checked
    {
        get => isChecked;
        set
        {
            if (isChecked == value) return;
            isChecked = value;
            knob = value ? 1 : 0;
            motion.Stop();
            Invalidate();
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }
    }

    public FluentToggleSwitch()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        // Every click flips the switch, also the second click of a fast double click.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        BackColor = Color.Transparent;
        TabStop = true;
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 4, 0, 4);
        AccessibleRole = AccessibleRole.CheckButton;
        motion.Tick += (_, _) =>
        {
            float target = isChecked ? 1 : 0;
            knob += Math.Sign(target - knob) * 0.2f;
            if (Math.Abs(target - knob) < 0.2f) { knob = target; motion.Stop(); }
            Invalidate();
        };
    }

    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        // A fixed switch size, so layouts that stretch controls leave the switch alone.
        base.SetBoundsCore(x, y, UiTheme.Px(this, 46), UiTheme.Px(this, 24), specified);
    }

    /// <summary>The user's flip: ignored while disabled.</summary>
    internal void Toggle()
    {
        if (!Enabled) return;
        isChecked = !isChecked;
        if (AnimationsAllowed()) motion.Start(); else knob = isChecked ? 1 : 0;
        Invalidate();
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        UserToggled?.Invoke(this, EventArgs.Empty);
    }

    private static bool AnimationsAllowed()
    {
        // A system animation setting that cannot be read counts as motion off.
        try { return UiTheme.MotionEnabled; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Focus();
        Toggle();
    }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Space or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Space or Keys.Enter)
        {
            e.Handled = true;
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
        int P(int v) => UiTheme.Px(this, v);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        PaintSwitch(g, this, new Rectangle(P(2), P(2), Width - P(4) - 1, Height - P(4) - 1), knob, Enabled, hovered);
        if (Focused && ShowFocusCues)
        {
            using var focus = new Pen(high ? SystemColors.WindowText : UiTheme.Text) { DashStyle = DashStyle.Dot };
            using var ring = UiTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), (Height - 1) / 2);
            g.DrawPath(focus, ring);
        }
    }

    /// <summary>
    /// Draws a switch into track; knob runs from 0 (off) to 1 (on). Shared with the wizard rows and
    /// the wizard master card, which draw their switches themselves.
    /// </summary>
    internal static void PaintSwitch(Graphics g, Control owner, Rectangle track, float knob, bool enabled, bool hovered)
    {
        int P(int v) => UiTheme.Px(owner, v);
        bool high = SystemInformation.HighContrast;
        var on = high ? SystemColors.Highlight : UiTheme.Accent;
        var off = high ? SystemColors.WindowText : UiTheme.Muted;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = UiTheme.Rounded(track, track.Height / 2))
        {
            // The fill fades in with the knob, so an animation moves colour and position together.
            var fill = enabled ? Color.FromArgb((int)(255 * knob), on) : Color.FromArgb(60, UiTheme.Border);
            using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
            using var pen = new Pen(enabled ? (knob > 0.5f ? on : hovered ? UiTheme.Text : off) : UiTheme.Border, 1.2f);
            g.DrawPath(pen, path);
        }
        int diameter = track.Height - P(8);
        float left = track.Left + P(4) + (track.Width - P(8) - diameter) * knob;
        var knobColor = !enabled ? UiTheme.Border : knob > 0.5f ? (high ? SystemColors.HighlightText : UiTheme.OnAccent) : off;
        using (var brush = new SolidBrush(knobColor))
            g.FillEllipse(brush, left, track.Top + P(4), diameter, diameter);
        g.SmoothingMode = smoothing;
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new SwitchAccessibility(this);

    protected override void Dispose(bool disposing)
    {
        if (disposing) motion.Dispose();
        base.Dispose(disposing);
    }

    private sealed class SwitchAccessibility(FluentToggleSwitch owner) : ControlAccessibleObject(owner)
    {
        public override AccessibleRole Role => AccessibleRole.CheckButton;
        public override AccessibleStates State
        {
            get
            {
                var state = AccessibleStates.Focusable;
                if (owner.Checked) state |= AccessibleStates.Checked;
                if (owner.Focused) state |= AccessibleStates.Focused;
                if (!owner.Enabled) state |= AccessibleStates.Unavailable;
                return state;
            }
        }
        public override string DefaultAction => owner.Checked ? "Wyłącz" : "Włącz";
        public override void DoDefaultAction() => owner.Toggle();
    }
}
