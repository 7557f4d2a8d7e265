using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace OptiControl;

/// <summary>Glass card with a precise drop shadow and perimeter reflection.</summary>
public sealed class GlassPanel : Panel, IGlassSurfaceHost
{
    Bitmap? glass;
    (Rectangle, Size) drawn;
    /// <summary>Children (the score ring, labels) copy this card's surface, not the one of the card around it.</summary>
    Bitmap IGlassSurfaceHost.Surface => Glass()!;
    public GlassPanel()
    {
        // WinForms accepts a Transparent BackColor only with SupportsTransparentBackColor; with UserPaint and
        // AllPaintingInWmPaint the panel paints its whole surface itself, double-buffered.
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        // Transparent so the page behind shows through for the glass look.
        BackColor = Color.Transparent;
    }
    /// <summary>The card surface (shadow, glass body, rim and crest) rendered over the exact pixels of the parent's
    /// glass, again whenever the panel or its parent moves or resizes.</summary>
    Bitmap? Glass()
    {
        if (Width < 2 || Height < 2) return null;
        if (glass == null || drawn != (Bounds, Parent?.Size ?? Size.Empty))
        {
            glass?.Dispose();
            glass = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(glass))
                LiquidGlass.RenderCardSurface(g, Size, UiTheme.Px(this, 14), false, UiTheme.ParentColor(this), this.Dpi, target => LiquidGlass.ClearParentGlass(target, this));
            drawn = (Bounds, Parent?.Size ?? Size.Empty);
        }
        return glass;
    }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (Glass() is { } image) GlassSurfaceCache.Blit(e.Graphics, image, e.ClipRectangle);
        else LiquidGlass.ClearParentGlass(e.Graphics, this);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) glass?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Circular score readout without the distortion produced by drawing text on the page surface.</summary>
sealed class ScoreRing : Control
{
    int? score;
    /// <summary>
    /// Null is allowed for no score yet; any assignment repaints the ring.
    /// </summary>
    public int? Score { get => score; set { score = value; Invalidate(); } }
    /// <summary>Ring colour: good from 85, the score the check calls almost ready; below it bad; no score yet is neutral.</summary>
    public static Color Tone(int? score) => score is null ? PerformanceCheckRow.Info : score >= 85 ? PerformanceCheckRow.Good : PerformanceCheckRow.Bad;
    static readonly Font ScoreFont = new(UiTheme.DisplayFamily, 18f, FontStyle.Bold), CaptionFont = new(UiTheme.TextFamily, 7.2f);
    public ScoreRing()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }
    /// <summary>A faint track, the score arc from 12 o'clock clockwise in its tone (into violet, as in the shell),
    /// the number ("—" before the first check) and "na 100" under it.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        int P(int value) => UiTheme.Px(this, value);
        var g = e.Graphics;
        LiquidGlass.ClearParentGlass(g, this);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The P(20) margin keeps the P(8) pen clear of the glass card's rim around the ring.
        int thickness = P(8), size = Math.Min(Width, Height) - P(20);
        if (size < 20) return;
        var ring = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
        using (var track = new Pen(Color.FromArgb(45, UiTheme.Muted), thickness)) g.DrawEllipse(track, ring);
        if (score > 0)
            using (var tone = new LinearGradientBrush(ring, Tone(score), Color.FromArgb(139, 92, 246), 45f))
            using (var arc = new Pen(tone, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(arc, ring, -90f, Math.Min(100, score.Value) * 3.6f);
        const TextFormatFlags centered = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, score?.ToString() ?? "—", ScoreFont, new Rectangle(0, Height / 2 - P(19), Width, P(28)), UiTheme.Text, centered);
        TextRenderer.DrawText(g, UiText.Translate("na 100"), CaptionFont, new Rectangle(0, Height / 2 + P(8), Width, P(13)), UiTheme.Muted, centered);
    }
}

