/*
 * Fixtures for the self-tests. Small factory helpers build inputs such as CPU sets, raw relation
 * buffers, security evidence, FPS samples and dashboard dependencies with fixed defaults.
 * In-memory fakes stand in for startup, restore point, registry, service, boot configuration,
 * network, timer, keyboard, display, power and GPU APIs; they count calls, log writes and expose
 * hooks that throw or observe. Most fakes return JSON round-tripped copies, so a test that edits a
 * returned object does not change the stored state. WizardFixture joins a ChangeStore,
 * ChangeManager and WizardExecutionContext that resolve change targets through the same Get
 * lookup.
 */
using System.Text;

namespace OptiControl;

static partial class SelfTests
{
    internal static CpuTopology.Core Core(byte cls, params int[] cpus) => new(cls, cpus);
    /// <summary>
    /// Returns consecutive indices starting at from; for example, Cpus(4, 3) gives [4, 5, 6], and a
    /// count of 0 gives an empty array.
    /// </summary>
    internal static int[] Cpus(int from, int count) => Enumerable.Range(from, count).ToArray();
    /// <summary>
    /// Builds a raw record of exactly size bytes. Bytes 0-3 hold relation and bytes 4-7 hold size,
    /// both in the machine's byte order through BitConverter. The fill callback then writes the
    /// body and may overwrite the header. Relation(2, 48, f) gives 2 at offset 0 and 48 at offset
    /// 4. A size below 8 makes CopyTo throw.
    /// </summary>
    internal static byte[] Relation(int relation, int size, Action<byte[]> fill)
    {
        var buffer = new byte[size];
        BitConverter.GetBytes(relation).CopyTo(buffer, 0);
        BitConverter.GetBytes(size).CopyTo(buffer, 4);
        fill(buffer);
        return buffer;
    }
    /// <summary>
    /// Records a text as missing only when it is not on the gaps.same list and UiText.Translate
    /// returns it unchanged. Texts that translate to something else, and texts listed as
    /// intentionally identical, are not recorded.
    /// </summary>
    static void Require(string polish, ref PolishGaps gaps)
    {
        if (!gaps.same.Contains(polish) && UiText.Translate(polish) == polish)
        {
            gaps.missing.Add(polish);
        }
    }

    /// <summary>
    /// Blocks on the async preview with a default cancellation token. GetResult rethrows the task's
    /// exception directly instead of wrapping it in an AggregateException.
    /// </summary>
    internal static LeftoverPreview Preview(LeftoverFixture f, string path)
        => f.Scanner().PreviewAsync(f.Row(path), default).GetAwaiter().GetResult();

    /// <summary>
    /// Wraps the snapshot in an envelope with the fixed values shown and returns the text the real
    /// worker would emit for it.
    /// </summary>
    internal static string Frame(FirmwareSnapshot firmware) => PlatformReadWorker.Frame(new PlatformReadEnvelope(1, "firmware", firmware, null));

    /// <summary>
    /// Builds security evidence that defaults to the values shown. Null arrays become [2], but an
    /// explicit null vbs or boot is passed through as null, so tests can model absent fields.
    /// </summary>
    internal static SystemSecurityEvidence DiagnosticSnapshot(
        int? vbs = 2, int[]? configured = null, int[]? running = null, bool? boot = true)
        => new()
        {
            Version = 1,
            DeviceGuard = new() { VbsStatus = vbs, ServicesConfigured = configured ?? [2], ServicesRunning = running ?? [2] },
            SecureBoot = boot
        };

    /// <summary>
    /// Encodes the evidence to JSON and parses that text, so each test goes through the same parser
    /// as real input.
    /// </summary>
    internal static DiagnosticScanResult Scan(SystemSecurityEvidence evidence)
        => SystemSecurityDiagnostics.Parse(Json.Encode(evidence));

    /// <summary>
    /// Single throws when no check, or more than one check, carries the id, which makes a missing
    /// or duplicated check fail the test.
    /// </summary>
    internal static DiagnosticCheck Diagnostic(DiagnosticScanResult result, string id)
        => result.Checks.Single(c => c.Id == id);

