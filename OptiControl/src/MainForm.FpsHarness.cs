/*
 * Drives a scripted run of UI checks against the form's FPS page, and then defines helpers for a
 * leftovers tools page. eec passes each named test delegate to edy in a fixed order, and each test
 * asserts through bkl with a failure message. The first tests depend on one another's state:
 * history loads the page, series opens the multi-run section, and pair reuses the page as series
 * left it. Later tests install fixture-backed capture jobs into form.fpsJob. Any escaping
 * exception becomes one failed harness entry, and the finally block always writes
 * fps-ui-results.json, closes the form and exits the context thread.
 */
using System.Runtime.InteropServices;
using System.Text; using System.Text.Json; using System.Text.Json.Serialization;
namespace OptiControl; public sealed partial class MainForm { private sealed partial class FpsHarness {
/// <summary>
/// This is an async void handler, so the awaited 40 ms delay hands control back to the caller
/// before any test runs.
/// </summary>
internal async void eec(object sender,EventArgs args){try{await Task.Delay(40);
   string historyName="native_fps_history_loads_valid_rows_and_discloses_rejected_files";
   // The ??= assignment stores the lambda in edq only when that field is null, so an existing
   // delegate is reused instead of this one.
   Func<Task>historyTest=edq??=async()=>{
     form.ShowPage("fps");await eeb();
     CheckedListBox before=eea("Seria przed");CheckedListBox after=eea("Seria po");
     // The history fixture is expected to give six rows on each side, with nothing checked.
     bkl(before.Items.Count==6&&after.Items.Count==6&&before.CheckedItems.Count==0&&after.CheckedItems.Count==0,"History lost rows or preselected series");
     // The multi-run section must start hidden, and a text box must disclose exactly one rejected
     // file.
     bkl(!before.Visible&&Walk(form.body).OfType<TextBox>().Any(t=>t.Text.Contains("pominięte błędne/nieobsługiwane: 1")),"Advanced series not optional or rejected file was hidden");
   };
   await edy(historyName,historyTest);
   string seriesName="native_fps_series_compares_selected_runs_and_invalidates_export";
   Func<Task>seriesTest=edr??=()=>{
     edz("Pokaż / ukryj porównanie wielu pomiarów").PerformClick();
     CheckedListBox before=eea("Seria przed");CheckedListBox after=eea("Seria po");
     bkl(before.Visible&&after.Visible,"Series section did not open");
     // The same index reads both lists, which relies on the earlier check that each list holds six
     // items.
     for(int index=0;index<before.Items.Count;index++){
       if(((FpsResult)before.Items[index]).Csv.StartsWith("before-",StringComparison.Ordinal))before.SetItemChecked(index,true);
       if(((FpsResult)after.Items[index]).Csv.StartsWith("after-",StringComparison.Ordinal))after.SetItemChecked(index,true);
     }
     edz("Porównaj serie").PerformClick();
     // This passes only if three "before-" rows and three "after-" rows were checked.
     bkl(Walk(form.body).OfType<TextBox>().Any(t=>t.Text.Contains("Liczba sesji: 3 przed / 3 po")&&t.Text.Contains("brak pełnych danych")),"Selection did not reach series comparison");
     // Unchecking one "before" row after comparing makes the comparison stale, so the export must
     // refuse rather than write the old result.
     before.SetItemChecked(before.CheckedIndices[0],false);
     edz("Eksportuj serie JSON").PerformClick();
     bkl(Walk(form.body).OfType<TextBox>().Any(t=>t.Text=="Najpierw porównaj serie pomiarów."),"Export retained stale group selection");
     return Task.CompletedTask;
   };
   await edy(seriesName,seriesTest);
   string pairName="native_fps_pair_selection_change_invalidates_export";
   Func<Task>pairTest=eds??=()=>{
     // Single throws unless exactly one combo box carries this accessible name.
     ComboBox beforeCombo=Walk(form.body).OfType<ComboBox>().Single(c=>c.AccessibleName=="Pomiar przed");
     ComboBox afterCombo=Walk(form.body).OfType<ComboBox>().Single(c=>c.AccessibleName=="Pomiar po");
     beforeCombo.SelectedIndex=0;afterCombo.SelectedIndex=1;
     edz("Porównaj sesje").PerformClick();
     bkl(Walk(form.body).OfType<TextBox>().Any(t=>t.Text.Contains("Przed → po")),"Legacy pair controller no longer works");
     // Changing the "after" selection once a comparison exists must invalidate it, and the export
     // below expects the "compare first" message.
     afterCombo.SelectedIndex=2;
     edz("Eksportuj porównanie JSON").PerformClick();
     bkl(Walk(form.body).OfType<TextBox>().Any(t=>t.Text=="Najpierw porównaj dwie sesje."),"Pair export did not invalidate stale selection");
     return Task.CompletedTask;
   };
   await edy(pairName,pairTest);
   string layoutName="native_fps_series_layout_fits_three_window_sizes";
   Func<Task>layoutTest=edt??=async()=>{
     // Each width is checked at a height of 900, and the section is toggled open again after every
     // page reload.
     foreach(int width in new[]{1000,1380,1800}){
       form.Size=new Size(width,900);
       form.ShowPage("fps");await eeb();
       edz("Pokaż / ukryj porównanie wielu pomiarów").PerformClick();
       form.body.Refresh();
       // The page's first control must cover the body's client rectangle exactly, with no page
       // error recorded.
       bkl(form.lastPageError==null&&form.body.Controls[0].Bounds==form.body.ClientRectangle,"FPS page did not fill content");
       // A list passes when its right edge stays within the parent's client width minus its right
       // padding, allowing one pixel of slack.
       foreach(CheckedListBox series in new[]{eea("Seria przed"),eea("Seria po")})
         bkl(series.Visible&&series.Right<=series.Parent.ClientSize.Width-series.Parent.Padding.Right+1,"Series choices clipped at "+width);
       // Only the middle width saves a screenshot into the output directory.
       if(width==1380){
         using var bitmap=new Bitmap(form.Width,form.Height);
         form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));
         bitmap.Save(Path.Combine(directory,"fps-series.png"));
       }
     }
   };
   await edy(layoutName,layoutTest);
   string silentName="native_fps_validation_is_silent_and_does_not_start_capture";
   // The form must be fully transparent, absent from the taskbar, non-activating and idle, with no
   // hotkey and an empty change store.
   Func<Task>silentTest=edu??=()=>{bkl(form.SilentChecks&&form.Opacity==0d&&!form.ShowInTaskbar&&form.ShowWithoutActivation&&!form.overlayHotkey&&!form.busy&&store.Records.Count==0,"FPS test can show, activate, register hotkeys or mutate Windows");return Task.CompletedTask;};
   await edy(silentName,silentTest);string backgroundName="native_fps_background_capture_allows_navigation_and_stop";
   Func<Task>backgroundTest=edv??=async()=>{
     // With Hold set, the capture stays active until stopped, which lets the test navigate while
     // it runs.
     var runtime=new FpsLifecycleFixtureRuntime{Hold=true};
     form.fpsJob=new FpsCaptureJob(folder,runtime,null);
     form.ShowPage("fps");await eeb();
     // The process picker is the combo box whose DisplayMember is "Display", and its items are
     // replaced with a single fixture process.
     ComboBox processes=Walk(form.body).OfType<ComboBox>().Single(c=>c.DisplayMember=="Display");
     processes.Items.Clear();
     processes.Items.Add(new ProcessRow{Id=123,StartedUtcTicks=10000L,Name="fixture-game"});
     processes.SelectedIndex=0;
     edz("Start pomiaru FPS").PerformClick();
     await runtime.Started.Task.WaitAsync(TimeSpan.FromSeconds(5));
     bkl(!form.busy&&form.body.Enabled&&form.fpsJob.Snapshot().Active,"Capture disabled the app");
     bool mutated=false;
     // A Work call during an active capture must not run its delegate.
     await form.Work(()=>{mutated=true;return Task.CompletedTask;},"fixture",false);
     bkl(!mutated,"Settings changed during benchmark");
     form.navigation.Single(button=>(string)button.Tag=="dashboard").PerformClick();
     await eeb();
     bkl(form.page=="dashboard"&&form.fpsJob.Snapshot().Active,"Navigation stopped capture or was blocked");
     form.ShowPage("fps");await eeb();
     bkl(!edz("Start pomiaru FPS").Enabled&&edz("Przerwij pomiar FPS").Enabled,"Returned view lost active capture state");
     edz("Przerwij pomiar FPS").PerformClick();
     // After Completion, this polls fpsStopping every 5 ms with no time limit, then refreshes the
     // UI so button states match the finished job.
     await form.fpsJob.Completion.WaitAsync(TimeSpan.FromSeconds(5));
     while(form.fpsStopping)await Task.Delay(5);
     form.RefreshFpsCaptureUi();
     // A clean cancel means phase "Cancelled", exactly one stop call, nothing left in the capture
     // store and Start enabled again.
     bkl(form.fpsJob.Snapshot().Phase=="Cancelled"&&runtime.Stops==1&&new FpsCaptureStore(folder).Read()==null&&edz("Start pomiaru FPS").Enabled,"Stop did not cleanly cancel the owned capture");
   };
   await edy(backgroundName,backgroundTest);string retryName="native_fps_failed_cleanup_exposes_retry_without_new_capture";
   Func<Task>retryTest=edw??=async()=>{
     // With FailStop set, the finished job must stay in Recovery, with Start disabled and the
     // retry button enabled.
     var runtime=new FpsLifecycleFixtureRuntime{FailStop=true};
     form.fpsJob=new FpsCaptureJob(folder,runtime,null);
     form.StartFpsFromUi(new ProcessRow{Id=123,StartedUtcTicks=10000L,Name="fixture-game"},30,"scene","before");
     await form.fpsJob.Completion.WaitAsync(TimeSpan.FromSeconds(5));
     form.RefreshFpsCaptureUi();
     bkl(!edz("Start pomiaru FPS").Enabled&&edz("Ponów zatrzymanie pomiaru").Enabled&&form.fpsJob.Snapshot().Recovery,"Failed cleanup pretended idle");
     // FailStop is cleared before the retry so that the retry can succeed; Runs staying at 1 then
     // proves no new capture started.
     runtime.FailStop=false;
     edz("Ponów zatrzymanie pomiaru").PerformClick();
     while(form.fpsStopping)await Task.Delay(5);
     form.RefreshFpsCaptureUi();
     bkl(!form.fpsJob.Snapshot().Recovery&&new FpsCaptureStore(folder).Read()==null&&runtime.Runs==1,"Retry started another trace or lost recovery");
   };
   await edy(retryName,retryTest);string closeName="native_fps_close_waits_for_owned_cleanup_without_blocking_ui";
   Func<Task>closeTest=edx??=async()=>{
     // RunContinuationsAsynchronously keeps awaiting code from running inline inside TrySetResult.
     var stopped=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
     var runtime=new FpsLifecycleFixtureRuntime{Hold=true,HoldStop=stopped.Task};
     form.fpsJob=new FpsCaptureJob(folder,runtime,null);
     form.StartFpsFromUi(new ProcessRow{Id=123,StartedUtcTicks=10000L,Name="fixture-game"},30,"scene","before");
     await runtime.Started.Task.WaitAsync(TimeSpan.FromSeconds(5));
     var closed=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
     // The handler is attached before Close so that the FormClosed signal cannot be missed.
     form.FormClosed+=(_,_)=>closed.TrySetResult(true);
     form.Close();
     try{
       await runtime.StopEntered.Task.WaitAsync(TimeSpan.FromSeconds(5));
       // While the fixture holds the stop, the window must remain undisposed and flagged as
       // closing.
       bkl(!form.IsDisposed&&form.fpsClosing,"Window closed before cleanup acknowledgement");
     }finally{stopped.TrySetResult(true);}
     // Only once closing has finished is the store expected to be empty and the job "Cancelled".
     await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
     bkl(new FpsCaptureStore(folder).Read()==null&&form.fpsJob.Snapshot().Phase=="Cancelled","Close left a live owned trace");
   };
   // The failure detail keeps the full exception text, and the JSON is written whether the run
   // passed or not.
   await edy(closeName,closeTest);}catch(Exception error){failed++;results.Add(new{name="native_fps_harness",passed=false,detail=error.ToString()});}finally{File.WriteAllText(Path.Combine(directory,"fps-ui-results.json"),Json.Encode(new{passed=failed==0,failed,results,closeRequested=true,buttonsNeutralized=false,legacyDeleteButtonAbsent=false}));if(!form.IsDisposed)form.Close();context.ExitThread();}}}
