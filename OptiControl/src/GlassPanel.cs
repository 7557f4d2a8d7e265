using System.Drawing.Drawing2D;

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
