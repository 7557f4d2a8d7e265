/*
 * Reads firmware or GPU memory data through a separate run of the current program and turns its
 * output back into typed records. ReadFirmwareAsync and ReadGpuAsync call the runner. By default
 * it relaunches the current process path with "--platform-read-worker" and the kind, passing the
 * command to Maintenance.Run. In that run, Execute reads the native data and prints one prefixed
 * line of Base64-encoded JSON. Parse accepts exactly one such line. It checks the version, the
 * kind and that only the matching payload is present, limits counts and text lengths, and returns
 * the result. GpuMemoryEvidence turns raw adapter figures into Polish display text.
 */
namespace OptiControl;

/// <summary>
/// The committed and non-local (shared system) memory figures stay null with their error text
/// until a reader supplies them; a missing figure is never shown as zero.
/// </summary>
public sealed record GpuMemoryEvidence(string Name, string Identity, uint VendorId, uint DeviceId, ulong DedicatedBytes, bool Software, uint Nodes, bool? Uma, bool? Upload, string Error,
    ulong? CommittedTotalKb = null, ulong? CommittedUsedKb = null, string CommittedError = "Nie odczytano pamięci zatwierdzonej.",
    ulong? NonLocalTotalKb = null, ulong? NonLocalUsedKb = null, string NonLocalError = "Nie odczytano pamięci współdzielonej.")
{
    /// <summary>
    /// Divides by 2^30, so 8589934592 bytes shows as "8.0 GB".
    /// </summary>
    public string Memory => $"{DedicatedBytes / 1_073_741_824.0:F1} GB";
    public string UploadText => Upload == true ? "Dostępne" : Upload == false ? "Niedostępne" : "Brak odczytu";
    /// <summary>
    /// Checks run in order: software first, then UMA. A discrete card is reported only with a
    /// single node, so non-UMA multi-node adapters and an unread UMA flag both end as undetermined.
    /// </summary>
    public string Architecture => Software ? "Programowy" : Uma == true ? "Współdzielona pamięć (UMA)" : Uma == false && Nodes == 1 ? "Oddzielna pamięć GPU" : "Nie ustalono";
    /// <summary>
    /// Every condition must hold. A null Uma or Upload, any error text, or zero dedicated memory
    /// gives false.
    /// </summary>
    public bool CpuVisibleVram => !Software && Nodes == 1 && Uma == false && Upload == true && DedicatedBytes > 0 && Error.Length == 0;
    public string RebarText => CpuVisibleVram ? "Pośrednia wskazówka ReBAR" : "Stan ReBAR nieustalony";
    /// <summary>
    /// Follows the same order as Architecture, so a non-UMA adapter without the hint falls through
    /// to the last, non-conclusive text.
    /// </summary>
    public string Explanation => CpuVisibleVram
        ? "D3D12 potwierdza GPU Upload Heaps na karcie z oddzielną pamięcią. Jest to pośrednia wskazówka zgodna z ReBAR, nie odczyt bitu PCIe ani dowód używania tej funkcji przez grę."
        : Software
            ? "Adapter programowy. Ten wynik nie określa stanu ReBAR sprzętu."
            : Uma == true
                ? "GPU współdzieli pamięć z CPU (UMA). Dostępne GPU Upload Heaps nie dowodzą tutaj aktywności ReBAR."
                : "Brak GPU Upload Heaps, starszy sterownik/system, błąd odczytu lub wiele węzłów nie dowodzą wyłączenia ReBAR. Sprawdź stan w narzędziu producenta karty.";
}

public sealed record GpuMemoryReport(DateTimeOffset AtUtc, IReadOnlyList<GpuMemoryEvidence> Adapters, string Error = "", bool LimitReached = false);

public sealed record PlatformReadEnvelope(int Version, string Kind, FirmwareSnapshot? Firmware, GpuMemoryReport? Gpu);

public sealed class PlatformReadWorker
{
    /// <summary>
    /// Marks the single result line; Parse ignores every other stdout line.
    /// </summary>
    internal const string Prefix = "OPTICONTROL_PLATFORM_V1:";
    /// <summary>
    /// Takes the kind and a token and returns the raw output; the internal constructor lets a
    /// caller replace the process launch.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> run;
    public PlatformReadWorker() : this(DefaultRun) { }
    internal PlatformReadWorker(Func<string, CancellationToken, Task<string>> run) => this.run = run;
    private static void CheckKind(string kind)
    {
        // Command, Parse and Execute all call this, so an unknown kind fails before anything is
        // launched or decoded.
        if (kind is not ("firmware" or "gpu-memory")) throw new ArgumentException("Nieznany odczyt platformy.");
    }

