/*
 * Reports and changes a Windows service's start type and run state. Query reads Start and
 * DelayedAutoStart through the registry delegate, and reads the live state by parsing sc.exe query
 * output. Apply compares this with the desired state and issues sc.exe stop, start and config
 * through RunSc. After a stop or start, WaitForStableStatus polls Query until it sees the target,
 * an unexpected state or the timeout. All system access goes through the three delegates, so the
 * second constructor runs the same logic against substitutes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// Production service wrapper. Reads Start/DelayedAutoStart from HKLM service registry keys;
/// writes via sc.exe config and polls with sc.exe query until the expected STATE code. Waits
/// that take longer than the timeout throw explicitly.
/// </summary>
public sealed class NativeServiceControlApi : IServiceControlApi
{
    private static readonly string RegistryRoot = @"SYSTEM\CurrentControlSet\Services\";

    private readonly Func<string, (int Start, int Delayed)> readRegistryConfig;
    private readonly Action<string, int> writeDelayedAutoStart;
    private readonly Func<IReadOnlyList<string>, (int ExitCode, string Stdout, string Stderr)> scRunner;
    private readonly int waitTimeoutMs;
    private readonly int pollIntervalMs;

    /// <summary>
    /// Production wiring uses the Services registry path for config and sc.exe from the system
    /// directory, with a 10-second limit per call, 120 ms polling and a 15-second wait.
    /// </summary>
    public NativeServiceControlApi()
        : this(
            registryReader: serviceName =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryRoot + serviceName, writable: false)
                    ?? throw new IOException($"Usługa nie istnieje w tym systemie: {serviceName}");
                // A missing Start value becomes -1, which Query reports as Unsupported:-1; a
                // missing DelayedAutoStart reads as 0, meaning not delayed.
                var start = Convert.ToInt32(key.GetValue("Start", -1), System.Globalization.CultureInfo.InvariantCulture);
                var delayed = Convert.ToInt32(key.GetValue("DelayedAutoStart", 0), System.Globalization.CultureInfo.InvariantCulture);
                return (start, delayed);
            },
            delayedWriter: (serviceName, delayedVal) =>
            {
                // When the key cannot be opened, the null-conditional call skips the write without
                // raising an error.
                using var key = Registry.LocalMachine.OpenSubKey(RegistryRoot + serviceName, writable: true);
                key?.SetValue("DelayedAutoStart", delayedVal, RegistryValueKind.DWord);
            },
            runner: args => ProcessCommandRunner.Run(
                Path.Combine(Environment.SystemDirectory, "sc.exe"), args, timeoutMs: 10_000),
            pollMilliseconds: 120,
            stopTimeoutSeconds: 15)
    {
    }

    public NativeServiceControlApi(
        Func<string, (int Start, int Delayed)> registryReader,
        Action<string, int> delayedWriter,
        Func<IReadOnlyList<string>, (int ExitCode, string Stdout, string Stderr)> runner,
        int pollMilliseconds = 20,
        int stopTimeoutSeconds = 15)
    {
        readRegistryConfig = registryReader;
        writeDelayedAutoStart = delayedWriter;
        scRunner = runner;
        // The timeout is kept in milliseconds; the default gives 15000 ms.
        waitTimeoutMs = stopTimeoutSeconds * 1000;
        pollIntervalMs = pollMilliseconds;
    }

    public static string ParseScStateCode(string scOutput)
    {
        // Matches the STATE or STAN label in any case, followed by one digit from 1 to 7. The word
        // boundary rejects longer numbers, so "STATE : 12" fails while "STATE : 4 RUNNING" yields
        // RUNNING.
        var match = Regex.Match(
            scOutput,
            @"(?:STATE|STAN)\s*:\s*([1-7])\b",
            RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            throw new IOException("Nie rozpoznano stanu usługi w wyjściu sc.exe: " + scOutput.Trim());
        }

        var stateCode = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        return stateCode switch
        {
            1 => "STOPPED",
            2 => "START_PENDING",
            3 => "STOP_PENDING",
            4 => "RUNNING",
            5 => "CONTINUE_PENDING",
            6 => "PAUSE_PENDING",
            7 => "PAUSED",
            _ => throw new IOException("Nieznany kod stanu SCM: " + stateCode)
        };
    }

    public WindowsServiceState Query(string serviceName)
    {
        var (start, delayed) = readRegistryConfig(serviceName);
        // Start 2 splits on DelayedAutoStart, where 1 gives AutomaticDelayed and anything else
        // gives Automatic. Other Start values do not throw here; they pass on as Unsupported:<n>
        // for callers to reject.
        var startType = start switch
        {
            2 => delayed == 1 ? "AutomaticDelayed" : "Automatic",
            3 => "Manual",
            4 => "Disabled",
            _ => "Unsupported:" + start
        };

        var (scExit, scOut, scErr) = scRunner(new[] { "query", serviceName });
        if (scExit != 0)
        {
            throw new IOException(
                $"Błąd sc.exe query {serviceName} (kod {scExit}): {(scErr.Length > 0 ? scErr : scOut).Trim()}");
        }

        // Both streams are searched so the state line is found in whichever one carries it.
        // Running is true only for RUNNING, while pending and paused states stay visible in
        // ServiceStatus.
        var status = ParseScStateCode(scOut + "\n" + scErr);
        return new WindowsServiceState
        {
            StartType = startType,
            Running = status == "RUNNING",
            ServiceStatus = status
        };
    }

    public void Apply(string serviceName, WindowsServiceState desired)
    {
        var current = Query(serviceName);

        // After a stop, control falls through to the final start-type configuration, so a stop and
        // a start-type change happen in one Apply.
        if (!desired.Running && current.Running)
        {
            RunSc("stop", serviceName);
            WaitForStableStatus(serviceName, "STOPPED", waitTimeoutMs);
        }

        if (desired.Running && !current.Running)
        {
            // A disabled service is switched to Manual for the start and set back to Disabled in
            // finally, even when the start or the wait throws.
            if (desired.StartType == "Disabled")
            {
                ConfigureStartType(serviceName, "Manual");
                try
                {
                    RunSc("start", serviceName);
                    WaitForStableStatus(serviceName, "RUNNING", waitTimeoutMs);
                }
                finally
                {
                    ConfigureStartType(serviceName, "Disabled");
                }
                return;
            }

            ConfigureStartType(serviceName, desired.StartType);
            RunSc("start", serviceName);
            WaitForStableStatus(serviceName, "RUNNING", waitTimeoutMs);
            return;
        }

        // Reached when the run state already matches or after a stop; only the start type is
        // applied.
        ConfigureStartType(serviceName, desired.StartType);
    }

    private void ConfigureStartType(string serviceName, string startType)
    {
        var configured = startType switch
        {
            "Automatic" => "auto",
            "AutomaticDelayed" => "delayed-auto",
            "Manual" => "demand",
            "Disabled" => "disabled",
            _ => throw new ArgumentException("Nieobsługiwany tryb startu usługi: " + startType)
        };
        RunSc("config", serviceName, "start=", configured);
        // Query reports AutomaticDelayed whenever Start is 2 and DelayedAutoStart is 1, so the
        // flag is cleared for Automatic to read back as Automatic.
        if (startType == "Automatic")
        {
            writeDelayedAutoStart(serviceName, 0);
        }
    }

    private void WaitForStableStatus(string serviceName, string targetStatus, int timeoutMs)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Each poll is a full Query including an sc.exe run, so there are at most 15000/120 = 125
        // polls with production values, usually fewer.
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            var state = Query(serviceName);
            if (state.ServiceStatus == targetStatus)
            {
                return;
            }

            // Fails fast: only START_PENDING or CONTINUE_PENDING keep a RUNNING wait looping, and
            // only STOP_PENDING keeps a STOPPED wait looping; any other state throws at once.
            if (targetStatus == "RUNNING"
                && state.ServiceStatus != "START_PENDING"
                && state.ServiceStatus != "CONTINUE_PENDING")
            {
                throw new IOException($"Usługa {serviceName} nie uruchomiła się (stan: {state.ServiceStatus}).");
            }

            if (targetStatus == "STOPPED"
                && state.ServiceStatus != "STOP_PENDING")
            {
                throw new IOException($"Usługa {serviceName} nie zatrzymała się (stan: {state.ServiceStatus}).");
            }

            Thread.Sleep(pollIntervalMs);
        }
        throw new TimeoutException($"Przekroczono czas oczekiwania na stan {targetStatus} usługi {serviceName}.");
    }

    private void RunSc(params string[] args)
    {
        // A non-zero exit becomes an IOException carrying stderr, or stdout when stderr is empty.
        var (exit, stdout, stderr) = scRunner(args);
        if (exit != 0)
        {
            throw new IOException(
                $"Błąd sc.exe {string.Join(' ', args)} (kod {exit}): {(stderr.Length > 0 ? stderr : stdout).Trim()}");
        }
    }
}
