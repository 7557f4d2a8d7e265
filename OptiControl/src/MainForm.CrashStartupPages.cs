/*
 * Implements the crash-report page, the startup-entry page and the small helper objects they hand
 * to async work. CrashPage.ReadReportAsync locks its controls and builds a CrashRead holding the
 * chosen period and its own cancellation source. It then passes CrashRead.ReadAsync, ShowReport
 * and CrashRead.ShowFailure to fat.ReadPageTaskAsync; ShowReport fills the page, and ExportReport
 * saves the report it kept. FirmwareRestartRequest builds the owner's firmware restart service on
 * first use and records a result message. StartupSettingsUpdate saves wizard autostart settings
 * and applies or restores the entry tagged "wizard:startup" on a worker thread, while StartupPage
 * turns startup entries and pending change records into filterable rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class CrashPage
    {
        /// <summary>
        /// Stores the report for later export, then rebuilds the page from it. Each log becomes one
        /// line with its name, state text and event count. Suffixes are added when the read hit its
        /// limit, when any event description is unavailable or truncated, and when an error string
        /// is present. A final line gives the minidump state and note. For a log with 12 events, no
        /// limit, full descriptions and an empty error, only the name, state and count appear.
        /// </summary>
        internal void ShowReport(CrashReport found)
        {
            report = found;
            Label label = summary;
            DateTimeOffset dateTimeOffset = found.CapturedUtc;
            // CapturedUtc is converted to local time before formatting as day.month.year
            // hours:minutes:seconds.
            label.Text = dateTimeOffset.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + found.Summary;
            sources.Text = string.Join(
                "\r\n",
                from l in found.Logs
                select $"{l.Log}: {CrashReport.StateText(l.State)} · wpisy {l.Events.Count}{((l.LimitReached ? " · limit 50" : ""))}{((l.Events.Any((CrashEventRow e) => e.DescriptionUnavailable || e.DescriptionTruncated) ? " · część opisów jest niedostępna lub skrócona" : ""))}{((l.Error.Length > 0 ? " · " + l.Error : ""))}"
            ) + "\r\nMinidump: " + CrashReport.StateText(found.Dumps.State) + " · " + found.Dumps.Note;
            sources.Visible = true;
            filter.Visible = true;
            detail.Visible = true;
            // The grid gets its own list and is shown only when at least one dump file exists;
            // ClearSelection keeps the first row from being preselected.
            dumps.DataSource = found.Dumps.Files.ToList();
            dumps.Visible = found.Dumps.Files.Count > 0;
            dumps.ClearSelection();
            faz();
            // Recomputed after faz, so the detail area ends up hidden when the report has neither
            // events nor dump files, even though it was made visible above.
            detail.Visible = found.Events.Count > 0 || found.Dumps.Files.Count > 0;
            export.Enabled = true;
            fat.FitContents(card);
        }

        /// <summary>
        /// async void because it is an event handler. The report is copied into a local so that a
        /// read replacing the field during the await does not change which report is exported.
        /// </summary>
        internal async void ExportReport(object? sender, EventArgs e)
        {
            if (report == null)
            {
                return;
            }
            CrashReport current = report;
            // Disabled for the whole export so a second click cannot start an overlapping save.
            export.Enabled = false;
            try
            {
                bool saved = await fat.ExportCrashReportAsync(current);
                // The page can be closed while the export awaits, so each control is checked for
                // disposal before it is touched.
                if (!summary.IsDisposed)
                {
                    summary.Text = (saved ? "Zapisano pełny raport, bez zawartości zrzutów." : "Anulowano eksport. Odczyt pozostaje dostępny.");
                }
            }
            catch (Exception ex)
            {
                if (!summary.IsDisposed)
                {
                    summary.Text = "Nie zapisano raportu: " + ex.Message;
                }
            }
            finally
            {
                if (!export.IsDisposed)
                {
                    // Re-enabled only if a report is still held and no read is running, because
                    // ReadReportAsync clears the report and disables export while loading.
                    export.Enabled = (report != null) && !loading;
                }
            }
        }

        /// <summary>
        /// Runs one read at a time: while loading is set, a second call returns at once. Controls
        /// are locked and the held report dropped before the read. The inner finally restores them
        /// whatever the outcome, and the outer finally disposes the cancellation source after the
        /// field pointing to it has been cleared.
        /// </summary>
        internal async Task ReadReportAsync()
        {
            CrashRead request = new CrashRead();
            request.page = this;
            if (loading)
            {
                return;
            }
            loading = true;
            read.Enabled = false;
            stop.Enabled = true;
            days.Enabled = false;
            export.Enabled = false;
            report = null;
            fax("Odczytywanie dzienników i metadanych minidump…");
            request.own = new CancellationTokenSource();
            try
            {
                // Stored in a field so another handler can cancel this read; the field is cleared
                // in the finally before the source is disposed.
                cancellation = request.own;
                // SelectedItem is unboxed straight to int, so the items of days must be ints.
                request.period = (int)days.SelectedItem;
                try
                {
                    // ReadAsync performs the read, ShowReport receives a successful result and
                    // ShowFailure receives the exception.
                    await fat.ReadPageTaskAsync<CrashReport>(summary, request.ReadAsync, ShowReport, request.ShowFailure);
                }
                finally
                {
                    loading = false;
                    cancellation = null;
                    if (!read.IsDisposed)
                    {
                        read.Enabled = true;
                    }
                    if (!stop.IsDisposed)
                    {
                        stop.Enabled = false;
                    }
                    if (!days.IsDisposed)
                    {
                        days.Enabled = true;
                    }
                }
            }
            finally
            {
                if (request.own != null)
                {
                    request.own.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Matches an event when the filter text is empty or appears, ignoring case, in the provider or
    /// in the description.
    /// </summary>
    private sealed class CrashEventFilter
    {
        public string text;

        internal bool Matches(CrashEventRow e)
        {
            if (text.Length == 0 || e.Provider.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return e.Description.Contains(text, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Carries one read's state into the delegates: the page's own cancellation source, the period
    /// taken from days, and the page to update.
    /// </summary>
    private sealed class CrashRead
    {
        public CancellationTokenSource own;

        public int period;

        public CrashPage page;

        internal async Task<CrashReport> ReadAsync(CancellationToken token)
        {
            // The linked source cancels the read when either the token from ReadPageTaskAsync or
            // the page's own source is cancelled.
            CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, own.Token);
            try
            {
                // The continuation may resume off the UI thread. The linked source is disposed
                // only after the awaited read has finished.
                return await page.fat.crashReader(period, lifetime.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
            finally
            {
                if (lifetime != null)
                {
                    lifetime.Dispose();
                }
            }
        }

        /// <summary>
        /// Tells a stop apart from other failures by checking the page's own source rather than the
        /// exception type, so cancellation through the other token alone is shown with the error
        /// message.
        /// </summary>
        internal void ShowFailure(Exception error)
        {
            page.summary.Text = (own.IsCancellationRequested ? "Przerwano odczyt. Nie utworzono nowego raportu." : ("Nie odczytano raportu: " + error.Message));
        }
    }

    /// <summary>
    /// Holds the owner form and the approved snapshot; message receives the text to show after the
    /// request, whether it succeeds or fails.
    /// </summary>
    private sealed class FirmwareRestartRequest
    {
        public MainForm owner;
        public FirmwareSnapshot approved;
        public string message;

        internal async Task RequestRestartAsync()
        {
            try
            {
                // Created once and kept on the owner, so later requests reuse it. Audits are saved
                // into the change store's directory, and commands run through Maintenance.Run with
                // the value 15 and no cancellation.
                if (owner.firmwareService == null)
                {
                    owner.firmwareService = new FirmwareRestartService(owner.firmwareReader, owner.firmwareAdmin, delegate (FirmwareRequestAudit a)
                    {
                        FirmwareRestartService.Save(owner.changes.Store.DirectoryPath, a);
                    }, async delegate (string file, string[] args)
                    {
                        await Maintenance.Run(file, args, 15, default(CancellationToken)).ConfigureAwait(continueOnCapturedContext: false);
                    }, TimeProvider.System);
                }
                FirmwareRestartService firmwareService = owner.firmwareService;
                // The callback is reassigned on every request and sets the owner's dispatching
                // flag once the service reports the command ready; the finally below clears that
                // flag whether the request succeeds or throws.
                firmwareService.OnCommandReady = delegate
                {
                    owner.firmwareRestartDispatching = true;
                };
                // The message only states that Windows accepted the restart command, together with
                // the audit Id returned by RequestAsync.
                message = "Windows przyjął polecenie restartu do UEFI. Brak potwierdzenia rzeczywistego wejścia. Audyt: " + (await owner.firmwareService.RequestAsync(approved, default(CancellationToken))).Id;
            }
            catch (Exception ex)
            {
                // The exception text is kept for the caller, and the exception is rethrown so the
                // failure still propagates.
                message = ex.Message;
                throw;
            }
            finally
            {
                owner.firmwareRestartDispatching = false;
            }
        }
    }

    private sealed class StartupSettingsUpdate
    {
        public MainForm owner;
        public bool enabled;
        public bool minimized;

        /// <summary>
        /// Saves the new flags first, then brings the startup entry in line with them. Autostart is
        /// wanted when the application flag or any module's Autostart is set. If it is wanted and
        /// the current entry already matches the enabled state, nothing is written; if it is not
        /// wanted, the owned change is restored. Both writes run through Task.Run.
        /// </summary>
        internal async Task ApplyAsync()
        {
            StartupApply apply = new StartupApply();
            apply.update = this;
            WizardSettings settings = owner.WizardStore.Load();
            bool previous = settings.AppAutostart;
            settings.AppAutostart = enabled;
            settings.StartMinimized = minimized;
            owner.WizardStore.Save(settings);
            apply.startup = new ApplicationStartupTarget(owner.changes.Store.DirectoryPath, null, null, null);
            try
            {
                bool wanted = settings.AppAutostart || settings.Modules.Values.Any((WizardModuleSettings m) => m.Autostart);
                if (wanted && !apply.startup.Equivalent(apply.startup.Read(), apply.startup.EnabledState()))
                {
                    await Task.Run(apply.ApplyStartup);
                }
                else if (!wanted)
                {
                    await Task.Run(RestoreStartup);
                }
            }
            catch
            {
                // On failure only AppAutostart is rolled back to its earlier value; StartMinimized
                // stays as saved, and the exception is rethrown.
                settings.AppAutostart = previous;
                owner.WizardStore.Save(settings);
                throw;
            }
        }

        internal int RestoreStartup()
        {
            // Uses the same owner key as ApplyStartup, so the change recorded by that path is what
            // gets restored.
            return owner.changes.RestoreOwned("wizard:startup");
        }
    }

    private sealed class StartupApply
    {
        public ApplicationStartupTarget startup;

        public StartupSettingsUpdate update;

        internal ChangeRecord ApplyStartup()
        {
            // Records the change under the owner key "wizard:startup" so RestoreStartup can undo
            // it later.
            return update.owner.changes.Apply(startup, startup.EnabledState(), null, null, null, "wizard:startup");
        }
    }

    private sealed partial class StartupPage
    {
        /// <summary>
        /// Images referenced by the current rows; they are disposed when ShowRows replaces them or
        /// when DisposeIcons runs.
        /// </summary>
        public List<Image> icons;
        public DataGridView grid;
        public List<StartupDisplayRow> rows;
        public TextBox search;
        public int selectionVersion;
        /// <summary>
        /// While true, RegistrationChanged ignores toggle events, so setting the switch from code
        /// does not start a change.
        /// </summary>
        public bool syncing;
        public FluentToggleSwitch registration;
        public Label detail;
        public MainForm owner = null!;

        internal void DisposeIcons(object? sender, EventArgs e)
        {
            foreach (Image icon in icons)
            {
                icon.Dispose();
            }
            icons.Clear();
        }

        internal void ApplyFilter()
        {
            // Matches the search text, ignoring case, against name, publisher, source and command;
            // an empty search keeps every row. A new list is bound on each call.
            grid.DataSource = (
                from r in rows
                where r.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase) || r.Publisher.Contains(search.Text, StringComparison.OrdinalIgnoreCase) || r.Source.Contains(search.Text, StringComparison.OrdinalIgnoreCase) || r.Command.Contains(search.Text, StringComparison.OrdinalIgnoreCase)
                select r).ToList();
        }

        internal void SearchChanged(object? sender, EventArgs e)
        {
            ApplyFilter();
        }

        internal async void RefreshClicked(object? sender, EventArgs e)
        {
            await fca();
        }

        /// <summary>
        /// Ignores events while syncing or when no bound row is selected. Enabling applies at once.
        /// Disabling first asks for confirmation with Cancel as the default button, and a refusal
        /// calls fca instead of applying the change.
        /// </summary>
        internal async void RegistrationChanged(object? sender, EventArgs e)
        {
            StartupToggleRequest change = new StartupToggleRequest();
            change.fco = this;
            if (syncing)
            {
                return;
            }
            change.row = grid.CurrentRow?.DataBoundItem as StartupDisplayRow;
            if (change.row == null)
            {
                return;
            }
            change.enable = registration.Checked;
            change.target = MainForm.blp(change.row);
            if (change.enable || NativeDialog.Show(owner.DialogOwner, "Wyłączyć: " + change.row.Name + "?\r\nŹródło: " + change.row.Source + "\r\nProgram nie uruchomi się przez ten wpis. RunOnce może obsługiwać kończenie instalacji; zadania mogą odpowiadać za aktualizacje i funkcje programu. Cofanie jest dostępne w Historii.", "Autostart — podgląd zmiany", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.OK)
            {
                await owner.Work(change.fcr, "Zmieniono i zweryfikowano wybrany wpis autostartu.", false);
            }
            else
            {
                await fca();
            }
        }

        /// <summary>
        /// Builds rows from three sources in order. First come the live entries from the native
        /// backend. Next come pending startup-item records whose identity the backend does not
        /// list, added with a source text that marks them disabled. Last come pending startup-run
        /// records, shown with only name, command and registration text.
        /// </summary>
        internal async Task<List<StartupDisplayRow>> LoadRowsAsync(CancellationToken token)
        {
            List<StartupDisplayRow> result = new List<StartupDisplayRow>();
            List<StartupEntry> entries = await Task.Run(() => NativeStartupBackend.ListAsync(token), token);
            // ToArray takes a snapshot of the matching records before the loop adds entries.
            foreach (ChangeRecord record in owner.changes.Store.Records.Where((ChangeRecord r) => r.Pending && r.Kind == "startup-item").ToArray())
            {
                StartupIdentity id = Json.Decode<StartupIdentity>(record.Target);
                // Identities are compared with ==, so a pending record is skipped when the backend
                // already lists the same identity.
                if (!entries.Any((StartupEntry e) => e.Identity == id))
                {
                    entries.Add(new StartupEntry(id, "Wyłączono — kopia jest w Historii.", "Wyłączony przez OptiControl", true));
                }
            }
            foreach (StartupEntry entry in entries)
            {
                // The registration text is chosen in order: a source mentioning a disabled state
                // wins; otherwise CanChange picks between registered and read-only.
                result.Add(new StartupDisplayRow
                {
                    Name = entry.Identity.Name,
                    Identity = entry.Identity,
                    Command = entry.Command,
                    Source = entry.Source,
                    Registration = entry.Source.Contains("Wyłączony") || entry.Source.Contains("wyłączone") ? "Wyłączony" : entry.CanChange ? "Zarejestrowany" : "Tylko odczyt",
                    CanChange = entry.CanChange
                });
            }
            foreach (ChangeRecord record in owner.changes.Store.Records.Where((ChangeRecord r) => r.Pending && r.Kind == "startup-run").ToArray())
            {
                result.Add(new StartupDisplayRow
                {
                    Name = record.Target,
                    Command = "Kopia starszego wpisu HKCU Run jest w Historii.",
                    Registration = "Starszy wpis do cofnięcia"
                });
            }
            return result;
        }

        /// <summary>
        /// Disposes the previous icons and gives every row one shared application bitmap, which
        /// icons now owns, before filtering again. The rows are copied, so later changes to found
        /// do not reach the displayed rows.
        /// </summary>
        internal void ShowRows(List<StartupDisplayRow> found)
        {
            foreach (Image oldIcon in icons)
            {
                oldIcon.Dispose();
            }
            icons.Clear();
            Bitmap icon = SystemIcons.Application.ToBitmap();
            icons.Add(icon);
            rows = found.Select((StartupDisplayRow r) => new StartupDisplayRow
            {
                Name = r.Name,
                Publisher = r.Publisher,
                Command = r.Command,
                Registration = r.Registration,
                Icon = icon,
                Identity = r.Identity,
                Source = r.Source,
                CanChange = r.CanChange
            }).ToList();
            ApplyFilter();
        }

        internal void ShowLoadError(Exception ex)
        {
            detail.Text = "Nie odczytano autostartu: " + ex.Message;
        }

        internal async void Reload()
        {
            await fcd();
        }

        internal void OpenSettings()
        {
            owner.OpenWindows("startup");
        }
    }
}
