/*
 * Self-test fixtures and checks for reading the installed-app catalog, building uninstall plans
 * and several native or platform helpers. Each check calls production code with crafted inputs and
 * uses Require or MustFail to state the expected outcome, so the checks define the contracts those
 * helpers must keep. Delegate fields supply shared fixture data and predicates. RunAppUninstall
 * registers its named checks through the record callback. Each check clears the synchronization
 * context while it runs, and the checks share one fixture clock and one sample app.
 */
using System.Runtime.InteropServices;

namespace OptiControl
{
    internal static partial class SelfTests
    {
        /// <summary>
        /// Crash rows around a [from, until] window: one in-window pair, a duplicate of record 2,
        /// rows one tick outside each bound, a row with no timestamp, a row whose Id is overridden
        /// to 999, and a row from another log.
        /// </summary>
        private static readonly Func<string, DateTimeOffset, DateTimeOffset, CancellationToken, CrashLogRead> CrashWindowRows = (log, from, until, _) =>
            new CrashLogRead(log, CrashReadState.Read, [
                FixtureCrashEvent(log, 1, from, "fixture"), FixtureCrashEvent(log, 2, until, "fixture"), FixtureCrashEvent(log, 2, until, "fixture"),
                FixtureCrashEvent(log, 3, from.AddTicks(-1), "fixture"), FixtureCrashEvent(log, 4, until.AddTicks(1), "fixture"),
                FixtureCrashEvent(log, 5, null, "fixture"), FixtureCrashEvent(log, 6, until, "fixture") with { Id = 999 },
                FixtureCrashEvent("foreign", 7, until, "fixture")], "", false);

        /// <summary>
        /// Expects only records 2, 1 and 5 to survive, newest first with the timestamp-less row
        /// last. Records 3 and 4 fall outside the window, and the duplicate of 2 is collapsed.
        /// Record 6 with the altered Id and record 7 from the foreign log are dropped.
        /// </summary>
        private static readonly Func<CrashLogRead, bool> ExpectedCrashOrder = l => l.Events.Select(e => e.RecordId).SequenceEqual(new long?[] { 2, 1, 5 });

        private static readonly Func<CrashEventRow, bool> MissingTimestamp = e => !e.TimeUtc.HasValue;

        private static readonly Func<bool> NeverFirst = () => false;

        private static readonly Func<string, bool> SetOrExportCommand = c => c.StartsWith("/set") || c.StartsWith("/export");

        private static readonly Func<string, bool> ExportCommand = c => c.StartsWith("/export");

        private static readonly Func<string, bool> SetCommand = c => c.StartsWith("/set");

        private static readonly Func<string, bool> ExportCommandSecond = c => c.StartsWith("/export");

        private static readonly Func<string, bool> ExportCommandThird = c => c.StartsWith("/export");

        private static readonly Func<string, bool> SetCommandSecond = c => c.StartsWith("/set");

        private static readonly Func<string, bool> DeleteValueCommand = c => c.StartsWith("/deletevalue");

        private static readonly Func<bool> NeverSecond = () => false;

        private static readonly Func<bool> NeverThird = () => false;

        /// <summary>
        /// Returns one app only for the HKCU hive and an empty but successfully read part for every
        /// other hive, so exactly one scope per view contributes rows.
        /// </summary>
        private static readonly Func<string, int, CancellationToken, AppCatalogPart> CurrentUserFixtureScope = (h, v, _) =>
            new AppCatalogPart(h, v, AppReadState.Read, h == "HKCU" ? new[] { AppFixtureSource.App("Fixture", h, v) } : [], "", false);

