/*
 * Registers app-catalog test cases through the record delegate, which takes a case name and a body
 * that runs later. Most cases build a FixtureAppRegistry from per-hive, per-view key snapshots,
 * read it through Catalog or ReadAsync, and check the resulting apps, sources and registration
 * scopes. Each check passes a condition to Require together with the message that names what went
 * wrong. Calls expected to throw are handed to MustFail as lambdas, so they run only inside it.
 * Boundary cases build inputs one step either side of a limit so that both sides of the limit are
 * pinned.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace OptiControl;

// Six app-catalog cases moved out of AppCatalogTests in SelfTests.cs, unchanged. They stay out of
// the build: they are written against an AppCatalog API that no file declares, and they contradict
// themselves (one expression is required to be both true and false, sums that do not add up).
internal static partial class SelfTests
{
    /// <summary>
    /// primary is the registry view number used by the single-view cases; the merge case writes
    /// views 32 and 64 directly instead.
    /// </summary>
    private static void AppCatalogRegistryCases(string directory, Action<string, Action> record, int views, int primary, CrashFixtureClock clock)
    {
        // Checks how each typed value of an uninstall entry is carried over: first with
        // well-formed values, then with each value replaced by a wrong type.
        record("app_catalog_registry_parser_preserves_types_flags_and_unsigned_size", () =>
        {
            // The size is 4294967296, one past UInt32.MaxValue, so it fits only in a 64-bit field;
            // a conversion through a 32-bit type could not keep it intact.
            var reads = new Dictionary<string, object?>
            {
                [AppCatalog.Values.Display] = " Fixture ", [AppCatalog.Values.Version] = "2.0",
                [AppCatalog.Values.InstallDate] = "20240731", [AppCatalog.Values.Publisher] = "Owner",
                [AppCatalog.Values.Uninstall] = "MsiExec.exe /X{A}", [AppCatalog.Values.EstimatedSize] = 4294967296L,
                [AppCatalog.Values.NoRemove] = 1
            };
            // The row is placed only under HKCU and only in the primary view, so exactly one app
            // can come back; Single() would throw if the read produced none or several.
            var part = Catalog(new FixtureAppRegistry { Hives = new Dictionary<string, IReadOnlySet<int>> { ["HKCU"] = new HashSet<int> { primary }},
                Install = new() { ["HKCU"] = new() { [primary] = Root(reads)}}});
            var app = Assert(part.Apps.Single());
            // " Fixture " must come back as "Fixture", so the display name is expected with its
            // surrounding spaces trimmed, and NoRemove = 1 must read as true.
            Require(app.DisplayName == "Fixture" && app.DisplayVersion == "2.0" && app.InstallDate == "20240731" &&
                app.Publisher == "Owner" && app.EstimatedSizeBytes == 4294967296L && app.NoRemove, "Legacy value conversion changed");
            // "2026-02-30" names a day February does not have, and "2026014" has seven digits
            // against the eight of "20240731"; both must normalize to null.
            Require(AppCatalog.NormalizeInstallDate("2026-02-30") is null && AppCatalog.NormalizeInstallDate("2026014") is null, "Invalid date accepted");
            // The same dictionary is then changed in place, so the second read sees every value
            // replaced: a name with a carriage return, a number where text is expected, text where
            // a number is expected, and a one-byte array as the size.
            reads[AppCatalog.Values.Display] = "a\rb";
            reads[AppCatalog.Values.InstallDate] = 20240731;
            reads[AppCatalog.Values.UninstallString] = 7;
            reads[AppCatalog.Values.EstimatedSize] = new byte[] { 1 };
            reads[AppCatalog.Values.NoRemove] = "yes";
            // The changed values now sit under HKLM through the Machine table, so the identity
            // check below can also confirm which hive and view the row came from.
            var defaults = Assert(Catalog(new FixtureAppRegistry { Hives = new Dictionary<string, IReadOnlySet<int>> { ["HKLM"] = new HashSet<int> { primary }},
                Machine = new() { ["HKLM"] = new() { [primary] = Root(reads)}}}).Apps.Single());
            // Every malformed value must be dropped rather than coerced: the text fields and the
            // size become null and NoRemove falls back to false, while the row itself still
            // appears.
            Require(defaults.Identity.Hive == "HKLM" && defaults.Identity.View == primary && defaults.DisplayName is null &&
                defaults.InstallDate is null && defaults.Publisher is null && defaults.UninstallCommand is null &&
                defaults.EstimatedSizeBytes is null && !defaults.NoRemove, "Strict malformed values not ignored");
        });
        // Pins exact size limits for a registration: display-name length, captured path lengths,
        // identity path bytes and command length.
        record("app_catalog_registration_bounds_are_exact", () =>
        {
            // The minimal row has a one-character name and command, plus a uint[] for the
            // installer flag.
            var reads = new Dictionary<string, object?> {
                [AppCatalog.Values.Display] = "T", [AppCatalog.Values.UninstallString] = "C",
                [AppCatalog.Values.WindowsInstaller] = new uint[] { 1 }};
            // Each pair of inputs differs by one character, so one side of the display-name limit
            // must keep the name and the other must drop it.
            var clearAt255 = new Dictionary<string, object?>(reads) { [AppCatalog.Values.Display] = "T" + new string('x', 255) };
            Require(AppCatalog.LimitApp(64, sample, clearAt255).DisplayName?.Length == 255, "DisplayName 255 limited");
            var displayAt256 = new Dictionary<string, object?>(reads) { [AppCatalog.Values.Display] = "T" + new string('x', 256) };
            Require(AppCatalog.LimitApp(63, sample, displayAt256).DisplayName is null, "DisplayName 256 retained");
            // The base row with the 63 argument must yield no StateRelativePath.
            Require(AppCatalog.LimitApp(63, sample, reads).StateRelativePath is null, "Nested per-user state retained");

            // Three state paths: two of 65536 characters each (a, 65534 x, q) and one made of a
            // backslash-separated prefix and 255 copies of character code 1021.
            var twoKi = new[] { "a" + new string('x', 65534) + "q", "a" + new string('x', 65534) + "q", "a\\" + new string((char)1021, 255) };
            // The delegate wraps CapturedRegistry in Task.FromResult, so each capture is an
            // already completed task and GetAwaiter().GetResult() returns at once without
            // blocking.
            SecureRegistryAppSource capture = (IReadOnlyList<string> state, IReadOnlyList<string>? policy, IReadOnlySet<string> allowed) =>
                Task.FromResult(CapturedRegistry(new RegistryKeySnapshot(172, true, 128, 131042, 393216, null), state, policy, allowed));
            var captured = capture(twoKi, null, new HashSet<string> { "{A}" }).GetAwaiter().GetResult();
            // The capture must succeed at this size and keep exactly two forms whose path lengths
            // add up to the figure in the message.
            Require(captured is not null, "131042-byte registry capture failed");
            Require(captured!.Forms.Sum(candidate => candidate.Path.Length) == 131042 && captured.Forms.Count == 2, "Exact parser form bound changed");

            // 128 paths of 1024 characters each (a, 1022 x, q) total 128 × 1024 = 131072
            // characters, the figure in the failure message.
            var oneKi = Enumerable.Repeat("a" + new string('x', 1022) + "q", 128).ToArray();
            var accepted = capture(oneKi, null, new HashSet<string> { "{A}" }).GetAwaiter().GetResult();
            Require(accepted is not null, "131072-byte parser capture failed");
            // The recapture starts from the paths the first capture kept, plus one more key, so it
            // tests growing a capture that was already accepted.
            var afterAdd = accepted!.StatePaths.Append("a\\" + new string((char)1021, 255)).ToArray();
            var recapture = capture(afterAdd, null, new HashSet<string> { "{A}" }).GetAwaiter().GetResult();
            Require(recapture is not null, "131184-byte recapture failed");
            // The grown form set must pass both the capture and ParseState, which is given a
            // snapshot declaring the same total.
            Require(recapture!.Forms.Sum(candidate => candidate.Path.Length) == 131184 &&
                AppCatalog.ParseState(new RegistryKeySnapshot(172, true, 128, 131184, 393216, null),
                    recapture.Forms, Root(), new HashSet<string> { "{A}" }).Valid,
                "Second approved key was rejected by wrapper or parser");
            // Identity PathBytes of 65536 and a command of 65537 characters (c plus 65536 x) must
            // each make LimitApp throw.
            MustFail(() => AppCatalog.LimitApp(64, sample with { Identity = sample.Identity with { PathBytes = 65536 }}, reads));
            MustFail(() => AppCatalog.LimitApp(64, sample with { UninstallCommand = "c" + new string('x', 65536) }, reads));
        });
        // Rows from separate sources must stay separate, and a failing hive must leave the other
        // source's row in place while marking the result partial.
        record("app_catalog_independent_sources_preserve_available_and_partial_rows", () =>
        {
            // The same display name is placed under HKCU and HKLM, so merging by name would
            // wrongly leave one app.
            var both = Catalog(new FixtureAppRegistry { Install = new() { ["HKCU"] = new() { [primary] = Root(new() { [AppCatalog.Values.Display] = "Fixture" })}},
                Machine = new() { ["HKLM"] = new() { [primary] = Root(new() { [AppCatalog.Values.Display] = "Fixture" })}} });
            // Both rows must survive, and each source must report itself Read with a count of one.
            Require(both.Apps.Count == 2 && both.Sources.Count(source => source.State == AppReadState.Read && source.Count == 1) == 2, "Independent sources overwritten");
            var partial = Catalog(new FixtureAppRegistry { Install = new() { ["HKCU"] = new() { [primary] = Root(new() { [AppCatalog.Values.Display] = "Fixture" })}},
                HiveFaults = new[]{"HKLM"}});
            // With HKLM faulted, the HKCU row must remain and the whole result must be Partial;
            // two sources must carry the quoted status text.
            Require(partial.Apps.Count == 1 && partial.State == AppReadState.Partial && partial.Sources.Count(source => source.Status == "requires a fully opened 64-bit Windows") == 2, "Unavailable view evidence not preserved");
        });
        // Views are merged only when their registrations are equal; differing scopes, vendor
        // groups or time sources must keep the merge from being ready.
        record("app_catalog_merges_only_equal_cross_view_registrations", () =>
        {
            // user and policy become the relative paths of two registration groups; the set built
            // from them is compared case-insensitively.
            var user = Relative(AppCatalog.UserRegistrationChild);
            var policy = Relative(AppCatalog.UserPolicyChild);
            var relativeState = new[] { user, policy }.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // relatives builds a Relatives from an uninstall set and an extra dictionary: the user
            // path always carries MachineInstall = 1, and the policy path gets whatever extra is
            // given.
            Func<IReadOnlySet<string>, Dictionary<string, object?>, Relatives> relatives = (uninstall, extra) => new Relatives(uninstall,
                new Dictionary<string, IReadOnlySet<string>> { [AppCatalog.UserRegistrationGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { user },
                    [AppCatalog.PolicyRegistrationGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { policy }},
                new Dictionary<string, Dictionary<string, object?>> { [user] = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [AppCatalog.Values.MachineInstall] = (uint)1 },
                    [policy] = extra });
            // part reads a hive where view 32 lives under HKCU and view 64 under HKCU64; the file
            // lookup returns a file only for view 32, so only that view has an uninstaller on
            // disk.
            Func<Dictionary<string, object?>, AppCatalogPart> part = extra => new FixtureAppRegistry { RelativeFaults = new HashSet<int>(),
                Install = new() { ["HKCU"] = new() { [32] = Root(extra, relativeState, relatives(new HashSet<string> { "/X{A}" }, AppCatalog.ActiveArpDisarm()), "HKCU", "64") },
                    ["HKCU64"] = new() { [64] = Root(extra, relativeState, relatives(new HashSet<string>(), new(){})) }}}
                .ReadAsync(AppCatalog.UserHive, identity => identity.View == 32 ? new FileInfo(@"C:\User\uninstall.exe") : null, default).GetAwaiter().GetResult();
            // With empty extra values the two views must merge into one app.
            var merged = part(new()).Apps.Single();
            // The merged identity must report view 0, the combined display text and PathBytes 4.
            Require(merged.Identity.Display == "HKCU + 32/64-bit registry views" && merged.Identity.View == 0 && merged.Identity.PathBytes == 4, "HKCU views did not merge");
            // A second key under a vendor-named user registration group must keep the single app
            // from being MergeScopesReady.
            Require(!Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { ["HKCU"] = new() { [32] = Root(new()) }, [$"{AppCatalog.UserRegistrationGroup}\"Partner\"64"] = new() { [64] = Root(new()) }}}.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult()).Apps.Single().MergeScopesReady, "Cross-vendor scopes marked cleanup-ready");
            // The same holds when a regular HKCU64 view is also present beside the vendor key.
            Require(!Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { ["HKCU"] = new() { [32] = Root(new()) }, [$"{AppCatalog.UserRegistrationGroup}\"Partner\"64"] = new() { [64] = Root(new()) }, ["HKCU64"] = new() { [64] = Root(new(), relativeState, relatives(new HashSet<string>(), new(){}), "HKCU", "64") }}}.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult()).Apps.Single().MergeScopesReady, "Mixed vendor user cleanup scopes marked ready");
            var milliseconds = Relative(AppCatalog.MillisecondsSinceEpochChild);
            var hours = Relative(AppCatalog.HoursSinceFileTimeEpochChild);
            // InstallTime is the FILETIME of Unix millisecond 1; the BitConverter round trip turns
            // that long into bytes and back, leaving the value unchanged.
            var wall = new Dictionary<string, object?>{[AppCatalog.Values.InstallTime] = BitConverter.ToInt64(BitConverter.GetBytes(DateTimeOffset.FromUnixTimeMilliseconds(1L).ToFileTime()), 0), [AppCatalog.Values.ModifyTime] = 2L};
            // monotonic copies wall and overwrites both times with raw counter-style values;
            // values adds a one-byte ActiveArpDisarmValue to any dictionary given.
            var monotonic = new Dictionary<string, object?>(wall){[AppCatalog.Values.InstallTime] = 2100000000, [AppCatalog.Values.ModifyTime] = 169706016}; var arp = AppCatalog.ActiveArpDisarm(); Func<Dictionary<string, object?>, Dictionary<string, object?>> values = extra => new Dictionary<string,object?>(extra){[AppCatalog.ActiveArpDisarmValue] = new byte[]{1}};
            // The sidecar snapshots under the millisecond and hour children sit beside the
            // wall-clock row in view 32.
            var preferred = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(),
                Install = new() { ["HKCU"] = new() { [32] = Root(wall, relativeState, relatives(new HashSet<string>(), values(arp)), "HKCU", "64") },
                    [milliseconds] = new() { [32] = new RegistryKeySnapshot(157, true, 7, 31) },
                    [hours] = new() { [32] = new RegistryKeySnapshot(160, true, 7, 46) }}})
                .ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult().Apps.Single();
            // The result must take its times from the wall values, install 1 ms and modify 2 s,
            // rather than from the sidecar snapshots.
            Require(preferred.InstallTimeEpochMilliseconds == 1L && preferred.ModifyTimeEpochSeconds == 2L, "Verified UTC sidecar was not preferred");
            // ReadMachineTimes is given the monotonic values and a reference; a null result ends
            // the case at once through the thrown exception.
            var rawMachine = AppCatalog.ReadMachineTimes(monotonic, 169706100L * 360000000L) ?? throw new Exception("Machine monotonic time was refused");
            // Pins both raw inputs and both derived results exactly, so any change to the
            // conversion shows up here.
            Require(rawMachine.InstallRaw == 2100000000L && rawMachine.ModifyRaw == 169706016L && rawMachine.InstallMs == 17064800000L && rawMachine.ModifySeconds == 15518160L, "Monotonic timestamp interpretation changed");
            // older compares the wall values with the relic values built from the disarm set and a
            // raw time.
            Func<long, bool> older = raw => AppCatalog.IdenticalUserTimeValues(wall, AppCatalog.Machine3386ActiveRelicValues(arp, raw));
            Require(older(169706016L) && !older(169706015L) && !older(169706017L) && older((long)-1) &&
                Root(arp).TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _) &&
                Root(AppCatalog.ActiveArpDisarm((long)-1)).TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _) &&
                !Root(AppCatalog.ActiveArpDisarm((long)-1)).TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _),
                "Exact pre-subtraction active 3386 intermediate is not recognized");
            // Pins the helper's output for one fixed input, so a change in its arithmetic fails
            // the case.
            Require(AppCatalog.SubtractIdentifierSegmentsFromMonotonicTime(2100000000L, 160000, AppCatalog.RegistryMonotonicSourceClass) == 17064800000L, "Helper arithmetic sample changed");
            // A fresh Guid is drawn on every call, so no check below can depend on a particular
            // machine id.
            Func<Guid> machineId = () => Guid.NewGuid();
            var wallMachine = new Dictionary<string, object?>{[AppCatalog.Values.MachineInstall] = BitConverter.ToInt64(BitConverter.GetBytes(DateTimeOffset.FromUnixTimeMilliseconds(1L).ToFileTime()), 0)};
            // A wall-clock MachineInstall must classify as the classic Windows Installer timing.
            Require(AppCatalog.ClassifyMachine(wallMachine, Root(wallMachine), true, new DateTime(2026, 1, 1), machineId())?.Timing ==
                AppCatalog.ClassicWindowsInstallerTimeTiming, "Official wall-clock timestamp was rejected");
            // Monotonic values with no reference time must make ClassifyMachine throw; with a
            // reference they must classify as the 3386 timing.
            MustFail(() => AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true, new DateTime(2026, 1, 1), machineId()));
            Require(AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), (long)169706100 * 360000000)?.Timing == AppCatalog.Machine3386TimeTiming, "3386 was not resolved as its own Windows build timing");
            // The first operand compares object references, so it is true only when both sides are
            // the same boxed instance; otherwise the flag follows whether the classified values
            // hold ArpDisarmOriginalNoModify.
            var powerOffClock = wall[AppCatalog.Values.ModifyTime] == (object)2L ||
                Root(AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true,
                    DateTime.UnixEpoch.ToLocalTime(), machineId(), (long)169706100 * 360000000)!.Values)
                    .TryGetUInt32(AppCatalog.Values.ArpDisarmOriginalNoModify, out _);
            // Environment.Version is the version of the running .NET runtime, so the branch taken
            // follows that runtime's build number.
            switch (Environment.Version.Build)
            {
                // On build 17763 a slightly lower reference must still resolve the monotonic
                // values to the 3386 timing.
                case 17763: Require(AppCatalog.ClassifyMachine(monotonic, Root(monotonic), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), (long)169706000 * 360000000)?.Timing == AppCatalog.Machine3386TimeTiming, "17763 was not identified"); break;
                // On build 17784 with the flag set, the wall values must also resolve to the 3386
                // timing.
                case 17784 when powerOffClock: Require(AppCatalog.ClassifyMachine(wall, Root(wall), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), 169706000L * 360000000)?.Timing == AppCatalog.Machine3386TimeTiming, "Active 17784 3386 was not identified"); break;
                // Otherwise the wall values must classify as the 17784 installing timing when the
                // build is 17784, and as the classic timing on any other build.
                default: Require(AppCatalog.ClassifyMachine(wall, Root(wall), true, DateTime.UnixEpoch.ToLocalTime(), machineId(), 169706000L * 360000000)?.Timing == (Environment.Version.Build == 17784 ? AppCatalog.Machine17784MonotonicInstallingTiming : AppCatalog.ClassicWindowsInstallerTimeTiming), "Current build wall-clock row was rejected"); break;
            }
            // A user row backed by the wall sidecar and a machine row with monotonic times in view
            // 64 must merge into one app.
            var powerResident = Catalog(new FixtureAppRegistry { Install = new() {
                ["HKCU"] = new() { [64] = Root(wall, relativeState, relatives(new HashSet<string>(), values(arp))) },
                ["HKLM64"] = new() { [64] = Root(monotonic) }}}).Apps.Single();
            // The merged app must keep the sidecar install time of 1 ms and be MergeScopesReady.
            Require(powerResident.InstallTimeEpochMilliseconds == 1L && powerResident.MergeScopesReady, "Power-off sidecar-backed pair did not own measured time");
            // A reference of 1 for the wall values, and a large reference for the monotonic ones,
            // must both yield null.
            Require(AppCatalog.ReadMachineTimes(wallMachine, 1) is null && AppCatalog.ReadMachineTimes(monotonic, (long)1811894399 * 360000000) is null,
                "Out-of-range timestamps were read");

            // A key under the installer registration child with MachineInstall = 1 must never make
            // any app count as native.
            var trapSource = Relative(AppGuardianAppCatalog.InstallRegistrationChild);
            Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root() },
                [trapSource] = new() { [32] = Root(new Dictionary<string, object?>(), trapSource, new() { [trapSource] = new() { [AppCatalog.Values.MachineInstall] = (uint)1 }})}}})
                .Apps.All(candidate => !candidate.HasNative), "Dormant wrapper-trap key created a native author");
            // The same must hold when the key is marked with the error trap, the disarm value, or
            // both, passed as dormantTraps.
            foreach (var rejectedTraps in new[]{new HashSet<string>{AppGuardianAppCatalog.ErrorTrapValue}, new HashSet<string>{AppCatalog.ActiveArpDisarmValue}, new HashSet<string>{AppGuardianAppCatalog.ErrorTrapValue,AppGuardianAppCatalog.ActiveArpDisarmValue}})
                Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                    [AppCatalog.UserHive] = new() { [32] = Root() },
                    [trapSource] = new() { [32] = Root(new Dictionary<string, object?>(), trapSource, new() { [trapSource] = new() { [AppCatalog.Values.MachineInstall] = (uint)1 }}, dormantTraps: rejectedTraps)}}}).Apps.All(candidate => !candidate.HasNative), "Trap-marked wrapper key created a native author");
        });
        // Invalid rows must make the read partial without losing valid data; changes seen between
        // reads, reused paths and open installer operations must keep scopes from being ready.
        record("app_catalog_invalid_rows_are_partial_and_results_are_copied", () =>
        {
            var reads = new Dictionary<string, object?> { [AppCatalog.Values.Display] = "T", [AppCatalog.Values.UninstallString] = "C" };
            // A case-insensitive copy of the row plus an unrelated value "x" of 2 × 1024 × 1024 =
            // 2097152 characters.
            var oversized = reads.Concat(new[] { new KeyValuePair<string, object?>("x", new string('x', 2 * 1024 * 1024)) }).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            // provider is a factory, so each call starts from an untouched fixture; the later
            // MustFail cannot see state left by the first read.
            Func<FixtureAppRegistry> provider = () => new FixtureAppRegistry { Hives = new Dictionary<string, IReadOnlySet<int>> { ["HKCU"] = new HashSet<int> { 64 },
                    ["HKLM"] = new HashSet<int> { 64 }},
                Install = new() { ["HKCU"] = new() { [64] = Root(reads, values: oversized) }},
                Machine = new() { ["HKLM"] = new() { [64] = Root(new() { [AppCatalog.Values.Display] = "Trusted Name", [AppCatalog.Values.WindowsInstaller] = 1 }) }}};
            var oversizedResult = Catalog(provider());
            // The oversized value must make the result Partial and drop the display name while the
            // row still counts as native.
            Require(oversizedResult.State == AppReadState.Partial && oversizedResult.Apps.Single().DisplayName is null &&
                oversizedResult.Apps.Single().HasNative, "Valid display/command lost with oversized unrelated value");
            // deleted is the oversized row without "x", used as the state read after the catalog.
            var deleted = oversized.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            deleted.Remove("x");
            // Passing it as the post-read snapshot, a state that differs from the first read, must
            // make Catalog throw.
            MustFail(() => Catalog(provider(), post: new Dictionary<string, IReadOnlyDictionary<int, RegistryKeySnapshot>>{["HKCU"] = new Dictionary<int, RegistryKeySnapshot>{
                [64] = Root(new(),deleted,new Dictionary<string, IReadOnlySet<string>> { [AppCatalog.UserRegistrationGroup] = new HashSet<string>(StringComparer.OrdinalIgnoreCase) }, "HKCU", "64") }}));
            var relative = Relative(AppCatalog.UserRegistrationChild);
            var unrelated = Relative(AppCatalog.UserInstallationChild);
            // A native installer row next to an unrelated installation key must make Catalog
            // throw.
            MustFail(() => Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                ["HKCU"] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Unprotected", [AppCatalog.Values.WindowsInstaller] = (uint)1 })},
                [unrelated] = new() { [32] = Root(new()) }}}));
            // The same layout with NoRemove = 1 and an encoded command must instead read as one
            // native app that is MergeScopesReady.
            var inherited = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { ["HKCU"] = new() { [32] = Root(new() {
                [AppCatalog.Values.Display] = "Policy", [AppCatalog.Values.UninstallString] = "powershell -encodedcommand AA", [AppCatalog.Values.NoRemove] = (uint)1 }) },
                [unrelated] = new() { [32] = Root(new()) }}});
            Require(inherited.Apps.Count == 1 && inherited.Apps[0].HasNative && inherited.Apps[0].MergeScopesReady, "Inherited authoritative native registration was not audited");
            // Peak32 is Math.Max(98, 36 × 2 + 1) = Math.Max(98, 73) = 98.
            var reused = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root(new()) },
                [relative] = new() { [32] = new RegistryKeySnapshot(101, true, 7, 36) { Peak32 = (ushort)Math.Max(98, (36 * 2) + 1) }}}});
            // That snapshot must leave the registration scope PathFailed and the app not ready.
            Require(!reused.Apps.Single().MergeScopesReady && reused.Apps.Single().RegistrationScopes.Single().ReadState == AppReadState.PathFailed, "Reused relative command-name manifold was marked ready");
            // Here the unrelated key sits in the User table instead of Install; the native row
            // must not be ready.
            var unmanaged = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new()) }, [unrelated] = new() { [32] = Root(new()) } }, Install = new() { ["HKCU"] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Policy", [AppCatalog.Values.UninstallString] = "c.exe /x", [AppCatalog.Values.NoRemove] = (uint)1 }) } } });
            Require(!unmanaged.Apps.Single().MergeScopesReady, "Unmanaged native registration marked cleanup-ready");
            // One of the two paths is an SID-prefixed .msp entry under the machine installation
            // group, placed in both the state and the machine tables.
            var smaller = Relative(AppCatalog.LocalMachineInstallationGroup, @"S-1-5-21-1-2-3-1002\{BBBBBBBB-BBBB-BBBB-BBBB-BBBBBBBBBBBB}.msp");
            var transaction = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), State = new() { ["HKLM64"] = new() { [64] = Root(new(), new[] { relative, smaller }, editionRegistration: true, editionWrapper: true)}},
                Machine = new() { ["HKLM"] = new() { [64] = Root(new() { [AppCatalog.Values.Display] = "Shared Name", [AppCatalog.Values.WindowsInstaller] = 1 }, new[] { relative, smaller }, editionRegistration: true, editionWrapper: true) } }});
            // Both rows must stay visible as native apps named "Shared Name", no more and no
            // fewer.
            Require(transaction.Apps.Count == 2 && transaction.Apps.Count(app => app.HasNative && app.DisplayName == "Shared Name") == 2, "Overlay transaction state created visible duplicates");
            var parent = "{F02A8F76-2B1E-5E56-A73D-05A7397C99EE}"; var nested1 = "{22222222-2222-2222-2222-222222222222}"; var actual1 = "{11111111-1111-1111-1111-111111111111}";
            // nested lies two levels under a parent GUID; actual lies directly under the
            // installation group.
            var nested = Relative($@"{AppCatalog.UserInstallationGroup}\{parent}\nested\{nested1}"); var actual = Relative($@"{AppCatalog.UserInstallationGroup}\{actual1}");
            var nestedScope = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Shared Name", [AppCatalog.Values.UninstallString] = "c.exe /x", [AppCatalog.Values.BundleProviderKey] = (uint)1 }, new[] { nested, actual }) }}});
            // The nested path must make the installation scope ParseFailed.
            Require(nestedScope.Apps.Single().RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.ParseFailed, "Nested installer collapsed before hard limit");
            // 128 installer keys whose GUID-shaped names differ only in the eight hex digits of
            // the index.
            var wrapperAt = Root(new(), Enumerable.Range(0, 128).Select(index => $@"{AppCatalog.UserInstallationGroup}\{{{index:X8}-0000-4000-8000-000000000000}}"));
            var native = $@"{AppCatalog.UserInstallationGroup}\{actual1}";
            // A post-read state of those 128 keys must still leave the installation scope Active.
            Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture", [AppCatalog.Values.UninstallString] = "c.exe /x", [AppCatalog.Values.BundleProviderKey] = (uint)1 }, new[] { native }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = wrapperAt } }}).Apps.Single().RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).State == AppScopeState.Active, "128 syntactically valid installers were rejected");
            // bad is a factory so every call yields a new dictionary with the same values.
            Func<Dictionary<string, object?>> bad = () => new() {
                [AppCatalog.Values.Display] = "Fixture", [AppCatalog.Values.UninstallString] = "powershell -encodedcommand AA", [AppCatalog.Values.NoRemove] = (uint)1,
                [AppCatalog.Values.ActivationContextBundleProviderKey] = (uint)1, [AppCatalog.Values.ApplicationCapabilityBundleProviderKey] = (uint)1 };
            // An empty unrelated key must not keep the installation scope from becoming Active.
            Require(Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), Install = new() {
                [AppCatalog.UserHive] = new() { [32] = Root(bad()) }, [unrelated] = new() { [32] = Root() }}}).Apps.Single().RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).State == AppScopeState.Active, "Empty benign path prevented self-registration");
            var userRoot = Root(new() { [AppCatalog.Values.Display] = "Fixture", [AppCatalog.Values.UninstallString] = "powershell -encodedcommand AA", [AppCatalog.Values.NoRemove] = (uint)1,
                [AppCatalog.Values.BundleProviderKey] = (uint)1 }, new[] { native });
            var user = new FixtureAppRegistry { User = new() { [AppCatalog.UserHive] = new() { [32] = userRoot } }};
            // FindPolicy scans the user hive; it must find one form, and ParseInstallation must
            // mark that form as Policy.
            var policyScan = AppCatalog.FindPolicy(AppCatalog.UserHive, user, default).GetAwaiter().GetResult();
            Require(policyScan.Forms.Count == 1 && AppCatalog.ParseInstallation(userRoot, policyScan.Forms).Policy, "Native uninstall did not consume nested Policy registration");
            // installedPath scans a hive whose only row has the given values and relatives,
            // against the same user fixture.
            Func<Dictionary<string, object?>, Relatives, Dictionary<string, IReadOnlySet<string>>> installedPath = (values, relatives) => new FixtureAppRegistry {
                User = new() { [AppCatalog.UserHive] = new() { [32] = Root(values, null, relatives) }}}.FindPolicy(AppCatalog.UserHive, user, default).GetAwaiter().GetResult().Forms;
            // A parent marked IsInstalled, or named, and listed in the group, must be consumed as
            // one form; an empty group must yield none.
            Require(installedPath(new() { [AppCatalog.Values.IsInstalled] = 1 }, new(native, new() { [AppCatalog.InstallationRegistrationGroup] = new HashSet<string> { native } })).Count == 1, "Explicit parent registration was not consumed");
            Require(installedPath(new() { [AppCatalog.Values.Display] = "Fixture" }, new(native, new() { [AppCatalog.InstallationRegistrationGroup] = new HashSet<string> { native } })).Count == 1, "Named parent registration was not consumed");
            Require(installedPath(new() { [AppCatalog.Values.Display] = "Fixture" }, new(native, new() { [AppCatalog.InstallationRegistrationGroup] = new HashSet<string>() })).Count == 0, "Inferred parent registration was not rejected");
            var signaturePing = Relative(AppCatalog.LocalMachineInstallationGroup, @"S-1-5-21-1-2-3-1002\{CCCCCCCC-CCCC-CCCC-CCCC-CCCCCCCCCCCC}.msp");
            var ping = Relative($@"{AppCatalog.UserInstallationGroup}\{actual1}");
            // The post-read state adds an .msp path beside the user path.
            var pinged = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { signaturePing, ping }) }}}).Apps.Single();
            // That added path must make the scope ParseFailed and the app not ready.
            Require(pinged.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.ParseFailed && !pinged.MergeScopesReady, "Live HKU signature ping was not rejected as registry state");
            // Peak32 is UInt16.MaxValue, 65535.
            var activeAt = new Dictionary<string, IReadOnlyDictionary<int, RegistryKeySnapshot>> { [AppCatalog.UserHive] = new Dictionary<int, RegistryKeySnapshot> { [32] = new RegistryKeySnapshot(101,true,7,36) {
                Peak32 = UInt16.MaxValue } }};
            var active = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = activeAt}).Apps.Single();
            // With only that surplus depth the scope must stay Read and the app ready.
            Require(active.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.Read && active.MergeScopesReady, "Reserved-only surplus depth was treated as live signature data");
            // A post-read scope whose list gains the signature path, under a snapshot length of
            // 37, must make Catalog throw.
            MustFail(() => Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(101,true,7,37) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, true, activeAt[AppCatalog.UserHive][32], new[] { ping }, new() { ping, signaturePing }) } } } } }));
            // Here the post-read scope holds the signature path in place of the first one.
            var replaced = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { ping }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(101,true,7,36) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, true, activeAt[AppCatalog.UserHive][32], new[] { ping }, new() { signaturePing }) } } } } }).Apps.Single();
            // That replacement must leave the scope ScopeUnavailable and the app not ready.
            Require(replaced.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).ReadState == AppReadState.ScopeUnavailable && !replaced.MergeScopesReady, "Replaced HKU signature ping was marked cleanup-ready");
            var installingProduct = "{4B68BB0C-6A9A-4F96-9C4F-DBE3D9B852E8}";
            // The installing path carries a temporary installer file under the Windows Installer
            // folder.
            var installingPing = Relative($@"{AppCatalog.UserInstallationGroup}\{installingProduct}", @"C:\Windows\Installer\MSI1.tmp");
            // The post-read scope passes false as its second argument and a case-insensitive set
            // holding the same path.
            var installing = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { installingPing }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(102,true,8,36) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, false ,activeAt[AppCatalog.UserHive][32], new[] { installingPing }, new(StringComparer.OrdinalIgnoreCase) { installingPing }) } } } } }).Apps.Single();
            // The scope must read as Installing, with the app neither ready nor actionable.
            Require(installing.RegistrationScopes.Single(scope => scope.Name == AppCatalog.UserInstallationGroup).State == AppScopeState.Installing && !installing.MergeScopesReady && !installing.Actionable, "Official open MSI operation was not covered");
            var installingPath = Relative($@"{AppCatalog.UserInstallationGroup}\{actual1}");
            // Both paths are read first, but only the installing one remains in the post-read set.
            var replacedDuringOperation = Catalog(new FixtureAppRegistry { RelativeFaults = new HashSet<int>(), User = new() { [AppCatalog.UserHive] = new() { [32] = Root(new() { [AppCatalog.Values.Display] = "Fixture" }, new[] { installingPath, installingPing }) }},
                Post = new() { [AppCatalog.UserHive] = new() { [32] = new RegistryKeySnapshot(102,true,7,36) { RelativeStatus = new Dictionary<string, AppRelativeScope> {
                    [AppCatalog.UserInstallationGroup] = new(AppReadState.Read, false ,activeAt[AppCatalog.UserHive][32], new[] { installingPath, installingPing }, new(StringComparer.OrdinalIgnoreCase) { installingPing }) } } } } }).Apps.Single();
            // Losing a path while the operation is open must leave the app neither ready nor
            // actionable.
            Require(!replacedDuringOperation.MergeScopesReady && !replacedDuringOperation.Actionable, "Replaced signature did not fail closed during operation");
        });
        // Pins the registration count limit: exactly MaxRelativeRegistrations entries is complete,
        // and one more is truncated.
        record("app_catalog_source_limit_marks_exact_boundary", () =>
        {
            // Each name has an SID-style prefix ending in the index and a GUID-shaped key holding
            // the index as eight hex digits, so all names differ.
            var names = Enumerable.Range(0, AppCatalog.MaxRelativeRegistrations).Select(index => $@"S-1-5-21-1-2-3-{index}\{{{index:X8}-0000-4000-8000-000000000000}}.patch").ToArray();
            var complete = new FixtureAppRegistry { RelativePages = new(new[] { Relative(AppCatalog.RegistrationGroup, names) }) }.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult();
            // A page holding exactly the maximum must report that count and Truncated false.
            Require(complete.Sources.Single(source => source.Name == "HKCU registrations") is { Count: AppCatalog.MaxRelativeRegistrations, Truncated: false }, "Complete relative page marked truncated");
            // The result is discarded, so this call counts only for what it does or throws.
            AppCatalog.UsableRead(new[] { Root(new(), names) }, new HashSet<string>(), 249);
            // overflow appends one more relative registration, one past the maximum.
            var overflow = names.Concat(new[] { Relative(AppCatalog.RegistrationGroup) }).ToArray();
            var limited = new FixtureAppRegistry { RelativePages = new(new[] { Relative(AppCatalog.RegistrationGroup, overflow) }) }.ReadAsync(AppCatalog.UserHive, _ => null, default).GetAwaiter().GetResult();
            // The source must become Partial and Truncated with its count capped at the maximum,
            // and the app count must stop there too.
            Require(limited.Sources.Single(source => source.Name == "HKCU registrations") is { State: AppReadState.Partial, Count: AppCatalog.MaxRelativeRegistrations, Truncated: true } &&
                limited.Apps.Count == AppCatalog.MaxRelativeRegistrations, "Too many relative registrations was not marked partial");
        });
    }
}
