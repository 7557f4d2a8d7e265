/*
 * Reads the Windows autostart list into a grid and merges in entries whose only trace is a pending
 * snapshot in the change store. It also reads or toggles the selected row's registration through a
 * change target. The tools page holds a link button and a debloat card: a scan of catalog packages
 * fills a checkable list that the search text filters, and checked package full names live in a
 * set that outlasts every list rebuild. Removal and restore go through one service, and their
 * results are written to report files under the store's Debloat folder. The selectionVersion and
 * syncing fields keep the registration checkbox from showing stale reads or treating its own
 * updates as user input.
 */
using System.Diagnostics;

namespace OptiControl;

public sealed partial class MainForm
{
    private sealed partial class StartupPage
    {
    /// <summary>
    /// Builds the rows off the UI thread and hands them to the second callback, which swaps the
    /// icons and rebinds the grid; the third callback only reports the failure in the detail text.
    /// </summary>
    private async Task LoadStartupAsync()
    {
        await ReadPageTaskAsync(grid, async token =>
        {
            var result = new List<StartupDisplayRow>();
            // The backend listing runs on the thread pool with the page's cancellation token; the
            // result is added to below, so it must be a mutable list.
            var entries = await Task.Run(() => NativeStartupBackend.ListAsync(token), token);
            // A disabled shortcut/registry item has no visible autostart source afterwards.
            // Keep it in the same list from its restorable snapshot, so reboot-persistent changes
            // are reviewable and reversible even while the original file/key is temporarily absent.
            foreach (var change in changes.Store.Records.Where(r => r.Pending && r.Kind == "startup-item").ToArray())
            {
                // The record's Target holds the JSON-encoded identity; a placeholder row is added
                // only when no listed entry has an equal identity, so an item that has reappeared
                // is not shown twice.
                var id = Json.Decode<StartupIdentity>(change.Target);
                if (!entries.Any(e => e.Identity == id)) entries.Add(new StartupEntry(id, "Wyłączono — kopia jest w Historii.", "Wyłączony przez OptiControl", true));
            }
            // The registration label checks the source text first, so a placeholder from the loop
            // above reads as disabled even though its CanChange is true; other changeable rows
            // read as registered and the rest as read-only.
            foreach (var e in entries) result.Add(new StartupDisplayRow { Name = e.Identity.Name, Identity = e.Identity, Command = e.Command, Source = e.Source, Registration = e.Source.Contains("Wyłączony") || e.Source.Contains("wyłączone") ? "Wyłączony" : e.CanChange ? "Zarejestrowany" : "Tylko odczyt", CanChange = e.CanChange });
            // Older HKCU Run changes stay reviewable and restorable from their snapshots.
            foreach (var old in changes.Store.Records.Where(r => r.Pending && r.Kind == "startup-run").ToArray()) result.Add(new StartupDisplayRow { Name = old.Target, Command = "Kopia starszego wpisu HKCU Run jest w Historii.", Registration = "Starszy wpis do cofnięcia" });
            return result;
        },
        found =>
        {
            // Bitmaps from the previous load are disposed before the list is cleared, and a single
            // application icon is then shared by every row, so each load keeps only one bitmap
            // alive.
            foreach (var i in icons) i.Dispose();
            icons.Clear();
            var icon = SystemIcons.Application.ToBitmap();
            icons.Add(icon);
            rows = found.Select(r => new StartupDisplayRow { Name = r.Name, Publisher = r.Publisher, Command = r.Command, Registration = r.Registration, Icon = icon, Identity = r.Identity, Source = r.Source, CanChange = r.CanChange }).ToList();
            BindStartupRows();
        },
        ex => detail.Text = $"Nie odczytano autostartu: {ex.Message}");
    }
    private async Task LoadRegistrationAsync()
    {
        // Every call takes a new version number, so a slower read started for an earlier selection
        // sees the mismatch and drops its result.
        var version = ++selectionVersion;
        // syncing stays raised while the checkbox is set from code, so those changes are not taken
        // as user toggles; the finally block always lowers it.
        syncing = true;
        var presented = false;
        try
        {
            // A return here or on the next line leaves the method, so the list reload at the end
            // is skipped for these cases.
            if (grid!.CurrentRow?.DataBoundItem is not StartupDisplayRow row) { registration!.Enabled = false; return; }
            // Read-only rows are described from the grid data alone; the backend is not queried
            // for them.
            if (!row.CanChange) { registration!.Enabled = false; detail!.Text = $"{row.Source}\r\n{row.Command}\r\nTylko do odczytu."; return; }
            registration!.Enabled = false;
            await ReadPageAsync(detail, _ => ProductionStartupBackend(row).Read(),
            raw =>
            {
                // Discard readback that completed after the user selected another row.
                if (version != selectionVersion) return;
                presented = true;
                // Rows without an identity (older HKCU Run rows) use the registry state's Exists
                // flag. Task items use Enabled and other items use Exists, so a task that exists
                // but is disabled shows as unchecked.
                var state = row.Identity == null ? Json.Decode<RegistryState>(raw).Exists : row.Identity.Type == "task" ? Json.Decode<StartupState>(raw).Enabled : Json.Decode<StartupState>(raw).Exists;
                // syncing is raised again around the programmatic Checked assignment and lowered
                // right after it.
                syncing = true;
                registration!.Enabled = true;
                registration.Checked = state;
                syncing = false;
                detail!.Text = $"{row.Name}\r\n{row.Source}\r\n{row.Command}\r\n{(state ? "Wpis istnieje / zadanie włączone. Dopuszczenie uruchomienia sprawdzisz w Windows." : "Wpis nieobecny / zadanie wyłączone.")}";
            },
            ex =>
            {
                // Errors from a read for an outdated selection are ignored in the same way as
                // stale results.
                if (version != selectionVersion) return;
                presented = true;
                registration!.Enabled = false;
                detail!.Text = ex.Message;
            });
        }
        catch (Exception ex)
        {
            // Covers exceptions raised by the read call itself rather than passed to its error
            // callback; presented stays false in this case.
            registration!.Enabled = false;
            detail!.Text = ex.Message;
        }
        finally
        {
            syncing = false;
        }
        // When neither callback presented anything, the selection is still current and the form is
        // alive, the whole list is reloaded to resync the grid.
        if (!presented && version == selectionVersion && !detail!.IsDisposed) await LoadStartupAsync();
    }
    /// <summary>
    /// Enabling restores the newest pending snapshot for the target, while disabling applies a new
    /// state through the change service; both run on the thread pool, and any exception surfaces at
    /// the await.
    /// </summary>
    private async Task ApplyRegistrationAsync(IChangeTarget target, StartupDisplayRow row, bool enable)
    {
        await Task.Run(() =>
        {
            // A row without an identity is written as a registry state with Exists false; other
            // rows get a disabled state derived from the target's current readback and the item
            // type.
            if (enable) Restore(target);
            else changes.Apply(target, row.Identity == null ? Json.Encode(new RegistryState { Exists = false }) : StartupItemTarget.Disabled(target.Read(), row.Identity.Type), null, null, null, "");
        });
        if (!grid!.IsDisposed) await LoadStartupAsync();
    }
    private void Restore(IChangeTarget target)
    {
        // LastOrDefault picks the most recent pending snapshot when several match the kind and
        // target; with none it throws rather than guessing a value to recreate.
        var backup = changes.Store.Records.LastOrDefault(r => r.Pending && r.Kind == target.Kind && r.Target == target.Target) ?? throw new InvalidOperationException("Brak poprzedniego wpisu do odtworzenia. Użyj ustawień aplikacji lub Menedżera zadań.");
        changes.Restore(backup);
    }
    }

