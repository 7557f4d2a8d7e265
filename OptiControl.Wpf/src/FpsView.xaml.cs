/*
 * Runs FPS measurement from the WPF shell and shows its results. Capture start and stop, the
 * in-game overlay and the program picker are handed to the classic form object. Saved results are
 * listed so the user can compare two sessions or two checked series and export the comparison as
 * JSON. A before/after assistant is stored in the change store's directory. While the control is
 * loaded, a 500 ms timer polls the capture job snapshot, and a revision number decides when the
 * result tiles are redrawn and history is reloaded after a capture completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using OptiControl;

namespace OptiControl.Wpf;

public partial class FpsView : System.Windows.Controls.UserControl
{
    private readonly ShellWindow shell;
    /// <summary>
    /// Owns the capture job, the overlay and the program picker; this view only forwards clicks to
    /// it and reads its state back.
    /// </summary>
    private readonly MainForm classic;
    private readonly ChangeManager changes;
    /// <summary>
    /// Started on Loaded and stopped on Unloaded, so polling runs only while the view is shown;
    /// each tick calls UpdateCapture.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Starts at -1 so the first snapshot with any other revision is handled as new, which draws
    /// its result and message.
    /// </summary>
    private long seenRevision = -1;
    /// <summary>
    /// Cached only for ExportCompare. It is cleared when either selection changes, when a new
    /// Compare starts and when history reloads, so an export follows the pair that was last
    /// compared.
    /// </summary>
    private FpsComparison? comparison;
    private FpsSeriesComparison? series;
    /// <summary>
    /// Replaced in the constructor by the copy loaded from disk, and again by a fresh instance on
    /// reset.
    /// </summary>
    private FpsBeforeAfter assistant = new();
    /// <summary>
    /// Completes once the first process scan and the first history read have finished and
    /// ShowAssistant has run on the dispatcher.
    /// </summary>
    internal Task Loading { get; }
    internal SessionReportCard ReportCard { get; private set; }
    internal FpsView(ShellWindow shell, MainForm classic, ChangeManager changes)
    {
        this.shell = shell; this.classic = classic; this.changes = changes; InitializeComponent();
        foreach (int seconds in new[] { 30, 60, 120 }) Seconds.Items.Add(seconds);
        // Index 1 selects 60 s, the same value the capture calls fall back to when no duration is
        // selected.
        Seconds.SelectedIndex = 1;
        OverlayState.Text = classic.FpsOverlayRunning ? UiText.Translate("Licznik działa.") : "";
        OverlayStart.Click += (_, _) =>
        {
            RunningApp? picked = classic.PickProgramFromShell("Licznik FPS w grze", "Uruchom grę, a potem wybierz ją tutaj. Licznik pojawi się w lewym górnym rogu ekranu i zniknie po zamknięciu gry.");
            if (picked is null) return;
            // Only the four listed exception types are caught and shown beside the overlay
            // buttons; any other exception propagates.
            try { classic.StartFpsOverlay(picked.Main); OverlayState.Text = UiText.Translate("Licznik działa: ") + picked.Title; }
            catch (Exception error) when (error is IOException or InvalidDataException or System.ComponentModel.Win32Exception or InvalidOperationException)
            { OverlayState.Text = error.Message; }
        };
        OverlayStop.Click += delegate { classic.StopFpsOverlay(); OverlayState.Text = UiText.Translate("Licznik ukryty."); };
        PickGame.Click += (_, _) =>
        {
            RunningApp? app = classic.PickProgramFromShell("Wybierz grę do pomiaru", "Uruchom grę, a potem wybierz ją tutaj. Gry są na górze listy; kliknij strzałkę albo dwukrotnie wiersz.");
            if (app is null) return;
            // Matching on Identity keeps a game that is already listed from being added twice;
            // when it is absent, its Main row is appended and then selected.
            ProcessRow? row = Processes.Items.OfType<ProcessRow>().FirstOrDefault(r => r.Identity == app.Main.Identity);
            if (row is null) { Processes.Items.Add(app.Main); row = app.Main; }
            Processes.SelectedItem = row;
        };
        RefreshList.Click += async (_, _) => await RefreshProcessesAsync();
        StartCapture.Click += (_, _) =>
        {
            // The note is the user's text, then a header line, then the title of each pending
            // change record, each on its own CRLF line. A null reason means the capture started.
            string? reason = classic.StartFpsFromShell(Processes.SelectedItem as ProcessRow, Seconds.SelectedItem is int seconds ? seconds : 60, Scenario.Text, Note.Text + "\r\n" + UiText.Translate("Aktywne zmiany OptiControl:") + "\r\n" + string.Join("\r\n", changes.SnapshotRecords().Where(r => r.Pending).Select(r => r.Title)));
            if (reason is not null) CaptureOutput.Text = UiText.Translate("Nie rozpoczęto pomiaru: ") + UiText.Translate(reason);
            // Refreshes the buttons at once instead of waiting up to 500 ms for the next tick.
            UpdateCapture();
        };
        StopCapture.Click += async (_, _) => { await classic.StopFpsFromShellAsync(); UpdateCapture(); };
        Before.SelectionChanged += delegate { comparison = null; };
        After.SelectionChanged += delegate { comparison = null; };
        Compare.Click += (_, _) =>
        {
            comparison = null;
            try
            {
                // Both pickers must hold an FpsHistoryRow; otherwise the thrown
                // InvalidOperationException is caught below and its message is shown as the
                // output.
                if (Before.SelectedItem is not FpsHistoryRow old || After.SelectedItem is not FpsHistoryRow actual) throw new InvalidOperationException("Potrzebne są dwa pomiary.");
                comparison = FpsComparison.Create(old.Result, actual.Result);
                CompareOutput.Text = UiText.Translate(comparison.ToString());
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException)
            { CompareOutput.Text = UiText.Translate(error.Message); }
        };
        ExportCompare.Click += (_, _) =>
        {
            if (comparison is null)
            {
                CompareOutput.Text = UiText.Translate("Najpierw porównaj dwie sesje.");
                return;
            }
            Export("Porównanie FPS|*.json", "OptiControl-porownanie-fps.json", Json.Encode(comparison), CompareOutput);
        };
        ToggleSeries.Click += delegate
        { SeriesCard.Visibility = SeriesCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; };
        CompareSeries.Click += delegate
        {
            series = null;
            try
            {
                // Checked gathers the results of ticked boxes in each list; validation errors from
                // Create land in the catch below and leave series null.
                series = FpsSeriesComparison.Create(Checked(SeriesBefore), Checked(SeriesAfter));
                SeriesOutput.Text = UiText.Translate(series.ToString());
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException)
            { SeriesOutput.Text = UiText.Translate(error.Message); }
        };
        ExportSeries.Click += (_, _) =>
        {
            if (series is null) { SeriesOutput.Text = UiText.Translate("Najpierw porównaj serie pomiarów."); return; }
            Export("Serie FPS|*.json", "OptiControl-serie-fps.json", Json.Encode(series), SeriesOutput);
        };
        RefreshHistory.Click += async (_, _) => await ReadHistoryAsync();
        poll.Tick += delegate { UpdateCapture(); };
        // Loaded from the same directory that SaveAssistant writes to, so the assistant's step
        // survives a restart.
        assistant = FpsBeforeAfter.Load(changes.Store.DirectoryPath);
        MeasureBefore.Click += (_, _) => StartAssistantStep("measuring-before");
        MeasureAfter.Click += (_, _) => StartAssistantStep("measuring-after");
        ApplyRecommended.Click += (_, _) => shell.Navigate("gamer");
        // A reset is written to disk at once, so an older saved state cannot come back on the next
        // load.
        AssistantReset.Click += (_, _) => { assistant = new FpsBeforeAfter(); SaveAssistant(); ShowAssistant(); };
        ShowAssistant();
        ReportCard = new SessionReportCard(changes.Store.DirectoryPath, classic);
        ((Panel)Content).Children.Insert(5, ReportCard);
        Loaded += delegate { poll.Start(); }; Unloaded += delegate { poll.Stop(); };
        // ShowAssistant runs again after the history read because its tiles are built from
        // History.ItemsSource. The continuation runs on the thread pool and is moved back to the
        // UI thread with Dispatcher.InvokeAsync, and Unwrap makes Loading wait for that dispatcher
        // call.
        WpfText.Translate(this); UpdateCapture(); Loading = Task.WhenAll(RefreshProcessesAsync(), ReadHistoryAsync().ContinueWith(_ => Dispatcher.InvokeAsync(ShowAssistant).Task, TaskScheduler.Default).Unwrap());
    }
    /// <summary>
    /// Relies on each CheckBox Tag holding the FpsHistoryRow that ReadHistoryAsync put there.
    /// </summary>
    private static FpsResult[] Checked(ItemsControl list) => list.Items.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => ((FpsHistoryRow)c.Tag).Result).ToArray();
    /// <summary>
    /// A cancelled dialog returns silently. A successful write adds the saved path under the
    /// existing output text, while an IO or access error replaces that text.
    /// </summary>
    private void Export(string filter, string fileName, string json, TextBlock output)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = fileName };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, json);
            output.Text += "\n" + UiText.Translate("Zapisano: ") + dialog.FileName;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { output.Text = error.Message; }
    }
    private async Task RefreshProcessesAsync()
    {
        try
        {
            // The scan runs on the thread pool; the await resumes on the UI thread, so the list
            // below is changed there.
            var apps = await Task.Run(() => RunningApps.Scan(false));
            var selected = (Processes.SelectedItem as ProcessRow)?.Identity;
            Processes.Items.Clear(); foreach (var app in apps) Processes.Items.Add(app.Main);
            // Restores the previous selection by Identity, else selects the first item, else
            // leaves nothing selected when the scan found no programs.
            Processes.SelectedItem = Processes.Items.OfType<ProcessRow>().FirstOrDefault(r => r.Identity == selected)
                ?? (Processes.Items.Count > 0 ? Processes.Items[0] : null);
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { shell.SetStatus(UiText.Translate("Nie odczytano listy programów: ") + error.Message); }
    }
    private async Task ReadHistoryAsync()
    {
        comparison = null;
        series = null;
        try
        {
            // Reads at most 100 summaries; the report's Truncated flag adds a note when more
            // exist.
            var report = await Task.Run(() => FpsHistory.Read(classic.FpsFolder, 100));
            var rows = report.Results.Select(r => new FpsHistoryRow(r)).ToList();
            // One list instance backs all three controls, so the pickers and the history show the
            // same rows.
            History.ItemsSource = rows; Before.ItemsSource = rows; After.ItemsSource = rows;
            // Before gets index 1 and After gets index 0. With three rows that gives Before = 1
            // and After = 0; with a single row both use 0.
            if (rows.Count > 0) { Before.SelectedIndex = Math.Min(1, rows.Count - 1); After.SelectedIndex = 0; }
            SeriesBefore.Items.Clear();
            SeriesAfter.Items.Clear();
            foreach (var row in rows)
            {
                // Each list gets its own CheckBox, but both boxes tag the same row object.
                SeriesBefore.Items.Add(new CheckBox { Content = row.ToString(), Tag = row, Margin = new Thickness(0, 2, 0, 2) });
                SeriesAfter.Items.Add(new CheckBox { Content = row.ToString(), Tag = row, Margin = new Thickness(0, 2, 0, 2) });
            }
            HistorySummary.Text = rows.Count == 0
                ? UiText.Translate("Brak pomiarów. Zrób pierwszy pomiar powyżej.")
                : UiText.Translate($"Pomiary: {report.Results.Length} · pominięte błędne/nieobsługiwane: {report.Rejected} · bez surowego CSV: {report.MissingRawCsv}") + (report.Truncated ? " · " + UiText.Translate("Pokazano najnowsze 100 plików podsumowań.") : "");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            HistorySummary.Text = UiText.Translate("Nie udało się odczytać historii FPS: ") + error.Message;
        }
    }
    /// <summary>
    /// Button states and progress text are refreshed on every call; the result tiles, output and
    /// completion handling run only when the job revision changes.
    /// </summary>
    private void UpdateCapture()
    {
        FpsCaptureJobState job = classic.FpsJobForShell.Snapshot();
        (bool start, bool stop, string label) = classic.FpsButtons();
        StartCapture.IsEnabled = start; StopCapture.IsEnabled = stop; StopCapture.Content = UiText.Translate(label);
        string progress = job.Message;
        if (job.Phase == "Capturing" && job.Request is not null)
        {
            // Remaining time is the request length minus elapsed time, kept within 0 to the
            // request length. For a 60 s request started 12.4 s ago that is 47.6, shown as 48;
            // after 70 s it stays at 0.
            double remaining = Math.Clamp(job.Request.Seconds - (DateTimeOffset.UtcNow - job.StartedUtc).TotalSeconds, 0, job.Request.Seconds);
            progress = $"Pomiar {job.Request.ProcessName}: około {Math.Ceiling(remaining):0} s planowanego czasu. Przejdź do gry; nie zmieniaj konfiguracji.";
        }
        Progress.Text = UiText.Translate(progress);
        if (job.Revision == seenRevision) return;
        seenRevision = job.Revision;
        ShowResult(job.Result);
        // Output is cleared when a result exists or when the message is already shown as progress,
        // so the same text is not shown twice.
        CaptureOutput.Text = job.Result is not null || job.Message == progress ? "" : UiText.Translate(job.Message);
        if (job.Phase == "Completed")
        {
            // The state is saved only when the assistant reports that the finished capture changed
            // it.
            if (job.Result is not null && assistant.OnCaptureCompleted(job.Result)) SaveAssistant();
            // The task is discarded; history reloads and ShowAssistant then runs on the dispatcher
            // with the new results.
            _ = ReadHistoryAsync().ContinueWith(_ => Dispatcher.InvokeAsync(ShowAssistant), TaskScheduler.Default);
        }
    }
    internal FpsBeforeAfter Assistant => assistant;
    private void SaveAssistant()
    { try { assistant.Save(changes.Store.DirectoryPath); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { shell.SetStatus(error.Message); } }
    private void StartAssistantStep(string phase)
    {
        // The after step is allowed only once a before run has finished, or while an after run is
        // in progress or done.
        if (phase == "measuring-after" && assistant.Phase is not ("before-done" or "measuring-after" or "done"))
        { AssistantText.Text = UiText.Translate("Najpierw zmierz grę przed zmianami (krok 1)."); return; }
        // The name is compared case-insensitively with the stored process, and only when a
        // ProcessRow is selected.
        if (phase == "measuring-after" && Processes.SelectedItem is ProcessRow selected && !string.Equals(selected.Name, assistant.Process, StringComparison.OrdinalIgnoreCase))
        { AssistantText.Text = UiText.Translate("Wybierz tę samą grę co w kroku 1: ") + assistant.Process; return; }
        // The after step reuses the stored scenario so both runs carry the same label; the before
        // step builds a default label plus any trimmed scenario text.
        string label = phase == "measuring-after" && assistant.Scenario.Length > 0 ? assistant.Scenario : UiText.Translate("Asystent przed / po") + (Scenario.Text.Trim().Length > 0 ? " · " + Scenario.Text.Trim() : "");
        string? reason = classic.StartFpsFromShell(Processes.SelectedItem as ProcessRow, Seconds.SelectedItem is int seconds ? seconds : 60, label, UiText.Translate("Asystent przed / po") + "\r\n" + UiText.Translate("Aktywne zmiany OptiControl:") + "\r\n" + string.Join("\r\n", changes.SnapshotRecords().Where(r => r.Pending).Select(r => r.Title)));
        if (reason is not null) { AssistantText.Text = UiText.Translate("Nie rozpoczęto pomiaru: ") + UiText.Translate(reason); return; }
        // Process and BeforeUtc are read before Begin and written back after it, so the after step
        // keeps the before run's game and time whatever Begin does to them.
        if (phase == "measuring-after") { string? process = assistant.Process; DateTime? when = assistant.BeforeUtc; assistant.Begin(phase); assistant.Process = process; assistant.BeforeUtc = when; assistant.Scenario = label; }
        else { assistant.Begin(phase); assistant.Scenario = label; }
        SaveAssistant(); ShowAssistant(); UpdateCapture();
    }
    private void ShowAssistant()
    {
        AssistantText.Text = UiText.Translate(assistant.Explain());
        // Only finished before-runs or finished assistant runs allow a new after measurement from
        // the button.
        MeasureAfter.IsEnabled = assistant.Phase is "before-done" or "done";
        AssistantTiles.Children.Clear();
        // An empty array is used when history has not been read yet, and Compare then decides
        // whether anything can be shown.
        FpsResult[] results = (History.ItemsSource as IEnumerable<FpsHistoryRow>)?.Select(r => r.Result).ToArray() ?? Array.Empty<FpsResult>();
        FpsComparison? comparison = null;
        // An ArgumentException replaces the explanation with its message and leaves the tiles
        // hidden.
        try { comparison = assistant.Compare(results); } catch (ArgumentException error) { AssistantText.Text = UiText.Translate(error.Message); }
        AssistantTiles.Visibility = comparison is null ? Visibility.Collapsed : Visibility.Visible;
        if (comparison is null) return;
        Row("Średnie FPS", $"{comparison.Before.AverageFps:F0} → {comparison.After.AverageFps:F0}", comparison.AveragePercent);
        Row("1% low (płynność)", $"{comparison.Before.Low1Percent:F0} → {comparison.After.Low1Percent:F0}", comparison.LowPercent);
        Row("P99 czas klatki", $"{comparison.Before.P99Ms:F1} → {comparison.After.P99Ms:F1} ms", comparison.P99Percent, lowerIsBetter: true);
        // Gains are checked first, so average +4 with 1% low -5 counts as helped. Otherwise a drop
        // of 3 or more in either value counts as worse, and anything in between counts as no clear
        // difference.
        string verdict = comparison.LowPercent >= 3 || comparison.AveragePercent >= 3 ? "Pomogło: gra działa szybciej lub płynniej."
            : comparison.LowPercent <= -3 || comparison.AveragePercent <= -3 ? "Gorzej niż przed zmianami — możesz je cofnąć w Historii (Przywróć wszystko)."
            : "Bez wyraźnej różnicy (w granicach rozrzutu pomiaru).";
        AssistantText.Text = UiText.Translate(verdict) + (comparison.Warning.Length > 0 ? " " + UiText.Translate(comparison.Warning) : "");
    }
    private void Row(string caption, string value, double percent, bool lowerIsBetter = false)
    {
        // For frame time, lower is better, so a P99 change of -5% is treated as an improvement.
        bool better = lowerIsBetter ? percent < 0 : percent > 0;
        // Changes under 2% in either direction use the muted brush; larger ones are green when
        // better and red when worse.
        Brush colour = Math.Abs(percent) < 2 ? (Brush)FindResource("OptiMuted") : new SolidColorBrush(better ? Color.FromRgb(16, 185, 129) : Color.FromRgb(220, 38, 38));
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = UiText.Translate(caption), Style = (Style)FindResource("Muted"), FontSize = 12 });
        panel.Children.Add(new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("OptiText"), Margin = new Thickness(0, 4, 0, 0) });
        // The three format sections give a plus sign to positive values, a minus sign to negative
        // values and no sign to zero.
        panel.Children.Add(new TextBlock { Text = $"{percent:+0.0;-0.0;0.0}%", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = colour });
        AssistantTiles.Children.Add(new Border { Style = (Style)FindResource("GlassRow"), Child = panel, Width = 210, Margin = new Thickness(0, 0, 10, 10) });
    }
    private void ShowResult(FpsResult? result)
    {
        ResultTiles.Children.Clear();
        // With no result, the tile area is emptied and collapsed.
        ResultTiles.Visibility = result is null ? Visibility.Collapsed : Visibility.Visible;
        if (result is null) return;
        Tile("Średnie FPS", $"{result.AverageFps:F1}");
        Tile("1% low", $"{result.Low1Percent:F1}");
        // 0.1% low is optional; a dash is shown when the result has no value for it.
        Tile("0,1% low", result.Low01Percent is { } low ? $"{low:F1}" : "—");
        Tile("P99", $"{result.P99Ms:F2} ms");
    }
    private void Tile(string caption, string value)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = UiText.Translate(caption), Style = (Style)FindResource("Muted"), FontSize = 12 });
        panel.Children.Add(new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("OptiText"), Margin = new Thickness(0, 4, 0, 0) });
        ResultTiles.Children.Add(new Border { Style = (Style)FindResource("GlassRow"), Child = panel, Width = 190, Margin = new Thickness(0, 0, 10, 10) });
    }
}