        /// <summary>
        /// The first scenario fails once with the sharing-tagged IOException and once with
        /// UnauthorizedAccessException, then succeeds. It expects exactly three attempts and waits
        /// of 15 then 30.
        /// </summary>
        private static readonly Action ManifestReplaceRetries = () =>
        {
            int attempts = 0;
            List<int> waits = [];
            CleanupService.ReplaceManifest("temp", "manifest", (from, to) =>
            {
                Require(from == "temp" && to == "manifest", "Retry changed target");
                attempts++;
                if (attempts == 1)
                    throw new IOException("fixture sharing", unchecked((int)0x80070020));
                if (attempts == 2)
                    throw new UnauthorizedAccessException("fixture access");
            }, waits.Add);
            Require(attempts == 3 && waits.SequenceEqual(new[] { 15, 30 }), "Transient atomic rename did not retry boundedly");
            // Counters are reset so each scenario's attempts and waits are judged on their own.
            attempts = 0;
            waits.Clear();
            // A failure tagged as a full disk must be raised at once: one attempt and no wait.
            MustFail(() => CleanupService.ReplaceManifest("temp", "manifest", (_, _) =>
            {
                attempts++;
                throw new IOException("fixture full disk", unchecked((int)0x80070070));
            }, waits.Add));
            Require(attempts == 1 && waits.Count == 0, "Nontransient disk failure retried");
            attempts = 0;
            waits.Clear();
            // A lock failure that never clears must stop after three attempts with two waits and
            // still surface as a failure.
            MustFail(() => CleanupService.ReplaceManifest("temp", "manifest", (_, _) =>
            {
                attempts++;
                throw new IOException("fixture locked", unchecked((int)0x80070021));
            }, waits.Add));
            Require(attempts == 3 && waits.Count == 2, "Permanent lock looped or was called success");
        };

        private static readonly Action PrivilegeRestore = () =>
        {
            // A one-entry TOKEN_PRIVILEGES is a 4-byte count, an 8-byte LUID and 4-byte
            // attributes, which gives 16 bytes with Attributes at offset 12.
            Require(Marshal.SizeOf<FirmwarePrivilegeLease.Luid>() == 8 && Marshal.SizeOf<FirmwarePrivilegeLease.State>() == 16
                && Marshal.OffsetOf<FirmwarePrivilegeLease.State>("Attributes").ToInt32() == 12, "TOKEN_PRIVILEGES ABI mismatch");
            int calls = 0;
            // A default state has Count 0, and restoring it must not invoke the apply callback at
            // all.
            FirmwarePrivilegeLease.Restore(default(FirmwarePrivilegeLease.State), _ => calls++);
            Require(calls == 0, "Already-enabled unchanged privilege was forcibly disabled");
            // The LUID mixes a positive low part with a negative high part so that any field swap
            // or sign change breaks the Equals check.
            FirmwarePrivilegeLease.State state = new() { Count = 1, Id = new FirmwarePrivilegeLease.Luid { Low = 123, High = -4 }, Attributes = 0x80000000 };
            FirmwarePrivilegeLease.Restore(state, restored =>
            {
                calls++;
                Require(restored.Equals(state), "Previous token attributes/LUID altered");
            });
            // A count other than one must throw before applying anything, which keeps calls at 1.
            MustFail(() => FirmwarePrivilegeLease.Restore(state with { Count = 2 }, _ => calls++));
            Require(calls == 1, "Invalid previous-state count applied");
        };

        private static readonly Action GpuDescriptorLayout = () =>
        {
            // SIZE_T fields are 8 bytes only in a 64-bit process, which is why IntPtr.Size is
            // checked together with the struct sizes.
            Require(IntPtr.Size == 8 && Marshal.SizeOf<NativeGpuMemory.AdapterDesc>() == 312 && Marshal.SizeOf<NativeGpuMemory.Luid>() == 8, "Unexpected DXGI ABI size");
            // The description is 128 UTF-16 chars, so VendorId sits at 256. Four 4-byte IDs bring
            // DedicatedVideo to 272. Three 8-byte sizes bring Id to 296, and Flags follows the
            // 8-byte LUID at 304, padded to 312.
            Require(Marshal.OffsetOf<NativeGpuMemory.AdapterDesc>("VendorId").ToInt32() == 256 && Marshal.OffsetOf<NativeGpuMemory.AdapterDesc>("DedicatedVideo").ToInt32() == 272
                && Marshal.OffsetOf<NativeGpuMemory.AdapterDesc>("Id").ToInt32() == 296 && Marshal.OffsetOf<NativeGpuMemory.AdapterDesc>("Flags").ToInt32() == 304, "DXGI descriptor offsets mismatched");
        };

