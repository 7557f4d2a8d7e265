/*
 * Runs UI checks against MainForm's diagnostic pages without a visible window.
 * DiagnosticsHarness.ecv runs a fixed series of named scenarios one after another. Each scenario
 * swaps form.dashboardDiagnostics or form.securityReader for a fixture delegate, clicks buttons
 * fetched by ecs, reads label text through ect, passes each condition and failure message to bkk,
 * and is handed to ecr under its name. Each scenario lambda is cached in one of the fields eck
 * through ecq and is built only when that field is null. The run ends by writing a JSON summary
 * into directory, closing the form and exiting the context's thread. FpsHarness holds the same
 * kind of shared state and helpers: edy runs and records one named test, edz and eea find
 * controls, and eeb waits for page loading to settle.
 */
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class DiagnosticsHarness
    {
        /// <summary>
        /// The method has an event-handler signature and is async void, so no caller can await it
        /// or see its exceptions. For that reason the whole body sits in try/catch/finally, and the
        /// finally block always writes the results file and shuts the form down.
        /// </summary>
        internal async void ecv(object sender, System.EventArgs e)
        {
            try
            {
                await ecu();
                // One local shared by every scenario block: each block stores its new lambda in
                // both its cache field and this local, then copies it into the scenario's own
                // variable.
                System.Func<System.Threading.Tasks.Task> created;
                string partialScanName = "native_diagnostic_scan_keeps_partial_results_and_retries";
                System.Func<System.Threading.Tasks.Task> partialScan;
                partialScan = eck;
                // The lambda is built only when the cache field is still null. A second run of ecv
                // reuses the stored delegate instead of building a new one.
                if (partialScan == null)
                {
                    eck = created = async Task () =>
                    {
                        // Captured flag that makes the same fixture fail on the first scan and
                        // succeed on the retry. It is flipped to false before the second click.
                        bool incomplete = true;
                        int configurationReads = 0;
                        // The configuration delegate counts each call and throws while incomplete
                        // is true. The other delegates return 99 of 1000 disk units and one
                        // NeedsRecovery record while incomplete, then 200 of 1000 and no records
                        // afterward.
                        form.dashboardDiagnostics = new DashboardDiagnostics(() =>
                        {
                            int n = configurationReads;
                            configurationReads = n + 1;
                            if (incomplete)
                            {
                                throw new System.IO.IOException("fixture config unavailable");
                            }

                            return new HealthSnapshot { Cpu = "fixture CPU", Power = "fixture plan" };
                        }, () => new DiskSpaceReading(incomplete ? 99 : 200, 1000), () => incomplete ? new[] { new ChangeRecord { Status = "NeedsRecovery" } } : System.Array.Empty<ChangeRecord>(), (System.Threading.CancellationToken _) => System.Threading.Tasks.Task.FromResult(bkj(!incomplete)));
                        form.ShowPage("dashboard");
                        await ecu();
                        ecs("dashboard-scan").PerformClick();
                        await ecu();
                        // The configuration read throws, yet the VBS value must still show a
                        // result. A failure in one source must not wipe out independent readings
                        // taken in the same scan.
                        bkk(ect("diagnostic-value-configuration") == "Nie udało się odczytać"
                    && ect("diagnostic-value-vbs") == "Działają"
                    && ect("diagnostic-value-secure-boot") == "Nie udało się odczytać", "Partial scan discarded independent evidence");
                        // Expected partial summary: 4 of 6 values read, 2 items flagged for
                        // checking, and 2 missing reads.
                        bkk(ect("dashboard-scan-status").Contains("4 z 6")
                    && ect("dashboard-scan-status").Contains("Do sprawdzenia: 2")
                    && ect("dashboard-scan-status").Contains("brak odczytu: 2"), "Partial summary hid warnings or missing reads");
                        // Takes an array snapshot of the current value labels so the retry can
                        // later prove that these exact instances were disposed rather than left in
                        // the tree.
                        var oldValues = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Walk(form.body), (System.Windows.Forms.Control c) => c.Name.StartsWith("diagnostic-value-")));
                        incomplete = false;
                        ecs("dashboard-scan").PerformClick();
                        await ecu();
                        // configurationReads is 2 because each of the two clicks reads
                        // configuration once. After the retry, all old labels must be disposed and
                        // exactly 6 fresh value labels must exist.
                        bkk(configurationReads == 2
                    && System.Linq.Enumerable.All(oldValues, c => c.IsDisposed)
                    && System.Linq.Enumerable.Count(Walk(form.body), (System.Windows.Forms.Control c) => c.Name.StartsWith("diagnostic-value-")) == 6, "Retry leaked controls or did not refresh");
                        // After the retry the status must read 6 of 6, the configuration label
                        // must show the fixture CPU text, the scan button must be enabled again
                        // and form.busy must be cleared.
                        bkk(ect("dashboard-scan-status").Contains("6 z 6")
                    && ect("diagnostic-value-configuration") == "fixture CPU"
                    && ecs("dashboard-scan").Enabled && !form.busy, "Retry retained stale errors or disabled the page");
                        return;
                    };
                    partialScan = created;
                }
                await ecr(partialScanName, partialScan);
                string securityCardName = "native_security_card_uses_runtime_evidence_and_recovers_from_error";
                System.Func<System.Threading.Tasks.Task> securityCard;
                securityCard = ecl;
                if (securityCard == null)
                {
                    ecl = created = async Task () =>
                    {
                        int reads = 0;
                        // The reader counts its calls so the test can tell whether the hardware
                        // page started a security read by itself.
                        form.securityReader = (System.Threading.CancellationToken _) =>
                        {
                            int m = reads;
                            reads = m + 1;
                            return System.Threading.Tasks.Task.FromResult(bkj(false));
                        };
                        form.ShowPage("hardware");
                        await ecu();
                        // Just opening the hardware page must not call the reader. reads stays 0
                        // until the button is clicked.
                        bkk(reads == 0, "Hardware page automatically launched security commands");
                        ecs("security-read").PerformClick();
                        await ecu();
                        // bkj(false) yields partial evidence: HVCI reads as working, secure boot
                        // cannot be read, and the status shows 2 of 3.
                        bkk(reads == 1
                    && ect("diagnostic-value-hvci") == "Działa"
                    && ect("diagnostic-value-secure-boot") == "Nie udało się odczytać"
                    && ect("security-status").Contains("2 z 3"), "Security card lost partial runtime evidence");
                        // A throwing reader must clear the earlier partial success. Every value
                        // label shows the read-failure text and the status drops to 0 of 3.
                        form.securityReader = (System.Threading.CancellationToken _) => throw new System.IO.IOException("fixture tool missing");
                        ecs("security-read").PerformClick();
                        await ecu();
                        bkk(ect("security-status").Contains("0 z 3")
                    && System.Linq.Enumerable.All(System.Linq.Enumerable.Where(Walk(form.body), (System.Windows.Forms.Control c) => c.Name.StartsWith("diagnostic-value-")), (System.Windows.Forms.Control c) => c.Text == "Nie udało się odczytać"), "Tool failure left stale successful evidence");
                        // Recovery step: bkj(true) must bring the status to 3 of 3 and leave the
                        // read button enabled.
                        form.securityReader = (System.Threading.CancellationToken _) => System.Threading.Tasks.Task.FromResult(bkj(true));
                        ecs("security-read").PerformClick();
                        await ecu();
                        bkk(ect("security-status").Contains("3 z 3")
                    && ect("diagnostic-value-secure-boot") == "Włączony"
                    && ecs("security-read").Enabled, "Security retry failed");
                        return;
                    };
                    securityCard = created;
                }
                await ecr(securityCardName, securityCard);
                string staleSecurityName = "native_security_read_allows_navigation_and_discards_stale_results";
                System.Func<System.Threading.Tasks.Task> staleSecurity;
                staleSecurity = ecm;
                if (staleSecurity == null)
                {
                    ecm = created = async Task () =>
                    {
                        // RunContinuationsAsynchronously keeps the awaiting code from running
                        // inline inside TrySetResult in the finally block. The read stays pending
                        // until that block runs.
                        var pending = new System.Threading.Tasks.TaskCompletionSource<DiagnosticScanResult>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                        int reads = 0;
                        form.securityReader = (System.Threading.CancellationToken _) =>
                        {
                            int n = reads;
                            reads = n + 1;
                            return pending.Task;
                        };
                        form.ShowPage("hardware");
                        await ecu();
                        var button = ecs("security-read");
                        button.PerformClick();
                        // Snapshots the in-flight page reads right after the click, so the WhenAll
                        // covers the read this click started.
                        var work = System.Threading.Tasks.Task.WhenAll(System.Linq.Enumerable.ToArray(form.pageReads.Values));
                        try
                        {
                            // A second click while the first read is pending must not call the
                            // reader again. The button must be disabled, but form.busy and
                            // body.Enabled must show that the rest of the UI stays usable.
                            button.PerformClick();
                            bkk(reads == 1
                        && !button.Enabled
                        && !work.IsCompleted
                        && !form.busy
                        && form.body.Enabled, "Pending read duplicated or blocked the UI");
                            var input = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                            // Posts a callback through the message loop. It can only complete if
                            // the loop is still pumping while the read is pending, and it reports
                            // that the read is indeed still running. The 2-second WaitAsync turns
                            // a blocked loop into a failure.
                            form.BeginInvoke(new System.Action(() => input.TrySetResult(!work.IsCompleted)));
                            bkk(await input.Task.WaitAsync(System.TimeSpan.FromSeconds(2)), "Pending read blocked the message loop");
                            // Navigating away mid-read must rebuild the page. The old button is
                            // disposed and form.page becomes dashboard even though the read has
                            // not finished.
                            form.ShowPage("dashboard");
                            await form.initialPageLoad.WaitAsync(System.TimeSpan.FromSeconds(30));
                            bkk(button.IsDisposed && form.page == "dashboard", "Pending read blocked navigation");
                        }
                        finally
                        {
                            // Completes the pending read, and waits up to 5 seconds for the
                            // captured work, even when an earlier check failed, so no read is left
                            // hanging for later scenarios.
                            pending.TrySetResult(bkj(true));
                            await work.WaitAsync(System.TimeSpan.FromSeconds(5));
                        }

                        // The late result arrives after navigation and must not add an HVCI label
                        // to the dashboard.
                        bkk(form.page == "dashboard"
                    && !System.Linq.Enumerable.Any(Walk(form.body), (System.Windows.Forms.Control c) => c.Name == "diagnostic-value-hvci"), "Stale security result was published to another page");
                        return;
                    };
                    staleSecurity = created;
                }
                await ecr(staleSecurityName, staleSecurity);
                string cancelledScanName = "native_dashboard_scan_cancels_after_navigation_without_new_results";
                System.Func<System.Threading.Tasks.Task> cancelledScan;
                cancelledScan = ecn;
                if (cancelledScan == null)
                {
                    ecn = created = async Task () =>
                    {
                        var pending = new System.Threading.Tasks.TaskCompletionSource<DiagnosticScanResult>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                        // started is awaited before pageReads is snapshotted, which guarantees the
                        // scan delegate has already run and its read is included in work.
                        var started = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                        int reads = 0;
                        form.dashboardDiagnostics = new DashboardDiagnostics(() => new HealthSnapshot { Cpu = "CPU", Power = "plan" }, () => new DiskSpaceReading(200, 1000), () => System.Array.Empty<ChangeRecord>(), (System.Threading.CancellationToken _) =>
                        {
                            int r = reads;
                            reads = r + 1;
                            started.TrySetResult(true);
                            return pending.Task;
                        });
                        form.ShowPage("dashboard");
                        await ecu();
                        var button = ecs("dashboard-scan");
                        button.PerformClick();
                        await started.Task.WaitAsync(System.TimeSpan.FromSeconds(5));
                        var work = System.Threading.Tasks.Task.WhenAll(System.Linq.Enumerable.ToArray(form.pageReads.Values));
                        try
                        {
                            // A repeat click must not start a second scan. The earlier click's
                            // read is still pending and the count stays at 1.
                            button.PerformClick();
                            bkk(reads == 1 && !button.Enabled && !form.busy && form.body.Enabled, "Dashboard allowed duplicate scan or blocked navigation");
                            // Switching to hardware while the scan is pending. The finally block
                            // then releases the scan, and the check below requires that its result
                            // produce no diagnostic labels on the hardware page.
                            form.ShowPage("hardware");
                            await form.initialPageLoad.WaitAsync(System.TimeSpan.FromSeconds(30));
                        }
                        finally
                        {
                            pending.TrySetResult(bkj(true));
                            await work.WaitAsync(System.TimeSpan.FromSeconds(5));
                        }

                        bkk(button.IsDisposed
                    && form.page == "hardware"
                    && !System.Linq.Enumerable.Any(Walk(form.body), (System.Windows.Forms.Control c) => c.Name.StartsWith("diagnostic-value-")), "Cancelled dashboard scan published stale results");
                        return;
                    };
                    cancelledScan = created;
                }
                await ecr(cancelledScanName, cancelledScan);
                string cancellationName = "native_security_navigation_propagates_cancellation_to_reader";
                System.Func<System.Threading.Tasks.Task> cancellation;
                cancellation = eco;
                if (cancellation == null)
                {
                    eco = created = async Task () =>
                    {
                        var stopped = new System.Threading.Tasks.TaskCompletionSource<bool>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                        // The reader wraps a Task.Delay that waits until its token is cancelled,
                        // so it can only finish through cancellation. The finally block records
                        // whether the token was cancelled.
                        form.securityReader = async (System.Threading.CancellationToken token) =>
                        {
                            try
                            {
                                // An infinite delay (-1) ends only when the token is cancelled,
                                // and it then throws TaskCanceledException. The return line is
                                // therefore never reached in this scenario.
                                await System.Threading.Tasks.Task.Delay(-1, token);
                                return bkj(true);
                            }
                            finally
                            {
                                stopped.TrySetResult(token.IsCancellationRequested);
                            }
                        };
                        form.ShowPage("hardware");
                        await ecu();
                        ecs("security-read").PerformClick();
                        var work = System.Threading.Tasks.Task.WhenAll(System.Linq.Enumerable.ToArray(form.pageReads.Values));
                        form.ShowPage("dashboard");
                        // stopped resolves to token.IsCancellationRequested, so true proves that
                        // the page change cancelled the token passed to the reader.
                        bkk(await stopped.Task.WaitAsync(System.TimeSpan.FromSeconds(5)), "Page change did not cancel the native reader token");
                        await work.WaitAsync(System.TimeSpan.FromSeconds(5));
                        await ecu();
                        // After the cancelled read completes, the form must not stay busy and the
                        // body must accept input again.
                        bkk(!form.busy && form.body.Enabled, "Cancellation left navigation blocked");
                        return;
                    };
                    cancellation = created;
                }
                await ecr(cancellationName, cancellation);
                string widthsName = "native_diagnostic_results_fit_three_window_widths";
                System.Func<System.Threading.Tasks.Task> widths;
                widths = ecp;
                if (widths == null)
                {
                    ecp = created = async Task () =>
                    {
                        form.dashboardDiagnostics = new DashboardDiagnostics(() => new HealthSnapshot { Cpu = "fixture CPU", Power = "fixture plan" }, () => new DiskSpaceReading(200, 1000), () => System.Array.Empty<ChangeRecord>(), (System.Threading.CancellationToken _) => System.Threading.Tasks.Task.FromResult(bkj(true)));
                        form.securityReader = (System.Threading.CancellationToken _) => System.Threading.Tasks.Task.FromResult(bkj(true));
                        // Three widths times two pages gives six layout runs, all at a height of
                        // 900. Both fixtures return full success, so every value label is
                        // populated.
                        foreach (int width in new[] { 1000, 1380, 1800 })
                        {
                            foreach (string page in new[] { "dashboard", "hardware" })
                            {
                                form.Width = width;
                                form.Height = 900;
                                form.ShowPage(page);
                                await ecu();
                                ecs(page == "dashboard" ? "dashboard-scan" : "security-read").PerformClick();
                                await ecu();
                                // The first body child must exactly fill the body's client
                                // rectangle, and the page must have recorded no error.
                                bkk(form.lastPageError == null && form.body.Controls[0].Bounds == form.body.ClientRectangle, "Diagnostic page failed or did not fill content");
                                foreach (System.Windows.Forms.Control control in Walk(form.body))
                                {
                                    if (control.Visible && control is System.Windows.Forms.Button or System.Windows.Forms.Label or System.Windows.Forms.FlowLayoutPanel)
                                    {
                                        // A visible button, label or flow panel may not extend
                                        // past its parent's right padding, with 1 pixel of
                                        // tolerance. For example, with a client width of 1000 and
                                        // right padding of 20, Right must be at most 981.
                                        bkk(control.Right <= control.Parent.ClientSize.Width - control.Parent.Padding.Right + 1, "Clipped diagnostic control at " + width + ": " + control.Name + " " + control.Text);
                                    }
                                }

                                // The value-label count must not depend on width: 6 on the
                                // dashboard and 3 on the hardware page.
                                bkk(System.Linq.Enumerable.Count(Walk(form.body), (System.Windows.Forms.Control c) => c.Name.StartsWith("diagnostic-value-")) == (page == "dashboard" ? 6 : 3), "Result count changed across widths");
                                // Only at 1380 wide is a screenshot taken. The page's button
                                // container is scrolled into view first, then the form is drawn to
                                // a bitmap saved as dashboard-diagnostics.png or
                                // hardware-diagnostics.png in directory.
                                if (width == 1380)
                                {
                                    var output = System.Linq.Enumerable.Single(Walk(form.body), (System.Windows.Forms.Control c) => c.Name == (page == "dashboard" ? "dashboard-scan" : "security-read"));
                                    ((System.Windows.Forms.FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(output.Parent);
                                    using var bitmap = new System.Drawing.Bitmap(form.Width, form.Height);
                                    form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size));
                                    bitmap.Save(System.IO.Path.Combine(directory, page + "-diagnostics.png"));
                                }
                            }
                        }

                        return;
                    };
                    widths = created;
                }
                await ecr(widthsName, widths);
                string silentName = "native_diagnostics_remain_silent_and_preserve_journal";
                System.Func<System.Threading.Tasks.Task> silent;
                silent = ecq;
                if (silent == null)
                {
                    // This scenario is synchronous, so it returns a completed task instead of
                    // using async.
                    ecq = created = () =>
                    {
                        // The form must stay hidden: opacity 0, not in the taskbar, shown without
                        // activation, overlayHotkey off. The read-only scans must have left the
                        // store empty and created no changes.json.
                        bkk(form.SilentChecks
                    && form.Opacity == 0
                    && !form.ShowInTaskbar
                    && form.ShowWithoutActivation
                    && !form.overlayHotkey
                    && store.Records.Count == 0
                    && !System.IO.File.Exists(System.IO.Path.Combine(directory, "changes.json")), "Read-only diagnostics wrote journal or displayed a test window");
                        return System.Threading.Tasks.Task.CompletedTask;
                    };
                    silent = created;
                }
                await ecr(silentName, silent);
                return;
            }
            catch (System.Exception ex)
            {
                // Reached only when an exception escapes outside the ecr calls. It is recorded as
                // one extra failed entry under the harness name.
                int f = failed;
                failed = f + 1;
                results.Add(new ad<string, bool, string>("native_diagnostic_harness", false, ex.ToString()));
                return;
            }
            finally
            {
                // passed is true only when failed is 0. keyboardActivation and
                // divergentBufferedRun are written as fixed values.
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "diagnostic-ui-results.json"), Json.Encode(new { passed = failed == 0, failed, tests = results, keyboardActivation = true, divergentBufferedRun = false }));
                // Closing the form and exiting the context's thread ends the message loop, so the
                // harness run finishes after the file is written.
                form.Close();
                context.ExitThread();
            }
        }
    }

    private sealed partial class FpsHarness
    {
        /// <summary>
        /// results collects one entry per test added by edy, and failed counts the failing ones.
        /// Both are read when the summary is built.
        /// </summary>
        public System.Collections.Generic.List<object> results;
        public int failed;
        public MainForm form;
        public string directory;
        public ChangeStore store;
        public string folder;
        public System.Windows.Forms.ApplicationContext context;
        public System.Func<System.Threading.Tasks.Task> edq;
        public System.Func<System.Threading.Tasks.Task> edr;
        public System.Func<System.Threading.Tasks.Task> eds;
        public System.Func<System.Threading.Tasks.Task> edt;
        public System.Func<System.Threading.Tasks.Task> edu;
        public System.Func<System.Threading.Tasks.Task> edv;
        public System.Func<System.Threading.Tasks.Task> edw;
        public System.Func<System.Threading.Tasks.Task> edx;

        /// <summary>
        /// Runs one named test. A normal return records a pass with an empty message. An exception
        /// is caught, counted in failed, and stored with its full ToString text, so one failing
        /// test does not stop the tests after it.
        /// </summary>
        internal async System.Threading.Tasks.Task edy(string name, System.Func<System.Threading.Tasks.Task> run)
        {
            try
            {
                await run();
                results.Add(new ad<string, bool, string>(name, true, ""));
                System.Console.WriteLine("PASS " + name);
            }
            catch (System.Exception ex)
            {
                int f = failed;
                failed = f + 1;
                results.Add(new ad<string, bool, string>(name, false, ex.ToString()));
                // The console line shows only the exception message, while the results entry keeps
                // the full stack trace.
                System.Console.WriteLine("FAIL " + name + ": " + ex.Message);
            }
        }

        internal System.Windows.Forms.Button edz(string text)
        {
            // Single throws if no button, or more than one button, in the body has this exact
            // text. A duplicated or missing button therefore fails the calling test.
            return System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<System.Windows.Forms.Button>(Walk(form.body)), (System.Windows.Forms.Button b) => b.Text == text);
        }

        internal System.Windows.Forms.CheckedListBox eea(string name)
        {
            // Finds a checked list box by AccessibleName rather than Name. It throws on zero or
            // several matches, just as edz does.
            return System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<System.Windows.Forms.CheckedListBox>(Walk(form.body)), (System.Windows.Forms.CheckedListBox c) => c.AccessibleName == name);
        }

        internal async System.Threading.Tasks.Task eeb()
        {
            // initialPageLoad is awaited both before and after body.Refresh, so a load that starts
            // during the refresh is also waited for.
            await form.initialPageLoad.WaitAsync(System.TimeSpan.FromSeconds(30));
            form.body.Refresh();
            await form.initialPageLoad.WaitAsync(System.TimeSpan.FromSeconds(30));
            // Then waits for every outstanding page read. WaitAsync throws TimeoutException if
            // they do not finish within 30 seconds, which fails the calling test.
            await System.Threading.Tasks.Task.WhenAll(System.Linq.Enumerable.ToArray(form.pageReads.Values)).WaitAsync(System.TimeSpan.FromSeconds(30));
        }
    }
}