private sealed partial class LeftoverHarness {
   /// <summary>
   /// This state is shared by every helper below: efd appends to results and increments failed, and
   /// screenshots or outputs go under directory.
   /// </summary>
   public MainForm form;public List<object>results;public int failed;public string directory;public ChangeStore store;public ApplicationContext context;
   /// <summary>
   /// These slots hold test delegates in the same way as the FPS harness fields.
   /// </summary>
   public Func<Task> eep;public Func<Task> eeq;public Func<string,string,bool> eer;public Func<Task> ees;public Func<Task> eet;public Func<Task> eeu;public Func<Task> eev;public Func<Task> eew;public Func<Task> eex;public Func<Task> eey;
   
   /// <summary>
   /// Single throws unless the body contains exactly one button with that Name.
   /// </summary>
   internal Button eez(string name)=>Walk(form.body).OfType<Button>().Single(b=>b.Name==name);

   internal Control efa(string name)=>Walk(form.body).Single(c=>c.Name==name);

   /// <summary>
   /// With no argument, this returns the grid named "left-folders".
   /// </summary>
   internal DataGridView efb(string name="left-folders")=>Walk(form.body).OfType<DataGridView>().Single(c=>c.Name==name);
   internal ComboBox efc()=>(ComboBox)efa("left-history");
   /// <summary>
   /// Each outcome is recorded once and printed as PASS or FAIL, and an exception is caught here
   /// rather than stopping the remaining tests.
   /// </summary>
   internal async Task efd(string name,Func<Task> action){try{await action();results.Add(new{name,passed=true,detail=""});Console.WriteLine("PASS "+name);}catch(Exception error){failed++;results.Add(new{name,passed=false,detail=error.ToString()});Console.WriteLine("FAIL "+name+": "+error.Message);}}
    /// <summary>
    /// After a repaint, this waits up to 30 s for the initial page load, then up to another 30 s
    /// for all pending page reads.
    /// </summary>
    internal async Task efe(){form.body.Refresh();await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));await Task.WhenAll(form.pageReads.Values.ToArray()).WaitAsync(TimeSpan.FromSeconds(30));}
    /// <summary>
    /// The scanner and section are set before ShowPage so that the tools page builds with them.
    /// </summary>
    internal async Task eff(LeftoverScanner scanner){form.leftoverScanner=scanner;form.toolsSection="leftovers";form.ShowPage("tools");await efe();}
    internal async Task efg(){eez("left-read").PerformClick();await efe();}
    internal async Task efh(){eez("left-preview").PerformClick();await efe();}
    /// <summary>
    /// This polls busy every 5 ms for up to 10 s; if work is still running after that, bkm receives
    /// a false condition.
    /// </summary>
    internal async Task efi(){var until=DateTime.UtcNow.AddSeconds(10);while(form.busy&&DateTime.UtcNow<until)await Task.Delay(5);bkm(!form.busy,"Work did not finish");}
    /// <summary>
    /// Single throws unless exactly one bound LeftoverFolder has this name; the selection is
    /// cleared first so only that row ends up selected.
    /// </summary>
    internal void efj(string name){var grid=efb();grid.ClearSelection();var row=grid.Rows.Cast<DataGridViewRow>().Single(r=>r.DataBoundItem is LeftoverFolder folder&&folder.Name==name);grid.CurrentCell=row.Cells[0];row.Selected=true;}
} }
