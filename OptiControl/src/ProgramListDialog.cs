namespace OptiControl;

/// <summary>
/// Layout and wiring of the program picker. List mode: the running programs on the left, the
/// user's list on the right, + moves a program onto the list and − takes it off. Single mode: one
/// column, and the chosen program closes the dialog.
/// </summary>
internal sealed partial class ProgramListDialog
{
    /// <param name="items">The current list (list mode); null starts empty.</param>
    /// <param name="single">Picks one running program instead of editing a list.</param>
    public ProgramListDialog(string title, string description, IEnumerable<string>? items, bool single, Font font)
    {
        this.single = single;
        chosen = items?.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [];
        // The live process list by default; a caller may replace it before the dialog is shown.
        Scanner = RunningApps.Scan;

        Text = title;
        Font = font;
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(single ? 560 : 900, 620);
        MinimumSize = new Size(single ? 440 : 700, 460);
        BackColor = UiTheme.Canvas;
        ForeColor = UiTheme.Text;

        // One bold font for both column titles, released with the dialog.
        var bold = new Font(font, FontStyle.Bold);
        Disposed += (_, _) => bold.Dispose();
        var intro = new Label { Text = description, Dock = DockStyle.Top, AutoSize = false, Height = 52, Padding = new Padding(14, 10, 14, 4), ForeColor = UiTheme.Muted, UseMnemonic = false };
        leftTitle = ColumnTitle(bold);
        rightTitle = ColumnTitle(bold);
        leftSearch = SearchBox("Szukaj programu…");
        rightSearch = SearchBox("Szukaj na liście…");
        all = new CheckBox { Text = "Pokaż też programy bez okna", AutoSize = true, Dock = DockStyle.Top, ForeColor = UiTheme.Text, Padding = new Padding(0, 4, 0, 4) };
        hint = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 36, ForeColor = UiTheme.Amber, UseMnemonic = false };
        left = new ProgramRows
        {
            Dock = DockStyle.Fill, ActionGlyph = single ? "›" : "+", ActionName = single ? "Wybierz" : "Dodaj",
            AccessibleName = single ? "Działające programy do wyboru" : "Działające programy",
            Describe = item => item is RunningApp app ? (app.Title, Detail(app), app.Path.Length > 0 ? app.Path : null, app.IsGame) : (item.ToString() ?? "", "", null, false)
        };
        right = new ProgramRows
        {
            Dock = DockStyle.Fill, ActionGlyph = "−", ActionName = "Usuń", AccessibleName = "Twoja lista",
            Describe = item => (item.ToString() ?? "", UiText.Translate("Na Twojej liście"), null, false)
        };
        manual = new TextBox { Dock = DockStyle.Fill, BackColor = UiTheme.Panel, ForeColor = UiTheme.Text, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Nazwa procesu do dopisania" };
        manual.PlaceholderText = "np. discord lub cs2.exe";

        left.ActionClicked += item =>
        {
            if (item is not RunningApp app) return;
            if (this.single)
            {
                Picked = app;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            if (!chosen.Contains(app.Name, StringComparer.OrdinalIgnoreCase)) chosen.Add(app.Name);
            FillLeft();
            FillRight();
        };
        right.ActionClicked += item =>
        {
            if (item is not string name) return;
            chosen.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            FillLeft();
            FillRight();
        };
        leftSearch.TextChanged += (_, _) => FillLeft();
        rightSearch.TextChanged += (_, _) => FillRight();
        all.CheckedChanged += (_, _) => Rescan();
        // The list is read when the dialog opens, so a scanner set after construction is used.
        Load += (_, _) => Rescan();

        var leftColumn = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 7, 4) };
        leftColumn.Controls.Add(left);
        leftColumn.Controls.Add(hint);
        leftColumn.Controls.Add(all);
        leftColumn.Controls.Add(leftSearch);
        leftColumn.Controls.Add(leftTitle);
        left.BringToFront();

        var add = new NativeButton { Text = "Dopisz", Dock = DockStyle.Right, Width = 110, Primary = false };
        add.Click += (_, _) => AddManual();
        manual.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { AddManual(); e.SuppressKeyPress = true; } };
        var manualRow = new Panel { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(0, 6, 0, 0) };
        manualRow.Controls.Add(manual);
        manualRow.Controls.Add(add);
        var rightColumn = new Panel { Dock = DockStyle.Fill, Padding = new Padding(7, 4, 14, 4), Visible = !single };
        rightColumn.Controls.Add(right);
        rightColumn.Controls.Add(manualRow);
        rightColumn.Controls.Add(rightSearch);
        rightColumn.Controls.Add(rightTitle);
        right.BringToFront();

        var columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = single ? 1 : 2, RowCount = 1 };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        if (!single) columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        columns.Controls.Add(leftColumn, 0, 0);
        if (!single) columns.Controls.Add(rightColumn, 1, 0);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var cancel = new NativeButton { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 120, Height = 36 };
        buttons.Controls.Add(cancel);
        // In single mode a program is chosen from its row; only list mode has a save button.
        if (!single)
        {
            var save = new NativeButton { Text = "Zapisz listę", Primary = true, DialogResult = DialogResult.OK, Width = 150, Height = 36 };
            buttons.Controls.Add(save);
        }
        CancelButton = cancel;

        Controls.Add(columns);
        Controls.Add(buttons);
        Controls.Add(intro);
        columns.BringToFront();
        UiText.Apply(this);
    }

    private static Label ColumnTitle(Font bold) => new()
    {
        Dock = DockStyle.Top, AutoSize = false, Height = 28, Font = bold, ForeColor = UiTheme.Text, UseMnemonic = false
    };

    private TextBox SearchBox(string placeholder)
    {
        var box = new TextBox { Dock = DockStyle.Top, BackColor = UiTheme.Panel, ForeColor = UiTheme.Text, BorderStyle = BorderStyle.FixedSingle, AccessibleName = placeholder };
        box.PlaceholderText = placeholder;
        return box;
    }

    /// <summary>Process name, number of processes and memory of one program row.</summary>
    private static string Detail(RunningApp app) =>
        app.Name + ".exe" + (app.Count > 1 ? " · " + app.Count + " " + UiText.Translate("procesy") : "") + " · " + app.MemoryMb + " MB";

    /// <summary>A typed process name goes on the list once; a name that is not a bare process name is explained.</summary>
    private void AddManual()
    {
        try
        {
            var name = WizardSettings.NormalizeProcess(manual.Text);
            if (!chosen.Contains(name, StringComparer.OrdinalIgnoreCase)) chosen.Add(name);
            manual.Clear();
            hint.Text = "";
            FillLeft();
            FillRight();
        }
        catch (ArgumentException error)
        {
            hint.Text = UiText.Translate(error.Message);
        }
    }
}