    /// <summary>
    /// Every null dependency is replaced by a fixed fixture source. The security factory ignores
    /// its argument. When no security source is given, or it returns a null task, the factory falls
    /// back to a completed scan of the default snapshot.
    /// </summary>
    internal static DashboardDiagnostics Dashboard(
        Func<HealthSnapshot>? config = null,
        Func<DiskSpaceReading>? disk = null,
        Func<IReadOnlyList<ChangeRecord>>? journal = null,
        Func<Task<DiagnosticScanResult>>? security = null)
        => new(
            config ?? (() => new HealthSnapshot { Cpu = "fixture CPU", Power = "fixture plan" }),
            disk ?? (() => new DiskSpaceReading(200, 1000)),
            journal ?? (() => Array.Empty<ChangeRecord>()),
            _ => security?.Invoke() ?? Task.FromResult(Scan(DiagnosticSnapshot())));

    /// <summary>
    /// Builds the command line for launching this program as a test worker.
    /// </summary>
    internal static string[] FixtureWorkerArguments()
    {
        var arguments = new List<string>();
        // Under the dotnet host the entry assembly must be passed first, giving [assembly path,
        // "--test-worker"]; under the app's own executable only "--test-worker" is passed. A null
        // process path yields a null file name and counts as not dotnet.
        if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            arguments.Add(AppHost.EntryAssemblyPath);
        }
        arguments.Add("--test-worker");
        return arguments.ToArray();
    }

    /// <summary>
    /// -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces.
    /// The script therefore needs no quoting or escaping on the command line.
    /// </summary>
    internal static string[] PowerShellArguments(string script) => [
        "-NoProfile", "-NonInteractive", "-EncodedCommand",
        Convert.ToBase64String(Encoding.Unicode.GetBytes(script))
    ];

    /// <summary>
    /// The minute argument sets the timestamp's minute, so samples sort in minute order. It must be
    /// 0-59, otherwise the DateTime constructor throws. Frames, duration and P99 are fixed, and
    /// only fps and low vary.
    /// </summary>
    internal static FpsResult Sample(string process, int minute, double fps, double low) => new()
    {
        Process = process,
        Scenario = "Asystent przed / po",
        Utc = new DateTime(2026, 1, 1, 12, minute, 0, DateTimeKind.Utc),
        Frames = 6_000,
        AverageFps = fps,
        Low1Percent = low,
        P99Ms = 8,
        DurationSeconds = 60
    };

    /// <summary>
    /// The set uses ordinal comparison, so ids are case-sensitive and duplicates collapse to one
    /// entry.
    /// </summary>
    internal static WizardModuleSettings Selected(params string[] ids) => new()
    {
        Selected = new HashSet<string>(ids, StringComparer.Ordinal)
    };

    /// <summary>
    /// Ignores the identity and keeps one shared state. Reads and writes copy through JSON, so
    /// neither the caller nor the fake can alias the other's object. Writes counts each call to
    /// Write.
    /// </summary>
    sealed class FakeStartupBackend : IStartupBackend
    {
        public StartupState State = new();
        public int Writes;
        public StartupState Read(StartupIdentity id) => Json.Decode<StartupState>(Json.Encode(State))!;
        public void Write(StartupIdentity id, StartupState state) { Writes++; State = Json.Decode<StartupState>(Json.Encode(state))!; }
    }
    /// <summary>
    /// Counts every call and returns whatever OnEnsure gives, true by default. Tests can swap
    /// OnEnsure to return false or throw.
    /// </summary>
    sealed class FakeRestorePointApi : IRestorePointApi
    {
        public int Calls;
        public Func<bool> OnEnsure = () => true;
        public bool EnsureRecent() { Calls++; return OnEnsure(); }
    }
    sealed partial class FakeTarget : IChangeTarget
    {
        public string Title => "Test value";
        public Action<string>? OnWrite;
        public Action<string>? OnValidate;
        public Func<string>? OnRead;
        public bool RequiresAdmin { get; set; }
        public bool HasEnded { get; set; }
        /// <summary>
        /// OnRead, when set, overrides Value. A test can then report a state that differs from what
        /// was last written.
        /// </summary>
        public string Read() => OnRead?.Invoke() ?? Value;
        /// <summary>
        /// Value is stored before OnWrite runs. If the hook throws, the new state has still landed,
        /// which simulates a write that took effect but failed afterwards.
        /// </summary>
        public void Write(string state) { Value = state; OnWrite?.Invoke(state); }
        /// <summary>
        /// Exact ordinal comparison, so "1" and " 1" count as different states.
        /// </summary>
        public bool Equivalent(string a, string b) => a == b;
        public void Validate(string state) => OnValidate?.Invoke(state);
        public string Kind { get; set; } = "fixture";
        public string Target { get; set; } = "value";
        public string Value = "1";
        public IEnumerable<(string Kind, string Target)> ConflictsWith { get; set; } = [];
    }

    /// <summary>
    /// Keeps packages in per-scope lists. Only the CurrentUser and NewUsers scopes are seeded, so
    /// any other scope makes the dictionary indexer throw.
    /// </summary>
    sealed class FakeDebloatApi : IDebloatApi
    {
        public Dictionary<DebloatScope, List<DebloatPackage>> Packages = new()
        {
            [DebloatScope.CurrentUser] = [],
            [DebloatScope.NewUsers] = []
        };
        public List<DebloatCandidate> Removed = [];
        public HashSet<string> KeptFiles = new(StringComparer.OrdinalIgnoreCase);
        public Action<DebloatPackage, DebloatScope>? BeforeRemove;
        public bool KeepPackage;
        public int Registers;
        /// <summary>
        /// Returns a copy of the list, so removals during enumeration by the caller do not affect
        /// it.
        /// </summary>
        public Task<List<DebloatPackage>> ListAsync(DebloatScope scope) => Task.FromResult(Packages[scope].ToList());
        /// <summary>
        /// BeforeRemove runs first and can throw to abort before anything is logged. After that the
        /// call is always logged in Removed. KeepPackage leaves the package listed, which models a
        /// removal that reports success but has no effect.
        /// </summary>
        public Task RemoveAsync(DebloatPackage package, DebloatScope scope)
        {
            BeforeRemove?.Invoke(package, scope);
            Removed.Add(new DebloatCandidate(package, scope));
            if (!KeepPackage)
            {
                Packages[scope].Remove(package);
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Every attempt is counted. Re-registration succeeds only when the full name is in
        /// KeptFiles, compared case-insensitively. On success the package is added to the
        /// CurrentUser list whatever scope it came from, even if it is already listed there.
        /// </summary>
        public Task<bool> RegisterAgainAsync(DebloatPackage package)
        {
            Registers++;
            if (!KeptFiles.Contains(package.PackageFullName))
            {
                return Task.FromResult(false);
            }
            Packages[DebloatScope.CurrentUser].Add(package);
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Stores values under "subkey\valueName" keys with case-insensitive comparison, alongside a
    /// separate set of known subkeys. Both are needed because a subkey can exist with no values in
    /// it.
    /// </summary>
    sealed class FakeRegistry : IUserRegistry
    {
        public RegistryState State = new();
        public Action<string, string, RegistryState>? RawWriteObserver;
        public Action<UserSetting, RegistryState>? SettingWriteObserver;
        public int RawWrites;
        /// <summary>
        /// Copy of State taken on the first Read or Write. Settings never written read back as this
        /// snapshot.
        /// </summary>
        RegistryState? initialState;
        readonly Dictionary<string, RegistryState> values = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a copy of the value written for this setting if there is one, otherwise a copy
        /// of the first snapshot. A setting removed by writing Exists = false therefore reads back
        /// as that snapshot again.
        /// </summary>
        public RegistryState Read(UserSetting setting)
        {
            initialState ??= Json.Decode<RegistryState>(Json.Encode(State))!;
            string key = setting.Key + "\\" + setting.Value;
            return values.TryGetValue(key, out var state)
                ? Json.Decode<RegistryState>(Json.Encode(state))!
                : Json.Decode<RegistryState>(Json.Encode(initialState))!;
        }

        /// <summary>
        /// State always mirrors the last written value. A value with Exists = false deletes the key
        /// instead of storing it. Otherwise the parent subkey and its ancestors are registered
        /// before the copy is stored. The observer runs after the store in both branches, so it
        /// sees the new contents.
        /// </summary>
        public void Write(UserSetting setting, RegistryState value)
        {
            initialState ??= Json.Decode<RegistryState>(Json.Encode(State))!;
            State = Json.Decode<RegistryState>(Json.Encode(value))!;
            string key = setting.Key + "\\" + setting.Value;
            if (!value.Exists)
            {
                values.Remove(key);
                SettingWriteObserver?.Invoke(setting, value);
                return;
            }
            EnsureSubKeyExists(setting.Key);
            values[key] = Json.Decode<RegistryState>(Json.Encode(value))!;
            SettingWriteObserver?.Invoke(setting, value);
        }

        /// <summary>
        /// Unlike Read, a missing raw value reads as Exists = false and does not fall back to the
        /// snapshot.
        /// </summary>
        public RegistryState ReadRaw(string subKey, string valueName)
        {
            string key = subKey + "\\" + valueName;
            return values.TryGetValue(key, out var state) ? Json.Decode<RegistryState>(Json.Encode(state))! : new RegistryState { Exists = false };
        }

        /// <summary>
        /// RawWrites counts deletions as well as stores. The observer runs after the store changes.
        /// </summary>
        public void WriteRaw(string subKey, string valueName, RegistryState value)
        {
            RawWrites++;
            string key = subKey + "\\" + valueName;
            if (!value.Exists)
            {
                values.Remove(key);
                RawWriteObserver?.Invoke(subKey, valueName, value);
                return;
            }
            EnsureSubKeyExists(subKey);
            values[key] = Json.Decode<RegistryState>(Json.Encode(value))!;
            RawWriteObserver?.Invoke(subKey, valueName, value);
        }

        public HashSet<string> SubKeys = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True when the subkey itself is registered, when any registered subkey lies under it, or
        /// when any stored value lies under it.
        /// </summary>
        public bool SubKeyExists(string subKey)
        {
            return SubKeys.Any(k => k.Equals(subKey, StringComparison.OrdinalIgnoreCase) || k.StartsWith(subKey + @"\", StringComparison.OrdinalIgnoreCase))
                || values.Keys.Any(k => k.StartsWith(subKey + @"\", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Registers the subkey and every ancestor by cutting at the last backslash. "A\B\C"
        /// registers "A\B\C", "A\B" and "A". Because the cut needs index &gt; 0, a name starting
        /// with a backslash ends the loop after itself.
        /// </summary>
        public void EnsureSubKeyExists(string subKey)
        {
            for (string current = subKey; !string.IsNullOrEmpty(current); )
            {
                SubKeys.Add(current);
                int index = current.LastIndexOf('\\');
                current = index > 0 ? current[..index] : "";
            }
        }

        /// <summary>
        /// Reports whether the subkey holds anything besides the one owned value and the one
        /// allowed child branch.
        /// </summary>
        public bool HasForeignEntries(string subKey, string? ownedValueName, string? allowedChildSubKey = null)
        {
            string prefix = subKey + @"\";
            foreach (string key in values.Keys)
            {
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { continue; }
                string rest = key[prefix.Length..];
                // Values nested deeper belong to child subkeys and are judged by the second loop
                // through their subkey entries.
                if (rest.Contains('\\')) { continue; }
                // A null ownedValueName means any direct value counts as foreign.
                if (ownedValueName is null || !string.Equals(rest, ownedValueName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            foreach (string existing in SubKeys)
            {
                if (!existing.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { continue; }
                string rest = existing[prefix.Length..];
                // Deeper subkeys are reduced to their first segment. With allowed "X", an entry
                // "S\X\Y" under "S" counts as part of X and is not foreign. The subkey itself is
                // never matched, because it lacks the trailing backslash of the prefix.
                string child = rest.Contains('\\') ? rest[..rest.IndexOf('\\')] : rest;
                if (allowedChildSubKey is null || !string.Equals(child, allowedChildSubKey, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the subkey is already absent. Returns false, and leaves it in place,
        /// if it holds direct values, registered descendants or deeper values. Otherwise only this
        /// subkey is unregistered, and its ancestors stay registered.
        /// </summary>
        public bool TryDeleteEmptySubKey(string subKey)
        {
            if (!SubKeyExists(subKey)) { return true; }
            string prefix = subKey + @"\";
            bool hasValues = values.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !k[prefix.Length..].Contains('\\'));
            bool hasChildren = SubKeys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                || values.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && k[prefix.Length..].Contains('\\'));
            if (hasValues || hasChildren) { return false; }
            SubKeys.Remove(subKey);
            return true;
        }
    }

    /// <summary>
    /// Same key and subkey model as FakeRegistry, but with no initial snapshot, no observers and no
    /// write counter. Missing values always read as Exists = false.
    /// </summary>
    sealed class FakeMachineRegistry : IMachineRegistry
    {
        public Dictionary<string, RegistryState> Values = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> SubKeys = new(StringComparer.OrdinalIgnoreCase);

        public RegistryState Read(string subKey, string valueName)
            => Values.TryGetValue(subKey + @"\" + valueName, out var x)
                ? Json.Decode<RegistryState>(Json.Encode(x))!
                : new RegistryState { Exists = false };

        /// <summary>
        /// A value with Exists = false deletes the key, and the subkey stays registered. A stored
        /// value registers its subkey and all ancestors first.
        /// </summary>
        public void Write(string subKey, string valueName, RegistryState value)
        {
            string key = subKey + @"\" + valueName;
            if (!value.Exists)
            {
                Values.Remove(key);
                return;
            }
            EnsureSubKeyExists(subKey);
            Values[key] = Json.Decode<RegistryState>(Json.Encode(value))!;
        }

        public bool SubKeyExists(string subKey)
            => SubKeys.Any(k => k.Equals(subKey, StringComparison.OrdinalIgnoreCase) || k.StartsWith(subKey + @"\", StringComparison.OrdinalIgnoreCase))
                || Values.Keys.Any(k => k.StartsWith(subKey + @"\", StringComparison.OrdinalIgnoreCase));

        public void EnsureSubKeyExists(string subKey)
        {
            for (string current = subKey; !string.IsNullOrEmpty(current); )
            {
                SubKeys.Add(current);
                int index = current.LastIndexOf('\\');
                current = index > 0 ? current[..index] : "";
            }
        }

        /// <summary>
        /// Same rules as FakeRegistry.HasForeignEntries: direct values other than the owned one,
        /// and child branches other than the allowed one, are foreign.
        /// </summary>
        public bool HasForeignEntries(string subKey, string? ownedValueName, string? allowedChildSubKey = null)
        {
            string prefix = subKey + @"\";
            foreach (string key in Values.Keys)
            {
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { continue; }
                string rest = key[prefix.Length..];
                if (rest.Contains('\\')) { continue; }
                if (ownedValueName is null || !string.Equals(rest, ownedValueName, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            foreach (string existing in SubKeys)
            {
                if (!existing.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { continue; }
                string rest = existing[prefix.Length..];
                string child = rest.Contains('\\') ? rest[..rest.IndexOf('\\')] : rest;
                if (allowedChildSubKey is null || !string.Equals(child, allowedChildSubKey, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Same rules as FakeRegistry.TryDeleteEmptySubKey: an absent subkey returns true, and only
        /// an empty subkey is unregistered.
        /// </summary>
        public bool TryDeleteEmptySubKey(string subKey)
        {
            if (!SubKeyExists(subKey)) { return true; }
            string prefix = subKey + @"\";
            bool hasValues = Values.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !k[prefix.Length..].Contains('\\'));
            bool hasChildren = SubKeys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                || Values.Keys.Any(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && k[prefix.Length..].Contains('\\'));
            if (hasValues || hasChildren) { return false; }
            SubKeys.Remove(subKey);
            return true;
        }
    }

    /// <summary>
    /// Seeds six services with mixed start types and run states, so tests can cover both changing
    /// and already-matching services.
    /// </summary>
    sealed class FakeServiceControlApi : IServiceControlApi
    {
        public Dictionary<string, WindowsServiceState> States = new(StringComparer.OrdinalIgnoreCase)
        {
            ["DiagTrack"] = new()
            {
                StartType = "Automatic",
                Running = true,
                ServiceStatus = "RUNNING"
            },
            ["DPS"] = new()
            {
                StartType = "Automatic",
                Running = true,
                ServiceStatus = "RUNNING"
            },
            ["PcaSvc"] = new()
            {
                StartType = "Manual",
                Running = true,
                ServiceStatus = "RUNNING"
            },
            ["SysMain"] = new()
            {
                StartType = "Automatic",
                Running = true,
                ServiceStatus = "RUNNING"
            },
            ["SSDPSRV"] = new()
            {
                StartType = "Manual",
                Running = false,
                ServiceStatus = "STOPPED"
            },
            ["UmRdpService"] = new()
            {
                StartType = "Disabled",
                Running = false,
                ServiceStatus = "STOPPED"
            }
        };
        /// <summary>
        /// Returns a copy. An unknown service name makes the dictionary indexer throw.
        /// </summary>
        public WindowsServiceState Query(string serviceName) => Json.Decode<WindowsServiceState>(Json.Encode(States[serviceName]))!;
        public int ApplyCalls;
        /// <summary>
        /// Counts each call and replaces the entry. ServiceStatus is derived from Running
        /// ("RUNNING" or "STOPPED"), and the ServiceStatus in the desired state is ignored.
        /// </summary>
        public void Apply(string serviceName, WindowsServiceState desired)
        {
            ApplyCalls++;
            States[serviceName] = new WindowsServiceState
            {
                StartType = desired.StartType,
                Running = desired.Running,
                ServiceStatus = desired.Running ? "RUNNING" : "STOPPED"
            };
        }
    }

    /// <summary>
    /// Stores elements under "entry-guid:element" keys, with the GUID in hyphenated D format, and
    /// logs every write in Calls in order.
    /// </summary>
    sealed class FakeBcdApi : IBcdApi
    {
        public Guid CurrentEntryId = Guid.Parse("11111111-2222-3333-4444-555555555555");
        public Dictionary<string, BcdSettingState> Elements = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Calls = [];
        public Guid GetCurrentEntryId() => CurrentEntryId;
        /// <summary>
        /// Reading an element that was never set gives Present = false and an empty Value for the
        /// same entry id.
        /// </summary>
        public BcdSettingState ReadEntry(Guid entryId, string elementName)
            => Elements.TryGetValue($"{entryId:D}:{elementName}", out var x)
                ? Json.Decode<BcdSettingState>(Json.Encode(x))!
                : new BcdSettingState { EntryId = entryId, Present = false, Value = "" };

        /// <summary>
        /// A state with Present = false is logged as "deletevalue:key" and removed. Otherwise the
        /// write is logged as "set:key=value" and only the entry id, presence and value are kept.
        /// </summary>
        public void WriteEntry(Guid entryId, string elementName, BcdSettingState state)
        {
            string key = $"{entryId:D}:{elementName}";
            if (!state.Present)
            {
                Calls.Add("deletevalue:" + key);
                Elements.Remove(key);
                return;
            }
            Calls.Add("set:" + key + "=" + state.Value);
            Elements[key] = new BcdSettingState { EntryId = entryId, Present = true, Value = state.Value };
        }
    }

    sealed class FakeNetshTcpApi : INetshTcpApi
    {
        public Dictionary<string, string> Params = new(StringComparer.OrdinalIgnoreCase)
        {
            ["autotuninglevel"] = "normal",
            ["ecncapability"] = "disabled"
        };
        /// <summary>
        /// An unknown parameter makes the indexer throw, while writes add or overwrite freely.
        /// </summary>
        public string ReadParameter(string parameterName) => Params[parameterName];
        public void WriteParameter(string parameterName, string value) => Params[parameterName] = value;
    }

    sealed class FakeTimerApi : ITimerApi
    {
        public uint Finest = 5_000;
        public uint Coarsest = 156_250;
        public uint Current = 156_250;
        public bool FailAcquire;
        public bool FailRelease;
        public List<(uint Units, bool Acquire)> Calls = [];
        public TimerReading Query() => new() { CoarsestUnits = Coarsest, FinestUnits = Finest, CurrentUnits = Current };
        /// <summary>
        /// Logs the call before the failure check, so failed acquire and release calls still appear
        /// in Calls. Current is returned unchanged whatever units are requested.
        /// </summary>
        public uint Set(uint units, bool acquire)
        {
            Calls.Add((units, acquire));
            if (acquire ? FailAcquire : FailRelease) { throw new IOException("Injected timer failure"); }
            return Current;
        }
    }

    /// <summary>
    /// Repeat and access settings are copied on read and write. Writes counts every write attempt,
    /// failed ones included.
    /// </summary>
    sealed class FakeKeyboardApi : IKeyboardApi
    {
        public KeyboardRepeatState Repeat = new() { Delay = 2, Speed = 17 };
        public KeyboardAccessState Access = new()
        {
            FilterFlags = 0x7F,
            StickyFlags = 0x1FF,
            ToggleFlags = 0x3F,
            WaitMs = 600,
            DelayMs = 650,
            RepeatMs = 44,
            BounceMs = 0
        };
        public bool FailAccessOnce;
        public int Writes;
        public KeyboardRepeatState ReadRepeat() => Json.Decode<KeyboardRepeatState>(Json.Encode(Repeat))!;
        public KeyboardAccessState ReadAccess() => Json.Decode<KeyboardAccessState>(Json.Encode(Access))!;
        public void WriteRepeat(KeyboardRepeatState value)
        {
            Writes++;
            Repeat = Json.Decode<KeyboardRepeatState>(Json.Encode(value))!;
        }
        /// <summary>
        /// Changes FilterFlags in the live state before the failure check. With FailAccessOnce set,
        /// the first call leaves only that field updated and throws, and the flag is cleared so the
        /// next call stores the whole value.
        /// </summary>
        public void WriteAccess(KeyboardAccessState value)
        {
            Writes++;
            Access.FilterFlags = value.FilterFlags;
            if (FailAccessOnce)
            {
                FailAccessOnce = false;
                throw new IOException("Injected partial keyboard write");
            }
            Access = Json.Decode<KeyboardAccessState>(Json.Encode(value))!;
        }
    }

    /// <summary>
    /// Models one display whose identity is checked on every call. Setting Detached, or passing a
    /// different identity, makes all calls except List throw.
    /// </summary>
    sealed class FakeDisplayModeApi : IDisplayModeApi
    {
        public DisplayIdentity Identity = new(@"\\.\DISPLAY1", new string('A', 64));
        public int Monitors = 1;
        public DisplaySnapshot State = new(
            new(1920, 1080, 32, 60, 0, 0, 0, -1920, 0, 8_126_624),
            new(1920, 1080, 32, 72, 0, 0, 0, -1920, 0, 8_126_624));
        public bool Detached;
        public int Tests;
        public int Writes;
        public Action<DisplaySnapshot>? OnWrite;
        public bool RejectTest;
        void Check(DisplayIdentity id) { if (Detached || Identity != id) { throw new IOException("Display identity changed"); } }
        public IReadOnlyList<DisplayEntry> List() => Detached ? [] : [new(Identity, "Test monitor", "Test GPU", true, Monitors)];
        public DisplaySnapshot Read(DisplayIdentity id) { Check(id); return State; }
        /// <summary>
        /// Offers the current timing at four refresh rates, changing only Hertz.
        /// </summary>
        public IReadOnlyList<DisplayTiming> Modes(DisplayIdentity id) { Check(id); return new uint[] { 60u, 72u, 144u, 240u }.Select(hz => State.Current with { Hertz = hz }).ToArray(); }
        /// <summary>
        /// Tests counts only calls that pass the identity check, including the ones that RejectTest
        /// then fails.
        /// </summary>
        public void Test(DisplayIdentity id, DisplayTiming mode) { Check(id); Tests++; if (RejectTest) { throw new IOException("Driver rejected test"); } }
        /// <summary>
        /// First updates only the Stored part, then calls OnWrite, then stores the full snapshot. A
        /// hook that throws therefore leaves a half-applied state, and a hook that reads State sees
        /// the old values except for Stored.
        /// </summary>
        public void Write(DisplayIdentity id, DisplaySnapshot state)
        {
            Check(id);
            Writes++;
            State = State with { Stored = state.Stored };
            OnWrite?.Invoke(state);
            State = state;
        }
    }

    /// <summary>
    /// Keeps one mode for mains power and one for battery. The battery flag selects Dc, otherwise
    /// Ac.
    /// </summary>
    sealed class FakePowerModes : IPowerModeApi
    {
        public Guid Ac = PowerModeTarget.BestEfficiency;
        public Guid Dc = Guid.Empty;
        public int Writes;
        public Guid Read(bool battery) => battery ? Dc : Ac;
        public void Write(bool battery, Guid mode) { Writes++; if (battery) { Dc = mode; } else { Ac = mode; } }
    }

    /// <summary>
    /// Seeds a state for every option in GpuCatalog.Nvidia and reports all of them as supported.
    /// </summary>
    sealed class FakeGpuProfiles : IGpuProfileApi
    {
        public readonly Dictionary<string, GpuSettingState> States = new(StringComparer.Ordinal);
        public readonly List<GpuOption> Supported = [];
        public Action<string, GpuSettingState>? BeforeWrite;
        public int Writes;
        public string FailOnce = "";
        public FakeGpuProfiles()
        {
            foreach (var option in GpuCatalog.Nvidia)
            {
                Supported.Add(option);
                // Keys ending in "frame-limit" start at 120 and all other keys start at 0, all
                // without a user override.
                States[option.Key] = new GpuSettingState {
                    Value = (uint)(option.Key.EndsWith("frame-limit", StringComparison.Ordinal) ? 120 : 0),
                    UserOverride = false
                };
            }
        }
        /// <summary>
        /// Returns a copy of the option list, so a test that edits Supported afterwards does not
        /// change an earlier probe result.
        /// </summary>
        public GpuProbeResult Probe() => new() { Options = Supported.ToList() };
        public GpuSettingState Read(string key) => Json.Decode<GpuSettingState>(Json.Encode(States[key]))!;
        /// <summary>
        /// BeforeWrite runs before counting and can throw to stop the write entirely. Otherwise the
        /// value is stored first. When the key matches FailOnce, the field is cleared and the call
        /// throws, modelling a driver write that landed but reported failure once.
        /// </summary>
        public void Write(string key, GpuSettingState state)
        {
            BeforeWrite?.Invoke(key, state);
            Writes++;
            States[key] = Json.Decode<GpuSettingState>(Json.Encode(state))!;
            if (FailOnce == key)
            {
                FailOnce = "";
                throw new IOException("fixture partial driver write");
            }
        }
    }

    sealed partial class WizardFixture
    {
        public readonly ChangeStore Store;
        public readonly ChangeManager Manager;
        public readonly WizardExecutionContext Context;
        public readonly Dictionary<(string Kind, string Id), FakeTarget> Targets = [];
        public readonly Guid Plan = Guid.Parse("11111111-1111-1111-1111-111111111111");
        public WizardFixture(string path)
        {
            Store = new ChangeStore(path);
            // The manager gets a callback that returns true and resolves each record's kind and
            // target through Get, so the manager and the wizard context act on the same fake
            // targets.
            Manager = new ChangeManager(Store, () => true, r => Get(r.Kind, r.Target));
            // Plans always lists exactly one plan, using the fixed Plan id and the name "Fixture".
            Context = new WizardExecutionContext(path) {
                Target = (k, id) => Get(k, id),
                Plans = () => [new PowerPlan { Id = Plan, Name = "Fixture" }]
            };
        }
    }
}
