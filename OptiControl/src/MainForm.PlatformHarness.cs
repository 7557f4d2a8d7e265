/*
 * Drives MainForm's hardware page, covering boot firmware and GPU memory, by clicking its controls
 * and swapping its hooks for fixtures. The async handler ehk runs a fixed sequence of named
 * scenarios. Whatever the outcome, it then writes platform-ui-results.json, closes the form and
 * exits the thread's message loop. Each scenario starts with egu, replaces hooks such as
 * firmwareReader, FirmwareRestartConfirmation or PlatformExportRequested, and checks control state
 * through bkn. PendingReadProbe and MessageLoopProbe hold the shared state of the stale-read
 * scenario. PageLoadProbe carries counters, lists and a read fixture for page-load scenarios, and
 * that fixture can block or fail on demand.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm
{
    private sealed partial class PlatformHarness
    {
        /// <summary>
        /// Clicks the boot read button and awaits ehe before returning, so the caller's next checks
        /// run only after that await finishes.
        /// </summary>
        internal async Task ehg()
        {
            eha("platform-boot-read").PerformClick();
            await ehe();
        }

        /// <summary>
        /// Same pattern as ehg, but for the GPU memory read button.
        /// </summary>
        internal async Task ehh()
        {
            eha("platform-gpu-read").PerformClick();
            await ehe();
        }

        /// <summary>
        /// Polls form.busy every 5 ms with a 10-second deadline. If the form is still busy when the
        /// deadline passes, the loop exits with busy true and bkn receives false along with the
        /// firmware message.
        /// </summary>
        internal async Task ehi()
        {
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (form.busy && DateTime.UtcNow < until)
            {
                await Task.Delay(5);
            }
            bkn(!form.busy, "Firmware action did not finish");
        }

        /// <summary>
        /// Selects the one grid row whose bound GpuMemoryEvidence has the given identity.
        /// Enumerable.Single throws if no row matches or if several do.
        /// </summary>
        internal void ehj(string identity)
        {
            DataGridView table = ehc();
            // Selection is cleared first so that the target row ends up as the only selected row.
            table.ClearSelection();
            DataGridViewRow row = Enumerable.Single(table.Rows.Cast<DataGridViewRow>(), r => r.DataBoundItem is GpuMemoryEvidence evidence && evidence.Identity == identity);
            // Moving CurrentCell to the row's first cell makes it the grid's current row as well
            // as a selected one.
            table.CurrentCell = row.Cells[0];
            row.Selected = true;
        }

        /// <summary>
        /// Has the async void event-handler shape, so every failure must be handled inside it. Each
        /// scenario delegate is cached in a field through ??=, so a repeated call reuses the same
        /// instance. Scenarios run one after another in the order written.
        /// </summary>
        internal async void ehk(object a, EventArgs b)
        {
            try
            {
                await ehe();
                await ehd("native_platform_reads_are_on_demand_and_nonadmin_cannot_restart", egi ??= async () =>
                {
                    egu();
                    // Reports the user as non-admin for this scenario. The first check then
                    // requires that ehf alone adds no boot or GPU reads and enables neither
                    // restart nor export.
                    form.firmwareAdmin = () => false;
                    var before = bootReads + gpuReads;
                    await ehf();
                    bkn(bootReads + gpuReads == before && !eha("platform-restart").Enabled && !eha("platform-export").Enabled, "Hardware view read or enabled restart automatically");
                    await ehg();
                    bkn(ehb("platform-boot-status").Text.Contains("UEFI", StringComparison.Ordinal) && !eha("platform-restart").Enabled && ehb("platform-boot-detail").Text.Contains("administrator", StringComparison.Ordinal), "Nonadmin action enabled or hidden");
                    // Counts routed recovery requests. The check demands exactly one call and no
                    // dispatched command.
                    int opened = 0;
                    form.FirmwareRecoveryRequested = () => opened++;
                    eha("platform-recovery").PerformClick();
                    bkn(opened == 1 && commands == 0, "Recovery did not route or rebooted");
                    // The hook is cleared so that later scenarios do not increment this scenario's
                    // local counter.
                    form.FirmwareRecoveryRequested = null;
                });
                await ehd("native_platform_sources_remain_independent_and_do_not_infer_disabled_rebar", egj ??= async () =>
                {
                    egu();
                    // Firmware reads now return a fixture that carries an error message. The check
                    // requires that the GPU table still has 3 rows and that the body stays
                    // enabled.
                    form.firmwareReader = _ => Task.FromResult(SelfTests.FirmwareFixture(2, null, "fixture support denied"));
                    await ehf();
                    await ehg();
                    await ehh();
                    bkn(ehb("platform-boot-detail").Text.Contains("fixture support denied", StringComparison.Ordinal) && !eha("platform-restart").Enabled && ehc().Rows.Count == 3 && form.body.Enabled, "Firmware failure lost GPU evidence or enabled action");
                    // The three selections compare the detail text for the main adapter, "uma" and
                    // "unsupported" against the wording expected for each kind of evidence.
                    ehj(gpu.Identity);
                    bkn(ehb("platform-gpu-detail").Text.Contains("nie odczyt bitu PCIe", StringComparison.Ordinal) && ehb("platform-gpu-detail").Text.Contains("Pośrednia", StringComparison.Ordinal), "Positive capability became definite PCIe bit");
                    ehj("uma");
                    bkn(ehb("platform-gpu-detail").Text.Contains("nie dowodzą tutaj", StringComparison.Ordinal), "UMA falsely identified as ReBAR");
                    ehj("unsupported");
                    bkn(ehb("platform-gpu-detail").Text.Contains("nie dowodzą wyłączenia", StringComparison.Ordinal) && ehb("platform-gpu-detail").Text.Contains("nieustalony", StringComparison.Ordinal), "False capability became disabled ReBAR");
                });
                await ehd("native_platform_export_preserves_raw_capabilities_errors_and_times", egk ??= async () =>
                {
                    egu();
                    await ehf();
                    await ehg();
                    await ehh();
                    string file = Path.Combine(directory, "platform-export.json");
                    // RunContinuationsAsynchronously keeps the awaiting test code from running
                    // inline inside TrySetResult in the export delegate. The 5-second WaitAsync
                    // bounds the wait if export never completes.
                    TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    form.PlatformExportRequested = async report =>
                    {
                        await File.WriteAllTextAsync(file, Json.Encode(report));
                        done.TrySetResult(true);
                    };
                    eha("platform-export").PerformClick();
                    await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    using JsonDocument json = JsonDocument.Parse(File.ReadAllText(file));
                    // Requires firmware Mode 2, three adapters, and a raw false Upload on the
                    // adapter at index 2. A separate check requires the AtUtc timestamp.
                    bkn(json.RootElement.GetProperty("Firmware").GetProperty("Evidence").GetProperty("Mode").GetUInt32() == 2 && json.RootElement.GetProperty("GpuMemory").GetProperty("Adapters").GetArrayLength() == 3 && !json.RootElement.GetProperty("GpuMemory").GetProperty("Adapters")[2].GetProperty("Upload").GetBoolean(), "Export omitted raw false/identity or conflated adapters");
                    bkn(json.RootElement.GetProperty("Firmware").TryGetProperty("AtUtc", out _), "Export omitted timestamp");
                    // The export hook now throws IOException. The status must then show the
                    // not-saved text together with the exception message.
                    form.PlatformExportRequested = _ => throw new IOException("fixture export denied");
                    eha("platform-export").PerformClick();
                    // Waits 10 ms after the click, so the status check depends on the failure
                    // being displayed within that delay.
                    await Task.Delay(10);
                    bkn(ehb("platform-gpu-status").Text.Contains("Nie zapisano", StringComparison.Ordinal) && ehb("platform-gpu-status").Text.Contains("fixture export denied", StringComparison.Ordinal), "Export failure claimed saved");
                    form.PlatformExportRequested = null;
                });
                await ehd("native_platform_each_restart_confirmation_can_cancel_without_dispatch", egl ??= async () =>
                {
                    // Declines at stage 1 on the first pass and at stage 2 on the second. The
                    // delegate returns false only when stage equals declined, so the expected
                    // prompt lists are [1] and [1, 2].
                    foreach (int declined in new[] { 1, 2 })
                    {
                        egu();
                        await ehf();
                        await ehg();
                        List<int> prompts = [];
                        form.FirmwareRestartConfirmation = (stage, message) =>
                        {
                            prompts.Add(stage);
                            // Only the stage-2 message is checked, and it must contain the exact
                            // immediate firmware restart arguments.
                            bkn(stage != 2 || message.Contains("/r /fw /t 0", StringComparison.Ordinal), "Final confirmation lacked exact immediate command");
                            return stage != declined;
                        };
                        eha("platform-restart").PerformClick();
                        await ehi();
                        // After a decline there must be no command, no audit entry, the cancelled
                        // status text, and firmwareRestartDispatching back to false.
                        bkn(prompts.SequenceEqual(declined == 1 ? new[] { 1 } : new[] { 1, 2 }) && commands == 0 && audits.Count == 0 && ehb("platform-boot-status").Text.Contains("Anulowano", StringComparison.Ordinal) && !form.firmwareRestartDispatching, "Decline dispatched/journaled or left close exemption");
                    }
                });
                await ehd("native_platform_fake_request_is_audited_once_and_never_claims_entered_uefi", egm ??= async () =>
                {
                    egu();
                    await ehf();
                    await ehg();
                    // Accepts every confirmation, so the restart proceeds to dispatch. The
                    // expected audit sequence is Prepared followed by Requested, with exactly one
                    // command.
                    form.FirmwareRestartConfirmation = (_, _) => true;
                    eha("platform-restart").PerformClick();
                    await ehi();
                    bkn(commands == 1 && audits.Select(a => a.State).SequenceEqual(["Prepared", "Requested"]) && ehb("platform-boot-status").Text.Contains("Brak potwierdzenia rzeczywistego wejścia", StringComparison.Ordinal) && !eha("platform-restart").Enabled && !form.firmwareRestartDispatching, "Request overclaimed real boot, lost audit or retained close exemption");
                    // A second boot read followed by another restart click must leave commands at
                    // 1, which shows the pending request is not retried.
                    await ehg();
                    eha("platform-restart").PerformClick();
                    bkn(commands == 1 && !eha("platform-restart").Enabled, "Repeated read retried pending request");
                });
                await ehd("native_platform_changed_support_and_uncertain_command_remain_actionable_only_after_review", egp ??= async () =>
                {
                    egu();
                    await ehf();
                    await ehg();
                    // The reader is swapped after the initial read, so the restart flow's fresh
                    // read sees different support data. The check expects no command and no audit
                    // entry.
                    form.firmwareReader = _ => Task.FromResult(SelfTests.FirmwareFixture(2, 0, ""));
                    form.FirmwareRestartConfirmation = (_, _) => true;
                    eha("platform-restart").PerformClick();
                    await ehi();
                    bkn(commands == 0 && audits.Count == 0 && ehb("platform-boot-status").Text.Contains("Nie potwierdzono", StringComparison.Ordinal) && !eha("platform-restart").Enabled, "Fresh support loss dispatched");
                    egu();
                    // Installs a service whose command delegate counts the call and then throws
                    // TimeoutException. The reader lambda calls form.firmwareReader at call time
                    // rather than capturing the current delegate. The last audit state must be
                    // Unconfirmed.
                    form.firmwareService = new FirmwareRestartService(egn ??= token => form.firmwareReader!(token), () => true, audits.Add, ego ??= (_, _) => { commands++; throw new TimeoutException("fixture timeout"); }, clock);
                    await ehf();
                    await ehg();
                    form.FirmwareRestartConfirmation = (_, _) => true;
                    eha("platform-restart").PerformClick();
                    await ehi();
                    bkn(commands == 1 && audits.Last().State == "Unconfirmed" && ehb("platform-boot-status").Text.Contains("nie ponawiaj", StringComparison.Ordinal) && !eha("platform-restart").Enabled && !form.firmwareRestartDispatching, "Uncertain command claimed safe retry");
                });
                await ehd("native_platform_active_fps_blocks_restart_before_any_confirmation", egq ??= async () =>
                {
                    egu();
                    await ehf();
                    await ehg();
                    int prompts = 0;
                    form.FirmwareRestartConfirmation = (_, _) =>
                    {
                        prompts++;
                        return true;
                    };
                    string fps = Path.Combine(directory, "fps-guard");
                    Directory.CreateDirectory(fps);
                    // Hold keeps the fixture FPS capture running. Awaiting Started guarantees the
                    // job is active before restart is clicked.
                    FpsLifecycleFixtureRuntime runtime = new() { Hold = true };
                    form.fpsJob = new FpsCaptureJob(fps, runtime, null);
                    form.fpsJob.Start(new FpsCaptureRequest(123, 10000, "fixture-game", 30, fps, "fixture", "fixture"));
                    await runtime.Started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    try
                    {
                        eha("platform-restart").PerformClick();
                        await ehi();
                        // The FPS guard must act before confirmation, so the prompt, command and
                        // audit counts all stay zero.
                        bkn(prompts == 0 && commands == 0 && audits.Count == 0 && ehb("platform-boot-status").Text.Contains("zakończ pomiar FPS", StringComparison.Ordinal), "Restart during FPS reached confirmation/command");
                    }
                    finally
                    {
                        // Stopping and clearing the job in finally keeps an active capture from
                        // leaking into later scenarios, even when a check throws.
                        await form.fpsJob.StopAsync();
                        form.fpsJob = null;
                    }
                });
                await ehd("native_platform_stop_and_navigation_discard_stale_read_results", egr ??= async () =>
                {
                    // Runs four cases: boot or GPU read, each combined with stop or navigation.
                    // Every case gets a fresh probe and fresh completion sources.
                    foreach (bool boot in new[] { true, false })
                    {
                        foreach (bool navigate in new[] { false, true })
                        {
                            PendingReadProbe probe = new() { owner = this, navigate = navigate };
                            egu();
                            probe.entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
                            probe.release = new(TaskCreationOptions.RunContinuationsAsynchronously);
                            probe.calls = 0;
                            // Only one reader is replaced per case, so the probe's call count
                            // covers the read under test alone.
                            if (boot) form.firmwareReader = probe.ReadFirmwareAsync;
                            else form.gpuMemoryReader = probe.ReadGpuMemoryAsync;
                            await ehf();
                            probe.readName = boot ? "platform-boot-read" : "platform-gpu-read";
                            string stopName = boot ? "platform-boot-stop" : "platform-gpu-stop";
                            Button read = eha(probe.readName);
                            read.PerformClick();
                            await probe.entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                            // Snapshots the form's pending page-read tasks after the probe has
                            // been entered. The finally block awaits this snapshot.
                            probe.pending = Task.WhenAll(form.pageReads.Values.ToArray());
                            try
                            {
                                MessageLoopProbe tick = new() { probe = probe, tick = new(TaskCreationOptions.RunContinuationsAsynchronously) };
                                // BeginInvoke queues Signal on the UI thread. A true tick means
                                // the message loop ran while the read was still pending.
                                form.BeginInvoke(new Action(tick.Signal));
                                bkn(await tick.tick.Task.WaitAsync(TimeSpan.FromSeconds(2)), "Read blocked message loop");
                                if (probe.navigate)
                                {
                                    form.navigation.Single(a => (string?)a.Tag == "dashboard").PerformClick();
                                    await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
                                    bkn(read.IsDisposed, "Navigation retained old controls");
                                }
                                else
                                {
                                    // A second click on read while the first read is pending must
                                    // not start another read. The check on calls == 1 below
                                    // verifies this.
                                    read.PerformClick();
                                    eha(stopName).PerformClick();
                                }
                            }
                            finally
                            {
                                // Releases the navigation variant. The stop variant instead waits
                                // on a delay that only its cancellation token can end.
                                probe.release.TrySetResult(true);
                                await probe.pending.WaitAsync(TimeSpan.FromSeconds(5));
                            }
                            bkn(probe.calls == 1, "Duplicate read started");
                            if (probe.navigate)
                            {
                                // After navigating to the dashboard, no control named after the
                                // read button may exist under the body.
                                bkn(!Walk(form.body).Any(probe.IsReadButton), "Stale result updated new page");
                                continue;
                            }
                            // After stop, read must be enabled again, while stop, export and
                            // restart are disabled and the status shows the interrupted text.
                            bkn(eha(probe.readName).Enabled && !eha(stopName).Enabled && !eha("platform-export").Enabled && !eha("platform-restart").Enabled && ehb(boot ? "platform-boot-status" : "platform-gpu-status").Text.Contains("Przerwano", StringComparison.Ordinal), "Stop published stale result or froze controls");
                        }
                    }
                });
                await ehd("native_platform_cards_fit_three_widths_without_reboot_or_settings_mutations", egs ??= async () =>
                {
                    egu();
                    // Repeats the layout checks at three widths with the height fixed at 900.
                    foreach (int width in new[] { 1000, 1380, 1800 })
                    {
                        form.Width = width;
                        form.Height = 900;
                        await ehf();
                        await ehg();
                        await ehh();
                        ehj(gpu.Identity);
                        bkn(form.lastPageError is null && form.body.Controls[0].Bounds == form.body.ClientRectangle, "Hardware content did not fill body");
                        foreach (Control control in Walk(form.body))
                        {
                            if (!control.Visible || control is not (System.Windows.Forms.Button or System.Windows.Forms.Label or FlowLayoutPanel or DataGridView))
                                continue;
                            // A visible control's right edge may reach the parent's client width
                            // minus its right padding, plus 1 pixel. For example, with a parent
                            // width of 800 and right padding of 10, Right may be at most 791.
                            bkn(control.Right <= control.Parent!.ClientSize.Width - control.Parent.Padding.Right + 1, "Clipped platform control at " + width + ": " + control.Name + " " + control.Text);
                        }
                        // Only the middle width saves a screenshot, taken after scrolling the GPU
                        // card into view.
                        if (width == 1380)
                        {
                            ((FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(ehb("platform-gpu-card"));
                            using Bitmap image = new(form.Width, form.Height);
                            form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                            image.Save(Path.Combine(directory, "platform-gpu.png"));
                        }
                    }
                    // Requires that no command, audit, change record or changes.json resulted from
                    // any read, and that the form stays hidden.
                    bkn(commands == 0 && audits.Count == 0 && store.Records.Count == 0 && !File.Exists(Path.Combine(directory, "changes.json")) && form.SilentChecks && form.Opacity == 0 && !form.ShowInTaskbar && form.ShowWithoutActivation && !form.overlayHotkey, "Read tests dispatched command, mutated settings or showed window");
                });
            }
            catch (Exception ex)
            {
                // An exception that escapes the scenario sequence is recorded as a single failed
                // entry under the harness name.
                failed++;
                results.Add(new { name = "native_platform_harness", passed = false, error = ex.ToString() });
            }
            finally
            {
                // Runs whether or not scenarios failed. complete is true only when failed is zero,
                // after which the form is closed and the message loop exits.
                File.WriteAllText(Path.Combine(directory, "platform-ui-results.json"), Json.Encode(new { complete = failed == 0, failed, results, installed = true, releasePackage = false, runtimeChallenge = false, restartDispatched = false }));
                form.Close();
                context.ExitThread();
            }
        }
    }

    /// <summary>
    /// Backs the reader delegates in the stale-read scenario. It counts calls, signals entry, and
    /// blocks until either release or cancellation.
    /// </summary>
    private sealed class PendingReadProbe
    {
        public bool navigate;

        /// <summary>
        /// Incremented on every entry into WaitForRelease. The scenario expects exactly 1.
        /// </summary>
        public int calls;

        public TaskCompletionSource<bool> entered;

        public TaskCompletionSource<bool> release;

        public Task pending;

        public string readName;

        public PlatformHarness owner;

        public PendingReadProbe()
        {
        }

        /// <summary>
        /// Signals entered, then waits. In the navigation case it waits on release. In the stop
        /// case it waits on an infinite delay that ends only through the token, which raises
        /// TaskCanceledException.
        /// </summary>
        internal async Task WaitForRelease(CancellationToken token)
        {
            calls++;
            entered.TrySetResult(true);
            if (navigate)
            {
                await release.Task;
            }
            else
            {
                await Task.Delay(Timeout.InfiniteTimeSpan, token);
            }
        }

        internal async Task<FirmwareSnapshot> ReadFirmwareAsync(CancellationToken token)
        {
            await WaitForRelease(token);
            // Returns the harness's good firmware snapshot once the wait completes.
            return owner.good;
        }

        internal async Task<GpuMemoryReport> ReadGpuMemoryAsync(CancellationToken token)
        {
            await WaitForRelease(token);
            return owner.egt();
        }

        /// <summary>
        /// Matches controls by name only, so any control named after the read button counts.
        /// </summary>
        internal bool IsReadButton(Control c)
        {
            return c.Name == readName;
        }
    }

    private sealed class MessageLoopProbe
    {
        public TaskCompletionSource<bool> tick;

        public PendingReadProbe probe;

        public MessageLoopProbe()
        {
        }

        internal void Signal()
        {
            // Sets true only while the pending reads are still incomplete at the moment the UI
            // thread processes this message.
            tick.TrySetResult(!probe.pending.IsCompleted);
        }
    }

    private sealed partial class PageLoadProbe
    {
        /// <summary>
        /// Managed thread ID of the UI thread. Reads made on this thread are counted in uiReads.
        /// </summary>
        public int uiThread;

        public int uiReads;

        public ConcurrentDictionary<string, int> reads;

        /// <summary>
        /// Set to 1 to make fixture reads block, and read through Volatile.Read from reading
        /// threads.
        /// </summary>
        public int hold;

        public TaskCompletionSource<bool> started;

        /// <summary>
        /// Released by the test to unblock held reads. Each blocked read waits at most 20 seconds.
        /// </summary>
        public ManualResetEventSlim release;

        /// <summary>
        /// Set to 1 to make every fixture read throw IOException after it has been counted.
        /// </summary>
        public int fail;

        public string directory;

        public ChangeStore store;

        public MainForm form;

        public List<object> timings;

        public List<object> phases;

        public List<object> results;

        public int failed;

        public Func<Task> eik;

        public Func<Task> eil;

        public Func<Task> eim;

        public Func<Task> ein;

        public Func<Task> eio;

        public Func<Task> eip;

        public Func<Task> eiq;

        public Func<Task> eir;

        public PageLoadProbe()
        {
        }

        /// <summary>
        /// Sends records other than user settings to Platform.TargetFor. A user setting must match
        /// exactly one UserSetting Id, because Single throws otherwise.
        /// </summary>
        internal IChangeTarget eis(ChangeRecord record)
        {
            if (record.Kind != "user-setting")
            {
                return Platform.TargetFor(record);
            }
            UserSetting spec = UserSettingTarget.Settings.Single(s => s.Id == record.Target);
            return new TweakReadFixture(spec.Id, () =>
            {
                // Counting happens before the hold and fail checks, so blocked and failing reads
                // also appear in uiReads and reads.
                if (Environment.CurrentManagedThreadId == uiThread)
                {
                    Interlocked.Increment(ref uiReads);
                }
                // Each setting's count starts at 1 and is then incremented. Two reads of the same
                // ID leave 2.
                reads.AddOrUpdate(spec.Id, 1, (_, count) => count + 1);
                if (Volatile.Read(ref hold) == 1)
                {
                    started.TrySetResult(true);
                    // If release is not set within 20 seconds, the read throws TimeoutException
                    // instead of hanging.
                    if (!release.Wait(TimeSpan.FromSeconds(20)))
                    {
                        throw new TimeoutException("Fixture read not released");
                    }
                }
                if (Volatile.Read(ref fail) == 1)
                {
                    throw new IOException("fixture read unavailable");
                }
                // A successful read reports the setting's optimized state encoded as JSON.
                return Json.Encode(spec.OptimizedState());
            });
        }

        /// <summary>
        /// Records a timing together with the current tweak section and form width, so phases can
        /// be compared across layouts.
        /// </summary>
        internal void eit(string phase, double ms)
        {
            phases.Add(new
            {
                section = form.tweakSection,
                width = form.Width,
                phase,
                ms
            });
        }

        /// <summary>
        /// Runs one named scenario and records pass or fail. Exceptions are caught and counted in
        /// failed rather than propagated.
        /// </summary>
        internal async Task eiu(string name, Func<Task> run)
        {
            try
            {
                await run();
                results.Add(new { name, passed = true, error = "" });
                Console.WriteLine($"PASS {name}");
            }
            catch (Exception ex)
            {
                failed++;
                results.Add(new { name, passed = false, error = ex.ToString() });
                Console.WriteLine($"FAIL {name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Refresh repaints synchronously. The method then waits for the initial page load and then
        /// for all pending page reads, each with a 30-second limit that throws TimeoutException
        /// when exceeded.
        /// </summary>
        internal async Task eiv()
        {
            form.body.Refresh();
            await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
            await Task.WhenAll(form.pageReads.Values.ToArray()).WaitAsync(TimeSpan.FromSeconds(30));
        }
    }
}
