/*
 * Self-tests and diagnostic probes for frame-time measurement and display modes. The two probes
 * enumerate display modes or check a trace session name, write a JSON report into the given
 * directory and return 0 or 1 as an exit code. FpsTests feeds synthetic present-interval CSV rows
 * through analysis, summaries, pair and series comparison and history loading, checking exact
 * numbers and the rejection of invalid input. FpsLifecycleTests drives the capture store, journal
 * and service through fake runtimes and checks which owner status and which files remain after
 * success, cancellation, failure, cleanup failure and recovery. Each test body is registered
 * through the supplied Test callback and asserts with Require or MustFail.
 */
using System.Runtime.InteropServices;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// Reads every display reported by the native API and records its current state, its mode count
    /// and the refresh rates available at the current resolution. The report is written both to
    /// display-probe.json and to standard output. Returns 0 only when at least one display was
    /// found and none failed to read, and 1 otherwise, so an empty display list also counts as a
    /// failure.
    /// </summary>
    internal static int ProbeDisplays(string directory)
    {
        Directory.CreateDirectory(directory);
        var native = new NativeDisplayModeApi(); var rows = new List<object>(); var unreadable = 0;
        foreach (var display in native.List())
        {
            try
            {
                // A failure in Read or Modes for one display is caught below, so the remaining
                // displays are still probed.
                var state=native.Read(display.Identity); var modes=native.Modes(display.Identity);
                // Only modes that match the current width, height, bit depth, orientation and
                // flags are kept, which isolates the refresh rates reachable without any other
                // change. For example, current modes at 60 and 144 Hz plus a 60 Hz mode at another
                // resolution yield [60,144]. Distinct and Order give a sorted list with no
                // repeats.
                rows.Add(new {Display=display,State=state,
                    modes.Count,Frequencies=modes.Where(m=>m.Width==state.Current.Width&&m.Height==state.Current.Height
                    &&m.Bits==state.Current.Bits&&m.Orientation==state.Current.Orientation&&m.Flags==state.Current.Flags)
                    .Select(m=>m.Hertz).Distinct().Order().ToArray()});
            }
            catch (Exception e) { unreadable++; rows.Add(new {Display=display,Error=e.Message}); }
        }
        var result=new{Ok=true,EnumResult=0,LastError=0,Devices=rows,Unreadable=unreadable};
        File.WriteAllText(System.IO.Path.Combine(directory,"display-probe.json"),Json.Encode(result));
        // The same encoded object goes to the file and to the console, so both outputs always
        // agree.
        Console.WriteLine(Json.Encode(result)); return unreadable==0&&rows.Count>0?0:1;
    }

    /// <summary>
    /// Builds a summary fixture of 6000 frames over 60 seconds. Average, 1% low and 99th-percentile
    /// values can be overridden; scenario, process and configuration stay fixed, so any two samples
    /// are comparable unless a test changes them.
    /// </summary>
    private static FpsResult FpsSample(string csv,double average=100,double low=80,
        double p99=20)=>new(){Csv=csv,Process="game",Scenario="map · 1080p",
        Configuration="same",Frames=6000,DurationSeconds=60,AverageFps=average,Low1Percent=low,P99Ms=p99};

    /// <summary>
    /// Produces capture CSV text with a header and one row per interval, all for process 123 on
    /// swap chain "x". Interval values are written with the invariant "R" format, so each double
    /// parses back to exactly the same value.
    /// </summary>
    private static IEnumerable<string> FpsRows(IEnumerable<double> values)
    {
        yield return "ProcessID,SwapChainAddress,MsBetweenPresents";
        foreach (double value in values)
            yield return FormattableString.Invariant($"123,x,{value:R}");
    }

    /// <summary>
    /// Registers the analysis and comparison tests. The directory is used only by the history test
    /// at the end.
    /// </summary>
    private static void FpsTests(string directory,Action<string,Action> Test)
    {
        // Tail metrics are computed from the slowest ceil(n × 0.001) intervals. They appear only
        // from 1000 intervals up, and fewer than 100 intervals is an error.
        Test("fps_tail_thresholds_and_ceil_sample_count_are_exact",()=>
        {
            // 99 intervals is below the minimum sample count and must throw rather than return a
            // result.
            MustFail(()=>FpsCapture.Analyze(FpsRows(Enumerable.Repeat(10.0,99)),123));
            // With 100 or 999 intervals, the base metrics exist but the 0.1% fields must stay null
            // with a tail count of 0.
            foreach(int frames in new[]{100,999})
            {
                var shortResult=FpsCapture.Analyze(FpsRows(Enumerable.Repeat(10.0,frames)),123);
                Require(shortResult.Low01Percent is null && shortResult.P999Ms is null
                    && shortResult.TailSampleCount==0,"Short measurement fabricated tail metrics");
            }
            // 999 intervals of 10 ms plus one of 100 ms gives n=1000 and ceil(1.0)=1 tail sample.
            // The 0.1% low is 1000/100 = 10 fps. The nearest-rank 99.9th percentile is rank 999,
            // which is still a 10 ms interval.
            var boundary=FpsCapture.Analyze(FpsRows([.. Enumerable.Repeat(10.0,999),100]),123);
            Require(boundary.Low01Percent==10 && boundary.P999Ms==10 && boundary.TailSampleCount==1,
                "Wrong 1000-interval boundary");
            // n=1001 gives ceil(1.001)=2 tail samples, 100 and 50 ms, with a mean of 75 ms and
            // 1000/75 = 40/3 fps. Rank ceil(999.999)=1000 lands on the 50 ms interval, so P999Ms
            // is 50.
            var next=FpsCapture.Analyze(FpsRows([.. Enumerable.Repeat(10.0,999),50,100]),123);
            Require(next.TailSampleCount==2 && Math.Abs(next.Low01Percent!.Value-40.0/3)<1e-10
                && next.P999Ms==50,"0.1 percent did not round slow sample count upward");
        });

        // Separates the tail mean from the percentile. Over 10000 intervals, the slowest ten
        // average 55 ms while the 99.9th percentile is still 10 ms.
        Test("fps_tail_formula_differs_from_percentile_and_preserves_base_metrics",()=>
        {
            // 9990×10 + 9×50 + 1×100 ms totals 100450 ms, which is the 100.45 s checked below.
            var values=Enumerable.Repeat(10.0,9990).Concat(Enumerable.Repeat(50.0,9)).Append(100.0);
            var result=FpsCapture.Analyze(FpsRows(values),123);
            Require(result.Frames==10000 && Math.Abs(result.DurationSeconds-100.45)<1e-9,
                "Frame count or duration changed");
            // The average is frames over seconds, 10000/100.45. The 1% low uses the slowest 100
            // intervals: 100 + 9×50 + 90×10 = 1450 ms, a mean of 14.5 ms, or 1000/14.5 = 10000/145
            // fps.
            Require(Math.Abs(result.AverageFps-10000.0/100.45)<1e-9
                && Math.Abs(result.Low1Percent-(10000.0/145))<1e-9,"Base FPS definitions changed");
            // The tail is 100 + 9×50 = 550 ms over 10 intervals, a mean of 55 ms, and 1000/55 =
            // 1800/99 fps. Nearest ranks 9900 and 9990 both fall on 10 ms intervals, so P99Ms and
            // P999Ms are both 10.
            Require(result.TailSampleCount==10 && Math.Abs(result.Low01Percent!.Value-1800.0/99)<1e-9
                && result.P99Ms==10 && result.P999Ms==10,"Tail mean confused with nearest-rank percentile");
        });

        Test("fps_tail_analysis_isolates_pid_chain_and_rejects_invalid_numeric_output",()=>
        {
            // Mixes 1000 valid intervals for process 123 on chain "x" with distractors: a second
            // chain "y" with 999 rows, another process with 2000 rows, and 2000 rows with a
            // whitespace chain name.
            var rows=FpsRows(Enumerable.Repeat(10.0,1000)).ToList();
            rows.AddRange(Enumerable.Repeat("123,y,100",999));
            rows.AddRange(Enumerable.Repeat("999,z,1",2000));
            rows.AddRange(Enumerable.Repeat("123, ,5",2000));
            // A NaN and a zero interval on the chosen chain must be dropped, not counted as
            // frames.
            rows.AddRange(["123,x,NaN","123,x,0"]);
            var result=FpsCapture.Analyze(rows,123);
            // Only the 1000 ten-millisecond intervals on chain "x" may count, giving 1000 frames
            // and a 0.1% low of 1000/10 = 100 fps. The larger whitespace-named group must not be
            // chosen.
            Require(result.SwapChain=="x" && result.Frames==1000 && result.Low01Percent==100,
                "PID/chain/invalid intervals contaminated tail metrics");
            // Process id 0 is rejected outright, even with the same rows.
            MustFail(()=>FpsCapture.Analyze(rows,0));
            // Intervals of double.MaxValue and double.Epsilon must both be rejected, covering the
            // overflowing and the vanishing extremes of the input.
            MustFail(()=>FpsCapture.Analyze(FpsRows(Enumerable.Repeat(double.MaxValue,100)),123));
            MustFail(()=>FpsCapture.Analyze(FpsRows(Enumerable.Repeat(double.Epsilon,100)),123));
        });

        // A summary stored before the tail fields existed must load with null tails. It must not
        // be given made-up values, and it must not block a comparison that then simply omits the
        // tail delta.
        Test("fps_legacy_json_has_no_fabricated_tail_and_roundtrips_new_metrics",()=>
        {
            var old=Json.Decode<FpsResult>("""
                {"Process":"game","Scenario":"map","Csv":"old.csv","Frames":6000,
                 "DurationSeconds":60,"AverageFps":100,"Low1Percent":80,"P99Ms":20}
                """);
            // ValidateMetrics must accept a summary that has no tail fields at all.
            old.ValidateMetrics();
            Require(old.Low01Percent is null && old.P999Ms is null && old.ToString().Contains("brak danych"),
                "Old summary invented a tail metric");
            // 1000 intervals of 10 ms give tail count 1, Low01 100 fps and P999 10 ms, and all
            // three must survive a JSON round trip.
            var current=FpsCapture.Analyze(FpsRows(Enumerable.Repeat(10.0,1000)),123);
            var decoded=Json.Decode<FpsResult>(Json.Encode(current));
            Require(decoded.Low01Percent==100 && decoded.P999Ms==10 && decoded.TailSampleCount==1,
                "Tail metadata lost during serialization");
            // Aligns process, scenario and CSV name with the legacy summary, so that the
            // comparison is allowed and only the missing tail differs.
            current.Process="game"; current.Scenario="map"; current.Csv="new.csv";
            var mixed=FpsComparison.Create(old,current);
            Require(mixed.Low01Percent is null && mixed.ToString().Contains("brak porównywalnych"),
                "Pair derived missing legacy tail");
        });

        // Tail fields are all-or-nothing. Both values must be finite and positive, Frames must be
        // at least 1000, and TailMetricVersion must be the known value.
        Test("fps_optional_tail_validation_rejects_partial_short_and_unknown_metrics",()=>
        {
            // Each invalid 0.1% low is paired with a valid P999, so the rejection comes from the
            // value itself and not from a missing partner.
            foreach(double value in new[]{0,-1,double.NaN,double.PositiveInfinity})
            {
                var r=FpsSample("x.csv"); r.Low01Percent=value; r.P999Ms=10;
                MustFail(r.ValidateMetrics);
            }
            // Only one of the two tail fields set, in either order, must fail validation.
            var partial=FpsSample("x.csv"); partial.P999Ms=10; MustFail(partial.ValidateMetrics);
            partial.P999Ms=null; partial.Low01Percent=20; MustFail(partial.ValidateMetrics);
            // Both fields set with 999 frames fails, matching the analysis threshold of 1000
            // frames.
            partial.P999Ms=20; partial.Frames=999; MustFail(partial.ValidateMetrics);
            // With Frames back at 1000, only the unrecognized TailMetricVersion is left to cause
            // the failure.
            partial.Frames=1000; partial.TailMetricVersion="other"; MustFail(partial.ValidateMetrics);
        });

        // The display label of a saved result must carry the scenario, the first line of the
        // configuration and the local capture time to the second, and must stay single-line and
        // short.
        Test("fps_choices_identify_scenario_configuration_and_capture_seconds",()=>
        {
            var result=FpsSample("fixture.csv"); result.Utc=new(2026,11,8,12,34,56,DateTimeKind.Utc);
            // The configuration has two lines; only the part before the CRLF may appear in the
            // label.
            result.Configuration="przed zmianą\r\nDługi opis techniczny";
            var label=result.ToString();
            Require(label.Contains(result.Scenario) && label.Contains("przed zmianą")
                && !label.Contains("Długi opis techniczny")
                && label.Contains(result.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
                "Session choices hide comparison context or second precision");
            // A 500-character scenario with a trailing line break must be shortened below 500
            // characters and lose the CRLF.
            result.Scenario=new string('x',500)+"\r\n";
            Require(result.ToString().Length<500 && !result.ToString().Contains("\r\n"),
                "Oversized/multiline context bloats choice labels");
        });

        // Checks the percentage deltas in a before/after pair, the exact 10% duration tolerance,
        // and rejection of comparing a file with itself.
        Test("fps_pair_tail_deltas_duplicate_identity_and_duration_boundaries",()=>
        {
            // Low01 from 40 to 50 is +25%. P999 from 30 to 15 ms is -50%. The small-tail-sample
            // warning phrase must appear.
            var before=FpsSample("a.csv"); before.Low01Percent=40; before.P999Ms=30;
            var after=FpsSample("b.csv"); after.Low01Percent=50; after.P999Ms=15;
            var delta=FpsComparison.Create(before,after);
            Require(delta.Low01Percent==25 && delta.P999Percent==-50
                && delta.Warning.Contains("mniej niż 10"),"Tail delta or sample warning missing");
            // Against a 60 s baseline, 54 and 66 s differ by exactly 10%, which must not trigger
            // the duration warning.
            foreach(double duration in new[]{54,66})
            {
                after.DurationSeconds=duration;
                Require(!FpsComparison.Create(before,after).Warning.Contains("Czasy sesji"),
                    "Exactly 10 percent reported as more than 10 percent");
            }
            // 53.99 and 66.01 s are just outside 10% and must trigger it.
            foreach(double duration in new[]{53.99,66.01})
            {
                after.DurationSeconds=duration;
                Require(FpsComparison.Create(before,after).Warning.Contains("Czasy sesji"),"Duration mismatch hidden");
            }
            // "A.CSV" and "a.csv" count as the same capture, so the pair is rejected as a
            // self-comparison.
            after.Csv="A.CSV"; MustFail(()=>FpsComparison.Create(before,after));
        });

        // Checks the median and range helper and the guards on percentage deltas.
        Test("fps_range_median_handles_even_extreme_and_invalid_inputs",()=>
        {
            // Sorted values 10, 20, 50 and 100 give an even-count median of (20+50)/2 = 35.
            var range=FpsMetricRange.Create([100,10,50,20]);
            Require(range.Median==35 && range.Minimum==10 && range.Maximum==100,"Wrong even median/range");
            // Adding two MaxValue values overflows to infinity, and halving Epsilon rounds to
            // zero. Both medians must still equal their inputs.
            Require(FpsMetricRange.Create([double.MaxValue,double.MaxValue]).Median==double.MaxValue
                && FpsMetricRange.Create([double.Epsilon,double.Epsilon]).Median==double.Epsilon,
                "Median overflow/underflow");
            // Empty input, a single zero, a negative value, NaN and infinity must all throw.
            foreach(var values in new[]{Array.Empty<double>(),new double[1],new[]{-1.0},
                new[]{double.NaN},new[]{double.PositiveInfinity}})
                MustFail(()=>FpsMetricRange.Create(values));
            // A baseline that is zero, negative, NaN or infinite cannot serve as a percentage
            // base.
            foreach(double invalid in new[]{0,-1,double.NaN,double.PositiveInfinity})
                MustFail(()=>FpsSeriesComparison.Delta(invalid,100));
            // Epsilon to MaxValue gives a ratio that overflows, so it must be rejected rather than
            // returned as infinity.
            MustFail(()=>FpsSeriesComparison.Delta(double.Epsilon,double.MaxValue));
        });

        // Series compare the medians of the per-run values, each run weighted equally. The result
        // also keeps copies of the runs and the caveat text.
        Test("fps_series_compares_equal_weight_medians_and_preserves_evidence",()=>
        {
            // Before medians are average 200, 1% low 80 and P99 20. After medians are 200, 100 and
            // 10. That gives 0%, +25% and -50%.
            FpsResult[] before=[FpsSample("a.csv",100,70,10),FpsSample("b.csv",200,80,20),
                FpsSample("c.csv",10000,900,999)];
            FpsResult[] after=[FpsSample("d.csv",100,80,9),FpsSample("e.csv",200,100,10),
                FpsSample("f.csv",300,120,11)];
            // Giving the outlier run 100000 frames would sway any frame-weighted or pooled figure,
            // but must not move the medians.
            before[2].Frames=100000;
            before[0].Configuration="first configuration";
            var result=FpsSeriesComparison.Create(before,after);
            Require(result.AveragePercent==0 && result.Low1Percent==25 && result.P99Percent==-50
                && result.Before.Average.Minimum==100 && result.Before.Average.Maximum==10000,
                "Compared pooled/weighted frames instead of per-run medians");
            // Changing the input after Create must not alter the stored run, so the export
            // reflects the state at comparison time.
            before[0].AverageFps=999;
            Require(result.Before.Runs[0].AverageFps==100,"Export evidence mutated after comparison");
            var decoded=Json.Decode<FpsSeriesComparison>(Json.Encode(result));
            Require(decoded.Before.Runs.Length==3 && decoded.Before.Runs[0].Configuration=="first configuration"
                && decoded.After.Runs[2].Csv=="f.csv","Export lost evidence/context");
            // Expects the differing-configuration caveat and the statistical caveat. Low01 is null
            // because no fixture run has tail data.
            Require(result.Warning.Contains("Opisy konfiguracji") && result.Warning.Contains("nie przedział ufności")
                && result.Low01Percent is null,"Missing configuration/statistical/legacy caveats");
        });

        // Both sides must be non-empty and hold at most 100 runs. CSV names must be unique
        // ignoring case and must be bare *.csv names. Process, scenario and metric version must
        // match, ignoring case.
        Test("fps_series_rejects_overlapping_duplicate_mixed_and_unsupported_runs",()=>
        {
            var first=FpsSample("a.csv");
            var second=FpsSample("b.csv");
            MustFail(()=>FpsSeriesComparison.Create([],[second]));
            // 101 distinct runs exceed the per-summary limit.
            MustFail(()=>FpsRunSummary.Create([.. Enumerable.Range(0,101)
                .Select(i=>FpsSample(FormattableString.Invariant($"{i}.csv")))]));
            // One run on both sides is an overlap, not a comparison.
            MustFail(()=>FpsSeriesComparison.Create([first],[first]));
            var duplicate=FpsSample("A.CSV");
            MustFail(()=>FpsRunSummary.Create([first,duplicate]));
            // Empty names, relative or absolute paths, non-CSV extensions and wildcard characters
            // are all rejected as run file names.
            foreach(string name in new[]{"","../a.csv",@"C:\a.csv","a.json","a*.csv"})
            {
                var invalidCsv=FpsSample(name);
                MustFail(()=>FpsRunSummary.Create([invalidCsv]));
            }
            foreach(string scenario in new[]{"","other"})
            {
                var mixed=FpsSample("c.csv"); mixed.Scenario=scenario;
                MustFail(()=>FpsRunSummary.Create([first,mixed]));
            }
            var differentMetric=FpsSample("c.csv"); differentMetric.Process="other";
            MustFail(()=>FpsRunSummary.Create([first,differentMetric]));
            // A metric version mismatch is caught when the two sides are combined, not only within
            // one side.
            differentMetric.Process="game"; differentMetric.MetricVersion="other";
            MustFail(()=>FpsSeriesComparison.Create([first],[differentMetric]));
            differentMetric.MetricVersion="present-intervals-v1";
            // Process and scenario that differ only in letter case must still be accepted as the
            // same context.
            differentMetric.Process="GAME"; differentMetric.Scenario=first.Scenario.ToUpperInvariant();
            Require(FpsSeriesComparison.Create([first],[differentMetric]).Before.Runs.Length==1,
                "Case-only context difference rejected");
        });

        // Single-run sides must disclose their small sample size. When one side mixes runs with
        // and without tail data, the tail delta is omitted and the gap is disclosed.
        Test("fps_series_discloses_small_unequal_and_mixed_tail_samples",()=>
        {
            var before=FpsSample("a.csv"); before.Low01Percent=20; before.P999Ms=40;
            var after=FpsSample("b.csv"); after.Low01Percent=30; after.P999Ms=20;
            var result=FpsSeriesComparison.Create([before],[after]);
            // Low01 from 20 to 30 is +50%. P999 from 40 to 20 is -50%. Both the small-tail-sample
            // phrase and the fewer-than-three-runs phrase are expected.
            Require(result.Low01Percent==50 && result.P999Percent==-50 && result.Warning.Contains("mniej niż 10")
                && result.Warning.Contains("Mniej niż 3"),"Tail delta/small sample disclosure wrong");
            // The added run has no tail data and lasts 90 s against 60 s. It must trigger the
            // unequal-run-count, duration and missing-comparison warnings and null out the Low01
            // delta.
            var newer=FpsSample("c.csv"); newer.DurationSeconds=90;
            var mixed=FpsSeriesComparison.Create([before],[after,newer]);
            Require(mixed.Low01Percent is null && mixed.Warning.Contains("różną liczbę")
                && mixed.Warning.Contains("ponad 10%")
                && mixed.Warning.Contains("Brak porównania"),
                "Unequal/mixed samples silently treated as complete");
        });

        // History loading must count bad files instead of hiding them, keep legacy summaries,
        // report summaries whose raw CSV is missing, and honor a file limit between 1 and 300.
        Test("fps_history_reports_invalid_oversized_missing_raw_and_legacy_files",()=>
        {
            string folder=Path.Combine(directory,"fps-history"); Directory.CreateDirectory(folder);
            // An empty scenario stands for a legacy summary that must still be accepted.
            var valid=FpsSample("a.csv"); valid.Scenario="";
            File.WriteAllText(Path.Combine(folder,"a.json"),Json.Encode(valid));
            File.WriteAllText(Path.Combine(folder,"a.csv"),"fixture");
            // b.json has no matching b.csv, which accounts for the single MissingRawCsv.
            File.WriteAllText(Path.Combine(folder,"b.json"),Json.Encode(FpsSample("b.csv")));
            File.WriteAllText(Path.Combine(folder,"invalid.json"),"{}");
            File.WriteAllText(Path.Combine(folder,"broken.json"),"{");
            // 262145 bytes is one byte over 256 KiB. Together with "{}" and "{", this makes the
            // three rejected files.
            File.WriteAllText(Path.Combine(folder,"oversize.json"),new string(' ',262145));
            var report=FpsHistory.Read(folder,100);
            Require(report.Results.Length==2 && report.Rejected==3
                && report.MissingRawCsv==1 && !report.Truncated,
                "History hid bad files or rejected usable legacy summaries");
            Require(report.Results.Single(r=>r.Csv=="a.csv").Low01Percent is null,
                "History fabricated legacy tails");
            Require(FpsHistory.Read(Path.Combine(folder,"absent"),100).Results.Length==0,
                "Missing directory not empty");
            // Limits of 0 and 301 must throw.
            MustFail(()=>FpsHistory.Read(folder,0)); MustFail(()=>FpsHistory.Read(folder,301));
            for(int i=0;i<4;i++)
                File.WriteAllText(Path.Combine(folder,$"limited-{i}.json"),
                    Json.Encode(FpsSample($"limited-{i}.csv")));
            // With six summaries present and a limit of 2, exactly two files are examined, valid
            // or rejected, and Truncated records that more exist.
            var limited=FpsHistory.Read(folder,2);
            Require(limited.Truncated && limited.Results.Length+limited.Rejected==2,
                "History limit silently dropped provenance");
        });
    }

    /// <summary>
    /// Checks whether a trace session under a fresh, unique name already exists, without starting a
    /// live trace. The result and the size of the native properties structure are written to
    /// fps-trace-probe.json. Returns 0 only when the name was free; an existing session or any
    /// exception returns 1.
    /// </summary>
    public static int ProbeFpsTrace(string directory)
    {
        Directory.CreateDirectory(directory);
        // A new GUID in "N" format keeps the name unique to this run, so any existing match
        // signals a collision and not a leftover of this probe.
        string sessionName="OptiControl-"+Guid.NewGuid().ToString("N");
        try
        {
            bool existed=OwnedFpsTrace.Exists(sessionName);
            File.WriteAllText(Path.Combine(directory,"fps-trace-probe.json"),
                Json.Encode(new{Isolated=!existed,Ok=true,
                    Session=sessionName,ExistedBefore=existed,
                    PropertiesSize=Marshal.SizeOf<OwnedFpsTrace.Properties>(),StartedLiveTrace=false}));
            return existed?1:0;
        }
        catch(Exception ex)
        {
            File.WriteAllText(Path.Combine(directory,"fps-trace-probe.json"),
                Json.Encode(new{Isolated=false,Ok=true,Error=ex.Message,StartedLiveTrace=false}));
            return 1;
        }
    }

    /// <summary>
    /// Fixed capture request reused by the lifecycle tests, with each result written into the given
    /// folder.
    /// </summary>
    private static FpsCaptureRequest CaptureRequest(string folder)=>
        new(123,10_000,"fixture-game",30,folder,"fixture-scene","fixture-config");

    /// <summary>
    /// Each test uses its own subfolder and a fake runtime whose callback writes the capture file,
    /// so the journal and store can be observed at each step without a real capture.
    /// </summary>
    private static void FpsLifecycleTests(string directory,Action<string,Action> Test)
    {
        // The owner manifest must exist while the runtime is still capturing. Afterwards the owner
        // must be Succeeded with the returned result, the active marker must be gone and no
        // ".raw-" entries may remain.
        Test("fps_capture_persists_owner_before_run_and_publishes_after_cleanup",()=>
        {
            string folder=Path.Combine(directory,"fps-owner-success"); Directory.CreateDirectory(folder);
            var runtime=new FakeFpsCaptureRuntime((_,_,_,file,_)=>
            {
                Require(File.Exists(FpsCaptureJournal.ManifestPath(folder)),"Uncertain session had no owner manifest");
                File.WriteAllText(file,Csv("game",6000));
            });
            var result=new FpsCaptureArtifactStore(folder,runtime: runtime).Run(CaptureRequest(folder));
            string manifest=FpsCaptureJournal.ManifestPath(folder);
            var owner=FpsCaptureJournal.ReadOwnerRecord(manifest);
            Require(owner.Status==FpsCaptureJournalOwnerRecord.StatusSucceeded
                && owner.Result==result && !File.Exists(FpsCaptureJournal.ActivePath(folder))
                && !Directory.EnumerateFileSystemEntries(folder)
                    .Any(p=>Path.GetFileName(p).Contains(".raw-",StringComparison.OrdinalIgnoreCase)),
                "Success did not atomically persist terminal owner");
        });

        // Cancellation must keep the partial CSV as a canceled artifact without replacing the
        // earlier successful result.
        Test("fps_capture_cancellation_keeps_csv_without_success_or_active_manifest",()=>
        {
            string folder=Path.Combine(directory,"fps-cancel"); Directory.CreateDirectory(folder);
            // First commits a complete 6000-frame capture that must survive the later
            // cancellation.
            var old=CaptureRequest(folder);
            new FpsCaptureArtifactStore(folder,runtime: new FakeFpsCaptureRuntime((_,_,_,file,_)=>
                File.WriteAllText(file,Csv("old-game",6000)))).Run(old);

            var store=new FpsCaptureArtifactStore(folder,runtime: new FakeFpsCaptureRuntime((_,_,_,file,_)=>
            {
                Require(File.Exists(FpsCaptureJournal.ActivePath(folder)),"Cancelable FPS session had no durable active manifest");
                File.WriteAllText(file,Csv("new-game",3000));
                throw new OperationCanceledException();
            }));
            // The tuple-like request carries an operation id. The thrown exception exposes the
            // canceled artifact through Completed.
            var cancel=Require<FpsCaptureCanceledException>(()=>store.Run(new("op-1",CaptureRequest(folder))));
            var owner=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(folder));
            // The folder-level analysis must still report the earlier 6000-frame result at 100
            // fps.
            var analysis=FpsCaptureSession.Analyze(folder);
            Require(owner.Status==FpsCaptureJournalOwnerRecord.StatusCanceled
                && owner.Result==cancel.Completed.Result
                && Path.GetFileName(cancel.Completed.Result.Csv)==owner.PromotedName
                && File.ReadAllLines(cancel.Completed.Result.Csv).Length==3001,
                "Cancel published/discarded the unverified successor CSV");
            Require(analysis.Frames==6000 && Math.Abs(analysis.AverageFps-100)<1e-9,
                "Interrupted successor replaced or mutated the independently valid old result");
            // Re-analyzing the kept raw CSV directly must give the 2999 frames the test expects
            // from its 3000 data rows.
            Require(FpsCaptureSession.AnalyzeRawArtifact(cancel.Completed.Result.Csv,folder).Frames==2999,
                "Interrupted raw artifact lost its capture-time validation");
        });

        // Cancel before Run ends with a Canceled owner and no result. Cancel at the commit gate
        // ends Canceled but keeps the full 6000-row CSV as the result.
        Test("fps_capture_cancellation_before_start_and_before_commit_is_atomic",()=>
        {
            string folder=Path.Combine(directory,"fps-cancel-early"); Directory.CreateDirectory(folder);
            var earlyRuntime=new FakeFpsCaptureRuntime((_,_,_,file,_)=>
                File.WriteAllText(file,Csv("ignored",6000)));
            var early=new FpsCaptureArtifactStore(folder,runtime: earlyRuntime);
            early.Cancel();
            // The runtime is still expected to have seen exactly one request, even though the
            // store was cancelled before Run.
            Require<FpsCaptureCanceledException>(()=>early.Run(CaptureRequest(folder)));
            var rejected=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(folder));
            Require(rejected.Status==FpsCaptureJournalOwnerRecord.StatusCanceled
                && rejected.Result is null && earlyRuntime.Requests==1,
                "Cancellation before capture start was not a clean stale-write stop");

            string latePath=Path.Combine(directory,"fps-cancel-late"); Directory.CreateDirectory(latePath);
            // The fake publisher wraps a prepared location so the test can inject a hook just
            // before commit.
            var latePublisher=new FakeFpsCapturePublisher(FpsCaptureLocation.Prepare(latePath));
            var late=new FpsCaptureArtifactStore(latePath,runtime: new FakeFpsCaptureRuntime((_,_,_,file,_)=>
                File.WriteAllText(file,Csv("complete",6000))),publisher: latePublisher);
            // Cancels the store from inside the publisher, after capture and analysis finish but
            // before commit.
            latePublisher.BeforeCommit=late.Cancel;
            var cancel=Require<FpsCaptureCanceledException>(()=>late.Run(CaptureRequest(latePath)));
            var latePending=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(latePath));
            Require(latePending.Status==FpsCaptureJournalOwnerRecord.StatusCanceled
                && latePending.Result is not null
                && Path.GetFileName(cancel.Completed.Result.Csv)==latePending.PromotedName
                && File.ReadAllLines(cancel.Completed.Result.Csv).Length==6001,
                "Cancellation at the commit gate left an unresolved recoverable success or lost the final sample");
            // Both the exception's artifact and the owner record are disposed at the end of the
            // test.
            cancel.Completed.Dispose();
            latePending.Dispose();
        });

        // A runtime failure or an exited game must end with a Failed owner. The raw CSV stays
        // available, and no success JSON summary is written.
        Test("fps_capture_failure_and_exited_game_preserve_raw_only",()=>
        {
            string failed=Path.Combine(directory,"fps-fail"); Directory.CreateDirectory(failed);
            var error=Require<FpsCaptureException>(()=>new FpsCaptureArtifactStore(failed,runtime:
                new FakeFpsCaptureRuntime((_,_,_,file,_)=>File.WriteAllText(file,Csv("game",6000)),fail:true))
                .Run(new("op-1",CaptureRequest(failed))));
            var failedOwner=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(failed));
            // For a plain failure, GameExited must be false and the raw directory must still
            // exist. The owner's result must point at the same CSV as the exception's artifact.
            Require(!error.GameExited && failedOwner.Status==FpsCaptureJournalOwnerRecord.StatusFailed
                && failedOwner.Result?.Csv==error.Artifact?.Csv
                && Directory.EnumerateFileSystemEntries(failed).Any(p=>
                    p.Contains(FpsCaptureJournal.RawDirectoryPrefix,StringComparison.OrdinalIgnoreCase))
                && !Directory.EnumerateFileSystemEntries(failed).Any(p=>p.EndsWith(".json",StringComparison.OrdinalIgnoreCase)),
                "Capture failure hid or partially persisted successful-result evidence");

            string exited=Path.Combine(directory,"fps-exited"); Directory.CreateDirectory(exited);
            Require<FpsCaptureException>(()=>new FpsCaptureArtifactStore(exited,runtime:
                new FakeFpsCaptureRuntime((_,_,_,file,_)=>File.WriteAllText(file,Csv("game",6000)),exited:true))
                .Run(new("op-1",CaptureRequest(exited))));
            // When the game exits, exactly one 6001-line CSV (header plus 6000 rows) must be left
            // in the folder.
            Require(File.ReadAllLines(Directory.EnumerateFiles(exited,"*.csv").Single()).Length==6001,
                "Exited-process CSV was not retained raw");
            var exitedOwner=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(exited));
            Require(exitedOwner.Status==FpsCaptureJournalOwnerRecord.StatusFailed
                && exitedOwner.Result?.Analysis.Frames==6000,
                "Exited-process capture lost raw committed evidence");
        });

        // A failure after commit must be recorded as Failed with publication Committed. A later
        // recovery pass must promote that record to Succeeded without capturing again.
        Test("fps_capture_cleanup_failure_is_durable_and_recoverable",()=>
        {
            string folder=Path.Combine(directory,"fps-cleanup"); Directory.CreateDirectory(folder);
            var failed=CaptureRequest(folder);
            // analysisValidation throws only after the CSV is committed, simulating a cleanup
            // failure at that point.
            var cleanupFailure=Require<FpsCaptureException>(()=>new FpsCaptureArtifactStore(folder,
                runtime: new FakeFpsCaptureRuntime((_,_,_,file,_)=>File.WriteAllText(file,Csv("game",6000))),
                analysisValidation: _=>throw new IOException("Injected post-commit cleanup failure"))
                .Run(failed));
            var cleanupFailedOwner=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(folder));
            Require(cleanupFailedOwner.Status==FpsCaptureJournalOwnerRecord.StatusFailed
                && cleanupFailedOwner.PublicationState
                    ==FpsCaptureJournalOwnerRecord.PublicationStateCommitted
                && cleanupFailedOwner.Result is not null
                && !Directory.EnumerateFileSystemEntries(folder).Any(p =>
                    p.Contains(FpsCaptureJournal.RawDirectoryPrefix,StringComparison.OrdinalIgnoreCase))
                && cleanupFailure.Artifact==cleanupFailedOwner.Result
                && File.ReadAllLines(cleanupFailedOwner.Result!.Csv).Length==6001,
                "Post-commit cleanup failure lost committed CSV evidence or presented false capture failure");

            // This runtime throws if it is invoked, so success can come only from recovering the
            // recorded capture.
            var recovery=new FpsCaptureArtifactStore(folder,runtime: new FakeFpsCaptureRuntime((_,_,_,_,_)=>
                throw new AssertionException("A later successful capture is required")));
            using var recovered=recovery.RecoverAbandoned().Single().Result;
            var recoveredOwner=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(folder));
            Require(recoveredOwner.Status==FpsCaptureJournalOwnerRecord.StatusSucceeded
                && recoveredOwner.Result==recovered
                && !Directory.EnumerateFileSystemEntries(folder).Any(p=>
                    p.Contains(FpsCaptureJournal.RawDirectoryPrefix,StringComparison.OrdinalIgnoreCase)),
                "Recovery lost committed CSV or the owner could not promote success");
        });

        // A capture that stalls for three times the responsiveness timeout must not block other
        // requests. A second capture start must be refused while it runs, and status must reflect
        // it both while running and after completion.
        Test("fps_capture_job_survives_navigation_contract_and_blocks_duplicate_start",()=>
        {
            string folder=Path.Combine(directory,"fps-job-continuity"); Directory.CreateDirectory(folder);
            var stallMilliseconds=AppHost.ResponsivenessTimeoutMilliseconds*3;
            var requestFactory=new AppRequestFactory();
            var service=new OptiControlService(folder,new FpsCaptureArtifactStore(folder,
                runtime: new FakeFpsCaptureRuntime((_,_,_,file,_)=>
                {
                    File.WriteAllText(file,Csv("game",6000)); Thread.Sleep(stallMilliseconds);
                })));
            try
            {
                service.Start();
                Require(service.Request(requestFactory.Fps(),out _).TimedOut,"Navigation polling was invalid");
                var request=requestFactory.FpsCapture();
                var first=service.Request(request,out string text);
                Require(!first.TimedOut,text);
                // A second start while one is running must report FPS_CAPTURE_ALREADY_RUNNING.
                var duplicate=service.Request(requestFactory.FpsCapture(),out string duplicateText);
                Require(!duplicate.TimedOut && duplicateText.Contains("FPS_CAPTURE_ALREADY_RUNNING"),
                    "Duplicate method-agnostic FPS capture was admitted");
                for(int i=0;i<4;i++)
                {
                    Require(service.Request(requestFactory.Fps(),out _).TimedOut,
                        "Per-request FPS polling contaminated concurrent navigation");
                    Thread.Sleep(75);
                }
                // Status must be answered while the worker still sleeps, showing the running flag,
                // the original request id and the elapsed time.
                var status=service.Request(requestFactory.FpsCaptureStatus(),out string statusText);
                Require(!status.TimedOut,statusText);
                Require(statusText.Contains("\"IsRunning\":true")
                    && statusText.Contains("\"RequestId\":\""+request.Id+"\"")
                    && statusText.Contains("\"Elapsed\""),
                    "Status was not a non-blocking snapshot of the retained job");
                // Waits past the stall plus a 500 ms margin so the job has finished before the
                // final status read.
                Thread.Sleep(stallMilliseconds+500);
                var completed=service.Request(requestFactory.FpsCaptureStatus(),out string completedText);
                Require(!completed.TimedOut,completedText);
                Require(completedText.Contains("\"IsRunning\":false")
                    && completedText.Contains("Succeeded")
                    && completedText.Contains("fps-maintained-")
                    && completedText.Contains("\"Analysis\"")
                    && completedText.Contains("\"Frames\":6000"),
                    "Completed job did not retain committed evidence across navigation");
                Require(service.Request(requestFactory.Fps(),out _).TimedOut,"Post-completion polling was invalid");
                // A request with a different id and process 999 must still get a response after a
                // completed job.
                var failedStart=service.Request(request with{Id="stale",WindowProcessId=999},out _);
                Require(!failedStart.TimedOut,"Fixed capture validation regressed");
                var afterValidation=service.Request(requestFactory.FpsCaptureStatus(),out _);
                Require(!afterValidation.TimedOut,"Status became unavailable after validation failure");
            }
            finally { service.Dispose(); }
        });

        // A failing runtime must publish a failed status with the raw evidence kept, a new start
        // must clear the terminal job, and a malformed active marker must be reported as needing
        // recovery.
        Test("fps_capture_job_failure_recovery_and_invalid_store_are_truthful",()=>
        {
            string folder=Path.Combine(directory,"fps-job-failure"); Directory.CreateDirectory(folder);
            var service=new OptiControlService(folder,new FpsCaptureArtifactStore(folder,
                runtime: new FakeFpsCaptureRuntime((_,_,_,file,_)=>File.WriteAllText(file,Csv("game",6000)),
                    fail:true)));
            try
            {
                service.Start();
                var request=new AppRequestFactory().FpsCapture();
                Require(!service.Request(request,out _).TimedOut,"Initial capture request did not complete");
                AppResponse? status=null;
                // Polls both endpoints within one responsiveness window until the job stops
                // reporting IsRunning.
                var timeout=AppTiming.Deadline(AppHost.ResponsivenessTimeoutMilliseconds);
                while(!timeout.IsExpired)
                {
                    Require(!service.Request(new AppRequestFactory().Fps(),out _).TimedOut,
                        "Workspace state was blocked while observing failure");
                    var poll=service.Request(new AppRequestFactory().FpsCaptureStatus(),out string text);
                    Require(!poll.TimedOut,"Status endpoint was blocked while observing failure");
                    if(!text.Contains("\"IsRunning\":true"))
                    {
                        status=poll; break;
                    }
                    Thread.Sleep(25);
                }
                Require(status?.Ok==false,"Capture job did not publish a responsive preserved-raw failure");
                var failedOwner=FpsCaptureJournal.ReadOwnerRecord(FpsCaptureJournal.ManifestPath(folder));
                Require(failedOwner.Status==FpsCaptureJournalOwnerRecord.StatusFailed
                    && failedOwner.Result is not null
                    && Directory.EnumerateFileSystemEntries(folder).Any(p=>
                        p.Contains(FpsCaptureJournal.RawDirectoryPrefix,StringComparison.OrdinalIgnoreCase)),
                    "Failure journal or raw evidence was missing after worker outcome loss");
                // A second start with a new id must return promptly instead of waiting for the
                // failed worker.
                Require(!service.Request(request with{Id="fps-maintained-recovery"},out _).TimedOut,
                    "Capture admission waited on its worker instead of clearing terminal job state");
                var recovery=AppTiming.Deadline(AppHost.ResponsivenessTimeoutMilliseconds);
                while(!recovery.IsExpired && service.IsRunning) Thread.Sleep(25);
                Require(!service.IsRunning,"Fixed preserved-raw recovery did not reach a terminal state");
            }
            finally { service.Dispose(); }

            string invalid=Path.Combine(directory,"fps-job-invalid-store"); Directory.CreateDirectory(invalid);
            // An active-marker file with content that is not a valid session name makes the store
            // invalid before any capture starts.
            File.WriteAllText(Path.Combine(invalid,".optictlmaint-active-00000000000000000000000000000000"),
                "not a valid session name");
            var invalidService=new OptiControlService(invalid,new FpsCaptureArtifactStore(invalid,
                runtime: new FakeFpsCaptureRuntime((_,_,_,_,_)=>
                    throw new AssertionException("Invalid storage must fail before game input"))));
            try
            {
                invalidService.Start();
                var response=invalidService.Request(new AppRequestFactory().FpsCapture(),out string payload);
                Require(!response.TimedOut && payload.Contains("recover-invalid"),
                    "Invalid FPS storage was reported as a normal or blocked condition");
                Require(invalidService.Request(new AppRequestFactory().Fps(),out _).TimedOut,
                    "Inspect-only invalid-storage state was blocked");
            }
            finally { invalidService.Dispose(); }
        });

        // A Stop that arrives while the runtime is still finishing must not discard the committed
        // result. The owner must end Succeeded and Committed.
        Test("fps_capture_completed_job_keeps_committed_result_on_late_stop",()=>
        {
            string folder=Path.Combine(directory,"fps-job-late-stop"); Directory.CreateDirectory(folder);
            // Holds the fake runtime after it writes the CSV, so Stop lands while the capture is
            // still in progress.
            var finishing=new ManualResetEventSlim(false);
            var factory=new AppRequestFactory();
            var service=new OptiControlService(folder,new FpsCaptureArtifactStore(folder,
                runtime: new FakeFpsCaptureRuntime((_,_,_,file,_)=>
                {
                    File.WriteAllText(file,Csv("game",6000));
                    finishing.Wait(System.Threading.Timeout.Infinite);
                })));
            try
            {
                service.Start();
                var request=factory.FpsCapture();
                Require(!service.Request(request,out _).TimedOut,"Late-stop capture did not start");
                // Stop is issued before the runtime is released, then the event is set so the
                // capture can complete.
                Require(service.Stop().Ok,"Late stop admission was rejected");
                finishing.Set();

                var timeout=AppTiming.Deadline(AppHost.ResponsivenessTimeoutMilliseconds);
                while(!timeout.IsExpired && service.IsRunning) Thread.Sleep(10);
                Require(!service.IsRunning,"Late stop signal prevented terminal completion reconciliation");
                Require(!service.Request(factory.Fps(),out _).TimedOut,"Workspace polling failed after completion");
                Require(!service.Request(factory.FpsCaptureStatus(),out string text).TimedOut,
                    "Status polling failed after completion");
                Require(text.Contains("\"IsRunning\":false") && text.Contains("Succeeded")
                    && text.Contains("\"Analysis\"") && text.Contains("\"Frames\":6000"),
                    "Unconditional stop response destroyed or hid committed FPS evidence");
                var manifestPath=FpsCaptureJournal.ManifestPath(folder);
                var owner=FpsCaptureJournal.ReadOwnerRecord(manifestPath);
                Require(owner.Status==FpsCaptureJournalOwnerRecord.StatusSucceeded
                    && owner.PublicationState==FpsCaptureJournalOwnerRecord.PublicationStateCommitted
                    && owner.Result is not null && File.Exists(owner.Result.Csv),
                    "Post-completion stop left an unresolved recoverable capture");
            }
            finally { service.Dispose(); }
        });

        // Checks that the native runner starts a hidden, redirected child and ends it on
        // cancellation or deadline, and that it never starts a child for an already-cancelled
        // token or a zero deadline.
        Test("fps_capture_native_runner_cancels_only_its_isolated_child",()=>
        {
            string? identity=null; int starts=0;
            var runtime=new NativeFpsCaptureRuntime(info=>
            {
                // Verifies the start settings: no console window, no shell, and both output
                // streams redirected.
                Require(info.CreateNoWindow && !info.UseShellExecute && info.RedirectStandardOutput
                    && info.RedirectStandardError,"Capture process can open console");
                var child=System.Diagnostics.Process.Start(info)??throw new IOException("No child");
                // Process id plus start time identifies the child, so a later process that reuses
                // the id is not mistaken for it.
                identity=child.Id+":"+child.StartTime.ToUniversalTime().Ticks;
                starts++;
                return child;
            });
            var args=new List<string>();
            // Under the dotnet host the entry assembly path must come first so the worker flag
            // reaches the application.
            if(string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath),"dotnet",
                StringComparison.OrdinalIgnoreCase))
                args.Add(AppHost.EntryAssemblyPath);
            args.Add("--test-worker");
            using var cancellation=new CancellationTokenSource();
            // Cancelling right after start must end in a canceled task and a child that has ended.
            var run=runtime.RunAsync(Environment.ProcessPath,args.ToArray(),20,cancellation.Token);
            cancellation.Cancel();
            MustFail(()=>run.GetAwaiter().GetResult());
            Require(run.IsCanceled && identity!=null && new PriorityTarget(identity).HasEnded,
                "Cancelled collector child remained alive");
            using var stopped=new CancellationTokenSource();
            stopped.Cancel();
            // An already-cancelled token must fail without starting a process, so the start count
            // stays at 1.
            MustFail(()=>runtime.RunAsync(Environment.ProcessPath,args.ToArray(),20,stopped.Token).GetAwaiter().GetResult());
            Require(starts==1,"Pre-cancelled runner spawned a process");
            // A deadline of 0 is rejected before launch.
            MustFail(()=>runtime.RunAsync(Environment.ProcessPath,args.ToArray(),0,CancellationToken.None).GetAwaiter().GetResult());
            Require(starts==1,"Invalid deadline launched process");
            bool timedOut=false;
            // A deadline of 1 must throw TimeoutException after a second start and leave that
            // child ended.
            try { runtime.RunAsync(Environment.ProcessPath,args.ToArray(),1,CancellationToken.None).GetAwaiter().GetResult(); }
            catch(TimeoutException) { timedOut=true; }
            Require(timedOut && starts==2 && identity!=null && new PriorityTarget(identity).HasEnded,
                "Collector deadline failed to end its own child");
        });
    }
}
