/*
 * Exercises the crash-report page of MainForm through a fixed series of named UI scenarios. The
 * scenarios swap in fixture sources, reader delegates or export handlers, press controls by name
 * and wait for the form's page loads and reads to settle. They then check grid rows, label text,
 * enabled flags and call counters. The scenarios run in order on one form, so each starts from the
 * state the previous one left, and they share the scan counter and output directory. At the end
 * the collected results are written to crash-ui-results.json, the form closes and the application
 * context's thread exits.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class CrashUiHarness
    {
        /// <summary>
        /// Runs as an async void event handler, so any exception escaping a step is caught below
        /// and recorded as a harness failure instead of being lost on the UI thread.
        /// </summary>
        internal async void OnShown(object? sender,EventArgs e)
        {
            try
            {
                // Lets the form finish its first display before any step touches controls.
                await Wait();
                await Step("native_crash_read_is_on_demand_and_preserves_partial_sources",async()=>
                {
                    // Resets the scan counter so the first check proves that opening the view
                    // alone triggers no scan.
                    scans=0;
                    // The partial fixture includes one source that fails to read, and the checks
                    // below expect the readable evidence to survive.
                    SetSource(Fixture(true));
                    await Ready();Ok(scans==0 && !Control("crash-export").Enabled && !Control("crash-stop").Enabled,
                        "View scanned automatically or allowed empty export");
                    Control("crash-read").PerformClick();await Wait();
                    // After one explicit click there must be exactly one scan, with one event row
                    // and one dump row, and the sources label must still name the failed source.
                    Ok(scans==1 && Grid("crash-events").Rows.Count==1 && Grid("crash-dumps").Rows.Count==1 &&
                        Lbl("crash-sources").Text.Contains("fixture application denied"),
                        "Partial read lost evidence");
                    // The status must report one unread source, while export stays enabled and the
                    // form is neither busy nor disabled.
                    Ok(Lbl("crash-status").Text.Contains("źródła bez odczytu: 1") &&
                        Control("crash-export").Enabled && !form.busy && form.body.Enabled,
                        "Partial report hid errors or blocked UI");
                });
                await Step("native_crash_selection_explains_event_and_file_without_false_correlation",async()=>
                {
                    SetSource(Fixture(false));await Ready();
                    Control("crash-read").PerformClick();await Wait();
                    var events=Grid("crash-events");var dumps=Grid("crash-dumps");
                    // Single throws unless exactly one row is bound to a CrashEventRow from the
                    // System log, so a missing or duplicated row fails the step.
                    var service=events.Rows.Cast<DataGridViewRow>().Single(r=>r.DataBoundItem is CrashEventRow x && x.Log=="System");
                    service.Selected=true;
                    Ok(Lbl("crash-detail").Text.Contains("Sam wpis 41 nie wskazuje przyczyny"),
                        "Event detail invented a cause or was not wired");
                    // Selecting a dump row must switch the detail text to the file explanation,
                    // which admits that the contents were not read and that no crash time is
                    // confirmed.
                    dumps.Rows[0].Selected=true;
                    Ok(Lbl("crash-detail").Text.Contains("Zawartości zrzutu nie odczytano") &&
                        Lbl("crash-detail").Text.Contains("nie potwierdza czasu awarii"),
                        "File detail implied parsed contents or correlation");
                });
                await Step("native_crash_filter_is_local_and_export_keeps_full_snapshot",async()=>
                {
                    var source=Fixture(false);SetSource(source);await Ready();
                    Control("crash-read").PerformClick();await Wait();
                    // Records the source calls made by the scan so the filter below can be shown
                    // to add none.
                    int calls=source.LogCalls+source.DumpCalls;
                    ((TextBox)Lbl("crash-filter")).Text="fixture-game";
                    Ok(Grid("crash-events").Rows.Count==1 && source.LogCalls+source.DumpCalls==calls,
                        "Filter read OS or did not filter");
                    string file=Path.Combine(directory,"export.json");
                    // RunContinuationsAsynchronously keeps the awaiting step from resuming inline
                    // inside the export handler's TrySetResult call.
                    var exported=new TaskCompletionSource<CrashReport>(TaskCreationOptions.RunContinuationsAsynchronously);
                    form.CrashExportRequested=async report=>
                    {
                        await File.WriteAllTextAsync(file,Json.Encode(report),CancellationToken.None);
                        exported.TrySetResult(report);
                    };
                    Control("crash-export").PerformClick();
                    var snapshot=await exported.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    // The file is already written before the result is set, and the short delay
                    // gives the form's code after the handler a moment to finish.
                    await Task.Delay(10);
                    using var json=JsonDocument.Parse(File.ReadAllText(file));
                    // The snapshot must keep all three events despite the filter, and the JSON
                    // must hold them only under Logs[].Events with no top-level Events array. For
                    // example, logs with 2 and 1 events sum to 3.
                    Ok(snapshot.Events.Count==3 && snapshot.Dumps.Files.Count==1 &&
                        json.RootElement.GetProperty("Logs").EnumerateArray()
                            .Sum(l=>l.GetProperty("Events").GetArrayLength())==3 &&
                        !json.RootElement.TryGetProperty("Events",out _),
                        "Export lost full snapshot or duplicated event arrays");form.CrashExportRequested=null;
                });
                await Step("native_crash_cancel_prevents_duplicate_read_and_releases_controls",async()=>
                {
                    var started=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // This source blocks inside the log read until its token is cancelled, giving
                    // the step a read that is still in flight.
                    var source=new CrashFixtureSource{OnLog=(log,_,_,token)=>
                    {
                        started.TrySetResult(true);
                        // If cancellation never arrives within five seconds, the fixture fails
                        // loudly instead of hanging the harness.
                        if(!token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5))) throw new TimeoutException("Fixture was not cancelled");
                        token.ThrowIfCancellationRequested();
                        // Never reached when cancelled, because ThrowIfCancellationRequested
                        // throws first.
                        return new(log,CrashReadState.Read,[],"",false);
                    }};
                    SetSource(source);await Ready();
                    Control("crash-read").PerformClick();
                    await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    // Captures the read tasks now so the finally block can wait for exactly the
                    // read started by the first click.
                    var pending=Task.WhenAll(form.pageReads.Values.ToArray());
                    try
                    {
                        Control("crash-read").PerformClick();
                        // The second click must not start another log read, and the running read
                        // must leave Read disabled, Stop enabled and the rest of the form usable.
                        Ok(source.LogCalls==1 && !Control("crash-read").Enabled && Control("crash-stop").Enabled && !form.busy && form.body.Enabled,
                            "Pending read duplicated or blocked UI");
                    }
                    finally
                    {
                        // Stop is pressed in finally so the blocked fixture is released even when
                        // the check above throws.
                        Control("crash-stop").PerformClick();
                        await pending.WaitAsync(TimeSpan.FromSeconds(5));
                    }
                    // After cancellation no dumps may be read, export stays disabled, and the Read
                    // button and day selector become usable again.
                    Ok(Lbl("crash-status").Text.Contains("Przerwano") && Control("crash-read").Enabled &&
                        !Control("crash-export").Enabled && !Control("crash-stop").Enabled &&
                        Lbl("crash-days").Enabled && source.DumpCalls==0,
                        "Cancelled scan published a report or left controls disabled");
                });
                await Step("native_crash_navigation_discards_late_results",async()=>
                {
                    using var release=new ManualResetEventSlim();
                    var started=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var source=new CrashFixtureSource{OnLog=(log,_,until,_)=>
                    {
                        started.TrySetResult(true);
                        // The fixture waits for an explicit release, so the read is still pending
                        // while the step navigates away.
                        if(!release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Fixture not released");
                        return new(log,CrashReadState.Read,[new(log,1000,"fixture",until,1,"obsolete",false,false)],"",false);
                    }};
                    SetSource(source);await Ready();
                    var button=Control("crash-read");button.PerformClick();
                    await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    var work=Task.WhenAll(form.pageReads.Values.ToArray());
                    try
                    {
                        // Posts a callback to the UI thread. A true result means the message loop
                        // ran while the read was still unfinished.
                        var tick=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);form.BeginInvoke(()=>tick.TrySetResult(!work.IsCompleted));
                        Ok(await tick.Task.WaitAsync(TimeSpan.FromSeconds(2)),"Read blocked the message loop");
                        // Clicking the dashboard navigation tears down the crash view, which the
                        // IsDisposed check on the captured button confirms.
                        form.navigation.Single(x=>(string?)x.Tag=="dashboard").PerformClick();
                        await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
                        Ok(button.IsDisposed && form.page=="dashboard" && !form.busy,"Read blocked navigation");
                    }
                    finally{release.Set();await work.WaitAsync(TimeSpan.FromSeconds(5));}
                    // The late result must not recreate crash controls on the dashboard, and no
                    // dump read may follow the log read.
                    Ok(form.page=="dashboard" && !Walk(form.body).Any(c=>c.Name=="crash-status") && source.LogCalls==1 && source.DumpCalls==0,
                        "Stale scan updated another view or proceeded after cancellation");
                });
                await Step("native_crash_failure_retries_and_empty_results_remain_truthful",async()=>
                {
                    // Replaces the reader with one that always throws, to check that the error
                    // text reaches the status and no stale rows remain.
                    form.crashReader=(_,_)=>throw new IOException("fixture reader unavailable");
                    await Ready();Control("crash-read").PerformClick();await Wait();
                    Ok(Lbl("crash-status").Text.Contains("fixture reader unavailable") && !Control("crash-export").Enabled &&
                        Control("crash-read").Enabled && Grid("crash-events").Rows.Count==0,
                        "Failed reader retained stale success");
                    // An empty source must be reported as read with zero events and zero unread
                    // sources. Its tables and detail stay hidden while export remains allowed.
                    SetSource(new CrashFixtureSource());Control("crash-read").PerformClick();await Wait();
                    Ok(Lbl("crash-status").Text.Contains("zdarzenia: 0") &&
                        Lbl("crash-status").Text.Contains("źródła bez odczytu: 0") &&
                        Lbl("crash-sources").Text.Contains("Odczytano") &&
                        !Grid("crash-events").Visible && !Grid("crash-dumps").Visible && !Lbl("crash-detail").Visible &&
                        Control("crash-export").Enabled,
                        "Known empty data was called inaccessible or left empty tables");
                });
                await Step("native_crash_range_change_invalidates_export_until_explicit_refresh",async()=>
                {
                    SetSource(Fixture(false));await Ready();
                    Control("crash-read").PerformClick();await Wait();
                    // Saves the scan count so the range change can be shown to trigger no scan.
                    int previous=scans;
                    ((ComboBox)Lbl("crash-days")).SelectedItem=30;
                    Ok(scans==previous && !Control("crash-export").Enabled &&
                        Lbl("crash-status").Text.Contains("Zmieniono zakres") && Grid("crash-events").Rows.Count==0,
                        "Changed range silently read sources or allowed stale export");
                    Control("crash-read").PerformClick();await Wait();
                    // The explicit read adds exactly one scan and reports the new 30-day range.
                    Ok(scans==previous+1 && Control("crash-export").Enabled && Lbl("crash-status").Text.Contains("Zakres: 30 dni"),
                        "New period was not used in explicit scan");
                });
                await Step("native_crash_export_failure_does_not_claim_success_and_can_retry",async()=>
                {
                    SetSource(Fixture(false));await Ready();
                    Control("crash-read").PerformClick();await Wait();
                    // The export handler throws synchronously, so the status must show the failure
                    // message while export stays enabled for a retry.
                    form.CrashExportRequested=_=>throw new IOException("fixture export denied");
                    Control("crash-export").PerformClick();await Task.Delay(20);
                    Ok(Lbl("crash-status").Text.Contains("Nie zapisano") && Lbl("crash-status").Text.Contains("fixture export denied") &&
                        Control("crash-export").Enabled,
                        "Export failure was lost or disabled retry");
                    var retried=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    form.CrashExportRequested=_=>{retried.TrySetResult(true);return Task.CompletedTask;};
                    Control("crash-export").PerformClick();
                    // The delay after the handler signals gives the form time to publish the
                    // success status checked next.
                    await retried.Task.WaitAsync(TimeSpan.FromSeconds(5));await Task.Delay(10);
                    Ok(Lbl("crash-status").Text.Contains("Zapisano pełny raport") && !form.busy, "Export could not recover");
                    form.CrashExportRequested=null;
                });
                await Step("native_crash_report_fits_three_sizes_and_never_writes_settings",async()=>
                {
                    SetSource(Fixture(false));
                    // Repeats the scan at three widths with a fixed height of 900.
                    foreach(int width in new[]{1000,1380,1800})
                    {
                        form.Width=width;form.Height=900;await Ready();
                        Control("crash-read").PerformClick();await Wait();
                        Ok(form.lastPageError==null && form.body.Controls[0].Bounds==form.body.ClientRectangle,"Crash view did not fill content");
                        foreach(var child in Walk(form.body))
                            if(child.Visible && (child is System.Windows.Forms.Button or System.Windows.Forms.Label or FlowLayoutPanel or DataGridView or ComboBox))
                                Ok(child.Right<=child.Parent!.ClientSize.Width-child.Parent.Padding.Right+1,
                                    "Clipped crash control at "+width+": "+child.Name+" "+child.Text);
                        // Only the middle width saves a screenshot, taken after the report label
                        // is scrolled into view.
                        if(width==1380)
                        {
                            var report=Lbl("crash-report");
                            ((FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(report);
                            using var bitmap=new Bitmap(form.Width,form.Height);
                            form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));
                            bitmap.Save(Path.Combine(directory,"crash-report.png"));
                        }
                    }
                    // The scans must leave the change store empty and create no changes.json, and
                    // the form must stay invisible, out of the taskbar, without activation and
                    // without the overlay hotkey.
                    Ok(store.Records.Count==0 && !File.Exists(Path.Combine(directory,"changes.json")) &&
                        form.SilentChecks && form.Opacity==0 && !form.ShowInTaskbar && form.ShowWithoutActivation && !form.overlayHotkey,
                        "Diagnostic scan wrote settings or exposed test window/hotkey");
                });
            }
            catch(Exception ex){failed++;results.Add(new{Name="native_crash_harness",Ok=false,Detail=ex.ToString()});}
            finally{File.WriteAllText(Path.Combine(directory,"crash-ui-results.json"),
                Json.Encode(new{ok=failed==0,failed,results,flicker=true,mutation=false}));form.Close();context.ExitThread();}
        }
    }

    private sealed partial class UiHarness
    {
        /// <summary>
        /// Holds one anonymous record per step, with name, pass flag and exception detail.
        /// </summary>
        public List<object> results;
        /// <summary>
        /// Counts failed steps.
        /// </summary>
        public int failed;
        public MainForm form;
        public string directory;
        public ChangeStore store;
        public ApplicationContext context;

        /// <summary>
        /// Runs one scenario and records a pass or a failure without rethrowing, so later steps
        /// still run after a failed one.
        /// </summary>
        internal async Task Step(string name,Func<Task> run)
        {
            try{await run();results.Add(new{Name=name,Ok=true,Detail=""});Console.WriteLine("PASS "+name);}
            catch(Exception ex){failed++;results.Add(new{Name=name,Ok=false,Detail=ex.ToString()});Console.WriteLine("FAIL "+name+": "+ex.Message);}
        }
        /// <summary>
        /// Searches the whole body tree, and Single throws when the name is missing or shared by
        /// more than one button.
        /// </summary>
        internal Button Button(string name)=>Walk(form.body).OfType<Button>().Single(b=>b.Name==name);
        internal string Text(string name)=>Walk(form.body).Single(c=>c.Name==name).Text;
        /// <summary>
        /// Refresh forces a repaint first. The method then waits for the initial page load and
        /// every page read, each for up to 30 seconds, and a timeout throws so the calling step
        /// fails.
        /// </summary>
        internal async Task Ready()
        {
            form.body.Refresh();await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
            await Task.WhenAll(form.pageReads.Values.ToArray()).WaitAsync(TimeSpan.FromSeconds(30));
        }
    }
}
