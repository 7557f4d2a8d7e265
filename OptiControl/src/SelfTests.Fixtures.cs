namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// Texts checked for an English translation: same lists the Polish texts allowed to stay
    /// unchanged, missing collects the ones without a translation.
    /// </summary>
    private struct PolishGaps
    {
        public HashSet<string> same;
        public List<string> missing;
    }

    /// <summary>
    /// A cleanup service over one fixture TEMP root (directory) with its quarantine data in store;
    /// manifests land in store\Cleanup\{batch}\manifest.json.
    /// </summary>
    private static (string directory, CleanupService service, string store) CleanupFixture(string directory, string name)
    {
        var root = Path.Combine(directory, name + "-" + Guid.NewGuid().ToString("N") + "-root");
        var data = Path.Combine(directory, name + "-" + Guid.NewGuid().ToString("N") + "-data");
        Directory.CreateDirectory(root);
        return (root, new CleanupService(data, new Dictionary<string, string> { ["TEMP test"] = root }), data);
    }
}

internal static partial class SelfTests
{
    /// <summary>Arguments that start this program as the idle test worker (it exits by itself after 20 s).</summary>
    private static string[] ControlArguments() => FixtureWorkerArguments();
    private static string[] ccq() => ControlArguments();

    /// <summary>A planned change from the target's current value, as a profile preview makes it.</summary>
    private static PlannedChange Planned(FakeTarget target, string desired, Guid? previous) => Change(target, desired, previous);
    private static PlannedChange ccc(FakeTarget target, string desired) => Change(target, desired);

    private static UninstallReview Review(InstalledApp app) => AppReview(app);

    /// <summary>A journal in its own folder under the system temp directory.</summary>
    private static ChangeStore NewStore() => new(Path.Combine(Path.GetTempPath(), "optictl-staged-" + Guid.NewGuid().ToString("N")));

    /// <summary>Predicates over the logged bcdedit command lines (BcdAndDebloatFixture.jeb).</summary>
    private sealed class BcdCommandPredicates
    {
        public static readonly BcdCommandPredicates her = new();
        public bool ikg(string command) => SetOrExportCommand(command);
        public bool ikh(string command) => ExportCommand(command);
        public bool iki(string command) => SetCommand(command);
        public bool ikj(string command) => ExportCommandSecond(command);
        public bool ikk(string command) => ExportCommandThird(command);
        public bool ikl(string command) => SetCommandSecond(command);
        public bool ikm(string command) => DeleteValueCommand(command);
    }

    private sealed partial class TestRun
    {
        public string directory = null!;
        public Guid sessionPlan = Guid.NewGuid();
        public ProcessRow backgroundRow = new() { Id = 200, StartedUtcTicks = 200 };

        /// <summary>A fake target at "1" with a non-admin manager over its own journal.</summary>
        internal (ChangeStore, ChangeManager, FakeTarget) Fixture(string name)
        {
            var target = new FakeTarget();
            var store = new ChangeStore(Path.Combine(directory, name + "-" + Guid.NewGuid().ToString("N")));
            return (store, new ChangeManager(store, () => false, _ => target), target);
        }
    }

    private sealed partial class RegressionSuite { public string directory = null!; }
    private sealed partial class BcdAndDebloatFixture { public string directory = null!; }
    private sealed partial class Fixture { public string directory = null!; }

    private sealed partial class StartupFixture
    {
        public string directory = null!;
        internal ChangeStore jwm() => new(Path.Combine(directory, "startup-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>Display payload checks of DisplayModeFixture.jiy: every Apply goes through a non-admin manager.</summary>
    private sealed class DisplayPayloadChecks
    {
        public DisplayModeFixture jju = null!;
        public DisplayModeTarget target = null!;
        public DisplaySnapshot baseState = null!;
        internal void Apply(DisplaySnapshot state) => new ChangeManager(jju.jiu(), () => false, _ => target).Apply(target, Json.Encode(state));
        /// <summary>A stored mode changed to a rate other than the current one.</summary>
        internal void jjw() => Apply(baseState with { Stored = baseState.Stored with { Hertz = 240 } });
        /// <summary>The valid 144 Hz change, for the driver test to refuse.</summary>
        internal void jjx() => Apply(baseState);
    }

    private sealed class InvalidDisplayModeCase
    {
        public DisplayPayloadChecks jjz = null!;
        public DisplayTiming mode = null!;
        internal void jka() => jjz.Apply(jjz.baseState with { Current = mode });
    }
}

internal static partial class SelfTests
{
    /// <summary>
    /// Firmware evidence as a caller describes it, where a missing error text (null) means no
    /// error; it converts to the FirmwareEvidence the reader reports, with an empty text instead.
    /// </summary>
    private sealed record FirmwareSupportEvidence(uint? Mode, string? ModeError, ulong? OsIndicationsSupported, string? SupportError)
    {
        public static implicit operator FirmwareEvidence(FirmwareSupportEvidence evidence) =>
            new(evidence.Mode, evidence.ModeError ?? "", evidence.OsIndicationsSupported, evidence.SupportError ?? "");
    }
}
