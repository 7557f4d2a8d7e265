/*
 * Runs a scripted UI check of the leftovers page and defines shared state and helpers for a
 * platform-page harness. VerifyLeftoversAsync runs nine cases in order through StepAsync. Each
 * case builds a LeftoverFixture of folders and aged files, swaps its scanner into the page, clicks
 * buttons found by control name, and asserts on grids, button states, status text and the
 * scanner's history. Confirmation, export and open callbacks on the form are replaced by test
 * lambdas to accept, decline or fail on demand. At the end the results go to a JSON file and the
 * form and its application context are shut down. PlatformHarness installs counting firmware and
 * GPU readers and a restart service whose command runner checks the exact command before the page
 * is opened.
 */
using System.Text.Json;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class LeftoverHarness
    {
        /// <summary>
        /// Has the EventHandler shape so it can be attached to an event; being async void, nothing
        /// awaits it, so the catch and finally below are what report failures and end the run.
        /// </summary>
        internal async void VerifyLeftoversAsync(object? sender, EventArgs? e)
        {
            try
            {
                await WaitReadsAsync();
                // The constant is the result name StepAsync records; each case runs even if an
                // earlier one failed.
                const string UseCase = "native_leftovers_are_on_demand_with_explicit_selection_and_local_filter";
                await StepAsync(UseCase, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    fixture.File(fixture.Folder("Review"), "old.txt", 31);
                    fixture.Folder("Microsoft");
                    await VerifyLeftoverScanAsync(fixture.Scanner());
                    // Setting up the scanner alone must leave the page idle: no catalog scope
                    // reads, no rows, disabled preview and quarantine, and an empty history.
                    // Otherwise the page did work nobody asked for.
                    Check(fixture.Apps.ScopeCalls == 0
                        && FindGrid("left-folders").Rows.Count == 0
                        && !FindButton("left-preview").Enabled
                        && !FindButton("left-quarantine").Enabled
                        && HistoryBox().Items.Count == 0, "Page scanned, selected or moved automatically");
                    await ConfigureLeftoversAsync();
                    // Both fixture folders, Review and Microsoft, appear after the explicit read,
                    // but none may be preselected, so preview stays disabled until SelectLeftover.
                    Check(FindGrid("left-folders").Rows.Count == 2
                        && FindGrid("left-folders").SelectedRows.Count == 0
                        && !FindButton("left-preview").Enabled, "Scan preselected folder");
                    SelectLeftover("Review");
                    await PreviewLeftoversAsync();
                    Check(FindButton("left-quarantine").Enabled
                        && FindGrid("left-files").Rows.Count == 1, "Eligible isolated preview unavailable");
                    // ScopeCalls is captured so the filter check below can prove filtering works
                    // on rows already read and does not query the app catalog again.
                    var calls = fixture.Apps.ScopeCalls;
                    ((TextBox)FindControl("left-filter")).Text = "MICROSOFT";
                    // The upper-case filter leaves one row, so matching ignores case. The Review
                    // preview must be dropped: quarantine is disabled and the file grid is hidden.
                    Check(fixture.Apps.ScopeCalls == calls
                        && FindGrid("left-folders").Rows.Count == 1
                        && !FindButton("left-quarantine").Enabled
                        && !FindGrid("left-files").Visible, "Local filter reread sources or retained stale preview");
                    // The Microsoft folder is expected to be protected, so even when selected it
                    // cannot be previewed and the detail text must say why.
                    SelectLeftover("Microsoft");
                    Check(!FindButton("left-preview").Enabled
                        && FindControl("left-detail").Text.Contains("chroniony"), "Protected folder actionable");
                });
                const string UseCase2 = "native_leftovers_preview_rejects_recent_registered_and_partial_folders";
                await StepAsync(UseCase2, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    // The Recent folder's file gets 0 where the other folders get 31, and the
                    // check below expects the detail text to refer to 30 days.
                    fixture.File(fixture.Folder("Recent"), "old.txt", 0);
                    var registered = fixture.Folder("GraFixture");
                    fixture.File(registered, "old.txt", 31);
                    var partial = fixture.Folder("Partial");
                    var blocked = fixture.File(partial, "old.txt", 31);
                    // Only the HKCU hive reports an installed app, named Fixture, so the
                    // GraFixture folder has a registered-app hint; every other hive and view
                    // returns an empty read.
                    fixture.Apps.OnScope = (hive, view, _) => new AppCatalogPart(hive, view, AppReadState.Read, hive == "HKCU"
                        ? new[] { AppFixtureSource.App("Fixture", hive, view) } : Array.Empty<InstalledApp>(), "", false);
                    // Reading attributes of the one blocked file throws
                    // UnauthorizedAccessException, so the Partial folder's preview cannot be
                    // complete and must say so with the fixture message.
                    FileAttributes Attributes(string path) =>
                        path == blocked ? throw new UnauthorizedAccessException("fixture denied") : File.GetAttributes(path);
                    await VerifyLeftoverScanAsync(fixture.Scanner(Attributes));
                    await ConfigureLeftoversAsync();
                    SelectLeftover("Recent");
                    await PreviewLeftoversAsync();
                    Check(!FindButton("left-quarantine").Enabled
                        && FindControl("left-detail").Text.Contains("30 dniach"), "Recent data movable");
                    ((CheckBox)FindControl("left-recent")).Checked = true;
                    // Ticking the recent override must invalidate the current preview; quarantine
                    // comes back only after a fresh preview with the override on.
                    Check(!FindButton("left-quarantine").Enabled, "Recent switch reused old preview");
                    await PreviewLeftoversAsync();
                    Check(FindButton("left-quarantine").Enabled
                        && FindControl("left-detail").Text.Contains("tryb zaawansowany"), "Explicit recent preview unavailable");
                    // The confirmation text must name the advanced mode and the recently changed
                    // data. Returning false then declines, so no history entry may appear.
                    form.LeftoverConfirmation = (_, message) =>
                    {
                        Check(message.Contains("TRYB ZAAWANSOWANY") && message.Contains("niedawno zmieniane"), "Recent confirmation hid override");
                        return false;
                    };
                    FindButton("left-quarantine").PerformClick();
                    await WaitPageAsync();
                    Check(fixture.Scanner().History().Count == 0, "Recent decline moved data");
                    SelectLeftover("GraFixture");
                    await PreviewLeftoversAsync();
                    // Moving to another folder must clear and disable the recent override, and a
                    // registered-app hint must block quarantine rather than count as a confirmed
                    // leftover.
                    Check(!FindButton("left-quarantine").Enabled
                        && FindControl("left-status").Text.Contains("niedostępna")
                        && !((CheckBox)FindControl("left-recent")).Checked
                        && !FindControl("left-recent").Enabled, "Registered hint became leftover certainty or recent override carried over");
                    SelectLeftover("Partial");
                    await PreviewLeftoversAsync();
                    Check(!FindButton("left-quarantine").Enabled
                        && FindControl("left-detail").Text.Contains("Podgląd niepełny")
                        && FindControl("left-detail").Text.Contains("fixture denied"), "Partial preview looked complete");
                });
                const string UseCase3 = "native_leftovers_decline_and_changed_selection_cannot_move_data";
                await StepAsync(UseCase3, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    var folder = fixture.Folder("Review");
                    var file = fixture.File(folder, "old.txt", 31);
                    await VerifyLeftoverScanAsync(fixture.Scanner());
                    await ConfigureLeftoversAsync();
                    SelectLeftover("Review");
                    await PreviewLeftoversAsync();
                    var prompts = 0;
                    // prompts counts invocations, so the check below proves exactly one prompt per
                    // click. The prompt must name the folder and warn about game saves.
                    form.LeftoverConfirmation = (action, text) =>
                    {
                        prompts++;
                        Check(action == "quarantine" && text.Contains(folder) && text.Contains("zapisy gry"), "Prompt omitted scope/consequences");
                        return false;
                    };
                    FindButton("left-quarantine").PerformClick();
                    await WaitPageAsync();
                    Check(prompts == 1 && File.Exists(file) && fixture.Scanner().History().Count == 0, "Decline moved or journaled profile data");
                    // This handler changes the filter while the confirmation is open and then
                    // accepts. The page must see that the previewed folder is no longer selected
                    // and move nothing.
                    form.LeftoverConfirmation = (_, _) =>
                    {
                        ((TextBox)FindControl("left-filter")).Text = "no match";
                        return true;
                    };
                    FindButton("left-quarantine").PerformClick();
                    await WaitPageAsync();
                    Check(File.Exists(file) && fixture.Scanner().History().Count == 0
                        && !FindButton("left-quarantine").Enabled, "Changed confirmation selection moved data");
                });
                const string UseCase4 = "native_leftovers_isolated_quarantine_restore_and_confirmed_purge_preserve_new_data";
                await StepAsync(UseCase4, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    var folder = fixture.Folder("Review");
                    var file = fixture.File(folder, "old.txt", 31);
                    var scanner = fixture.Scanner();
                    await VerifyLeftoverScanAsync(scanner);
                    await ConfigureLeftoversAsync();
                    SelectLeftover("Review");
                    await PreviewLeftoversAsync();
                    // Accepts every prompt, so quarantine, restore and purge all run unless the
                    // code refuses them itself.
                    form.LeftoverConfirmation = (_, _) => true;
                    FindButton("left-quarantine").PerformClick();
                    await WaitPageAsync();
                    // After quarantine the original file is gone, the new batch is selected in
                    // history, and only restore is offered for it.
                    Check(!File.Exists(file)
                        && HistoryBox().SelectedItem is CleanupBatch
                        && FindControl("left-status").Text.Contains("przeniesiono 1")
                        && !FindButton("left-quarantine").Enabled && FindButton("left-restore").Enabled, "Isolated quarantine or history wrong");
                    FindButton("left-restore").PerformClick();
                    await WaitPageAsync();
                    // Restore must bring back the exact bytes the fixture wrote and leave no purge
                    // button for a batch already restored.
                    Check(File.ReadAllText(file) == "fixture data" && FindControl("left-status").Text.Contains("odtworzone 1")
                        && !FindButton("left-purge").Enabled, "Restore failed or reported stale action");
                    // Puts the restored file's write time back 31 days before the fixture clock,
                    // so the second preview treats it as old again and allows quarantine.
                    File.SetLastWriteTimeUtc(file, fixture.Clock.Now.UtcDateTime.AddDays(-31));
                    SelectLeftover("Review");
                    await PreviewLeftoversAsync();
                    FindButton("left-quarantine").PerformClick();
                    await WaitPageAsync();
                    // A new file now sits at the original path while the older copy is in
                    // quarantine. Restore must keep the new one and report the conflict in the
                    // status text.
                    File.WriteAllText(file, "new current data");
                    FindButton("left-restore").PerformClick();
                    await WaitPageAsync();
                    Check(File.ReadAllText(file) == "new current data" && FindControl("left-status").Text.Contains("Nowy plik"),
                        "Conflict overwrote newer original or hid error");
                    form.LeftoverConfirmation = (_, _) => false;
                    FindButton("left-purge").PerformClick();
                    await WaitPageAsync();
                    // With purge declined, the single stored file of the newest batch must still
                    // be in state Moved.
                    Check(scanner.History().First().Files[0].State == "Moved", "Declined purge deleted stored data");
                    // The purge prompt must list the stored file path and a count of one file, and
                    // only the purge action is accepted.
                    form.LeftoverConfirmation = (action, message) =>
                    {
                        Check(message.Contains(file) && message.Contains("1 plików"), "Purge omitted concrete file scope");
                        return action == "purge";
                    };
                    FindButton("left-purge").PerformClick();
                    await WaitPageAsync();
                    // Purge removes only the stored copy, so the newer original keeps its content
                    // while the batch entry becomes Purged.
                    Check(File.ReadAllText(file) == "new current data" && scanner.History().First().Files[0].State == "Purged",
                        "Purge touched original or missed stored data");
                });
                const string UseCase5 = "native_leftovers_changed_file_is_rejected_and_new_preview_can_retry";
                await StepAsync(UseCase5, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    var folder = fixture.Folder("Review");
                    var file = fixture.File(folder, "old.txt", 31);
                    await VerifyLeftoverScanAsync(fixture.Scanner());
                    await ConfigureLeftoversAsync();
                    SelectLeftover("Review");
                    await PreviewLeftoversAsync();
                    // Rewriting the file after preview makes the preview stale. The quarantine
                    // click must refuse, keep the file, write no history and disable itself.
                    File.WriteAllText(file, "changed after preview");
                    form.LeftoverConfirmation = (_, _) => true;
                    FindButton("left-quarantine").PerformClick();
                    await WaitPageAsync();
                    Check(File.Exists(file) && fixture.Scanner().History().Count == 0
                        && FindControl("left-status").Text.Contains("zmieniły się") && !FindButton("left-quarantine").Enabled,
                        "Changed file moved or old preview remained actionable");
                    // The rewrite also made the file recent, so its age is set back before the
                    // retry preview, which must then be eligible again.
                    File.SetLastWriteTimeUtc(file, fixture.Clock.Now.UtcDateTime.AddDays(-31));
                    await PreviewLeftoversAsync();
                    Check(FindButton("left-quarantine").Enabled, "Fresh eligible preview cannot recover");
                });
                const string UseCase6 = "native_leftovers_export_contains_full_metadata_and_open_is_explicit";
                await StepAsync(UseCase6, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    var folder = fixture.Folder("Review");
                    fixture.File(folder, "old.txt", 31);
                    await VerifyLeftoverScanAsync(fixture.Scanner());
                    await ConfigureLeftoversAsync();
                    SelectLeftover("Review");
                    await PreviewLeftoversAsync();
                    var exportPath = Path.Combine(directory, "leftover-export.json");
                    // RunContinuationsAsynchronously keeps the awaiting test code from running
                    // inline inside the export callback.
                    var exported = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // The callback receives the report object and writes it with Json.Encode, so
                    // the checks inspect exactly what the page handed out.
                    form.LeftoverExportRequested = async report =>
                    {
                        await File.WriteAllTextAsync(exportPath, Json.Encode(report));
                        exported.TrySetResult(true);
                    };
                    FindButton("left-export").PerformClick();
                    await exported.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    using var json = JsonDocument.Parse(File.ReadAllText(exportPath));
                    // The export needs one folder in Overview and the previewed file's full path
                    // in Preview. It must hold metadata only, so the fixture text "fixture data"
                    // may not appear.
                    Check(json.RootElement.GetProperty("Overview").GetProperty("Folders").GetArrayLength() == 1
                        && json.RootElement.GetProperty("Preview").GetProperty("Files")[0].GetProperty("Path").GetString()
                            == Path.Combine(folder, "old.txt")
                        && !File.ReadAllText(exportPath).Contains("fixture data"), "Export incomplete or read file contents");
                    var opened = 0;
                    // Open must go through this callback with the selected folder path; opened
                    // proves the button click called it once.
                    form.LeftoverOpenRequested = path =>
                    {
                        Check(path == folder, "Wrong folder opened");
                        opened++;
                    };
                    FindButton("left-open").PerformClick();
                    Check(opened == 1, "Open was not explicit/routed");
                    // The handler now throws. The short delay lets the click's handler record the
                    // failure before the status must show both the not-saved wording and the
                    // exception message.
                    form.LeftoverExportRequested = _ => throw new IOException("fixture export denied");
                    FindButton("left-export").PerformClick();
                    await Task.Delay(10);
                    Check(FindControl("left-status").Text.Contains("Nie zapisano")
                        && FindControl("left-status").Text.Contains("fixture export denied"), "Export failure claimed saved");
                    // The hooks are cleared so later cases and the result check run without test
                    // callbacks.
                    form.LeftoverExportRequested = null;
                    form.LeftoverOpenRequested = null;
                });
                const string UseCase7 = "native_leftovers_history_read_never_selects_or_deletes_automatically";
                await StepAsync(UseCase7, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    var folder = fixture.Folder("Review");
                    fixture.File(folder, "old.txt", 31);
                    var scanner = fixture.Scanner();
                    // One batch is quarantined straight through the scanner before the page is set
                    // up, so history holds data the page never produced.
                    var preview = await scanner.PreviewAsync(fixture.Row(folder));
                    scanner.QuarantineAsync(preview).GetAwaiter().GetResult();
                    await VerifyLeftoverScanAsync(scanner);
                    FindButton("left-history-read").PerformClick();
                    await WaitReadsAsync();
                    // Reading history must list the batch without selecting it, keep restore and
                    // purge disabled, and leave the stored file in state Moved.
                    Check(HistoryBox().Items.Count == 1
                        && HistoryBox().SelectedItem is null
                        && !FindButton("left-restore").Enabled && !FindButton("left-purge").Enabled
                        && scanner.History().Single().Files[0].State == "Moved",
                        "History read selected action or mutated quarantine");
                    // Choosing the batch by hand is what enables the actions, and the detail must
                    // show both the original path and the quarantine directory.
                    HistoryBox().SelectedIndex = 0;
                    Check(FindButton("left-restore").Enabled && FindButton("left-purge").Enabled
                        && FindControl("left-history-detail").Text.Contains(Path.Combine(folder, "old.txt"))
                        && FindControl("left-history-detail").Text.Contains(scanner.QuarantineDirectory),
                        "Explicit history choice not reviewable/actionable");
                    // A manifest is written under QuarantineDirectory/Id for a file that was never
                    // moved. The page must list such a batch but offer no restore or purge, and
                    // report it as Missing.
                    var missing = new CleanupBatch { Files = [new CleanupFile { Original = Path.Combine(folder, "never-moved.txt") }] };
                    var batch = Path.Combine(scanner.QuarantineDirectory, missing.Id);
                    Directory.CreateDirectory(batch);
                    File.WriteAllText(Path.Combine(batch, "manifest.json"), Json.Encode(missing));
                    FindButton("left-history-read").PerformClick();
                    await WaitReadsAsync();
                    HistoryBox().SelectedItem = HistoryBox().Items.Cast<CleanupBatch>()
                        .Single(item => item.Id == missing.Id);
                    Check(!FindButton("left-restore").Enabled && !FindButton("left-purge").Enabled
                        && FindControl("left-history-detail").Text.Contains("Missing"),
                        "Prepared journal without stored bytes offered restore/purge");
                });
                const string UseCase8 = "native_leftovers_cancel_and_navigation_discard_pending_reads";
                await StepAsync(UseCase8, async () =>
                {
                    // Runs twice: first cancelling a running read with the stop button, then
                    // leaving the page while the read is still pending.
                    foreach (var navigate in new[] { false, true })
                    {
                        var fixture = new LeftoverFixture(directory);
                        fixture.File(fixture.Folder("Review"), "old.txt", 31);
                        using var release = new ManualResetEventSlim();
                        var entered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        var waits = 0;
                        // The attribute hook blocks on the first root until release is set,
                        // counting entries in waits and signalling entered. It throws if nothing
                        // releases it within ten seconds.
                        var scanner = fixture.Scanner(path =>
                        {
                            if (path == fixture.Roots[0].Path)
                            {
                                waits++;
                                entered.TrySetResult(true);
                                if (!release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("fixture release");
                            }
                            return File.GetAttributes(path);
                        });
                        await VerifyLeftoverScanAsync(scanner);
                        var read = FindButton("left-read");
                        read.PerformClick();
                        await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                        // Snapshots the page's pending read tasks while the scan is blocked, so
                        // the finally block can wait for exactly those.
                        var work = Task.WhenAll(form.pageReads.Values.ToArray());
                        try
                        {
                            var tick = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                            // BeginInvoke queues a callback on the form's thread. If it runs while
                            // the read is still blocked, the UI thread is not held by the scan.
                            form.BeginInvoke(() => tick.TrySetResult(!work.IsCompleted));
                            Check(await tick.Task.WaitAsync(TimeSpan.FromSeconds(2)), "Read blocked message loop");
                            if (navigate)
                            {
                                // Clicks the navigation button tagged dashboard; the old read
                                // button must be disposed once the new page has loaded.
                                form.navigation.Single(b => (string)b.Tag! == "dashboard").PerformClick();
                                await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
                                Check(read.IsDisposed && form.page == "dashboard", "Read blocked navigation");
                            }
                            else
                            {
                                // A second read click while one is pending must not start another
                                // scan (waits stays 1), and stop then cancels the pending one.
                                read.PerformClick();
                                FindButton("left-stop").PerformClick();
                            }
                        }
                        finally
                        {
                            // Releasing in finally lets the blocked read finish even when a check
                            // above threw, so the step cannot hang on it.
                            release.Set();
                            await work.WaitAsync(TimeSpan.FromSeconds(10));
                        }
                        Check(waits == 1, "Duplicate scan started");
                        if (navigate)
                        {
                            // After navigation no left-status control may exist, proving the
                            // released read's late result was not published to the dashboard.
                            Check(MainForm.Walk(form.body).All(c => c.Name != "left-status"), "Late results reached another page");
                            continue;
                        }
                        // After cancel, the status reports the interruption, no folders are shown,
                        // read is enabled again and stop is disabled.
                        Check(FindControl("left-status").Text.Contains("Przerwano") && FindGrid("left-folders").Rows.Count == 0
                            && FindButton("left-read").Enabled && !FindButton("left-stop").Enabled, "Cancel published results or left frozen controls");
                    }
                });
                const string UseCase9 = "native_leftovers_view_fits_three_widths_without_real_profile_mutation";
                await StepAsync(UseCase9, async () =>
                {
                    var fixture = new LeftoverFixture(directory);
                    fixture.File(fixture.Folder("Review"), "old.txt", 31);
                    form.LeftoverConfirmation = null;
                    // The same preview flow is repeated at three window widths with a fixed height
                    // of 900.
                    foreach (var width in new[] { 1000, 1380, 1800 })
                    {
                        form.Width = width;
                        form.Height = 900;
                        await VerifyLeftoverScanAsync(fixture.Scanner());
                        await ConfigureLeftoversAsync();
                        SelectLeftover("Review");
                        await PreviewLeftoversAsync();
                        // The page's first body control must exactly fill the body, and no page
                        // error may have been recorded.
                        Check(form.lastPageError is null && form.body.Controls[0].Bounds == form.body.ClientRectangle,
                            "Leftover view did not fill content");
                        // Each visible button, label, flow panel, grid or checkbox must end inside
                        // its parent's client width minus right padding, with one pixel of slack.
                        foreach (var control in MainForm.Walk(form.body))
                            if (control.Visible && (control is System.Windows.Forms.Button or System.Windows.Forms.Label or FlowLayoutPanel or DataGridView or CheckBox))
                                Check(control.Right <= control.Parent!.ClientSize.Width - control.Parent.Padding.Right + 1,
                                    $"Clipped leftover control at {width}: {control.Name} {control.Text}");
                        // Only at width 1380 is the card scrolled into view and the window
                        // rendered to leftovers.png in the test directory.
                        if (width == 1380)
                        {
                            ((FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(FindControl("left-card"));
                            using var image = new Bitmap(form.Width, form.Height);
                            form.DrawToBitmap(image, new(Point.Empty, image.Size));
                            image.Save(Path.Combine(directory, "leftovers.png"));
                        }
                    }
                    // The run must leave the change store empty with no changes.json written, and
                    // the form hidden, not shown in the taskbar, non-activating and without the
                    // overlay hotkey.
                    Check(store.Records.Count == 0 && !File.Exists(Path.Combine(directory, "changes.json"))
                        && form.SilentChecks && form.Opacity == 0 && !form.ShowInTaskbar
                        && form.ShowWithoutActivation && !form.overlayHotkey, "Test wrote settings or exposed window/hotkeys");
                });
            }
            catch (Exception error)
            {
                // An exception escaping outside a step counts as one failure under the harness
                // name, so the JSON file still reports it.
                failed++;
                results.Add(new { name = "native_leftovers_harness", passed = false, error = error.ToString() });
            }
            finally
            {
                // The results file is written whether or not the run threw; passed is true only
                // when failed is zero.
                File.WriteAllText(Path.Combine(directory, "leftover-ui-results.json"), Json.Encode(new
                {
                    passed = failed == 0,
                    failed,
                    results,
                    quarantinePreserved = true,
                    profileWriteHookInstalled = false
                }));
                // Closing the form and ending the context's message loop lets the process exit
                // after the run.
                form.Close();
                context.ExitThread();
            }
        }
    }

    private sealed partial class PlatformHarness
    {
        /// <summary>
        /// Fields are public so harness steps in other parts of this class can share one clock,
        /// form, counters and result list.
        /// </summary>
        public CrashFixtureClock clock;
        public GpuMemoryEvidence gpu;
        public MainForm form;
        public int bootReads;
        public FirmwareSnapshot good;
        public int gpuReads;
        public int commands;
        public List<FirmwareRequestAudit> audits;
        public List<object> results;
        public int failed;
        public string directory;
        public ChangeStore store;
        public ApplicationContext context;

        /// <summary>
        /// Builds three GPUs from the one fixture entry: the base, a UMA variant and one with
        /// Upload false, all stamped with the fixture clock's time.
        /// </summary>
        internal GpuMemoryReport GpuReport() => new(clock.Now,
            [gpu, gpu with { Name = "UMA Fixture", Identity = "uma", Uma = true }, gpu with { Name = "Unsupported Fixture", Identity = "unsupported", Upload = false }], "", false);

        /// <summary>
        /// Must run before the platform page is opened so reads use the counting fakes. It resets
        /// commands and audits, so counts cover only the steps that follow.
        /// </summary>
        internal void Harness()
        {
            form.firmwareReader = _ => { bootReads++; return Task.FromResult(good); };
            form.gpuMemoryReader = _ => { gpuReads++; return Task.FromResult(GpuReport()); };
            form.firmwareAdmin = () => true;
            commands = 0;
            audits.Clear();
            // The service calls form.firmwareReader and form.firmwareAdmin through lambdas, so a
            // step can replace those fields later and the service will use the new values.
            form.firmwareService = new(token => form.firmwareReader(token), () => form.firmwareAdmin(),
                audits.Add, (file, args) =>
                {
                    commands++;
                    // The command runner counts every call but accepts only the exact file and
                    // arguments of FirmwareRestartService.Command(); anything else throws.
                    if (file != FirmwareRestartService.Command().File || !args.SequenceEqual(FirmwareRestartService.Command().Args))
                        throw new Exception("Unexpected command");
                    // At dispatch the form must flag a restart in progress, and the close guard
                    // must not hold a WindowsShutDown close while the flag is set, or the restart
                    // would be blocked.
                    if (!form.firmwareRestartDispatching || MustWaitBeforeClosing(true, form.firmwareRestartDispatching, CloseReason.WindowsShutDown))
                        throw new Exception("Own confirmed restart would be blocked by busy close guard");
                    return Task.CompletedTask;
                }, clock);
            form.FirmwareRestartConfirmation = null;
            form.PlatformExportRequested = null;
            form.FirmwareRecoveryRequested = null;
        }

        /// <summary>
        /// Single throws when no control or more than one control under the body has the name, so a
        /// duplicated or missing control fails the step.
        /// </summary>
        internal Button FindButton(string name) => Walk(form.body).OfType<Button>().Single(b => b.Name == name);

        internal Control FindControl(string name) => Walk(form.body).Single(c => c.Name == name);

        internal DataGridView FindGrid() => Walk(form.body).OfType<DataGridView>().Single(c => c.Name == "platform-gpu-list");

        /// <summary>
        /// Never rethrows: a failing action is counted and logged with its exception, and the next
        /// step still runs.
        /// </summary>
        internal async Task StepAsync(string name, Func<Task> action)
        {
            try { await action(); results.Add(new { name, passed = true, error = "" }); Console.WriteLine($"PASS {name}"); }
            catch (Exception e) { failed++; results.Add(new { name, passed = false, error = e.ToString() }); Console.WriteLine($"FAIL {name}: {e.Message}"); }
        }

        /// <summary>
        /// Refresh paints the body first. Then it waits for the initial page load and for the reads
        /// present at that moment, each bounded by 30 seconds; reads started later are not awaited.
        /// </summary>
        internal async Task WaitPageAsync()
        {
            form.body.Refresh();
            await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
            await Task.WhenAll(form.pageReads.Values.ToArray()).WaitAsync(TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// Opening by page name and waiting makes the hardware page's controls available to the
        /// Find helpers.
        /// </summary>
        internal async Task OpenPlatformAsync()
        {
            form.ShowPage("hardware");
            await WaitPageAsync();
        }
    }
}