        private static readonly Action GpuMemoryWording = () =>
        {
            GpuMemoryEvidence evidence = MemoryFixture();
            Require(evidence.CpuVisibleVram && evidence.RebarText == "Pośrednia wskazówka ReBAR" && evidence.Explanation.Contains("nie odczyt bitu PCIe") && evidence.UploadText == "Dostępne",
                "Positive capability overclaimed ReBAR bit or hidden");
            // Each variant removes one condition from the positive baseline: software adapter, UMA
            // true or unknown, zero or two nodes, upload false or unknown, an error, or zero
            // dedicated bytes. Every variant must fall back to the undetermined wording rather
            // than a definite state.
            foreach (GpuMemoryEvidence e in new[] { evidence with { Software = true }, evidence with { Uma = true }, evidence with { Uma = null }, evidence with { Nodes = 0 }, evidence with { Nodes = 2 },
                evidence with { Upload = false }, evidence with { Upload = null }, evidence with { Error = "fixture" }, evidence with { DedicatedBytes = 0 } })
                Require(!e.CpuVisibleVram && e.RebarText == "Stan ReBAR nieustalony", "Negative/UMA/multinode/unknown became definite ReBAR disabled/enabled");
            Require((evidence with { Uma = true }).Explanation.Contains("nie dowodzą") && (evidence with { Upload = false }).Explanation.Contains("nie dowodzą wyłączenia"), "Negative evidence misleading");
        };

        private static readonly Action PlatformWorkerCommand = () =>
        {
            // With the dotnet host, the DLL path containing a space must stay a single argument,
            // followed by the worker flag and the mode.
            Require(((ReadOnlySpan<string>)PlatformReadWorker.Command(@"C:\Program Files\dotnet\dotnet.exe", @"C:\A b\OptiControl.dll", "firmware").Item2)
                .SequenceEqual([@"C:\A b\OptiControl.dll", "--platform-read-worker", "firmware"]), "Dotnet host quoting/args changed");
            // With an apphost executable, the DLL argument is ignored and only the flag and mode
            // are passed.
            Require(((ReadOnlySpan<string>)PlatformReadWorker.Command(@"C:\A b\OptiControl.exe", "unused", "gpu-memory").Item2)
                .SequenceEqual(["--platform-read-worker", "gpu-memory"]), "Apphost args incorrect");
            // Unknown modes, an empty mode and a mode with an extra token must all be rejected.
            foreach (string bad in new[] { "restart", "write", "", "firmware /r" })
                MustFail(() => PlatformReadWorker.Command("app.exe", "app.dll", bad));
        };

        /// <summary>
        /// Builds evidence with a distinct identity per index and upload unavailable, so callers
        /// can create several non-equal adapters.
        /// </summary>
        private static readonly Func<int, GpuMemoryEvidence> UploadlessEvidence = i => MemoryFixture() with { Identity = i.ToString(), Upload = false };

        private static readonly Func<GpuMemoryEvidence, bool> UploadRefused = a => a.Upload == false && !a.CpuVisibleVram;

        private static readonly Action CloseProtection = () =>
        {
            // Checked for every CloseReason value. The first flag alone always requires waiting.
            // With both flags set, waiting is required except for WindowsShutDown.
            foreach (System.Windows.Forms.CloseReason reason in Enum.GetValues<System.Windows.Forms.CloseReason>())
            {
                Require(!MainForm.MustWaitBeforeClosing(false, false, reason) && MainForm.MustWaitBeforeClosing(true, false, reason), "Ordinary busy close protection changed");
                Require(MainForm.MustWaitBeforeClosing(true, true, reason) == (reason != System.Windows.Forms.CloseReason.WindowsShutDown), "Own restart bypassed unrelated close or blocked Windows shutdown");
            }
        };

        private static readonly Func<double> FixedSessionLoad = () => 12.5;

        private static readonly Func<SessionConsumer, bool> NotIdleOrNotepad = c => c.Name != "Idle" && c.Name != "notepad";

