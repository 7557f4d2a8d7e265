/*
 * Builds the change-history page: a restore-everything card, a Windows restore-point card, filter
 * tabs, a paged list of stored change records grouped by local day, and a JSON report export. The
 * filter and page offset are static, so they outlive this instance and are read again by the next
 * HistoryView built after each Shell.Navigate("safety") call made by tabs, pager, refresh and
 * undo. Each record row shows its before and desired state, and pending records get an undo button
 * that restores them through ChangeManager.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace OptiControl.Wpf;

public sealed class HistoryView : GlassPage
{
    /// <summary>
    /// Holds one of the four tab labels below; the record filter switches on these exact strings.
    /// </summary>
    static string filter = "Wszystkie";
    /// <summary>
    /// Index of the first record on the current page; it is clamped against the filtered count on
    /// every build.
    /// </summary>
    static int offset;
    const int PageSize = 15;

    internal HistoryView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Ochrona / Historia zmian", "Historia i przywracanie", "Sprawdź stan przed i po zmianie. Cofanie chroni ustawienia zmienione poza OptiControl.");
        int pending = changes.SnapshotRecords().Count(r => r.Pending);
        RestoreAllButton = Btn("Przywróć wszystko", async () => { await RestoreEverythingFlow(this, Shell, Classic); Shell.Navigate("safety"); }, true);
        Add(HeroCard("\uE777", "Przywróć wszystko do stanu sprzed OptiControl", T("Wyłącza profile i cofa wszystkie zapisane zmiany jednym przyciskiem. Przed wykonaniem zobaczysz listę. Otwarte zmiany: ") + pending + ".", RestoreAllButton));
        var restoreOutput = Mono("");
        restoreOutput.Visibility = Visibility.Collapsed;
        Add(HeroCard("\uE81C", "Punkt przywracania Windows", "Dodatkowa ochrona przed zmianami systemowymi. Wymaga administratora i włączonej ochrony systemu. Nie zastępuje kopii plików użytkownika.", Btn("Odzyskiwanie Windows", () => Open("ms-settings:recovery")), Btn("Utwórz punkt przywracania", async () => { await Classic.WorkFromShell(async () => { restoreOutput.Visibility = Visibility.Visible; restoreOutput.Text = await Maintenance.RestorePoint(); }, "Sprawdzono wynik tworzenia punktu przywracania."); }, true)));
        Add(restoreOutput);
        // Order must match the tabs, because the selected index maps straight back into this
        // array.
        string[] filters = ["Wszystkie", "Otwarte", "Do odzyskania", "Przywrócone"];
        var tabs = new ListBox { Style = S("Segments"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var item in filters) tabs.Items.Add(new ListBoxItem { Content = T(item) });
        // An unknown filter gives IndexOf -1, which is clamped to the first tab. The index is set
        // before the handler is attached, so this does not trigger a navigation.
        tabs.SelectedIndex = Math.Max(0, Array.IndexOf(filters, filter));
        // Changing the tab resets paging to the first page before rebuilding.
        tabs.SelectionChanged += (_, _) => { filter = filters[Math.Max(0, tabs.SelectedIndex)]; offset = 0; Shell.Navigate("safety"); };
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(tabs);
        var tools = Buttons(Btn("Eksportuj raport JSON", ExportReport), Btn("Odśwież", () => Shell.Navigate("safety")));
        tools.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(tools, 1);
        grid.Children.Add(tools);
        Add(grid);
        // Reverses the stored order, then keeps pending records for the open filter, NeedsRecovery
        // or Prepared for the recovery filter, and Restored or RolledBack for the restored filter.
        var records = changes.Store.Records.AsEnumerable().Reverse().Where(r => filter switch { "Otwarte" => r.Pending, "Do odzyskania" => r.Status is "NeedsRecovery" or "Prepared", "Przywrócone" => r.Status is "Restored" or "RolledBack", _ => true }).ToList();
        Count = records.Count;
        // Largest allowed offset is the start of the last page: with 40 records, 39 / 15 * 15 =
        // 30. With 0 records, integer division of -1 gives 0.
        offset = Math.Clamp(offset, 0, Math.Max(0, (records.Count - 1) / PageSize * PageSize));
        if (records.Count == 0) Add(HeroCard("\uE81C", "Brak zmian w tym widoku", "Zapisane operacje pojawią się tutaj wraz z poprzednim stanem i wynikiem weryfikacji.", Btn("Przejdź do ustawień", () => Shell.Navigate("tweaks"))));
        // A date header is written whenever the local date changes between rows, so a page that
        // starts mid-day repeats that day's header.
        DateTime? day = null;
        foreach (var record in records.Skip(offset).Take(PageSize))
        {
            var d = record.CreatedUtc.ToLocalTime().Date;
            if (day != d) { Section(d == DateTime.Today ? "Dzisiaj" : d.ToString("dd MMMM yyyy")); day = d; }
            Add(RecordRow(record));
        }
        // The pager appears only when more than one page exists. "Next" advances only if a further
        // page starts below the count, e.g. offset 30 of 40 stays put and shows 31–40.
        if (records.Count > PageSize) Add(Buttons(Btn("Poprzednie", () => { offset = Math.Max(0, offset - PageSize); Shell.Navigate("safety"); }), Muted($"{offset + 1}–{Math.Min(offset + PageSize, records.Count)} z {records.Count}", 0), Btn("Następne", () => { if (offset + PageSize < records.Count) offset += PageSize; Shell.Navigate("safety"); })));
        Add(Card("Weryfikacja plików Windows", "SFC /verifyonly i DISM /ScanHealth są dostępne w Narzędziach Windows. Uruchamiaj je przy konkretnym problemie, nie jako codzienny benchmark.", Buttons(Btn("Otwórz narzędzia Windows", () => Shell.Navigate("windows-tools")))));
        WpfText.Translate(this);
    }

    internal Button RestoreAllButton { get; }
    internal int Count { get; }

    /// <summary>
    /// Builds one record row: a status dot, title with time and status, a before → desired summary,
    /// and action buttons.
    /// </summary>
    Border RecordRow(ChangeRecord record)
    {
        // NeedsRecovery is tested first, so it shows red even for a pending record; other pending
        // records are amber and the rest green.
        Brush color = record.Status == "NeedsRecovery" ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : record.Pending ? new SolidColorBrush(Color.FromRgb(217, 119, 6)) : new SolidColorBrush(Color.FromRgb(16, 185, 129));
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Background = color, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 14, 0) });
        var body = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        body.Children.Add(new TextBlock { Text = T(record.Title), FontWeight = FontWeights.SemiBold, Foreground = B("OptiText"), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = record.CreatedUtc.ToLocalTime().ToString("HH:mm") + " · " + T(MainForm.ChangeStatus(record.Status)), Foreground = color, FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
        var changeText = Mono(MainForm.SummarizeChange(record.Before) + "  →  " + MainForm.SummarizeChange(record.Desired));
        changeText.FontSize = 11.5;
        changeText.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(changeText);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(Btn("Szczegóły", () => MessageBox.Show(Window.GetWindow(this), record.Title + "\n\n" + record.Detail + "\n" + T("Cel: ") + record.Target + "\n\n" + T("Przed:") + "\n" + record.Before + "\n\n" + T("Po / żądany stan:") + "\n" + record.Desired, T("Szczegóły zmiany"))));
        // Only pending records can be undone from here.
        if (record.Pending)
        {
            // The restore runs on a worker thread inside WorkFromShell, then the page is rebuilt
            // so the row reflects its new status.
            var restoreButton = Btn("Cofnij", async () => { await Classic.WorkFromShell(() => Task.Run(() => Changes.Restore(record)), "Przywrócono i potwierdzono poprzedni stan."); Shell.Navigate("safety"); }, true);
            restoreButton.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(restoreButton);
        }
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        var row = new Border { Style = S("GlassRow"), Child = grid };
        // Gives the row an accessible name, since the border itself has no text.
        AutomationProperties.SetName(row, record.Title);
        return row;
    }

    /// <summary>
    /// Writes the whole stored history, not just the filtered page, together with a health
    /// snapshot, to a user-chosen JSON file.
    /// </summary>
    void ExportReport()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Raport JSON|*.json", FileName = "OptiControl-raport.json" };
        // ShowDialog returns bool?, so cancel and null both end the export.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try { File.WriteAllText(dialog.FileName, Json.Encode(new { app = "0.7.0", createdUtc = DateTime.UtcNow, health = HealthSnapshot.Read(), history = Changes.Store.Records })); Status("✔ Raport JSON zapisany lokalnie."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status(T("Eksport nieudany: ") + ex.Message); }
    }
    /// <summary>
    /// UseShellExecute is needed so a URI such as ms-settings: is handed to the shell instead of
    /// started as an executable.
    /// </summary>
    void Open(string uri) { try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Status(ex.Message); } }
}
