namespace OptiControl;

/// <summary>
/// Programs pages of the classic window: the crash report of the tools page (diagnostics section),
/// the remaining parts of the startup list, the process filter list, the power plan, colour
/// profile and debloat views whose bodies live in MainForm.PageScopes, MainForm.ColorPageActions,
/// MainForm.CrashStartupPages and MainForm.StartupDebloatCard.
/// </summary>
public sealed partial class MainForm
{
    // ---- Crash report (tools page, diagnostics section)
    /// <summary>
    /// The crash report card: range, read/stop/export, the status line, the sources, a local
    /// filter, the event and minidump tables and the detail of the selected row. Nothing is read
    /// until the read button is clicked.
    /// </summary>
    private void DiagnosticTools(FlowLayoutPanel flow)
    {
        var crash = new CrashPage { fat = this };
        crash.days = Combo();
        crash.days.Name = "crash-days";
        crash.days.AccessibleName = "Zakres odczytu awarii";
        foreach (var period in new[] { 1, 3, 7, 14, 30 }) crash.days.Items.Add(period);
        crash.days.FormattingEnabled = true;
        crash.days.Format += (_, e) => e.Value = e.ListItem is 1 ? "Ostatni dzień" : $"Ostatnie {e.ListItem} dni";
        crash.days.SelectedItem = 7;
        crash.days.SelectedIndexChanged += crash.RangeChanged;
        crash.read = Button("Odczytaj dzienniki", () => _ = crash.ReadReportAsync());
        crash.read.Name = "crash-read";
        crash.stop = Button("Przerwij odczyt", crash.CancelRead, false);
        crash.stop.Name = "crash-stop";
        crash.stop.Enabled = false;
        crash.export = Button("Eksportuj pełny raport", () => crash.ExportReport(null, EventArgs.Empty), false);
        crash.export.Name = "crash-export";
        crash.export.Enabled = false;
        crash.summary = Label("Raport nie powstaje automatycznie. Wybierz zakres i kliknij „Odczytaj dzienniki”.");
        crash.summary.Name = "crash-status";
        crash.sources = Label("");
        crash.sources.Name = "crash-sources";
        crash.sources.Visible = false;
        crash.filter = TextInput();
        crash.filter.Name = "crash-filter";
        crash.filter.PlaceholderText = "Filtruj odczytane zdarzenia po dostawcy lub opisie…";
        crash.filter.Visible = false;
        // The filter only narrows the rows already read; it never reads the logs again.
        crash.filter.TextChanged += (_, _) => crash.faz();
        crash.events = Grid(260);
        crash.events.Name = "crash-events";
        Column(crash.events, nameof(CrashEventRow.When), "Czas", 18);
        Column(crash.events, nameof(CrashEventRow.Log), "Dziennik", 12);
        Column(crash.events, nameof(CrashEventRow.Id), "ID", 8);
        Column(crash.events, nameof(CrashEventRow.Provider), "Dostawca", 24);
        Column(crash.events, nameof(CrashEventRow.Description), "Opis", 38);
        crash.events.Visible = false;
        crash.events.SelectionChanged += crash.EventSelected;
        crash.dumps = Grid(160);
        crash.dumps.Name = "crash-dumps";
        Column(crash.dumps, nameof(MinidumpFile.Name), "Plik minidump", 24);
        Column(crash.dumps, nameof(MinidumpFile.Modified), "Zmodyfikowano", 20);
        Column(crash.dumps, nameof(MinidumpFile.Size), "Rozmiar", 12);
        Column(crash.dumps, nameof(MinidumpFile.Path), "Ścieżka", 44);
        crash.dumps.Visible = false;
        crash.dumps.SelectionChanged += crash.DumpSelected;
        crash.detail = Label("");
        crash.detail.Name = "crash-detail";
        crash.detail.Visible = false;
        crash.card = Card("Awarie, BSOD i pliki minidump",
            "Odczytuje zdarzenia awarii z dzienników Application i System oraz metadane plików minidump z wybranego zakresu. Niczego nie zmienia w Windows, a zawartości zrzutów nie otwiera.",
            crash.days, Row(crash.read, crash.stop, crash.export), crash.summary, crash.sources, crash.filter, crash.events, crash.dumps, crash.detail);
        crash.card.Name = "crash-report";
        flow.Controls.Add(crash.card);
    }

