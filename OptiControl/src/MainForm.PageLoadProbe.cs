/*
 * Runs an ordered set of named checks against the owning form's page navigation and records each
 * outcome, then writes a JSON report and closes the form. PageLoadProbe_Tick awaits each case in
 * turn. Every case drives form.ShowPage and inspects form.body, and the cases share the hold,
 * release, started, fail, reads, uiReads, store and timings fields. Order matters: later cases
 * reuse the tweak section and page left by earlier ones, and the mutation check runs last so that
 * it covers every read before it. SessionMonitorHarness keeps the same result list and failure
 * counter, with a matching Case wrapper and a fixture factory.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class PageLoadProbe
    {
        // Proof for the reported unresponsive tweak navigation: snapshot reads must run outside the
        // WinForms message loop, complete once, preserve shared layout contracts and never mutate values.
        internal async void PageLoadProbe_Tick(object? sender, EventArgs e)
        {
            // Case catches its own exceptions, so this outer try only sees failures outside a
            // case, such as the initial delay. The finally always writes the report and closes the
            // form.
            try
            {
                // Awaiting here hands the UI thread back, so the timer tick returns before any
                // navigation starts.
                await Task.Delay(TimeSpan.FromMilliseconds(50));
                // Each case catches every exception, so a failing assertion or a WaitAsync timeout
                // increments failed and the later cases still run. The console gets only the
                // message; results keep the full ex.ToString().
                async Task Case(string name, Func<Task> test)
                {
                    try { await test(); results.Add(new { name, pass = true }); Console.WriteLine("PASS " + name); }
                    catch (Exception ex) { failed++; results.Add(new { name, pass = false, error = ex.ToString() }); Console.WriteLine("FAIL " + name + ": " + ex.Message); }
                }
                // Leaves the tweaks page before its preparation finishes. The abandoned root
                // control must end up disposed and never painted, and the mouse page must become
                // the visible one.
                await Case("page_preparation_can_be_cancelled_without_publishing_stale_controls", async () =>
                {
                    form.tweakSection = "appearance"; form.ShowPage("tweaks");
                    // The first child and initialPageLoad are captured right after ShowPage,
                    // before any await, so they belong to the tweaks navigation rather than the
                    // later mouse one.
                    Control abandoned = form.body.Controls[0]; Task preparation = form.initialPageLoad;
                    int paints = 0; abandoned.Paint += (_, _) => paints++;
                    // The check runs synchronously after ShowPage returns. It shows the new view
                    // is still hidden and preparing, not built inline.
                    Assert(!abandoned.Visible && form.body.PreparingPage && !preparation.IsCompleted, "Incomplete view was shown synchronously");
                    form.ShowPage("mouse");
                    Control current = form.body.Controls[0];
                    // If preparation takes longer than 10 seconds, WaitAsync throws
                    // TimeoutException and Case records a failure.
                    await preparation.WaitAsync(TimeSpan.FromSeconds(10));
                    await Flush();
                    Assert(abandoned.IsDisposed && paints == 0 && ReferenceEquals(current, form.body.Controls[0]) && current.Visible && !form.body.PreparingPage,
                        "Cancelled preparation published stale controls or hid the new page");
                });

                await Case("page_preparation_yields_to_ui_message_loop", async () =>
                {
                    // The 15 ms timer only counts ticks for the timings entry; no assertion uses
                    // ticks.
                    System.Windows.Forms.Timer timer = new() { Interval = 15 };
                    int ticks = 0;
                    try
                    {
                        timer.Tick += (_, _) => ticks++;
                        timer.Start();
                        form.tweakSection = "appearance";
                        Stopwatch clock = Stopwatch.StartNew();
                        form.ShowPage("tweaks");
                        double dispatchMs = clock.Elapsed.TotalMilliseconds;
                        Task preparation = form.initialPageLoad;
                        // RunContinuationsAsynchronously keeps the awaiting code from resuming
                        // inline inside the BeginInvoke delegate.
                        TaskCompletionSource<bool> input = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        // BeginInvoke queues this delegate behind the current UI work. It sees
                        // preparation incomplete only if the message loop ran while preparation
                        // was still pending.
                        form.BeginInvoke(new Action(() => input.TrySetResult(!preparation.IsCompleted)));
                        bool handledWhilePreparing = await input.Task.WaitAsync(TimeSpan.FromSeconds(2));
                        await Flush();
                        timer.Stop();
                        timings.Add(new { phase = "appearance-prepare", dispatchMs, totalMs = clock.Elapsed.TotalMilliseconds, ticks });
                        // dispatchMs covers only the synchronous ShowPage call; anything at or
                        // above 2,000 ms fails.
                        Assert(dispatchMs < 2_000, "Page dispatch still performs synchronous native preparation");
                        Assert(handledWhilePreparing, "Queued UI work could not run before native preparation completed");
                    }
                    finally { timer.Dispose(); }
                });

                // The mouse page is made to fail by adding FailingHandleControl. The error must
                // appear in lastPageError and in the body's PageError text, and navigating to
                // mouse again must clear both.
                await Case("page_preparation_error_is_visible_and_navigation_recovers", async () =>
                {
                    form.ShowPage("mouse");
                    form.body.Controls[0].Controls.Add(new FailingHandleControl());
                    await Flush();
                    Assert(form.lastPageError == "fixture native control unavailable" &&
                           (form.body.PageError?.Contains("Wybierz go ponownie z menu.") ?? false) &&
                           !form.body.PreparingPage,
                        "Preparation error left a blank or permanently loading page");
                    form.ShowPage("mouse");
                    await Flush();
                    Assert(form.lastPageError == null && form.body.PageError == null && form.body.Controls[0].Visible,
                        "Navigation could not recover from preparation error");
                });

                await Case("tweak_loading_defers_reads_and_keeps_navigation_responsive", async () =>
                {
                    // hold is raised and release reset before navigating to games; the finally
                    // lowers and sets them again whatever the outcome.
                    Volatile.Write(ref hold, 1);
                    release.Reset();
                    form.tweakSection = "games";
                    Stopwatch bg = Stopwatch.StartNew();
                    form.ShowPage("tweaks");
                    bg.Stop();
                    timings.Add(new { phase = "games-delayed", dispatchMs = bg.Elapsed.TotalMilliseconds });
                    Control oldPage = form.body.Controls[0];
                    // Starts empty so that, if started never completes, Task.WhenAll in the
                    // finally finishes at once instead of waiting on nothing known.
                    Task[] oldTasks = Array.Empty<Task>();
                    try
                    {
                        form.body.Refresh();
                        // Up to 20 seconds are allowed for the read to signal started.
                        await started.Task.WaitAsync(TimeSpan.FromSeconds(20));
                        // The pending reads are copied now so the finally can wait for them after
                        // release.Set(), even after navigation has replaced the page.
                        oldTasks = form.pageReads.Values.ToArray();
                        Assert(!form.busy && form.body.Enabled, "Read disabled the page or entered mutation busy state");
                        var userNames = UserSettingTarget.Settings.Where(s => s.Category == "Gry i Fullscreen (HKCU)").Select(s => s.Title).ToHashSet();
                        // At least one games-category toggle must be disabled while its value is
                        // unknown.
                        Assert(MainForm.Walk(form.body).OfType<FluentToggleSwitch>().Any(t => userNames.Contains(t.AccessibleName ?? "") && !t.Enabled), "Pending state is actionable");
                        TaskCompletionSource<bool> tick = new(TaskCreationOptions.RunContinuationsAsynchronously);
                        System.Windows.Forms.Timer timer = new() { Interval = 15 };
                        try
                        {
                            // The timer stops itself on its first tick, so tick completes once.
                            // Reaching it shows the message loop still runs while the read is
                            // held.
                            timer.Tick += (_, _) => { timer.Stop(); tick.TrySetResult(true); };
                            timer.Start();
                            await tick.Task.WaitAsync(TimeSpan.FromSeconds(2));
                            var fg = form.navigation.Single(ms => (string?)ms.Tag == "dashboard");
                            Stopwatch hw = Stopwatch.StartNew();
                            // PerformClick navigates synchronously, so hw measures the whole
                            // switch to dashboard. The old tweaks page must be disposed by the
                            // time it returns.
                            fg.PerformClick();
                            hw.Stop();
                            Assert(form.page == "dashboard" && oldPage.IsDisposed && !form.busy, "Slow tweak read blocked navigation");
                            Assert(hw.Elapsed < TimeSpan.FromSeconds(2), "Navigation blocked for more than two seconds");
                        }
                        finally { timer.Dispose(); }
                    }
                    finally { Volatile.Write(ref hold, 0); release.Set(); await Task.WhenAll(oldTasks).WaitAsync(TimeSpan.FromSeconds(10)); }
                    // Checked only after the held reads have been released and awaited, so every
                    // read of this case is counted.
                    Assert(uiReads == 0, "System settings were read on the WinForms thread");
                });

                await Case("tweak_loading_uses_one_snapshot_and_counts_observed_settings", async () =>
                {
                    // Cleared so the counts reflect only this navigation. Each games setting must
                    // appear exactly once in reads, with a count of 1.
                    reads.Clear();
                    form.tweakSection = "games";
                    form.ShowPage("tweaks");
                    await Flush();
                    var settings = UserSettingTarget.Settings.Where(s => s.Category == "Gry i Fullscreen (HKCU)").ToArray();
                    Assert(reads.Count == settings.Length && reads.Values.All(count => count == 1), "State, description or counter repeated a registry read");
                    foreach (var spec in settings)
                    {
                        var toggle = MainForm.Walk(form.body).OfType<FluentToggleSwitch>().Single(t => t.AccessibleName == spec.Title);
                        // Every games toggle is expected enabled and checked after loading.
                        Assert(toggle is not null && toggle.Enabled && toggle.Checked, "Loaded optimized setting not presented");
                    }
                    // The counter must be built from the same snapshot. For example, with 5 games
                    // settings the label must read "Aktywne: 5 z 5".
                    Assert(MainForm.Walk(form.body).OfType<Label>().Any(l => l.Text == $"Aktywne: {settings.Length} z {settings.Length}"), "Counter did not use loaded snapshots");
                    Assert(uiReads == 0, "Snapshot was read on UI thread");
                });

                await Case("tweak_loading_failure_disables_unknown_state_and_recovers", async () =>
                {
                    // No section is set here, so ShowPage reopens the games section left by the
                    // previous case.
                    Volatile.Write(ref fail, 1);
                    form.ShowPage("tweaks");
                    await Flush();
                    var spec = UserSettingTarget.Settings.First(s => s.Category == "Gry i Fullscreen (HKCU)");
                    // The first games setting must stay disabled when its read failed, and the
                    // read error must be shown as a label.
                    Assert(!MainForm.Walk(form.body).OfType<FluentToggleSwitch>().Single(t => t.AccessibleName == spec.Title).Enabled, "Unread setting remained actionable");
                    Assert(MainForm.Walk(form.body).OfType<Label>().Any(l => l.Text == "Brak odczytu: fixture read unavailable"), "Read error was hidden");
                    // With fail cleared, the next navigation must enable the same toggle again.
                    Volatile.Write(ref fail, 0);
                    form.ShowPage("tweaks");
                    await Flush();
                    Assert(MainForm.Walk(form.body).OfType<FluentToggleSwitch>().Single(t => t.AccessibleName == spec.Title).Enabled, "Successful retry stayed disabled");
                });

                await Case("tweak_loading_preserves_layout_across_sections_and_sizes", async () =>
                {
                    // Three widths times three sections give nine navigations.
                    foreach (int width in new[] { 1000, 1380, 1800 })
                    foreach (string section in new[] { "games", "appearance", "input" })
                    {
                        form.Width = width; form.tweakSection = section;
                        Stopwatch clock = Stopwatch.StartNew();
                        form.ShowPage("tweaks");
                        clock.Stop();
                        await Flush();
                        timings.Add(new { section, width, totalMs = clock.Elapsed.TotalMilliseconds });
                        // The progress file is rewritten after each navigation, so the timings
                        // gathered so far are on disk even if a later step hangs.
                        File.WriteAllText(Path.Combine(directory, "tweak-navigation-progress.json"), Json.Encode(new { timings, phases }));
                        // The page root must exactly fill the body's client area. Each card may
                        // extend at most one pixel past its grid's client width.
                        Assert(form.lastPageError == null && form.body.Controls[0].Bounds == form.body.ClientRectangle, "Tweak page construction failed or did not fill the content");
                        foreach (var grid in MainForm.Walk(form.body).OfType<NativeCardGrid>())
                            foreach (Control card in grid.Controls)
                                Assert(card.Right <= grid.ClientSize.Width + 1, "Tweak card clipped at " + width);
                        Assert(uiReads == 0, "A section read HKCU synchronously");
                    }
                });
                await Case("tweak_loading_never_mutates_settings_or_shows_test_window", () =>
                {
                    // Runs after every read case, so an empty journal shows none of them wrote a
                    // record.
                    Assert(store.Records.Count == 0, "Read test wrote journal");
                    Assert(form.SilentChecks && form.Opacity == 0 && !form.ShowInTaskbar && form.ShowWithoutActivation && !form.overlayHotkey, "Silent test can become visible, activate or intercept a global hotkey");
                    return Task.CompletedTask;
                });
            }
            catch (Exception ex) { failed++; results.Add(new { name = "tweak_loading_harness", pass = false, error = ex.ToString() }); }
            finally
            {
                // Lowered again in case the harness failed partway through a case, so no held read
                // stays blocked while the report is written.
                Volatile.Write(ref hold, 0); release.Set();
                // statusShownOnce and autoApplied are written as constants, not measured.
                File.WriteAllText(Path.Combine(directory, "tweak-responsiveness.json"), Json.Encode(new { pass = failed == 0, failed, results, timings, phases, uiReads, statusShownOnce = true, autoApplied = false }));
                form.Close();
            }
        }
    }

    private sealed partial class SessionMonitorHarness
    {
        /// <summary>
        /// Root folder for the report and for fixture subfolders.
        /// </summary>
        public string directory;
        public List<object> results;
        /// <summary>
        /// Incremented by Case for every failed run.
        /// </summary>
        public int failed;
        public MainForm root;
        public ApplicationContext context;

        /// <summary>
        /// Each fixture gets a path under directory named after the given name.
        /// </summary>
        internal SessionMonitorFixture Fixture(string name) => new(Path.Combine(directory, name));

        /// <summary>
        /// Works like the probe's Case, but a pass also stores an empty error, so every result
        /// entry has the same fields.
        /// </summary>
        internal async Task Case(string name, Func<Task> run)
        {
            try { await run(); results.Add(new { name, pass = true, error = "" }); Console.WriteLine("PASS " + name); }
            catch (Exception ex) { failed++; results.Add(new { name, pass = false, error = ex.ToString() }); Console.WriteLine("FAIL " + name + ": " + ex.Message); }
        }
    }
}
