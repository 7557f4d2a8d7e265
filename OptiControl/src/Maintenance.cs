using System.Diagnostics;
using System.Text;

namespace OptiControl;

public static class Maintenance {
    /// <summary>Runs an external tool and fails on non-zero exit code.</summary>
    public static Task<string> Run(string file, string[] args, int timeoutSeconds = 120, CancellationToken cancellationToken = default)
        => RunCore(file, args, timeoutSeconds, cancellationToken,
            info => Process.Start(info) ?? throw new IOException("Nie uruchomiono narzędzia."));

    // The process starter stays injectable so the timeout/early-cancellation paths
    // are exercised against a controlled process instead of a real repair tool.
    internal static async Task<string> RunCore(
        string file, string[] args, int timeoutSeconds, CancellationToken cancellationToken,
        Func<ProcessStartInfo, Process> start) {
        // Cancellation before start means no process is ever launched, so there is nothing to kill
        // or reap afterwards.
        cancellationToken.ThrowIfCancellationRequested();
        // Zero or a negative timeout means no deadline at all; the repair tools and the restore
        // point pass 0 because they can legitimately run for a long time.
        using var deadline = timeoutSeconds > 0
            ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : null;
        // One token covers both the caller's cancellation and the deadline, so a single wait below
        // reacts to either.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, deadline?.Token ?? CancellationToken.None);
        var info = new ProcessStartInfo(file) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // sfc writes UTF-16 output rather than the console code page
        if (Path.GetFileName(file).Equals("sfc.exe", StringComparison.OrdinalIgnoreCase))
            info.StandardOutputEncoding = Encoding.Unicode;
        // ArgumentList quotes each entry on its own, so an argument with spaces reaches the tool
        // as one value.
        foreach (var argument in args) info.ArgumentList.Add(argument);
        using var process = start(info);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Draining the pipes concurrently is what keeps a chatty tool from
        // deadlocking on its own full pipe buffer while the caller waits.
        bool exited;
        // Only the wait is cancelled here; the process keeps running until it is killed below.
        // Started off the caller's context: on net48 the Polyfill wait can capture it before its
        // first await, and a caller blocking on this task from a UI thread would never see it end.
        try { await Task.Run(() => process.WaitForExitAsync(lifetime.Token)).ConfigureAwait(false); exited = true; }
        catch (OperationCanceledException) { exited = false; }
        if (!exited) {
            // A timed-out or cancelled tool is killed here so it does not keep running detached.
            try {
                // Kill stops only the tool itself, not any child processes it started.
                if (!process.HasExited) process.Kill();
                // Both confirmations are bounded to five seconds, so a process that will not die
                // cannot hang the caller forever.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                // The readers must finish too, otherwise the pipe tasks outlive the disposed
                // process.
                await Task.WhenAll(output, error).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            } catch (Exception reap) {
                throw new IOException("Nie potwierdzono zakończenia własnego procesu narzędzia.", reap);
            }
            // The caller's own token is checked first, so a user cancel surfaces as
            // OperationCanceledException and only an expired deadline becomes TimeoutException.
            cancellationToken.ThrowIfCancellationRequested();
            throw new TimeoutException("Narzędzie przekroczyło czas odczytu.");
        }
        // The pipes close at exit, yet a grandchild that inherited them could hold them open,
        // hence the five-second bound.
        var text = (await Task.WhenAll(output, error).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false));
        // Standard output comes first and standard error second, so a failure message still
        // carries what the tool printed before it failed.
        var combined = text[0] + Environment.NewLine + text[1];
        if (process.ExitCode != 0) throw new IOException($"Kod narzędzia {process.ExitCode}: {combined.Trim()}");
        return combined.Trim();
    }

    /// <summary>Diagnostic PowerShell scripts are sensitive to profile and policy; encoded UTF-16 plus UTF-8 output avoids both.</summary>
    internal static Task<string> Script(string code, int timeout = 120, CancellationToken cancellationToken = default) {
        // Any error becomes exit code 1 with its message on standard error, which Run turns into
        // an IOException with that text.
        var script = "$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; try { "
                     + code + "; exit 0 } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }";
        // The full System32 path avoids picking up a powershell.exe from the working directory or
        // PATH.
        return Run(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            ["-NoLogo", "-NoProfile", "-NonInteractive", "-OutputFormat", "Text", "-EncodedCommand",
             Convert.ToBase64String(Encoding.Unicode.GetBytes(script))], timeout, cancellationToken);
    }

    /// <summary>Hardware identity from WMI.</summary>
    public static Task<string> Hardware(CancellationToken cancellationToken = default)
        => Script("Get-CimInstance Win32_OperatingSystem | Select Caption,Version,BuildNumber | Format-List | Out-String; Get-CimInstance Win32_BaseBoard | Select Manufacturer,Product | Format-List | Out-String; Get-CimInstance Win32_BIOS | Select Manufacturer,SMBIOSBIOSVersion,ReleaseDate | Format-List | Out-String; Get-CimInstance Win32_PhysicalMemory | Select Manufacturer,PartNumber,Capacity,ConfiguredClockSpeed | Format-Table -AutoSize | Out-String; Get-CimInstance Win32_DiskDrive | Select Model,Size,InterfaceType | Format-Table -AutoSize | Out-String", cancellationToken: cancellationToken);

    /// <summary>Read-only state of the optional-service candidates; starting or changing them is the advisor's judgement, not ours.</summary>
    public static Task<string> Services()
        => Services(CancellationToken.None);

    public static Task<string> Services(CancellationToken token)
        => Script("Get-Service -Name DiagTrack,DPS,PcaSvc,SysMain,SSDPSRV,UmRdpService -ErrorAction SilentlyContinue | Select Name,Status,StartType | Format-Table -AutoSize | Out-String", cancellationToken: token);
    /// <summary>
    /// Covers the last 7, and the result is formatted as text instead of being returned as
    /// structured data.
    /// </summary>
    public static async Task<string> Crashes() => (await new CrashDiagnostics(null, null).ReadAsync(7).ConfigureAwait(false)).ToText();

    public static Task<string> RestorePoint() {
        // The admin check runs before any process starts, so a non-elevated call fails fast with a
        // readable message.
        Admin();
        // Checkpoint-Computer often succeeds while creating nothing — Windows caps restore
        // creation to once per 24h by default and stays silent, and a default-configured
        // system has protection switched off on the main drive entirely. Silence must not
        // read as a safety net, so the point is verified BEFORE the change it precedes.
        return Script("$before=@(Get-ComputerRestorePoint).SequenceNumber; Checkpoint-Computer -Description 'OptiControl - przed zmianami' -RestorePointType MODIFY_SETTINGS; $new=@(Get-ComputerRestorePoint | Where-Object {$_.SequenceNumber -notin $before}); if(!$new.Count){throw 'Windows nie utworzyl nowego punktu (ochrona systemu lub limit czestotliwosci).'}; $new | Select SequenceNumber,Description,CreationTime | Format-List | Out-String", 0);
    }

    /// <summary>
    /// With dism false, sfc runs and repair picks /scannow over /verifyonly; with dism true, repair
    /// picks /RestoreHealth over /ScanHealth.
    /// </summary>
    public static Task<string> Repair(bool dism, bool repair) {
        Admin();
        if (!dism) return Run(Path.Combine(Environment.SystemDirectory, "sfc.exe"),
            [repair ? "/scannow" : "/verifyonly"], 0);
        return Run(Path.Combine(Environment.SystemDirectory, "Dism.exe"),
            ["/Online", "/Cleanup-Image", repair ? "/RestoreHealth" : "/ScanHealth"], 0);
    }

    /// <summary>
    /// This one has no admin check and keeps the default 120-second limit.
    /// </summary>
    public static Task<string> FlushDns()
        => Run(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), ["/flushdns"]);

    private static void Admin() { if (!Platform.IsAdmin) throw new InvalidOperationException("Uruchom OptiControl jako administrator przyciskiem u góry."); }

    /// <summary>GPU sensors — only NVIDIA drivers ship nvidia-smi. No sensor install is offered or pushed.</summary>
    public static async Task<string> Gpu(CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var smi = NvidiaSmiPath();
        // Without SMI, Resizable BAR is still read from the adapters directly, so non-NVIDIA cards
        // get that part.
        if (smi is null) {
            string adapters;
            try { adapters = ResizableBar.DescribeAdapters(ResizableBar.ReadAdapters()); }
            catch (Exception ex) when (ex is not OperationCanceledException) { adapters = $"Resizable BAR: nie odczytano ({ex.Message})."; }
            return "Brak NVIDIA SMI — czujniki (temperatura, moc, zegary) są dostępne dla kart NVIDIA. Nie instalujemy sterownika czujników.\r\n\r\n" + adapters;
        }
        // A failure here propagates, unlike the memory query below, because without sensors there
        // is nothing to show.
        var sensors = await Run(smi, ["--query-gpu=name,driver_version,temperature.gpu,utilization.gpu,memory.used,memory.total,power.draw,power.limit,clocks.gr,clocks.mem,fan.speed", "--format=csv"], 10, cancellationToken).ConfigureAwait(false);
        // The sensors are the part worth showing, so a failed memory query must not sink them.
        string bar;
        try { bar = ResizableBar.Describe(await Run(smi, ["-q", "-d", "MEMORY"], 10, cancellationToken).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is not OperationCanceledException) { bar = $"Resizable BAR: nie odczytano ({ex.Message})."; }
        return sensors.TrimEnd() + "\r\n\r\n" + bar;
    }

    /// <summary>Path of a drivers-shipped nvidia-smi, or null when there is none.</summary>
    private static string? NvidiaSmiPath()
        => new[] {
            Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvidia-smi.exe")
        }.FirstOrDefault(File.Exists);

    /// <summary>GPU query for optimization-report overlays. Empty when SMI is missing.</summary>
    public static async Task<string> NvidiaQuery(string fields, CancellationToken cancellationToken = default) {
        var smi = NvidiaSmiPath();
        // noheader,nounits leaves bare values, one line per GPU, in the order given in fields.
        return smi is null ? "" : await Run(smi, ["--query-gpu=" + fields, "--format=csv,noheader,nounits"], 10, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Raw `-q -d MEMORY` block for the Resizable BAR summary. Empty when SMI missing.</summary>
    public static async Task<string> NvidiaMemoryReport(CancellationToken cancellationToken = default) {
        var smi = NvidiaSmiPath();
        return smi is null ? "" : await Run(smi, ["-q", "-d", "MEMORY"], 10, cancellationToken).ConfigureAwait(false);
    }
}