    /// <summary>
    /// w is the card width; below 430 the narrow layout is used, which puts the remove button on a
    /// second row under scan and clear.
    /// </summary>
    private void BuildTools(int w)
    {
        bool test = w < 430;
        ContentPanel(FormatText("Sprawdź status i ceny programów:"), 38);
        var web = PrimaryButton("Przejdź do OptiControl na GitHubie");
        web.Width = w; web.Height = 58; web.Click += (_, __) => Process.Start(new ProcessStartInfo("https://projects.example/OptiControl/") { UseShellExecute = true });
        pageContent.Controls.Add(web);
        ContentPanel(FormatText("Debloat i usuwanie aplikacji"), 38);
        var debloatCard = Card(w, 1240);
        Label T(string text, int x, int y, int width, int height, float size, Color? color = null, bool bold = false) => new()
        {
            Text = text, Bounds = new Rectangle(x, y, width, height), Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color ?? SelectedTheme.TextPrimary!, BackColor = Color.Transparent, AutoEllipsis = true, RightToLeft = RightToLeft.No
        };
        // These start as null! because lambdas and RebuildList capture them before assignment; the
        // first RebuildList call comes only after all three are assigned.
        CheckedListBox list = null!;
        TextBox search = null!;
        CheckBox showAbsent = null!;
        Button? remove = null;
        Label? scanStatus = null, impact = null;
        // detected is replaced on every scan. selected is keyed by PackageFullName, so checks
        // survive the rebuilds caused by search or by the absent-items toggle.
        var detected = new List<DebloatCandidate>();
        var selected = new HashSet<string>();
        // rebuilding mutes the ItemCheck handler while items are re-added with their stored check
        // state.
        bool rebuilding = false, scanned = false;
        debloatCard.Controls.Add(T("Zaznacz aplikacje i potwierdź ich usunięcie", 76, 24, Math.Max(320, w - 100), 30, 15, null, true));
        debloatCard.Controls.Add(T("Lista pokazuje wszystkie 67 pozycji z katalogu. Nie zakładasz niczego do usunięcia: zaznaczasz konkretne aplikacje, a program usuwa tylko te wykryte pakiety.", 76, 58, Math.Max(320, w - 100), 50, 10, SelectedTheme.TextSecondary!));
        ComboBox scope = new() { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(24, 124, Math.Max(340, w - 48), 34), Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        scope.Items.AddRange(new object[] { "Bieżący użytkownik — zalecane, działa bez administratora", "Wszyscy/nowe konta — wymaga uprawnień administratora" });
        // The combo index is cast straight to the enum, so item order must match DebloatScope.
        // Changing it rebuilds the whole page, which recreates these locals and drops any scan
        // results.
        scope.SelectedIndex = (int)debloatScope;
        scope.SelectedIndexChanged += (_, __) => { debloatScope = (DebloatScope)scope.SelectedIndex; ShowPage("tools"); };
        debloatCard.Controls.Add(scope);
        void RebuildList()
        {
            rebuilding = true;
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                // Titles are sorted and the trimmed query is matched against title or name
                // ignoring case; an empty query matches every entry.
                foreach (var spec in DebloatService.Catalog.OrderBy(s => s.Title))
                {
                    var query = search.Text.Trim();
                    if (!spec.Title.Contains(query, StringComparison.OrdinalIgnoreCase) && !spec.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) continue;
                    // One catalog spec can match several detected packages, and each gets its own
                    // row. A spec with no match appears only when absent items are shown, and then
                    // it has no candidate.
                    var matches = detected.Where(c => c.Package.Name.Equals(spec.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matches.Count == 0)
                    {
                        if (showAbsent.Checked) list.Items.Add(new DebloatChoice(spec, null, scanned));
                    }
                    else
                    {
                        foreach (var candidate in matches) list.Items.Add(new DebloatChoice(spec, candidate, scanned), selected.Contains(candidate.Package.PackageFullName));
                    }
                }
            }
            finally
            {
                list.EndUpdate();
                rebuilding = false;
                // The button update sits in finally so the count is right even if a rebuild
                // throws; remove is still null during the first rebuild because it is created
                // later.
                if (remove != null) { remove.Enabled = selected.Count > 0; remove.Text = $"Usuń zaznaczone ({selected.Count})"; }
            }
        }
        debloatCard.Controls.Add(T("Szukaj na liście:", 24, 176, Math.Max(280, w - 190), 26, 10));
        debloatCard.Controls.Add(search = new TextBox { Bounds = new Rectangle(24, 204, Math.Max(260, w - 220), 30), PlaceholderText = "filik, internet, mapa, kalkulator…", Font = new Font("Segoe UI", 11) });
        search.TextChanged += (_, __) => RebuildList();
        debloatCard.Controls.Add(showAbsent = new CheckBox { Text = "Pokaż także niewykryte", Bounds = new Rectangle(Math.Max(300, w - 190), 204, 186, 30), Font = new Font("Segoe UI", 9) });
        showAbsent.CheckedChanged += (_, __) => RebuildList();
        list = new CheckedListBox { Bounds = new Rectangle(24, 240, Math.Max(340, w - 48), 500), CheckOnClick = true, Font = new Font("Segoe UI", 10.5f), BorderStyle = BorderStyle.FixedSingle };
        list.ItemCheck += (_, e) =>
        {
            if (rebuilding) return;
            // Rows without a detected candidate cannot be checked, since the new state is forced
            // back to unchecked.
            if (list.Items[e.Index] is not DebloatChoice { Candidate: { } candidate }) { e.NewValue = CheckState.Unchecked; return; }
            if (e.NewValue == CheckState.Checked) selected.Add(candidate.Package.PackageFullName); else selected.Remove(candidate.Package.PackageFullName);
            if (remove != null) { remove.Enabled = selected.Count > 0; remove.Text = $"Usuń zaznaczone ({selected.Count})"; }
            scanStatus!.Text = $"Wykryto {detected.Count} pakietów z katalogu. Zaznaczono {selected.Count}.";
        };
        list.SelectedIndexChanged += (_, __) => { if (list.SelectedItem is DebloatChoice c) impact!.Text = c.Spec.Impact + "\r\n" + c.Spec.Name + (c.Candidate == null ? "\r\nTa pozycja nie jest dostępna do usunięcia w aktualnym skanie." : "\r\n" + c.Candidate.Package.PackageFullName); };
        debloatCard.Controls.Add(list); RebuildList();
        int by = test ? 765 : 770;
        debloatCard.Controls.Add(impact = new Label { Text = "Zaznacz aplikację na liście, aby zobaczyć skutek.", Bounds = new Rectangle(24, 750, Math.Max(320, w - 48), 30), Font = new Font("Segoe UI", 9.4f), ForeColor = SelectedTheme.TextSecondary!, BackColor = Color.Transparent });
        // Narrow layout splits the width, for example w = 400 gives (400 - 64) / 2 = 168; wide
        // layout uses 190, which puts remove at x = 24 + 2 * 206 = 436.
        int half = test ? (w - 64) / 2 : 190;
        var scan = PrimaryButton("Skanuj aplikacje");
        scan.Bounds = new Rectangle(24, by, half, 40);
        var clear = AddSecondary("Wyczyść zaznaczenia", 24 + half + 16, by, half, 40);
        remove = PrimaryButton("Usuń zaznaczone (0)");
        remove.Bounds = test ? new Rectangle(24, by + 48, half, 40) : new Rectangle(24 + 2 * (half + 16), by, 210, 40);
        remove.Enabled = false;
        debloatCard.Controls.Add(scan); debloatCard.Controls.Add(clear); debloatCard.Controls.Add(remove);
        debloatCard.Controls.Add(scanStatus = new Label { Text = $"Pozycji w katalogu: {DebloatService.Catalog.Count}. Kliknij Skanuj aplikacje.", Bounds = new Rectangle(24, by + 86, Math.Max(320, w - 48), 44), Font = new Font("Segoe UI", 10, FontStyle.Bold) });
        var openDebloatFolder = AddSecondary("Folder Debloat", 24, by + 140, 180, 38);
        debloatCard.Controls.Add(openDebloatFolder);
        var service = new DebloatService(changes.Store.DirectoryPath);
        // Creates the Debloat folder if needed before returning the report path, so the later
        // write has a directory.
        string DebloatReportPath() { var dir = Path.Combine(changes.Store.DirectoryPath, "Debloat"); Directory.CreateDirectory(dir); return Path.Combine(dir, "last-debloat.txt"); }
        // A finished scan replaces detected and clears selected, because full names checked in an
        // earlier scan may no longer be present.
        scan.Click += async (_, __) => { scanStatus!.Text = "Odczytywanie pakietów Windows… Możesz zmienić zakładkę."; await ReadPageTaskAsync(list!, _ => service.ScanAsync(debloatScope), found => { detected = found; scanned = true; selected.Clear(); RebuildList(); scanStatus.Text = found.Count == 0 ? "Nie wykryto opcjonalnych aplikacji z katalogu. System może być już po debloacie." : $"Wykryto {found.Count} pakietów. Zaznacz samodzielnie aplikacje do usunięcia."; }, ex => scanStatus.Text = "Skan nie powiódł się: " + ex.Message); };
        clear.Click += (_, __) => { selected.Clear(); RebuildList(); scanStatus!.Text = "Zaznaczenia wyczyszczone."; };
        openDebloatFolder.Click += (_, __) =>
        {
            var dir = Path.Combine(changes.Store.DirectoryPath, "Debloat");
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { dir }, UseShellExecute = true });
        };
        remove.Click += async (_, __) =>
        {
            string report = DebloatReportPath();
            // The selection is the intersection of the last scan and the checked names, so it is
            // empty until a scan has run and something is checked.
            var selection = detected.Where(c => selected.Contains(c.Package.PackageFullName)).ToArray();
            if (selection.Length == 0) { scanStatus!.Text = "Najpierw wykonaj skan i zaznacz aplikacje."; return; }
            string names = string.Join(Environment.NewLine, selection.Select(c => "• " + c.Spec.Title));
            // The default button is the second one (No), and only an explicit Yes continues to the
            // removal.
            var answer = NativeDialog.Show(DialogOwner, "Usunięcie może skasować dane lokalne aplikacji. Aplikację przywrócisz później w sekcji „Usunięte wcześniej”, ale bez jej danych lokalnych.\r\n" + (debloatScope == DebloatScope.NewUsers ? "Zakres: pakiety dla nowych kont Windows.\r\n" : "Zakres: bieżące konto Windows.\r\n") + "\r\n" + names + "\r\n\r\nUsunąć te pozycje?", "Potwierdź wybrane aplikacje", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;
            await Work(async () =>
            {
                var run = await service.RemoveAsync(selection);
                // Each removed entry becomes one report line holding the run's local time, the
                // catalog title or package name, the package name, and the entry state with its
                // detail.
                await details(run.Entries.Select(e => new DebloatService.RemovedApp(run, e)).Select(r => $"{r.Run.Utc.ToLocalTime():yyyy-MM-dd HH:mm:ss} | {r.Spec?.Title ?? r.Entry.Package.Name} ({r.Entry.Package.Name}) | {r.Entry.State}: {r.Entry.Detail}"), report);
            }, "Zakończono próbę usuwania. Szczegóły zapisano w Data/Debloat.", false);
        };
        int restoreY = by + 180;
        debloatCard.Controls.Add(T("Elementy usunięte wcześniej", 24, restoreY, w - 48, 28, 12, null, true));
        var restoreStatus = T("Lista usuniętych aplikacji pojawi się tutaj.", 24, restoreY + 34, w - 48, 44, 9.5f, SelectedTheme.TextSecondary!);
        debloatCard.Controls.Add(restoreStatus);
        var removedBox = new ListBox { Bounds = new Rectangle(24, restoreY + 80, Math.Max(320, w - 48), 330), Font = new Font("Segoe UI", 10) };
        debloatCard.Controls.Add(removedBox);
        // The store search button is placed at x = 0 with a width of 40.
        Button removedRefresh = AddSecondary("Sprawdź listę", 0, restoreY + 420, 185, 38), removedRestore = AddSecondary("Przywróć zaznaczone", 185 + 16, restoreY + 420, 185, 38), showDetail = AddSecondary("Szukaj aplikacji w Sklepie", 0, restoreY + 468, 40, 38);
        debloatCard.Controls.Add(removedRefresh); debloatCard.Controls.Add(removedRestore); debloatCard.Controls.Add(showDetail);
        void RefreshRemoved()
        {
            removedBox.Items.Clear();
            // Only I/O and access errors while reading the removal log are caught here; any other
            // exception propagates to the click handler.
            try { foreach (var r in service.Removed()) removedBox.Items.Add(new RemovedChoice(r)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { restoreStatus!.Text = "Nie odczytano dziennika: " + ex.Message; }
            if (removedBox.Items.Count == 0) restoreStatus!.Text = "Brak aplikacji usuniętych przez OptiControl.";
        }
        async Task RestoreSilentAsync()
        {
            // Restores only the single selected entry; the report line stores the current local
            // time and the value returned by the restore call.
            if (removedBox.SelectedItem is not RemovedChoice choice) { restoreStatus!.Text = "Zaznacz aplikację na liście."; return; }
            string title = choice.App.Spec?.Title ?? choice.App.Entry.Package.Name;
            string report = Path.Combine(changes.Store.DirectoryPath, "Debloat", "last-restore.txt");
            await Work(async () =>
            {
                var restored = await service.RestoreAsync(choice.App);
                await details(new[] { choice.App }.Select(r => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {r.Spec?.Title ?? r.Entry.Package.Name} ({r.Entry.Package.Name}) | {restored}"), report);
            }, "Sprawdzono przywracanie aplikacji.", false);
        }
        removedRefresh.Click += (_, __) => RefreshRemoved();
        removedRestore.Click += async (_, __) => await RestoreSilentAsync();
        // The store search uses the item selected in the debloat list, not the removed-apps list,
        // and its title is URL-escaped into the query.
        showDetail.Click += (_, __) => { if (list.SelectedItem is DebloatChoice c) Process.Start(new ProcessStartInfo("ms-windows-store://search/?query=" + Uri.EscapeDataString(c.Spec.Title)) { UseShellExecute = true }); };
        RefreshRemoved();
        pageContent.Controls.Add(debloatCard);
    }

    /// <summary>
    /// Owner-draw handler for checkable lists; it ignores invalid indexes and paints the whole row
    /// with the highlight color when checked and the surface color otherwise.
    /// </summary>
    private void DrawCheck(object? sender, DrawItemEventArgs e)
    {
        if (sender is not CheckedListBox list || e.Index < 0 || e.Index >= list.Items.Count) return;
        var g = e.Graphics;
        var back = list.GetItemChecked(e.Index) ? SelectedTheme.Highlight! : SelectedTheme.Surface!;
        g.FillRectangle(new SolidBrush(back), e.Bounds);
        // A 20-pixel box is centered vertically, so a 30-pixel row puts its top 5 pixels below the
        // row top.
        var box = new Rectangle(e.Bounds.X + 11, e.Bounds.Y + (e.Bounds.Height - 20) / 2, 20, 20);
        g.FillRectangle(new SolidBrush(SelectedTheme.InputBack!), box);
        g.DrawRectangle(new Pen(SelectedTheme.Border!, 2), box);
        if (list.GetItemChecked(e.Index))
        {
            using var pen = new Pen(SelectedTheme.AccentPrimary!, 4.4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            // The tick is two rounded strokes meeting at box.Left + 8 near the bottom of the box.
            g.DrawLine(pen, box.Left + 4, box.Top + 11, box.Left + 8, box.Bottom - 6);
            g.DrawLine(pen, box.Left + 8, box.Bottom - 6, box.Right - 3, box.Top + 3);
        }
        // The text starts 9 pixels right of the box, is trimmed with an ellipsis and is centered
        // vertically in the row.
        var textRect = new Rectangle(box.Right + 9, e.Bounds.Y, e.Bounds.Width - box.Right - 20, e.Bounds.Height);
        using var text = new SolidBrush(SelectedTheme.TextPrimary!);
        g.DrawString(list.GetItemText(list.Items[e.Index]), list.Font, text, textRect, new StringFormat { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center });
    }
}
