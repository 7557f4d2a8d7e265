/*
 * Drives the installed-applications page: reading the uninstall catalog, filtering it into the
 * grid, showing details for one selected app and launching that app's external uninstaller.
 * ReadCatalogAsync fills report and enables the controls. ApplyFilter rebinds the grid from report
 * and clears the selection. ShowSelection sets selected and plan from the review callback.
 * LaunchUninstall needs selected, plan and report set and no other work running; afterwards it
 * clears them and disables the table, search and protected toggle, so the user has to read the
 * catalog again. The binding and loading flags stop selection events raised by rebinding or
 * reading from changing that state.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace OptiControl;

#pragma warning disable SYSLIB1054

public sealed partial class MainForm
{
    private sealed partial class InstalledAppsView
    {
        /// <summary>
        /// Each column is bound by DataPropertyName to a property of the row object and gets its
        /// share of width from FillWeight. Header clicks do not sort, so rows stay in the order of
        /// the list that ApplyFilter binds.
        /// </summary>
        internal void AddColumn(string title, string property, int weight)
        {
            var columns = table.Columns;
            var source = new DataGridViewTextBoxColumn();
            source.HeaderText = title;
            source.DataPropertyName = property;
            source.FillWeight = weight;
            source.SortMode = DataGridViewColumnSortMode.NotSortable;
            columns.Add(source);
        }

        internal async void LaunchUninstall()
        {
            // Returns quietly unless one app is selected with a plan from the current report, and
            // no read or other work is running.
            if (selected == null || plan == null || report == null || loading || erm.busy)
                return;
            if (erm.fpsJob?.Snapshot().Active == true)
            {
                summary.Text = "Przed deinstalacją zakończ pomiar FPS.";
                return;
            }
            // The selection, plan and report are copied into locals before the modal dialog. The
            // check after the dialog compares the fields against these copies.
            var chosen = selected;
            var approved = plan;
            var captured = report;
            var preview = "Aplikacja: " + chosen.Name + "\r\nWersja: " + chosen.Version + "\r\nWydawca (wpis rejestru): " +
                chosen.Publisher + "\r\nZakres: " + chosen.Scope + "\r\n\r\n" + approved.Preview +
                "\r\n\r\nTo zewnętrzny deinstalator. Może usunąć program, jego ustawienia lub dane i zażądać administratora. Nie ma cofnięcia w Historii OptiControl. Zamknij grę i zapisz pracę. Uruchomić?";
            // When a confirmation callback is set, it replaces the dialog. Otherwise SilentChecks
            // counts as a refusal, and the dialog's default button is No (Button2).
            var confirmed = erm.UninstallConfirmation == null
                ? (!erm.SilentChecks && NativeDialog.Show(erm.DialogOwner, preview, "Potwierdź deinstalację",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                : erm.UninstallConfirmation(chosen, approved);
            if (!confirmed)
            {
                if (!summary.IsDisposed)
                    summary.Text = "Anulowano — nie uruchomiono deinstalatora.";
                return;
            }
            // Drops the launch if the table was disposed, or if the report or selection changed
            // while the dialog was open, for example because a reload replaced report.
            if (table.IsDisposed || report != captured || selected != chosen)
                return;
            await erm.Work(async () =>
            {
                try
                {
                    // The service is created on first use and kept on the shared object for later
                    // launches.
                    erm.appUninstallService ??= new AppUninstallService(erm.changes.Store.DirectoryPath, erm.appCatalog,
                        null, erm.appReview, null, null);
                    // Only the audit id is reported; starting the uninstaller does not confirm
                    // that anything was removed.
                    var audit = await erm.appUninstallService.LaunchAsync(chosen, approved).ConfigureAwait(true);
                    if (!summary.IsDisposed)
                        summary.Text = "Uruchomiono deinstalator. Zakończ jego kreator, a potem odśwież katalog. Sam start nie potwierdza usunięcia. Audyt: " +
                            audit.Id;
                }
                catch (Exception error)
                {
                    if (!summary.IsDisposed)
                        summary.Text = error.Message;
                    // Rethrows after showing the message, so erm.Work also sees the failure.
                    throw;
                }
                finally
                {
                    // Runs after both success and failure. The old report and plan no longer match
                    // the machine, so the state is cleared and the table, search and checkbox stay
                    // disabled until a new read enables them.
                    report = null;
                    selected = null;
                    plan = null;
                    if (!remove.IsDisposed)
                        remove.Enabled = false;
                    if (!table.IsDisposed)
                    {
                        table.Enabled = false;
                        table.ClearSelection();
                    }
                    if (!search.IsDisposed)
                        search.Enabled = false;
                    if (!showProtected.IsDisposed)
                        showProtected.Enabled = false;
                }
            }, "Zakończono próbę uruchomienia deinstalatora. Odśwież katalog po zakończeniu jego kreatora.", false)
                .ConfigureAwait(true);
        }

        internal void OpenAppSettings()
        {
            // Uses the host's callback when one is set, otherwise opens the "apps" target through
            // OpenWindows.
            if (erm.AppSettingsRequested != null)
                erm.AppSettingsRequested();
            else
                erm.OpenWindows("apps");
        }

        internal void CancelRead()
        {
            // Does nothing between reads, because ReadCatalogAsync sets cancellation only for the
            // length of one read.
            cancellation?.Cancel();
        }

        internal async void Reload()
        {
            await ReadCatalogAsync();
        }

        internal void ResetSelection()
        {
            selected = null;
            plan = null;
            remove.Enabled = false;
            table.ClearSelection();
            // Clearing the current cell as well leaves no row looking focused; the details text
            // goes back to its prompt.
            table.CurrentCell = null;
            details.Text = "Wybierz pojedynczą aplikację, aby sprawdzić szczegóły i deinstalator.";
        }

        internal void ApplyFilter()
        {
            if (report == null)
                return;
            // While binding is true, ShowSelection ignores the SelectionChanged events that
            // DataSource changes raise.
            binding = true;
            try
            {
                var query = search.Text.Trim();
                // Protected registrations stay hidden unless the checkbox is ticked. A non-empty
                // query must appear, ignoring case, in the name, version, publisher, scope or
                // source. Example: the query "corp" keeps an app whose publisher contains "Corp".
                var filtered = report.Apps.Where(a => (showProtected.Checked || !a.Registration.Protected) &&
                        (query.Length == 0 || new[] { a.Name, a.Version, a.Publisher, a.Scope, a.Source }
                            .Any(s => s.Contains(query, StringComparison.OrdinalIgnoreCase))))
                    .ToList();
                table.DataSource = null;
                table.DataSource = filtered;
                // Runs after the rebind, so any row the grid selects by itself while binding is
                // dropped, along with the plan.
                ResetSelection();
                // Example: 12 apps left by the filter out of 80 read shows "Widoczne: 12 z 80.".
                count.Text = $"Widoczne: {filtered.Count} z {report.Apps.Count}.";
            }
            finally
            {
                binding = false;
            }
            erm.FitContents(card);
        }

        internal void SearchChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        internal void ShowProtectedChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        internal void SelectionChanged(object sender, EventArgs e)
        {
            ShowSelection();
        }

        internal void ShowSelection()
        {
            // Ignores selection events during a rebind or a read, and before any catalog exists.
            if (binding || loading || report == null)
                return;
            InstalledApp app;
            // Any count other than one row, or a row not bound to an InstalledApp, clears selected
            // and plan and disables the remove button; the details text is left unchanged.
            if (table.SelectedRows.Count != 1 || table.SelectedRows[0].DataBoundItem is not InstalledApp chosen)
            {
                selected = null;
                plan = null;
                remove.Enabled = false;
                return;
            }
            app = chosen;
            selected = chosen;
            // The review callback decides both the plan and whether launching is allowed. When
            // plan is null, the details end with a pointer to Windows settings.
            var review = erm.appReview(chosen);
            plan = review.Plan;
            remove.Enabled = review.CanLaunch;
            details.Text = app.Name + " · " + app.Version + "\r\nWydawca (rejestr): " + app.Publisher + "\r\nŹródło: " + app.Source + " · " + app.Scope + "\r\nKlucz: Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + app.Identity.Key + "\r\nKatalog instalacji (deklaracja producenta): " + app.Registration.Location + "\r\nRozmiar szacunkowy producenta: " + app.Size + "\r\nData instalacji (wpis producenta): " + app.Registration.InstallDate + "\r\n\r\n" + review.Reason + "\r\n" + (plan?.Preview ?? "Deinstalator bezpośredni niedostępny. Przejdź do ustawień Windows.");
        }

        internal async Task ReadCatalogAsync()
        {
            // A second call during a read returns at once.
            if (loading)
                return;
            loading = true;
            read.Enabled = false;
            stop.Enabled = true;
            // The old report and grid are cleared before reading, so a failed or cancelled read
            // leaves the page empty rather than showing old data.
            report = null;
            ResetSelection();
            table.DataSource = null;
            table.Enabled = false;
            search.Enabled = false;
            showProtected.Enabled = false;
            sources.Visible = false;
            count.Text = "";
            summary.Text = "Odczytywanie rejestracji aplikacji…";
            // own exists only for this call; cancellation exposes it to CancelRead while the read
            // runs.
            using var own = new CancellationTokenSource();

            // Each read links the token supplied by ReadPageTaskAsync with own, so either one can
            // cancel the catalog read.
            async Task<AppCatalogReport> once(CancellationToken token)
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, own.Token);
                return await erm.appCatalog.ReadAsync(linked.Token).ConfigureAwait(false);
            }

            try
            {
                cancellation = own;
                // The success callback stores report, shows the local capture time and one line
                // per source, enables the controls and applies the filter. The error callback uses
                // own.IsCancellationRequested to tell a user stop from a failure.
                await erm.ReadPageTaskAsync(summary, once, value =>
                {
                    report = value;
                    summary.Text = value.CapturedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + value.Summary;
                    // Each source line gives hive, view, state text and entry count, a limit note
                    // when LimitReached is set, and the source's note.
                    sources.Text = string.Join("\r\n", value.Sources.Select(s => s.Hive + " · " + s.View + " bit: " +
                        AppUninstallCatalog.StateText(s.State) + " · wpisy " + s.Apps.Count + (s.LimitReached ? " · limit 5000" : "") +
                        " · " + s.Note));
                    sources.Visible = true;
                    table.Enabled = true;
                    search.Enabled = true;
                    showProtected.Enabled = true;
                    ApplyFilter();
                }, error => summary.Text = own.IsCancellationRequested ?
                    "Przerwano odczyt. Nie utworzono nowego katalogu." :
                    "Nie odczytano katalogu: " + error.Message).ConfigureAwait(true);
            }
            finally
            {
                // Runs whether the read succeeded, failed or was cancelled, so the read button is
                // enabled again, stop is disabled and CancelRead has nothing left to cancel.
                loading = false;
                cancellation = null;
                if (!read.IsDisposed)
                    read.Enabled = true;
                if (!stop.IsDisposed)
                    stop.Enabled = false;
            }
        }
    }
}
