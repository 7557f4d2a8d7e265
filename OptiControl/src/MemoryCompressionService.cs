using System.ComponentModel;
using System.Diagnostics;

namespace OptiControl;

/// <summary>What was read about memory compression: whether the agent is there, its state, and whether that state was actually observed.</summary>
public sealed class MemoryCachingState
{
    public bool Supported { get; set; }
    public bool? Compression { get; set; }
    public bool AvailabilityObserved { get; set; }
}

/// <summary>Reads memory compression through an observer process and explains its failures.</summary>
public static class MemoryCompressionService
{
    /// <summary>How long one observation (Get-MMAgent) may run.</summary>
    public const int ObserverTimeoutMilliseconds = 10_000;

    /// <summary>
    /// A readable message for a failed HRESULT of the memory agent, without the raw code; access
    /// errors and codes Windows has no text for tell the user to run as administrator.
    /// </summary>
    public static string NativeErrorMessage(IntPtr hresult)
    {
        var code = unchecked((int)hresult.ToInt64());
        const string admin = "Windows odrzucił zmianę kompresji pamięci. Uruchom OptiControl jako administrator i spróbuj ponownie.";
        if (code == unchecked((int)0x80070005) || code == 5) return admin;
        string text;
        try { text = new Win32Exception((code & 0xFFFF0000) == 0x80070000 ? code & 0xFFFF : code).Message; }
        catch (Exception error) when (error is not OutOfMemoryException) { text = ""; }
        // A message that only repeats the number (e.g. "Unknown error (0x…)") helps nobody.
        var hex = code.ToString("X8");
        if (string.IsNullOrWhiteSpace(text) || text.Contains("0x", StringComparison.OrdinalIgnoreCase) || text.Contains(hex, StringComparison.OrdinalIgnoreCase)
            || text.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0)
            return admin;
        return text.Trim() + " Uruchom OptiControl jako administrator, jeśli problem się powtarza.";
    }

    /// <summary>
    /// Runs the observer, waits at most timeout and returns its exit code. The output is read
    /// after the exit; a failure to read it (e.g. output over its limit) does not hide the exit
    /// code. A process still alive after the timeout is terminated and the call fails.
    /// </summary>
    public static int ExecuteObserverProcess(string executable, string arguments, Func<string> readOutput, TimeSpan timeout, Func<Process, bool> isAlive, Action<Process> terminate)
    {
        if (executable is null) throw new ArgumentNullException(nameof(executable));
        if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(timeout));
        using var process = Process.Start(new ProcessStartInfo(executable, arguments ?? "") { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new InvalidOperationException("Nie uruchomiono procesu obserwatora: " + executable);
        if (!process.WaitForExit((int)timeout.TotalMilliseconds))
        {
            if (isAlive(process)) terminate(process);
            throw new TimeoutException("Obserwator kompresji pamięci przekroczył limit czasu.");
        }
        try { readOutput(); }
        catch (Exception error) when (error is not OutOfMemoryException) { Trace.WriteLine("Wyjście obserwatora pominięte: " + error.Message); }
        return process.ExitCode;
    }

    /// <summary>One observation through the memory agent API.</summary>
    public static MemoryCachingState ReadCompressionState(IMemoryCompressionApi api)
    {
        if (api is null) throw new ArgumentNullException(nameof(api));
        return new MemoryCachingState { Supported = true, Compression = api.Read(), AvailabilityObserved = true };
    }
}

/// <summary>Checks and restore plans of wizard operations that span several owners.</summary>
public static class WizardOperations
{
    static readonly Dictionary<string, List<object?>> restorePlans = new(StringComparer.Ordinal);

    /// <summary>The values a restore of this owner goes back to, oldest first.</summary>
    public static IReadOnlyList<object?> RestorePlanFor(string owner)
    {
        lock (restorePlans) return restorePlans.TryGetValue(owner, out var plan) ? plan.ToArray() : [];
    }

    static void AddRestore(string owner, object? value)
    {
        lock (restorePlans) { if (!restorePlans.TryGetValue(owner, out var plan)) restorePlans[owner] = plan = []; plan.Add(value); }
    }

    /// <summary>
    /// A memory compression change needs a supported memory agent; an observed availability must
    /// come with a read compression state; and when requested[1] asks for verification the
    /// availability must have been observed. The observed state becomes the restore target.
    /// requested[0] is the desired compression (null keeps it).
    /// </summary>
    public static void RequireMemoryCachingState(bool?[] requested, MemoryCachingState observed)
    {
        if (requested is null || requested.Length != 2) throw new ArgumentException("Oczekiwano dwóch wartości: stanu docelowego i wymogu weryfikacji.");
        if (!observed.Supported) throw new InvalidOperationException("Ten system nie obsługuje zarządzania kompresją pamięci.");
        if (observed.AvailabilityObserved && observed.Compression is null) throw new InvalidOperationException("Odczyt dostępności nie zawierał stanu kompresji pamięci.");
        if (requested[1] == true && !observed.AvailabilityObserved) throw new InvalidOperationException("Nie potwierdzono dostępności kompresji pamięci; zmiana nie zostanie wykonana.");
        if (observed.Compression is bool original) AddRestore(ChangeService.MemoryCompressionOwner, original);
    }

    /// <summary>
    /// Uses an existing power plan (the wizard never creates one). The plan must be among the
    /// known plans when they are listed, and no pending record may hold the active scheme; the
    /// plan becomes the restore target of ExistingPowerPlanOwner.
    /// </summary>
    public static void AddExistingPlan(Guid plan, IReadOnlyList<PowerPlan> known, IReadOnlyList<ChangeRecord> history)
    {
        if (plan == Guid.Empty) throw new ArgumentException("Nie wskazano planu zasilania.");
        if (known.Count > 0 && !known.Any(p => p.Id == plan)) throw new InvalidOperationException("Wybrany plan zasilania nie istnieje. Wybierz go ponownie.");
        var holder = history.FirstOrDefault(r => r.Pending && r.Kind == "power");
        if (holder is not null) throw new InvalidOperationException("Plan zasilania jest już zmieniony przez: " + ChangeOwners.Describe(holder));
        AddRestore(ChangeService.ExistingPowerPlanOwner, plan);
    }
}
