/*
 * Shows a borderless command palette: a search box in a custom-painted header sits above an
 * owner-drawn list of matching commands, and choosing a row closes the dialog and runs that
 * command's action. Each keystroke runs Filter, which rebuilds the filtered list and the visible
 * rows together, so a row index always points into filtered. Matches and Fold do the searching:
 * both the query and the entry text are lowercased and stripped of diacritics before comparison.
 * RunningApp is a separate record whose ToString formats a process summary for display.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// KeyPreview is set, so the form's KeyDown handler sees Up, Down, Enter and Escape first, while
/// keyboard focus stays in the search box.
/// </summary>
sealed class CommandPaletteDialog : Form
{
    public sealed record CommandEntry(string Title, string Category, Action Execute);

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute", ExactSpelling = true)]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, uint size);

    private readonly TextBox searchBox = new();
    private readonly ListBox resultsBox = new();
    private readonly List<CommandEntry> catalog;
    /// <summary>
    /// Holds the entries in the same order as resultsBox.Items, which lets DrawItem and RunSelected
    /// use a list index directly.
    /// </summary>
    private List<CommandEntry> filtered = new();
    /// <summary>
    /// Both fonts are created here and released in Dispose. The fonts passed into the constructor
    /// belong to the caller and are not disposed.
    /// </summary>
    private readonly Font titleFont;
    private readonly Font badgeFont;

    public CommandPaletteDialog(List<CommandEntry> entries, Font regular, Font mono, Font bold)
    {
        catalog = entries;
        titleFont = new Font(UiTheme.TextFamily, 9.6f, FontStyle.Bold);
        badgeFont = new Font(UiTheme.NumberFamily, 7.5f, FontStyle.Bold);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 440);
        BackColor = UiTheme.Panel;
        ForeColor = UiTheme.Text;
        DoubleBuffered = true;
        KeyPreview = true;
        Padding = new Padding(10);

        HandleCreated += delegate
        {
            // The DWM attributes are applied only on Windows build 22000 or later; on older
            // systems the window keeps its default frame. Return codes are discarded, so a refused
            // attribute has no visible effect beyond the look.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            {
                int corner = 2;
                int dark = 0;
                _ = DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int));
                _ = DwmSetWindowAttribute(Handle, 33, ref corner, sizeof(int));
            }
        };

        // The left padding leaves room for the search glyph and the right padding for the ESC
        // badge, so the docked search box never overlaps either.
        Panel header = new() { Dock = DockStyle.Top, Height = 54, Padding = new Padding(44, 15, 76, 12), BackColor = UiTheme.Raised };
        header.Paint += delegate (object? _, PaintEventArgs e)
        {
            // Scales against the header rather than resultsBox, so header drawing follows the
            // header's own scaling.
            int Px(int value) => UiTheme.Px(header, value);
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // „Search" w stylu Fluent.
            TextRenderer.DrawText(graphics, "\uE721", SearchGlyphFont,
                new Rectangle(Px(12), 0, Px(26), header.Height), LiquidGlass.RimMint, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // The key cap is right-aligned 14 scaled units from the edge and centred vertically:
            // with a 54-high header and scale 1, Y = (54 - 22) / 2 = 16.
            Rectangle escKey = new(header.Width - Px(62), (header.Height - Px(22)) / 2, Px(48), Px(22));
            using (var path = UiTheme.Rounded(escKey, Px(6)))
            using (var fill = new SolidBrush(UiTheme.Adapt(Color.FromArgb(228, 236, 248))))
            {
                graphics.FillPath(fill, path);
                using var pen = new Pen(Color.FromArgb(190, 204, 224), 1);
                graphics.DrawPath(pen, path);
            }
            TextRenderer.DrawText(graphics, "ESC", badgeFont, escKey, UiTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            using var bottomLine = new Pen(UiTheme.Border);
            graphics.DrawLine(bottomLine, Px(8), header.Height - 1, header.Width - Px(8), header.Height - 1);
        };
        searchBox.BorderStyle = BorderStyle.None;
        searchBox.BackColor = UiTheme.Raised;
        searchBox.ForeColor = UiTheme.Text;
        searchBox.Font = regular;
        searchBox.Dock = DockStyle.Fill;
        searchBox.PlaceholderText = "Wpisz nazwę narzędzia, gry lub funkcji (np. FPS, DNS, RAM, Mysz, Timer)…";
        header.Controls.Add(searchBox);
        resultsBox.Dock = DockStyle.Fill;
        resultsBox.BackColor = UiTheme.Panel;
        resultsBox.ForeColor = UiTheme.Text;
        resultsBox.BorderStyle = BorderStyle.None;
        resultsBox.Font = regular;
        resultsBox.DrawMode = DrawMode.OwnerDrawFixed;
        resultsBox.ItemHeight = 40;
        resultsBox.IntegralHeight = false;
        resultsBox.DrawItem += delegate (object? _, DrawItemEventArgs e)
        {
            // WinForms can request index -1 or a stale index while the items are being rebuilt, so
            // anything outside filtered is skipped.
            if (e.Index < 0 || e.Index >= filtered.Count)
            {
                return;
            }
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (var background = new SolidBrush(resultsBox.BackColor))
            {
                graphics.FillRectangle(background, e.Bounds);
            }
            var cell = new Rectangle(e.Bounds.X + Px(6), e.Bounds.Y + Px(2), e.Bounds.Width - Px(12), e.Bounds.Height - Px(4));
            if (selected)
            {
                // Tylko aktywna komenda dostaje szklane zaokrąglenie.
                LiquidGlass.PaintGlassSurface(graphics, cell, Px(8), selected: true, neutral: false, edgeScale: 1.15f);
            }
            var entry = filtered[e.Index];
            // The switch compares the raw category string, so a category spelled differently falls
            // through to the violet default.
            Color badgeAccent = entry.Category switch
            {
                "GRACZ" => LiquidGlass.RimMint,
                "PAMIĘĆ" => LiquidGlass.RimSky,
                "SIEĆ" => UiTheme.Good,
                "POLECENIE" => UiTheme.Amber,
                _ => LiquidGlass.RimViolet,
            };
            var badge = new Rectangle(cell.X + Px(10), cell.Y + (cell.Height - Px(20)) / 2, Px(78), Px(20));
            using (var path = UiTheme.Rounded(badge, Px(10)))
            using (var fill = new SolidBrush(Color.FromArgb(selected ? 45 : 26, badgeAccent)))
            {
                graphics.FillPath(fill, path);
                using var outline = new Pen(Color.FromArgb(selected ? 140 : 75, badgeAccent), 1);
                graphics.DrawPath(outline, path);
            }
            TextRenderer.DrawText(graphics, entry.Category.ToUpperInvariant(), badgeFont, badge, badgeAccent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // A selected row reserves more width on the right for the Enter hint. With a 600-wide
            // cell at scale 1, the title gets 600 - 88 - 76 - 12 = 424 when selected and 486
            // otherwise. Math.Max keeps the width at 20 or more.
            int hintWidth = selected ? Px(76) : Px(14);
            var textRect = new Rectangle(badge.Right + Px(12), cell.Y, Math.Max(20, cell.Right - badge.Right - hintWidth - Px(12)), cell.Height);
            TextRenderer.DrawText(graphics, entry.Title, selected ? titleFont : regular, textRect, UiTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (selected)
            {
                var enterHint = new Rectangle(cell.Right - Px(68), cell.Y + (cell.Height - Px(20)) / 2, Px(58), Px(20));
                TextRenderer.DrawText(graphics, "Enter ↵", badgeFont, enterHint, LiquidGlass.RimMint, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
        };
        Controls.Add(resultsBox);
        // The header is added after resultsBox so that it is docked first and claims the top
        // strip; the Fill list then takes the remaining space.
        Controls.Add(header);
        searchBox.TextChanged += delegate { Filter(searchBox.Text); };
        // A single click runs the command, not only a double click.
        resultsBox.Click += delegate { RunSelected(); };
        resultsBox.DoubleClick += delegate { RunSelected(); };
        KeyDown += delegate (object? _, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                RunSelected();
            }
            else if (e.KeyCode == Keys.Down && resultsBox.Items.Count > 0)
            {
                e.Handled = true;
                // With no selection, SelectedIndex is -1, so the first Down press moves to row 0.
                // The Min and Max calls clamp movement at both ends of the list.
                resultsBox.SelectedIndex = Math.Min(resultsBox.Items.Count - 1, resultsBox.SelectedIndex + 1);
            }
            else if (e.KeyCode == Keys.Up && resultsBox.Items.Count > 0)
            {
                e.Handled = true;
                resultsBox.SelectedIndex = Math.Max(0, resultsBox.SelectedIndex - 1);
            }
        };
        Paint += delegate (object? _, PaintEventArgs e)
        {
            var rim = new Rectangle(1, 1, Width - 3, Height - 3);
            LiquidGlass.PaintGlassSurface(e.Graphics, rim, 14, selected: true, neutral: false, edgeScale: 1.3f);
        };
        Shown += delegate
        {
            // An empty query folds to no words, and All over no words is true, so every catalog
            // entry is listed and row 0 is selected.
            Filter("");
            searchBox.Focus();
        };
    }

    private static readonly Font SearchGlyphFont = new("Segoe Fluent Icons", 12, FontStyle.Regular);

    /// <summary>A palette over the catalog given through Commands, in the system font.</summary>
    internal CommandPaletteDialog() : this([], SystemFonts.DefaultFont, SystemFonts.DefaultFont, SystemFonts.DefaultFont) { }

    /// <summary>
    /// The init accessor replaces the catalog after construction; the parameterless constructor
    /// depends on it to supply entries.
    /// </summary>
    internal List<CommandEntry> Commands { get => catalog; init => catalog = value; }

    /// <summary>Title of the first entry the query matches (the row Enter would run), or null.</summary>
    internal string? MatchCount(string query) => catalog.FirstOrDefault(c => Matches(c, query))?.Title;

    /// <summary>
    /// Row geometry in DrawItem is scaled through the list box through this helper.
    /// </summary>
    private int Px(int value) => UiTheme.Px(resultsBox, value);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            titleFont.Dispose();
            badgeFont.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Fonetyczne dopasowanie: „ł" oraz „l", a także diakrytyki PL.</summary>
    internal static bool Matches(CommandEntry entry, string query)
    {
        // The haystack holds the raw title and category plus their translations, so a query can
        // match either language.
        string haystack = Fold(entry.Title + " " + entry.Category + " " + UiText.Translate(entry.Title) + " " + UiText.Translate(entry.Category));
        // Every space-separated query word must occur somewhere in the haystack by ordinal
        // comparison, and word order does not matter. For example, "pamiec ram" matches an entry
        // with category "PAMIĘĆ" whose title contains "RAM", after both sides are folded.
        return Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word => haystack.Contains(word, StringComparison.Ordinal));
    }

    internal static string Fold(string text)
    {
        var builder = new System.Text.StringBuilder(text.Length);
        // The ł is replaced explicitly because it has no decomposition under FormD. Letters such
        // as ę and ć split into a base letter plus a combining mark, which the loop below then
        // drops, so "Ęć" becomes "ec".
        string lower = text.ToLowerInvariant().Replace('ł', 'l').Normalize(System.Text.NormalizationForm.FormD);
        foreach (char c in lower)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }

    private void Filter(string query)
    {
        // Each call reruns Matches over the whole catalog and resets the selection to the first
        // row.
        filtered = catalog.Where(c => Matches(c, query)).ToList();
        // BeginUpdate and EndUpdate keep the list from repainting once per added item.
        resultsBox.BeginUpdate();
        resultsBox.Items.Clear();
        foreach (var entry in filtered)
        {
            // The row text is the translated title, but DrawItem paints from
            // filtered[e.Index].Title, so the item strings mainly keep the list's item count
            // aligned with filtered.
            resultsBox.Items.Add(UiText.Translate(entry.Title));
        }
        if (resultsBox.Items.Count > 0)
        {
            resultsBox.SelectedIndex = 0;
        }
        resultsBox.EndUpdate();
    }

    private void RunSelected()
    {
        int index = resultsBox.SelectedIndex;
        if (index >= 0 && index < filtered.Count)
        {
            // The action is captured before Close, and it runs only after the dialog has set its
            // result and closed. Any window the command opens therefore does not appear beneath
            // the palette.
            Action action = filtered[index].Execute;
            DialogResult = DialogResult.OK;
            Close();
            action();
        }
    }
}

public sealed record RunningApp(string Name, string Title, string Path, int Count, long MemoryMb, bool HasWindow, bool IsGame, ProcessRow Main)
{
    /// <summary>
    /// Count &gt; 1 adds a process-count segment. For example, Count 3 and MemoryMb 512 give "Title
    /// · 3 procesy · 512 MB", while Count 1 gives "Title · 512 MB".
    /// </summary>
    public override string ToString() => Title + " · " + (Count > 1 ? Count + " procesy · " : "") + MemoryMb + " MB";
}
