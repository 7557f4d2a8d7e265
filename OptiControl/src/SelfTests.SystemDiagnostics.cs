/*
 * Self-test cases for the security diagnostics parser and scanner, the six-source dashboard
 * diagnostics, the maintenance process runner and the card grid layout, plus a probe entry point
 * and two fixture helpers. Each test builds evidence with helpers such as DiagnosticSnapshot or
 * Dashboard, runs the asynchronous scan synchronously through GetAwaiter().GetResult(), and checks
 * outcomes with Require, or with MustFail where an exception is expected. The tests are registered
 * through a Test callback that the caller supplies, so their order and execution belong to that
 * caller. The dashboard and runner tests use local functions that count calls or record the
 * started child, and they assert on those captured values once the call returns.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// Registers the diagnostics cases through Test(name, body). Each name describes the rule its
    /// body asserts, and each body fails through Require or MustFail, or by throwing its own
    /// Exception when an expected exception does not appear.
    /// </summary>
    private static void SystemDiagnosticTests(Action<string, Action> Test)
    {
        // VBS status 0, 1 and 2 must each map to a distinct value. Only status 1, configured but
        // not running, is Attention. The count of 3 also fixes the security scan at exactly three
        // checks.
        Test("security_diagnostics_vbs_distinguishes_off_configured_and_running",
            () =>
            {
                foreach (var row in new[]
                {
                    (Status: 0, Value: "Wyłączone", State: DiagnosticState.Read),
                    (Status: 1, Value: "Włączone, ale nie działają",
                        State: DiagnosticState.Attention),
                    (Status: 2, Value: "Działają", State: DiagnosticState.Read),
                })
                {
                    // DiagnosticSnapshot takes the VBS status, the configured service list, the
                    // running service list and the Secure Boot boolean, in that order. Later tests
                    // assign DeviceGuard.ServicesConfigured and ServicesRunning directly, which
                    // confirms this order. new int[1] is the list {0}.
                    var result = Scan(DiagnosticSnapshot(
                        row.Status, null, new int[1], true));
                    var check = Diagnostic(result, "vbs");
                    Require(check.Value == row.Value && check.State == row.State
                        && result.Checks.Count == 3,
                        "VBS state was conflated: " + row.Status);
                }
            });


        // Null, negative and out-of-range VBS statuses must make vbs Unavailable rather than
        // "off". Secure Boot false, an independent reading, must still show as read and disabled.
        Test("security_diagnostics_unknown_vbs_does_not_hide_secure_boot",
            () =>
            {
                foreach (int? unknown in new int?[]
                {
                    null, -1, 3, int.MaxValue,
                })
                {
                    var result = Scan(DiagnosticSnapshot(
                        unknown, null, null, false));
                    Require(Diagnostic(result, "vbs").State
                            == DiagnosticState.Unavailable &&
                        Diagnostic(result, "secure-boot").Value == "Wyłączony" &&
                        Diagnostic(result, "secure-boot").State ==
                            DiagnosticState.Read,
                        "Unknown VBS implied disabled or hid boot evidence");
                }
            });


        // HVCI is identified as service 2 inside the running and configured lists. The list {3}
        // guards against bitmask decoding: read as flags, 3 has the bit of value 2 set, yet as an
        // identifier it is not 2, so HVCI must read as neither running nor configured.
        Test("security_diagnostics_hvci_uses_service_identifiers_not_bitmask",
            () =>
            {
                foreach (var services in new int[][]
                {
                    new[] { 0 }, [], new[] { 1 }, new[] { 3 },
                    new[] { 77 },
                })
                {
                    var result = Scan(DiagnosticSnapshot(2,
                        services, services, true));
                    Require(Diagnostic(result, "hvci").Value ==
                            "Nie działa i nie jest skonfigurowana" &&
                        Diagnostic(result, "hvci").State == DiagnosticState.Read,
                        "A service identifier was treated as the HVCI bitmask");
                }

                // The running list {1, 2} contains identifier 2 alongside another service, so HVCI
                // must be detected as running.
                Require(Diagnostic(Scan(DiagnosticSnapshot(2,
                        new[] { 1, 2 }, new[] { 1, 2 }, true)),
                        "hvci").Value == "Działa",
                    "Active HVCI was not detected among other services");
            });


        Test("security_diagnostics_hvci_configuration_is_not_runtime_proof", () =>
        {
            // Configured {2} with running {0} means configured but not running. That is Attention,
            // because configuration alone is no runtime proof.
            var configured = Diagnostic(Scan(DiagnosticSnapshot(2,
                new[] { 2 }, new int[1], true)), "hvci");
            Require(configured.State == DiagnosticState.Attention
                    && configured.Value == "Skonfigurowana, ale nie działa",
                "Configured HVCI was reported running");

            // Under the expectation on the next lines, null list arguments let the helper supply
            // lists in which HVCI runs. Clearing only ServicesConfigured must therefore still
            // report it running from the runtime list.
            var omitted = DiagnosticSnapshot(2, null, null, true);
            omitted.DeviceGuard.ServicesConfigured = null;
            Require(Diagnostic(Scan(omitted), "hvci").Value == "Działa",
                "Missing configured list discarded valid runtime evidence");
        });

        Test("security_diagnostics_missing_or_inconsistent_services_remain_unknown",
            () =>
            {
                // Each running list here must be rejected: null, a negative identifier, 0 mixed
                // with real identifiers, and a list of 65 entries. With any of them, HVCI must be
                // Unavailable rather than running or stopped.
                foreach (int[]? invalid in new int[]?[]
                {
                    null, [-1], [0, 2], Enumerable.Repeat(2, 65).ToArray(),
                })
                {
                    var evidence = DiagnosticSnapshot(2, null, null, true);
                    evidence.DeviceGuard.ServicesRunning = invalid;
                    Require(Diagnostic(Scan(evidence), "hvci").State ==
                        DiagnosticState.Unavailable, "Invalid runtime list was accepted");
                }

                // HVCI can only be reported from VBS status 2. Any other status, including null,
                // leaves HVCI Unavailable even when the default lists show it running.
                foreach (int? status in new int?[] { null, 0, 1, 3 })
                    Require(Diagnostic(Scan(DiagnosticSnapshot(status,
                        null, null, true))
                        , "hvci").State == DiagnosticState.Unavailable,
                        "HVCI was reported running without VBS runtime proof");

                // Running {0} with an unknown configured list must say "not running, configuration
                // unknown" instead of treating the missing list as "not configured".
                var known = DiagnosticSnapshot(2, null, new int[1], true);
                known.DeviceGuard.ServicesConfigured = null;
                Require(Diagnostic(Scan(known), "hvci").Value ==
                        "Nie działa · konfiguracja nieznana",
                    "Missing configuration was converted to configured=false");
            });

        Test("security_diagnostics_secure_boot_false_is_distinct_from_read_failure",
            () =>
            {
            Require(Diagnostic(Scan(DiagnosticSnapshot(2,
                    null, null, true)),
                    "secure-boot").Value == "Włączony", "Enabled boot not recognized");
            // false is passed through a bool? variable so the nullable overload path matches the
            // loop below, where null must behave differently.
            bool? observedBoot = false;
            Require(Diagnostic(Scan(DiagnosticSnapshot(2,
                null, null, observedBoot)), "secure-boot").Value ==
                    "Wyłączony", "Disabled boot not recognized");
            foreach (bool? boot in new bool?[] { null, false, true })
            {
                var evidence = DiagnosticSnapshot(2,
                    null, null, boot);
                // An error string overrides the boolean in all three cases, null, false and true.
                // Secure Boot becomes Unavailable and carries the error text in Detail, while vbs
                // still reads as running from the untouched DeviceGuard data.
                evidence.SecureBootError = "Access denied / unsupported";
                var result = Scan(evidence);
                Require(Diagnostic(result, "secure-boot").State ==
                        DiagnosticState.Unavailable &&
                    Diagnostic(result, "secure-boot")
                        .Detail.Contains("Access denied") &&
                    Diagnostic(result, "vbs").Value == "Działają",
                    "Boot error converted to a boolean or hid DeviceGuard");
            }
            // A null Secure Boot value with no error must also be Unavailable and must not become
            // "disabled".
            Require(Diagnostic(Scan(DiagnosticSnapshot(2,
                    null, null, null)), "secure-boot").State ==
                DiagnosticState.Unavailable, "Missing boot boolean became false");
            });

        Test("security_diagnostics_probe_errors_preserve_independent_results",
            () =>
            {
                foreach (bool missingSnapshot in new[] { false, true })
                {
                    var evidence = DiagnosticSnapshot(2, null, null, true);
                    // Both failure forms are covered: a missing DeviceGuard object, where null!
                    // only silences the nullable warning, and a DeviceGuardError string. Each must
                    // blank vbs and hvci but leave Secure Boot read.
                    if (missingSnapshot)
                        evidence.DeviceGuard = null!;
                    else
                        evidence.DeviceGuardError = "fixture CIM unavailable";
                    var result = Scan(evidence);
                    Require(Diagnostic(result, "vbs").State ==
                        DiagnosticState.Unavailable &&
                        Diagnostic(result, "hvci").State ==
                            DiagnosticState.Unavailable &&
                        Diagnostic(result, "secure-boot").State ==
                            DiagnosticState.Read, "DeviceGuard failure hid independent boot result");
                }

                // A 1500-character error must be trimmed to exactly its last 1200 characters.
                // Ending with 1200 x's but not containing 1201 pins the bound from both sides, and
                // the administrator hint must still be appended.
                var longError = DiagnosticSnapshot(2, null, null, true);
                longError.SecureBootError = new string('x', 1500);
                var detail = Diagnostic(Scan(longError), "secure-boot").Detail;
                Require(detail.EndsWith(new string('x', 1200))
                    && !detail.Contains(new string('x', 1201))
                    && detail.Contains("jako administrator"),
                    "Diagnostic error lost its bound or Polish next step");
            });

        Test("security_diagnostics_payload_validation_enforces_schema_and_size",
            () =>
            {
                // The encoded valid snapshot padded with spaces to 65536 characters must still
                // parse to three checks. That makes 65536 the accepted maximum, and the
                // 65537-character variant below the first rejected length.
                var valid = Json.Encode(DiagnosticSnapshot(2, null, null, true));
                Require(SystemSecurityDiagnostics.Parse(
                    valid.PadRight(65536)).Checks
                    .Count == 3, "Maximum supported payload was rejected");
                // Every payload here must throw: empty or whitespace text, JSON null, an empty
                // object, truncated JSON, an array, a string where a boolean belongs and a number
                // where a list belongs.
                string[] invalidPayloads =
                [
                    "", " ", "null", "{}", "{", "[]",
                    valid.PadRight(65537),
                    """{"Version":1,"SecureBoot":"false"}""",
                    """{"Version":1,"DeviceGuard":{"ServicesRunning":2}}""",
                ];
                foreach (string invalid in invalidPayloads)
                    MustFail(() => SystemSecurityDiagnostics.Parse(invalid));

                // Versions 0 and 2, one on each side of the version the helper produces, must make
                // Scan throw instead of reading unknown layouts.
                foreach (int version in new[] { 0, 2 })
                {
                    var evidence = DiagnosticSnapshot(2, null, null, true);
                    evidence.Version = version;
                    MustFail(() => Scan(evidence));
                }
            });

        Test("dashboard_diagnostics_returns_six_truthful_results_without_score",
            () =>
            {
                var started = DateTimeOffset.UtcNow;
                // Null sources select the Dashboard fixture defaults. That is why the
                // configuration detail is expected to mention the fixture plan.
                var diagnostics = Dashboard(null, null, null, null);
                var result = diagnostics.ScanAsync().GetAwaiter().GetResult();
                // The six ids must appear in this fixed order, the three dashboard checks followed
                // by the three security checks. All of them must be read when no source fails.
                Require(result.Checks.Select(c => c.Id).SequenceEqual(
                    ["configuration", "disk", "history", "vbs", "hvci",
                     "secure-boot"]) && result.Checks.All(c =>
                    c.State == DiagnosticState.Read), "Complete scan lost or reordered a result");
                // CapturedUtc must not predate the call, and the summary must report 6 of 6 read
                // with zero unread.
                Require(result.CapturedUtc >= started
                    && result.Summary.Contains("6 z 6")
                    && result.Summary.Contains("brak odczytu: 0"),
                    "Scan summary or capture time is misleading");
                Require(Diagnostic(result, "configuration").Detail.Contains("fixture plan")
                    && Diagnostic(result, "disk").Page == "storage"
                    && Diagnostic(result, "history").Page == "safety", "Results lost evidence or next action");
            });


        Test("dashboard_diagnostics_isolates_each_failed_source_and_allows_retry",
            () =>
            {
                for (int selected = 0; selected < 4; selected++)
                {
                    // faulting copies the loop variable so each local function tests against this
                    // iteration's value. fail is captured by reference, which lets the retry below
                    // switch every fault off at once.
                    int faulting = selected;
                    bool fail = true;
                    int[] calls = new int[4];
                    HealthSnapshot Configuration()
                    {
                        calls[0]++;
                        if (fail && faulting == 0) throw new IOException("config");
                        return new HealthSnapshot { Cpu = "CPU", Power = "plan" };
                    }
                    DiskSpaceReading Disk()
                    {
                        calls[1]++;
                        if (fail && faulting == 1) throw new IOException("disk");
                        return new DiskSpaceReading(200, 1000);
                    }
                    IReadOnlyList<ChangeRecord> History()
                    {
                        calls[2]++;
                        if (fail && faulting == 2) throw new IOException("journal");
                        return [];
                    }
                    // Security throws synchronously instead of returning a faulted task. The
                    // dashboard must therefore contain an exception raised while it invokes the
                    // delegate, not only one raised while awaiting it.
                    Task<DiagnosticScanResult> Security()
                    {
                        calls[3]++;
                        if (fail && faulting == 3) throw new IOException("security");
                        return Task.FromResult(Scan(DiagnosticSnapshot(
                            2, null, null, true)));
                    }
                    var diagnostics = Dashboard(Configuration,
                        Disk, History, Security);
                    var result = diagnostics.ScanAsync().GetAwaiter().GetResult();
                    // A failing security source costs its three checks, vbs, hvci and secure-boot.
                    // Any other failing source costs one. calls.All(n => n == 1) proves every
                    // source still ran exactly once.
                    int expectedUnavailable = faulting == 3 ? 3 : 1;
                    Require(result.Checks.Count == 6 && result.Checks.Count(c =>
                        c.State == DiagnosticState.Unavailable) == expectedUnavailable
                        && calls.All(n => n == 1), "A failed source aborted independent reads: " + faulting);

                    // Correct the fault and verify the next interactive retry.
                    fail = false;
                    // A second scan on the same instance must call every source again, so each
                    // count becomes 2. No failed result may be cached.
                    result = diagnostics.ScanAsync().GetAwaiter().GetResult();
                    Require(result.Checks.All(c => c.State == DiagnosticState.Read)
                        && calls.All(n => n == 2), "Source failure poisoned later retry");
                }
            });


        Test("dashboard_diagnostics_disk_threshold_and_invalid_capacity_are_exact",
            () =>
            {
                // With 1000 total, the threshold is 10%, which is 100. Free 99 is Attention, while
                // exactly 100 already counts as read, so the boundary is "below 10%".
                foreach (var row in new[]
                {
                    (Free: 0L, State: DiagnosticState.Attention),
                    (Free: 99L, State: DiagnosticState.Attention),
                    (Free: 100L, State: DiagnosticState.Read),
                    (Free: 101L, State: DiagnosticState.Read),
                    (Free: 1000L, State: DiagnosticState.Read),
                })
                    Require(Diagnostic(Dashboard(null,
                        () => new DiskSpaceReading(row.Free, 1000), null, null).ScanAsync()
                        .GetAwaiter().GetResult(), "disk").State == row.State,
                        "Incorrect 10% threshold: " + row.Free);

                // Negative free space, free above total, and zero or negative total must all be
                // Unavailable rather than receiving a percentage.
                foreach (var space in new[]
                {
                    new DiskSpaceReading(-1, 1000), new DiskSpaceReading(1001, 1000),
                    new DiskSpaceReading(0, 0), new DiskSpaceReading(0, -1),
                })
                    Require(Diagnostic(Dashboard(null,
                        () => space, null, null).ScanAsync().GetAwaiter().GetResult(),
                        "disk").State == DiagnosticState.Unavailable,
                        "Invalid disk capacity was marked read");
            });


        // Of the six statuses, only Prepared and NeedsRecovery are unfinished. The history value
        // must therefore start with a count of 2 and be Attention.
        Test("dashboard_diagnostics_history_counts_only_unfinished_recovery",
            () =>
            {
                ChangeRecord[] records = new[] { "Applied", "Restored",
                    "RolledBack", "Superseded", "Prepared", "NeedsRecovery" }
                    .Select(status => new ChangeRecord { Status = status })
                    .ToArray();
                var diagnostics = Dashboard(null,
                    null, () => records, null);
                var result = diagnostics.ScanAsync().GetAwaiter().GetResult();
                Require(Diagnostic(result, "history").Value.StartsWith("2 operacji")
                    && Diagnostic(result, "history").State ==
                        DiagnosticState.Attention,
                    "History counted closed or successfully applied entries as recovery");

                // The default history source, which the failure message treats as empty, must read
                // normally and not be marked failed.
                var empty = Dashboard(null,
                    null, null, null).ScanAsync()
                    .GetAwaiter().GetResult();
                Require(Diagnostic(empty, "history").State == DiagnosticState.Read,
                    "Empty history was marked failed");
            });


        // A configuration missing Power, missing Cpu or holding a whitespace-only Cpu must be
        // Unavailable.
        Test("dashboard_diagnostics_empty_configuration_is_unavailable", () =>
        {
            foreach (var configuration in new[]
            {
                new HealthSnapshot { Cpu = "CPU" },
                new HealthSnapshot { Power = "plan" },
                new HealthSnapshot { Cpu = " ", Power = "plan" },
            })
                Require(Diagnostic(Dashboard(() => configuration,
                    null, null, null).ScanAsync().GetAwaiter().GetResult(),
                    "configuration").State == DiagnosticState.Unavailable,
                    "Missing configuration was marked read");
        });


        Test("dashboard_diagnostics_cancellation_stops_at_source_boundaries",
            () =>
            {
                // An already cancelled token must throw OperationCanceledException before any
                // source runs, so calls stays 0. The Exception thrown inside the try is not caught
                // by this catch and fails the test.
                using var preCancelled = new CancellationTokenSource();
                preCancelled.Cancel();
                int calls = 0;
                try
                {
                    _ = Dashboard(() =>
                    {
                        calls++;
                        return new HealthSnapshot();
                    }, null, null, null).ScanAsync(preCancelled.Token)
                        .GetAwaiter().GetResult();
                    throw new Exception("Pre-cancelled scan succeeded");
                }
                catch (OperationCanceledException)
                {
                }

                Require(calls == 0, "Pre-cancelled scan invoked a source");
                // Cancelling from inside the configuration source must stop the scan before the
                // disk source, which proves cancellation is checked between sources.
                using var afterConfig = new CancellationTokenSource();
                int disks = 0;
                try
                {
                    _ = Dashboard(() =>
                    {
                        afterConfig.Cancel();
                        return new HealthSnapshot { Cpu = "CPU", Power = "plan" };
                    }, () =>
                    {
                        disks++;
                        return new DiskSpaceReading(200, 1000);
                    }, null, null).ScanAsync(afterConfig.Token)
                        .GetAwaiter().GetResult();
                    throw new Exception("Cancelled scan succeeded");
                }
                catch (OperationCanceledException)
                {
                }

                Require(disks == 0, "Cancelled scan proceeded to another source");
                // Cancelling during the last source, security, must still throw instead of
                // returning a completed result.
                using var afterSecurity = new CancellationTokenSource();
                try
                {
                    _ = Dashboard(null, null, null, () =>
                    {
                        afterSecurity.Cancel();
                        return Task.FromResult(Scan(DiagnosticSnapshot(2, null, null, true)));
                    }).ScanAsync(afterSecurity.Token).GetAwaiter().GetResult();
                    throw new Exception("Cancelled security scan published results");
                }
                catch (OperationCanceledException)
                {
                }
            });


        Test("maintenance_runner_cancellation_ends_only_owned_hidden_child", () =>
        {
            string? identity = null;
            int starts = 0;
            // Wraps process start to count launches and record the child as "pid:UTC start ticks".
            // PriorityTarget uses that string to check that this exact child ended.
            Process Start(ProcessStartInfo info)
            {
                starts++;
                var child = Process.Start(info) ?? throw new IOException("No child");
                identity = child.Id + ":" + child.StartTime.ToUniversalTime().Ticks;
                return child;
            }

            // A control process started from the same executable and arguments, but outside the
            // runner, must survive. This proves cancellation ends only the runner's own child.
            var controlInfo = new ProcessStartInfo(Environment.ProcessPath!)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            foreach (string argument in ControlArguments())
                controlInfo.ArgumentList.Add(argument);
            using var control = Process.Start(controlInfo)
                ?? throw new IOException("Control child not started");
            try
            {
                using var stopped = new CancellationTokenSource();
                // The runner is started and then cancelled at once. Its task must end canceled,
                // and the recorded child must have ended.
                var task = Maintenance.RunCore(Environment.ProcessPath!, ControlArguments(), 20,
                    stopped.Token, Start);
                stopped.Cancel();
                try
                {
                    _ = task.GetAwaiter().GetResult();
                    throw new Exception("Cancelled runner succeeded");
                }
                catch (OperationCanceledException)
                {
                }

                Require(task.IsCanceled && identity != null &&
                    new PriorityTarget(identity!).HasEnded &&
                    !control.HasExited,
                    "Cancellation leaked own process or stopped unrelated process");

                // A pre-cancelled token and a timeout of 0 must each fail before launching
                // anything. starts stays at 1, the launch from the first run.
                using var preCancelled = new CancellationTokenSource();
                preCancelled.Cancel();
                MustFail(() => Maintenance.RunCore(Environment.ProcessPath!,
                    ControlArguments(), 20, preCancelled.Token, Start));
                Require(starts == 1, "Pre-cancelled command started a process");
                MustFail(() => Maintenance.RunCore(Environment.ProcessPath!,
                    ControlArguments(), 0, CancellationToken.None, Start));
                Require(starts == 1,
                    "Invalid timeout started a child before validating deadline");
            }
            finally
            {
                // Kills the control process if it is still running and waits up to 5000 ms, so a
                // failed assertion does not leave it behind.
                if (!control.HasExited) control.Kill();
                control.WaitForExit(5_000);
            }
        });


        Test("maintenance_runner_timeout_is_distinct_from_cancellation", () =>
        {
            // The timeout contract must remain observable rather than being
            // changed into an undefined helper error or cancellation.
            string? identity = null;
            try
            {
                // A timeout of 1 must surface as TimeoutException, not as cancellation, and the
                // child it started must be ended.
                Maintenance.RunCore(Environment.ProcessPath!, ControlArguments(), 1,
                    CancellationToken.None, info =>
                    {
                        var child = Process.Start(info) ?? throw new IOException("No child");
                        identity = child.Id + ":" + child.StartTime.ToUniversalTime().Ticks;
                        return child;
                    }).GetAwaiter().GetResult();
                throw new Exception("Timed command succeeded");
            }
            catch (TimeoutException)
            {
            }

            Require(identity != null && new PriorityTarget(identity).HasEnded,
                "Timed-out diagnostic child remained alive");
        });


        Test("maintenance_runner_preserves_output_and_nonzero_exit_errors", () =>
        {
            string powershell = Path.Combine(Environment.SystemDirectory,
                "WindowsPowerShell", "v1.0", "powershell.exe");
            // A zero exit must return stdout and stderr together in the result text.
            string output = Maintenance.Run(powershell, PowerShellArguments(
                "Write-Output 'fixture output'; " +
                "[Console]::Error.WriteLine('fixture stderr'); exit 0"),
                5).GetAwaiter().GetResult();
            Require(output.Contains("fixture output") && output.Contains("fixture stderr"),
                "Successful command lost stdout or stderr");
            try
            {
                // Exit code 7 must raise IOException whose message holds the code and both output
                // streams.
                Maintenance.Run(powershell, PowerShellArguments(
                    "Write-Output 'failure output'; " +
                    "[Console]::Error.WriteLine('failure stderr'); exit 7"), 5)
                    .GetAwaiter().GetResult();
                throw new Exception("Nonzero exit succeeded");
            }
            catch (IOException error)
            {
                Require(error.Message.Contains("7") &&
                    error.Message.Contains("failure output") &&
                    error.Message.Contains("failure stderr"),
                    "Nonzero error lost code or output");
            }
        });
    }

    /// <summary>
    /// Reads the real security diagnostics and writes the outcome to system-security-probe.json in
    /// the given directory, overwriting any earlier file. It returns 0 on success and 1 on any
    /// exception, with the message stored as Error. Elevated and AccessedProtectedAreas are fixed
    /// literals in both branches, not measured here.
    /// </summary>
    public static int ProbeSystemSecurity(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            var diagnostics = SystemSecurityDiagnostics.ReadAsync()
                .GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(directory, "system-security-probe.json"),
                Json.Encode(new
                {
                    Success = true,
                    Elevated = true,
                    AccessedProtectedAreas = false,
                    Result = diagnostics,
                }));
            return 0;
        }
        catch (Exception error)
        {
            File.WriteAllText(Path.Combine(directory, "system-security-probe.json"),
                Json.Encode(new
                {
                    Success = false,
                    Elevated = true,
                    AccessedProtectedAreas = false,
                    Error = error.Message,
                }));
            return 1;
        }
    }

    /// <summary>
    /// NoInlining keeps the card local inside this frame, so after the method returns no caller
    /// stack slot can keep the card reachable while the collection test checks the weak reference.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static WeakReference RemovedGridCard(NativeCardGrid grid)
    {
        // ArrangeCards runs before removal so the grid's fitting state has seen the card. Removing
        // and disposing it must then drop every strong reference the grid holds.
        var card = new NativeCard();
        grid.Controls.Add(card);
        grid.ArrangeCards();
        var reference = new WeakReference(card);
        grid.Controls.Remove(card);
        card.Dispose();
        return reference;
    }

    private static void UiLayoutTests(Action<string, Action> Test)
    {
        // FitCard counts fits and narrows each label to the card width minus 40, with height 0
        // meaning unbounded. The first arrange fits each of the three cards once, and unchanged
        // geometry must not fit them again.
        Test("card_grid_reuses_fitted_geometry_and_reflows_after_resize", () =>
        {
            using var layout = new NativeCardGrid
            {
                AutoSize = false,
                Width = 900,
            };
            int fits = 0;
            layout.FitCard = card =>
            {
                fits++;
                // Production cards fit descendants that may include wrapping
                // labels.  A row change must therefore invalidate each card.
                foreach (var label in card.Controls.OfType<Label>())
                    label.MaximumSize = new Size(card.Width - 40, 0);
            };
            for (int index = 0; index < 3; index++)
            {
                var card = new NativeCard();
                card.Controls.Add(new Label { AutoSize = true, Text = "Stan Windows" });
                layout.Controls.Add(card);
            }

            // Adding cards establishes cached geometry and one fit per card.
            layout.ArrangeCards();
            int initialFits = fits;
            Require(initialFits == 3, "Not all initial cards fitted");
            for (int repeat = 0; repeat < 5; repeat++)
                layout.ArrangeCards();
            Require(fits == initialFits, "Unchanged geometry repeatedly fitted all descendants");

            // Once the cached geometry has genuinely changed, every card is
            // refit so that its own wrapping descendants can choose new widths.
            layout.Width = 1200;
            layout.ArrangeCards();
            // At width 1200 every card is refit and expected to be 594 wide, under half the width,
            // so the grid has moved to more than one column. At 700, three more fits must follow
            // and each card must take the full width again.
            Require(fits == initialFits + 3 &&
                layout.Controls.Cast<Control>().All(card => card.Width == 594),
                "Responsive columns did not refit");
            layout.Width = 700;
            layout.ArrangeCards();
            Require(fits == initialFits + 6 &&
                layout.Controls.Cast<Control>().All(card => card.Width == 700),
                "Narrow layout did not restore one column");
        });


        Test("card_grid_refits_added_content_and_replaced_fit_callback", () =>
        {
            using var layout = new NativeCardGrid
            {
                AutoSize = false,
                Width = 700,
            };
            var card = new NativeCard();
            layout.Controls.Add(card);
            int fits = 0;
            layout.FitCard = _ => fits++;
            layout.ArrangeCards();
            // Adding a label to the card must invalidate its cached fit, so the second arrange
            // fits again and the count reaches 2.
            card.Controls.Add(new Label { Text = "Nowa informacja" });
            layout.ArrangeCards();
            Require(fits == 2, "Added content did not invalidate fitting");

            int replacements = 0;
            // Replacing the FitCard delegate must force one fit with the new callback. The
            // following arrange, with nothing changed, must not call it again.
            layout.FitCard = _ => replacements++;
            layout.ArrangeCards();
            layout.ArrangeCards();
            Require(replacements == 1, "Replaced callback was ignored or repeated without changes");
        });


        Test("card_grid_does_not_retain_removed_cards", () =>
        {
            using var layout = new NativeCardGrid { AutoSize = false, Width = 700 };
            var reference = RemovedGridCard(layout);
            // The removed card must be collectible even though the
            // long-lived grid remains alive.
            GC.Collect();
            // Collect, wait for finalizers, then collect again, so objects released only by
            // finalization are reclaimed before IsAlive is checked.
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Require(!reference.IsAlive, "Fitting cache retains a removed card");
        });
    }

    /// <summary>
    /// Builds a DetectedGame fixture with Normal priority. tick is used as raw UTC ticks for
    /// StartTime, and name fills both ProcessName and DisplayName.
    /// </summary>
    private static DetectedGame WizardGame(int pid, long tick = 100L,
        string name = "cs2") => new()
    {
        ProcessId = pid, StartTime = new DateTime(tick, DateTimeKind.Utc),
        ProcessName = name, DisplayName = name,
        CurrentPriority = ProcessPriorityClass.Normal,
    };
}
