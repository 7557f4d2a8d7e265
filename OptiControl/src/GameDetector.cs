using System.Diagnostics;
using System.Text.Json.Serialization;

namespace OptiControl;

/// <summary>
/// Slim live snapshot of everything running on the machine, shaped for the
/// "Aplikacje" manager: one row per distinct program (processes sharing a name
/// folded together), games first, each carrying an icon path and a human
/// description. Built on a background worker - process enumeration and path
/// probing block.
/// </summary>
public static class RunningApps
{
    /// <summary>One live window process. Immutable value the scan is built from.</summary>
    public sealed record Sample(
        int Pid, long StartTicks, string Name, string Path, string Description,
        long MemoryMb, bool HasWindow);

    /// <summary>
    /// Group raw samples into the rows the manager shows. Pure - no process or
    /// registry access - so the rule "one row per program, games first" is
    /// verified without a live Windows session. Sorting: games first, then
    /// programs with a window, then alphabetical.
    /// </summary>
    public static List<RunningApp> Group(
        IEnumerable<Sample> samples, bool includeBackground, Func<string, bool> isGame)
    {
        var rows = new List<RunningApp>();
        // Rows are keyed by process name ignoring case, so two executables with the same name from
        // different folders fold into one row, and the row's path and icon come from the lead
        // process only.
        foreach (var grp in samples.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            bool game = isGame(grp.Key);
            bool window = grp.Any(s => s.HasWindow);
            // Games are kept even without a window, so a game that hides its window or runs a
            // launcher-less helper still appears when background programs are filtered out.
            if (!game && !window && !includeBackground) continue;
            // The row stands for the program itself: in a multi-window app prefer the
            // window-owning process and its real description over a helper's.
            var lead = grp.OrderByDescending(s => s.HasWindow)
                          .ThenByDescending(s => s.MemoryMb).First();
            // A description of only whitespace counts as missing, so the process name is shown
            // instead of a blank title.
            string title = string.IsNullOrWhiteSpace(lead.Description) ? lead.Name : lead.Description.Trim();
            var lt = new ProcessRow
            {
                Id = lead.Pid, StartedUtcTicks = lead.StartTicks,
                Name = lead.Name, Path = lead.Path, MemoryMb = lead.MemoryMb,
            };
            // Count and memory are summed over every process in the group, while id, start time
            // and path belong to the lead alone.
            rows.Add(new RunningApp(
                grp.Key, title, lead.Path, grp.Count(), grp.Sum(s => s.MemoryMb),
                window, game, lt));
        }

        // Bools sort false before true, so descending order puts games first and windowed programs
        // next; the title breaks ties in the user's culture, not ordinally.
        return rows
            .OrderByDescending(a => a.IsGame)
            .ThenByDescending(a => a.HasWindow)
            .ThenBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>True when the process is FiveM/GTA, a catalogued game or a user's own custom game.</summary>
    public static bool IsGame(string name)
    {
        if (FiveMClient.IsGameProcess(name) || UniversalGameDetector.KnownGames.ContainsKey(name)) return true;
        // The custom set is locked on itself, so any code changing it must take the same lock, or
        // this check can read it mid-change.
        lock (UniversalGameDetector.CustomGames) return UniversalGameDetector.CustomGames.Contains(name);
    }

    /// <summary>Current state of every allowed process. Slow - run off the UI thread.</summary>
    public static List<RunningApp> Scan(bool includeBackground = false)
    {
        var samples = new List<Sample>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    // Disallowed processes are skipped before any module or path access, which
                    // avoids the slow and often failing probes for them.
                    if (!PriorityTarget.Allowed(p)) continue;
                    // Reading the main module or start time of another process can throw for
                    // protected or exiting processes; the outer filter drops such a process
                    // instead of aborting the scan.
                    string path = p.MainModule?.FileName ?? "";
                    string desc = "";
                    try { desc = path.Length > 0 ? FileVersionInfo.GetVersionInfo(path).FileDescription ?? "" : ""; }
                    catch (FileNotFoundException) { }
                    samples.Add(new Sample(
                        p.Id, p.StartTime.ToUniversalTime().Ticks, p.ProcessName, path, desc,
                        p.WorkingSet64 / (1024 * 1024), p.MainWindowHandle != IntPtr.Zero));
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                    or InvalidOperationException or NotSupportedException) { }
            }
        }
        return Group(samples, includeBackground, IsGame);
    }

    /// <summary>
    /// Nulls are cached too, so a path whose icon failed to load is not retried on every repaint.
    /// </summary>
    private static readonly Dictionary<string, System.Drawing.Bitmap?> icons =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The program's own icon, loaded once per path and kept. <c>Icon.ExtractAssociatedIcon</c>
    /// returns its own copy, so the bitmap lives on after the icon is disposed and is released
    /// with the process.
    /// </summary>
    public static System.Drawing.Bitmap? Icon(string path)
    {
        if (path.Length == 0) return null;
        // Painting and a background scan may both ask for icons; the lock keeps the shared
        // dictionary consistent and extraction happens at most once per path.
        lock (icons)
        {
            if (icons.TryGetValue(path, out var hit)) return hit;
            System.Drawing.Bitmap? bmp = null;
            try
            {
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (ico != null) bmp = ico.ToBitmap();
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { }
            return icons[path] = bmp;
        }
    }
}