    private sealed partial class CrashPage
    {
        public MainForm fat = null!;
        /// <summary>The last complete report; null before a read, during one and after a range change.</summary>
        public CrashReport? report;
        public FlowLayoutPanel card = null!;
        public Label summary = null!, sources = null!, detail = null!;
        public TextBox filter = null!;
        public DataGridView events = null!, dumps = null!;
        public Button read = null!, stop = null!, export = null!;
        public ComboBox days = null!;
        /// <summary>Source of the read in progress; the stop button cancels it.</summary>
        public CancellationTokenSource? cancellation;
        public bool loading;

        /// <summary>Rebuilds the event table from the report with the filter applied locally.</summary>
        internal void faz()
        {
            if (report == null) return;
            var match = new CrashEventFilter { text = filter.Text.Trim() };
            var rows = report.Events.Where(match.Matches).ToList();
            events.DataSource = rows;
            events.Visible = rows.Count > 0;
            // Binding selects the first row; the detail waits for the user's own choice.
            events.ClearSelection();
            detail.Visible = rows.Count > 0;
            detail.Text = rows.Count == 0 && report.Events.Count > 0
                ? "Żadne odczytane zdarzenie nie pasuje do filtra."
                : "Wybierz zdarzenie albo plik minidump, aby zobaczyć szczegóły.";
            fat.FitContents(card);
        }

        /// <summary>Clears the shown report and puts the message in the status line.</summary>
        internal void fax(string message)
        {
            summary.Text = message;
            sources.Visible = false;
            filter.Visible = false;
            events.DataSource = null;
            events.Visible = false;
            dumps.DataSource = null;
            dumps.Visible = false;
            detail.Visible = false;
            fat.FitContents(card);
        }

        internal void CancelRead() => cancellation?.Cancel();

        /// <summary>
        /// A new range drops the report read for the old one, so export never offers a report
        /// of another period; the new range is read only on the next click.
        /// </summary>
        internal void RangeChanged(object? sender, EventArgs e)
        {
            if (loading) return;
            report = null;
            export.Enabled = false;
            fax("Zmieniono zakres: " + days.GetItemText(days.SelectedItem) + ". Poprzedni raport odrzucono — kliknij „Odczytaj dzienniki”.");
        }

        internal void EventSelected(object? sender, EventArgs e)
        {
            if (events.SelectedRows.Count != 1 || events.SelectedRows[0].DataBoundItem is not CrashEventRow row) return;
            detail.Text = $"{row.When} · {row.Log} · {row.Id} · {row.Provider}\r\n{row.Meaning}\r\n{row.Description}" + (row.DescriptionTruncated ? "\r\nOpis skrócono do 2048 znaków." : "");
        }

        internal void DumpSelected(object? sender, EventArgs e)
        {
            if (dumps.SelectedRows.Count != 1 || dumps.SelectedRows[0].DataBoundItem is not MinidumpFile file) return;
            detail.Text = $"{file.Name} · {file.Size} · zmodyfikowano {file.Modified}\r\n{file.Path}\r\nZawartości zrzutu nie odczytano — widać tylko metadane pliku. Czas modyfikacji nie potwierdza czasu awarii ani związku ze zdarzeniami powyżej.";
        }
    }

    // ---- Startup list (body in MainForm.CrashStartupPages and MainForm.StartupDebloatCard)
    private static IChangeTarget blp(StartupDisplayRow row) => StartupTarget(row);

    private sealed partial class StartupPage
    {
        // The page body reaches the form's reads and change journal under the form's names.
        private ChangeManager changes => owner.changes;
        private Task ReadPageTaskAsync<T>(Control control, Func<CancellationToken, Task<T>> read, Action<T> present, Action<Exception>? error = null)
            => owner.ReadPageTaskAsync(control, read, present, error);
        private Task ReadPageAsync<T>(Control control, Func<CancellationToken, T> read, Action<T> present, Action<Exception>? error = null)
            => owner.ReadPageAsync(control, read, present, error);
        /// <summary>The target that reads and changes the row's entry on this system.</summary>
        private static IChangeTarget ProductionStartupBackend(StartupDisplayRow row) => StartupTarget(row);
        private void BindStartupRows() => ApplyFilter();
        /// <summary>Reads the whole list again.</summary>
        internal Task fca() => LoadStartupAsync();
        /// <summary>Reads the state of the selected row into the switch and the detail.</summary>
        internal Task fcd() => LoadRegistrationAsync();

