using System.Diagnostics;
using System.Text;

namespace OptiControl;

/// <summary>
/// The built-in UI checks started by the --ui-*-test switches, --memory-probe and --ui-stress-test.
/// Each entry builds a silent window over the data folder (its change journal, profiles and results
/// live there), hands the window, folder, journal, message-loop context and fixtures to the harness
/// that drives it, runs the message loop until the harness ends it and returns 0 when every case
/// passed, 1 otherwise. The harness writes its own results file into the folder.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Picks the options that "fix all" of the PC check puts into the profile review, instead of the
    /// user's choice; the checks set it to drive the review deterministically.
    /// </summary>
    internal Func<IReadOnlyList<GamingCheck.Item>, string[]>? RecommendedOverride { get; set; }

    /// <summary>
    /// Leaves the page on screen for the light dashboard and returns a weak reference to the page
    /// left, so a check can prove that navigation released it.
    /// </summary>
    internal WeakReference AbandonPageForCheck()
    {
        var abandoned = new WeakReference(body.Controls[0]);
        ShowPage("dashboard");
        return abandoned;
    }

    /// <summary>Whole-window smoke checks: every page at three sizes, wizard bindings, undo paths.</summary>
    public static int VerifyNativeUi(string directory)
    {
        var store = CheckStore(directory);
        var harness = NewUiHarness(directory, store);
        harness.inputRegistryTarget = new KeyboardResponseTarget();
        harness.originalInputRegistry = harness.inputRegistryTarget.Read();
        // Records of the UI fixtures resolve to the fixtures; everything else to the real targets.
        using var changes = new ChangeManager(store, () => false, harness.ResolveTarget);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext(form);
        // Every page added to the content area is watched for premature and partial first paints.
        form.body.ControlAdded += harness.OnPageAdded;
        form.Shown += harness.OnShown;
        Application.Run(harness.context);
        return harness.exit;
    }

    /// <summary>Tweak page loading: reads off the UI thread, once, cancellable and never writing.</summary>
    public static int VerifyTweakResponsiveness(string directory)
    {
        var store = CheckStore(directory);
        using var release = new ManualResetEventSlim(false);
        var probe = new PageLoadProbe
        {
            reads = new(), started = new(TaskCreationOptions.RunContinuationsAsynchronously), release = release,
            directory = store.DirectoryPath, store = store, timings = [], phases = [], results = [],
            uiThread = Environment.CurrentManagedThreadId
        };
        // User settings resolve to read-only fixtures that count every read and fail on a write.
        using var changes = new ChangeManager(store, () => false, probe.eis);
        using var form = CheckForm(changes);
        probe.form = form;
        form.NavigationPhaseMeasured = probe.eit;
        form.Shown += probe.PageLoadProbe_Tick;
        // The probe closes the window at the end, which ends this loop.
        Application.Run(new ApplicationContext(form));
        return probe.failed == 0 ? 0 : 1;
    }

    /// <summary>FPS history, series comparison and capture lifecycle over a fixture history.</summary>
    public static int VerifyFpsUi(string directory)
    {
        var store = CheckStore(directory);
        var harness = new FpsHarness { results = [], directory = store.DirectoryPath, store = store, folder = Path.Combine(store.DirectoryPath, "Fps") };
        WriteFpsHistoryFixture(harness.folder);
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        // No main form: one case closes the window on purpose and the harness goes on afterwards.
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.eec, () => harness.failed);
    }

    /// <summary>Dashboard diagnostics and the security card with fixture readers.</summary>
    public static int VerifyDiagnosticUi(string directory)
    {
        var store = CheckStore(directory);
        var harness = new DiagnosticsHarness { directory = store.DirectoryPath, store = store };
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.ecv, () => harness.failed);
    }

    /// <summary>Premium session monitor: each case builds its own fixture window in a subfolder.</summary>
    public static int VerifySessionMonitor(string directory)
    {
        var store = CheckStore(directory);
        var harness = new SessionMonitorHarness { directory = store.DirectoryPath, results = [] };
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        // The root window only hosts the message loop; the fixtures drive their own windows.
        using var root = CheckForm(changes);
        harness.root = root;
        harness.context = new ApplicationContext();
        return RunHarness(root, harness.context, harness.RunSessionMonitorTests, () => harness.failed);
    }

    /// <summary>Guidance of the profile pages: readiness, fix buttons and blocked switches.</summary>
    public static int VerifyWizardGuidance(string directory)
    {
        var store = CheckStore(directory);
        var harness = new WizardGuidanceHarness { results = [], directory = store.DirectoryPath, store = store };
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.OnShown, () => harness.failed);
    }

    /// <summary>Crash report view over fixture event logs and minidumps.</summary>
    public static int VerifyCrashUi(string directory)
    {
        var store = CheckStore(directory);
        var harness = new CrashUiHarness { clock = new CrashFixtureClock(), results = [], directory = store.DirectoryPath, store = store };
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.OnShown, () => harness.failed);
    }

    /// <summary>Installed-apps catalog over fixture registry scopes; no uninstaller starts.</summary>
    public static int VerifyAppCatalogUi(string directory)
    {
        var store = CheckStore(directory);
        // The native registry view, where a real machine keeps the fixture's registrations.
        var harness = new AppCatalogChecks
        {
            primary = Environment.Is64BitOperatingSystem ? 64 : 32, results = [], directory = store.DirectoryPath, store = store
        };
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.Run, () => harness.failed);
    }

    /// <summary>AppData leftovers: on-demand scan, preview, quarantine and export over fixture folders.</summary>
    public static int VerifyLeftoverUi(string directory)
    {
        var store = CheckStore(directory);
        var harness = new LeftoverHarness { results = [], directory = store.DirectoryPath, store = store };
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.VerifyLeftoversAsync, () => harness.failed);
    }

    /// <summary>Firmware and GPU memory views with fixture readers and a guarded restart command.</summary>
    public static int VerifyPlatformUi(string directory)
    {
        var store = CheckStore(directory);
        var harness = new PlatformHarness
        {
            clock = new CrashFixtureClock(), gpu = SelfTests.MemoryFixture(), good = SelfTests.FirmwareFixture(), audits = [],
            results = [], directory = store.DirectoryPath, store = store
        };
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.ehk, () => harness.failed);
    }

    /// <summary>
    /// Memory of the window: one sample at start and one after each sidebar page, taken after a full
    /// collection, written to memory-probe.json. Returns 0 when every page opened.
    /// </summary>
    public static int ProbeNativeMemory(string directory)
    {
        var store = CheckStore(directory);
        var harness = NewUiHarness(directory, store);
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        RunHarness(form, harness.context, harness.Memory, () => harness.exit);
        return harness.exit;
    }

    /// <summary>
    /// Navigates every sidebar page the given number of cycles and checks that the window stays
    /// usable, releases the pages it leaves, reuses its fonts and writes nothing.
    /// </summary>
    public static int StressNativeUi(string directory, int cycles)
    {
        var store = CheckStore(directory);
        var harness = NewUiHarness(directory, store);
        harness.cycles = cycles;
        using var changes = new ChangeManager(store, () => false, Platform.TargetFor);
        using var form = CheckForm(changes);
        harness.form = form;
        harness.context = new ApplicationContext();
        return RunHarness(form, harness.context, harness.Stress, () => harness.failed);
    }

    /// <summary>The data folder of a check and its change journal.</summary>
    private static ChangeStore CheckStore(string directory)
    {
        Directory.CreateDirectory(directory);
        return new ChangeStore(directory);
    }

    /// <summary>A window for the checks: invisible, never activated, no hotkeys and no dialogs.</summary>
    private static MainForm CheckForm(ChangeManager changes, string? page = null)
    {
        var form = new MainForm(changes);
        form.ConfigureSilentChecks(page);
        return form;
    }

    private static UiHarness NewUiHarness(string directory, ChangeStore store) => new()
    {
        results = [], directory = store.DirectoryPath, store = store, fixtures = new(StringComparer.Ordinal),
        output = new StringBuilder(), timings = [], exit = 1
    };

    /// <summary>
    /// Shows the window, starts the harness on its first Shown and pumps messages until the harness
    /// ends the context; the result is 0 when the harness counted no failure.
    /// </summary>
    private static int RunHarness(MainForm form, ApplicationContext context, EventHandler shown, Func<int> failures)
    {
        form.Shown += shown;
        form.Show();
        Application.Run(context);
        return failures() == 0 ? 0 : 1;
    }

    /// <summary>
    /// The FPS history the FPS harness reads: three runs before and three after a change of the
    /// same game and scene (short runs, so no 0.1% data), and one summary that is not valid JSON.
    /// </summary>
    private static void WriteFpsHistoryFixture(string folder)
    {
        Directory.CreateDirectory(folder);
        var start = new DateTime(2026, 11, 8, 12, 0, 0, DateTimeKind.Utc);
        for (int i = 0; i < 6; i++)
        {
            var side = i < 3 ? "before" : "after";
            var name = side + "-" + (i % 3 + 1);
            var result = new FpsResult
            {
                Utc = start.AddMinutes(i), Process = "fixture-game", Identity = "fixture-game:" + i, Csv = name + ".csv",
                SwapChain = "fixture", Scenario = "Scena testowa", Configuration = side == "before" ? "Przed zmianami" : "Po zmianach",
                Frames = 600, AverageFps = 140 + i, Low1Percent = 90 + i, P99Ms = 11.5 - i * 0.1, DurationSeconds = 60
            };
            var file = Path.Combine(folder, name + ".json");
            File.WriteAllText(file, Json.Encode(result));
            File.SetLastWriteTimeUtc(file, result.Utc);
        }
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{");
    }

    private sealed partial class UiHarness
    {
        /// <summary>Sidebar pages the stress run and the memory probe visit.</summary>
        static readonly string[] SidebarPages = NavigationLayout.SelectMany(group => group.Items).Select(item => item.Page).Append("settings").ToArray();

        public int cycles;

        /// <summary>Runs the smoke checks; their own finally writes the results and closes the window.</summary>
        internal async void OnShown(object? sender, EventArgs e)
        {
            try { await Native(); }
            catch (Exception error)
            {
                // Only a failure of the final write can end up here; the window must still close.
                Console.WriteLine("FAIL native_ui_harness: " + error.Message);
                if (!form.IsDisposed) form.Close();
            }
        }

        internal async void Stress(object? sender, EventArgs e)
        {
            var samples = new List<object>();
            var left = new List<WeakReference>();
            var baselineFonts = -1;
            try
            {
                await Ready();
                await Step("native_stress_navigation_stays_usable_for_" + cycles + "_cycles", async () =>
                {
                    for (int cycle = 1; cycle <= cycles; cycle++)
                    {
                        foreach (var page in SidebarPages) await Visit(page, cycle, left);
                        // Fonts are cached per family, size and style, so one full cycle creates all.
                        if (cycle == 1) baselineFonts = form.uiFonts.Count;
                        samples.Add(MemorySample("cycle " + cycle));
                    }
                });
                await Step("native_stress_releases_left_pages_and_reuses_fonts", async () =>
                {
                    await Visit("dashboard", cycles + 1, left);
                    await Task.Delay(15);
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                    var retained = left.Count(page => page.IsAlive);
                    samples.Add(MemorySample("after collection"));
                    Require(retained == 0, "Pages left by navigation are still retained: " + retained + " of " + left.Count);
                    Require(baselineFonts < 0 || form.uiFonts.Count == baselineFonts, "Repeated navigation keeps allocating fonts: " + baselineFonts + " → " + form.uiFonts.Count);
                });
                await Step("native_stress_is_read_only_and_silent", () =>
                {
                    Require(store.Records.Count == 0 && !File.Exists(Path.Combine(directory, "changes.json")), "Navigation wrote the journal");
                    Require(form.SilentChecks && form.Opacity == 0 && !form.ShowInTaskbar && form.ShowWithoutActivation && !form.overlayHotkey,
                        "Stress run showed, activated or took a hotkey");
                    return Task.CompletedTask;
                });
            }
            catch (Exception error)
            {
                failed++;
                results.Add(new { Name = "native_stress_harness", Ok = false, Detail = error.ToString() });
            }
            finally
            {
                File.WriteAllText(Path.Combine(directory, "stress-ui-results.json"),
                    Json.Encode(new { ok = failed == 0, failed, cycles, pages = SidebarPages, results, samples, timings }));
                form.Close();
                context.ExitThread();
            }
        }

        internal async void Memory(object? sender, EventArgs e)
        {
            var samples = new List<object>();
            try
            {
                await Ready();
                samples.Add(Collected("start"));
                foreach (var page in SidebarPages)
                {
                    await Visit(page, 1, null);
                    samples.Add(Collected(page));
                }
                await Visit("dashboard", 2, null);
                samples.Add(Collected("dashboard after all pages"));
                exit = 0;
            }
            catch (Exception error)
            {
                output.AppendLine("FAIL " + error);
                Console.WriteLine("FAIL native_memory_probe: " + error.Message);
            }
            finally
            {
                File.WriteAllText(Path.Combine(directory, "memory-probe.json"),
                    Json.Encode(new { ok = exit == 0, samples, timings, error = output.ToString() }));
                form.Close();
                context.ExitThread();
            }
        }

        /// <summary>Opens a page, waits until it settled and checks that it built and replaced the previous one.</summary>
        async Task Visit(string page, int cycle, List<WeakReference>? left)
        {
            var previous = form.body.Controls.Count > 0 ? form.body.Controls[0] : null;
            var clock = Stopwatch.StartNew();
            form.ShowPage(page);
            await Ready();
            timings.Add(new { Cycle = cycle, Page = page, Milliseconds = clock.Elapsed.TotalMilliseconds });
            Require(form.lastPageError is null, page + " (" + cycle + "): " + form.lastPageError);
            Require(form.body.Controls.Count == 1 && (previous is null || previous.IsDisposed), page + " (" + cycle + "): previous page was retained");
            if (previous is not null) left?.Add(new WeakReference(previous));
        }

        /// <summary>A memory sample taken after a full collection.</summary>
        object Collected(string label)
        {
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            return MemorySample(label);
        }

        object MemorySample(string label)
        {
            using var process = Process.GetCurrentProcess();
            process.Refresh();
            return new
            {
                Label = label,
                WorkingSetMb = Math.Round(process.WorkingSet64 / 1048576.0, 1),
                PrivateMb = Math.Round(process.PrivateMemorySize64 / 1048576.0, 1),
                ManagedMb = Math.Round(GC.GetTotalMemory(false) / 1048576.0, 1),
                process.HandleCount,
                UiFonts = form.uiFonts.Count
            };
        }
    }

    private sealed partial class WizardGuidanceHarness
    {
        internal static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }
    }
}