/// <summary>
/// The manager's program list: icon on the left, the program's name and a short
/// description, and a small action button at the right (by default 'Dodaj' - add).
/// Owner-drawn like the rest of the theme, and keyboard-reachable:
/// selecting a row and pressing Enter or Space counts as the click, so the
/// button needs no tab stop of its own.
/// </summary>
internal sealed class ProgramRows : ListBox
{
    public string ActionGlyph { get; set; } = "+";
    public string ActionName { get; set; } = "Dodaj";

    /// <summary>Icons, titles and rows live in the item itself: this paints what its owner describes.</summary>
    public Func<object, (string Name, string Detail, string? Icon, bool Game)>? Describe;

    /// <summary>The button or Enter/Space on the row that was pressed.</summary>
    public event Action<object>? ActionClicked;

    private int hover = -1;

    public ProgramRows()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        BorderStyle = BorderStyle.None;
        IntegralHeight = false;
        BackColor = UiTheme.Panel;
        ForeColor = UiTheme.Text;
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Set after the handle exists so the pixel scale for this control's display is known; a
        // fixed 44 would be too small on high-DPI screens.
        ItemHeight = UiTheme.Px(this, 44);
    }

    private Rectangle ButtonRect(Rectangle row)
    {
        int d = UiTheme.Px(this, 28);
        // Example: at 100% scale the button is 28 pixels square, 10 from the row's right edge, and
        // centred vertically in a 44-pixel row at an 8-pixel offset.
        return new Rectangle(row.Right - d - UiTheme.Px(this, 10), row.Y + (row.Height - d) / 2, d, d);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = IndexFromPoint(e.Location);
        // Repaint only when the hovered row changes, not on every mouse move.
        if (i != hover) { hover = i; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = -1; Invalidate(); base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int i = IndexFromPoint(e.Location);
        // A single click fires only on the button itself; elsewhere it just selects the row.
        if (i >= 0 && ButtonRect(GetItemRectangle(i)).Contains(e.Location))
            ActionClicked?.Invoke(Items[i]);
        base.OnMouseClick(e);
    }

    /// <summary>Runs the action for the row at the given index, as its button would.</summary>
    internal void Activate(int index)
    {
        if (index >= 0 && index < Items.Count) ActionClicked?.Invoke(Items[index]);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        int i = IndexFromPoint(e.Location);
        if (i >= 0) ActionClicked?.Invoke(Items[i]);
        base.OnMouseDoubleClick(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Space and Enter act on the selected row so the list needs no separate focusable buttons;
        // Handled keeps the key from also being processed as a normal list key.
        if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && SelectedItem != null)
        {
            ActionClicked?.Invoke(SelectedItem);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        int P(int gy) => UiTheme.Px(this, gy);
        // The list raises a draw with index -1 when it is empty, and Items would throw for it.
        if (e.Index < 0) return;
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool hc = SystemInformation.HighContrast;
        bool selected = (e.State & DrawItemState.Selected) != 0;
        using (var bg = new SolidBrush(hc
            ? (selected ? SystemColors.Highlight : SystemColors.Window)
            : (selected ? UiTheme.Adapt(Color.FromArgb(232, 240, 254))
                        : e.Index == hover ? UiTheme.Raised : UiTheme.Panel)))
            g.FillRectangle(bg, e.Bounds);

        var item = Items[e.Index];
        // Without a describer the item's own text becomes the title, with no icon and no game tag.
        var (title, detail, icon, game) = Describe?.Invoke(item) ?? (item.ToString() ?? "", "", null, false);

        // Icon first: the program's own, falling back to its initial on a soft chip.
        var icon_r = new Rectangle(e.Bounds.X + P(10), e.Bounds.Y + (e.Bounds.Height - P(24)) / 2, P(24), P(24));
        var bmp = icon == null ? null : RunningApps.Icon(icon);
        if (bmp != null)
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, icon_r);
        }
        else
        {
            using var chip = UiTheme.Rounded(icon_r, P(6));
            using var cb = new SolidBrush(hc ? SystemColors.Control : UiTheme.Adapt(Color.FromArgb(226, 232, 240)));
            g.FillPath(cb, chip);
            TextRenderer.DrawText(g, title.Length > 0 ? title[..1].ToUpperInvariant() : "?",
                Font, icon_r, hc ? SystemColors.WindowText : UiTheme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        var btn = ButtonRect(e.Bounds);
        int left = icon_r.Right + P(10);
        // The text column ends 8 pixels before the button so ellipsized titles never run under it.
        int width = btn.X - left - P(8);

        // Title in bold, the detail line muted beneath it.
        var strong = hc ? (selected ? SystemColors.HighlightText : SystemColors.WindowText) : UiTheme.Text;
        using var bold = new Font(Font, FontStyle.Bold);
        const TextFormatFlags fl = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        // Capped at the column width so the game tag's position follows the visible, possibly
        // truncated title.
        int title_w = System.Math.Min(width, TextRenderer.MeasureText(g, title, bold).Width);
        TextRenderer.DrawText(g, title, bold, new Rectangle(left, e.Bounds.Y + P(5), width, P(20)), strong, fl);
        // In high contrast the tag is left out, since its fixed green colours ignore the system
        // palette.
        if (game && !hc)
        {
            // A small game tag beside the title, where there is room before the button.
            string tag = UiText.Translate("Gra");
            var tsz = TextRenderer.MeasureText(g, tag, Font);
            var trc = new Rectangle(left + title_w + P(6), e.Bounds.Y + P(6), tsz.Width + P(4), P(17));
            // The tag is dropped rather than clipped when it would reach within 4 pixels of the
            // button.
            if (trc.Right < btn.X - P(4))
            {
                using var chip = UiTheme.Rounded(trc, P(8));
                using var fill = new SolidBrush(Color.FromArgb(30, UiTheme.Good));
                g.FillPath(fill, chip);
                TextRenderer.DrawText(g, tag, Font, trc,
                    Color.FromArgb(4, 120, 87), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
        if (detail.Length > 0)
            TextRenderer.DrawText(g, detail, Font, new Rectangle(left, e.Bounds.Y + P(23), width, P(18)),
                hc ? strong : UiTheme.Muted, fl);

        // The action: a quiet button at the row's right.
        using (var chip = UiTheme.Rounded(btn, P(8)))
        {
            using var fill = new SolidBrush(hc ? SystemColors.Control : UiTheme.Raised);
            g.FillPath(fill, chip);
            using var border = new Pen(hc ? SystemColors.WindowText : UiTheme.Border);
            g.DrawPath(border, chip);
        }
        using var glyph = new Pen(hc ? SystemColors.WindowText : UiTheme.Text,
                                  System.Math.Max(1.6f, P(2) * 0.9f))
        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        float cx = btn.X + btn.Width / 2f, cy = btn.Y + btn.Height / 2f, r = P(5);
        // The glyph is drawn as lines rather than text so it stays crisp at any scale; '›' draws a
        // chevron, '+' a cross, and any other value only a horizontal bar.
        if (ActionGlyph == "›")
            g.DrawLines(glyph, new[] { new PointF(cx - r / 2, cy - r), new PointF(cx + r / 2, cy), new PointF(cx - r / 2, cy + r) });
        else
        {
            g.DrawLine(glyph, cx - r, cy, cx + r, cy);
            if (ActionGlyph == "+") g.DrawLine(glyph, cx, cy - r, cx, cy + r);
        }
    }

}
