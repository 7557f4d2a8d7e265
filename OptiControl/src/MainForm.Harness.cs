namespace OptiControl;

/// <summary>
/// Shared parts of the built-in UI-check harnesses. Each harness drives a silent MainForm over a
/// throw-away data folder: the form, the folder and its change store, the message-loop context
/// to end, the failure count and the result list written as JSON. The short names (bk*, ec*,
/// eg*, eh*) are the names the harness bodies call the same helpers by.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>One result entry of a harness run: test name, passed, detail.</summary>
    private sealed record ad<TName, TPassed, TDetail>(TName name, TPassed passed, TDetail error);

    // The fixture helpers of MainForm.HarnessFixtures.cs under the names the harness bodies use.
    private static UninstallReview bkf(InstalledApp app) => ReviewFixtureUninstall(app);
    private static void bkg(bool value, string message) => AssertUninstallFixture(value, message);
    private static DiagnosticScanResult bkj(bool available) => CreateSecurityScanFixture(available);
    private static void bkk(bool condition, string message) => AssertSecurityFixture(condition, message);
    private static void bkl(bool condition, string message) => AssertSessionMonitor(condition, message);
    private static void bkm(bool value, string message) => AssertFixtureValue(value, message);
    private static void bkn(bool value, string message) => AssertFixtureFlag(value, message);

    /// <summary>Crash report view checks (--ui-crash-test).</summary>
    private sealed partial class CrashUiHarness
    {
        internal Task Step(string name, Func<Task> run) => RunCase(name, run);
        internal Task Wait() => WaitForPage();
        /// <summary>Opens the diagnostics section, where the crash report lives, and lets it settle.</summary>
        internal Task Ready() => OpenDiagnostics();
        internal static void Ok(bool condition, string message) => AssertCrashFixture(condition, message);
        internal Button Control(string name) => FindButton(name);
        internal DataGridView Grid(string name) => FindGrid(name);
        internal Control Lbl(string name) => FindControl(name);
        internal void SetSource(CrashFixtureSource source) => UseCrashSource(source);
        internal static CrashFixtureSource Fixture(bool partial) => CreateCrashFixtureSource(partial);
    }

    /// <summary>Installed-apps catalog checks (--ui-app-catalog-test).</summary>
    private sealed partial class AppCatalogChecks
    {
        internal Task settle() => WaitForPage();
        internal Task check(string name, Func<Task> run) => RunCheck(name, run);
        internal AppFixtureSource sourceFixture(bool partial) => FixtureSource(partial);
        internal void fixture(AppFixtureSource source) => UseFixture(source);
        internal Task openApps() => OpenAppsPage();
        internal Task scan() => ReadApps();
        internal Task drain() => WaitForUninstall();
        internal static void must(bool value, string message) => AssertUninstallFixture(value, message);
        internal Control control(string name) => FindControl(name);
        internal Button button(string name) => FindButton(name);
        internal DataGridView rows() => AppsList();
        internal void visibleRow(string key) => SelectApp(key);
        internal InstalledApp fixtureApp() => FixtureApp();
        internal static UninstallReview review(InstalledApp app) => ReviewFixtureUninstall(app);
    }

    /// <summary>AppData leftover checks (--ui-leftover-test).</summary>
    private sealed partial class LeftoverHarness
    {
        internal Task StepAsync(string name, Func<Task> action) => efd(name, action);
        /// <summary>Waits for the page load and every page read.</summary>
        internal Task WaitReadsAsync() => efe();
        /// <summary>Waits until the window operation started by a click has finished.</summary>
        internal Task WaitPageAsync() => efi();
        internal static void Check(bool value, string message) => AssertFixtureValue(value, message);
        internal Button FindButton(string name) => eez(name);
        internal Control FindControl(string name) => efa(name);
        internal DataGridView FindGrid(string name = "left-folders") => efb(name);
        internal ComboBox HistoryBox() => efc();
        internal Task VerifyLeftoverScanAsync(LeftoverScanner scanner) => eff(scanner);
        internal Task ConfigureLeftoversAsync() => efg();
        internal Task PreviewLeftoversAsync() => efh();
        internal void SelectLeftover(string name) => efj(name);
    }

    /// <summary>Firmware and GPU memory platform checks (--ui-platform-test).</summary>
    private sealed partial class PlatformHarness
    {
        public Func<Task>? egi, egj, egk, egl, egm, egp, egq, egr, egs;
        public Func<CancellationToken, Task<FirmwareSnapshot>>? egn;
        public Func<string, string[], Task>? ego;

        internal GpuMemoryReport egt() => GpuReport();
        internal void egu() => Harness();
        internal Button eha(string name) => FindButton(name);
        internal Control ehb(string name) => FindControl(name);
        internal DataGridView ehc() => FindGrid();
        internal Task ehd(string name, Func<Task> action) => StepAsync(name, action);
        internal Task ehe() => WaitPageAsync();
        internal Task ehf() => OpenPlatformAsync();
    }

    /// <summary>Tweak page loading checks (--ui-responsiveness-test).</summary>
    private sealed partial class PageLoadProbe
    {
        internal Task Flush() => eiv();
        internal static void Assert(bool condition, string message) => AssertFixtureCondition(condition, message);
    }

    /// <summary>Premium session monitor checks (--ui-session-monitor-test).</summary>
    private sealed partial class SessionMonitorHarness
    {
        internal Task RunCaseAsync(string name, Func<Task> run) => Case(name, run);
        internal SessionMonitorFixture CreateFixture(string name) => Fixture(name);
        internal static void Expect(bool condition, string message) => AssertSessionMonitor(condition, message);
    }

    /// <summary>Whole-window smoke checks (--ui-smoke-test).</summary>
    private sealed partial class UiHarness
    {
        internal static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        internal static void Ck(bool condition, string message) => Require(condition, message);

        /// <summary>Checks the page just shown once it has painted and settled.</summary>
        internal Task ElementVisiblePaint(string label, Control? previous = null) => VerifyPage(label, previous!);
    }

    /// <summary>Dashboard diagnostics and security card checks (--ui-diagnostics-test).</summary>
    private sealed partial class DiagnosticsHarness
    {
        public List<object> results = [];
        public int failed;
        public MainForm form = null!;
        public string directory = "";
        public ChangeStore store = null!;
        public ApplicationContext context = null!;
        public Func<Task>? eck, ecl, ecm, ecn, eco, ecp, ecq;

        /// <summary>Runs one test; a failure is counted and recorded, and the next test still runs.</summary>
        internal async Task ecr(string name, Func<Task> run)
        {
            try
            {
                await run();
                results.Add(new ad<string, bool, string>(name, true, ""));
                Console.WriteLine("PASS " + name);
            }
            catch (Exception ex)
            {
                failed++;
                results.Add(new ad<string, bool, string>(name, false, ex.ToString()));
                Console.WriteLine("FAIL " + name + ": " + ex.Message);
            }
        }

        internal Button ecs(string name) => Walk(form.body).OfType<Button>().Single(b => b.Name == name);

        internal string ect(string name) => Walk(form.body).Single(c => c.Name == name).Text;

        /// <summary>Waits for the page load and every page read, each up to thirty seconds.</summary>
        internal async Task ecu()
        {
            form.body.Refresh();
            await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
            await Task.WhenAll(form.pageReads.Values.ToArray()).WaitAsync(TimeSpan.FromSeconds(30));
        }
    }
}
