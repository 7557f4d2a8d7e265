using System.Windows.Forms.Layout;

namespace OptiControl;

/// <summary>
/// Responsive grid of cards: CompactColumns on narrow pages, NormalColumns on usual widths and
/// MaxColumns on wide ones, all columns equally wide with a 12 px gap. FitCard lets each card fit
/// its own content to the new width; it runs only when a card's width changed, its content
/// changed or the callback was replaced, so repeated layouts stay cheap.
/// </summary>
internal sealed class NativeCardGrid : Panel
{
    private static readonly CardLayout Engine = new();
    // Width each card was last fitted at; entries go with the card when it is removed.
    private readonly Dictionary<Control, int> fitted = [];
    private Action<Control>? fitCard;
    private bool arranging;
    private int contentHeight;

    public int MaxColumns { get; set; } = 3;
    public int NormalColumns { get; set; } = 2;
    public int CompactColumns { get; set; } = 1;

    /// <summary>Fits one card's content after its width changed; a new callback refits every card once.</summary>
    public Action<Control>? FitCard
    {
        get => fitCard;
        set
        {
            if (fitCard == value) return;
            fitCard = value;
            fitted.Clear();
        }
    }

    public NativeCardGrid()
    {
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        Margin = new Padding(0, 0, 0, 12);
        Padding = Padding.Empty;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    public override LayoutEngine LayoutEngine => Engine;

    private int P(int v) => UiTheme.Px(this, v);

    /// <summary>Columns for a width: below 760 px compact, from 1480 px the maximum, normal between.</summary>
    private int ColumnsFor(int width) =>
        Math.Max(1, width >= P(1480) ? MaxColumns : width >= P(760) ? NormalColumns : CompactColumns);

    /// <summary>Sizes and places every card in rows; fits only the cards whose geometry or content changed.</summary>
    public void ArrangeCards()
    {
        // Fitting resizes cards, which asks this grid for layout again; that nested request is
        // covered by the placement below.
        if (arranging) return;
        arranging = true;
        try
        {
            int gap = P(12);
            int width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            int columns = ColumnsFor(width);
            int cardWidth = Math.Max(1, (width - gap * (columns - 1)) / columns);
            var cards = Controls.Cast<Control>().ToArray();
            foreach (var card in cards)
            {
                SetWidth(card, cardWidth);
                if (fitted.TryGetValue(card, out int last) && last == cardWidth) continue;
                fitted[card] = cardWidth;
                fitCard?.Invoke(card);
            }
            int y = Padding.Top;
            for (int start = 0; start < cards.Length; start += columns)
            {
                int rowHeight = 0;
                for (int column = 0; column < columns && start + column < cards.Length; column++)
                {
                    var card = cards[start + column];
                    card.Location = new Point(Padding.Left + column * (cardWidth + gap), y);
                    rowHeight = Math.Max(rowHeight, card.Height);
                }
                y += rowHeight + (start + columns < cards.Length ? gap : 0);
            }
            contentHeight = y + Padding.Bottom;
            if (AutoSize && Height != contentHeight) Height = contentHeight;
        }
        finally
        {
            arranging = false;
            ForgetLayoutRequest();
        }
    }

    /// <summary>
    /// Moving a card during layout asks this grid for layout again, and Mono's Windows Forms keeps
    /// the arguments of such a deferred request (naming the card) until the next one. A
    /// suspended request without a control replaces them, so a removed card is not held here.
    /// </summary>
    private void ForgetLayoutRequest()
    {
        SuspendLayout();
        PerformLayout();
        ResumeLayout(false);
    }

    private static void SetWidth(Control card, int width)
    {
        if (card.AutoSize)
        {
            // An auto-sized card would take its content's width; equal minimum and maximum widths
            // hold it at the column width and let its height follow the content.
            if (card.MinimumSize.Width != width || card.MaximumSize.Width != width)
            {
                card.MinimumSize = Size.Empty;
                card.MaximumSize = new Size(width, 0);
                card.MinimumSize = new Size(width, 0);
            }
        }
        if (card.Width != width) card.Width = width;
    }

    public override Size GetPreferredSize(Size proposedSize) => new(Width, contentHeight);

    protected override void OnControlAdded(ControlEventArgs e)
    {
        e.Control.ControlAdded += ContentChanged;
        e.Control.ControlRemoved += ContentChanged;
        base.OnControlAdded(e);
    }

    protected override void OnControlRemoved(ControlEventArgs e)
    {
        e.Control.ControlAdded -= ContentChanged;
        e.Control.ControlRemoved -= ContentChanged;
        fitted.Remove(e.Control);
        base.OnControlRemoved(e);
        ForgetLayoutRequest();
    }

    /// <summary>New or removed content inside a card needs a new fit at the same width.</summary>
    private void ContentChanged(object? sender, ControlEventArgs e)
    {
        if (sender is Control card) fitted.Remove(card);
    }

    protected override void OnPaintBackground(PaintEventArgs e) => LiquidGlass.ClearParentGlass(e.Graphics, this);

    private sealed class CardLayout : LayoutEngine
    {
        public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
        {
            var grid = (NativeCardGrid)container;
            grid.ArrangeCards();
            // An auto-sized grid may have changed height, so the parent lays out again.
            return grid.AutoSize;
        }
    }
}