        /// <summary>One confirmed switch of the selected entry.</summary>
        private sealed class StartupToggleRequest
        {
            public StartupPage fco = null!;
            public StartupDisplayRow row = null!;
            public bool enable;
            public IChangeTarget target = null!;

            internal Task fcr() => fco.ApplyRegistrationAsync(target, row, enable);
        }
    }

    // ---- Process filter list of the crosshair overlay (body in MainForm.PageScopes)
    private sealed partial class BlockListScope
    {
        private MainForm dvp => owner;
    }

    // ---- Power plans (body in MainForm.PageScopes)
    private sealed partial class PowerPageScope
    {
        /// <summary>
        /// Creates the Ultimate Performance plan from its Windows template and makes it active,
        /// both through the journal, so History can undo them.
        /// </summary>
        internal void dws()
        {
            form.changes.Apply(new PowerSchemeTarget(PowerSchemeTarget.Ultimate.ToString()), Json.Encode(1), null, null, null, "power-ultimate");
            form.changes.Apply(new PowerTarget(), Json.Encode(PowerSchemeTarget.Ultimate), null, null, null, "power-ultimate");
        }
    }

    /// <summary>Grouping of duplicate plans by name for the removal preview.</summary>
    private sealed class DuplicatePlanGrouping
    {
        public static readonly DuplicatePlanGrouping cpk = new();
        internal string ddx(PowerPlan plan) => plan.Name.Trim();
        internal string ddy(IGrouping<string, PowerPlan> group) => $"• {group.Key}: {group.Count()} do usunięcia";
    }

    // ---- Colour profiles and eDPI (body in MainForm.ColorPageActions)
    private sealed partial class ColorPage
    {
        private MainForm eah => form;
        private void ean() => RefreshSavedProfiles();
    }

    // ---- Debloat card and check list painting (MainForm.StartupDebloatCard)
    /// <summary>Colours of the chosen theme under the names the debloat card uses.</summary>
    private static class SelectedTheme
    {
        public static Color TextPrimary => UiTheme.Text;
        public static Color TextSecondary => UiTheme.Muted;
        public static Color Highlight => UiTheme.Selection;
        public static Color Surface => UiTheme.Panel;
        public static Color InputBack => UiTheme.Canvas;
        public static Color Border => UiTheme.Border;
        public static Color AccentPrimary => UiTheme.Accent;
    }

    /// <summary>The page panel being built, which the debloat card fills.</summary>
    private FlowLayoutPanel pageContent => body.Controls.Count > 0 && body.Controls[0] is FlowLayoutPanel flow
        ? flow
        : throw new InvalidOperationException("Brak otwartej strony.");

    private static string FormatText(string text) => UiText.Translate(text);

    /// <summary>A heading line of the given height added to the page being built.</summary>
    private Label ContentPanel(string text, int height)
    {
        var label = Label(text, true);
        label.MinimumSize = new Size(0, height);
        label.TextAlign = ContentAlignment.MiddleLeft;
        pageContent.Controls.Add(label);
        return label;
    }

    /// <summary>A card with fixed size whose children are placed by their bounds.</summary>
    private Panel Card(int width, int height) => new()
    {
        Size = new Size(width, height),
        BackColor = Surface,
        ForeColor = TextColor,
        Margin = new Padding(0, 6, 0, 14)
    };

    private Button PrimaryButton(string text) => new NativeButton
    {
        Text = text, Primary = true, AutoSize = false, Height = 38, FlatStyle = FlatStyle.Flat,
        BackColor = Accent, ForeColor = Background, Font = UiFont(9.5f, FontStyle.Bold), Cursor = Cursors.Hand, AccessibleName = text
    };

    private Button AddSecondary(string text, int x, int y, int width, int height) => new NativeButton
    {
        Text = text, Primary = false, AutoSize = false, Bounds = new Rectangle(x, y, width, height), FlatStyle = FlatStyle.Flat,
        BackColor = UiTheme.Raised, ForeColor = TextColor, Font = UiFont(9.5f), Cursor = Cursors.Hand, AccessibleName = text
    };

    /// <summary>Writes the result lines of a removal or restore to its report file.</summary>
    private static Task details(IEnumerable<string> lines, string file) => File.WriteAllLinesAsync(file, lines);
}
