/*
 * Backs two pages of the main form. The hardware section reads security, hardware and GPU data
 * through ReadPageTaskAsync, giving each read a reader, a success handler and an error handler
 * that fill text controls, and exports all readings as one CSV. The FPS section loads saved FPS
 * results into two single-choice pickers and two checked lists, and builds pair or series
 * comparisons on demand. It exports those comparisons as JSON. The comparison and seriesComparison
 * fields hold the last result: any change of selection or any reload sets them to null, and each
 * export refuses to run while its field is null.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using Microsoft.Win32;
namespace OptiControl;
public sealed partial class MainForm : Form
{
    private sealed partial class HardwareSection
    {
    private async Task ReadSecurityStateAsync()
    {
        // The flag blocks re-entry, so a second click during a read returns at once. The finally
        // block always clears the flag, even when the read throws.
        if (readingSecurity) return;
        readingSecurity = true;
        readSecurity.Enabled = false;
        securityStatus.Text = "Odczytywanie stanu zabezpieczeń…";
        try
        {
            await ReadPageTaskAsync(
                securityResults,
                token => securityReader(token),
                result =>
                {
                    PresentDiagnosticChecks(securityResults, result);
                    securityStatus.Text = result.CapturedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + result.Summary;
                    // The security section of the CSV export is built here: the status line, then
                    // one line per check in the form "Title: Value · Detail".
                    securityExport = securityStatus.Text + Environment.NewLine + string.Join(Environment.NewLine, result.Checks.Select(c => c.Title + ": " + c.Value + " · " + c.Detail));
                },
                error =>
                {
                    // On failure the list is still refilled, using a report built from the error,
                    // while the export text keeps only the error message.
                    var unavailable = SystemSecurityDiagnostics.UnavailableReport(error);
                    PresentDiagnosticChecks(securityResults, unavailable);
                    securityStatus.Text = unavailable.Summary;
                    securityExport = "Nie udało się odczytać: " + error.Message;
                });
        }
        finally
        {
            readingSecurity = false;
            // The form may close during the await, so the button is only re-enabled if it has not
            // been disposed.
            if (!readSecurity.IsDisposed) readSecurity.Enabled = true;
        }
    }
    private async Task RefreshHardwareAsync() => await ReadPageTaskAsync(
        output,
        token => Maintenance.Hardware(token),
        text => output.Text = text,
        error => output.Text = "Nie udało się odczytać: " + error.Message);
    private async Task RefreshGpuAsync() => await ReadPageTaskAsync(
        gpu,
        token => Maintenance.Gpu(token),
        text => gpu.Text = text,
        error => gpu.Text = "Nie udało się odczytać: " + error.Message);
    private void ExportHardware()
    {
        using var save = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "OptiControl-sprzet.csv" };
        if (save.ShowDialog(DialogOwner) != DialogResult.OK) return;
        try
        {
            // The CSV has one header row and four section rows, and each reading goes through Csv
            // first. platformExport is called only at this point, so it supplies its value at
            // export time.
            File.WriteAllText(save.FileName,
                "Sekcja,Odczyt\r\n" +
                "Sprzet," + Csv(output.Text) + "\r\n" +
                "GPU," + Csv(gpu.Text) + "\r\n" +
                "Zabezpieczenia," + Csv(securityExport) + "\r\n" +
                "Platforma," + Csv(platformExport()),
                Encoding.UTF8);
        }
        catch (Exception error) { NativeDialog.Show(DialogOwner, error.Message); }
    }
    }
}
public sealed partial class MainForm : Form
{
    private sealed partial class FpsSection
    {
    private void BeforePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Any change of selection drops the last pair comparison, so the export cannot save a
        // result for a pair no longer shown.
        comparison = null;
        comparisonOutput.Text = "Zmieniono wybór — porównaj sesje ponownie.";
    }

    private void AfterPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        comparison = null;
        comparisonOutput.Text = "Zmieniono wybór — porównaj sesje ponownie.";
    }

    private void SeriesBefore_ItemCheck(object? sender, ItemCheckEventArgs e)
    {
        // The stored series result is dropped before the check state actually changes, because
        // ItemCheck fires first. The handler only clears state, so that order does no harm.
        seriesComparison = null;
        seriesOutput.Text = "Zmieniono wybór — porównaj serie ponownie.";
    }

    private void SeriesAfter_ItemCheck(object? sender, ItemCheckEventArgs e)
    {
        seriesComparison = null;
        seriesOutput.Text = "Zmieniono wybór — porównaj serie ponownie.";
    }

    private Task LoadHistoryAsync()
    {
        // Both comparisons refer to items that are about to be replaced, so both are cleared
        // before the reload.
        comparison = null;
        seriesComparison = null;
        return ReadPageAsync(
            history,
            _ => FpsHistory.Read(folder, 100),
            report =>
            {
                // Redrawing is suspended on all four lists while they are refilled. The finally
                // block resumes it even if adding items throws.
                beforePicker.BeginUpdate();
                afterPicker.BeginUpdate();
                seriesBefore.BeginUpdate();
                seriesAfter.BeginUpdate();
                try
                {
                    beforePicker.Items.Clear();
                    afterPicker.Items.Clear();
                    seriesBefore.Items.Clear();
                    seriesAfter.Items.Clear();
                    foreach (var r in report.Results)
                    {
                        beforePicker.Items.Add(r);
                        afterPicker.Items.Add(r);
                        seriesBefore.Items.Add(r, false);
                        seriesAfter.Items.Add(r, false);
                    }
                    if (beforePicker.Items.Count > 0)
                    {
                        // After takes index 0, and Before takes index 1 when there are at least
                        // two results. With one result, Math.Min(1, 0) = 0, so both pickers point
                        // at the same item.
                        beforePicker.SelectedIndex = Math.Min(1, beforePicker.Items.Count - 1);
                        afterPicker.SelectedIndex = 0;
                    }
                }
                finally
                {
                    beforePicker.EndUpdate();
                    afterPicker.EndUpdate();
                    seriesBefore.EndUpdate();
                    seriesAfter.EndUpdate();
                }
                // The text shows a translated count header, a note when the report was truncated
                // to 100 summaries, and then each result's ToString, with blank lines between
                // them.
                history.Text = UiText.Translate(
                    $"Pomiary: {report.Results.Length} · pominięte błędne/nieobsługiwane: {report.Rejected} · bez surowego CSV: {report.MissingRawCsv}")
                    + (report.Truncated ? "\r\nPokazano najnowsze 100 plików podsumowań." : "")
                    + "\r\n\r\n" + string.Join<FpsResult>("\r\n\r\n", report.Results);
            },
            error => history.Text = "Nie udało się odczytać historii FPS: " + error.Message);
    }

    private async Task RefreshProcessesAsync() => await ReadPageAsync(
        processes,
        _ => RunningApps.Scan(false),
        apps =>
        {
            processes.Items.Clear();
            foreach (var app in apps) processes.Items.Add(app.Main);
            if (processes.Items.Count > 0) processes.SelectedIndex = 0;
        },
        null);

    private void AddGameProcess()
    {
        var app = PickProgram("Wybierz grę do pomiaru",
            "Uruchom grę, a potem wybierz ją tutaj. Gry są na górze listy; kliknij strzałkę albo dwukrotnie wiersz.");
        if (app is null) return;
        // The code looks for an existing row with the same Identity so the chosen game is not
        // listed twice. If none is found, it uses the index that Items.Add returns for the new
        // row.
        var index = processes.Items.Cast<object>().ToList().FindIndex(o => o is ProcessRow row && row.Identity == app.Main.Identity);
        if (index < 0) index = processes.Items.Add(app.Main);
        processes.SelectedIndex = index;
    }

    private void StartFps()
    {
        var scenario = scenarioBox.Text;
        // The titles of pending changes are added to the user's note, so each saved session
        // records which tweaks were active.
        var note = noteBox.Text + "\r\nAktywne zmiany OptiControl:\r\n" +
            string.Join("\r\n", changes.SnapshotRecords().Where(r => r.Pending).Select(r => r.Title));
        StartFpsFromUi(processes.SelectedItem as ProcessRow, (int)seconds.SelectedItem, scenario, note);
    }

    private async Task StopFpsAsync() => await StopFpsFromUi();

    private async void RefreshFpsButton_Click(object? sender, EventArgs e)
        => await LoadHistoryAsync();

    private void CompareFpsButton_Click(object? sender, EventArgs e)
    {
        comparison = null;
        try
        {
            // If either picker holds no FpsResult, the code throws, and the catch below shows the
            // message. comparison stays null, so export stays blocked.
            if (beforePicker.SelectedItem is not FpsResult before || afterPicker.SelectedItem is not FpsResult after)
                throw new InvalidOperationException("Potrzebne są dwa pomiary.");
            comparison = FpsComparison.Create(before, after);
            comparisonOutput.Text = comparison.ToString();
        }
        catch (Exception ex) { comparisonOutput.Text = ex.Message; }
    }

    private void ExportComparisonButton_Click(object? sender, EventArgs e)
    {
        if (comparison is null) { comparisonOutput.Text = "Najpierw porównaj dwie sesje."; return; }
        using var save = new SaveFileDialog { Filter = "Porównanie FPS|*.json", FileName = "OptiControl-porownanie-fps.json" };
        if (save.ShowDialog(DialogOwner) != DialogResult.OK) return;
        try { File.WriteAllText(save.FileName, Json.Encode(comparison)); }
        catch (Exception ex) { comparisonOutput.Text = ex.Message; }
    }

    private void CompareSeriesButton_Click(object? sender, EventArgs e)
    {
        seriesComparison = null;
        try
        {
            // Only the checked entries take part. Any exception from FpsSeriesComparison.Create is
            // shown as the output text instead of a result.
            var checkedBefore = seriesBefore.CheckedItems.Cast<FpsResult>().ToArray();
            var checkedAfter = seriesAfter.CheckedItems.Cast<FpsResult>().ToArray();
            seriesComparison = FpsSeriesComparison.Create(checkedBefore, checkedAfter);
            seriesOutput.Text = seriesComparison.ToString();
        }
        catch (Exception ex) { seriesOutput.Text = ex.Message; }
    }

    private void ExportSeriesButton_Click(object? sender, EventArgs e)
    {
        if (seriesComparison is null) { seriesOutput.Text = "Najpierw porównaj serie pomiarów."; return; }
        using var save = new SaveFileDialog { Filter = "Serie FPS|*.json", FileName = "OptiControl-serie-fps.json" };
        if (save.ShowDialog(DialogOwner) != DialogResult.OK) return;
        try { File.WriteAllText(save.FileName, Json.Encode(seriesComparison)); }
        catch (Exception ex) { seriesOutput.Text = ex.Message; }
    }

    private void ToggleSeriesCard()
    {
        seriesCard.Visible = !seriesCard.Visible;
        // The page layout is recalculated because showing or hiding the card changes the height of
        // the flow panel.
        ResizePage(flow);
    }

    private async void RefreshProcesses(object? sender, EventArgs e) => await RefreshProcessesAsync();

    /// <summary>
    /// The process scan and the history load start together. The returned task completes only when
    /// both have finished.
    /// </summary>
    private Task RefreshFpsPageAsync() => Task.WhenAll(RefreshProcessesAsync(), LoadHistoryAsync());
    }
}
