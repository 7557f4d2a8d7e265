/*
 * Drives the installed-apps page of the main form through a fixed sequence of scripted UI checks,
 * using fixture sources and fixture launchers in place of registry reads and uninstaller starts.
 * Run executes each named check in order. Most checks install a fresh fixture, often replace the
 * form's uninstall service, open the page and scan, then assert control states through must with a
 * failure message. All checks share the form, the output directory, the failure counter and the
 * results list, and the finally block writes a JSON summary, closes the form and ends the message
 * loop. CatalogFixture answers scope reads per hive and can deny the machine hive.
 */
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;

namespace OptiControl
{
    public sealed partial class MainForm : Form
    {
        private sealed partial class AppCatalogChecks
        {
            /// <summary>
            /// The (object, EventArgs) signature lets this be attached as an event handler. Because
            /// it is async void, nothing awaits it, so failures are caught here and the finally
            /// block is where results are persisted and the run is shut down.
            /// </summary>
            internal async void Run(
                object sender,
                EventArgs e)
            {
                try
                {
                    await settle();
                    // Opening the page alone must not scan or enable any action. Only an explicit
                    // scan fills the rows, and even then nothing is preselected, so uninstall
                    // stays disabled.
                    const string unavailable =
                        "native_apps_catalog_is_on_demand_and_has_no_automatic_selection";
                    await check(
                        unavailable,
                        async () =>
                        {
                            AppFixtureSource
                                source = sourceFixture(false);
                            fixture(source);
                            await openApps();
                            // ScopeCalls of zero proves that opening the page read nothing, while
                            // filter, uninstall and stop are all still disabled.
                            must(
                                source.ScopeCalls == 0 &&
                                !control(
                                    "apps-filter").Enabled &&
                                !button(
                                    "apps-uninstall").Enabled &&
                                !button("apps-stop").Enabled,
                                    "Page scanned or offered uninstall automatically");
                            await scan();
                            // The check expects four scope reads on a 64-bit OS and two otherwise.
                            // The status counts 4 entries while the grid shows 3 rows, which
                            // matches the 4 rows the visibility check sees once protected entries
                            // are shown.
                            must(source.ScopeCalls ==
                                (Environment.Is64BitOperatingSystem ? 4 : 2) &&
                                rows().Rows.Count == 3 &&
                                rows().SelectedRows.Count == 0 &&
                                !button(
                                    "apps-uninstall").Enabled &&
                                control(
                                    "apps-status")
                                    .Text.Contains(
                                        "Pozycje: 4"),
                                "Catalog/source count or explicit selection broken");
                        });

                    // With sourceFixture(true) the machine scope fails with "fixture machine
                    // denied", the message CatalogFixture throws when partialRead is set. The rows
                    // that were read must still appear, the failure must be listed in the sources
                    // label, and the form must end neither busy nor disabled.
                    const string sourceFailure =
                        "native_apps_catalog_partial_sources_remain_visible_and_do_not_block_navigation";
                    await check(sourceFailure, async () =>
                    {
                        fixture(sourceFixture(true));
                        await openApps();
                        await scan();
                        // Two rows are expected: the user-hive entries that are not protected. The
                        // denied hive contributes nothing but must still be reported together with
                        // the read-failure text.
                        must(rows().Rows.Count == 2 &&
                            control("apps-sources")
                                .Text.Contains("fixture machine denied") &&
                            control("apps-sources")
                                .Text.Contains("Nie udało się odczytać") &&
                            !form.busy && form.body.Enabled,
                            "Partial catalog lost available apps or hid source failures");
                    });

                    // Changing the text filter or the protected switch must drop any earlier
                    // selection, so the uninstall button cannot act on a row that is no longer
                    // shown.
                    const string visibility =
                        "native_apps_local_filter_and_protected_switch_clear_previous_selection";
                    await check(
                        visibility,
                        async () =>
                        {
                            AppFixtureSource
                                source = sourceFixture(false);
                            fixture(source);
                            await openApps();
                            await scan();
                            // Selecting the regular Fixture row is the baseline: uninstall must be
                            // enabled for it before any filtering.
                            visibleRow("Fixture");
                            must(
                                button(
                                    "apps-uninstall").Enabled,
                                    "Regular app unavailable");
                            // This is the scope-read count before filtering. An equal count
                            // afterwards proves the filter works over the loaded catalog without
                            // new reads.
                            int
                                reads =
                                    source.ScopeCalls;
                            ((TextBox)control(
                                "apps-filter")).Text =
                                    "TOOLS VENDOR";
                            // The upper-case "TOOLS VENDOR" must leave exactly one row, the entry
                            // published as "Tools vendor", so matching ignores case. The earlier
                            // Fixture selection must be gone with uninstall disabled.
                            must(
                                rows().Rows.Count == 1 &&
                                source.ScopeCalls ==
                                    reads &&
                                !button(
                                    "apps-uninstall").Enabled &&
                                rows().SelectedRows.Count == 0,
                                    "Filter queried registry or retained stale selection");
                            ((TextBox)control(
                                "apps-filter")).Text =
                                    "";
                            ((CheckBox)control(
                                "apps-protected"))
                                    .Checked = true;
                            // With protected entries shown, the grid holds four rows. Selecting
                            // the system component must label it as a component in the details and
                            // keep uninstall disabled.
                            visibleRow(
                                "Component");
                            must(
                                rows().Rows.Count ==
                                    4 &&
                                !button(
                                    "apps-uninstall").Enabled &&
                                control(
                                    "apps-detail")
                                    .Text.Contains(
                                        "składnik"),
                                "Protected rows were removable or mislabeled");
                            ((CheckBox)control(
                                "apps-protected"))
                                    .Checked =
                                        false;
                            // Turning the switch off hides the selected component again. Three
                            // rows with no selection left means nothing hidden stays actionable.
                            must(
                                rows().Rows.Count ==
                                    3 &&
                                rows().SelectedRows.Count ==
                                    0 &&
                                !button(
                                    "apps-uninstall").Enabled,
                                "Hidden selected component remained actionable");
                        });

                    // The detail panel must contain the exact command preview from review's plan,
                    // the publisher size estimate and the Uninstall registry key path. A rundll32
                    // registration must be refused, and the Windows settings button must go
                    // through AppSettingsRequested.
                    const string details =
                        "native_apps_details_preview_exact_registration_and_windows_fallback";
                    await check(details, async () =>
                    {
                        fixture(sourceFixture(false));
                        await openApps();
                        await scan();
                        visibleRow("Fixture");
                        must(control("apps-detail")
                                .Text.Contains(
                                    review(fixtureApp()).Plan.Preview) &&
                            control("apps-detail").Text.Contains(
                                "Rozmiar szacunkowy producenta") &&
                            control("apps-detail").Text.Contains(
                                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
                            "Details did not expose exact planned command/source");
                        // Tool's registered command is rundll32.exe under System32. The page must
                        // treat that as an unsupported intermediary, disabling uninstall and
                        // naming it in the details.
                        visibleRow("Tool");
                        must(!button("apps-uninstall").Enabled &&
                            control("apps-detail")
                                .Text.Contains("pośrednika"),
                            "Unsupported system intermediary launched");
                        // The injected callback increments this counter. Interlocked keeps the
                        // count exact whichever thread raises it.
                        int opened = 0;
                        form.AppSettingsRequested =
                            () => Interlocked.Increment(ref opened);
                        button("apps-windows").PerformClick();
                        must(opened == 1,
                            "Windows fallback not routed");
                        // The callback is cleared so later checks do not count into this check's
                        // closure.
                        form.AppSettingsRequested = null;
                    });

                    // A declined confirmation must not launch, must not re-read the registration
                    // and must write no audit entry. Uninstall must remain available for another
                    // try.
                    const string declined =
                        "native_apps_declined_confirmation_never_launches_or_journals";
                    await check(
                        declined,
                        async () =>
                        {
                            AppFixtureSource
                                source = sourceFixture(false);
                            fixture(source);
                            AppFixtureLauncher
                                launcher =
                                new AppFixtureLauncher();
                            // This is the audit sink handed to the service. Entries arrive in the
                            // order the service reports them, which later checks compare as a
                            // state sequence.
                            List<UninstallAudit> log =
                                [];
                            int prompts = 0;
                            // The form keeps one uninstall service. The old one is disposed before
                            // a replacement is built around this check's launcher, review function
                            // and audit list.
                            form.appUninstallService?.Dispose();
                            form.appUninstallService =
                                new AppUninstallService(
                                    directory,
                                    form.appCatalog!,
                                    launcher,
                                    review,
                                    log.Add,
                                    null);
                            // The hook counts prompts and verifies it receives the selected
                            // Fixture app's identity together with the plan that review produces
                            // for that app.
                            form.UninstallConfirmation =
                                (app, plan) =>
                                {
                                    Interlocked.Increment(
                                        ref prompts);
                                    must(
                                        app.Identity ==
                                        fixtureApp().Identity &&
                                        plan == review(
                                            fixtureApp())
                                            .Plan,
                                        "Prompt selected wrong identity");
                                    // Returning false declines the uninstall, so the service must
                                    // stop before re-reading the registration; ReadCalls staying
                                    // at 0 proves this.
                                    return false;
                                };
                            await openApps();
                            await scan();
                            visibleRow("Fixture");
                            button(
                                "apps-uninstall")
                                    .PerformClick();
                            // drain is awaited after each click that starts uninstall work, so the
                            // assertions see the finished outcome.
                            await drain();
                            // The status must report the cancellation, and uninstall must stay
                            // enabled, because declining leaves the selected snapshot unchanged.
                            must(
                                prompts == 1 &&
                                launcher.Starts == 0 &&
                                source.ReadCalls == 0 &&
                                log.Count == 0 &&
                                control(
                                    "apps-status")
                                    .Text.Contains(
                                        "Anulowano") &&
                                button(
                                    "apps-uninstall")
                                    .Enabled,
                                "Decline changed state or launched");
                        });

                    // An accepted confirmation must cause exactly one registry re-read and one
                    // launch, audited as Prepared then Started. The page must then demand a
                    // refresh, because a started uninstaller does not prove removal.
                    const string accepted =
                        "native_apps_accepted_fake_launch_requires_refresh_and_never_claims_removed";
                    await check(accepted, async () =>
                    {
                        AppFixtureSource source = sourceFixture(false);
                        fixture(source);
                        AppFixtureLauncher launcher =
                            new();
                        List<UninstallAudit> log = [];
                        // Thread ids are captured to check where each step runs: the re-read must
                        // leave the UI thread and the launch must run on it.
                        int uiThread =
                            Environment
                                .CurrentManagedThreadId;
                        int readThread = uiThread;
                        int launchThread = -1;
                        source.OnRead = _ =>
                        {
                            readThread =
                                Environment
                                    .CurrentManagedThreadId;
                            return fixtureApp()
                                .Registration;
                        };
                        launcher.OnStart = _ =>
                        {
                            launchThread =
                                Environment
                                    .CurrentManagedThreadId;
                            // Returning null from OnStart stands for a launch that did not fail.
                            return null;
                        };
                        form.appUninstallService?.Dispose();
                        form.appUninstallService =
                            new(
                                directory,
                                form.appCatalog!,
                                launcher,
                                review,
                                log.Add,
                                null);
                        // Accepting automatically lets the click go straight through re-read and
                        // launch.
                        form.UninstallConfirmation =
                            (_, _) => true;
                        await openApps();
                        await scan();
                        visibleRow("Fixture");
                        button(
                            "apps-uninstall")
                                .PerformClick();
                        await drain();
                        must(launcher.Starts ==
                            1 &&
                            source.ReadCalls ==
                            1 &&
                            log
                                .Select(value =>
                                    value.State)
                                .SequenceEqual(
                                [
                                    "Prepared",
                                    "Started"
                                ]) &&
                            log.All(value =>
                                value.App ==
                                fixtureApp().Identity),
                            "Wrong command, audit or identity");
                        // readThread differs from the UI thread only if the registry re-read ran
                        // elsewhere. launchThread must equal the UI thread, keeping the shell
                        // launch on the STA UI thread.
                        must(readThread !=
                                uiThread &&
                            launchThread ==
                                uiThread,
                            "Registry preparation blocked UI or shell launch lost STA context");
                        // After a start, the status must say the start alone does not confirm
                        // removal. Uninstall, the grid and the filter are locked, leaving only a
                        // new read enabled.
                        must(control(
                                "apps-status")
                                .Text.Contains(
                                    "Sam start nie potwierdza usunięcia") &&
                            !button(
                                "apps-uninstall")
                                .Enabled &&
                            !rows()
                                .Enabled &&
                            !control(
                                "apps-filter")
                                .Enabled &&
                            button(
                                "apps-read")
                                .Enabled,
                            "Start claimed removal or allowed stale repeat");
                        // A second click on the now-disabled button must not start anything;
                        // Starts staying at 1 proves this.
                        button(
                            "apps-uninstall")
                                .PerformClick();
                        must(launcher.Starts ==
                            1,
                            "Stale button repeated uninstall");
                    });

                    // The fresh registry read returns the same registration with Version "2", so
                    // it no longer matches the scanned snapshot. After confirmation the service
                    // must refuse, launch nothing and write no audit.
                    const string changedRegistration =
                        "native_apps_changed_registration_is_rejected_after_confirmation";
                    await check(
                        changedRegistration,
                        async () =>
                        {
                            AppFixtureSource
                                source =
                                sourceFixture(
                                    false);
                            source.OnRead =
                                _ => fixtureApp()
                                    .Registration with
                                {
                                    Version = "2"
                                };
                            fixture(source);
                            AppFixtureLauncher
                                launcher =
                                new AppFixtureLauncher();
                            // Audit writes are only counted here, so writes == 0 proves nothing
                            // was journaled, not even a Prepared entry.
                            int writes = 0;
                            form.appUninstallService?.Dispose();
                            form.appUninstallService =
                                new AppUninstallService(
                                    directory,
                                    form.appCatalog!,
                                    launcher,
                                    review,
                                    _ =>
                                        Interlocked.Increment(
                                            ref writes),
                                    null);
                            form.UninstallConfirmation =
                                (_, _) => true;
                            await openApps();
                            await scan();
                            visibleRow("Fixture");
                            button(
                                "apps-uninstall")
                                    .PerformClick();
                            await drain();
                            // The status must say the registration changed, and uninstall must
                            // stay disabled with only a new read on offer, so no retry can reuse
                            // the outdated snapshot.
                            must(
                                launcher.Starts ==
                                    0 &&
                                writes == 0 &&
                                control(
                                    "apps-status")
                                    .Text.Contains(
                                        "zmieniła się") &&
                                !button(
                                    "apps-uninstall")
                                    .Enabled &&
                                button(
                                    "apps-read")
                                    .Enabled,
                                "Changed registration launched or offered blind retry");
                        });

                    // When the launcher throws, the error text must reach the status, the last
                    // audit state must be Failed, and uninstall must stay disabled until a rescan.
                    // After rescanning with a working launcher, the retry must succeed.
                    const string launchFailure =
                        "native_apps_start_failure_is_visible_and_retry_requires_new_snapshot";
                    await check(
                        launchFailure,
                        async () =>
                        {
                            fixture(sourceFixture(
                                false));
                            // OnStart throws IOException, so the launch fails inside the service
                            // after the registration re-read.
                            AppFixtureLauncher
                                launcher =
                                new()
                                {
                                    OnStart = _ =>
                                        throw new IOException(
                                            "fixture launch denied")
                                };
                            List<UninstallAudit> log =
                                [];
                            form.appUninstallService?.Dispose();
                            form.appUninstallService =
                                new AppUninstallService(
                                    directory,
                                    form.appCatalog!,
                                    launcher,
                                    review,
                                    log.Add,
                                    null);
                            form.UninstallConfirmation =
                                (_, _) => true;
                            await openApps();
                            await scan();
                            visibleRow("Fixture");
                            button(
                                "apps-uninstall")
                                    .PerformClick();
                            await drain();
                            must(control(
                                    "apps-status")
                                    .Text.Contains(
                                        "fixture launch denied") &&
                                log.Last().State ==
                                    "Failed" &&
                                !button(
                                    "apps-uninstall")
                                    .Enabled,
                                "Failed launch was reported successful or allowed stale retry");
                            // The launcher now succeeds, but a rescan and a fresh selection are
                            // still needed before uninstall works again.
                            launcher.OnStart =
                                _ => null;
                            await scan();
                            visibleRow("Fixture");
                            button(
                                "apps-uninstall")
                                    .PerformClick();
                            await drain();
                            // Starts is 2 because the failed attempt also called the launcher. The
                            // newest audit state must be Started, and the status must report the
                            // launch.
                            must(
                                launcher.Starts ==
                                    2 &&
                                log.Last().State ==
                                    "Started" &&
                                control(
                                    "apps-status")
                                    .Text.Contains(
                                        "Uruchomiono deinstalator"),
                                "Refreshed retry failed");
                        });

                    // The confirmation hook itself sets the filter to "Machine vendor", which
                    // replaces the selected Fixture row with the Machine row. Even though the hook
                    // returns true, nothing may launch.
                    const string replacedSelection =
                        "native_apps_confirmation_cannot_launch_a_selection_replaced_by_filter";
                    await check(
                        replacedSelection,
                        async () =>
                        {
                            fixture(sourceFixture(
                                false));
                            AppFixtureLauncher
                                launcher =
                                new();
                            form.appUninstallService?.Dispose();
                            form.appUninstallService =
                                new AppUninstallService(
                                    directory,
                                    form.appCatalog!,
                                    launcher,
                                    review,
                                    _ => { },
                                    null);
                            await openApps();
                            await scan();
                            visibleRow("Fixture");
                            // The hook is assigned after scanning and selecting, so the filter
                            // change happens only while the confirmation is open.
                            form.UninstallConfirmation =
                                (_, _) =>
                                {
                                    ((TextBox)control(
                                        "apps-filter"))
                                            .Text =
                                                "Machine vendor";
                                    return true;
                                };
                            button(
                                "apps-uninstall")
                                    .PerformClick();
                            await drain();
                            // Starts staying at 0 and uninstall ending disabled show that the
                            // service checked the selection again after the prompt returned.
                            must(
                                launcher.Starts ==
                                    0 &&
                                !button(
                                    "apps-uninstall")
                                    .Enabled,
                                "Confirmation launched a replaced selection");
                        });

                    // A scope read blocks until it is cancelled. The check presses read twice and
                    // then stop; it expects one scope read, no published rows and controls
                    // released.
                    const string cancellation =
                        "native_apps_cancel_releases_controls_and_prevents_duplicate_or_later_sources";
                    await check(
                        cancellation,
                        async () =>
                        {
                            // RunContinuationsAsynchronously keeps the awaiting check from
                            // resuming inline on the thread that is inside OnScope.
                            TaskCompletionSource<bool>
                                entered =
                                new(
                                    TaskCreationOptions
                                        .RunContinuationsAsynchronously);
                            AppFixtureSource
                                source =
                                new()
                                {
                                    OnScope =
                                        (hive,
                                         view,
                                         token) =>
                                        {
                                            entered
                                                .TrySetResult(
                                                    true);
                                            // This waits on the token's handle for up to five
                                            // seconds. A timeout throws, so a stop that never
                                            // cancels fails the check instead of hanging it.
                                            if (!token
                                                    .WaitHandle
                                                    .WaitOne(
                                                        TimeSpan
                                                            .FromSeconds(
                                                                5)))
                                                throw new TimeoutException(
                                                    "fixture cancel");
                                            // Once the handle is signalled the token is cancelled,
                                            // so this throws OperationCanceledException and the
                                            // empty part below is never returned.
                                            token
                                                .ThrowIfCancellationRequested();
                                            return new AppCatalogPart(
                                                hive,
                                                view,
                                                AppReadState
                                                    .Read,
                                                [],
                                                "",
                                                false);
                                        }
                                };
                            fixture(source);
                            await openApps();
                            button(
                                "apps-read")
                                    .PerformClick();
                            // This waits, for at most five seconds, until the background read is
                            // inside OnScope, so the following clicks land mid-read.
                            await entered.Task.WaitAsync(
                                TimeSpan.FromSeconds(5));
                            // Read is pressed again while the first scan is blocked. ScopeCalls ==
                            // 1 afterwards shows that no duplicate scan started and that no later
                            // scope was read after stop.
                            button(
                                "apps-read")
                                    .PerformClick();
                            button("apps-stop")
                                .PerformClick();
                            await settle();
                            // After stop the check expects one scope read, an empty grid,
                            // uninstall and stop disabled, read enabled, and a status reporting
                            // the interruption.
                            must(
                                source.ScopeCalls == 1 &&
                                rows().Rows.Count == 0 &&
                                !button(
                                    "apps-uninstall")
                                    .Enabled &&
                                !button(
                                    "apps-stop")
                                    .Enabled &&
                                button(
                                    "apps-read")
                                    .Enabled &&
                                control(
                                    "apps-status")
                                    .Text.Contains(
                                        "Przerwano"),
                                "Cancellation published stale rows, duplicated scan or froze controls");
                        });

                    // While release holds a scope read open, the message loop must keep running
                    // and navigation to the dashboard must succeed. The late result must neither
                    // touch the new page nor trigger further scope reads.
                    const string navigation =
                        "native_apps_navigation_discards_late_results_without_blocking_message_loop";
                    await check(
                        navigation,
                        async () =>
                        {
                            using ManualResetEventSlim release =
                                new();
                            TaskCompletionSource<bool>
                                entered =
                                new(
                                    TaskCreationOptions
                                        .RunContinuationsAsynchronously);
                            AppFixtureSource
                                source =
                                new()
                                {
                                    OnScope =
                                    (hive,
                                     version,
                                     _) =>
                                    {
                                        entered
                                            .TrySetResult(
                                                true);
                                        // This blocks the reading thread for up to ten seconds
                                        // until release is set; the finally block below always
                                        // sets it.
                                        if (!release
                                                .Wait(
                                                    TimeSpan
                                                        .FromSeconds(
                                                            10)))
                                            throw new TimeoutException(
                                                "fixture release");
                                        return new AppCatalogPart(
                                            hive,
                                            version,
                                            AppReadState
                                                .Read,
                                            [
                                                AppFixtureSource.App(
                                                    "Fixture",
                                                    hive,
                                                    version)
                                            ],
                                            "",
                                            false);
                                    }
                                };
                            fixture(source);
                            await openApps();
                            Button original =
                                button(
                                    "apps-read");
                            original.PerformClick();
                            await entered.Task.WaitAsync(
                                TimeSpan.FromSeconds(5));
                            // This snapshots the form's pending page reads while the scope is
                            // blocked, so work can only complete after release.
                            Task work =
                                Task.WhenAll(
                                    form.pageReads.Values.ToArray());
                            try
                            {
                                TaskCompletionSource<bool>
                                    tick = new(
                                        TaskCreationOptions
                                            .RunContinuationsAsynchronously);
                                // BeginInvoke posts to the UI message loop. The callback records
                                // whether work was still pending when it ran, so a true result
                                // proves the loop dispatched messages during the read.
                                form.BeginInvoke(() =>
                                    tick.TrySetResult(
                                        !work.IsCompleted));
                                must(
                                    await tick.Task
                                        .WaitAsync(
                                            TimeSpan
                                                .FromSeconds(
                                                    2)),
                                    "Catalog blocked message loop");
                                // Clicking the navigation button tagged "dashboard" switches pages
                                // while the catalog read is still blocked.
                                form.navigation
                                    .Single(value =>
                                        (string?)value.Tag ==
                                        "dashboard")
                                    .PerformClick();
                                // The dashboard load must finish within thirty seconds. The apps
                                // page's read button must then be disposed along with the old
                                // page.
                                await form.initialPageLoad
                                    .WaitAsync(
                                        TimeSpan
                                            .FromSeconds(
                                                30));
                                must(original
                                        .IsDisposed &&
                                    form.page ==
                                        "dashboard",
                                    "Read blocked navigation");
                            }
                            finally
                            {
                                // Setting release in finally unblocks the scope thread even when
                                // an assertion above failed. Waiting on work lets the read finish
                                // before the next check starts.
                                release.Set();
                                await work.WaitAsync(
                                    TimeSpan.FromSeconds(5));
                            }
                            // Once the late read completes, the body must contain no apps-status
                            // control, the page must still be dashboard, and no further scope may
                            // have been read.
                            must(
                                source.ScopeCalls == 1 &&
                                !Walk(form.body).Any(value =>
                                    value.Name ==
                                        "apps-status") &&
                                form.page ==
                                    "dashboard",
                                "Late catalog overwrote another page or continued sources");
                        });

                    // A catalog whose scopes all fail must show the error and still allow a
                    // refresh. A source with no entries must instead count as successfully read,
                    // with zero unavailable sources.
                    const string sourceOutcomes =
                        "native_apps_empty_and_unavailable_sources_remain_distinct_and_can_refresh";
                    await check(
                        sourceOutcomes,
                        async () =>
                        {
                            // Every scope throws IOException, so no part of the catalog is read.
                            fixture(
                                new AppFixtureSource
                                {
                                    OnScope =
                                        (_,
                                         _,
                                         _) =>
                                            throw new IOException(
                                                "fixture read denied")
                                });
                            await openApps();
                            await scan();
                            must(
                                rows().Rows.Count ==
                                    0 &&
                                control(
                                    "apps-sources")
                                    .Text.Contains(
                                        "fixture read denied") &&
                                !button(
                                    "apps-uninstall")
                                    .Enabled &&
                                button(
                                    "apps-read")
                                    .Enabled,
                                "Unavailable catalog looked healthy or blocked refresh");
                            // A plain AppFixtureSource replaces the failing one. The expectations
                            // below (zero rows, zero unavailable sources, a read state in the
                            // sources label) mark an empty catalog as known rather than unknown.
                            fixture(new AppFixtureSource());
                            await scan();
                            must(
                                rows().Rows.Count ==
                                    0 &&
                                control(
                                    "apps-status")
                                    .Text.Contains(
                                        "źródła niedostępne: 0") &&
                                control(
                                    "apps-sources")
                                    .Text.Contains(
                                        "Odczytano"),
                                "Empty known catalog conflated with unknown");
                        });

                    // At widths of 1000, 1380 and 1800 pixels, the apps view must fill the body
                    // and no visible control may extend past its parent's padded client area.
                    // Afterwards, settings must be untouched and the window still hidden.
                    const string layout =
                        "native_apps_catalog_fits_three_widths_and_never_starts_real_uninstaller";
                    await check(layout, async () =>
                    {
                        fixture(sourceFixture(false));
                        form.UninstallConfirmation = null;
                        foreach (int width in
                            new[] { 1000, 1380, 1800 })
                        {
                            form.Width = width;
                            form.Height = 900;
                            await openApps();
                            await scan();
                            // There must be no page error, and the page's root control must
                            // exactly cover the body's client rectangle.
                            must(form.lastPageError == null &&
                                form.body.Controls[0].Bounds ==
                                form.body.ClientRectangle,
                                "Apps view failed to fill content");
                            foreach (Control item in
                                Walk(form.body)
                                    .Where(static item =>
                                        item.Visible))
                            {
                                // Only buttons, labels, flow panels, grids and check boxes are
                                // measured; other visible controls are skipped.
                                if (item is
                                    not (System.Windows.Forms.Button or System.Windows.Forms.Label or
                                    FlowLayoutPanel or
                                    DataGridView or CheckBox))
                                    continue;
                                // A control's right edge may reach the parent's client width minus
                                // its right padding, plus one pixel of slack. For example, a
                                // 1000-pixel parent with padding 16 allows a right edge up to 985.
                                must(
                                    item.Right <=
                                        item.Parent!
                                            .ClientSize.Width -
                                            item.Parent.Padding
                                                .Right + 1,
                                    "Apps control clipped at " +
                                        width + ": " +
                                        item.Name + " " +
                                        item.Text);
                            }
                            // At the middle width, the catalog is scrolled into view within the
                            // body's root flow panel and a screenshot is saved as app-catalog.png.
                            if (width == 1380)
                            {
                                Control target =
                                    control(
                                            "apps-catalog");
                                ((FlowLayoutPanel)
                                    form.body.Controls[0])
                                        .ScrollControlIntoView(
                                            target);
                                using Bitmap image =
                                    new(form.Width, form.Height);
                                // DrawToBitmap renders the whole form into the bitmap, which the
                                // using declaration disposes after saving.
                                form.DrawToBitmap(image,
                                    new Rectangle(
                                        Point.Empty,
                                        image.Size));
                                image.Save(
                                    Path.Combine(
                                        directory,
                                        "app-catalog.png"));
                            }
                        }
                        // The run must leave no records in the store and no changes.json. The form
                        // must still be silent, fully transparent, absent from the taskbar,
                        // non-activating and without the overlay hotkey.
                        must(
                            store.Records.Count == 0 &&
                            !File.Exists(
                                Path.Combine(
                                    directory,
                                    "changes.json")) &&
                            form.SilentChecks &&
                            form.Opacity == 0 &&
                            !form.ShowInTaskbar &&
                            form.ShowWithoutActivation &&
                            !form.overlayHotkey,
                            "Catalog tests wrote settings or exposed test window");
                    });
                }
                catch (Exception error)
                {
                    // An exception that escapes a check call lands here and is recorded as a
                    // failed native_apps_harness result with the full exception text.
                    failed++;
                    results.Add(new
                    {
                        Name = "native_apps_harness",
                        Passed = false,
                        Detail = error.ToString()
                    });
                }
                finally
                {
                    // Passed is true only when failed is zero; the remaining flags are written as
                    // constants next to the results.
                    string json =
                        Json.Encode(new
                        {
                            Passed = failed == 0,
                            Failed = failed,
                            results,
                            NativeTestsOnly = true,
                            ExternalProcessesStarted =
                                false,
                            RealUninstallerStarted =
                                false
                        });
                    string result = Path.Combine(
                        directory,
                        "app-catalog-ui-results.json");
                    // The write sits in finally, so a results file is produced even after an
                    // unexpected error; any existing file at this path is overwritten.
                    File.WriteAllText(result, json);
                    form.Close();
                    // Closing the form and then calling ExitThread ends the application context's
                    // message loop, which finishes the run.
                    context.ExitThread();
                }
            }
        }

