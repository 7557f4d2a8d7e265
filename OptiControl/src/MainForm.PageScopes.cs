/*
 * Nested helper classes of MainForm that hold the state and handlers for several pages.
 * BlockListScope edits the crosshair's process filter list; each edit refreshes the list box,
 * saves the "Default-Filter" preset and reconfigures a visible overlay. PowerPageScope applies,
 * adds and removes power plans through form.Apply and form.Work, moving the slow work to the
 * thread pool. HelpPageScope and SettingsPageScope build titled setting sections and react to
 * buttons, combos and toggles. AppCatalogChecks drives the tools page against a fixture app
 * catalog, waits for page reads and logs PASS or FAIL per check; all scopes get their state
 * through public fields the page builders fill in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class BlockListScope
    {
        /// <summary>
        /// Saves the current crosshair settings under the preset name "Default-Filter", then
        /// reconfigures the overlay on the screen holding dvp only when it exists and is visible,
        /// so filter edits apply without reopening it; the `?? false` treats a null overlay as
        /// hidden.
        /// </summary>
        internal void SaveFilter()
        {
            dvp.SaveCrosshairPreset("Default-Filter", dvp.crosshairSettings);
            if (dvp.crosshair?.Visible ?? false)
            {
                dvp.crosshair.Configure(dvp.crosshairSettings, Screen.FromControl(dvp), dvp.GetSelectedSight());
            }
        }

        /// <summary>
        /// Rebuilds the list box in stored order and selects the first entry so
        /// RemoveSelectedProcess has a target; an empty filter list leaves nothing selected.
        /// </summary>
        internal void RefreshBlockedList()
        {
            blockedList.Items.Clear();
            foreach (string processName in dvp.crosshairSettings.FilteredProcesses)
            {
                blockedList.Items.Add(processName);
            }
            if (blockedList.Items.Count > 0)
            {
                blockedList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Collects running processes that have a main window, appends ".exe", drops duplicates
        /// ignoring case (so "Chrome.exe" and "chrome.exe" show once) and sorts ignoring case; any
        /// exception from the enumeration is swallowed, leaving the combo empty.
        /// </summary>
        internal void RefreshDetectedProcesses()
        {
            detectedCombo.Items.Clear();
            try
            {
                Process[] processes = Process.GetProcesses();
                foreach (string processName in processes.Select((Process p) =>
                        {
                            try
                            {
                                // Processes with no main window are skipped; a process whose
                                // properties throw (for example one that has exited) yields null,
                                // which OfType<string> removes, and every Process is disposed in
                                // finally after being read.
                                return (p.MainWindowHandle != IntPtr.Zero && !string.IsNullOrWhiteSpace(p.ProcessName)) ? (p.ProcessName + ".exe") : null;
                            }
                            catch
                            {
                                return null;
                            }
                            finally
                            {
                                p.Dispose();
                            }
                        }).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy((string n) => n, StringComparer.OrdinalIgnoreCase)
                        .ToList())
                {
                    detectedCombo.Items.Add(processName);
                }
                if (detectedCombo.Items.Count > 0)
                {
                    detectedCombo.SelectedIndex = 0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Normalizes the input and ignores an empty result; the entry is stored as key plus ".exe"
        /// (key "game" stores "game.exe"). The duplicate test normalizes every existing entry and
        /// compares ignoring case, so adding a present process changes nothing: no refresh, save or
        /// status message.
        /// </summary>
        internal void AddProcess(string rawName)
        {
            string key = CrosshairSettings.NormalizeProcessName(rawName);
            if (key.Length == 0)
            {
                return;
            }
            string fileName = key + ".exe";
            if (!dvp.crosshairSettings.FilteredProcesses.Any((string p) => string.Equals(CrosshairSettings.NormalizeProcessName(p), key, StringComparison.OrdinalIgnoreCase)))
            {
                dvp.crosshairSettings.FilteredProcesses.Add(fileName);
                RefreshBlockedList();
                SaveFilter();
                dvp.status.Text = "Dodano proces do listy filtrów: " + fileName;
            }
        }

        /// <summary>
        /// Writes the toggle state straight into the settings and saves at once, so the mode switch
        /// needs no separate confirm step.
        /// </summary>
        internal void OnWhitelistChanged(object a, EventArgs e)
        {
            dvp.crosshairSettings.WhitelistMode = whitelistToggle.Checked;
            SaveFilter();
            dvp.status.Text = (whitelistToggle.Checked ? "Włączono tryb Whitelist (celownik widoczny tylko w wybranych grach)." : "Włączono tryb Blacklist (celownik ukrywany w zablokowanych aplikacjach).");
        }

        /// <summary>
        /// Does nothing when the combo is empty or has no selection.
        /// </summary>
        internal void AddDetectedProcess()
        {
            if (detectedCombo.SelectedItem is string rawName)
            {
                AddProcess(rawName);
            }
        }

        /// <summary>
        /// Only the file name is passed on, so the filter matches the executable name wherever it
        /// is installed; cancelling the dialog adds nothing.
        /// </summary>
        internal void BrowseForProcess()
        {
            using OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Pliki wykonywalne (*.exe)|*.exe";
            dialog.Title = "Wybierz plik .exe aplikacji lub gry";
            if (dialog.ShowDialog(dvp.DialogOwner) == DialogResult.OK)
            {
                AddProcess(Path.GetFileName(dialog.FileName));
            }
        }

        /// <summary>
        /// Manual text goes through the same normalization and duplicate check; the text box is
        /// left as typed.
        /// </summary>
        internal void AddManualProcess()
        {
            AddProcess(manualInput.Text);
        }

        /// <summary>
        /// Removes every entry whose normalized form equals the selected one, so variants differing
        /// only in case or form are removed together; the status shows the name as it appeared in
        /// the list.
        /// </summary>
        internal void RemoveSelectedProcess()
        {
            if (blockedList.SelectedItem is string processName)
            {
                string key = CrosshairSettings.NormalizeProcessName(processName);
                dvp.crosshairSettings.FilteredProcesses.RemoveAll((string p) => string.Equals(CrosshairSettings.NormalizeProcessName(p), key, StringComparison.OrdinalIgnoreCase));
                RefreshBlockedList();
                SaveFilter();
                dvp.status.Text = "Usunięto proces z listy: " + processName;
            }
        }

        /// <summary>
        /// Replaces the whole filter list with a new five-entry default instead of merging, then
        /// refreshes and saves like any other edit.
        /// </summary>
        internal void ResetDefaults()
        {
            dvp.crosshairSettings.FilteredProcesses = new List<string> { "explorer.exe", "discord.exe", "chrome.exe", "obs64.exe", "photoshop.exe" };
            RefreshBlockedList();
            SaveFilter();
            dvp.status.Text = "Przywrócono domyślną listę procesów.";
        }
    }

    private sealed partial class PowerPageScope
    {
        /// <summary>
        /// May be null; ScrollToGpuCard then does nothing.
        /// </summary>
        public FlowLayoutPanel gpuCard;

        public FlowLayoutPanel flow;

        public MainForm form;

        public ComboBox plans;

        public Label current;

        public PowerPlan existingUltimate;

        /// <summary>
        /// Plans offered for removal; RemoveDuplicatePlans groups them for the preview text and
        /// DeleteDuplicates walks each one.
        /// </summary>
        public List<PowerPlan> duplicates;

        internal void ScrollToGpuCard()
        {
            if (gpuCard != null)
            {
                flow.ScrollControlIntoView(gpuCard);
            }
        }

        internal void OpenPowerWindows()
        {
            form.OpenWindows("power");
        }

        /// <summary>
        /// Does nothing unless the combo holds a PowerPlan; the plan id is JSON-encoded for
        /// form.Apply, and the "Aktywny" label is updated only through the callback Apply receives.
        /// </summary>
        internal async void ApplySelectedPlan()
        {
            if (plans.SelectedItem is PowerPlan plan)
            {
                await form.Apply(new PowerTarget(), Json.Encode(plan.Id), delegate
                {
                    current.Text = "Aktywny: " + plan.Name;
                });
            }
        }

        /// <summary>
        /// Passes an empty callback since no label is updated here; the power page is shown again
        /// once Apply has finished.
        /// </summary>
        internal async void ActivateExistingUltimate()
        {
            await form.Apply(new PowerTarget(), Json.Encode(existingUltimate.Id), delegate
            {
            });
            form.ShowPage("power");
        }

        /// <summary>
        /// The preview lists the duplicates grouped case-insensitively by
        /// DuplicatePlanGrouping.cpk.ddx and projected with ddy. A GraphicsConfirmation hook
        /// decides when set; otherwise the native OK/Cancel dialog asks, and with SilentChecks on
        /// and no hook confirmed stays false, so nothing is deleted. On confirmation form.Work runs
        /// the deletion, then the page is shown again.
        /// </summary>
        internal async void RemoveDuplicatePlans()
        {
            string message = "Zostaną usunięte kopie planów zasilania:\n\n" + string.Join("\n", duplicates.GroupBy(DuplicatePlanGrouping.cpk.ddx, StringComparer.OrdinalIgnoreCase).Select(DuplicatePlanGrouping.cpk.ddy)) + "\n\nPrzed usunięciem każdy plan jest eksportowany do folderu Data\\power-plans. Cofniesz to w Historii zmian.";
            Func<string, bool> graphicsConfirmation = form.GraphicsConfirmation;
            bool confirmed;
            if (graphicsConfirmation == null)
            {
                confirmed = !form.SilentChecks && NativeDialog.Show(form.DialogOwner, message, "Podgląd zmian", MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.OK;
            }
            else
            {
                confirmed = graphicsConfirmation(message);
            }
            if (!confirmed)
            {
                return;
            }
            await form.Work(DeleteDuplicatesAsync, "Usunięto powielone plany zasilania. Cofniesz to w Historii zmian.", false);
            form.ShowPage("power");
        }

        /// <summary>
        /// Runs DeleteDuplicates on the thread pool so the plan deletions stay off the UI thread.
        /// </summary>
        internal Task DeleteDuplicatesAsync()
        {
            return Task.Run(DeleteDuplicates);
        }

        /// <summary>
        /// Each duplicate becomes a PowerPlanCopyTarget built from its id and the change store
        /// directory, and value 0 is applied through form.changes with the tag "power-duplicates",
        /// so every removal goes through the change history one plan at a time.
        /// </summary>
        internal void DeleteDuplicates()
        {
            foreach (PowerPlan plan in duplicates)
            {
                PowerPlanCopyTarget target = new PowerPlanCopyTarget(PowerPlanCopyTarget.For(plan.Id, form.changes.Store.DirectoryPath));
                form.changes.Apply(target, Json.Encode(0), null, null, null, "power-duplicates");
            }
        }

        /// <summary>
        /// Same pattern as RemoveDuplicatePlans without a confirmation: form.Work runs the task
        /// with its success message, then the power page is shown again.
        /// </summary>
        internal async void AddUltimatePlan()
        {
            await form.Work(AddUltimateAsync, "Dodano i włączono plan Najwyższa wydajność. Cofniesz to w Historii zmian.", false);
            form.ShowPage("power");
        }

        /// <summary>
        /// Runs dws on the thread pool.
        /// </summary>
        internal Task AddUltimateAsync()
        {
            return Task.Run(dws);
        }
    }

    private sealed class HelpPageScope
    {
        public MainForm form;

        public FlowLayoutPanel flow;

        /// <summary>
        /// Builds a row with three fonts: bold 10 pt, then 9.2 pt and 8.6 pt; the two null
        /// arguments are left unset.
        /// </summary>
        internal SettingRow Row(string title, string description, Control action)
        {
            return new SettingRow(title, description, action, null, null, form.UiFont(10f, FontStyle.Bold), form.UiFont(9.2f), form.UiFont(8.6f));
        }

        /// <summary>
        /// Appends a bold display-font heading with a 12 px top margin, then a SettingList holding
        /// the rows; both go to the end of flow, so sections stack in call order.
        /// </summary>
        internal void AddSection(string title, params Control[] rows)
        {
            Label label = form.Label(title, heading: true);
            label.Font = form.UiFont(11.5f, FontStyle.Bold, UiTheme.DisplayFamily);
            label.Margin = new Padding(0, 12, 0, 4);
            flow.Controls.Add(label);
            SettingList list = new SettingList();
            list.Controls.AddRange(rows);
            flow.Controls.Add(list);
        }

        /// <summary>
        /// The path is resolved against the application base directory when clicked, not when the
        /// button is created; a missing file only updates the status, and the shell opens an
        /// existing file with its associated program.
        /// </summary>
        internal Button FileButton(string text, string file)
        {
            return form.Button(text, delegate
            {
                string path2 = Path.Combine(AppContext.BaseDirectory, file);
                if (!File.Exists(path2))
                {
                    form.status.Text = UiText.Translate("Nie znaleziono pliku: ") + file;
                }
                else
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(path2)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException)
                    {
                        // Only Win32Exception and InvalidOperationException are reported here;
                        // other exceptions from Process.Start propagate.
                        form.status.Text = exception.Message;
                    }
                }
            }, false);
        }

        /// <summary>
        /// UseMnemonic is off so an ampersand in the text shows literally instead of marking an
        /// access key.
        /// </summary>
        internal Label Heading(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = form.UiFont(10.5f, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                BackColor = Color.Transparent,
                UseMnemonic = false
            };
        }

        internal void ShowGamer()
        {
            form.ShowPage("gamer");
        }

        internal void ShowProOptimization()
        {
            form.ShowPage("pro-opt");
        }

        internal void ShowSafety()
        {
            form.ShowPage("safety");
        }

        /// <summary>
        /// Opens the change store directory through the shell; start failures go to the status bar
        /// as in FileButton.
        /// </summary>
        internal void OpenDataFolder()
        {
            try
            {
                Process.Start(new ProcessStartInfo(form.changes.Store.DirectoryPath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception exception) when (exception is Win32Exception || exception is InvalidOperationException)
            {
                form.status.Text = exception.Message;
            }
        }
    }

    private sealed class SettingsPageScope
    {
        public NativeComboBox langCombo;

        public MainForm form;

        public NativeComboBox themeCombo;

        public NativeComboBox accentCombo;

        public NativeComboBox glassCombo;

        public FlowLayoutPanel flow;

        public FluentToggleSwitch guardian;

        public FluentToggleSwitch simple;

        public FluentToggleSwitch motion;

        /// <summary>
        /// Index 1 maps to "en" and any other index, including -1, to "pl". Only a real change
        /// stores the language in the store directory and shows the settings page again so its
        /// texts re-render.
        /// </summary>
        internal void OnLanguageChanged(object a, EventArgs e)
        {
            string language = ((langCombo.SelectedIndex == 1) ? "en" : "pl");
            if (UiText.Language != language)
            {
                UiText.SetLanguage(language, form.changes.Store.DirectoryPath);
                form.ShowPage("settings");
            }
        }

        /// <summary>
        /// Each combo index selects a tuple in AppTheme.Modes, Accents or Glasses and its Item1 is
        /// saved. The ThemeRestart hook runs when set, else Application.Restart; a save that throws
        /// IOException or UnauthorizedAccessException skips the restart and reports on the status
        /// bar.
        /// </summary>
        internal void SaveThemeAndRestart()
        {
            try
            {
                AppTheme.Save(form.changes.Store.DirectoryPath, AppTheme.Modes[themeCombo.SelectedIndex].Item1, AppTheme.Accents[accentCombo.SelectedIndex].Item1, AppTheme.Glasses[glassCombo.SelectedIndex].Item1);
                (form.ThemeRestart ?? new Action(Application.Restart))();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                form.status.Text = UiText.Translate("Nie zapisano wyglądu: ") + exception.Message;
            }
        }

        internal SettingRow Row(string title, string description, Control action)
        {
            return new SettingRow(title, description, action, null, null, form.UiFont(10f, FontStyle.Bold), form.UiFont(9.2f), form.UiFont(8.6f));
        }

        internal void AddSection(string title, params Control[] rows)
        {
            Label label = form.Label(title, heading: true);
            label.Font = form.UiFont(11.5f, FontStyle.Bold, UiTheme.DisplayFamily);
            label.Margin = new Padding(0, 12, 0, 4);
            flow.Controls.Add(label);
            SettingList list = new SettingList();
            list.Controls.AddRange(rows);
            flow.Controls.Add(list);
        }

        /// <summary>
        /// Stores the guardian flag in the data directory; if writing fails the toggle keeps its
        /// new position and only the status bar shows the error.
        /// </summary>
        internal void OnGuardianChanged(object a, EventArgs e)
        {
            try
            {
                SystemGuardian.SetEnabled(form.changes.Store.DirectoryPath, guardian.Checked);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                form.status.Text = exception.Message;
            }
        }

        internal void OnSimpleViewChanged(object a, EventArgs e)
        {
            form.SetSimpleView(simple.Checked, true);
        }

        /// <summary>
        /// Sets the shared UiTheme animation flag, then persists appearance through SaveAppearance.
        /// </summary>
        internal void OnMotionChanged(object a, EventArgs e)
        {
            UiTheme.UserAnimations = motion.Checked;
            form.SaveAppearance();
        }

        internal void ShowSafety()
        {
            form.ShowPage("safety");
        }

        internal void ShowAbout()
        {
            form.ShowPage("about");
        }
    }

    private sealed partial class AppCatalogChecks
    {
        /// <summary>
        /// Passed as the third argument to AppFixtureSource.App whenever the fixture app is built.
        /// </summary>
        public int primary;

        public MainForm form;

        /// <summary>
        /// Holds one anonymous record per check with Check, OK and Detail; failed counts those with
        /// OK false.
        /// </summary>
        public List<object> results;

        public int failed;

        public string directory;

        public ChangeStore store;

        public ApplicationContext context;

        /// <summary>
        /// Builds a new fixture app on every call.
        /// </summary>
        internal InstalledApp FixtureApp()
        {
            return AppFixtureSource.App("Fixture", "HKCU", primary);
        }

        /// <summary>
        /// Each source gets its own CatalogFixture bound to these checks with the given partialRead
        /// flag; OnRead returns the fixture registration whatever identity is asked for.
        /// </summary>
        internal AppFixtureSource FixtureSource(bool @partial = false)
        {
            CatalogFixture scope = new CatalogFixture();
            scope.checks = this;
            scope.partialRead = @partial;
            return new AppFixtureSource
            {
                OnScope = scope.ReadScope,
                OnRead = ReadRegistration
            };
        }

        internal AppRegistration ReadRegistration(AppIdentity identity)
        {
            return FixtureApp().Registration;
        }

        /// <summary>
        /// Replaces the form's app catalog with one over the fixture source and sets its review to
        /// bkf; page reads that start afterwards use them.
        /// </summary>
        internal void UseFixture(AppFixtureSource source)
        {
            form.appCatalog = new AppUninstallCatalog(source, null);
            form.appReview = bkf;
        }

        /// <summary>
        /// Searches the controls under form.body; Single throws when no control or several carry
        /// the name, so a missing or duplicate name fails the running check.
        /// </summary>
        internal Button FindButton(string name)
        {
            return Walk(form.body).OfType<Button>().Single((Button b) => b.Name == name);
        }

        internal Control FindControl(string name)
        {
            return Walk(form.body).Single((Control c) => c.Name == name);
        }

        internal DataGridView AppsList()
        {
            return Walk(form.body).OfType<DataGridView>().Single((DataGridView c) => c.Name == "apps-list");
        }

        /// <summary>
        /// Clears the selection, then finds the row whose bound InstalledApp has the given identity
        /// key, makes its first cell current and selects it; Single throws when no row or several
        /// match.
        /// </summary>
        internal void SelectApp(string key)
        {
            DataGridView list = AppsList();
            list.ClearSelection();
            DataGridViewRow row = list.Rows.Cast<DataGridViewRow>().Single((DataGridViewRow r) => r.DataBoundItem is InstalledApp installedApp && installedApp.Identity.Key == key);
            list.CurrentCell = row.Cells[0];
            row.Selected = true;
        }

        /// <summary>
        /// Any exception is caught, counted in failed and stored with its full ToString, so one
        /// failing check doesn't stop the ones after it.
        /// </summary>
        internal async Task RunCheck(string name, Func<Task> run)
        {
            try
            {
                await run();
                results.Add(new { Check = name, OK = true, Detail = "" });
                Console.WriteLine("PASS " + name);
            }
            catch (Exception exception)
            {
                failed++;
                results.Add(new { Check = name, OK = false, Detail = exception.ToString() });
                Console.WriteLine("FAIL " + name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Refreshes the body, then waits for the initial page load and all pending page reads,
        /// each with a 30 second limit; hitting a limit throws TimeoutException, which RunCheck
        /// records as a failure.
        /// </summary>
        internal async Task WaitForPage()
        {
            form.body.Refresh();
            await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30.0));
            await Task.WhenAll(form.pageReads.Values.ToArray()).WaitAsync(TimeSpan.FromSeconds(30.0));
        }

        /// <summary>
        /// toolsSection is set before ShowPage so the tools page opens on its apps section.
        /// </summary>
        internal async Task OpenAppsPage()
        {
            form.toolsSection = "apps";
            form.ShowPage("tools");
            await WaitForPage();
        }

        /// <summary>
        /// Clicks the read button in code, then waits for the reads it started.
        /// </summary>
        internal async Task ReadApps()
        {
            FindButton("apps-read").PerformClick();
            await WaitForPage();
        }

        internal async Task WaitForUninstall()
        {
            // Polls every 5 ms for at most 10 seconds while the form is busy; the timeout itself
            // doesn't throw, so the check after the loop decides the outcome.
            for (DateTime until = DateTime.UtcNow.AddSeconds(10.0); form.busy && DateTime.UtcNow < until;)
            {
                await Task.Delay(5);
            }
            bkg(!form.busy, "Uninstall work did not complete");
        }
    }
}
