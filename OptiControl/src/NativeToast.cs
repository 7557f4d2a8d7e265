/*
 * Shows a short, self-removing notice inside a host control and lets the user close it or run an
 * optional undo action. ShowMessage moves the control into the host, sizes it from the measured
 * wrapped text, pins it to the bottom-right corner and starts the lifetime timer. The timer's tick
 * and the close paths all go through Dismiss, which removes the control from its parent. OnPaint
 * records the close and undo rectangles, and the mouse handlers hit-test against the most recently
 * painted ones. RunUndo takes the undo action and the host before dismissing, because Dismiss
 * clears both.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

/// <summary>
/// Short notice in the bottom-right corner of a window, announced to screen readers as an alert.
/// It removes itself after a few seconds (longer for errors and undo offers); an undo offer adds
/// a "Cofnij" button. Esc closes it, Enter runs the undo.
/// </summary>
internal sealed class NativeToast : Control
{
    private static readonly Font MessageFont = new(UiTheme.TextFamily, 9.2F, FontStyle.Regular);
    private static readonly Font ButtonFont = new(UiTheme.TextFamily, 9F, FontStyle.Bold);
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
    /// <summary>
    /// Lifetime timer: its Tick calls Dismiss; it is restarted on every ShowMessage and stopped
    /// while the pointer is over the toast.
    /// </summary>
    private readonly System.Windows.Forms.Timer life = new();
    private string message = "";
    private bool error;
    private Func<Task>? undo;
    /// <summary>
    /// Set in OnPaint and read by the mouse handlers; undoRect is Rectangle.Empty when no undo
    /// action is offered.
    /// </summary>
    private Rectangle undoRect, closeRect;
    /// <summary>
    /// Hover target: -1 none, 0 the undo button, 1 the close button.
    /// </summary>
    private int hover = -1;

    public NativeToast()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        TabStop = false;
        AccessibleRole = AccessibleRole.Alert;
        life.Tick += (_, _) => Dismiss();
    }

    private int P(int v) => UiTheme.Px(this, v);

    /// <summary>
    /// Shows the message over host's bottom-right corner, replacing a message still shown. With an
    /// undo action the toast offers "Cofnij", which closes it and runs the action.
    /// </summary>
    public void ShowMessage(Control host, string text, bool isError, Func<Task>? undoAction = null)
    {
        message = UiText.Translate(text);
        error = isError;
        undo = undoAction;
        hover = -1;
        // The control is only moved when the host changes, so a message replaced on the same
        // window keeps its place in that window's controls.
        if (Parent != host)
        {
            Parent?.Controls.Remove(this);
            host.Controls.Add(this);
        }
        // Set after adding, as adding to a translated window restores the names seen first.
        AccessibleName = (isError ? UiText.Translate("Błąd: ") : "") + message;
        AccessibleDescription = undoAction is null ? "" : UiText.Translate("Enter: Cofnij · Esc: zamknij");
        // Width clamped between 200 and 400 scaled pixels; e.g. a host 1000 wide gives min(400,
        // max(200, 968)) = 400, and a host 300 wide gives 268.
        int width = Math.Min(P(400), Math.Max(P(200), host.ClientSize.Width - P(32)));
        // Room left for text after the stripe and padding, the undo button and the close button;
        // e.g. width 400 with undo gives 400 - 30 - 84 - 28 = 258.
        int textWidth = width - P(16 + 14) - (undo is null ? 0 : P(84)) - P(28);
        // Measured text height plus 14 px above and below, matching the text rectangle in OnPaint,
        // and never under 48.
        int height = Math.Max(P(48), TextRenderer.MeasureText(message, MessageFont, new Size(textWidth, 0), Wrap).Height + P(28));
        Bounds = new Rectangle(host.ClientSize.Width - width - P(16), host.ClientSize.Height - height - P(16), width, height);
        Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        BringToFront();
        Visible = true;
        Invalidate();
        // Stop then Start restarts the countdown, so a replaced message gets the full 9 s (error
        // or undo) or 5 s.
        life.Stop();
        life.Interval = error || undo is not null ? 9000 : 5000;
        life.Start();
        // The alert is only raised once a window handle exists.
        if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.SystemAlert, -1);
    }

    /// <summary>Takes the toast off its window; it can be shown again later.</summary>
    public void Dismiss()
    {
        // Clearing undo means a later Enter or click cannot run an action from a closed toast.
        life.Stop();
        undo = null;
        Parent?.Controls.Remove(this);
    }

    private async void RunUndo()
    {
        // Captured before Dismiss, which clears undo and removes the parent.
        var action = undo;
        var host = Parent;
        Dismiss();
        if (action is null) return;
        // A failing action is reported as a new error toast on the same host, but only when that
        // host still exists and is not disposed.
        try { await action(); }
        catch (Exception ex) when (host is not null && !host.IsDisposed)
        {
            ShowMessage(host, ex.Message, true);
        }
    }

    /// <summary>
    /// Makes Escape and Enter count as input keys, so OnKeyDown receives them.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Escape or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Dismiss();
        else if (e.KeyCode == Keys.Enter && undo is not null) RunUndo();
        else return;
        // Only the keys acted on are marked handled; any other key returns before this.
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int next = undo is not null && undoRect.Contains(e.Location) ? 0 : closeRect.Contains(e.Location) ? 1 : -1;
        if (next == hover) return;
        hover = next;
        Cursor = next >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    // The pointer over the toast keeps it open, e.g. while a long message is read.
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); life.Stop(); }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        hover = -1;
        // After Dismiss the parent is null, so leaving the pointer does not restart the timer for
        // a closed toast.
        if (Parent is not null) life.Start();
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        if (undo is not null && undoRect.Contains(e.Location)) RunUndo();
        else if (closeRect.Contains(e.Location)) Dismiss();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        bool high = SystemInformation.HighContrast;
        // One pixel smaller than the control, so the border pen stays inside the client area.
        var body = new Rectangle(0, 0, Width - 1, Height - 1);
        var tone = error ? UiTheme.Danger : UiTheme.Good;
        using (var path = UiTheme.Rounded(body, P(12)))
        {
            using (var fill = new SolidBrush(high ? SystemColors.Window : Color.FromArgb(248, UiTheme.Raised))) g.FillPath(fill, path);
            using var border = new Pen(high ? SystemColors.WindowText : Color.FromArgb(170, tone), 1.2f);
            g.DrawPath(border, path);
        }
        // A coloured stripe on the left tells success from error at a glance.
        using (var stripe = new SolidBrush(high ? SystemColors.Highlight : tone))
        using (var path = UiTheme.Rounded(new Rectangle(P(8), P(10), P(4), Height - P(20)), P(2)))
            g.FillPath(stripe, path);

        // Close button: a 22 px square 30 px from the right edge. The undo button is 76 by 30,
        // centred vertically and 8 px to the left of it.
        closeRect = new Rectangle(Width - P(30), P(6), P(22), P(22));
        undoRect = undo is null ? Rectangle.Empty : new Rectangle(closeRect.Left - P(84), (Height - P(30)) / 2, P(76), P(30));
        int textLeft = P(22);
        // The text stops 8 px before whichever button is nearest.
        int textRight = (undo is null ? closeRect.Left : undoRect.Left) - P(8);
        var text = high ? SystemColors.WindowText : UiTheme.Text;
        TextRenderer.DrawText(g, message, MessageFont, new Rectangle(textLeft, P(14), textRight - textLeft, Height - P(28)), text, Wrap);
        TextRenderer.DrawText(g, "×", ButtonFont, closeRect, hover == 1 ? text : UiTheme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        if (undo is not null)
        {
            using (var path = UiTheme.Rounded(undoRect, P(8)))
            {
                using (var fill = new SolidBrush(high ? SystemColors.Highlight : hover == 0 ? UiTheme.Mix(UiTheme.Accent, UiTheme.Secondary, 0.25f) : UiTheme.Accent))
                    g.FillPath(fill, path);
            }
            TextRenderer.DrawText(g, UiText.Translate("Cofnij"), ButtonFont, undoRect, high ? SystemColors.HighlightText : UiTheme.OnAccent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing releases the lifetime timer; the shared static fonts stay alive.
        if (disposing) life.Dispose();
        base.Dispose(disposing);
    }
}
