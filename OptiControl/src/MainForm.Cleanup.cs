/*
 * Builds the cleanup page. Category check boxes feed a background scan whose merged, de-duplicated
 * file list is the only thing the move button hands to the service. A combo of quarantine batches
 * drives restore and permanent purge. The closures share two pieces of state: preview, which is
 * null until a scan finishes in the current scope and is cleared by any check box change or a
 * finished move, and the generation counter. A move needs a prior scan, and restore and purge act
 * on whatever batch the combo has selected.
 */
namespace OptiControl;

/// <summary>
/// The file cleanup cards shared by "Twój komputer" and Narzędzia → Pliki: TEMP and shader caches
/// are previewed first, moved to the quarantine in the data folder only after a confirmation,
/// and can be restored or purged from there (CleanupService does the file work).
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Every control, the service and the scan state are locals captured by the lambdas, so each
    /// call builds an independent page with its own preview and generation.
    /// </summary>
    private void CleanupPage(FlowLayoutPanel flow)
    {
        var service = new CleanupService(changes.Store.DirectoryPath);
        List<CleanupFile>? preview = null;
        // Bumped on every change of scope; a scan that started before it is discarded, so a stale
        // preview never becomes movable.
        var generation = 0;
        var summary = Label("Zaznacz kategorie i wykonaj podgląd. Na tym etapie nic nie jest przenoszone ani usuwane.");
        summary.Name = "cleanup-summary";
        var categories = new List<(string Name, CheckBox Box)>();
        var list = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 4)
        };
        // One check box per key of DefaultRoots; the key is kept in categories and Tag, so Text
        // can later gain counts while the name passed to Preview stays unchanged.
        foreach (var name in CleanupService.DefaultRoots().Keys)
        {
            var box = new CheckBox
            {
                Text = name, Tag = name, AutoSize = true, UseMnemonic = false, Font = UiFont(9.5f),
                ForeColor = TextColor, BackColor = Color.Transparent, Margin = new Padding(0, 3, 0, 3)
            };
            box.CheckedChanged += (_, _) =>
            {
                preview = null;
                generation++;
                summary.Text = "Zakres zmieniony — wykonaj nowy podgląd.";
            };
            categories.Add((name, box));
            list.Controls.Add(box);
        }
        var files = OutputBox(180);
        files.Name = "cleanup-files";
        files.AccessibleName = "Pliki objęte podglądem";
        var batches = Combo();
        batches.Name = "cleanup-batches";
        batches.DropDownStyle = ComboBoxStyle.DropDownList;
        batches.AccessibleName = "Paczki w kwarantannie";

        // A destructive step needs an explicit yes; silent checks always decline, and the default
        // button is No so a stray Enter changes nothing.
        bool Approve(string message, string title) => !SilentChecks &&
            NativeDialog.Show(DialogOwner, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        // Reads history off the UI thread, rebuilds the combo and selects the first batch; an
        // empty history leaves nothing selected. Read errors go to the status line, not to
        // summary.
        Task ReloadAsync() => ReadPageTaskAsync(batches, token => Task.Run(service.History, token), history =>
        {
            batches.Items.Clear();
            foreach (var batch in history) batches.Items.Add(batch);
            if (batches.Items.Count > 0) batches.SelectedIndex = 0;
        }, error => status.Text = "Nie odczytano kwarantanny: " + error.Message);

        var scan = Button("Przeskanuj zaznaczone", async () =>
        {
            // Names are collected on the UI thread before Task.Run, so the worker never touches
            // the check boxes.
            var names = categories.Where(c => c.Box.Checked).Select(c => c.Name).ToArray();
            if (names.Length == 0) { summary.Text = "Zaznacz co najmniej jedną kategorię."; return; }
            // Example: generation is 3 at the click, and unchecking a box during the scan makes it
            // 4; the result callback then sees 4 != 3 and discards the result.
            var requested = generation;
            summary.Text = "Skanowanie…";
            await ReadPageTaskAsync(summary, token => Task.Run(() =>
            {
                // Keys compare case-insensitively, so C:\Temp\a.log and c:\temp\A.LOG are one
                // entry.
                Dictionary<string, CleanupFile> merged = new(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, (int Count, long Bytes)> counts = [];
                foreach (var name in names)
                {
                    token.ThrowIfCancellationRequested();
                    int count = 0; long bytes = 0;
                    foreach (var file in service.Preview(name))
                    {
                        // At most 20000 unique paths in total; a file reached from two categories
                        // counts once, under the first one.
                        if (merged.Count >= 20000) break;
                        if (merged.TryAdd(file.Original, file)) { count++; bytes += file.Bytes; }
                    }
                    // A category cut off by the cap records partial counts; categories after the
                    // break get no entry, so their check box text keeps its previous value.
                    counts[name] = (count, bytes);
                    if (merged.Count >= 20000) break;
                }
                return (Files: merged.Values.ToList(), Counts: counts);
            }, token), result =>
            {
                if (generation != requested) { summary.Text = "Zakres zmienił się podczas skanu. Wykonaj nowy podgląd."; return; }
                preview = result.Files;
                foreach (var (name, box) in categories)
                    if (result.Counts.TryGetValue(name, out var found))
                        box.Text = $"{name} · {found.Count} plików · {found.Bytes / 1_048_576.0:F1} MB";
                // Bytes are divided by 1048576 for MB, e.g. 5242880 bytes shows 5.0 MB; the limit
                // note appears whenever the count equals the cap.
                summary.Text = $"Do kwarantanny: {preview.Count} plików · {preview.Sum(f => f.Bytes) / 1_048_576.0:F1} MB"
                    + (preview.Count == 20000 ? " · osiągnięto limit podglądu" : "");
                // Only the first 400 paths are listed; preview itself keeps every file that move
                // will send.
                files.Lines = preview.Take(400).Select(f => f.Original).ToArray();
            }, error => summary.Text = "Skan nie został zakończony: " + error.Message);
        }, false);
        scan.Name = "cleanup-scan";
        var move = Button("Przenieś do kwarantanny", async () =>
        {
            if (preview is null || preview.Count == 0) { summary.Text = "Najpierw wykonaj podgląd wybranych kategorii."; return; }
            if (!Approve($"Przenieść {preview.Count} plików ({preview.Sum(f => f.Bytes) / 1_048_576.0:F1} MB) do kwarantanny?\r\n\r\nMożna je odtworzyć. Przeniesienie nie zwalnia miejsca na tym samym dysku.", "Kwarantanna plików")) return;
            // The reviewed list is captured, so a scope change during the move cannot swap it.
            var selected = preview;
            await Work(async () =>
            {
                var batch = await Task.Run(() => service.Move(selected));
                // A moved preview is dropped; sending the same list twice needs a new scan.
                preview = null;
                // Only files whose State is exactly "Moved" or "Skipped" are counted; any other
                // state appears in neither number.
                summary.Text = $"Przeniesiono {batch.Files.Count(f => f.State == "Moved")}; pominięto {batch.Files.Count(f => f.State == "Skipped")}.";
                await ReloadAsync();
            }, "Wynik zapisano w kwarantannie. Sprawdź pominięte pliki.");
        });
        move.Name = "cleanup-move";
        var restore = Button("Odtwórz paczkę", async () =>
        {
            // The type pattern also returns when nothing is selected, e.g. for an empty
            // quarantine.
            if (batches.SelectedItem is not CleanupBatch batch) return;
            // Finish with false restores the batch and with true purges it; unlike purge, restore
            // asks for no confirmation. Each is followed by a reload so the combo reflects the new
            // state.
            await Work(async () => { await Task.Run(() => service.Finish(batch, false)); await ReloadAsync(); },
                "Sprawdź wynik odtwarzania w dzienniku kwarantanny.");
        });
        restore.Name = "cleanup-restore";
        var purge = Button("Usuń trwale paczkę", async () =>
        {
            if (batches.SelectedItem is not CleanupBatch batch) return;
            if (!Approve("Trwale usunąć pliki wybranej paczki?\r\n\r\nNie ma cofnięcia tej operacji.", "Trwałe usunięcie")) return;
            await Work(async () => { await Task.Run(() => service.Finish(batch, true)); await ReloadAsync(); },
                "Próba usunięcia zakończona. Sprawdź pozostałe pliki w paczce.");
        }, false);
        purge.Name = "cleanup-purge";

        flow.Controls.Add(Card("Kategorie", "TEMP: starsze niż 7 dni. Cache: starsze niż 24 godziny. Zamknij gry przed skanem ich cache. Pomijamy dowiązania.",
            list, summary, Row(scan, move)));
        flow.Controls.Add(Card("Pliki objęte podglądem", "Pierwsze 400 ścieżek z aktualnego podglądu. Plik jest sprawdzany ponownie przed przeniesieniem.", files));
        flow.Controls.Add(Card("Kwarantanna i odtwarzanie", "Odtwarzanie nie nadpisuje nowego pliku w pierwotnym miejscu. Usunięcie paczki jest trwałe i zwalnia zajmowane przez nią miejsce.",
            batches, Row(restore, purge)));
        // ReloadAsync is handed over rather than awaited here, so building the page does not wait
        // on the quarantine read.
        LoadWhenVisible(flow, ReloadAsync);
    }
}
