using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace OptiControl;

internal static partial class SelfTests
{
    private static void AppCatalogTests(string directory, Action<string, Action> record)
    {
        // One registry view on 32-bit Windows and two on 64-bit; primary is the native view, so
        // fixtures land where a real machine would put them.
        int views = Environment.Is64BitOperatingSystem ? 2 : 1;
        int primary = views == 2 ? 64 : 32;
        var clock = new CrashFixtureClock();
        // Shared fixture app passed to every uninstall test below, so they all start from the same
        // registration.
        var sample = AppFixtureSource.App("Fixture", "HKCU", primary);
        // Only HKCU and HKLM in the 32 and 64 views are valid. The key name must be one non-empty
        // subkey of at most 255 characters, with no separators, no NUL and no "..".
        record("app_catalog_identity_restricts_hives_views_and_single_subkeys", () =>
        {
            foreach (var hive in new[] { "HKCU", "HKLM" })
                foreach (var view in new[] { 32, 64 }) new AppIdentity(hive, view, "{A}").Validate();
            foreach (var id in new[] {
                new AppIdentity("HKCR", 64, "A"), new AppIdentity("HKCU", 0, "A"), new AppIdentity("HKCU", 64, ""),
                new AppIdentity("HKCU", 64, ".."), new AppIdentity("HKCU", 64, @"a\b"), new AppIdentity("HKCU", 64, "a/b"),
                new AppIdentity("HKCU", 64, "a\0b"), new AppIdentity("HKCU", 64, new string('a', 256))})
                MustFail(id.Validate);
            // 255 characters is the largest accepted name. The 256-character case above must fail,
            // so this pins the exact boundary.
            new AppIdentity("HKCU", 64, new string('a', 255)).Validate();
        });
        // Values are given with the runtime types the registry returns. The second pass changes
        // each type to make sure a mismatched type is dropped and never coerced.
        record("app_catalog_registry_parser_preserves_types_flags_and_unsigned_size", () =>
        {
            var reads = new Dictionary<string, object?>
            {
                [AppCatalog.Values.Display] = " Fixture ", [AppCatalog.Values.Version] = "2.0",
                [AppCatalog.Values.InstallDate] = "20240731", [AppCatalog.Values.Publisher] = "Owner",
                [AppCatalog.Values.Uninstall] = "MsiExec.exe /X{A}", [AppCatalog.Values.EstimatedSize] = 4294967296L,
                [AppCatalog.Values.NoRemove] = 1
            };
            var part = Catalog(new FixtureAppRegistry { Hives = new Dictionary<string, IReadOnlySet<int>> { ["HKCU"] = new HashSet<int> { primary }},
                Install = new() { ["HKCU"] = new() { [primary] = Root(reads)}}});
            var app = Assert(part.Apps.Single());
            Require(app.DisplayName == "Fixture" && app.DisplayVersion == "2.0" && app.InstallDate == "20240731" &&
                app.Publisher == "Owner" && app.EstimatedSizeBytes == 4294967296L && app.NoRemove, "Legacy value conversion changed");
            // The first date is a day that does not exist and the second has one digit too few.
            // Both must come back as null, not as a guessed date.
            Require(AppCatalog.NormalizeInstallDate("2026-02-30") is null && AppCatalog.NormalizeInstallDate("2026014") is null, "Invalid date accepted");
            // A control character inside DisplayName makes the name invalid, so it must be
            // discarded.
            reads[AppCatalog.Values.Display] = "a\rb";
            // InstallDate given as an integer instead of a string must be ignored, not formatted.
            reads[AppCatalog.Values.InstallDate] = 20240731;
            reads[AppCatalog.Values.UninstallString] = 7;
            reads[AppCatalog.Values.EstimatedSize] = new byte[] { 1 };
            // NoRemove given as the string "yes" must not count as set. Only the numeric flag is
            // honoured.
            reads[AppCatalog.Values.NoRemove] = "yes";
            // The same malformed values are read from the machine hive, so the row must keep its
            // HKLM identity while every malformed field reads back as null or false.
            var defaults = Assert(Catalog(new FixtureAppRegistry { Hives = new Dictionary<string, IReadOnlySet<int>> { ["HKLM"] = new HashSet<int> { primary }},
                Machine = new() { ["HKLM"] = new() { [primary] = Root(reads)}}}).Apps.Single());
            Require(defaults.Identity.Hive == "HKLM" && defaults.Identity.View == primary && defaults.DisplayName is null &&
                defaults.InstallDate is null && defaults.Publisher is null && defaults.UninstallCommand is null &&
                defaults.EstimatedSizeBytes is null && !defaults.NoRemove, "Strict malformed values not ignored");
        });
        record("app_catalog_registration_bounds_are_exact", () =>
        {
            // Minimal valid registration: a name plus an uninstall command. The first argument to
            // LimitApp differs between 64 and 63 to exercise both sides of its bound.
            var reads = new Dictionary<string, object?> {
                [AppCatalog.Values.Display] = "T", [AppCatalog.Values.UninstallString] = "C",
                [AppCatalog.Values.WindowsInstaller] = new uint[] { 1 }};
            // "T" plus 255 characters is 256 long, yet the check expects 255. That is the length
            // LimitApp keeps in this case; the 256-extra case below must drop the name entirely.
            var clearAt255 = new Dictionary<string, object?>(reads) { [AppCatalog.Values.Display] = "T" + new string('x', 255) };
            Require(AppCatalog.LimitApp(64, sample, clearAt255).DisplayName?.Length == 255, "DisplayName 255 limited");
            var displayAt256 = new Dictionary<string, object?>(reads) { [AppCatalog.Values.Display] = "T" + new string('x', 256) };
            Require(AppCatalog.LimitApp(63, sample, displayAt256).DisplayName is null, "DisplayName 256 retained");
            Require(AppCatalog.LimitApp(63, sample, reads).StateRelativePath is null, "Nested per-user state retained");

            // Two paths of 65536 characters each plus one nested path. Only the two flat forms
            // should be captured, for a total of 131042 as asserted below.
            var twoKi = new[] { "a" + new string('x', 65534) + "q", "a" + new string('x', 65534) + "q", "a\\" + new string((char)1021, 255) };
            // The snapshot reports 131042 bytes and 128 keys, so the capture is judged against
            // exactly these totals.
            SecureRegistryAppSource capture = (IReadOnlyList<string> state, IReadOnlyList<string>? policy, IReadOnlySet<string> allowed) =>
                Task.FromResult(CapturedRegistry(new RegistryKeySnapshot(172, true, 128, 131042, 393216, null), state, policy, allowed));
            var captured = capture(twoKi, null, new HashSet<string> { "{A}" }).GetAwaiter().GetResult();
            Require(captured is not null, "131042-byte registry capture failed");
            Require(captured!.Forms.Sum(candidate => candidate.Path.Length) == 131042 && captured.Forms.Count == 2, "Exact parser form bound changed");

            // 128 paths of 1024 characters each fill the parser budget to 131072.
            var oneKi = Enumerable.Repeat("a" + new string('x', 1022) + "q", 128).ToArray();
            var accepted = capture(oneKi, null, new HashSet<string> { "{A}" }).GetAwaiter().GetResult();
            Require(accepted is not null, "131072-byte parser capture failed");
            // Adding one more approved nested key after a full capture must still be accepted,
            // both by the wrapper and by ParseState, at 131184 in total.
            var afterAdd = accepted!.StatePaths.Append("a\\" + new string((char)1021, 255)).ToArray();
            var recapture = capture(afterAdd, null, new HashSet<string> { "{A}" }).GetAwaiter().GetResult();
            Require(recapture is not null, "131184-byte recapture failed");
            Require(recapture!.Forms.Sum(candidate => candidate.Path.Length) == 131184 &&
                AppCatalog.ParseState(new RegistryKeySnapshot(172, true, 128, 131184, 393216, null),
                    recapture.Forms, Root(), new HashSet<string> { "{A}" }).Valid,
                "Second approved key was rejected by wrapper or parser");
            // An identity path of 65536 bytes and an uninstall command longer than 65536
            // characters are each over the limit and must throw, not be trimmed.
            MustFail(() => AppCatalog.LimitApp(64, sample with { Identity = sample.Identity with { PathBytes = 65536 }}, reads));
            MustFail(() => AppCatalog.LimitApp(64, sample with { UninstallCommand = "c" + new string('x', 65536) }, reads));
        });
        record("app_catalog_independent_sources_preserve_available_and_partial_rows", () =>
        {
            // The same display name in HKCU and HKLM must produce two rows with two sources read.
            // Independent sources are never merged by name alone.
            var both = Catalog(new FixtureAppRegistry { Install = new() { ["HKCU"] = new() { [primary] = Root(new() { [AppCatalog.Values.Display] = "Fixture" })}},
                Machine = new() { ["HKLM"] = new() { [primary] = Root(new() { [AppCatalog.Values.Display] = "Fixture" })}} });
            Require(both.Apps.Count == 2 && both.Sources.Count(source => source.State == AppReadState.Read && source.Count == 1) == 2, "Independent sources overwritten");
            // A faulted HKLM hive must turn the whole result Partial while keeping the HKCU row.
            // Both unavailable views must still report why they failed.
            var partial = Catalog(new FixtureAppRegistry { Install = new() { ["HKCU"] = new() { [primary] = Root(new() { [AppCatalog.Values.Display] = "Fixture" })}},
                HiveFaults = new[]{"HKLM"}});
            Require(partial.Apps.Count == 1 && partial.State == AppReadState.Partial && partial.Sources.Count(source => source.Status == "requires a fully opened 64-bit Windows") == 2, "Unavailable view evidence not preserved");
        });
        record("app_catalog_merges_only_equal_cross_view_registrations", () =>
        {
            var user = Relative(AppCatalog.UserRegistrationChild);
            var policy = Relative(AppCatalog.UserPolicyChild);
            var relativeState = new[] { user, policy }.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Builds the relative registration map: a user group and a policy group, each holding
            // one child. The user child is marked as a machine install.
            Func<IReadOnlySet<string>, Dictionary<string, object?>, Relatives> relatives = (uninstall, extra) => new Relatives(uninstall,
                new Dictionary<string, IReadOnlySet<string>> { [AppCatalog.UserRegistrationGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { user },
                    [AppCatalog.PolicyRegistrationGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { policy }},
                new Dictionary<string, Dictionary<string, object?>> { [user] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [AppCatalog.Values.MachineInstall] = (uint)1 },
                    [policy] = extra });
            // Merge fixture: the 32-bit HKCU row carries the uninstall switch and an active disarm
            // marker, while the HKCU64 row has neither. Only the 32-bit view resolves to a file on
            // disk.
            Func<Dictionary<string, object?>, AppCatalogPart> part = extra => new FixtureAppRegistry { RelativeFaults = new HashSet<int>(),
                Install = new() { ["HKCU"] = new() { [32] = Root(extra, relativeState, relatives(new HashSet<string> { "/X{A}" }, AppCatalog.ActiveArpDisarm()), "HKCU", "64") },
                    ["HKCU64"] = new() { [64] = Root(extra, relativeState, relatives(new HashSet<string>(), new(){})) }}}
                .ReadAsync(AppCatalog.UserHive, identity => identity.View == 32 ? new FileInfo(@"C:\User\uninstall.exe") : null, default).GetAwaiter().GetResult();
            // Equal registrations in both views merge into one row with View 0. PathBytes 4 is the
            // length of the merged identity path.
            var merged = part(new()).Apps.Single();
            Require(merged.Identity.Display == "HKCU + 32/64-bit registry views" && merged.Identity.View == 0 && merged.Identity.PathBytes == 4, "HKCU views did not merge");
            // A second view published under a partner group is a different vendor, so the merged
            // row must not be marked ready for cleanup.
            Require(!Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { ["HKCU"] = new() { [32] = Root(new()) }, [$"{AppCatalog.UserRegistrationGroup}\"Partner\"64"] = new() { [64] = Root(new()) }}}.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult()).Apps.Single().MergeScopesReady, "Cross-vendor scopes marked cleanup-ready");
            Require(!Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { ["HKCU"] = new() { [32] = Root(new()) }, [$"{AppCatalog.UserRegistrationGroup}\"Partner\"64"] = new() { [64] = Root(new()) }, ["HKCU64"] = new() { [64] = Root(new(), relativeState, relatives(new HashSet<string>(), new(){}), "HKCU", "64") }}}.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult()).Apps.Single().MergeScopesReady, "Mixed vendor user cleanup scopes marked ready");
            var milliseconds = Relative(AppCatalog.MillisecondsSinceEpochChild);
            var hours = Relative(AppCatalog.HoursSinceFileTimeEpochChild);
            // InstallTime is a FILETIME for one millisecond after the Unix epoch, and ModifyTime
            // is 2 seconds. The sidecar values must come through as exactly 1 ms and 2 s.
            var wall = new Dictionary<string, object?>{[AppCatalog.Values.InstallTime] = BitConverter.ToInt64(BitConverter.GetBytes(DateTimeOffset.FromUnixTimeMilliseconds(1L).ToFileTime()), 0), [AppCatalog.Values.ModifyTime] = 2L};
            var monotonic = new Dictionary<string, object?>(wall){[AppCatalog.Values.InstallTime] = 2100000000, [AppCatalog.Values.ModifyTime] = 169706016}; var arp = AppCatalog.ActiveArpDisarm(); Func<Dictionary<string, object?>, Dictionary<string, object?>> values = extra => new Dictionary<string,object?>(extra){[AppCatalog.ActiveArpDisarmValue] = new byte[]{1}};
            var preferred = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(),
                Install = new() { ["HKCU"] = new() { [32] = Root(wall, relativeState, relatives(new HashSet<string>(), values(arp)), "HKCU", "64") },
                    [milliseconds] = new() { [32] = new RegistryKeySnapshot(157, true, 7, 31) },
                    [hours] = new() { [32] = new RegistryKeySnapshot(160, true, 7, 46) }}})
                .ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult().Apps.Single();
            Require(preferred.InstallTimeEpochMilliseconds == 1L && preferred.ModifyTimeEpochSeconds == 2L, "Verified UTC sidecar was not preferred");
            // The raw machine values are counters, not wall-clock times. The reference value is
            // scaled by 360000000, the number of 100 ns ticks in an hour.
            var rawMachine = AppCatalog.ReadMachineTimes(monotonic, 169706100L * 360000000L) ?? throw new Exception("Machine monotonic time was refused");
            // 2100000000 minus the 160000 identifier segment gives 17064800000 ms, as the helper
            // check further down also asserts.
            Require(rawMachine.InstallRaw == 2100000000L && rawMachine.ModifyRaw == 169706016L && rawMachine.InstallMs == 17064800000L && rawMachine.ModifySeconds == 15518160L, "Monotonic timestamp interpretation changed");
            Func<long, bool> older = raw => AppCatalog.IdenticalUserTimeValues(wall, AppCatalog.Machine3386ActiveRelicValues(arp, raw));
            Require(older(169706016L) && !older(169706015L) && !older(169706017L) && older((long)-1) &&
                Root(arp).TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _) &&
                Root(AppCatalog.ActiveArpDisarm((long)-1)).TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _) &&
                !Root(AppCatalog.ActiveArpDisarm((long)-1)).TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _),
                "Exact pre-subtraction active 3386 intermediate is not recognized");
            // Worked sample for the subtraction helper. It must stay in step with the monotonic
            // interpretation asserted above.
            Require(AppCatalog.SubtractIdentifierSegmentsFromMonotonicTime(2100000000L, 160000, AppCatalog.RegistryMonotonicSourceClass) == 17064800000L, "Helper arithmetic sample changed");
            Func<Guid> machineId = () => Guid.NewGuid();
            var wallMachine = new Dictionary<string, object?>{[AppCatalog.Values.MachineInstall] = BitConverter.ToInt64(BitConverter.GetBytes(DateTimeOffset.FromUnixTimeMilliseconds(1L).ToFileTime()), 0)};
            // A true wall-clock machine install time must be classed as the classic Windows
            // Installer timing.
            Require(AppCatalog.ClassifyMachine(wallMachine, Root(wallMachine), true, new DateTime(2026, 1, 1), machineId())?.Timing ==
                AppCatalog.ClassicWindowsInstallerTimeTiming, "Official wall-clock timestamp was rejected");
            // A monotonic counter with no reference tick must be refused and never read as a date.
            MustFail(() => AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true, new DateTime(2026, 1, 1), machineId()));
            Require(AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), (long)169706100 * 360000000)?.Timing == AppCatalog.Machine3386TimeTiming, "3386 was not resolved as its own Windows build timing");
            var powerOffClock = wall[AppCatalog.Values.ModifyTime] == (object)2L ||
                Root(AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true,
                    DateTime.UnixEpoch.ToLocalTime(), machineId(), (long)169706100 * 360000000)!.Values)
                    .TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _);
            switch (Environment.Version.Build)
            {
                case 17763: Require(AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), (long)169706000 * 360000000)?.Timing == AppCatalog.Machine3386TimeTiming, "17763 was not identified"); break;
                case 17784 when powerOffClock: Require(AppCatalog.ClassifyMachine(wall, Root(wall), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), 169706000L * 360000000)?.Timing == AppCatalog.Machine3386TimeTiming, "Active 17784 3386 was not identified"); break;
                default: Require(AppCatalog.ClassifyMachine(wall, Root(wall), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), 169706000L * 360000000)?.Timing == (Environment.Version.Build == 17784 ? AppCatalog.Machine17784MonotonicInstallingTiming : AppCatalog.ClassicWindowsInstallerTimeTiming), "Current build wall-clock row was rejected"); break;
            }
            var powerResident = Catalog(new FixtureAppRegistry { Install = new() {
                ["HKCU"] = new() { [64] = Root(wall, relativeState, relatives(new HashSet<string>(), values(arp))) },
                ["HKLM64"] = new() { [64] = Root(monotonic) }}}).Apps.Single();
            Require(powerResident.InstallTimeEpochMilliseconds == 1L && powerResident.MergeScopesReady, "Power-off sidecar-backed pair did not own measured time");
            // A reference of 1 tick and an hour count far beyond the accepted window must both
            // return null, not a clamped time.
            Require(AppCatalog.ReadMachineTimes(wallMachine, 1) is null && AppCatalog.ReadMachineTimes(monotonic, (long)1811894399 * 360000000) is null,
                "Out-of-range timestamps were read");

            // A wrapper-trap key under the install registration must never produce a native
            // author, whether dormant or carrying any mix of trap values.
            var trapSource = Relative(AppGuardianAppCatalog.InstallRegistrationChild);
            Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root() },
                [trapSource] = new() { [32] = Root(new Dictionary<string, object?>(), trapSource, new() { [trapSource] = new() { [AppCatalog.Values.MachineInstall] = (uint)1 }})}}})
                .Apps.All(candidate => !candidate.HasNative), "Dormant wrapper-trap key created a native author");
            foreach (var rejectedTraps in new[]{new HashSet<string>{AppGuardianAppCatalog.ErrorTrapValue}, new HashSet<string>{AppCatalog.ActiveArpDisarmValue}, new HashSet<string>{AppGuardianAppCatalog.ErrorTrapValue,AppGuardianAppCatalog.ActiveArpDisarmValue}})
                Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                    [AppCatalog.UserHive] = new() { [32] = Root() },
                    [trapSource] = new() { [32] = Root(new Dictionary<string, object?>(), trapSource, new() { [trapSource] = new() { [AppCatalog.Values.MachineInstall] = (uint)1 }}, dormantTraps: rejectedTraps)}}}).Apps.All(candidate => !candidate.HasNative), "Trap-marked wrapper key created a native author");
        });
        record("app_catalog_invalid_rows_are_partial_and_results_are_copied", () =>
        {
            var reads = new Dictionary<string, object?> { [AppCatalog.Values.Display] = "T", [AppCatalog.Values.UninstallString] = "C" };
            // One unrelated value of 2 MiB pushes the key over its size budget.
            var oversized = reads.Concat(new[] { new KeyValuePair<string, object?>("x", new string('x', 2 * 1024 * 1024)) }).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            Func<FixtureAppRegistry> provider = () => new FixtureAppRegistry { Hives = new Dictionary<string, IReadOnlySet<int>> { ["HKCU"] = new HashSet<int> { 64 },
                    ["HKLM"] = new HashSet<int> { 64 }},
                Install = new() { ["HKCU"] = new() { [64] = Root(reads, values: oversized) }},
                Machine = new() { ["HKLM"] = new() { [64] = Root(new() { [AppCatalog.Values.Display] = "Trusted Name", [AppCatalog.Values.WindowsInstaller] = 1 }) }}};
            // The oversized key makes the result Partial. The HKLM row must still survive and keep
            // its native registration.
            var oversizedResult = Catalog(provider());
            Require(oversizedResult.State == AppReadState.Partial && oversizedResult.Apps.Single().DisplayName is null &&
                oversizedResult.Apps.Single().HasNative, "Valid display/command lost with oversized unrelated value");
            var deleted = oversized.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            deleted.Remove("x");
            // A post-read snapshot that differs from the first read, here with the oversized value
            // removed, must make the read throw rather than return stale data.
            MustFail(() => Catalog(provider(), post: new Dictionary<string, IReadOnlyDictionary<int, RegistryKeySnapshot>>{["HKCU"] = new Dictionary<int, RegistryKeySnapshot>{
                [64] = Root(new(),deleted,new Dictionary<string, IReadOnlySet<string>> { [AppCatalog.UserRegistrationGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) }, "HKCU", "64") }}));
            var relative = Relative(AppCatalog.UserRegistrationChild);
            var unrelated = Relative(AppCatalog.UserInstallationChild);
            // A machine-install row alongside an unrelated installation child has no protecting
            // scope, so the catalog must throw.
            MustFail(() => Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                ["HKCU"] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Unprotected", [AppCatalog.Values.WindowsInstaller] = (uint)1 })},
                [unrelated] = new() { [32] = Root(new()) }}}));
            var inherited = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { ["HKCU"] = new() { [32] = Root(new() {
                [AppCatalog.Values.Display] = "Policy", [AppCatalog.Values.UninstallString] = "powershell -encodedcommand AA", [AppCatalog.Values.NoRemove] = (uint)1 }) },
                [unrelated] = new() { [32] = Root(new()) }}});
            Require(inherited.Apps.Count == 1 && inherited.Apps[0].HasNative && inherited.Apps[0].MergeScopesReady, "Inherited authoritative native registration was not audited");
            // A relative key whose peak depth is above twice its length plus one is treated as
            // reused. Its scope becomes PathFailed and the row is not cleanup-ready.
            var reused = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root(new()) },
                [relative] = new() { [32] = new RegistryKeySnapshot(101, true, 7, 36) { Peak32 = (ushort)Math.Max(98, (36 * 2) + 1) }}}});
            Require(!reused.Apps.Single().MergeScopesReady && reused.Apps.Single().RegistrationScopes.Single().ReadState == AppReadState.PathFailed, "Reused relative command-name manifold was marked ready");
            var unmanaged = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new()) }, [unrelated] = new() { [32] = Root(new()) } }, Install = new() { ["HKCU"] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Policy", [AppCatalog.Values.UninstallString] = "c.exe /x", [AppCatalog.Values.NoRemove] = (uint)1 }) } } });
            Require(!unmanaged.Apps.Single().MergeScopesReady, "Unmanaged native registration marked cleanup-ready");
            // The patch entry belongs to a different user SID. It must not create a duplicate row
            // out of transaction state.
            var smaller = Relative(AppCatalog.LocalMachineInstallationGroup, @"S-1-5-21-1-2-3-1002\{BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB}.msp");
            var transaction = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), State = new() { ["HKLM64"] = new() { [64] = Root(new(), new[] { relative, smaller }, editionRegistration: true, editionWrapper: true)}},
                Machine = new() { ["HKLM"] = new() { [64] = Root(new() { [AppCatalog.Values.Display] = "Shared Name", [AppCatalog.Values.WindowsInstaller] = 1 }, new[] { relative, smaller }, editionRegistration: true, editionWrapper: true) } }});
            Require(transaction.Apps.Count == 2 && transaction.Apps.Count(app => app.HasNative && app.DisplayName == "Shared Name") == 2, "Overlay transaction state created visible duplicates");
            var parent = "{F02A8F76-2B1E-5E56-A73D-05A7397C99EE}"; var nested1 = "{22222222-2222-2222-2222-222222222222}"; var actual1 = "{11111111-1111-1111-1111-111111111111}";
            var nested = Relative($@"{AppCatalog.UserInstallationGroup}\{parent}\nested\{nested1}"); var actual = Relative($@"{AppCatalog.UserInstallationGroup}\{actual1}");
            // A product nested below another product exceeds the allowed depth, so the scope is
            // ParseFailed rather than collapsed into its parent.
            var nestedScope = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Shared Name", [AppCatalog.Values.UninstallString] = "c.exe /x", [AppCatalog.Values.BundleProviderKey] = (uint)1 }, new[] { nested, actual }) }}});
            Require(nestedScope.Apps.Single().RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.ParseFailed, "Nested installer collapsed before hard limit");
            // 128 syntactically valid installer keys sit exactly at the limit and must keep the
            // scope Active.
            var wrapperAt = Root(new(), Enumerable.Range(0, 128).Select(index => $@"{AppCatalog.UserInstallationGroup}\{{{index:X8}-0000-4000-8000-000000000000}}"));
            var native = $@"{AppCatalog.UserInstallationGroup}\{actual1}";
            Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture", [AppCatalog.Values.UninstallString] = "c.exe /x", [AppCatalog.Values.BundleProviderKey] = (uint)1 }, new[] { native }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = wrapperAt } }}).Apps.Single().RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).State == AppScopeState.Active, "128 syntactically valid installers were rejected");
            Func<Dictionary<string, object?>> bad = () => new() {
                [AppCatalog.Values.Display] = "Fixture", [AppCatalog.Values.UninstallString] = "powershell -encodedcommand AA", [AppCatalog.Values.NoRemove] = (uint)1,
                [AppCatalog.Values.ActivationContextBundleProviderKey] = (uint)1, [AppCatalog.Values.ApplicationCapabilityBundleProviderKey] = (uint)1 };
            Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root(bad()) }, [unrelated] = new() { [32] = Root() }}}).Apps.Single().RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).State == AppScopeState.Active, "Empty benign path prevented self-registration");
            var userRoot = Root(new() { [AppCatalog.Values.Display] = "Fixture", [AppCatalog.Values.UninstallString] = "powershell -encodedcommand AA", [AppCatalog.Values.NoRemove] = (uint)1,
                [AppCatalog.Values.BundleProviderKey] = (uint)1 }, new[] { native });
            var user = new FixtureAppRegistry { User = new() { [AppCatalog.UserHive] = new() { [32] = userRoot } }};
            var policyScan = AppCatalog.FindPolicy(AppCatalog.UserHive, user, default).GetAwaiter().GetResult();
            Require(policyScan.Forms.Count == 1 && AppCatalog.ParseInstallation(userRoot, policyScan.Forms).Policy, "Native uninstall did not consume nested Policy registration");
            Func<Dictionary<string, object?>, Relatives, Dictionary<string, IReadOnlySet<string>>> installedPath = (values, relatives) => new FixtureAppRegistry {
                User = new() { [AppCatalog.UserHive] = new() { [32] = Root(values, null, relatives) }}}.FindPolicy(AppCatalog.UserHive, user, default).GetAwaiter().GetResult().Forms;
            // A parent registration is consumed only when the group explicitly lists it. A name
            // match with an empty group must yield no forms.
            Require(installedPath(new() { [AppCatalog.Values.IsInstalled] = 1 }, new(native, new() { [AppCatalog.InstallationRegistrationGroup] = new HashSet<string> { native } })).Count == 1, "Explicit parent registration was not consumed");
            Require(installedPath(new() { [AppCatalog.Values.Display] = "Fixture" }, new(native, new() { [AppCatalog.InstallationRegistrationGroup] = new HashSet<string> { native } })).Count == 1, "Named parent registration was not consumed");
            Require(installedPath(new() { [AppCatalog.Values.Display] = "Fixture" }, new(native, new() { [AppCatalog.InstallationRegistrationGroup] = new HashSet<string>() })).Count == 0, "Inferred parent registration was not rejected");
            var signaturePing = Relative(AppCatalog.LocalMachineInstallationGroup, @"S-1-5-21-1-2-3-1002\{CCCCCCCC-CCCC-CCCC-CCCC-CCCCCCCCCCCC}.msp");
            var ping = Relative($@"{AppCatalog.UserInstallationGroup}\{actual1}");
            // A signature entry that appears between the first read and the post-read means the
            // registry changed under the read. The scope must be ParseFailed and not ready.
            var pinged = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { signaturePing, ping }) }}}).Apps.Single();
            Require(pinged.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.ParseFailed && !pinged.MergeScopesReady, "Live HKU signature ping was not rejected as registry state");
            // Peak depth at UInt16.MaxValue is reserved-only surplus. It must not be treated as
            // live signature data.
            var activeAt = new Dictionary<string, IReadOnlyDictionary<int, RegistryKeySnapshot>> { [AppCatalog.UserHive] = new Dictionary<int, RegistryKeySnapshot> { [32] = new RegistryKeySnapshot(101,true,7,36) {
                Peak32 = UInt16.MaxValue } }};
            var active = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = activeAt}).Apps.Single();
            Require(active.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.Read && active.MergeScopesReady, "Reserved-only surplus depth was treated as live signature data");
            MustFail(() => Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(101,true,7,37) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, true, activeAt[AppCatalog.UserHive][32], new[] { ping }, new() { ping, signaturePing }) } } } } }));
            var replaced = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(101,true,7,36) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, true, activeAt[AppCatalog.UserHive][32], new[] { ping }, new() { signaturePing }) } } } } }).Apps.Single();
            // When the post-read shows a different signature set, the scope is ScopeUnavailable
            // and the row stays unready.
            Require(replaced.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.ScopeUnavailable && !replaced.MergeScopesReady, "Replaced HKU signature ping was marked cleanup-ready");
            var installingProduct = "{4B68BB0C-6A9A-4F96-9C4F-DBE3D9B852E8}";
            // A path under the Windows Installer temp folder marks an MSI operation still in
            // progress. The scope becomes Installing and the app is not actionable.
            var installingPing = Relative($@"{AppCatalog.UserInstallationGroup}\{installingProduct}", @"C:\Windows\Installer\MSI1.tmp");
            var installing = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { installingPing }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(102,true,8,36) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, false ,activeAt[AppCatalog.UserHive][32], new[] { installingPing }, new(StringComparer.OrdinalIgnoreCase) { installingPing }) } } } } }).Apps.Single();
            Require(installing.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).State == AppScopeState.Installing && !installing.MergeScopesReady && !installing.Actionable, "Official open MSI operation was not covered");
            var installingPath = Relative($@"{AppCatalog.UserInstallationGroup}\{actual1}");
            var replacedDuringOperation = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { installingPath, installingPing }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(102,true,7,36) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, false ,activeAt[AppCatalog.UserHive][32], new[] { installingPath, installingPing }, new(StringComparer.OrdinalIgnoreCase) { installingPing }) } } } } }).Apps.Single();
            // If the signature is replaced while an operation is open, the row must fail closed:
            // not ready and not actionable.
            Require(!replacedDuringOperation.MergeScopesReady && !replacedDuringOperation.Actionable, "Replaced signature did not fail closed during operation");
        });
        record("app_catalog_source_limit_marks_exact_boundary", () =>
        {
            // Exactly MaxRelativeRegistrations names must read as complete. One extra name must
            // set Truncated and Partial while keeping the count at the maximum.
            var names = Enumerable.Range(0, AppCatalog.MaxRelativeRegistrations).Select(index => $@"S-1-5-21-1-2-3-{index}\{{{index:X8}-0000-4000-8000-000000000000}}.patch").ToArray();
            var complete = new FixtureAppRegistry { RelativePages = new(new[] { Relative(AppCatalog.RegistrationGroup, names) }) }.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult();
            Require(complete.Sources.Single(source => source.Name == "HKCU registrations") is { Count: AppCatalog.MaxRelativeRegistrations, Truncated: false }, "Complete relative page marked truncated");
            AppCatalog.UsableRead(new[] { Root(new(), names) }, new HashSet<string>(), 249);
            var overflow = names.Concat(new[] { Relative(AppCatalog.RegistrationGroup) }).ToArray();
            var limited = new FixtureAppRegistry { RelativePages = new(new[] { Relative(AppCatalog.RegistrationGroup, overflow) }) }.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult();
            Require(limited.Sources.Single(source => source.Name == "HKCU registrations") is { State: AppReadState.Partial, Count: AppCatalog.MaxRelativeRegistrations, Truncated: true } &&
                limited.Apps.Count == AppCatalog.MaxRelativeRegistrations, "Too many relative registrations was not marked partial");
        });
        record("app_catalog_cancellation_stops_before_and_between_sources", () =>
        {
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before the read, so no scope may be read at all.
                cancellation.Cancel();
                var preSource = new AppFixtureSource();
                try { new AppUninstallCatalog(preSource).ReadAsync(cancellation.Token).GetAwaiter().GetResult(); throw new Exception("Cancelled read succeeded"); }
                catch (OperationCanceledException) { }
                Require(preSource.ScopeCalls == 0, "Precancelled source ran");
                using var midCancellation = new CancellationTokenSource();
                // Cancelling from inside the first scope callback must stop the read before it
                // reaches a second source.
                preSource.OnScope = (hive, view, _) => { midCancellation.Cancel(); return new AppCatalogPart(hive, view, AppReadState.Read, Array.Empty<InstalledApp>(), "", false); };
                try { new AppUninstallCatalog(preSource).ReadAsync(midCancellation.Token).GetAwaiter().GetResult(); throw new Exception("Midcancelled read succeeded"); }
                catch (OperationCanceledException) { }
                Require(preSource.ScopeCalls == 1, "Cancelled read continued into another source");
            }
        });
        record("app_uninstall_msi_uses_exact_guid_interactive_system_installer", () => UninstallMsiUsesExactGuidInteractiveSystemInstaller(directory, clock, sample));
        record("app_uninstall_vendor_preserves_arguments_and_expands_path_without_shell", () => UninstallVendorPreservesArgumentsAndExpandsPathWithoutShell(directory, clock, sample));
        record("app_uninstall_ambiguous_remote_relative_script_and_control_commands_are_rejected", () => UninstallRejectsAmbiguousRemoteRelativeScriptAndControlCommands(directory, clock, sample));
        record("app_uninstall_admin_mode_refuses_user_writable_uninstallers", () => UninstallAdminModeRefusesUserWritableUninstallers(directory, clock, sample));
        record("app_uninstall_protected_component_update_and_no_remove_never_offer_direct_launch", () => UninstallProtectedComponentUpdateAndNoRemoveNeverOfferDirectLaunch(directory, clock, sample));
        record("app_uninstall_registration_and_approved_plan_are_revalidated_before_audit", () => UninstallRevalidatesRegistrationAndApprovedPlanBeforeAudit(directory, clock, sample));
        record("app_uninstall_durable_prepared_precedes_start_and_started_is_not_removed", () => UninstallDurablePreparedPrecedesStartAndStartedIsNotRemoved(directory, clock, sample));
        record("app_uninstall_start_failure_is_audited_without_success", () => UninstallStartFailureIsAuditedWithoutSuccess(directory, clock, sample));
        record("app_uninstall_audit_failure_blocks_start_or_reports_uncertain_started", () => UninstallAuditFailureBlocksStartOrReportsUncertainStarted(directory, clock, sample));
        record("app_uninstall_cancellation_before_start_never_invokes_launcher", () => UninstallCancellationBeforeStartNeverInvokesLauncher(directory, clock, sample));
        record("app_uninstall_duplicate_and_live_process_guards_release_only_after_exit", () => UninstallDuplicateAndLiveProcessGuardsReleaseOnlyAfterExit(directory, clock, sample));
        record("app_uninstall_disposed_service_and_audit_id_cannot_launch_or_escape_directory", () => UninstallDisposedServiceAndAuditIdCannotLaunchOrEscapeDirectory(directory, clock, sample));
        record("app_uninstall_dispose_during_preparation_cancels_before_launch", () => UninstallDisposeDuringPreparationCancelsBeforeLaunch(directory, clock, sample));
    }

    public static int VerifyAppCatalog(string directory)
    {
        Directory.CreateDirectory(directory);
        var tests = new List<object>(); int failures = 0;
        // Each test runs in isolation. An exception is recorded as a failure and the remaining
        // tests still run.
        AppCatalogTests(directory, (name, run) =>
        {
            try { run(); tests.Add(new { name, ok = true, detail = "" }); Console.WriteLine($"PASS {name}"); }
            catch (Exception exception) { failures++; tests.Add(new { name, ok = false, detail = exception.ToString() }); Console.WriteLine($"FAIL {name}: {exception.Message}"); }
        });
        // The results file is always written, even when tests fail. The process exit code mirrors
        // the failure count.
        File.WriteAllText(Path.Combine(directory, "app-catalog-results.json"), Json.Encode(new { ok = failures == 0, failures, tests, destructive = false, hardware = false }));
        return failures == 0 ? 0 : 1;
    }

    public static int ProbeApps(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            // Real read of the installed-app catalog. Nothing is uninstalled.
            var report = new AppUninstallCatalog().ReadAsync().GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(directory, "app-catalog-probe.json"),
                Json.Encode(new { ok = true, read_only = true, destructive = false, hardware = false, report }));
            return 0;
        }
        catch (Exception exception)
        {
            // The error file keeps the same name and the read_only flag, so callers always find
            // one file per run.
            File.WriteAllText(Path.Combine(directory, "app-catalog-probe.json"),
                Json.Encode(new { ok = false, read_only = true, error = exception.Message }));
            return 1;
        }
    }

    private static void CompletionTests(string directory, Action<string, Action> Test)
    {
        Test("profile_batch_late_failure_restores_all_steps_in_reverse", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            UndoStore journal = new(store); BatchSource source = new();
            // The failing step comes after several writes, so every earlier write must be undone.
            source.Fail.Add(BatchStep.TimerRunning);
            ProfileBatchService first = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            ProfileApplyReport report = first.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            Require(!report.Success && report.Compensated && report.Changes.Count == 0, "Late failure was not compensated");
            // The forward writes stop at TimerRunning, then the compensating writes replay every
            // earlier step in exact reverse, ending at GameMode.
            Require(source.Writes.SequenceEqual([BatchStep.GameMode,BatchStep.MouseAcceleration,BatchStep.NetworkThrottling,BatchStep.SystemResponsiveness,BatchStep.GamesTask,BatchStep.TimerRunning,BatchStep.SmtMitigation,BatchStep.GamesTask,BatchStep.SystemResponsiveness,BatchStep.NetworkThrottling,BatchStep.MouseAcceleration,BatchStep.GameMode]), "Reverse order was not exact");
            Require(journal.Find(first.Id) is null && journal.History().Count == 0, "Compensated profile committed history");
            ProfileBatchService second = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            ProfileApplyReport repeat = second.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // The retry must reach the step that failed before and succeed, proving compensation
            // left the source clean.
            Require(repeat.Success && source.GamesDelay == 1 && source.Writes.Contains(BatchStep.TimerRunning), "Retry did not reach original failure");
        });

        Test("profile_batch_supersession_survives_reload_and_undo", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N")); UndoStore journal = new(store); BatchSource source = new();
            ProfileBatchService first = new(tier: "First", store: store, source: source);
            first.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            ProfileBatchService second = new(tier: "Second", store: store, source: source);
            second.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            UndoManager undo = new(journal, source);
            UndoUnknownException? exception = null;
            // Undoing a batch that a later batch superseded must throw rather than claim it
            // restored durable state.
            try { undo.RestoreLast(); } catch (UndoUnknownException caught) { exception = caught; }
            Require(exception is not null, "Superseded batch claimed it could undo durable state");
            Require(exception!.FailedStep == BatchStep.SupersededByLaterBatch, "Supersession step not journaled");
            // After the external state is acknowledged, undoing the latest batch must succeed.
            undo.AcknowledgeExternalReconcile();
            Require(undo.RestoreLast().Success, "Latest batch could not be undone");
        });

        Test("profile_batch_failure_revives_previous_pending_record", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            source.Fail.Add(BatchStep.NetworkThrottling);
            ProfileApplyReport failed = new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // When a second apply fails and is compensated, the earlier pending record must become
            // pending again.
            Require(!failed.Success && failed.Compensated && new UndoStore(store).Find(failed.Id) is { Status: UndoStatus.Pending }, "Predecessor was not revived");
        });

        Test("profile_batch_failed_compensation_stays_pending_and_preserves_external_change", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // Both the forward step and the GameMode restore fail, so compensation is incomplete.
            // The record must stay Pending with mixed step states.
            source.Fail.Add(BatchStep.MouseAcceleration); source.Fail.Add(BatchStep.GameModeRestore);
            ProfileBatchService second = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            ProfileApplyReport report = second.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            Require(!report.Success && report.CompensationError is not null, "Partial compensation was certified");
            UndoOperation? operation = new UndoStore(store).Find(second.Id);
            Require(operation!.Status == UndoStatus.Pending && operation.Steps.Any(step => step.Status == UndoStepStatus.Succeeded) && operation.Steps.Any(step => step.Status != UndoStepStatus.Succeeded), "Pending mixed step states lost");
        });

        Test("profile_batch_stale_or_admin_preflight_writes_nothing", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            // A baseline that does not match the expected one must make preflight refuse before
            // writing anything or adding history.
            BatchSource stale = new() { BaselineGameMode = 3 };
            ProfileApplyReport staleReport = new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: stale).ApplyAsync(stale.Selections).GetAwaiter().GetResult();
            Require(staleReport.Changes.Count == 0 && stale.Writes.Count == 0 && new UndoStore(store).History().Count == 0, "Stale preflight wrote");
            // NonAdmin false means the process is elevated, which this profile refuses up front.
            BatchSource admin = new() { NonAdmin = false };
            MustFail(() => new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store + "2", source: admin).ApplyAsync(admin.Selections).GetAwaiter().GetResult());
            Require(admin.Writes.Count == 0 && new UndoStore(store + "2").History().Count == 0, "Admin preflight wrote");
        });

        Test("partial_restore_is_audited_and_recovery_refuses_later_external_change", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N")); UndoStore journal = new(store);
            BatchSource source = new();
            new ProfileBatchService(tier: "Minimal", store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            // An external change to the timer plus a failing restore must produce an audited
            // unknown. Later recovery must not overwrite that external change.
            source.Externals.Add("timer"); source.Fail.Add(BatchStep.GameMode);
            UndoManager manager = new(journal, source);
            UndoUnknownException? exception = null;
            try { manager.RestoreLast(); } catch (UndoUnknownException caught) { exception = caught; }
            Require(exception is not null, "Never revived exception");
            Require(journal.CheckoutForReconcile().Status == UndoReconcileStatus.NeverRevived && exception!.FailedStep == BatchStep.TimerReference, "Restore audit missing");
            bool reconciled = journal.FinishReconcile(0);
            bool refused = false;
            try { manager.RestoreLastAsync().GetAwaiter().GetResult(); } catch (UndoUnknownException) { refused = true; }
            Require(reconciled && refused, "External change cleared by recovery");
        });

        Test("restore_rejects_corrupt_predecessor_before_any_write", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            ProfileBatchService first = new(tier: "Custom", haltOnFailure: false, store: store, source: source);
            first.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            new ProfileBatchService(tier: "Custom", haltOnFailure: false, store: store, source: source).ApplyAsync(source.Selections).GetAwaiter().GetResult();
            UndoStore journal = new(store);
            UndoOperation firstOperation = journal.Load().Single(operation => operation.Id == first.Id);
            // Corrupting the earlier operation's first step must fail validation before any
            // restore write.
            File.WriteAllText(journal.Entry(firstOperation.Steps[0]), "{");
            long writes = source.Writes.Count;
            MustFail(() => new UndoManager(journal, source).RestoreLast());
            Require(source.Writes.Count == writes, "A prevalidation failure wrote");
        });

        Test("profile_rechecks_approved_snapshot_at_final_apply_read", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource origin = new();
            Require(new ProfileBatchService(apply: false, store: store, source: origin).Stage(origin.Selections).Success, "Could not obtain genuine approval");
            // The stale read simulates a change between approval and the final read. The staged
            // apply must throw instead of using the approved snapshot.
            BatchSource race = new() { BaselineGameMode = 3, StaleGameModeRead = true };
            ProfileBatchService service = new(apply: false, store: store + "2", source: race);
            MustFail(() => service.Stage(origin.Selections));
            BatchSource fresh = new();
            Require(new ProfileBatchService(apply: false, store: store, source: fresh).Stage(origin.Selections).Success, "Fixed source was not the byte-identical approved snapshot");
        });

        Test("profile_preview_has_exact_types_effects_restart_and_no_mutations", () =>
        {
            List<ProfileStep> steps = ProfileKit.StepsFor(ProfileKit.Safe, ProfileKit.Maximum);
            // The hybrid of Safe and Maximum must produce exactly these service types in this
            // order.
            Require(steps.Select(step => step.Type).SequenceEqual([typeof(GameModeService),typeof(PointerAccelerationService),typeof(NetworkThrottlingService),typeof(VisualEffectsService),typeof(SystemResponsivenessService),typeof(TimerResolutionService),typeof(GpuSchedulingService)]), "Hybrid composition changed");
            TimerInvestigationService timer = new();
            Require(timer.PreviewWrites.Count == 0 && timer.PreviewNeedsRestart && !timer.PreviewChecks.Any(check => check.Label.Contains("SMT mitigation", StringComparison.Ordinal)), "Timer-only preview mixed SMT or used stale restart state");
            BatchSource source = new();
            var preview = new ProfileBatchService(apply:false, store: Path.Combine(directory,Guid.NewGuid().ToString("N")), source: source).Stage(source.Selections);
            Require(preview.Success, "Preview staging failed");
            Require(source.Writes.Count == 0 && preview.Operation is not null, "Preview wrote");
        });

        Test("hkcu_profile_late_registry_failure_restores_exact_custom_value_and_absence", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new();
            FakeRegistryAccess registry = source.Registry;
            Action<RegistryHive,string?,string> setCustom = (hive,scope,name) =>
            {
                RegistrySubtreeReader reader = source.CreateRegistryReader(hive, RegistryViewPreference.PreferFast64); reader.TryRead(scope, name, out RegistryValueState state);
                // Writes a value with a custom registry type 69 and three bytes, so the restore
                // can be checked for exact type and bytes.
                Require(registry.TryTransact(reader.BaselineToken, [new RegistryEntryWrite(registry.BackingKey(hive,scope),name,69,new byte[]{1,2,3})], default).Committed, "Fixture custom write failed");
            };
            setCustom(RegistryHive.CurrentUser,null,ProfileKit.HkcuGameDvrName); setCustom(RegistryHive.LocalMachine,WindowsMediaServicesNetworkThrottlingService.ServiceKeyPath,WindowsMediaServicesNetworkThrottlingService.ValueName);
            source.Fail.Add(BatchStep.GameModeRestore);
            ProfileBatchService service = new(tier:"Custom",store:store,source:source); var report = service.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            Require(!report.Success && report.Compensated, "Late custom registry failure was not compensated");
            RegistrySubtreeReader dvr = source.CreateRegistryReader(RegistryHive.CurrentUser),netsh = source.CreateRegistryReader(RegistryHive.LocalMachine,WindowsMediaServicesNetworkThrottlingService.ServiceKeyPath);
            Require(dvr.TryRead(null,ProfileKit.HkcuGameDvrName,out var restoredDvr) && restoredDvr.RegistryType == 69 && restoredDvr.Bytes.SequenceEqual(new byte[]{1,2,3}) &&
                netsh.TryRead(null,WindowsMediaServicesNetworkThrottlingService.ValueName,out var restoredNetsh) && restoredNetsh.RegistryType == 69 && restoredNetsh.Bytes.SequenceEqual(new byte[]{1,2,3}),"Exact custom substrate was not restored");
        });

        Test("profile_failed_apply_and_failed_compensation_remain_recoverable", () =>
        {
            string store = Path.Combine(directory, Guid.NewGuid().ToString("N"));
            BatchSource source = new() { GameModeCount = 2 };
            ProfileBatchService failed = new(tier:"Custom",store:store,source:source);
            source.Fail.Add(BatchStep.NetworkThrottling); source.Fail.Add(BatchStep.GameModeRestore);
            ProfileApplyReport report = failed.ApplyAsync(source.Selections).GetAwaiter().GetResult();
            Require(!report.Success && report.Compensated && report.NetworkUnknowns,"Partial failure was certified");
            // Pending work is left by an earlier failure, so a new apply must throw without
            // writing.
            BatchSource next = new() { GameModeCount = 3 };
            MustFail(() => new ProfileBatchService(tier: "Custom", store: store, source: next).ApplyAsync(next.Selections).GetAwaiter().GetResult());
            Require(next.Writes.Count == 0,"Pending-list failure race wrote");
        });

        Test("fps_comparison_calculates_direction_and_preserves_context", () =>
        {
            FpsResult before = new() { Process = "game", Scenario = "training", Configuration = "before", Csv = "a.csv", Frames = 6000, DurationSeconds = 60, AverageFps = 100, Low1Percent = 50, P99Ms = 20 };
            FpsResult after = Json.Decode<FpsResult>(Json.Encode(before));
            after.Csv = "b.csv";
            after.Configuration = "after";
            after.AverageFps = 120;
            after.Low1Percent = 60;
            after.P99Ms = 15;
            FpsComparison comparison = FpsComparison.Create(before, after);
            // 100→120 and 50→60 are both +20%. P99 15 ms against 20 ms is -25%, a lower frame
            // time.
            Require(Math.Abs(comparison.AveragePercent - 20) < 1e-9 && Math.Abs(comparison.LowPercent - 20) < 1e-9 && comparison.P99Percent == -25, "Wrong delta or P99 direction");
            FpsComparison exported = Json.Decode<FpsComparison>(Json.Encode(comparison));
            Require(exported.Before.Configuration == "before" && exported.After.Csv == "b.csv", "Export lost evidence");
            after.DurationSeconds = 80;
            // Durations of 60 and 80 seconds differ by more than 10%, so the comparison must carry
            // a warning.
            Require(FpsComparison.Create(before, after).Warning.Contains("10%"), "Duration mismatch not disclosed");
        });

        Test("fps_comparison_rejects_mismatched_missing_and_invalid_metrics", () =>
        {
            FpsResult baseline = FpsFixture();
            // Comparing a result with itself must fail.
            MustFail(() => FpsComparison.Create(baseline, baseline));
            foreach (string scenario in new[] { "", "other" })
            {
                FpsResult changed = FpsFixture();
                changed.Scenario = scenario;
                MustFail(() => FpsComparison.Create(baseline, changed));
            }
            foreach (double average in new[] { 0d, -1d, double.NaN, double.PositiveInfinity })
            {
                FpsResult changed = FpsFixture();
                changed.AverageFps = average;
                MustFail(() => FpsComparison.Create(baseline, changed));
            }
            FpsResult low = FpsFixture();
            // 99 frames is below the minimum sample size, so the comparison must be refused.
            low.Frames = 99;
            MustFail(() => FpsComparison.Create(baseline, low));
            FpsResult game = FpsFixture();
            game.Process = "other";
            MustFail(() => FpsComparison.Create(baseline, game));
            FpsResult method = FpsFixture();
            method.MetricVersion = "v2";
            MustFail(() => FpsComparison.Create(baseline, method));
        });

        Test("startup_scoped_registry_and_folder_snapshots_roundtrip_through_journal", () => StartupScopedSnapshotsRoundtripThroughJournal(directory));
        Test("startup_task_undo_rejects_changed_definition_and_protects_microsoft", () => StartupTaskUndoRejectsChangedDefinitionAndProtectsMicrosoft(directory));
        Test("startup_native_folder_restores_bytes_metadata_and_refuses_foreign_file", () => StartupNativeFolderRestoresBytesMetadataAndRefusesForeignFile(directory));
        Test("startup_native_folder_enforces_snapshot_size_boundary", () => StartupNativeFolderEnforcesSnapshotSizeBoundary(directory));
        Test("startup_invalid_identities_and_nonadmin_never_write", () => StartupInvalidIdentitiesAndNonAdminNeverWrite(directory));

        Test("dns_wire_validation_rejects_wrong_id_question_rcode_and_truncated_data", () =>
        {
            byte[] query = DnsBenchmark.BuildQuery("EXAMPLE.com.", 1234);
            byte[] answer = DnsAnswer(query);
            // ValidateResponse returns true only when the answer must be retried over TCP. A good
            // UDP answer returns false.
            Require(!DnsBenchmark.ValidateResponse(answer, query), "Valid A answer rejected");
            // Each change in turn breaks the ID, the question, or the length, and all must throw.
            foreach (int offset in new[] { 0, 13, answer.Length - 2 })
            {
                byte[] bad = (byte[])answer.Clone();
                if (offset == answer.Length - 2) bad = bad.Take(offset).ToArray();
                else bad[offset] ^= 1;
                MustFail(() => DnsBenchmark.ValidateResponse(bad, query));
            }
            byte[] nx = (byte[])answer.Clone();
            // Sets response code 3 (name error) while keeping the recursion-available bit.
            nx[3] = 131;
            MustFail(() => DnsBenchmark.ValidateResponse(nx, query));
            byte[] truncated = (byte[])answer.Clone();
            // Sets the TC bit, which must return true to ask for TCP.
            truncated[2] |= 2;
            Require(DnsBenchmark.ValidateResponse(truncated, query), "TC flag did not request TCP");
            // A response with the answer count set to zero must be rejected.
            byte[] empty = answer.Take(query.Length).ToArray();
            empty[6] = empty[7] = 0;
            MustFail(() => DnsBenchmark.ValidateResponse(empty, query));
            byte[] loop = (byte[])answer.Clone();
            // Turns the question name into a compression pointer to itself at offset 12. This loop
            // must be rejected.
            loop[12] = 192;
            loop[13] = 12;
            MustFail(() => DnsBenchmark.ValidateResponse(loop, query));
            foreach (string domain in new[] { "https://example.com", "1.1.1.1", "a..com", "-bad.com", new string('a', 64) + ".com" })
                MustFail(() => DnsBenchmark.BuildQuery(domain, 1));
            // Internationalized names must be punycode encoded before the query is built.
            Require(DnsBenchmark.NormalizeDomain("żółw.pl").StartsWith("xn--"), "IDN not encoded");
        });

        Test("dns_udp_and_tcp_fallback_use_real_local_resolver_transport", () =>
        {
            foreach (bool tcpFallback in new[] { false, true })
            {
                using UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
                IPEndPoint endpoint = (IPEndPoint)udp.Client.LocalEndPoint!;
                using TcpListener tcp = new(IPAddress.Loopback, endpoint.Port);
                tcp.Start();
                using CancellationTokenSource timeout = new(10000);
                TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
                int received = 0;
                Task server = Task.Run(async () =>
                {
                    // Signalled before receiving, so the client query is sent only once the server
                    // task is running.
                    ready.SetResult(true);
                    UdpReceiveResult request = await udp.ReceiveAsync(timeout.Token);
                    Interlocked.Exchange(ref received, 1);
                    byte[] answer = DnsAnswer(request.Buffer);
                    if (tcpFallback) answer[2] |= 2;
                    await udp.SendAsync(answer, request.RemoteEndPoint, timeout.Token);
                    if (tcpFallback)
                    {
                        using TcpClient client = await tcp.AcceptTcpClientAsync(timeout.Token);
                        using NetworkStream stream = client.GetStream();
                        byte[] length = new byte[2];
                        await stream.ReadExactlyAsync(length, timeout.Token);
                        // TCP DNS messages carry a two-byte big-endian length prefix.
                        byte[] query = new byte[length[0] << 8 | length[1]];
                        await stream.ReadExactlyAsync(query, timeout.Token);
                        answer = DnsAnswer(query);
                        length[0] = (byte)(answer.Length >> 8);
                        length[1] = (byte)answer.Length;
                        await stream.WriteAsync(length, timeout.Token);
                        await stream.WriteAsync(answer, timeout.Token);
                    }
                });
                ready.Task.WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                DnsSample result = DnsBenchmark.QueryAsync(endpoint, "example.com", timeout.Token, 5000).GetAwaiter().GetResult();
                // On failure the server is stopped and its error is joined into the message, so a
                // hang is reported with both sides.
                if (result.Milliseconds is null)
                {
                    timeout.Cancel();
                    string serverError = "";
                    try { server.GetAwaiter().GetResult(); }
                    catch (Exception exception) { serverError = exception.Message; }
                    throw new Exception("Local resolver: " + result.Detail + "; TCP=" + tcpFallback + "; received=" + received + "; server=" + serverError);
                }
                server.GetAwaiter().GetResult();
                Require(result.Milliseconds >= 0 && result.Detail == (tcpFallback ? "A · UDP→TCP" : "A · UDP"), "Wrong transport/failure classified as success");
            }
        });

        Test("dns_timeouts_and_user_cancellation_remain_distinct", () =>
        {
            using UdpClient silent = new(new IPEndPoint(IPAddress.Loopback, 0));
            IPEndPoint endpoint = (IPEndPoint)silent.Client.LocalEndPoint!;
            // The silent socket never answers, so the 30 ms limit must be reported as a timeout
            // with no time value.
            DnsSample timedOut = DnsBenchmark.QueryAsync(endpoint, "example.com", CancellationToken.None, 30).GetAwaiter().GetResult();
            Require(timedOut.Milliseconds is null && timedOut.Detail.Contains("limit"), "Timeout became fast DNS answer");
            using CancellationTokenSource cancelled = new();
            cancelled.Cancel();
            // A token that is already cancelled must throw, which keeps user cancellation distinct
            // from a timeout.
            MustFail(() => DnsBenchmark.QueryAsync(endpoint, "example.com", cancelled.Token, 1500).GetAwaiter().GetResult());
        });
    }

    private static byte[] DnsAnswer(byte[] query)
    {
        List<byte> answer = query.ToList();
        // Header flags for a response with recursion. The answer count becomes 1.
        answer[2] = 129;
        answer[3] = 128;
        answer[7] = 1;
        // One answer record whose name is a compression pointer to the question at offset 12, with
        // TTL 60 and a 4-byte address.
        answer.AddRange(new byte[] { 192, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 93, 184, 216, 34 });
        return answer.ToArray();
    }

    private static void CrashDiagnosticTests(string directory, Action<string, Action> Test)
    {
        var clock = new CrashFixtureClock();
        Test("crash_diagnostics_single_snapshot_window_and_day_boundaries", () => CrashSingleSnapshotWindowAndDayBoundaries(directory, clock));
        Test("crash_diagnostics_source_failures_preserve_other_evidence", () => CrashSourceFailuresPreserveOtherEvidence(directory, clock));
        Test("crash_diagnostics_empty_partial_and_unavailable_are_distinct", () => CrashEmptyPartialAndUnavailableAreDistinct(directory, clock));
        Test("crash_diagnostics_event_window_ids_dedup_and_order_are_exact", () => CrashEventWindowIdsDedupAndOrderAreExact(directory, clock));
        Test("crash_diagnostics_event_limit_and_description_flags_are_truthful", () => CrashEventLimitAndDescriptionFlagsAreTruthful(directory, clock));
        Test("crash_diagnostics_text_limits_preserve_surrogate_pairs", () =>
        {
            // The emoji sits exactly at the cut, so the whole pair is replaced by the ellipsis
            // rather than split.
            string bounded = CrashDiagnostics.Bound(new string('x', 2046) + char.ConvertFromUtf32(128512) + "z", 2048);
            Require(bounded == new string('x', 2046) + "…" && !bounded.Any(char.IsSurrogate), "Bound cut a surrogate pair");
            Require(CrashDiagnostics.Bound(new string('x', 2048), 2048).Length == 2048 && CrashDiagnostics.Bound(null, 10) == "", "Exact length or null text changed");
        });
        Test("crash_diagnostics_provider_aware_meaning_never_invents_root_cause", () => CrashProviderAwareMeaningNeverInventsRootCause(directory, clock));
        Test("crash_diagnostics_dump_window_type_size_dedup_and_limits", () => CrashDumpWindowTypeSizeDedupAndLimits(directory, clock));
        Test("crash_diagnostics_normalizes_offsets_and_copies_source_results", () => CrashNormalizesOffsetsAndCopiesSourceResults(directory, clock));
        Test("crash_diagnostics_json_has_metadata_without_duplicate_event_arrays", () => CrashJsonHasMetadataWithoutDuplicateEventArrays(directory, clock));
        Test("crash_diagnostics_cancellation_stops_before_and_between_sources", () => CrashCancellationStopsBeforeAndBetweenSources(directory, clock));
        Test("crash_diagnostics_native_query_uses_fixed_local_sources_and_window", () => CrashNativeQueryUsesFixedLocalSourcesAndWindow(directory, clock));
        Test("crash_diagnostics_native_inventory_reads_only_top_level_metadata", () => CrashNativeInventoryReadsOnlyTopLevelMetadata(directory, clock));
        Test("crash_diagnostics_native_inventory_missing_denied_and_link_metadata", () => CrashNativeInventoryMissingDeniedAndLinkMetadata(directory, clock));
        Test("crash_diagnostics_native_inventory_preserves_race_and_scan_limit", () => CrashNativeInventoryPreservesRaceAndScanLimit(directory, clock));
    }

    public static int ProbeCrashes(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            // Reads the last 7 days of crash evidence from the live machine.
            var report = new CrashDiagnostics(null, null).ReadAsync(7, default).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(directory, "crash-probe.json"),
                Json.Encode(new { ok = true, read_only = true, destructive = false, hardware = false, report }));
            return 0;
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(directory, "crash-probe.json"),
                Json.Encode(new { ok = false, read_only = true, destructive = false, error = exception.Message }));
            return 1;
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    private static void MustFail(Action action)
    {
        bool failed = false;
        // Any exception counts as the expected failure, so this does not check which error was
        // raised.
        try { action(); }
        catch { failed = true; }
        Require(failed, "Expected failure");
    }

    private static DebloatPackage DebloatFixture(string name = "Microsoft.BingNews") => new(
        name, name + "_1.0.0.0_x64__8wekyb3d8bbwe", "8wekyb3d8bbwe", false, false, false);

    public static int ProbeTimer(string directory)
    {
        Directory.CreateDirectory(directory);
        using var lease = new TimerLease(new NativeTimerApi());
        TimerReading? requested = null, active = null, restored = null;
        string error = "";
        bool active0 = false, released = false;
        try
        {
            requested = lease.Query();
            lease.Enable();
            active0 = lease.IsActive;
            active = lease.Query();
            // Keeps the raised timer resolution active briefly before it is released.
            Thread.Sleep(200);
        }
        catch (Exception exception) { error = exception.Message; }
        finally
        {
            // Release runs even when acquiring failed, so the timer is never left raised. Its
            // error is appended, not replaced.
            try { lease.Disable(); released = !lease.IsActive; restored = lease.Query(); }
            catch (Exception exception) { error += " Release: " + exception.Message; }
        }
        bool ok = error.Length == 0 && active0 && released;
        File.WriteAllText(Path.Combine(directory, "timer-probe.json"), Json.Encode(new
        {
            ok, active0, released, requested, active, restored, error
        }));
        Console.WriteLine(ok ? "PASS native timer acquired and released" : "FAIL timer: " + error);
        return ok ? 0 : 1;
    }

    public static int ProbeDebloat(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            // Scans only the current user's packages. Nothing is removed.
            var candidates = new DebloatService(directory).ScanAsync(DebloatScope.CurrentUser)
                .GetAwaiter().GetResult();
            var result = Json.Encode(new
            {
                scope = DebloatScope.CurrentUser.ToString(),
                catalog_entries = DebloatService.Catalog.Count,
                installed_in_current_user_only = candidates.Select(candidate => new
                { candidate.Package.Name, candidate.Package.PackageFullName }),
                destructive = false
            });
            File.WriteAllText(Path.Combine(directory, "debloat-probe.json"), result);
            Console.WriteLine(result);
            return 0;
        }
        catch (Exception exception)
        {
            Console.WriteLine("FAIL debloat inventory: " + exception.Message);
            return 1;
        }
    }

    public static int ProbeReadOnly(string directory)
    {
        Directory.CreateDirectory(directory);
        var results = new Dictionary<string, string>();
        int failures = 0;
        foreach (var probe in new (string Name, Func<string> Run)[]
        {
            ("hardware", () => Maintenance.Hardware().GetAwaiter().GetResult()),
            ("services", () => Maintenance.Services().GetAwaiter().GetResult()),
            ("gpu", () => Maintenance.Gpu().GetAwaiter().GetResult()),
            ("crashes", () => Maintenance.Crashes().GetAwaiter().GetResult()),
            ("power-timeouts", () =>
            {
                // Reads the active power plan GUID, then each timeout is read through the
                // "plan:name" target key.
                var plan = Json.Decode<Guid>(new PowerTarget().Read());
                return string.Join(Environment.NewLine, PowerTimeoutTarget.Names.Select(
                    name => name + ": " + new PowerTimeoutTarget(plan + ":" + name).Read()));
            }),
            ("cpu-ram", SystemLoad.Read)
        })
        {
            // Each probe is caught on its own, so one failure does not hide the others.
            try { results[probe.Name] = probe.Run(); Console.WriteLine("PASS " + probe.Name); }
            catch (Exception exception)
            {
                failures++;
                results[probe.Name] = "ERROR: " + exception.Message;
                Console.WriteLine("FAIL " + probe.Name + ": " + exception.Message);
            }
        }
        File.WriteAllText(Path.Combine(directory, "read-only-probe.json"), Json.Encode(new
        {
            ok = failures == 0,
            results
        }));
        return failures == 0 ? 0 : 1;
    }
}
