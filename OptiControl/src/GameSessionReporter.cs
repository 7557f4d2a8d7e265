/*
 * Measures how much CPU time each process uses during one game session, plus the peak memory use,
 * and turns this into a report with hints. Begin takes a snapshot of all processes as a baseline.
 * Sample keeps the latest snapshot and the memory peak. End works out CPU shares from the latest
 * CPU time minus the baseline. All session state is guarded by one lock, while process and memory
 * reads happen outside it. Process reading, memory, clock and core count can each be injected.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace OptiControl;

/// <summary>
/// Zbiera mierzenia podczas gry. Sterowana czasem i odczytem systemu jako funkcje,
/// więc da się ją sprawdzić bez prawdziwej gry.
/// </summary>
public sealed class GameSessionReporter(
    Func<IReadOnlyList<ProcessSample>>? read = null,
    Func<double>? memoryUsedGb = null,
    Func<DateTime>? now = null,
    int cores = 0)
{
    /// <summary>Procesy, które nie są podpowiedziami do czyszczenia.</summary>
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Registry", "Memory Compression", "Secure System", "OptiControl", "dotnet",
    };

    private readonly Func<IReadOnlyList<ProcessSample>> read = read ?? ReadProcesses;
    private readonly Func<double> memoryUsedGb = memoryUsedGb ?? (() => SystemLoad.Sample().MemoryUsedGb);
    private readonly Func<DateTime> now = now ?? (() => DateTime.UtcNow);
    /// <summary>
    /// A non-positive core count falls back to the machine's processor count, so the percentage
    /// formula never divides by zero cores.
    /// </summary>
    private readonly int cores = cores > 0 ? cores : Environment.ProcessorCount;
    private readonly object gate = new();

    private DetectedGame? game;
    private DateTime started;
    private Dictionary<int, ProcessSample> first = [];
    private Dictionary<int, ProcessSample> last = [];
    private double peakMemory;

    /// <summary>Czy sesja pomiaru wciąż trwa.</summary>
    public bool Active { get { lock (gate) return game != null; } }

    /// <summary>Zaczyna sesję: od teraz liczony jest każdy proces osobno.</summary>
    public void Begin(DetectedGame detected)
    {
        // The process list is read before taking the lock, so a slow enumeration does not block
        // Active or End.
        var snapshot = read();
        lock (gate)
        {
            game = detected;
            started = now();
            first = snapshot.ToDictionary(s => s.Id);
            // The latest snapshot starts as a copy of the baseline, so a process that is never
            // sampled again still has an entry and a zero delta.
            last = new Dictionary<int, ProcessSample>(first);
            peakMemory = 0;
        }
        Sample();
    }

    /// <summary>Dopytuje o stan systemu.</summary>
    public void Sample()
    {
        var snapshot = read();
        var memory = 0d;
        // If the memory read fails, the value stays 0, which can never raise the peak.
        try { memory = memoryUsedGb(); } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        lock (gate)
        {
            if (game == null) { return; }
            foreach (var sample in snapshot)
            {
                // A process ID reused by a differently named process resets that ID's baseline, so
                // the earlier process's CPU time is not subtracted from the new one.
                if (!first.TryGetValue(sample.Id, out var seen) || seen.Name != sample.Name)
                {
                    first[sample.Id] = sample;   // zastanie procesu dopiero w trakcie sesji: liczy się od teraz
                }
                last[sample.Id] = sample;
            }
            peakMemory = Math.Max(peakMemory, memory);
        }
    }

    /// <summary>
    /// Kończy sesję i składa raport. <paramref name="gameProcessId"/> musi być procesem,
    /// który sesję zaczął - inaczej null (za krótkie przebiegi też nie są raportem).
    /// </summary>
    public GameSessionReport? End(int gameProcessId)
    {
        lock (gate)
        {
            // If the ID does not match, the session stays active and nothing changes.
            if (game == null || game.ProcessId != gameProcessId) { return null; }
            var report = new GameSessionReport
            {
                Game = game.DisplayName.Length > 0 ? game.DisplayName : game.ProcessName,
                StartUtc = started,
                EndUtc = now(),
                PeakMemoryGb = Math.Round(peakMemory, 1),
            };
            // The session is cleared before the duration check, so a run under 30 seconds still
            // ends the session, even though it returns no report.
            game = null;
            var seconds = report.Duration.TotalSeconds;
            if (seconds < 30) { return null; }   // krótszy przebieg to nie obraz obciążenia

            // This is the share of all cores over the session. For example, 24 s of CPU in a 60 s
            // session on 8 cores gives 24 / 480 * 100 = 5.0%.
            double Cpu(TimeSpan cpu) => Math.Round(cpu.TotalSeconds / (seconds * cores) * 100, 1);

            // Only processes present in both snapshots with a positive CPU increase are counted.
            var deltas = last.Values
                .Where(s => first.ContainsKey(s.Id))
                .Select(s => (s.Name, s.Id, Cpu: s.Cpu - first[s.Id].Cpu))
                .Where(x => x.Cpu > TimeSpan.Zero)
                .ToList();

            report.GameCpuPercent = Cpu(deltas.Where(u => u.Id == gameProcessId).Select(u => u.Cpu).FirstOrDefault());

            // Instances are summed by name, ignoring case, so several copies of one program count
            // as a single consumer.
            var background = deltas
                .Where(u => u.Id != gameProcessId && !Ignored.Contains(u.Name))
                .GroupBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Name: g.Key, Cpu: TimeSpan.FromTicks(g.Sum(x => x.Cpu.Ticks))))
                .ToList();
            report.BackgroundCpuPercent = Cpu(TimeSpan.FromTicks(background.Sum(b => b.Cpu.Ticks)));

            // The six largest are chosen before the 0.5% cut, so fewer than six may be listed.
            foreach (var (name, cpu) in background.OrderByDescending(b => b.Cpu).Take(6))
            {
                var percent = Cpu(cpu);
                if (percent < 0.5) { continue; }
                report.Consumers.Add(new SessionConsumer(name, percent, GameSessionReport.HintFor(name)));
            }
            // A hint is added only for consumers that have hint text and used at least 1% of the
            // CPU.
            foreach (var consumer in report.Consumers.Where(c => c.Hint.Length > 0 && c.CpuPercent >= 1))
            {
                report.Hints.Add($"{consumer.Name}: {consumer.Hint}");
            }
            if (report.BackgroundCpuPercent >= 15)
            {
                report.Hints.Add($"Programy w tle zajmowały razem {report.BackgroundCpuPercent:F0}% procesora. Profil Premium może je spowolnić na czas gry (lista programów w tle).");
            }
            if (report.Hints.Count == 0)
            {
                report.Hints.Add("Nic w tle nie obciążało wyraźnie komputera podczas gry.");
            }
            return report;
        }
    }

    private static IReadOnlyList<ProcessSample> ReadProcesses()
    {
        var samples = new List<ProcessSample>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Processes that exit or refuse access while being read are skipped.
                try { samples.Add(new ProcessSample(process.Id, process.ProcessName, process.TotalProcessorTime, process.WorkingSet64)); }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { /* proces akurat zniknął */ }
            }
        }
        return samples;
    }
}
