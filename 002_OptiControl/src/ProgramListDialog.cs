namespace OptiControl;

internal sealed partial class ProgramListDialog
{
    /// <summary>
    /// Builds the picker. With single off the dialog edits a list: "+" on a running program adds
    /// it on the right, "−" on the right removes it, and a name can be typed by hand; Result is
    /// the list. With single on there is no list: choosing a program closes the dialog with it in
    /// Picked. The running programs are read when the dialog loads, by Scanner (a full process
    /// scan unless replaced); the check box adds programs without a window.
    /// </summary>
    public ProgramListDialog(string title, string description, IEnumerable<string>? current, bool single, Font font)
    {
        this.single = single;
        chosen = current?.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [];
        Scanner = RunningApps.Scan;

        Text = title;
        Font = font;
        ClientSize = new Size(single ? 520 : 900, 600);
        MinimumSize = new Size(single ? 420 : 720, 420);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = UiTheme.Canvas;
        ForeColor = UiTheme.Text;
        Padding = new Padding(16);

        Label Heading() => new()
        {
            AutoSize = true, UseMnemonic = false, BackColor = Color.Transparent, ForeColor = UiTheme.Text,
            Font = new Font(font, FontStyle.Bold), Margin = new Padding(0, 4, 0, 4)
        };
        TextBox Search(string name) => new()
        {
            Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle, BackColor = UiTheme.Panel,
            ForeColor = UiTheme.Text, AccessibleName = name, Margin = new Padding(0, 0, 0, 6)
        };

        leftTitle = Heading();
        rightTitle = Heading();
        leftSearch = Search(UiText.Translate("Szukaj programu"));
        rightSearch = Search(UiText.Translate("Szukaj na liście"));
        left = new ProgramRows
        {
            Dock = DockStyle.Fill, AccessibleName = UiText.Translate(single ? "Działające programy do wyboru" : "Działające programy"),
            ActionGlyph = single ? "✓" : "+", ActionName = UiText.Translate(single ? "Wybierz" : "Dodaj"),
            Describe = item => item is RunningApp app
                ? (app.Title, app.Name + ".exe · " + app.MemoryMb + " MB" + (app.Count > 1 ? " · " + app.Count + " " + UiText.Translate("procesy") : ""), app.Path.Length > 0 ? app.Path : null, app.IsGame)
                : (item.ToString() ?? "", "", null, false)
        };
        right = new ProgramRows
        {
            Dock = DockStyle.Fill, AccessibleName = UiText.Translate("Twoja lista"),
            ActionGlyph = "−", ActionName = UiText.Translate("Usuń"),
            Describe = item => (item.ToString() ?? "", UiText.Translate("Na liście"), null, RunningApps.IsGame(item.ToString() ?? ""))
        };
        manual = new TextBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = UiTheme.Panel, ForeColor = UiTheme.Text,
            AccessibleName = UiText.Translate("Nazwa programu wpisana ręcznie")
        };
        all = new CheckBox
        {
            Text = UiText.Translate("Pokaż też programy bez okna"), AutoSize = true, Dock = DockStyle.Bottom,
            BackColor = Color.Transparent, ForeColor = UiTheme.Text, Margin = new Padding(0, 6, 0, 0)
        };
        hint = new Label
        {
            AutoSize = true, Dock = DockStyle.Bottom, UseMnemonic = false, BackColor = Color.Transparent,
            ForeColor = UiTheme.Muted, MaximumSize = new Size(single ? 480 : 420, 0)
        };

        var leftColumn = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, single ? 0 : 8, 0) };
        leftColumn.Controls.Add(left);
        leftColumn.Controls.Add(leftSearch);
        leftColumn.Controls.Add(new Panel { Dock = DockStyle.Top, Height = leftTitle.PreferredHeight + 8, Controls = { leftTitle } });
        leftColumn.Controls.Add(all);
        leftColumn.Controls.Add(hint);

        var add = new NativeButton { Text = UiText.Translate("Dodaj"), Dock = DockStyle.Right, Width = 96, Primary = true, ForeColor = UiTheme.OnAccent, BackColor = UiTheme.Accent };
        var manualRow = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(0, 6, 0, 0) };
        manualRow.Controls.Add(manual);
        manualRow.Controls.Add(add);
        var rightColumn = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0), Visible = !single };
        rightColumn.Controls.Add(right);
        rightColumn.Controls.Add(rightSearch);
        rightColumn.Controls.Add(new Panel { Dock = DockStyle.Top, Height = rightTitle.PreferredHeight + 8, Controls = { rightTitle } });
        rightColumn.Controls.Add(manualRow);

        var columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = single ? 1 : 2, RowCount = 1 };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        if (!single) columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        columns.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        columns.Controls.Add(leftColumn, 0, 0);
        if (!single) columns.Controls.Add(rightColumn, 1, 0);

        var intro = new Label
        {
            Text = description, Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false, BackColor = Color.Transparent,
            ForeColor = UiTheme.Muted, MaximumSize = new Size(ClientSize.Width - 32, 0), Padding = new Padding(0, 0, 0, 10)
        };
        var ok = new NativeButton { Text = UiText.Translate(single ? "Wybierz" : "Zapisz listę"), DialogResult = DialogResult.OK, Width = 150, Height = 36, Primary = true, ForeColor = UiTheme.OnAccent, BackColor = UiTheme.Accent };
        var cancel = new NativeButton { Text = UiText.Translate("Anuluj"), DialogResult = DialogResult.Cancel, Width = 120, Height = 36, BackColor = UiTheme.Raised, ForeColor = UiTheme.Text };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
        actions.Controls.Add(cancel);
        actions.Controls.Add(ok);
        Controls.Add(columns);
        Controls.Add(intro);
        Controls.Add(actions);
        AcceptButton = ok;
        CancelButton = cancel;

        leftSearch.TextChanged += (_, _) => FillLeft();
        rightSearch.TextChanged += (_, _) => FillRight();
        all.CheckedChanged += (_, _) => Rescan();
        left.ActionClicked += item =>
        {
            if (item is not RunningApp app) return;
            if (single)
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
            chosen.RemoveAll(n => string.Equals(n, item.ToString(), StringComparison.OrdinalIgnoreCase));
            FillLeft();
            FillRight();
        };
        void AddManual()
        {
            var name = manual.Text.Trim();
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                hint.Text = UiText.Translate("Wpisz nazwę pliku programu, np. discord albo cs2.exe.");
                return;
            }
            if (!chosen.Contains(name, StringComparer.OrdinalIgnoreCase)) chosen.Add(name);
            manual.Clear();
            FillLeft();
            FillRight();
        }
        add.Click += (_, _) => AddManual();
        manual.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            AddManual();
        };
        // In single mode OK takes the highlighted program; with none highlighted nothing is picked.
        ok.Click += (_, _) => { if (single) Picked = left.SelectedItem as RunningApp; };
        Load += (_, _) => Rescan();
        UiText.Apply(this);
    }
}