        /// <summary>
        /// Provides canned per-hive registry answers for the catalog checks, built from copies of
        /// fixtureApp's registration.
        /// </summary>
        private sealed class CatalogFixture
        {
            /// <summary>
            /// When set, reading the HKLM hive throws; every other hive still returns entries.
            /// </summary>
            public bool partialRead;
            /// <summary>
            /// This back reference supplies fixtureApp's registration for the generated entries, so
            /// it must be assigned before ReadScope is called.
            /// </summary>
            public AppCatalogChecks checks = null!;

            /// <summary>
            /// Returns one catalog part for the given hive and view, or throws for the denied
            /// machine hive.
            /// </summary>
            internal AppCatalogPart ReadScope(
                string hive,
                int view,
                CancellationToken token)
            {
                // HKCU yields three apps: Fixture; Tool, with a rundll32 command under System32
                // and the publisher "Tools vendor"; and Component, flagged as SystemComponent. Any
                // other hive yields a single Machine app from "Machine vendor". Each returned part
                // is marked Read with empty text and false.
                if (!partialRead || hive != "HKLM")
                    return new AppCatalogPart(
                        hive,
                        view,
                        AppReadState.Read,
                        hive == "HKCU"
                            ? new InstalledApp[]
                            {
                                AppFixtureSource.App(
                                    "Fixture",
                                    hive,
                                    view),
                                AppFixtureSource.App(
                                    "Tool",
                                    hive,
                                    view) with
                                {
                                    Registration =
                                        checks.fixtureApp()
                                            .Registration with
                                        {
                                            Name = "Edytor Fixture",
                                            Publisher = "Tools vendor",
                                            Command =
                                                "C:\\Windows\\System32\\rundll32.exe bad"
                                        }
                                },
                                AppFixtureSource.App(
                                    "Component",
                                    hive,
                                    view) with
                                {
                                    Registration =
                                        checks.fixtureApp()
                                            .Registration with
                                        {
                                            Name = "Składnik Fixture",
                                            SystemComponent = true
                                        }
                                }
                            }
                            : new InstalledApp[]
                            {
                                AppFixtureSource.App(
                                    "Machine",
                                    hive,
                                    view) with
                                {
                                    Registration =
                                        checks.fixtureApp()
                                            .Registration with
                                        {
                                            Name = "Program wspólny",
                                            Publisher = "Machine vendor"
                                        }
                                }
                            },
                        "",
                        false);
                // Reached only when partialRead is set and the hive is HKLM. The message is the
                // text the partial-source check looks for in the sources label.
                throw new UnauthorizedAccessException(
                    "fixture machine denied");
            }
        }
    }
}
