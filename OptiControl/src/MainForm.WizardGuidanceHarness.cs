/*
 * Runs an in-process UI test sequence against the wizard guidance pages of MainForm, together with
 * small scope classes whose fields and methods hold state for test lambdas and fake readers. When
 * the form is shown, WizardGuidanceHarness runs each named check in a fixed order through
 * RunAsync, which turns any exception into a recorded failure. Every check follows the same
 * pattern: Seed a profile, show a page, SettleAsync, then inspect controls found through Walk. The
 * checks share one form, one ChangeStore and one working directory. After the last check, the
 * harness writes a JSON result file, closes the form and ends the application context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Holds a read-failure flag and a first fixture whose Target is used to match change
        /// records; first must be assigned before either predicate runs.
        /// </summary>
        sealed class ReadHonestyScope
        {
            public bool readError;
            public UiFixture first;

            internal void CaptureReadError(Exception ex)
            {
                        // The flag is true only when the message equals the exact text "fixture
                        // read failure", and each call overwrites it, so a later exception with
                        // another message clears it.
                        readError = ex.Message == "fixture read failure";
            }

            internal bool IsPendingForFirst(ChangeRecord r)
            {
                        // Matches only records that are still Pending and aimed at the same Target
                        // as first.
                        return r.Pending && r.Target == first.Target;
            }

            internal bool IsStillPendingForFirst(ChangeRecord r)
            {
                        // Uses the same test as IsPendingForFirst: Pending plus a Target equal to
                        // first's.
                        return r.Pending && r.Target == first.Target;
            }
        }

        /// <summary>
        /// Gives each step of a gaming check its own method (source, selection, review, apply,
        /// restart), and records in a field what each step received, so a test can inspect the flow
        /// afterwards.
        /// </summary>
        sealed class CheckReviewScope
        {
            public FakeCheckSource checkSource;
            public IReadOnlyList<GamingCheck.Item>? offered;
            public string? reviewed;
            public string? applied;
            public bool restarted;
            
            internal GamingCheck.ISource GetSource()
            {
                        return checkSource;
            }

            internal string[] SelectImprovements(IReadOnlyList<GamingCheck.Item> list)
            {
                        // The full list is kept in offered before filtering, so a test can compare
                        // what was shown with what was chosen.
                        offered = list;
                        // Keeps only Improve items that carry an OptionId, then drops duplicates.
                        // For example, [Improve "a", Improve "a", Improve null, another verdict
                        // "b"] yields ["a"].
                        return list.Where(i => i.Verdict == GamingCheck.Verdict.Improve && i.OptionId != null)
                            .Select(i => i.OptionId!).Distinct().ToArray();
            }

            internal bool Review(string summary)
            {
                        // The summary is stored, and false is returned; Apply below returns true
                        // for the same kind of input.
                        reviewed = summary;
                        return false;
            }

            internal bool Apply(string summary)
            {
                        // Stores the applied summary and reports success.
                        applied = summary;
                        return true;
            }

            internal void Restart()
            {
                        // Only notes that a restart was asked for.
                        restarted = true;
            }
        }

        /// <summary>
        /// Selects wizard options by module and tab. IsOnTab reads only module and tab, not
        /// matcher.
        /// </summary>
        sealed class WizardTabScope
        {
            public string? module;

            public int tab;

            public Func<WizardOption, bool>? matcher;

            internal bool IsOnTab(WizardOption o)
            {
                        // Both parts must match exactly; string equality is ordinal, so an unset
                        // module matches only options whose Module is also null.
                        return o.Module == module && o.Tab == tab;
            }
        }

        /// <summary>
        /// Finds the option that belongs to a given settings row; row must be set before MatchesRow
        /// runs.
        /// </summary>
        sealed class WizardRowScope
        {
            public WizardSettingRow? row;
            
            internal bool MatchesRow(WizardOption o)
            {
                        // Accepts either the raw title or its UiText.Translate result, so a row
                        // that displays translated text still pairs with its option.
                        return o.Title == row!.SettingTitle ||
                            UiText.Translate(o.Title) == row.SettingTitle;
            }
        }

        /// <summary>
        /// Checks whether a button lies fully within the visible area of a NativeDashboardHero;
        /// hero must be set first.
        /// </summary>
        sealed class HeroBoundsScope
        {
            public NativeDashboardHero? hero;

            internal bool IsInsideHero(Button b)
            {
                        // Maps the button's top-left corner to screen coordinates, then into the
                        // hero's client coordinates, and tests containment against
                        // (0,0,hero.Size). For example, with a 400x200 hero and a 20x20 button at
                        // (390,10), the right edge reaches 410, so the result is false; an edge
                        // ending exactly at 400 still passes.
                        return new Rectangle(Point.Empty, hero!.Size).Contains(
                            new Rectangle(hero.PointToClient(b.PointToScreen(Point.Empty)), b.Size));
            }
        }

        /// <summary>
        /// Drives a slow reader whose progress the test controls, and records whether a result or
        /// an error was presented.
        /// </summary>
        sealed class StaleCheckScope
        {
            public ManualResetEventSlim? release;
            public TaskCompletionSource<bool>? started;
            public bool presented;
            public bool reportedError;
            
            internal string ReadSlowly(CancellationToken token)
            {
                        // Signals started before blocking, so the test knows the read is in
                        // flight; TrySetResult also tolerates repeated calls.
                        started!.TrySetResult(true);
                        // Waits at most 10 seconds for release, so a test that never releases
                        // fails with a timeout instead of hanging.
                        if (!release!.Wait(TimeSpan.FromSeconds(10)))
                        {
                            throw new TimeoutException("Test reader was not released");
                        }
                        // The token is checked only after release, because the wait above does not
                        // observe it; "obsolete" is returned only when no cancellation was
                        // requested by then.
                        token.ThrowIfCancellationRequested();
                        return "obsolete";
            }

            /// <summary>
            /// Present and PresentLate both set the same presented flag; ReportError sets
            /// reportedError. None of them reads its argument.
            /// </summary>
            internal void Present(string a)
            {
                presented = true;
            }

            internal void ReportError(Exception a)
            {
                reportedError = true;
            }

            internal void PresentLate(string a)
            {
                        presented = true;
            }
        }

        /// <summary>
        /// Supplies a fixed list of running apps.
        /// </summary>
        sealed class SessionAppsScope
        {
            public List<RunningApp> fakeApps;
            
            /// <summary>
            /// Ignores the flag and returns the fakeApps field itself, so later changes to that
            /// list are visible to callers.
            /// </summary>
            internal List<RunningApp> ListApps(bool a)
            {
                        return fakeApps;
            }
        }

        sealed partial class WizardGuidanceHarness
        {
            /// <summary>
            /// One anonymous Name/Ok/Error entry per check; the whole list is serialized into the
            /// result file at the end.
            /// </summary>
            public List<object> results;
            /// <summary>
            /// Incremented once for each failed check, plus once if the sequence itself throws; the
            /// file's Ok value is failed == 0.
            /// </summary>
            public int failed;
            public MainForm form;
            public ChangeStore store;
            public string? directory;
            public ApplicationContext context;
            /// <summary>
            /// Check bodies are cached through ??= in OnShown, so the first run creates each
            /// delegate and any later run reuses the same one.
            /// </summary>
            public Func<Task>? emptyProfileTest;
            public Func<Task>? selectionTest;
            public Func<Task>? sessionSetupTest;
            public Func<Task>? powerAndGpuTest;
            public Func<Task>? recoveryTest;
            public Func<Task>? monitorFaultTest;
            /// <summary>
            /// Settings handler for the gamer check, cached in the same way as the check delegates.
            /// </summary>
            public Action<string, string>? gamerSettingsHandler;
            public Func<Task>? gamerTest;
            public Func<Task>? incompleteTest;
            public Func<Task>? readErrorTest;
            public Func<Task>? autostartTest;
            public Func<Task>? widthsTest;

            /// <summary>
            /// Awaits one check. On success it adds an Ok entry and prints PASS. Any exception is
            /// counted, stored in full with ex.ToString and printed by message only. Because
            /// nothing propagates, later checks still run after a failure.
            /// </summary>
            internal async Task RunAsync(string name, Func<Task> run)
            {
                try
                {
                    await run();
                    results.Add(new { Name = name, Ok = true, Error = "" });
                    Console.WriteLine("PASS " + name);
                }
                catch (Exception ex)
                {
                    failed++;
                    results.Add(new { Name = name, Ok = false, Error = ex.ToString() });
                    Console.WriteLine("FAIL " + name + ": " + ex.Message);
                }
            }

            internal void Seed(string module, params string[] options)
            {
                // Builds a new WizardSettings in which only the named module has the given options
                // selected; with no options, that module's selection is empty, which the
                // empty-profile checks rely on.
                var settings = new WizardSettings();
                settings.Module(module).Selected.UnionWith(options);
                form.WizardStore.Save(settings);
                // Clears and persists change history, so every check starts with zero records, and
                // store.Records.Count can serve as proof that nothing was written.
                store.Records.Clear();
                store.Save();
            }

            internal async Task SettleAsync(MainForm? target = null)
            {
                // Defaults to the harness form; the monitor check passes its own fixture form
                // instead.
                target ??= form;
                target.body.Refresh();
                // Each wait is capped at 30 seconds; WaitAsync throws TimeoutException on expiry,
                // which RunAsync records as a failure.
                await target.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
                // The pending reads are copied with ToArray, so reads added after this snapshot
                // are not awaited.
                await Task.WhenAll(target.pageReads.Values.ToArray())
                    .WaitAsync(TimeSpan.FromSeconds(30));
            }

            internal WizardMasterCard MasterCard()
            {
                // Single throws when the page holds no master card or more than one, which also
                // fails the calling check.
                return Walk(form.body).OfType<WizardMasterCard>().Single();
            }

            internal Button ButtonNamed(string name)
            {
                // Lookup by control Name, with the same exactly-one rule.
                return Walk(form.body).OfType<Button>().Single(b => b.Name == name);
            }

            internal string TextOf(string name)
            {
                // Returns the Text of the one control with this Name; a missing or duplicated name
                // throws.
                return Walk(form.body).Single(c => c.Name == name).Text;
            }

            /// <summary>
            /// An async void Shown handler runs the checks one after another in this order. The
            /// outer catch records anything that escapes under a harness-level name. The finally
            /// block always writes results, closes the form and exits the context thread, so the
            /// message loop ends even after a failure.
            /// </summary>
            internal async void OnShown(object? sender, EventArgs args)
            {
                try
                {
                    // With nothing selected, the card must report "WYBIERZ" and block start,
                    // autostart and the preview read.
                    await RunAsync("native_wizard_empty_profile_blocks_master_and_autostart_accessibly", emptyProfileTest ??= async () =>
                    {
                        Seed("basic");
                        form.ShowPage("basic-opt");
                        await SettleAsync();
                        var card = MasterCard();
                        int requests = 0;
                        card.MasterToggled = _ => { requests++; return Task.CompletedTask; };
                        // Autostart shares the master delegate, so a call through either switch
                        // raises the same requests counter.
                        card.AutostartToggled = card.MasterToggled;
                        Require(card.StatusText == "WYBIERZ" && !card.CanStart
                            && !card.CanEnableAutostart
                            && !ButtonNamed("wizard-read-preview").Enabled,
                            "Empty profile was called ready");
                        // Accessibility children 0 and 1 must each report Unavailable, and
                        // invoking their default action must not reach any handler.
                        foreach (int role in new[] { 0, 1 })
                        {
                            Require(card.AccessibilityObject.GetChild(role).State.HasFlag(AccessibleStates.Unavailable),
                                "Blocked switch exposed as available");
                            card.AccessibilityObject.GetChild(role)
                                .DoDefaultAction();
                        }
                        // After both invocations, no handler ran, nothing was enabled or recorded,
                        // and the guide text points to "Krok 1".
                        Require(requests == 0
                            && !card.MasterEnabled
                            && !card.AutostartEnabled
                            && store.Records.Count == 0
                            && TextOf("wizard-guide-state").Contains("Krok 1"),
                            "Blocked switches changed profile or failed to explain next step");
                    });

                    await RunAsync("native_wizard_selection_updates_guidance_without_rebuilding_page", selectionTest ??= async () =>
                    {
                        Seed("basic");
                        // Pins the tab to 0 before showing the page, so the check always starts
                        // from the same tab.
                        form.basicOptTab = 0;
                        form.ShowPage("basic-opt");
                        await SettleAsync();
                        // The first body control is captured before toggling, to prove below that
                        // the page was updated in place, not rebuilt.
                        var body = form.body.Controls[0];
                        var checkbox = Walk(form.body).OfType<WizardSettingRow>()
                            .Single(r => (string?)r.Tag == "game-mode");
                        // Toggles the row tagged "game-mode" through accessibility, as assistive
                        // technology would.
                        checkbox.AccessibilityObject.DoDefaultAction();
                        Require(ReferenceEquals(body, form.body.Controls[0]) && !checkbox.IsDisposed
                            && form.WizardStore.Load().Module("basic").Selected.Contains("game-mode")
                            && MasterCard().StatusText == "PODGLĄD"
                            && MasterCard().CanStart
                            && ButtonNamed("wizard-read-preview").Enabled,
                            "Selection did not update readiness in place");
                        // Selecting an option must not enable the module or write history; the
                        // guide must state that selection is not application.
                        Require(!form.WizardStore.Load().Module("basic").Enabled && store.Records.Count == 0
                            && TextOf("wizard-guide-state").Contains("Nie oznacza to zastosowania"),
                            "Guidance applied or claimed a setting");
                        // A second toggle removes the only selection, so readiness must fall back
                        // to "WYBIERZ".
                        checkbox.AccessibilityObject.DoDefaultAction();
                        Require(!MasterCard().CanStart
                            && MasterCard().StatusText == "WYBIERZ",
                            "Removing last selection left enabled start");
                    });

                    await RunAsync("native_wizard_missing_session_setup_routes_to_tab_and_cpu_field", sessionSetupTest ??= async () =>
                    {
                        // CPU affinity is selected without its session setup, so the card must
                        // demand completion ("UZUPEŁNIJ").
                        Seed("pro", "cpu-affinity");
                        form.proOptTab = 0;
                        form.ShowPage("pro-opt");
                        await SettleAsync();
                        Require(MasterCard().StatusText == "UZUPEŁNIJ" && !MasterCard().CanStart,
                            "Incomplete session was ready");
                        ButtonNamed("wizard-fix-session-detector").PerformClick();
                        await SettleAsync();
                        // The fix button must switch to tab 1 without selecting "auto-games"
                        // itself; the check selects it explicitly on the next line.
                        Require(form.proOptTab == 1 && !form.WizardStore.Load().Module("pro").Selected.Contains("auto-games"),
                            "Navigation silently selected detector");
                        Walk(form.body).OfType<WizardSettingRow>().Single(r => (string?)r.Tag == "auto-games")
                            .AccessibilityObject.DoDefaultAction();
                        (string? module, string? section) requested = (null, null);
                        // The handler records the requested module and section and writes CpuMask
                        // 0b11 (3) straight to the wizard store.
                        form.WizardSettingsRequested = (module, section) =>
                        {
                            requested = (module, section);
                            var state = form.WizardStore.Load();
                            state.Module(module).CpuMask = 0b11;
                            form.WizardStore.Save(state);
                        };
                        ButtonNamed("wizard-fix-cpu").PerformClick();
                        // The handler is cleared right after use so that later checks do not
                        // inherit it.
                        form.WizardSettingsRequested = null;
                        Require(requested == ("pro", "cpu")
                            && MasterCard().CanStart
                            && MasterCard().StatusText == "PODGLĄD"
                            && store.Records.Count == 0,
                            "CPU guidance did not open correct setup or wrote OS state");
                    });

                    await RunAsync("native_wizard_power_and_gpu_require_concrete_choices_before_preview", powerAndGpuTest ??= async () =>
                    {
                        Seed("basic", "power", "gpu-performance");
                        form.ShowPage("basic-opt");
                        await SettleAsync();
                        var requested = new List<string>();
                        // Writes a random plan GUID for "power" and the first Nvidia catalog key
                        // for "gpu"; a null section is recorded as an empty string.
                        form.WizardSettingsRequested = (module, section) =>
                        {
                            requested.Add(section ?? "");
                            var state = form.WizardStore.Load();
                            if (section == "power")
                            {
                                state.Module(module).PowerPlan = Guid.NewGuid();
                            }
                            if (section == "gpu")
                            {
                                state.Module(module).GpuKeys.Add(GpuCatalog.Nvidia[0].Key);
                            }
                            form.WizardStore.Save(state);
                        };
                        ButtonNamed("wizard-fix-power").PerformClick();
                        // After only the power fix, the missing GPU choice must still block start.
                        Require(!MasterCard().CanStart, "Plan alone hid missing GPU selection");
                        ButtonNamed("wizard-fix-gpu").PerformClick();
                        form.WizardSettingsRequested = null;
                        // Both sections must have been requested in exactly this order, and the
                        // result must stay preview-only: no records and the module not enabled.
                        Require(requested.SequenceEqual(new[] { "power", "gpu" })
                            && MasterCard().CanStart
                            && ButtonNamed("wizard-read-preview").Enabled
                            && store.Records.Count == 0 && !form.WizardStore.Load().Module("basic").Enabled,
                            "Concrete choices were not retained for preview only");
                    });

                    await RunAsync("native_wizard_session_recovery_is_counted_and_stop_remains_available", recoveryTest ??= async () =>
                    {
                        Seed("pro", "auto-games");
                        // A NeedsRecovery record owned by a pro session must count as recovery,
                        // not as an active session.
                        store.Records.Add(new ChangeRecord
                        {
                            Kind = "user-setting",
                            Target = "game-mode",
                            Status = "NeedsRecovery",
                            OperationOwner = "wizard:pro:session:42:100"
                        });
                        store.Save();
                        form.ShowPage("pro-opt");
                        await SettleAsync();
                        var card = MasterCard();
                        Require(card.MasterEnabled && card.StatusText == "ODZYSKAJ" && !card.CanStart
                            && !card.CanEnableAutostart
                            && TextOf("wizard-guide-count").Contains("Zmiany sesji gry: 1")
                            && TextOf("wizard-guide-count").Contains("Do odzyskania: 1"),
                            "Session recovery was counted as active or omitted from counters");
                        // Recovery must leave child 0 available, because it is the stop path.
                        Require(!card.AccessibilityObject.GetChild(0).State.HasFlag(AccessibleStates.Unavailable),
                            "Recovery blocked the stop action");
                        int stops = 0;
                        // Child 0's default action must call MasterToggled with false, exactly
                        // once.
                        card.MasterToggled = enabled =>
                        {
                            Require(!enabled, "Recovery requested enable instead of stop");
                            stops++;
                            return Task.CompletedTask;
                        };
                        card.AccessibilityObject.GetChild(0).DoDefaultAction();
                        Require(stops == 1, "Stop action unavailable during recovery");
                        // The History button, found by its visible text, must lead to the "safety"
                        // page without a page error.
                        Walk(form.body).OfType<Button>().Single(button => button.Text == "Otwórz Historię").PerformClick();
                        await SettleAsync();
                        Require(form.page == "safety" && form.lastPageError == null,
                            "Recovery did not lead to History");
                        // Removes the injected record so later checks do not see it.
                        store.Records.Clear();
                        store.Save();
                    });

                    await RunAsync("native_wizard_monitor_fault_refreshes_recovery_without_navigation", monitorFaultTest ??= async () =>
                    {
                        // Uses a separate fixture form rooted in a subdirectory; using disposes it
                        // when the check ends.
                        using var fixture = new SessionMonitorFixture(Path.Combine(directory!, "live-recovery"));
                        fixture.Form.ConfigureSilentChecks("pro-opt");
                        // RunContinuationsAsynchronously keeps the awaiting code from running
                        // inline inside the Shown event handler.
                        var shown = new TaskCompletionSource<bool>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        fixture.Form.Shown += (_, _) => shown.TrySetResult(true);
                        fixture.Form.Show();
                        await shown.Task.WaitAsync(TimeSpan.FromSeconds(5));
                        await SettleAsync(fixture.Form);
                        Require(fixture.Form.page == "pro-opt" && fixture.Form.lastPageError == null,
                            "Live recovery page failed: " + fixture.Form.page + " · " + fixture.Form.lastPageError);
                        // Captured to prove later that the fault did not replace the page.
                        var page = fixture.Form.body.Controls[0];
                        // Background observation then throws, and the restore write leaves
                        // "partial" behind before throwing, so both reconcile paths fail.
                        fixture.Background = () => throw new IOException("fixture observation failed");
                        fixture.GameTarget.OnWrite = value =>
                        {
                            fixture.GameTarget.Value = "partial";
                            throw new IOException("fixture restore failed");
                        };
                        await fixture.Form.ReconcileWizardGamesAsync();
                        Require(fixture.Form.page == "pro-opt" && fixture.Form.lastPageError == null,
                            "Monitor changed page: " + fixture.Form.page + " · " + fixture.Form.lastPageError);
                        var card = Walk(fixture.Form.body).OfType<WizardMasterCard>().Single();
                        // After the faults, the same page instance must show "ODZYSKAJ" with start
                        // blocked and the runtime disabled.
                        Require(ReferenceEquals(page, fixture.Form.body.Controls[0])
                            && card.StatusText == "ODZYSKAJ" && card.MasterEnabled
                            && !card.CanStart && !fixture.Runtime.Enabled,
                            "Monitor fault left stale active UI or navigated unexpectedly");
                    });

                    await RunAsync("native_wizard_gamer_primary_guides_setup_before_apply", gamerTest ??= async () =>
                    {
                        Seed("gamer", "power");
                        form.ShowPage("gamer");
                        await SettleAsync();
                        // With power selected but no plan, the primary button must ask for setup,
                        // not offer to apply.
                        Require(form.gamerBoostBtn.Text == "Uzupełnij konfigurację",
                            "Gamer primary implied ready-to-apply with missing plan");
                        // The handler asserts that exactly the gamer power field was requested,
                        // then stores a random plan.
                        form.WizardSettingsRequested = gamerSettingsHandler ??= (module, section) =>
                        {
                            Require(module == "gamer" && section == "power",
                                "Gamer setup opened wrong field");
                            var state = form.WizardStore.Load();
                            state.Module(module).PowerPlan = Guid.NewGuid();
                            form.WizardStore.Save(state);
                        };
                        form.gamerBoostBtn.PerformClick();
                        form.WizardSettingsRequested = null;
                        // Once the plan exists, the button moves to review-and-apply, yet nothing
                        // is enabled or recorded by the setup itself.
                        Require(form.gamerBoostBtn.Text == "Przejrzyj i zastosuj pakiet"
                            && !form.WizardStore.Load().Module("gamer").Enabled
                            && store.Records.Count == 0,
                            "Gamer setup applied profile without a separate review");
                    });

                    await RunAsync("native_wizard_incomplete_apply_and_startup_entrypoints_make_no_changes", incompleteTest ??= async () =>
                    {
                        Seed("basic");
                        // The startup entry is read before the calls, so Equivalent can show it
                        // was left unchanged.
                        var startup = new ApplicationStartupTarget(directory);
                        string before = startup.Read();
                        // Both entry points are asked to turn on an empty profile; each must
                        // refuse without side effects.
                        await form.SetWizardModuleAsync("basic", true, true, null);
                        await form.SetWizardAutostartAsync("basic", true);
                        Require(!form.WizardStore.Load().Module("basic").Enabled
                            && !form.WizardStore.Load().Module("basic").Autostart
                            && store.Records.Count == 0
                            && startup.Equivalent(before, startup.Read()),
                            "Incomplete profile altered activation, history or Run entry");
                    });

                    await RunAsync("native_wizard_guidance_read_error_blocks_start_and_allows_retry", readErrorTest ??= async () =>
                    {
                        Seed("basic", "game-mode");
                        form.ShowPage("basic-opt");
                        await SettleAsync();
                        // The test treats this file as the saved profile store. Its text is kept,
                        // replaced with "{" (invalid JSON), then put back.
                        string path = Path.Combine(directory!, "wizard-profiles.json");
                        string age = File.ReadAllText(path);
                        File.WriteAllText(path, "{");
                        form.refreshWizardGuidance();
                        // While unreadable, the card must show "BRAK DANYCH" and block every
                        // action.
                        Require(MasterCard().StatusText == "BRAK DANYCH"
                            && !MasterCard().CanStart
                            && !MasterCard().CanEnableAutostart
                            && !ButtonNamed("wizard-read-preview").Enabled
                            && TextOf("wizard-guide-state").Contains("Nie odczytano"),
                            "Read error left an actionable start");
                        // Restoring the saved text and refreshing must bring readiness back to
                        // "PODGLĄD".
                        File.WriteAllText(path, age);
                        form.refreshWizardGuidance();
                        Require(MasterCard().StatusText == "PODGLĄD"
                            && MasterCard().CanStart,
                            "Guidance could not recover after read error");
                    });

                    await RunAsync("native_wizard_autostart_cannot_bypass_pending_session_recovery", autostartTest ??= async () =>
                    {
                        Seed("pro", "auto-games");
                        // The record object is kept, so its Status can be checked after the
                        // activation attempts.
                        var pending = new ChangeRecord
                        {
                            Kind = "user-setting",
                            Target = "game-mode",
                            Status = "NeedsRecovery",
                            OperationOwner = "wizard:pro:session:42:100"
                        };
                        store.Records.Add(pending);
                        store.Save();
                        var startup = new ApplicationStartupTarget(directory);
                        string before = startup.Read();
                        await form.SetWizardModuleAsync("pro", true, true, null);
                        await form.SetWizardAutostartAsync("pro", true);
                        // `wizardGameSessions?.Enabled != true` passes when the sessions object is
                        // absent or disabled; the record count must stay at 1 and its status
                        // unchanged.
                        Require(!form.WizardStore.Load().Module("pro").Enabled
                            && !form.WizardStore.Load().Module("pro").Autostart
                            && form.wizardGameSessions?.Enabled != true
                            && store.Records.Count == 1
                            && pending.Status == "NeedsRecovery"
                            && startup.Equivalent(before, startup.Read()),
                            "Autostart or activation bypassed pending recovery");
                        // The refusal must tell the user to recover first.
                        Require(form.status.Text.Contains("Najpierw odzyskaj"),
                            "Recovery guard did not explain the next action");
                        store.Records.Clear();
                        store.Save();
                    });

                    await RunAsync("native_wizard_guidance_fits_three_window_widths_and_stays_silent", widthsTest ??= async () =>
                    {
                        // 3 widths times 4 modules gives 12 page renders, each at height 900, with
                        // pro and basic seeded with options that need setup.
                        foreach (int width in new[] { 1000, 1380, 1800 })
                        {
                            foreach (var module in new[] { "basic", "pro", "peripherals", "gamer" })
                            {
                                Seed(module,
                                    module == "pro" ? new[] { "cpu-affinity", "background-priority", "timer-exclusions" }
                                    : module == "basic" ? new[] { "power", "gpu-performance" }
                                    : Array.Empty<string>());
                                form.Width = width;
                                form.Height = 900;
                                form.ShowPage(MainForm.ModulePage(module)!);
                                await SettleAsync();
                                // The first body control must cover exactly the body's client
                                // rectangle.
                                Require(form.lastPageError == null && form.body.Controls[0].Bounds == form.body.ClientRectangle,
                                    "Guidance page failed to fill content");
                                foreach (Control c in Walk(form.body))
                                {
                                    if (!c.Visible) { continue; }
                                    if (c is Button || c is Label || c is FlowLayoutPanel || c is WizardMasterCard)
                                    {
                                        // A right edge may reach the parent's width minus its
                                        // right padding, plus 1 pixel. For a 1000-pixel parent
                                        // with 20 of right padding, Right must be at most 981.
                                        Require(c.Right <= c.Parent!.ClientSize.Width - c.Parent.Padding.Right + 1,
                                            "Clipped guidance at " + width + ": " + c.Text);
                                    }
                                }
                                foreach (Button b in Walk(form.body).OfType<Button>()
                                    .Where(button => button.Name.StartsWith("wizard-fix-")))
                                {
                                    // The single-line text width without padding must fit the
                                    // client width minus 16; a 200-pixel button allows 184 pixels
                                    // of text.
                                    Require(TextRenderer.MeasureText(b.Text, b.Font,
                                        Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width
                                        <= b.ClientSize.Width - 16,
                                        "Truncated guidance action: " + b.Text);
                                }
                                // Only the 1380/pro case scrolls the guidance card into view and
                                // saves a screenshot; the cast assumes the first body control is a
                                // FlowLayoutPanel.
                                if (width == 1380 && module == "pro")
                                {
                                    Control card = Walk(form.body).Single(c => c.Name == "wizard-guidance");
                                    ((FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(card);
                                    using var shot = new Bitmap(form.Width, form.Height);
                                    form.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
                                    shot.Save(Path.Combine(directory!, "profile-guidance.png"));
                                }
                            }
                        }
                        // Across all renders nothing was recorded, and the form stayed silent:
                        // transparent, absent from the taskbar, shown without activation, with the
                        // overlay hotkey off.
                        Require(store.Records.Count == 0 && form.SilentChecks && form.Opacity == 0
                            && !form.ShowInTaskbar && form.ShowWithoutActivation && !form.overlayHotkey,
                            "Guidance wrote history or displayed an active window");
                    });
                }
                catch (Exception ex)
                {
                    failed++;
                    // Records an exception that escaped the check sequence under a harness-level
                    // name.
                    results.Add(new { Name = "native_wizard_guidance_harness", Ok = false, Error = ex.ToString() });
                }
                finally
                {
                    // Written in finally, so a result file exists even after a failure; Ok is true
                    // only when no check failed.
                    File.WriteAllText(Path.Combine(directory!, "wizard-guidance-results.json"),
                        Json.Encode(new { Ok = failed == 0, Failed = failed, Results = results, Isolated = true, Restored = false }));
                    form.Close();
                    // Ends the message loop that the harness context owns.
                    context.ExitThread();
                }
            }
        }

        sealed partial class FirmwarePageScope
        {
            /// <summary>
            /// Shared controls and state for the firmware and GPU read page, so separate handlers
            /// can reach the same table, buttons, status labels and cancellation sources.
            /// </summary>
            public DataGridView table;
            public Button readBoot;
            public bool readingFirmware;
            public bool confirming;
            public Button stopBoot;
            public Button restart;
            public bool restartNeedsRead;
            public FirmwareSnapshot? firmware;
            public MainForm owner;
            public Button readGpu;
            public bool readingGpu;
            public Button stopGpu;
            public Button export;
            public GpuMemoryReport? memory;
            public TextBox bootDetail;
            public Label bootStatus;
            public CancellationTokenSource firmwareCancel;
            public TextBox gpuDetail;
            public Label gpuStatus;
            public CancellationTokenSource gpuCancel;
            public FlowLayoutPanel gpuCard;
            public Action<FirmwareRequestAudit> schedule;
            public Action reset;

            /// <summary>
            /// Adds a non-sortable text column bound by property name. FillWeight sets its share of
            /// width in fill mode: weights 2 and 1 split the width into two thirds and one third.
            /// </summary>
            internal void AddColumn(string title, string property, int weight)
            {
                table.Columns.Add(new DataGridViewTextBoxColumn
                    { HeaderText = title, DataPropertyName = property,
                        FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable });
            }
        }
    }
}
