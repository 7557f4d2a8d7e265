/*
 * Drives the leftover-folder page: it reads a folder report, filters it into the folders grid,
 * previews one selected folder, quarantines an approved preview, and restores or purges quarantine
 * batches. The handlers share the fields report, selected, preview, loading, binding, epoch and
 * cancellation. Any change to these should be followed by ApplyState, which derives every button's
 * enabled state from them. ResetPreview increments epoch, and Inspect and Quarantine compare that
 * counter with a value they saved earlier to drop a preview that has gone stale. Confirm lets an
 * injected callback answer destructive prompts in place of the dialog.
 */
using System.Text;
using System.Text.Json;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class LeftoverPageScope
    {
    /// <summary>
    /// An injected LeftoverConfirmation callback takes precedence. Without one, silent-check mode
    /// declines, so nothing is moved or deleted unprompted. The dialog's default button is No
    /// (Button2), so pressing Enter does not approve.
    /// </summary>
    private bool Confirm(string kind, string message)
    {
        var confirmation = LeftoverConfirmation;
        if (confirmation != null) return confirmation(kind, message);
        if (SilentChecks) return false;
        return NativeDialog.Show(DialogOwner, message, kind == "purge" ? "Trwałe usunięcie" : "Kwarantanna AppData", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private void ApplyState()
    {
        // Every enabled flag starts from !loading, so the page is read-only while work runs; only
        // stop is enabled then.
        read.Enabled = !loading;
        stop.Enabled = loading;
        inspect.Enabled = !loading && selected?.CanInspect == true;
        move.Enabled = !loading && preview?.CanQuarantine == true;
        export.Enabled = !loading && report != null;
        open.Enabled = !loading && selected?.CanInspect == true;
        loadHistory.Enabled = !loading;
        // The recent-files option is offered only for an inspectable folder whose Matches text is
        // empty.
        recent.Enabled = !loading && selected?.CanInspect == true && selected.Matches.Length == 0;
        // Restore and purge share one flag: the selected batch needs at least one file in state
        // Moved or Planned.
        var pending = !loading && history.SelectedItem is CleanupBatch batch && batch.Files.Any(f => f.State is "Moved" or "Planned");
        restore.Enabled = purge.Enabled = pending;
    }

    private void ResetPreview()
    {
        // Incrementing epoch makes any generation captured by Inspect or Quarantine stale, so
        // their results or confirmations are dropped.
        epoch++;
        preview = null;
        files.DataSource = null;
        files.Visible = false;
        // Text precedence: the protection note if present, else the name match, else the generic
        // warning that no match proves nothing.
        detail.Text = selected == null
            ? "Wybierz folder, następnie wykonaj podgląd jego plików."
            : selected.Path + "\r\n" + (selected.Protection.Length > 0
                ? selected.Protection
                : selected.Matches.Length > 0
                    ? "Możliwe powiązanie: " + selected.Matches + ". Nie traktujemy go jako pozostałości."
                    : "Brak dopasowania nazwy nie dowodzi, że folder jest nieużywany. Może zawierać ustawienia, hasła lub zapisy gry.");
        ApplyState();
    }

    private void ApplyFilter()
    {
        if (report == null) return;
        // binding makes FolderSelectionChanged ignore events raised while the grid is rebound;
        // finally clears it even if rebinding throws.
        binding = true;
        try
        {
            var query = filter.Text.Trim();
            folders.DataSource = null;
            var visible = report.Folders
                .Where(f => query.Length == 0 || new[] { f.Name, f.Area, f.Matches }.Any(s => s.Contains(query, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            folders.DataSource = visible;
            // The rebuilt grid starts with nothing selected, matching selected = null, so no stale
            // folder can be inspected.
            folders.ClearSelection();
            folders.CurrentCell = null;
            selected = null;
            recent.Checked = false;
            ResetPreview();
            count.Text = $"Widoczne foldery: {visible.Count} z {report.Folders.Count}.";
        }
        finally
        {
            binding = false;
        }
        FitContents(card);
    }

    private async void Read()
    {
        if (loading) return;
        // Report-derived state is cleared before the await so the old list cannot be acted on
        // while the new one is read.
        report = null;
        selected = null;
        recent.Checked = false;
        ResetPreview();
        folders.DataSource = null;
        filter.Enabled = false;
        sources.Visible = false;
        summary.Text = "Odczytywanie listy folderów i katalogu programów…";
        await dpw(token => scanner.ReadAsync(token), found =>
        {
            report = found;
            filter.Enabled = true;
            summary.Text = found.AtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · Foldery: " + found.Folders.Count + ". Brak dopasowania nie potwierdza osierocenia.";
            // One line per source, with " · limit 2000" added only when the source is flagged
            // Limited, followed by the catalog sources.
            sources.Text = string.Join("\r\n", found.Sources.Select(s => s.Area + ": " + AppUninstallCatalog.StateText(s.State) + " · foldery " + s.Folders + (s.Limited ? " · limit 2000" : "") + " · " + s.Note))
                + "\r\nKatalog programów:\r\n" + string.Join("\r\n", found.CatalogSources);
            sources.Visible = true;
            ApplyFilter();
        });
    }

    private async void Inspect()
    {
        if (selected == null || loading) return;
        // The folder and checkbox are captured before ResetPreview; generation is read after the
        // increment, so it equals epoch only until the next reset.
        var requested = selected;
        var includeRecent = recent.Checked;
        ResetPreview();
        var generation = epoch;
        summary.Text = "Odczytywanie metadanych wybranego folderu…";
        var request = new LeftoverPreviewRequest { requested = requested, includeRecent = includeRecent, generation = generation, dqy = this };
        await dpw(request.dqz, request.dra);
    }

    private void Cancel()
    {
        // Only signals the current token source; does nothing when none exists.
        cancellation?.Cancel();
    }

    private async Task RefreshHistory(string? choose = null)
    {
        // History runs off the UI thread; the list may be disposed by the time it returns, hence
        // the check.
        var batches = await Task.Run(scanner.History);
        if (history.IsDisposed) return;
        history.Items.Clear();
        foreach (var batch in batches)
            history.Items.Add(batch);
        // The reloaded batches are new objects, so the earlier choice is found again by Id.
        if (choose != null) history.SelectedItem = batches.FirstOrDefault(b => b.Id == choose);
        ApplyState();
    }

    private async void LoadHistory()
    {
        await dpw(_ => Task.Run(scanner.History), found =>
        {
            history.Items.Clear();
            foreach (var batch in found)
                history.Items.Add(batch);
            summary.Text = "Paczki kwarantanny: " + found.Count + ". Wybierz paczkę do odtworzenia lub trwałego usunięcia.";
        });
    }

    private async void Restore()
    {
        if (history.SelectedItem is not CleanupBatch batch || loading) return;
        ResetPreview();
        await Work(new QuarantineRestoreAction { batch = batch, dre = this }.drg, "Odtwarzanie zakończone. Sprawdź konflikty; nowe pliki nie są nadpisywane.", false);
    }

    private async void Purge()
    {
        if (history.SelectedItem is not CleanupBatch batch || loading) return;
        // Only files still Moved or Planned are counted and shown; the prompt lists the first
        // three original paths.
        var files = batch.Files.Where(f => f.State is "Moved" or "Planned").ToArray();
        if (!Confirm("purge", $"Trwale usunąć {files.Length} plików z paczki {batch.Id}?{Environment.NewLine}Pierwotne ścieżki (pierwsze 3):{Environment.NewLine}{string.Join(Environment.NewLine, files.Take(3).Select(f => f.Original))}{Environment.NewLine}{Environment.NewLine}Dotyczy wyłącznie plików w kwarantannie. Nie ma cofnięcia tej operacji.")) return;
        // The modal prompt can outlast the list or a change of selection; if either happened the
        // purge is abandoned.
        if (history.IsDisposed || history.SelectedItem != batch) return;
        await Work(new QuarantinePurgeAction { batch = batch, dri = this }.drk, "Próba trwałego usunięcia zakończona. Sprawdź wynik paczki.", false);
    }

    private async void Export()
    {
        if (report == null) return;
        // preview may be null, in which case only the folder report is exported.
        var payload = new LeftoverExport(report, preview);
        try
        {
            if (LeftoverExportRequested != null)
            {
                await LeftoverExportRequested(payload);
            }
            else
            {
                using var save = new SaveFileDialog { Filter = "Raport JSON|*.json", FileName = "OptiControl-AppData.json" };
                if (save.ShowDialog(DialogOwner) != DialogResult.OK) return;
                // UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(save.FileName, Json.Encode(payload), new UTF8Encoding(false));
            }
            // The form may close during the await, so status writes check IsDisposed.
            if (!summary.IsDisposed) summary.Text = "Zapisano odczyt folderów i dostępny podgląd, bez zawartości plików.";
        }
        catch (Exception error)
        {
            if (!summary.IsDisposed) summary.Text = "Nie zapisano raportu: " + error.Message;
        }
    }

    private void Open()
    {
        if (selected?.CanInspect != true) return;
        try
        {
            // The shell opens the path only if it still exists and passes CleanupService.Ordinary.
            if (LeftoverOpenRequested != null) LeftoverOpenRequested(selected.Path);
            else if (Directory.Exists(selected.Path) && CleanupService.Ordinary(selected.Path)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(selected.Path) { UseShellExecute = true });
            else summary.Text = "Folder zniknął lub jest dowiązaniem. Odśwież listę.";
        }
        catch (Exception error) { summary.Text = "Nie otwarto folderu: " + error.Message; }
    }

    private async void Quarantine()
    {
        if (preview?.CanQuarantine != true || loading) return;
        var approved = preview;
        var generation = epoch;
        // Bytes become MB by dividing by 1048576, e.g. 3145728 bytes shows as 3.0 MB. The
        // advanced-mode warning appears only when recent files were included and not all files are
        // old.
        if (!Confirm("quarantine", approved.Folder.Path + Environment.NewLine + Environment.NewLine +
            $"Przenieść {approved.Files.Count} plików ({approved.Bytes / 1048576.0:F1} MB) do kwarantanny?{Environment.NewLine}" +
            (approved.IncludeRecent && !approved.AllOld ? "TRYB ZAAWANSOWANY: podgląd obejmuje niedawno zmieniane pliki, które mogą być nadal używane." + Environment.NewLine : "") +
            "Folder może zawierać ustawienia, hasła lub zapisy gry. Wiek plików i brak dopasowania nie dowodzą, że są zbędne. " +
            "Zamknij powiązane programy i zabezpiecz ważne dane. Przeniesienie na tym samym dysku nie zwalnia miejsca; można odtworzyć pliki bez nadpisywania nowszych.")) return;
        // Abort if a reset, a new preview or disposal happened while the dialog was open, so only
        // the exact preview the user approved is moved.
        if (generation != epoch || preview != approved || move.IsDisposed) return;
        await Work(new LeftoverQuarantineAction { approved = approved, drc = this }.drd, "Próba kwarantanny zakończona. Sprawdź wynik i pominięte pliki.", false);
    }

    private void FilterChanged(object? sender, EventArgs e)
    {
        // Pending work is cancelled before re-filtering because the selection it belongs to is
        // about to be cleared.
        cancellation?.Cancel();
        ApplyFilter();
    }

    private void FolderSelectionChanged(object? sender, EventArgs e)
    {
        if (binding) return;
        cancellation?.Cancel();
        // Exactly one selected row is required; none or several leave selected null.
        selected = folders.SelectedRows.Count == 1 ? folders.SelectedRows[0].DataBoundItem as LeftoverFolder : null;
        recent.Checked = false;
        ResetPreview();
    }

    private void RecentChanged(object? sender, EventArgs e)
    {
        cancellation?.Cancel();
        ResetPreview();
    }

    private void HistorySelectionChanged(object? sender, EventArgs e)
    {
        // Shows the batch's storage folder under QuarantineDirectory and the state and original
        // path of its first ten files.
        historyDetail.Text = history.SelectedItem is CleanupBatch batch
            ? $"Paczka: {batch.Id} · pliki: {batch.Files.Count}\r\nMagazyn: " + Path.Combine(scanner.QuarantineDirectory, batch.Id)
                + "\r\nPierwotne ścieżki (pierwsze 10):\r\n" + string.Join("\r\n", batch.Files.Take(10).Select(f => f.State + " · " + f.Original))
            : "Wybierz paczkę, aby sprawdzić pliki przed odtworzeniem lub usunięciem.";
        ApplyState();
    }
    }
}
