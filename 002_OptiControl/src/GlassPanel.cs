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
    /// <summary>Ring colour: good from 85, the score the check calls almost ready; below it bad; no score yet is neutral.</summary>
    public static Color Tone(int? score) => score is null ? PerformanceCheckRow.Info : score >= 85 ? PerformanceCheckRow.Good : PerformanceCheckRow.Bad;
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

    // The row shows its verdict strip, title and detail; the page's fix or settings button sits on
    // the right, so the check's action can be clicked.
    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        if (action is { Parent: null }) Controls.Add(action);
    }

    int TextWidth => Math.Max(UiTheme.Px(this, 80), Width - UiTheme.Px(this, 36) - (action?.Width ?? 0));

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        int pad = UiTheme.Px(this, 12), height = pad * 2 + headFont.Height + TextRenderer.MeasureText(note, bodyFont, new Size(TextWidth, 0), TextFormatFlags.WordBreak).Height;
        if (Height != height) Height = height;
        if (action is not null) action.Location = new Point(Width - pad - action.Width, (Height - action.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int pad = UiTheme.Px(this, 12), x = UiTheme.Px(this, 24);
        using (var fill = new SolidBrush(background)) e.Graphics.FillRectangle(fill, ClientRectangle);
        using (var strip = new SolidBrush(accent)) e.Graphics.FillRectangle(strip, pad / 2, pad, UiTheme.Px(this, 4), Height - pad * 2);
        TextRenderer.DrawText(e.Graphics, heading, headFont, new Rectangle(x, pad, TextWidth, headFont.Height), accent, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, note, bodyFont, new Rectangle(x, pad + headFont.Height, TextWidth, Height - pad * 2 - headFont.Height), PerformanceCheckRow.Info, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
