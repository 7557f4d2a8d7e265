namespace OptiControl;

/// <summary>
/// Narzędzia → Pozostałości AppData: the page state (LeftoverPageScope) and its builder. Nothing is read until the
/// user asks; folders, previews and the quarantine history all come from the LeftoverScanner over the
/// data folder of the change journal.
/// </summary>
public sealed partial class MainForm
{
    private void LeftoverPage(FlowLayoutPanel flow) =>
        new LeftoverPageScope { dpp = this, scanner = leftoverScanner ??= new LeftoverScanner(changes.Store.DirectoryPath) }.Build(flow);

    /// <summary>
    /// Yes/No question of the form's own pages (text, caption). Silent checks decline, and the
    /// default button is No, so Enter approves nothing. (The leftover page asks through LeftoverPageScope.Confirm
    /// and its LeftoverConfirmation hook instead.)
    /// </summary>
    private bool Confirm(string text, string caption) =>
        !SilentChecks && NativeDialog.Show(DialogOwner, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    private sealed partial class LeftoverPageScope
    {
        public MainForm dpp = null!;
        public LeftoverScanner scanner = null!;
        /// <summary>Set while a read of this page runs (dpw); a second read is ignored meanwhile.</summary>
        public bool loading;
        /// <summary>Token source of the running read; Stop and every change of scope cancel it.</summary>
        public CancellationTokenSource? cancellation;
        /// <summary>Bumped by ResetPreview; previews and quarantine requests compare against it.</summary>
        public int epoch;
        /// <summary>Set while the folder grid is rebound, so its selection events are ignored.</summary>
        public bool binding;
        public LeftoverReport? report;
        public LeftoverFolder? selected;
        public LeftoverPreview? preview;

        public FlowLayoutPanel card = null!;
        public System.Windows.Forms.Button read = null!, stop = null!, inspect = null!, move = null!, export = null!,
            open = null!, loadHistory = null!, restore = null!, purge = null!;
        public TextBox filter = null!;
        public System.Windows.Forms.Label summary = null!, sources = null!, count = null!, detail = null!, historyDetail = null!;
        public DataGridView folders = null!, files = null!;
        public CheckBox recent = null!;
        public ComboBox history = null!;

        private Func<string, string, bool>? LeftoverConfirmation => dpp.LeftoverConfirmation;
        private Func<LeftoverExport, Task>? LeftoverExportRequested => dpp.LeftoverExportRequested;
        private Action<string>? LeftoverOpenRequested => dpp.LeftoverOpenRequested;
        private bool SilentChecks => dpp.SilentChecks;
        private IWin32Window DialogOwner => dpp.DialogOwner;
        private Task Work(Func<Task> action, string success, bool background = false) => dpp.Work(action, success, background);
        private void FitContents(Control parent) => dpp.FitContents(parent);

        internal void dpv() => ApplyState();

        /// <summary>Drops the preview on screen (after a quarantine, like a change of selection).</summary>
        internal void dpw() => ResetPreview();

        internal Task dqg(string id) => RefreshHistory(id);

        /// <summary>
        /// Creates the controls, wires them to the page methods and shows the state before any read:
        /// no folders, no history and every action off.
        /// </summary>
        internal void Build(FlowLayoutPanel flow)
        {
            System.Windows.Forms.Button Named(string name, string text, Action click, bool primary = false)
            {
                var button = dpp.Button(text, click, primary);
                button.Name = name;
                return button;
            }
            System.Windows.Forms.Label Note(string name, string text = "")
            {
                var label = dpp.Label(text);
                label.Name = name;
                return label;
            }

            read = Named("left-read", "Odczytaj foldery", Read, true);
            stop = Named("left-stop", "Zatrzymaj", Cancel);
            summary = Note("left-status", "Lista folderów nie jest odczytywana automatycznie. Kliknij „Odczytaj foldery”.");
            sources = Note("left-sources");
            sources.Visible = false;
            filter = dpp.TextInput();
            filter.Name = "left-filter";
            filter.AccessibleName = "Filtruj foldery";
            filter.Enabled = false;
            filter.TextChanged += FilterChanged;
            count = Note("left-count");
            folders = dpp.Grid(260);
            folders.Name = "left-folders";
            folders.AccessibleName = "Foldery AppData";
            dpp.Column(folders, "Area", "Obszar", 14);
            dpp.Column(folders, "Name", "Folder", 30);
            dpp.Column(folders, "Assessment", "Ocena", 26);
            dpp.Column(folders, "Matches", "Możliwe powiązanie", 30);
            folders.SelectionChanged += FolderSelectionChanged;
            detail = Note("left-detail");
            recent = new CheckBox
            {
                Name = "left-recent", Text = "Uwzględnij pliki zmieniane w ostatnich 30 dniach (tryb zaawansowany)",
                AutoSize = true, UseMnemonic = false, Font = dpp.UiFont(9.5f), ForeColor = TextColor,
                BackColor = Color.Transparent, Margin = new Padding(0, 4, 0, 4)
            };
            recent.CheckedChanged += RecentChanged;
            inspect = Named("left-preview", "Podgląd plików", Inspect, true);
            move = Named("left-quarantine", "Przenieś do kwarantanny", Quarantine);
            open = Named("left-open", "Otwórz folder", Open);
            export = Named("left-export", "Zapisz raport JSON", Export);
            files = dpp.Grid(220);
            files.Name = "left-files";
            files.AccessibleName = "Pliki w podglądzie";
            dpp.Column(files, "Path", "Plik", 75);
            dpp.Column(files, "Bytes", "Bajty", 25);
            files.Visible = false;

            loadHistory = Named("left-history-read", "Odczytaj kwarantannę", LoadHistory);
            history = dpp.Combo();
            history.Name = "left-history";
            history.DropDownStyle = ComboBoxStyle.DropDownList;
            history.AccessibleName = "Paczki kwarantanny";
            history.SelectedIndexChanged += HistorySelectionChanged;
            historyDetail = Note("left-history-detail", "Wybierz paczkę, aby sprawdzić pliki przed odtworzeniem lub usunięciem.");
            restore = Named("left-restore", "Odtwórz paczkę", Restore);
            purge = Named("left-purge", "Usuń trwale paczkę", Purge);

            card = dpp.Card("Pozostałości w AppData",
                "Foldery w Roaming, Local i LocalLow porównane z listą zainstalowanych programów. Brak dopasowania nazwy nie dowodzi, że folder jest zbędny.",
                dpp.Row(read, stop), summary, sources, filter, count, folders, detail, recent, dpp.Row(inspect, move, open, export), files);
            card.Name = "left-card";
            var quarantine = dpp.Card("Kwarantanna pozostałości",
                "Przeniesione pliki czekają w folderze danych OptiControl. Odtwarzanie nie nadpisuje nowszych plików; trwałe usunięcie nie ma cofnięcia.",
                loadHistory, history, historyDetail, dpp.Row(restore, purge));
            quarantine.Name = "left-quarantine-card";
            flow.Controls.Add(card);
            flow.Controls.Add(quarantine);
            ResetPreview();
        }
    }
}