/// <summary>Status check where the symbol pops only when state changes, then settles.</summary>
public sealed class PerformanceCheckRow : Control
{
    static readonly Color teal = UiTheme.ThemeTeal;
    static readonly Color tealSoft = Color.FromArgb(218, 238, 242);
    /// <summary>
    /// Shared palette: check rows reuse these so both lists colour the same verdicts alike.
    /// </summary>
    public static readonly Color Good = Color.FromArgb(35, 139, 144), GoodSoft = Color.FromArgb(206, 232, 235), Bad = Color.FromArgb(176, 94, 34), BadSoft = Color.FromArgb(247, 233, 216), Risk = Color.FromArgb(193, 49, 44), RiskSoft = Color.FromArgb(252, 223, 221), Info = Color.FromArgb(88, 101, 116), InfoSoft = Color.FromArgb(229, 237, 244);
    public PerformanceCheckRow? Expert;
    public Domain.StatusState State;
    public Button? Action;
    public CheckBox? Select;
    public PerformanceCheckRow? Parent;
    public readonly List<PerformanceCheckRow> Children = [];
    static readonly Font HeadFont = new(UiTheme.TextFamily, 10f, FontStyle.Bold), BodyFont = new(UiTheme.TextFamily, 9.4f);
    const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
    readonly System.Windows.Forms.Timer settle = new() { Interval = 15 };
    Domain.StatusState? shown;
    float pop;
    int line;
    public PerformanceCheckRow()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 0, 6);
        settle.Tick += (_, _) => { pop = Math.Max(0f, pop - 0.125f); if (pop == 0) settle.Stop(); Invalidate(); };
    }
    /// <summary>Check box left, action button right of the row's own line; the expert sub-checks stack indented under it.</summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        foreach (var child in new Control?[] { Select, Action }.Concat(Children))
            if (child != null && !Controls.Contains(child))
            {
                Controls.Add(child);
                if (child == Select) Select.CheckedChanged += (_, _) => Invalidate();
            }
        int top = line = Arrange(this, Text, State.Text, HeadFont, BodyFont, Select, Action);
        foreach (var child in Children)
        {
            child.SetBounds(UiTheme.Px(this, 24), top, Width - UiTheme.Px(this, 24), child.Height);
            top += child.Height + UiTheme.Px(this, 4);
        }
        if (Height != top) Height = top;
    }
    /// <summary>The symbol pops when the painted state differs from the last one (never on the first paint), then
    /// settles in about 120 ms; without animations it just shows the new state. A ticked row is tinted teal.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        if (shown != State)
        {
            if (shown != null && Motion()) { pop = 1; settle.Start(); }
            shown = State;
        }
        LiquidGlass.ClearParentGlass(e.Graphics, this);
        var (accent, soft) = State.Level switch
        {
            Domain.Statuses.Ok => (Good, GoodSoft), Domain.Statuses.Warning => (Bad, BadSoft),
            Domain.Statuses.Critical => (Risk, RiskSoft), _ => (Info, InfoSoft)
        };
        bool ticked = Select?.Checked == true;
        PaintLine(e.Graphics, this, line, accent, ticked ? tealSoft : soft, ticked ? teal : accent, State.Level, Text, State.Text, HeadFont, BodyFont, Select, Action, pop);
    }
    static bool Motion()
    {
        // A system animation setting that cannot be read counts as motion off.
        try { return UiTheme.MotionEnabled; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) settle.Dispose();
        base.Dispose(disposing);
    }

    // One check line, shared with GamingCheckRow: [check box] symbol badge, wrapped heading and note, [action button].
    static int TextLeft(Control row, Control? select) => UiTheme.Px(row, 50) + (select == null ? 0 : select.Width + UiTheme.Px(row, 8));
    static int Measure(string text, Font font, int width) =>
        text.Length == 0 ? 0 : TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), Wrap).Height;
    static int TextWidth(Control row, Control? select, Control? action) =>
        Math.Max(UiTheme.Px(row, 40), row.Width - TextLeft(row, select) - UiTheme.Px(row, 12) - (action == null ? 0 : action.Width + UiTheme.Px(row, 12)));
    /// <summary>Places the check box and the action button of a line and returns the line's height.</summary>
    internal static int Arrange(Control row, string heading, string note, Font head, Font body, Control? select, Control? action)
    {
        int P(int value) => UiTheme.Px(row, value);
        int width = TextWidth(row, select, action), height = Math.Max(Math.Max(P(26), Measure(heading, head, width) + P(2) + Measure(note, body, width)), action?.Height ?? 0) + P(24);
        select?.Location = new Point(P(12), P(12) + (P(26) - select.Height) / 2);
        action?.Location = new Point(row.Width - P(12) - action.Width, (height - action.Height) / 2);
        return height;
    }
    internal static void PaintLine(Graphics g, Control row, int height, Color accent, Color background, Color edge, Domain.Statuses level,
        string heading, string note, Font head, Font body, Control? select, Control? action, float pop)
    {
        int P(int value) => UiTheme.Px(row, value);
        if (row.Width < P(60) || height < P(20)) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        using (var path = UiTheme.Rounded(new Rectangle(0, 0, row.Width - 1, height - 1), P(10)))
        using (var fill = new SolidBrush(UiTheme.Adapt(background)))
        using (var pen = new Pen(Color.FromArgb(90, edge)))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        int left = TextLeft(row, select), width = TextWidth(row, select, action), grow = (int)(P(5) * pop * pop);
        var badge = Rectangle.Inflate(new Rectangle(left - P(38), P(12), P(26), P(26)), grow, grow);
        using (var dot = new SolidBrush(accent)) g.FillEllipse(dot, badge);
        string symbol = level switch { Domain.Statuses.Ok => "✓", Domain.Statuses.Warning => "!", Domain.Statuses.Critical => "✕", _ => "i" };
        TextRenderer.DrawText(g, symbol, head, badge, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        int headHeight = Measure(heading, head, width);
        TextRenderer.DrawText(g, heading, head, new Rectangle(left, P(12), width, headHeight), UiTheme.Text, Wrap);
        TextRenderer.DrawText(g, note, body, new Rectangle(left, P(14) + headHeight, width, Math.Max(1, height - P(14) - headHeight)), UiTheme.Muted, Wrap);
    }
}

