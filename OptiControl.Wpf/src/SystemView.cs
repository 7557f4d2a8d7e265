/*
 * Shows the Windows settings of one section at a time and keeps each row's on/off state in step
 * with what Windows reports. Show rebuilds the rows as bindable SystemRowModel objects and starts
 * background reads that fill them in as they finish. readGeneration goes up each time the rows are
 * replaced, so late results for rows that are gone are dropped. A checkbox toggle writes through
 * classic.ToggleSystemTweakAsync and then reads that row again. After every read, UpdateBadges
 * recounts the recommended and active totals, and sections that are not switch lists get
 * SystemToolSections in place of rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

// System: ustawienia Windows z aktualnym stanem i przełącznikiem wykonującym zapis
// przez MainForm.ToggleSystemTweakAsync.

namespace OptiControl.Wpf;

public sealed class SystemRowModel : INotifyPropertyChanged
{
    public SystemRowModel(SystemTweak tweak)
    {
        Tweak = tweak;
        Title = UiText.Translate(tweak.Title);
        // Descriptions over 200 characters are cut to 197 plus an ellipsis, so a 250-character
        // text becomes 198 characters. The cut happens before translation, so the shortened text
        // is what gets translated.
        Description = UiText.Translate(tweak.Description.Length > 200
            ? tweak.Description.Substring(0, 197) + "…" : tweak.Description);
        // Technical holds the full, uncut description plus the technical text, and adds a warning
        // only for tweaks not marked Safe.
        Technical = UiText.Translate(tweak.Description) + "\n\n"
                    + tweak.Technical
                    + (tweak.Safe
                        ? ""
                        : "\n\n" + UiText.Translate("Sprawdź przed zmianą — to ustawienie może mieć skutki uboczne."));
    }

    public SystemTweak Tweak { get; }
    public string Title { get; }
    public string Description { get; }
    public string Technical { get; }
    public string AdvancedText { get => UiText.Translate("ZAAWANSOWANE"); }
    /// <summary>
    /// The advanced badge appears only on tweaks that are not Safe.
    /// </summary>
    public System.Windows.Visibility AdvancedVisibility { get => Tweak.Safe ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }

    /// <summary>
    /// null means the state has not been read yet or the last read failed.
    /// </summary>
    private bool? on;
    public bool? On { get => on; set { on = value; Changed(nameof(On)); } }
    private string detail = UiText.Translate("Odczytywanie stanu Windows…");
    public string Detail { get => detail; set { detail = value; Changed(nameof(Detail)); } }
    private bool ready;
    /// <summary>
    /// Ready becomes true only after a successful read, and goes back to false while a read or a
    /// write is in progress.
    /// </summary>
    public bool Ready { get => ready; set { ready = value; Changed(nameof(Ready)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public partial class SystemView : UserControl
{
    private readonly ShellWindow shell;
    private readonly MainForm classic;
    private readonly ChangeManager changes;
    private string section;
    /// <summary>
    /// Each read batch captures this value, and a result is applied only if the value has not
    /// changed since.
    /// </summary>
    private int readGeneration;
    /// <summary>
    /// Holds the task of the latest read batch so it can be awaited. It starts out completed.
    /// </summary>
    internal Task Reading { get; private set; } = Task.CompletedTask;

    internal SystemView(ShellWindow shell, MainForm classic, ChangeManager changes)
    {
        this.shell = shell;
        this.classic = classic;
        this.changes = changes;
        InitializeComponent();
        // A stored section that is not a known key falls back to "games".
        section = SystemTweaks.SectionKeys.Contains(classic.SystemSection) ? classic.SystemSection : "games";
        foreach (var title in SystemTweaks.SectionTitles)
            Tabs.Items.Add(new ListBoxItem { Content = UiText.Translate(title) });
        // The index is set before the handler is attached, so it does not trigger an extra Show.
        // The constructor calls Show itself at the end.
        Tabs.SelectedIndex = Array.IndexOf(SystemTweaks.SectionKeys, section);
        Tabs.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared, and there is no section to show
            // then.
            if (Tabs.SelectedIndex < 0) return;
            section = SystemTweaks.SectionKeys[Tabs.SelectedIndex];
            // Writing the section back to classic means a new view opens on the same tab.
            classic.SystemSection = section;
            Show();
        };
        classic.StatusChanged += OnClassicStatus;
        Unloaded += (_, _) => classic.StatusChanged -= OnClassicStatus;
        // Removing before adding keeps exactly one subscription, whether this is the first Load
        // after the constructor subscribed or a reload after an unload.
        Loaded += (_, _) => { classic.StatusChanged -= OnClassicStatus; classic.StatusChanged += OnClassicStatus; };
        WpfText.Translate(this);
        Show();
    }

    private void OnClassicStatus(string text) => shell.SetStatus(text);

    internal string Section => section;
    /// <summary>
    /// Non-list sections set ItemsSource to null, so an empty array is returned for them.
    /// </summary>
    internal IReadOnlyList<SystemRowModel> RowModels => Rows.ItemsSource as IReadOnlyList<SystemRowModel> ?? Array.Empty<SystemRowModel>();

    private void Show()
    {
        bool list = SystemTweaks.IsSwitchList(section);
        Badges.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
        // Only non-list sections and the "input" list get the tool panel. Other list sections
        // clear it.
        ToolHost.Content = list && section != "input" ? null : new SystemToolSections(shell, classic, changes, section);
        if (!list)
        {
            readGeneration++; // unieważnia ewentualny nadal trwający odczyt porzuconych wierszy
            Rows.ItemsSource = null;
            SectionHint.Text = UiText.Translate(section switch
            {
                "profiles" => "Gotowe i własne zestawy ustawień użytkownika (HKCU), eksport i import JSON.",
                "advanced" => "Ustawienia całego komputera (HKLM): jądro Windows, MMCSS dla gier i stały priorytet gry. Wymagają administratora.",
                _ => "Usługi Windows, wpisy rozruchu BCD i parametry TCP. Wymagają administratora."
            });
            return;
        }
        SectionHint.Text = UiText.Translate(section switch
        {
            "games" => "Ustawienia, które wpływają na gry: mysz, klawiatura, timer, Game Bar i pełny ekran.",
            "input" => "Mysz i klawiatura dla bieżącego użytkownika (HKCU).",
            _ => "Wygląd i animacje Windows dla bieżącego użytkownika (HKCU)."
        });
        List<SystemRowModel> rows;
        try
        {
            rows = SystemTweaks.For(section, changes).Select(t => new SystemRowModel(t)).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException)
        {
            // Nadpisanie lokalne niezgodne z definicją ustawienia nie może zostawić pustego panelu.
            shell.SetStatus(UiText.Translate("Nie przygotowano listy ustawień: ") + ex.Message);
            // An empty list still goes through the rest of Show, so the badges are reset and the
            // previous rows are replaced.
            rows = new List<SystemRowModel>();
        }
        Rows.ItemsSource = rows;
        UpdateBadges();
        // The pre-increment makes every read still running from earlier batches stale before the
        // new batch starts.
        Reading = ReadAllAsync(rows, ++readGeneration);
    }

    /// <summary>
    /// Reads all rows at the same time. The returned task ends when the last one finishes.
    /// </summary>
    private async Task ReadAllAsync(IEnumerable<SystemRowModel> rows, int generation) =>
        await Task.WhenAll(rows.Select(row => ReadAsync(row, generation)));

    private async Task ReadAsync(SystemRowModel row, int generation)
    {
        row.Ready = false;
        row.Detail = UiText.Translate("Odczytywanie stanu Windows…");
        try
        {
            // Read runs on the thread pool. Without ConfigureAwait, the await resumes on the WPF
            // dispatcher, so the property changes below happen on the UI thread.
            var (value, label) = await Task.Run(row.Tweak.Read);
            if (generation != readGeneration) return;
            row.On = value;
            row.Detail = UiText.Translate("Stan kontrolny: ") + UiText.Translate(label);
            row.Ready = true;
            var target = row.Tweak.Target;
            if (target != null)
            {
                // Appends who last changed this setting, looked up in a snapshot of the change
                // records by the tweak's kind and target.
                var owner = ChangeOwners.Holder(changes.SnapshotRecords(), target.Kind, target.Target);
                if (owner != null) row.Detail += "\n" + UiText.Translate(ChangeOwners.ChangedBy(owner));
            }
        }
        catch (Exception ex)
        {
            // A failed read for discarded rows also returns early, so it does not overwrite the
            // current rows or the badges.
            if (generation != readGeneration) return;
            row.On = null;
            row.Detail = UiText.Translate("Brak odczytu: ") + ex.Message;
            row.Ready = false;
        }
        // Runs after every row, so the counters update step by step as reads complete.
        UpdateBadges();
    }

    private void UpdateBadges()
    {
        var rows = RowModels;
        // The check mark needs every Safe row to be on. For example, 3 of 5 shows ⚠, and a section
        // with no Safe rows shows ✓ for 0 of 0.
        var compliant = rows.Where(r => r.Tweak.Safe).ToList();
        int onCount = compliant.Count(r => r.On == true);
        Compliance.Text = (onCount == compliant.Count ? "✓ " : "⚠ ") + UiText.Translate($"Zgodnie z zaleceniem: {onCount} z {compliant.Count}");
        // Licznik odnosi się do ustawień faktycznie liczonych przez dany panel, nie do
        // łącznej liczby wszystkich wierszy.
        var countedIds = SystemTweaks.CountedSettings(section).Select(s => s.Id).ToHashSet();
        // The total is the number of counted ids, not the number of matching rows. With 6 ids, 5
        // matching rows and 3 of them on, the text is "3 z 6".
        var counted = rows.Where(r => countedIds.Contains(r.Tweak.Id)).ToList();
        int activeCount = counted.Count(r => r.On == true);
        int unknownCount = counted.Count(r => r.On == null);
        ActiveCounter.Text = UiText.Translate($"Aktywne: {activeCount} z {countedIds.Count}") + (unknownCount > 0 ? UiText.Translate($" · oczekuje lub brak odczytu: {unknownCount}") : "");
    }

    private async void OnToggle(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: SystemRowModel row } cb) return;
        // An indeterminate checkbox is treated as off.
        bool value = cb.IsChecked == true;
        // Wiersz pozostaje zablokowany do ponownego odczytu stanu po zapisie.
        row.Ready = false;
        try
        {
            await classic.ToggleSystemTweakAsync(row.Tweak, value, true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Only these two exception types are reported in the status bar.
            shell.SetStatus(UiText.Translate("Nie wykonano całej operacji: ") + ex.Message);
            return;
        }
        finally
        {
            // The finally block re-reads the row even after a failed or cancelled write. It uses
            // the current generation, so the checkbox ends up matching Windows' real state.
            await ReadAsync(row, readGeneration);
        }
    }
}