    internal static (string File, string[] Arguments) Command(string host, string assembly, string kind)
    {
        CheckKind(kind);
        var arguments = new List<string>();
        // The dotnet launcher needs the assembly path first; an app host gets only the flag and
        // kind. For dotnet.exe and "gpu-memory" the arguments are [assembly,
        // "--platform-read-worker", "gpu-memory"].
        if (Path.GetFileNameWithoutExtension(host).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) arguments.Add(assembly);
        arguments.AddRange(["--platform-read-worker", kind]);
        return (host, arguments.ToArray());
    }

    private static Task<string> DefaultRun(string kind, CancellationToken token)
    {
        // A null process path throws before anything runs.
        var command = Command(Environment.ProcessPath ?? throw new IOException("Brak hosta procesu."), AppHost.EntryAssemblyPath, kind);
        return Maintenance.Run(command.File, command.Arguments, timeoutSeconds: 15, cancellationToken: token);
    }

    /// <summary>
    /// Base64 keeps the payload on one line even if the JSON contains line breaks; Parse reverses
    /// these steps.
    /// </summary>
    internal static string Frame(PlatformReadEnvelope value) => Prefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Json.Encode(value)));

    internal static PlatformReadEnvelope Parse(string text, string kind)
    {
        CheckKind(kind);
        // Caps input at 1 MiB before any splitting or decoding.
        if (text.Length > 1048576) throw new InvalidDataException("Zbyt duży raport procesu odczytu.");
        // Zero prefixed lines, or two or more, are rejected below.
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Where(l => l.StartsWith(Prefix, StringComparison.Ordinal)).ToArray();
        if (lines.Length != 1) throw new InvalidDataException("Brak jednoznacznej odpowiedzi procesu odczytu.");
        // A malformed Base64 payload throws here.
        var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lines[0][Prefix.Length..]));
        var result = Json.Decode<PlatformReadEnvelope>(json);
        // The envelope must be version 1, echo the requested kind and carry only that kind's
        // payload.
        if (result.Version != 1 || result.Kind != kind ||
            (kind == "firmware" && (result.Firmware is null || result.Gpu is not null)) ||
            (kind == "gpu-memory" && (result.Gpu is null || result.Firmware is not null)))
            throw new InvalidDataException("Niezgodny schemat odpowiedzi platformy.");
        // Both firmware error texts must be present and at most 2000 characters.
        if (result.Firmware is not null && (result.Firmware.Evidence is null || result.Firmware.Evidence.ModeError is null || result.Firmware.Evidence.SupportError is null ||
            result.Firmware.Evidence.ModeError.Length > 2_000 || result.Firmware.Evidence.SupportError.Length > 2_000)) throw new InvalidDataException("Nieprawidłowy raport firmware.");
        // Allows at most 32 adapters. Names must be non-blank and at most 256 characters,
        // identities non-blank and at most 100, and identities must be unique under ordinal
        // comparison.
        if (result.Gpu is not null && (result.Gpu.Adapters is null || result.Gpu.Adapters.Count > 32 || result.Gpu.Error is null || result.Gpu.Error.Length > 2_000 ||
            result.Gpu.Adapters.Any(a => a is null || string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 256 || string.IsNullOrWhiteSpace(a.Identity) || a.Identity.Length > 100 || a.Error is null ||
            a.Error.Length > 2_000) || result.Gpu.Adapters.Select(a => a.Identity).Distinct(StringComparer.Ordinal).Count() != result.Gpu.Adapters.Count))
            throw new InvalidDataException("Nieprawidłowa lista adapterów GPU.");
        // Copies the decoded list into a read-only wrapper, so callers cannot cast back and change
        // it.
        return result is { Gpu: not null } ? result with { Gpu = result.Gpu with { Adapters = Array.AsReadOnly(result.Gpu.Adapters.ToArray()) } } : result;
    }

    public async Task<FirmwareSnapshot> ReadFirmwareAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var text = await run("firmware", token).ConfigureAwait(false);
        // Checked again after the run, in case the runner returned normally although cancellation
        // was requested.
        token.ThrowIfCancellationRequested();
        // Parse has already rejected a null firmware payload for this kind.
        return Parse(text, "firmware").Firmware!;
    }

    public async Task<GpuMemoryReport> ReadGpuAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var text = await run("gpu-memory", token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return Parse(text, "gpu-memory").Gpu!;
    }

    /// <summary>
    /// On success it prints the framed envelope and returns 0. Any failure, including an unknown
    /// kind, writes only to stderr and returns 1. No prefixed line is printed then, so Parse
    /// rejects that output.
    /// </summary>
    internal static int Execute(string kind)
    {
        try
        {
            CheckKind(kind);
            Console.WriteLine(Frame(kind == "firmware" ? new(1, kind, NativeFirmware.Read(), null) : new(1, kind, null, NativeGpuMemory.Read())));
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("Nie odczytano platformy: " + ex.Message); return 1; }
    }
}
