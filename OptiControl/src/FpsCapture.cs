/*
 * Measures frame pacing for one game process: it runs an external frame-capture tool against the
 * process, parses the CSV it writes, reduces the frame intervals to FPS and latency-tail metrics,
 * and saves them as JSON next to the CSV. A capture first writes a manifest through
 * FpsCaptureStore under an exclusive lease, then clears it only after the trace session is
 * stopped. If cleanup fails, the manifest is kept in a "Recovery" state so RecoverAsync can later
 * stop the named session and clear it. FpsComparison checks that two saved results are comparable
 * and reports their relative changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace OptiControl;

public static class FpsCapture
{
	public const string BinaryHash = "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF";

	/// <summary>
	/// Splits one CSV line, treating commas inside quotes as text and a doubled quote inside quotes
	/// as one quote. For example, a,"b,""c""" gives a and b,"c". An empty line gives one empty
	/// field, and an unclosed quote throws.
	/// </summary>
	public static List<string> CsvFields(string line)
	{
		List<string> values = []; StringBuilder value = new(); bool inside = false;
		for (int i = 0; i < line.Length; i++)
			if (line[i] == '"') { if (inside && i + 1 < line.Length && line[i + 1] == '"') { value.Append('"'); i++; } else inside = !inside; }
			else if (line[i] == ',' && !inside) { values.Add(value.ToString()); value.Clear(); }
			else value.Append(line[i]);
		if (inside) throw new InvalidDataException("Niedomknięte pole CSV.");
		values.Add(value.ToString()); return values;
	}

	/// <summary>
	/// Reads the header, stripping a leading BOM, and finds the three needed columns by
	/// case-insensitive name. It then keeps only rows for pid whose field count matches the header,
	/// whose interval is finite and positive, and whose swap chain is not blank. These are grouped
	/// per swap chain, and the group with the most intervals is analysed.
	/// </summary>
	public static FpsResult Analyze(IEnumerable<string> lines, int pid)
	{
		if (pid <= 0) throw new ArgumentOutOfRangeException(nameof(pid));
		using IEnumerator<string> rows = lines.GetEnumerator();
		if (!rows.MoveNext()) throw new InvalidDataException("Pusty zapis FPS.");
		List<string> header = CsvFields(rows.Current.TrimStart('\uFEFF'));
		int Index(string name) => header.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
		int processIndex = Index("ProcessID"), swapIndex = Index("SwapChainAddress"), interval = Index("MsBetweenPresents");
		if (processIndex < 0 || swapIndex < 0 || interval < 0) throw new InvalidDataException("Nieobsługiwany format CSV PresentMon.");
		Dictionary<string, List<double>> swapChains = new(StringComparer.OrdinalIgnoreCase);
		while (rows.MoveNext())
		{
			List<string> fields = CsvFields(rows.Current);
			if (fields.Count != header.Count || !int.TryParse(fields[processIndex], out int processId) || processId != pid ||
				!double.TryParse(fields[interval], NumberStyles.Float, CultureInfo.InvariantCulture, out double ms) || !double.IsFinite(ms) || ms <= 0 || string.IsNullOrWhiteSpace(fields[swapIndex])) continue;
			if (!swapChains.TryGetValue(fields[swapIndex], out List<double>? values)) swapChains[fields[swapIndex]] = values = [];
			values.Add(ms);
		}
		// On a tie in count, the first swap chain inserted wins, because OrderByDescending keeps
		// input order.
		var selected = swapChains.OrderByDescending(x => x.Value.Count).FirstOrDefault();
		if (selected.Value == null || selected.Value.Count < 100) throw new InvalidDataException("Za mało klatek: potrzeba co najmniej 100 odstępów jednej swap chain. Uruchom renderowaną grę i powtórz pomiar.");
		// Sorted ascending, so the slowest intervals sit at the end. For 250 intervals, the 1%
		// tail is ceil(2.5) = 3 values, and P99 is ordered[ceil(247.5) - 1] = ordered[247].
		double[] ordered = [.. selected.Value]; Array.Sort(ordered);
		int tenth = (int)Math.Ceiling(ordered.Length * 0.01), thousandth = (int)Math.Ceiling(ordered.Length * 0.001);
		// Intervals are in milliseconds, so a mean of 16.67 ms gives 1000 / 16.67 ≈ 60 FPS. The
		// duration is the sum of the intervals divided by 1000.
		FpsResult result = new() { SwapChain = selected.Key, Frames = ordered.Length, DurationSeconds = ordered.Sum() / 1000, AverageFps = 1000 / ordered.Average(), Low1Percent = 1000 / ordered.Skip(ordered.Length - tenth).Average(), P99Ms = ordered[(int)Math.Ceiling(ordered.Length * .99) - 1] };
		// The 0.1% metrics stay unset below 1000 intervals. At exactly 1000, the tail is ceil(1.0)
		// = 1 interval, and P99.9 is ordered[998].
		if (ordered.Length >= 1000)
		{
			result.Low01Percent = 1000 / ordered.Skip(ordered.Length - thousandth).Average();
			result.P999Ms = ordered[(int)Math.Ceiling(ordered.Length * .999) - 1];
		}
		result.ValidateMetrics();
		return result;
	}
	public static Task<FpsResult> Capture(ProcessRow row, int seconds, string directory, string scenario = "", string configuration = "")
		=> CaptureAsync(new(row.Id, row.StartedUtcTicks, row.Name, seconds, directory, scenario, configuration));

	/// <summary>
	/// Stops the trace session recorded in the folder's manifest, or in known when the folder has
	/// none, and then clears the manifest. If both exist with different Ids, it throws rather than
	/// stopping someone else's session. With no manifest at all, it does nothing.
	/// </summary>
	public static async Task RecoverAsync(string folder, IFpsCaptureRuntime? runtime = null, FpsCaptureManifest? known = null)
	{
		runtime ??= new NativeFpsCaptureRuntime();
		FpsCaptureStore store = new(folder);
		using var lease = store.Acquire();
		FpsCaptureManifest? current = store.Read();
		if (current is not null && known is not null && current.Id != known.Id)
			throw new InvalidOperationException("Odzyskiwanie dotyczy innej sesji FPS.");
		FpsCaptureManifest? manifest = current ?? known;
		if (manifest is null) return;
		manifest.Validate();
		await runtime.StopTraceAsync(manifest.Session).ConfigureAwait(false);
		store.Clear(manifest.Id);
	}
	public static async Task<FpsResult> CaptureAsync(FpsCaptureRequest request, CancellationToken token = default, IFpsCaptureRuntime? runtime = null, Action<string>? progress = null)
	{
		request.Validate();
		token.ThrowIfCancellationRequested();
		runtime ??= new NativeFpsCaptureRuntime();
		runtime.VerifyProcess(request.Identity);
		string tool = runtime.VerifyTool();
		FpsCaptureStore store = new(request.Directory);
		using var lease = store.Acquire();
		// A manifest still on disk means an earlier session was never cleaned up, so a new capture
		// is refused until recovery runs.
		if (store.Read() is not null) throw new InvalidOperationException("Najpierw zatrzymaj poprzednią własną sesję FPS.");
		FpsCaptureManifest manifest = new() { Identity = request.Identity, Seconds = request.Seconds };
		manifest.Session = "OptiControl-" + manifest.Id.ToString("N"); manifest.Csv = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + manifest.Id.ToString("N") + ".csv";
		// The manifest is saved before the tool starts, so a crash mid-capture still leaves the
		// session name on disk for RecoverAsync.
		string csv = Path.Combine(Path.GetFullPath(request.Directory), manifest.Csv); store.Save(manifest); Exception? failure = null;
		bool attempted = false;
		try
		{
			// attempted turns true only after the last cancellation check, so StopTraceAsync is
			// called only when the tool was actually launched.
			progress?.Invoke("Prepared"); token.ThrowIfCancellationRequested(); attempted = true; progress?.Invoke("Capturing");
			// The process is given 20 seconds beyond the timed capture to start up and flush its
			// output.
			await runtime.RunAsync(tool, ["--process_id", request.ProcessId.ToString(CultureInfo.InvariantCulture), "--output_file", csv, "--timed", request.Seconds.ToString(CultureInfo.InvariantCulture), "--terminate_after_timed", "--terminate_on_proc_exit", "--session_name", manifest.Session, "--no_console_stats", "--no_track_input", "--v1_metrics"], request.Seconds + 20, token).ConfigureAwait(false);
		}
		catch (Exception exception) { failure = exception; }
		// Cleanup runs whether or not the capture failed. If it throws, the manifest is re-saved
		// as "Recovery" with its message capped at 4096 characters. The thrown FpsCleanupException
		// then carries both the capture failure and the cleanup failure.
		try { progress?.Invoke("Stopping"); if (attempted) await runtime.StopTraceAsync(manifest.Session).ConfigureAwait(false); store.Clear(manifest.Id); }
		catch (Exception exception) { manifest.State = "Recovery"; manifest.Error = exception.Message is { Length: > 4096 } m ? m[..4096] : exception.Message; try { store.Save(manifest); } catch (Exception saveFailure) { exception = new AggregateException(exception, saveFailure); } throw new FpsCleanupException(manifest, failure is null ? exception : new AggregateException(failure, exception)); }
		// Rethrows the capture failure only after cleanup has succeeded, keeping its original
		// stack trace.
		if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
		token.ThrowIfCancellationRequested();
		// A process that exited mid-capture gives a truncated trace. Its CSV is kept but not
		// analysed.
		if (runtime.HasEnded(request.Identity)) throw new InvalidOperationException("Proces zakończył się podczas pomiaru. Surowy CSV zachowano; powtórz stabilną sesję gry.");
		progress?.Invoke("Analyzing");
		FpsResult result = Analyze(File.ReadLines(csv), request.ProcessId);
		result.Csv = manifest.Csv;
		result.Process = request.ProcessName;
		result.Identity = request.Identity;
		result.Scenario = request.Scenario.Trim();
		result.Configuration = request.Configuration;
		progress?.Invoke("Saving");
		string json = Path.ChangeExtension(csv, ".json"), temp = json + ".tmp";
		try
		{
			// CreateNew fails if a stale temp file exists, and Flush(true) forces the bytes to
			// disk before the rename. This means the .json appears only when complete.
			using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] bytes = Encoding.UTF8.GetBytes(Json.Encode(result)); stream.Write(bytes); stream.Flush(true); }
			token.ThrowIfCancellationRequested();
			// The move does not overwrite. A cancellation just before it leaves no JSON, and the
			// finally block removes the temp file.
			File.Move(temp, json, false);
			return result;
		}
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}
}

public sealed record FpsComparison(FpsResult Before, FpsResult After, double AveragePercent, double LowPercent, double P99Percent, string Warning)
{
	public double? Low01Percent { get; init; }
	public double? P999Percent { get; init; }
	/// <summary>
	/// Rejects a pair that is the same object or has the same CSV name. It also rejects pairs that
	/// differ in process or scenario (compared case-insensitively, with a blank scenario refused)
	/// or whose metric version is not "present-intervals-v1".
	/// </summary>
	public static FpsComparison Create(FpsResult before, FpsResult after)
	{
		ArgumentNullException.ThrowIfNull(before); ArgumentNullException.ThrowIfNull(after);
		foreach (FpsResult run in (FpsResult[])[before, after]) run.ValidateMetrics();
		if (ReferenceEquals(before, after) || (!string.IsNullOrWhiteSpace(before.Csv) && string.Equals(before.Csv, after.Csv, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Wybierz dwa różne pomiary.");
		if (string.IsNullOrWhiteSpace(before.Process) || !before.Process.Equals(after.Process, StringComparison.OrdinalIgnoreCase) ||
			string.IsNullOrWhiteSpace(before.Scenario) || !before.Scenario.Equals(after.Scenario, StringComparison.OrdinalIgnoreCase) ||
			before.MetricVersion != after.MetricVersion || before.MetricVersion != "present-intervals-v1") throw new ArgumentException("Porównanie wymaga tej samej gry, opisu scenariusza i metody pomiaru. Starsze pomiary bez scenariusza powtórz.");
		double durationRatio = after.DurationSeconds / before.DurationSeconds;
		// Flags runs whose durations differ by more than 10%; for example, 60 s against 67 s gives
		// a ratio of about 1.117.
		string timingWarning = durationRatio is > 1.1 or < .9 ? "Czasy sesji różnią się o ponad 10%. " : "";
		if (before.Low01Percent is not null && after.Low01Percent is not null && (before.TailSampleCount < 10 || after.TailSampleCount < 10)) timingWarning += "0,1% opiera się na mniej niż 10 odstępach w co najmniej jednym pomiarze. Wydłuż pomiar. ";
		// The 0.1% low and P99.9 deltas are filled only when both runs have them, which for
		// results from Analyze means both had at least 1000 intervals.
		FpsComparison result = new(before, after, Delta(before.AverageFps, after.AverageFps), Delta(before.Low1Percent, after.Low1Percent), Delta(before.P99Ms, after.P99Ms), timingWarning + "Powtórz tę samą scenę, rozdzielczość, limit FPS i rozgrzewkę. Jedna para pomiarów nie dowodzi przyczyny zmiany; brak pomiaru opóźnienia wejścia.")
		{ Low01Percent = before.Low01Percent is { } lowBefore && after.Low01Percent is { } lowAfter ? Delta(lowBefore, lowAfter) : null,
			P999Percent = before.P999Ms is { } p999Before && after.P999Ms is { } p999After ? Delta(p999Before, p999After) : null };
		return result;
	}
	public override string ToString()
	{
		// The percent format prints an explicit sign, so 2.34 shows as +2.3 and zero as 0.0. Line
		// endings are normalised to CRLF.
		return $"""
{Before.Process} · {Before.Scenario}
Przed → po
Średnie FPS: {Before.AverageFps:F1} → {After.AverageFps:F1} ({AveragePercent:+0.0;-0.0;0.0}%)
1% low: {Before.Low1Percent:F1} → {After.Low1Percent:F1} ({LowPercent:+0.0;-0.0;0.0}%)
P99 [ms]: {Before.P99Ms:F2} → {After.P99Ms:F2} ({P99Percent:+0.0;-0.0;0.0}%; mniej = lepiej)
{(Low01Percent is null ? "0,1% low: brak porównywalnych danych w obu pomiarach" : $"0,1% low: {Before.Low01Percent:F1} → {After.Low01Percent:F1} ({Low01Percent:+0.0;-0.0;0.0}%) · P99,9: {Before.P999Ms:F2} → {After.P999Ms:F2} ms")}
Czas: {Before.DurationSeconds:F1} → {After.DurationSeconds:F1} s

{Warning}
""".ReplaceLineEndings("\r\n");
	}
	internal static double Delta(double a, double b) => FpsSeriesComparison.Delta(a, b);
}

/// <summary>
/// Snapshot of one capture job: its phase and message, the request and start time, any result, and
/// whether it is active or in recovery.
/// </summary>
public sealed record FpsCaptureJobState(
	long Revision,
	string Phase,
	string Message,
	FpsCaptureRequest? Request,
	DateTimeOffset StartedUtc,
	FpsResult? Result,
	bool Active,
	bool Recovery);