        private static readonly Func<string, bool> MentionsDefender = h => h.Contains("Defender");

        private static readonly Func<string, bool> MentionsBrowser = h => h.Contains("Przeglądarka");

        private static readonly Func<SessionConsumer, bool> NotTiWorker = c => c.Name != "TiWorker";

        private static readonly Func<double> UnitSessionLoad = () => 1d;

        /// <summary>
        /// Registers the app catalog and uninstall checks. views is the number of registry views
        /// read per hive, and primary is the view that the sample app and several fixtures use.
        /// </summary>
        internal static void RunAppUninstall(Action<string, Action> record, CrashFixtureClock clock, int views, int primary)
        {
            InstalledApp sample = AppFixtureSource.App("Fixture", "HKCU", primary);
            // Clears the SynchronizationContext around each check so that blocking on ReadAsync
            // with GetResult cannot wait on a context that never runs its continuations. The
            // previous context is restored in finally, even when the check throws.
            void Record(string name, Action run) => record(name, () =>
            {
                SynchronizationContext? context = SynchronizationContext.Current;
                try { SynchronizationContext.SetSynchronizationContext(null); run(); }
                finally { SynchronizationContext.SetSynchronizationContext(context); }
            });
            // Builds a fresh catalog per call and blocks for the report, so every Read reads the
            // shared clock once more.
            AppCatalogReport Read(AppFixtureSource source) => new AppUninstallCatalog(source, clock).ReadAsync().GetAwaiter().GetResult();
            AppFixtureSource RegistrationSource() => new() { OnRead = _ => sample.Registration };
            UninstallPlan SamplePlan() => Review(sample).Plan;
            Record("NativeRegistrationParser", () =>
            {
                // Values cover both typed and loose registry shapes. EstimatedSize is the Int32
                // -1, which a DWORD read yields for 0xFFFFFFFF.
                Dictionary<string, object> values = new()
                {
                    ["DisplayName"] = "Gra", ["DisplayVersion"] = "1", ["Publisher"] = "Vendor", ["UninstallString"] = "cmd",
                    ["EstimatedSize"] = -1, ["NoRemove"] = 1, ["WindowsInstaller"] = 1
                };
                AppRegistration registration = NativeAppCatalogSource.Parse(n => values.GetValueOrDefault(n));
                // The Int32 -1 must be reinterpreted as the unsigned value uint.MaxValue
                // (4294967295) rather than rejected. A SystemComponent that is absent must read as
                // false.
                Require(registration.Name == "Gra" && registration.Version == "1" && registration.Publisher == "Vendor" && registration.Command == "cmd" && registration.EstimatedKiB == uint.MaxValue
                    && registration.NoRemove && registration.WindowsInstaller && !registration.SystemComponent, "Registry data was coerced or lost");
                Require(NativeAppCatalogSource.Parse(_ => null) is null, "Nameless entry became an app");
                // Each field in turn is replaced with a string array. The parse must keep the app,
                // name the field in MetadataIssue and block launch. The original value is then put
                // back for the next field.
                foreach (string field in new[] { "DisplayName", "Publisher", "UninstallString", "NoRemove", "EstimatedSize" })
                {
                    object? old = values.GetValueOrDefault(field);
                    values[field] = new[] { "invalid" };
                    AppRegistration invalid = NativeAppCatalogSource.Parse(n => values.GetValueOrDefault(n));
                    Require(invalid.MetadataIssue.Contains(field) && !Review(sample with { Registration = invalid }).CanLaunch, "Malformed field erased app, hid problem or allowed launch");
                    values[field] = old!;
                }
                // 4294967296 needs a QWORD and must survive unchanged above the DWORD range.
                values["EstimatedSize"] = 4294967296L;
                Require(NativeAppCatalogSource.Parse(n => values.GetValueOrDefault(n)).EstimatedKiB == 4294967296L, "QWORD estimate lost");
                // A negative Int64, unlike the Int32 case above, has no unsigned reading, so the
                // estimate becomes null and is reported.
                values["EstimatedSize"] = -1L;
                AppRegistration signed = NativeAppCatalogSource.Parse(n => values.GetValueOrDefault(n));
                Require(signed.EstimatedKiB is null && signed.MetadataIssue.Contains("EstimatedSize"), "Invalid size became a real estimate");
                values["EstimatedSize"] = 10;
                // The embedded NUL must become U+FFFD instead of cutting the name. An integer
                // InstallDate is the wrong type, so it becomes an empty string and is reported.
                values["DisplayName"] = "Gra\0Fixture";
                values["InstallDate"] = 20261108;
                AppRegistration malformedSubfield = NativeAppCatalogSource.Parse(n => values.GetValueOrDefault(n));
                Require(malformedSubfield.Name == "Gra�Fixture" && malformedSubfield.InstallDate == "" && malformedSubfield.MetadataIssue.Contains("DisplayName")
                    && malformedSubfield.MetadataIssue.Contains("InstallDate") && !Review(sample with { Registration = malformedSubfield }).CanLaunch,
                    "Malformed display/date erased app, fabricated metadata or allowed action");
            });
            Record("ValidationBoundaries", () =>
            {
                AppRegistration value = sample.Registration;
                // Inclusive limits: a 2048-char name, a 32767-char command and a size of 0 must
                // all pass. The next loop checks one past each limit.
                Require(AppUninstallCatalog.Valid(value with { Name = new('x', 2048), Command = new('a', 32767), EstimatedKiB = 0 }), "Boundary values rejected");
                foreach (AppRegistration invalid in new[] { value with { Name = new('x', 2049) }, value with { Command = new('x', 32768) }, value with { Name = " " }, value with { Publisher = "a\0b" }, value with { EstimatedKiB = -1 } })
                    Require(!AppUninstallCatalog.Valid(invalid), "Invalid metadata accepted");
            });
            Record("SourceMergeFailuresAndEmptyStates", () =>
            {
                AppFixtureSource failures = new()
                {
                    OnScope = (h, v, _) => h == "HKLM"
                        ? throw new UnauthorizedAccessException("fixture denied")
                        : new(h, v, AppReadState.Partial, [AppFixtureSource.App("Fixture", h, v)], "fixture row error", false)
                };
                int clockReads = clock.Reads;
                AppCatalogReport merged = Read(failures);
                // Two hives times views gives the source count. The clock must be read exactly
                // once per report, and its value is stamped as CapturedUtc.
                Require(merged.Sources.Count == views * 2 && failures.ScopeCalls == views * 2 && clock.Reads == clockReads + 1 && merged.CapturedUtc == clock.Now, "Wrong source/clock count");
                // The HKCU app appears once per view yet counts as one app, so identical rows
                // across views are merged.
                Require(merged.Apps.Count == 1 && merged.Sources.Count(s => s.State == AppReadState.Unavailable) == views
                    && merged.Sources.Where(s => s.Hive == "HKLM").All(s => s.Note.Contains("fixture denied"))
                    && merged.Sources.Where(s => s.Hive == "HKCU").All(s => s.State == AppReadState.Partial), "Source failure erased evidence or was hidden");
                // An empty source is still a successful read. Zero apps must not be confused with
                // an unavailable source.
                Require(Read(new AppFixtureSource()).Apps.Count == 0 && Read(new AppFixtureSource()).Sources.All(s => s.State == AppReadState.Read), "Empty and unavailable conflated");
            });
            Record("IdentityMergeAndDeterministicOrder", () =>
            {
                AppFixtureSource fixture = new()
                {
                    OnScope = (h, v, _) => new(h, v, AppReadState.Read, [
                        AppFixtureSource.App("Shared", h, v), AppFixtureSource.App("Different", h, v) with { Registration = sample.Registration with { Version = v.ToString() } },
                        AppFixtureSource.App("AnotherKey", h, v)], "", false)
                };
                AppCatalogReport report = Read(fixture);
                // Per hive, the result is one Shared, one AnotherKey and views copies of
                // Different. With 2 views that is 2 + 2 + 4 = 8 = 4 + 2 * 2.
                Require(report.Apps.Count == 4 + views * 2 && report.Apps.Count(a => a.Name == "Shared") == 2
                    && report.Apps.Where(a => a.Name == "Shared").All(a => a.Views.Count == views), "Merged different hive/key/version or failed shared view merge");
                Require(report.Apps.Where(a => a.Name == "Different").All(a => a.Views.All(v => v == a.Identity.View)), "Different registration lost view identity");
                // Names must already be in current-culture, case-insensitive order.
                Require(report.Apps.Select(a => a.Name).SequenceEqual(
                    report.Apps.Select(a => a.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)), "Catalog order changed");
            });
            Record("InvalidRowsMutationAndPagination", () =>
            {
                // The row claims HKLM while it is returned from the HKCU scope, so it must be
                // rejected as foreign.
                InstalledApp different = sample with { Identity = new("HKLM", primary, "Wrong") };
                InstalledApp invalid = sample with { Registration = sample.Registration with { Name = "" } };
                List<InstalledApp> list = [sample, different, invalid];
                AppFixtureSource source = new()
                {
                    OnScope = (h, v, _) => h == "HKCU" && v == primary
                        ? new(h, v, AppReadState.Read, list, "", false)
                        : new(h, v, AppReadState.Read, [], "", false)
                };
                AppCatalogReport report = Read(source);
                // Clearing the source list after the read must leave the report unchanged, which
                // shows the catalog keeps its own copy.
                list.Clear();
                Require(report.Apps.Count == 1 && report.Apps[0].Views.Count == 1 && report.Sources.Single(s => s.Hive == "HKCU" && s.View == primary).State == AppReadState.Partial,
                    "Invalid rows accepted or source mutations changed snapshot");
                // An app that has only a metadata issue is kept but typed as a metadata error, and
                // its source drops to Partial.
                InstalledApp retained = sample with { Registration = sample.Registration with { MetadataIssue = "Nieprawidłowe metadane: InstallDate." } };
                AppCatalogReport metadata = Read(new AppFixtureSource { OnScope = (_, _, _) => new(sample.Identity.Hive, primary, AppReadState.Read, [retained], "", false) });
                Require(metadata.Apps.Count == 1 && metadata.Apps[0].Type == "Błąd metadanych" && metadata.Sources.First().State == AppReadState.Partial,
                    "Malformed metadata erased app or was presented as complete");
            });
            Record("BoundedSourceScanIsNotCompleteEvidence", () =>
            {
                // 5000 is the per-source cap. 4999 and 5000 are read in full, while 5001 keeps
                // 5000 apps, sets LimitReached and marks the source Partial.
                foreach (int count in new[] { 4999, 5000, 5001 })
                {
                    AppFixtureSource counted = new()
                    {
                        OnScope = (h, v, _) => new(h, v, AppReadState.Read, h == "HKCU" && v == primary
                            ? Enumerable.Range(0, count).Select(i => AppFixtureSource.App(i.ToString(), h, v)).ToArray()
                            : [], "", false)
                    };
                    AppCatalogReport report = Read(counted);
                    // The check reads the first source entry, so it depends on that entry being
                    // the HKCU primary scope that holds the rows.
                    AppCatalogPart part = report.Sources.First();
                    Require(report.Apps.Count == Math.Min(5000, count) && part.LimitReached == count > 5000
                        && part.State == (count > 5000 ? AppReadState.Partial : AppReadState.Read), "Source cap was off by one or silently truncated");
                }
            });
            Record("MsiPlanIsTrustedReview", () =>
            {
                // The registry command points at another product and a quiet install. The plan
                // must ignore it and build its own removal from the key.
                InstalledApp msi = sample with {
                    Identity = sample.Identity with { Key = "{11111111-2222-3333-4444-555555555555}" },
                    Registration = sample.Registration with { WindowsInstaller = true, Command = "MsiExec.exe /I{OTHER} /qn REMOVE=ALL" }};
                UninstallPlan plan = Review(msi).Plan;
                Require(plan.FileName == @"C:\Windows\System32\msiexec.exe" && plan.Arguments == "/x {11111111-2222-3333-4444-555555555555} /norestart"
                    && plan.WorkingDirectory == @"C:\Windows\System32" && !plan.Arguments.Contains("/qn"), "MSI started install/repair or retained untrusted extra options");
                // Keys that are malformed or lack braces must not produce a launchable plan.
                foreach (string key in new[] { "bad", "11111111-2222-3333-4444-555555555555", "{00000000-0000-0000-0000-000000000000}" })
                    Require(!Review(msi with { Identity = msi.Identity with { Key = key } }).CanLaunch, "Invalid product code accepted");
                // The second argument reports false for every path here, so the plan is refused
                // when msiexec cannot be found under System32.
                Require(!AppUninstallPlanner.Review(msi, _ => false, null, @"C:\Windows\System32").CanLaunch, "Missing system installer accepted");
            });
            Record("VendorCommandPreservesArgumentsWithoutShell", () =>
            {
                // The quoted path contains spaces, and the arguments include an ampersand that
                // must pass through verbatim because no shell is involved.
                UninstallPlan plan = Review(sample with {
                    Registration = sample.Registration with { Command = "\"C:\\Program Files\\Vendor\\remove.exe\" /uninstall \"A & B\" /keep-data" }}).Plan;
                Require(plan.FileName == @"C:\Program Files\Vendor\remove.exe" && plan.Arguments == "/uninstall \"A & B\" /keep-data"
                    && plan.WorkingDirectory == @"C:\Program Files\Vendor", "Vendor arguments parsed through shell or changed");
                // A %ROOT%-based command must resolve to the same plan as the sample's own
                // command.
                Require(Review(sample with { Registration = sample.Registration with { Command = "\"%ROOT%\\remove.exe\" /uninstall" } }).Plan == SamplePlan(),
                    "Environment expansion was inconsistent");
                Require(Review(sample with { Registration = sample.Registration with { Command = @"C:\Fixture\remove.exe /uninstall" } }).CanLaunch,
                    "Unambiguous unquoted EXE refused");
            });
            Record("UnsafeCommandsAreReadOnly", () =>
            {
                // Each entry breaks one rule: unquoted spaces, a bare name, UNC, a script
                // extension, a URL, a parent segment, a colon or forward slashes in the path, pipe
                // or wildcard characters, broken or empty quoting, control characters, or an
                // unknown variable.
                foreach (string command in new[] { @"C:\Program Files\Vendor\remove.exe /x", @"remove.exe /x", @"\\server\share\remove.exe", @"C:\Fixture\remove.cmd", "https://example.com/remove.exe", @"C:\Fixture\..\remove.exe", @"C:\Fixture\file:evil.exe", "C:/Fixture/remove.exe",
                @"C:\Fi|xture\remove.exe", @"C:\Fix*ture\remove.exe", "\"C:\\Fixture\\remove.exe", "\"C:\\Fixture\\remove.exe\"evil", "\"\" /x", "C:\\Fixture\\remove.exe\r\nbad", "C:\\Fixture\\remove.exe\t/x", "%UNKNOWN%\\remove.exe" })
                    Require(!Review(sample with { Registration = sample.Registration with { Command = command } }).CanLaunch, "Unsafe/ambiguous command accepted: " + command);
                // Launchers and shells under System32 are refused even with a valid absolute path,
                // because they would run something other than the vendor's own uninstaller.
                foreach (string intermediary in new[] { "CMD.EXE", "powershell.exe", "rundll32.exe", "msiexec.exe", "wscript.exe", "mshta.exe", "regsvr32.exe", "shutdown.exe" })
                    Require(!Review(sample with { Registration = sample.Registration with { Command = @"C:\Windows\System32\" + intermediary + " /x" } }).CanLaunch, "System intermediary accepted");
                // A predicate that reports false for every path refuses the sample, and an empty
                // command is refused too.
                Require(!AppUninstallPlanner.Review(sample, _ => false).CanLaunch && !Review(sample with { Registration = sample.Registration with { Command = "" } }).CanLaunch, "Missing command/file accepted");
            });
        }
    }
}
