/*
 * Holds an injectable firmware environment and a painted setting card. The environment returns
 * preset Mode and Bytes and logs mode, acquire, read and dispose into Calls in the order they
 * happen. Optional hooks let a test check call order or inject a failure at any step. SettingRow
 * hosts an optional action control and an info marker with a tooltip. It computes its own height
 * in OnLayout from the wrapped title, description and detail, then paints the card, text and
 * recommendation badge in OnPaint using the same TextArea geometry.
 */
using System.Text;

namespace OptiControl;

/// <summary>Injected firmware grant and fixture events for the UEFI privilege lease.</summary>
internal sealed class FirmwareFixtureEnvironment : IFirmwareEnvironment
{
    public uint Mode = 2;
    /// <summary>
    /// The eight bytes of the ulong 1 in machine byte order, returned by ReadIndications.
    /// </summary>
    public byte[] Bytes = BitConverter.GetBytes(1UL);
    public readonly List<string> Calls = [];
    /// <summary>
    /// Each hook runs after its call is logged, so a throwing hook still leaves its entry in Calls.
    /// </summary>
    public Action? OnMode, OnAcquire, OnRead, OnDispose;

    public uint ReadMode() { Calls.Add("mode"); OnMode?.Invoke(); return Mode; }
    /// <summary>
    /// The lease logs dispose only when it is disposed, so Calls shows whether the privilege was
    /// released.
    /// </summary>
    public IDisposable AcquirePrivilege() { Calls.Add("acquire"); OnAcquire?.Invoke(); return new Lease(() => { Calls.Add("dispose"); OnDispose?.Invoke(); }); }
    public byte[] ReadIndications() { Calls.Add("read"); OnRead?.Invoke(); return Bytes; }

    /// <summary>
    /// Each Dispose call runs the action again, so disposing twice logs dispose twice.
    /// </summary>
    private sealed class Lease(Action dispose) : IDisposable { public void Dispose() => dispose(); }
}

/// <summary>A setting card: title, description, optional detail, an action control and a
/// recommendation badge.</summary>
internal sealed class SettingRow : Control
{
    private readonly Control? action;
    private readonly Label? info;
    private string title, description;
    private bool? recommendedOn, currentOn;
    private readonly Font titleFont, textFont, smallFont;
    private readonly Font badgeFont;
    /// <summary>
    /// Word-wrapped, with no ampersand mnemonics and with text-box line layout. Measure and the
    /// paint calls for title, description and detail share these flags, so their heights agree.
    /// </summary>
    private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
    private string detail = "";