/// <summary>
/// Verdict colours and status level are fixed once at construction; a changed verdict needs a new
/// row.
/// </summary>
public sealed class GamingCheckRow(GamingCheck.Verdict verdict, string title, string detail, Button? action, Font headFont, Font bodyFont) : Control
{
    /// <summary>
    /// Good, Improve and Unsafe map to good, bad and risk colours; any other verdict falls back to
    /// Info.
    /// </summary>
    readonly Color accent = verdict == GamingCheck.Verdict.Good ? PerformanceCheckRow.Good : verdict == GamingCheck.Verdict.Improve ? PerformanceCheckRow.Bad : verdict == GamingCheck.Verdict.Unsafe ? PerformanceCheckRow.Risk : PerformanceCheckRow.Info, background = verdict == GamingCheck.Verdict.Good ? PerformanceCheckRow.GoodSoft : verdict == GamingCheck.Verdict.Improve ? PerformanceCheckRow.BadSoft : verdict == GamingCheck.Verdict.Unsafe ? PerformanceCheckRow.RiskSoft : PerformanceCheckRow.InfoSoft;
    /// <summary>
    /// The status level follows the same verdict mapping as the colours.
    /// </summary>
    readonly Domain.Statuses levelName = verdict == GamingCheck.Verdict.Good ? Domain.Statuses.Ok : verdict == GamingCheck.Verdict.Improve ? Domain.Statuses.Warning : verdict == GamingCheck.Verdict.Unsafe ? Domain.Statuses.Critical : Domain.Statuses.Info;
    readonly string heading = title, note = detail;
    /// <summary>The primary constructor has no body, so the row sets itself up when it is placed in its list: it paints
    /// itself over the card's glass and carries the action button as its child.</summary>
    protected override void OnParentChanged(EventArgs e)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 0, 6);
        AccessibleName = heading;
        if (action != null && !Controls.Contains(action)) Controls.Add(action);
        base.OnParentChanged(e);
    }
    /// <summary>The row is as tall as its wrapped heading and note need at the width the list gives it.</summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int height = PerformanceCheckRow.Arrange(this, heading, note, headFont, bodyFont, null, action);
        if (Height != height) Height = height;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        LiquidGlass.ClearParentGlass(e.Graphics, this);
        PerformanceCheckRow.PaintLine(e.Graphics, this, Height, accent, background, accent, levelName, heading, note, headFont, bodyFont, null, action, 0);
    }
}
