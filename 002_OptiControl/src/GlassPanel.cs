using System.Drawing.Drawing2D;

namespace OptiControl;

/// <summary>Glass card with a precise drop shadow and perimeter reflection.</summary>
public sealed class GlassPanel : Panel
{
    public GlassPanel()
    {
        // Transparent so the page behind shows through for the glass look.
        BackColor = Color.Transparent;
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
    const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;

    /// <summary>The row paints its verdict, heading and note; the fix or shortcut button is its only child, at the right.</summary>
    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        AccessibleName = heading;
        AccessibleDescription = levelName + ": " + note;
        if (action is { Parent: null }) Controls.Add(action);
        Arrange();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }

    int TextWidth => Math.Max(80, Width - 24 - (action is null ? 0 : action.Width + 12));

    /// <summary>The height follows the wrapped note; the button stays centred at the right edge.</summary>
    void Arrange()
    {
        var height = TextRenderer.MeasureText(heading, headFont, new Size(TextWidth, 0), Wrap).Height + TextRenderer.MeasureText(note, bodyFont, new Size(TextWidth, 0), Wrap).Height + 22;
        Height = Math.Max(height, (action?.Height ?? 0) + 16);
        if (action is not null) action.Location = new Point(Width - action.Width - 12, (Height - action.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (var fill = new SolidBrush(UiTheme.Adapt(background))) e.Graphics.FillRectangle(fill, ClientRectangle);
        using (var bar = new SolidBrush(accent)) e.Graphics.FillRectangle(bar, 0, 0, 4, Height);
        var top = TextRenderer.MeasureText(heading, headFont, new Size(TextWidth, 0), Wrap).Height;
        TextRenderer.DrawText(e.Graphics, heading, headFont, new Rectangle(14, 9, TextWidth, top), UiTheme.AdaptText(Color.FromArgb(20, 28, 40)), Wrap);
        TextRenderer.DrawText(e.Graphics, note, bodyFont, new Rectangle(14, 11 + top, TextWidth, Height - top - 11), UiTheme.AdaptText(Color.FromArgb(71, 85, 105)), Wrap);
    }
}
