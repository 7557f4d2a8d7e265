/*
 * Draws one history record as a rounded card with a state strip and three text lines, with one or
 * two buttons on its right. The constructor always adds the details button, and assigning Undo
 * creates or removes the undo button and then relayouts. OnLayout sets the height from the fonts
 * and places the buttons from right to left. OnPaint narrows the text area by ActionsWidth, which
 * uses the same gaps, so the text stops before the buttons.
 */
namespace OptiControl;

/// <summary>
/// One entry of the change history: a coloured state strip, the title, the time and status line
/// and the before → after summary, with "Szczegóły" and, for a change that can still be undone,
/// "Cofnij". The page decides what the two buttons do.
/// </summary>
internal sealed class NativeHistoryRow : Control
{
    private const TextFormatFlags Line = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    /// <summary>
    /// Title and subtitle are stored already translated; summary is stored and drawn exactly as
    /// given.
    /// </summary>
    private readonly string title, subtitle, summary;
    private readonly Color state;
    /// <summary>
    /// The title font comes from the caller and is not disposed here.
    /// </summary>
    private readonly Font titleFont;
    private readonly NativeButton details;
    private NativeButton? undoButton;
    private Func<Task>? undo;
    /// <summary>
    /// Set while an undo runs; RunUndo ignores further clicks until it is cleared.
    /// </summary>
    private bool undoing;

    public NativeHistoryRow(string title, string subtitle, string summary, Color state, Font titleFont)
    {
        this.title = UiText.Translate(title);
        this.subtitle = UiText.Translate(subtitle);
        this.summary = summary;
        this.state = state;
        this.titleFont = titleFont;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 0, 8);
        AccessibleRole = AccessibleRole.Grouping;
        // Title must be assigned before this call, because Action builds each button's accessible
        // name from it.
        details = Action("Szczegóły");
        details.Click += (_, _) => ShowDetails?.Invoke();
        Controls.Add(details);
        Height = 84;
    }

    /// <summary>Opens the full record; the button does nothing while unset.</summary>
    public Action? ShowDetails { get; set; }

    /// <summary>Undoes the change; setting it adds the "Cofnij" button, null removes it.</summary>
    public Func<Task>? Undo
    {
        get => undo;
        set
        {
            undo = value;
            // Assigning a new delegate while the button exists only swaps the delegate; the button
            // and its handler stay.
            if (value is not null && undoButton is null)
            {
                undoButton = Action("Cofnij");
                undoButton.Click += async (_, _) => await RunUndo();
                Controls.Add(undoButton);
            }
            else if (value is null && undoButton is not null)
            {
                Controls.Remove(undoButton);
                // The button is disposed as well as removed, so a later non-null assignment builds
                // a fresh one.
                undoButton.Dispose();
                undoButton = null;
            }
            // Needed because the buttons move and ActionsWidth changes with the undo button.
            PerformLayout();
        }
    }

    /// <summary>
    /// Pairing the text with the title gives each row's buttons distinct accessible names, e.g.
    /// "Cofnij: " followed by the title; the size set here is replaced by scaled values in
    /// OnLayout.
    /// </summary>
    private NativeButton Action(string text) => new()
    {
        Text = UiText.Translate(text), AccessibleName = UiText.Translate(text) + ": " + title,
        AutoSize = false, Width = 104, Height = 34, FlatStyle = FlatStyle.Flat,
        BackColor = UiTheme.Raised, ForeColor = UiTheme.Text, Cursor = Cursors.Hand, Margin = Padding.Empty
    };

    /// <summary>One undo at a time; the button stays off while it runs.</summary>
    private async Task RunUndo()
    {
        if (undo is null || undoing) return;
        undoing = true;
        if (undoButton is not null) undoButton.Enabled = false;
        // The flag is cleared in finally, so a failed undo can still be tried again.
        try { await undo(); }
        finally
        {
            undoing = false;
            // If Undo was set to null during the await, undoButton is null or another button, and
            // a disposed one is skipped.
            if (undoButton is { IsDisposed: false }) undoButton.Enabled = true;
        }
    }

    private int P(int value) => UiTheme.Px(this, value);

    /// <summary>Space on the right kept for the buttons.</summary>
    private int ActionsWidth => details.Width + (undoButton is null ? 0 : undoButton.Width + P(8)) + P(16);

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Top padding, the title, the subtitle and summary lines with their gaps, and bottom
        // padding, never below 84 scaled; with P leaving values unchanged, a 20 px title and 15 px
        // body font give 14+20+4+2×19+10 = 86.
        int height = Math.Max(P(84), P(14) + titleFont.Height + P(4) + 2 * (Font.Height + P(4)) + P(10));
        // Comparing first avoids reassigning the same Height during layout.
        if (Height != height) Height = height;
        details.Size = new Size(P(104), P(34));
        int right = Width - P(16) - details.Width;
        details.Location = new Point(right, (Height - details.Height) / 2);
        if (undoButton is not null)
        {
            undoButton.Size = details.Size;
            right -= undoButton.Width + P(8);
            undoButton.Location = new Point(right, (Height - undoButton.Height) / 2);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool high = SystemInformation.HighContrast;
        LiquidGlass.ClearParentGlass(g, this);
        using (var path = UiTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), P(12)))
        {
            using (var fill = new SolidBrush(high ? SystemColors.Window : Color.FromArgb(235, UiTheme.Panel)))
                g.FillPath(fill, path);
            using (var border = new Pen(high ? SystemColors.WindowText : UiTheme.Border))
                g.DrawPath(border, path);
        }
        // The strip on the left carries the record's state colour.
        using (var strip = UiTheme.Rounded(new Rectangle(P(8), P(12), P(4), Height - P(24)), P(2)))
        using (var brush = new SolidBrush(high ? SystemColors.Highlight : state))
            g.FillPath(brush, strip);
        // The text area ends where ActionsWidth begins but never narrows below 60 scaled.
        int x = P(22), width = Math.Max(P(60), Width - x - ActionsWidth), y = P(12);
        TextRenderer.DrawText(g, title, titleFont, new Rectangle(x, y, width, titleFont.Height + P(2)), high ? SystemColors.WindowText : UiTheme.Text, Line);
        y += titleFont.Height + P(4);
        TextRenderer.DrawText(g, subtitle, Font, new Rectangle(x, y, width, Font.Height + P(2)), high ? SystemColors.WindowText : state, Line);
        y += Font.Height + P(4);
        TextRenderer.DrawText(g, summary, Font, new Rectangle(x, y, width, Font.Height + P(2)), high ? SystemColors.GrayText : UiTheme.Muted, Line);
    }
}
