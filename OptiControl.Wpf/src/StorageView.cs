/*
 * Builds a storage page that shows system drive usage, lets the user preview and quarantine files
 * from selected cleanup categories, and restores or permanently deletes earlier quarantine
 * batches. A scan fills the preview list, which is the only input the move action accepts. A
 * generation counter ties each scan to the checkbox state it started from. Any move, restore or
 * delete ends by reloading the batch history into the combo box.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Media;
using OptiControl;

namespace OptiControl.Wpf;

public sealed class StorageView : GlassPage
{
    internal int CategoryCount => categories.Count;

    private readonly CleanupService service;
    /// <summary>
    /// Each entry pairs a category key from CleanupService.DefaultRoots with its checkbox, whose
    /// label text is overwritten with per-category counts after each scan.
    /// </summary>
    private readonly List<(string name, CheckBox box)> categories = [];
    private readonly TextBlock summary;
    private readonly TextBlock files = new();
    private readonly ComboBox batches = new() { MinWidth = 420, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Holds the last accepted scan result; null means no valid preview, so MoveAsync refuses to
    /// run.
    /// </summary>
    private List<CleanupFile>? preview;
    /// <summary>
    /// Incremented on every checkbox click, so a scan that started under an older value knows its
    /// result no longer matches the selection.
    /// </summary>
    private int generation;

    internal StorageView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        service = new CleanupService(changes.Store.DirectoryPath);
        Header("Urządzenia / Twój komputer", "Pliki i porządki", "Sprawdź pliki przed zmianą. Kwarantanna pozwala je później odtworzyć.");
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            // Dividing by 2^30 gives GiB, shown as GB; for example 536,870,912,000 bytes becomes
            // 500.0.
            var total = drive.TotalSize / 1_073_741_824.0;
            var free = drive.AvailableFreeSpace / 1_073_741_824.0;
            var bar = new Grid { Height = 14, Margin = new(0, 12, 0, 0) };
            // Star widths split the bar in proportion to used and free space: 500 total and 120
            // free give columns 380* and 120*, so the used part fills 76%. Math.Max keeps each
            // column at least 0.01 star.
            bar.ColumnDefinitions.Add(new() { Width = new(Math.Max(.01, total - free), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new() { Width = new(Math.Max(.01, free), GridUnitType.Star) });
            var used = new Border { Background = B("OptiAccentGradient"), CornerRadius = new(7, 0, 0, 7) };
            var freeBar = new Border { Background = B("OptiRowBorder"), CornerRadius = new(0, 7, 7, 0) };
            Grid.SetColumn(freeBar, 1); bar.Children.Add(used); bar.Children.Add(freeBar);
            var row = new WrapPanel { Margin = new(0, 10, 0, 0) };
            row.Children.Add(Pill($"{T("Zajęte: ")}{total - free:F1} GB", null)); row.Children.Add(new Border { Width = 8 }); row.Children.Add(Pill($"{T("Wolne: ")}{free:F1} GB", null));
            Add(Card($"{T("Dysk ")}{drive.Name}", $"{drive.DriveFormat}  ·  {total:F1} GB {T("pojemności")}", bar, row));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Add(Card("Dysk niedostępny", ex.Message));
        }
        var boxes = new StackPanel();
        foreach (var name in CleanupService.DefaultRoots().Keys)
        {
            var box = new CheckBox { Content = new TextBlock { Text = T(name), Foreground = B("OptiText") }, Margin = new(0, 4, 0, 4), Tag = name };
            // The handler reads the summary field when clicked, not when attached, so assigning
            // summary later in the constructor still works. Clearing preview forces a fresh scan
            // before any move.
            box.Click += (_, _) => { preview = null; generation++; summary.Text = T("Zakres zmieniony — wykonaj nowy podgląd."); };
            categories.Add((name, box)); boxes.Children.Add(box);
        }
        summary = Strong("Zaznacz kategorie i wykonaj podgląd. Na tym etapie nic nie jest przenoszone ani usuwane.");
        Add(Card("Kategorie", "TEMP: starsze niż 7 dni. Cache: starsze niż 24 godziny. Zamknij gry przed skanem ich cache. Pomijamy dowiązania.",
            boxes, summary, Buttons(Btn("Przeskanuj zaznaczone", ScanAsync), Btn("Przenieś do kwarantanny", MoveAsync, true))));
        files.Style = S("Muted"); files.FontFamily = new("Cascadia Mono, Consolas"); files.FontSize = 11.5;
        Add(Card("Pliki objęte podglądem", "Pierwsze 400 ścieżek z aktualnego podglądu. Plik jest sprawdzany ponownie przed przeniesieniem.", new ScrollViewer { MaxHeight = 220, Content = files, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        Add(Card("Kwarantanna i odtwarzanie", "Odtwarzanie nie nadpisuje nowego pliku w pierwotnym miejscu. Usunięcie paczki jest trwałe i zwalnia zajmowane przez nią miejsce.",
            batches, Buttons(Btn("Odtwórz paczkę", async () =>
        {
            // Passing false to Finish is the restore path; the history is reloaded afterwards so
            // the combo box reflects the batch's new state.
            if (batches.SelectedItem is CleanupBatch batch) await Classic.WorkFromShell(async () => { await Task.Run(() => service.Finish(batch, false)); await ReloadAsync(); }, "Sprawdź wynik odtwarzania w dzienniku kwarantanny.");
        }, true), Btn("Usuń trwale paczkę", async () =>
        {
            // The permanent delete goes ahead only when a batch is selected and the user confirms.
            if (batches.SelectedItem is not CleanupBatch batch || !Confirm("Trwale usunąć pliki wybranej paczki?\n\nNie ma cofnięcia tej operacji.")) return;
            await Classic.WorkFromShell(async () => { await Task.Run(() => service.Finish(batch, true)); await ReloadAsync(); }, "Próba usunięcia zakończona. Sprawdź pozostałe pliki w paczce.");
        }))));
        WpfText.Translate(this);
        // Exposed so callers can await the first history load started here.
        Loading = ReloadAsync();
    }
    internal Task Loading { get; }

    private async Task ReloadAsync()
    {
        try
        {
            var history = await Task.Run(service.History);
            // Items are cleared only after History returns, so a failed read leaves the previous
            // list in place.
            batches.Items.Clear();
            foreach (var batch in history)
            {
                batches.Items.Add(batch);
            }
            if (batches.Items.Count > 0)
            {
                batches.SelectedIndex = 0;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Status($"{T("Nie odczytano kwarantanny: ")}{ex.Message}");
        }
    }

    private async Task ScanAsync()
    {
        // The category names are copied on the UI thread because the background task must not read
        // checkbox state.
        var names = categories.Where(c => c.box.IsChecked == true).Select(c => c.name).ToArray();
        if (names.Length == 0)
        {
            summary.Text = T("Zaznacz co najmniej jedną kategorię.");
            return;
        }
        var requested = generation;
        summary.Text = T("Skanowanie…");
        try
        {
            var result = await Task.Run(() =>
            {
                // Keys are original paths compared case-insensitively, so a file reached through
                // two categories is kept once and counted only for the first category that
                // returned it.
                Dictionary<string, CleanupFile> merged = new(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, (int Count, long Bytes)> counts = [];
                foreach (var name in names)
                {
                    var count = 0; long bytes = 0;
                    foreach (var file in service.Preview(name))
                    {
                        // The total is capped at 20,000 files. Once the cap is hit, later
                        // categories are not scanned, get no entry in counts, and keep their
                        // previous labels.
                        if (merged.Count >= 20000) break;
                        if (merged.TryAdd(file.Original, file)) { count++; bytes += file.Bytes; }
                    }
                    counts[name] = (count, bytes);
                    if (merged.Count >= 20000) break;
                }
                return (merged.Values.ToList(), counts);
            });
            // If any checkbox changed during the scan, the result is dropped and preview stays
            // null.
            if (generation != requested) { summary.Text = T("Zakres zmienił się podczas skanu. Wykonaj nowy podgląd."); return; }
            preview = result.Item1;
            foreach (var (name, box) in categories)
            {
                if (result.counts.TryGetValue(name, out var count)) ((TextBlock)box.Content).Text = $"{T(name)} · {count.Count} {T("plików")} · {count.Bytes / 1_048_576.0:F1} MB";
            }
            // The limit note appears only when exactly 20,000 files were collected, which matches
            // the cap.
            summary.Text = $"{T("Do kwarantanny: ")}{preview.Count} {T("plików")} · {preview.Sum(f => f.Bytes) / 1_048_576.0:F1} MB{(preview.Count == 20000 ? T(" · osiągnięto limit podglądu") : "")}";
            // Only the first 400 paths are shown, while the move still covers the whole preview.
            files.Text = string.Join('\n', preview.Take(400).Select(f => f.Original));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            summary.Text = T("Skan nie został zakończony: ") + ex.Message;
        }
    }

    private async Task MoveAsync()
    {
        if (preview is null || preview.Count == 0)
        {
            summary.Text = T("Najpierw wykonaj podgląd wybranych kategorii.");
            return;
        }
        if (!Confirm($"Przenieść {preview.Count} plików ({preview.Sum(f => f.Bytes) / 1_048_576.0:F1} MB) do kwarantanny?\n\nMożna je odtworzyć. Przeniesienie nie zwalnia miejsca na tym samym dysku."))
        {
            return;
        }
        // Captures the list now so that a checkbox click during the move, which nulls preview,
        // does not change what is moved.
        var selected = preview;
        await Classic.WorkFromShell(async () =>
        {
            var batch = await Task.Run(() => service.Move(selected));
            // Clearing the preview means a second click cannot move the same list again without a
            // new scan.
            preview = null;
            // Only the "Moved" and "Skipped" states are counted here; files in any other state
            // appear in neither number.
            summary.Text = T($"Przeniesiono {batch.Files.Count(f => f.State == "Moved")}; pominięto {batch.Files.Count(f => f.State == "Skipped")}.");
            await ReloadAsync();
        }, "Wynik zapisano w kwarantannie. Sprawdź pominięte pliki.");
    }
}