    public SettingRow(string title, string description, Control? action, string? technical, ToolTip? tips,
        Font titleFont, Font textFont, Font smallFont)
    {
        // Title and description are translated once here, and the untranslated text isn't kept.
        this.title = UiText.Translate(title);
        this.description = UiText.Translate(description);
        this.action = action;
        this.titleFont = titleFont;
        this.textFont = textFont;
        this.smallFont = smallFont;
        // Created and owned by the row and disposed in Dispose, unlike the three fonts passed in.
        badgeFont = new Font(smallFont.FontFamily, smallFont.Size * 0.95f, FontStyle.Bold);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 0, 8);
        TabStop = false;
        AccessibleRole = AccessibleRole.Grouping;
        AccessibleName = this.title;
        if (action is not null)
        {
            action.Margin = Padding.Empty;
            Controls.Add(action);
        }
        // The info marker exists only when the technical text is non-blank, and that text becomes
        // its tooltip.
        if (!string.IsNullOrWhiteSpace(technical))
        {
            info = new Label
            {
                Text = "i", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Help, BackColor = Color.Transparent, ForeColor = UiTheme.Muted,
                Font = new Font(titleFont.FontFamily, titleFont.Size * 0.85f, FontStyle.Bold),
                AccessibleName = "Szczegóły: " + this.title, TabStop = false
            };
            // Draws a ring just inside the label around the letter; insetting by 1 and shrinking
            // by 3 keeps the 1.2-pixel pen inside the client area.
            info.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var pen = new Pen(UiTheme.Muted, 1.2f);
                e.Graphics.DrawEllipse(pen, 1, 1, info.Width - 3, info.Height - 3);
            };
            tips?.SetToolTip(info, UiText.Translate(technical));
            Controls.Add(info);
        }
    }

    public string Detail
    {
        get => detail;
        set
        {
            // Null is treated as empty, and the comparison happens after translation, so unchanged
            // text skips relayout.
            value = UiText.Translate(value ?? "");
            if (detail == value) return;
            detail = value;
            // Layout runs before the repaint because detail changes the row height.
            PerformLayout();
            Invalidate();
        }
    }
    public bool? RecommendedOn
    {
        get => recommendedOn;
        set { recommendedOn = value; Invalidate(); }
    }
    public bool? CurrentOn
    {
        get => currentOn;
        set { currentOn = value; Invalidate(); }
    }

    /// <summary>Whether the current value is the recommended one (null: not comparable).</summary>
    public bool? MatchesRecommendation =>
        recommendedOn is { } recommended && currentOn is { } current ? recommended == current : null;

    private int P(int v) => UiTheme.Px(this, v);
    /// <summary>
    /// Width kept free on the right: the action's width, 30 scaled pixels for the info marker when
    /// it exists, and 18 more. For example, a 100-wide action with the marker gives 148 where P(v)
    /// equals v.
    /// </summary>
    private int RightWidth => (action?.Width ?? 0) + (info is null ? 0 : P(30)) + P(18);
    private string BadgeText => recommendedOn == true
        ? "✓ " + UiText.Translate("Zalecane: WŁ")
        : "✓ " + UiText.Translate("Zalecane: WYŁ");

    /// <summary>
    /// Text starts 18 in and 12 down. Its width is the row minus the left margin and RightWidth,
    /// but never below 80 scaled pixels. Height is zero because each text block is measured on its
    /// own.
    /// </summary>
    private Rectangle TextArea =>
        new(P(18), P(12), Math.Max(P(80), Width - P(18) - RightWidth), 0);

    /// <summary>
    /// Empty text measures as zero, so an empty description or detail adds no height.
    /// </summary>
    private int Measure(string text, Font font, int width) => text.Length == 0 ? 0
        : TextRenderer.MeasureText(text, font, new Size(width, 0), Wrap).Height;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var area = TextArea;
        // Room reserved beside the title for the badge: its text width plus 16, or nothing when
        // there is no recommendation.
        int badge = recommendedOn is not null
            ? System.Windows.Forms.TextRenderer.MeasureText(BadgeText, badgeFont).Width + P(16) : 0;
        // Height is the top margin, plus the title wrapped to the width left after the badge (at
        // least 60), plus 2, plus the description, plus 4 and the detail when present, plus 12.
        // For example, a 20-high title, an 18-high description and no detail give 12+20+2+18+12 =
        // 64.
        int height = area.Y + Measure(title, titleFont, Math.Max(P(60), area.Width - badge)) + P(2)
                   + Measure(description, textFont, area.Width)
                   + (detail.Length > 0 ? P(4) + Measure(detail, smallFont, area.Width) : 0) + P(12);
        // Never shorter than 60 scaled pixels.
        height = Math.Max(height, P(60));
        // Assigning only on change avoids resizing when the height already fits.
        if (Height != height) Height = height;

        // Children are placed right to left from 16 in from the edge. The action comes first,
        // centred vertically, then a 10 gap, then the 20-square info marker.
        int right = Width - P(16);
        if (action is not null)
        {
            right -= action.Width;
            action.Location = new Point(right, (height - action.Height) / 2);
            right -= P(10);
        }
        if (info is not null)
            info.SetBounds(right - P(20), (height - P(20)) / 2, P(20), P(20));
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

        var area = TextArea;
        int y = area.Y;
        // The recommendation badge shares the title line, sized to its own text.
        int titleWidth = System.Windows.Forms.TextRenderer.MeasureText(g, title, titleFont, new Size(area.Width, 0), Wrap).Width;
        int titleHeight = Measure(title, titleFont, area.Width);
        System.Windows.Forms.TextRenderer.DrawText(g, title, titleFont,
            new Rectangle(area.X, y, area.Width, titleHeight),
            high ? SystemColors.WindowText : UiTheme.Text, Wrap);
        if (recommendedOn is not null)
        {
            string badge = BadgeText;
            var bSize = System.Windows.Forms.TextRenderer.MeasureText(g, badge, badgeFont);
            // The badge follows the title's measured width plus 8, but Min pulls it left so its
            // right end never passes the text area's right edge. It is 20 high and centred on the
            // title block.
            var rect = new Rectangle(Math.Min(area.X + titleWidth + P(8), area.Right - bSize.Width - P(12)),
                y + Math.Max(0, (titleHeight - P(20)) / 2), bSize.Width + P(12), P(20));
            // High contrast uses the system text colour. Otherwise the badge takes one fixed
            // colour when the current value matches, another when it doesn't, and the accent when
            // either side is unknown.
            Color color = high ? SystemColors.WindowText
                : MatchesRecommendation == true ? Color.FromArgb(4, 120, 87)
                : MatchesRecommendation == false ? Color.FromArgb(180, 83, 9)
                : UiTheme.Accent;
            using (var pill = UiTheme.Rounded(rect, P(10)))
            using (var fill = new SolidBrush(high ? SystemColors.Window : Color.FromArgb(28, color)))
                g.FillPath(fill, pill);
            System.Windows.Forms.TextRenderer.DrawText(g, badge, badgeFont, rect, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
        // These y steps mirror OnLayout: title, a 2 gap, description, then a 4 gap before the
        // detail.
        y += titleHeight + P(2);
        int descriptionHeight = Measure(description, textFont, area.Width);
        System.Windows.Forms.TextRenderer.DrawText(g, description, textFont,
            new Rectangle(area.X, y, area.Width, descriptionHeight),
            high ? SystemColors.WindowText : UiTheme.Muted, Wrap);
        if (detail.Length > 0)
        {
            y += descriptionHeight + P(4);
            // The detail gets all the height left down to the bottom of the row.
            System.Windows.Forms.TextRenderer.DrawText(g, detail, smallFont,
                new Rectangle(area.X, y, area.Width, Height - y),
                high ? SystemColors.GrayText : Color.FromArgb(120, 132, 150), Wrap);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only fonts this row created are disposed; the passed-in fonts stay with the caller.
        if (disposing) { badgeFont.Dispose(); info?.Font.Dispose(); }
        base.Dispose(disposing);
    }
}
