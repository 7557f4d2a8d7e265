/*
 * Runs a scripted smoke pass over the main window and writes PASS lines to a shared output buffer.
 * It visits every page and sub-view at three window sizes, checking layout, accessibility, first
 * paint and that read-only navigation adds nothing to the change journal. Controlled fixtures then
 * go through the toggle, detailed-panel and shared apply paths to check journal restore order. The
 * later steps cover the PC check and its review, the program picker, the hardware overview with
 * canned readers, theme saving, the app tweaks page, and page and font release. Any exception
 * becomes a FAIL line, and the finally block writes timings and results to the working directory
 * and closes the form.
 */
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.Win32;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Reflection;

namespace OptiControl {
public sealed partial class MainForm : Form { private sealed partial class UiHarness {
 /// <summary>
 /// Order matters: the journal-is-empty checks during navigation must run before the fixture steps,
 /// because those steps deliberately add journal records. `exit` is set to 0 only on the last line
 /// of the try block.
 /// </summary>
 async Task Native() {
 // The short delay lets the form finish showing before its state is read. The condition itself
 // requires SilentChecks, and 0x08000000 is the Win32 WS_EX_NOACTIVATE extended style.
 try{await Task.Delay(100);Ck(form.SilentChecks&&form.Opacity==0&&!form.ShowInTaskbar&&form.ShowWithoutActivation&&(form.CreateParams.ExStyle& 0x08000000)!=0,"Silent UI checks can display or activate a window");output.AppendLine("PASS native_silent_checks_hide_window_and_prevent_activation");
// WS_CAPTION (0xC00000) is made of two style bits, so the masked value must equal the whole mask,
// not just be nonzero.
Ck((form.CreateParams.Style&0xC00000)==0xC00000 && form.ControlBox && form.MinimizeBox && form.MaximizeBox,"Native Windows caption/buttons are disabled");output.AppendLine("PASS native_system_caption_drag_and_buttons_enabled");
// The loop runs three times in normal mode and not at all in silent mode. Each cycle first
// restores from minimized, then goes maximized, minimized, maximized and normal. Both paths must
// return to the bounds captured before the loop, with the title bar still spanning the client
// width. The 30 ms waits let each state change be processed.
var frameBefore=form.Bounds;for(int cycle=0;cycle<(form.SilentChecks?0:3);cycle++){form.WindowState=FormWindowState.Minimized;await Task.Delay(30);form.WindowState=FormWindowState.Normal;await Task.Delay(30);Ck(form.Bounds==frameBefore&&form.titlebar.Visible&&form.titlebar.Width==form.ClientSize.Width,"Window frame changed after minimize/restore");form.WindowState=FormWindowState.Maximized;await Task.Delay(30);form.WindowState=FormWindowState.Minimized;await Task.Delay(30);form.WindowState=FormWindowState.Maximized;await Task.Delay(30);form.WindowState=FormWindowState.Normal;await Task.Delay(30);Ck(form.Bounds==frameBefore&&form.titlebar.Visible&&form.titlebar.Width==form.ClientSize.Width,"Window frame changed after maximized restore");}
output.AppendLine(form.SilentChecks?"SKIP native_minimize_maximize_restore_preserves_frame (silent mode)":"PASS native_minimize_maximize_restore_preserves_frame");
// An unanswered confirmation must return false, meaning revert. The elapsed time must be at least
// the 180 ms timeout and under 5 s. This proves the countdown actually ran and expired, instead of
// returning early or hanging.
if(!form.SilentChecks){var confirmation=Stopwatch.StartNew();Ck(!ConfirmDisplayMode(form,TimeSpan.FromMilliseconds(180)),"Unconfirmed display mode was accepted");Ck(confirmation.Elapsed>=TimeSpan.FromMilliseconds(180)&&confirmation.Elapsed<TimeSpan.FromSeconds(5),"Display revert countdown did not expire");output.AppendLine("PASS native_display_confirmation_timeout_defaults_to_restore");}else{output.AppendLine("SKIP native_display_confirmation_timeout_defaults_to_restore (silent mode)");}
// These keys are passed straight to ShowPage. The order sets which panel is "before" for each
// paint check.
var pages=new string[] {"gamer","basic-opt","pro-opt","peripherals","dashboard","app-tweaks","mouse","keyboard","timer","power","network","tweaks","safety","hardware","addons","storage","startup","fivem","fps","tools","about","memory","settings","debloat"};
// Besides the fixed "page:section" entries, one entry is generated per catalogued target. For
// example, a service named X becomes "tweaks:services/service:X". The plain
// "tweaks:advanced/mmcss" entry is appended separately.
var subtests=new[] {"startup:startup","fivem:network","fivem:measure","addons:editor","addons:blacklist","addons:train","addons:color","tools:windows","tools:diagnostics","tools:debloat","tools:debloat-new","tweaks:input","tweaks:appearance","tweaks:profiles","tweaks:advanced","tweaks:services","tweaks:games"}.Concat(MachineSettingTarget.Settings.Select(s=>"tweaks:advanced/"+s.Id)).Concat(new[]{"tweaks:advanced/mmcss"}).Concat(IfeoPriorityTarget.SupportedExecutables.Keys.Select(id=>"tweaks:advanced/ifeo:"+id)).Concat(WindowsServiceTarget.Services.Select(s=>"tweaks:services/service:"+s.ServiceName)).Concat(BcdSettingTarget.Settings.Select(s=>"tweaks:services/bcd:"+s.ElementName)).Concat(NetshTcpGlobalTarget.Parameters.Select(s=>"tweaks:services/tcp:"+s.ParameterName)).ToArray();
// Screenshots are only taken at width 1380. The panel shown before navigation goes to
// ElementVisiblePaint so the new page can be told apart from the old one. For each wizard page,
// all four tabs are visited. Every row is toggled through its accessible default action, and the
// reloaded settings file must flip that option's id. A second toggle must undo it. The option id
// is matched by raw or translated title. An empty journal afterwards shows that choosing options
// only persists the choice.
foreach(var size in new []{new Size(1000,680),new Size(1380,900),new Size(1800,1000)}){form.Size=size;foreach(var page in pages){var before=form.body.Controls.Count>0?form.body.Controls[0]:null;var navTime=Stopwatch.StartNew();form.ShowPage(page);timings.Add(new{Page=page,Width=size.Width,Milliseconds=navTime.Elapsed.TotalMilliseconds});await ElementVisiblePaint(page+"_"+size.Width,before);if(page=="basic-opt"||page=="pro-opt"||page=="peripherals"){var module=page=="basic-opt"?"basic":page=="pro-opt"?"pro":"peripherals";for(int tab=0;tab<4;tab++){if(page=="basic-opt") form.basicOptTab=tab; else if(page=="pro-opt") form.proOptTab=tab; else form.peripheralsTab=tab;form.ShowPage(page);await ElementVisiblePaint("wizard_"+module+"_"+tab+"_"+size.Width);var master=Walk(form.body).OfType<WizardMasterCard>().Single();Ck(master.MasterToggled!= null&&master.AutostartToggled!= null&&!master.AutostartEnabled,"Wizard master is not wired or falsely shows startup enabled");Ck(master.AccessibilityObject.GetChildCount()==2&&master.AccessibilityObject.GetChild(0).Role==AccessibleRole.CheckButton,"Master accessibility switches missing");var tabs=Walk(form.body).OfType<WizardSectionHeader>().Single();Ck(tabs.TabStop&&tabs.AccessibilityObject.GetChildCount()==4&&tabs.AccessibilityObject.GetChild(tab).State.HasFlag(AccessibleStates.Selected),"Wizard tabs not keyboard accessible");var rows=Walk(form.body).OfType<WizardSettingRow>().ToArray();Ck(rows.Length==WizardCatalog.Options.Count(o=>o.Module==module&&o.Tab==tab)&&rows.All(r=>r.Toggled!=null&&r.TabStop),"Unwired wizard option");foreach(var row in rows){var original=row.IsChecked;row.AccessibilityObject.DoDefaultAction();var state=new WizardSettingsStore(directory).Load().Module(module);var id=WizardCatalog.Options.Single(o=>o.Title==row.SettingTitle||UiText.Translate(o.Title)==row.SettingTitle).Id;Ck(state.Selected.Contains(id)==!original&&row.IsChecked==!original,"Accessible switch did not persist selection");row.AccessibilityObject.DoDefaultAction();Ck(row.IsChecked==original,"Selection could not be undone");}Ck(store.Records.Count==0,"Choosing a wizard option mutated Windows");output.AppendLine("PASS native_wizard_"+module+"_tab_"+tab+"_bindings_persistence_accessibility_"+size.Width);if(size.Width==1380){using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"wizard-"+module+"-"+tab+".png"));}}}
// The tab fields are reset to 0 and the page shown again, so the next window size starts at the
// first tab.
form.basicOptTab=form.proOptTab=form.peripheralsTab=0;form.ShowPage(page);await ElementVisiblePaint(page+"_restored");}
// Controls are found by translated text, so the lookup follows the active UI language. Reading the
// displays must leave the refresh-rate combo unselected (index -1), keep apply disabled and add no
// journal record.
if(page=="hardware"){var refresh=Walk(form.body).OfType<Button>().Single(b=>b.Text==UiText.Translate("Zastosuj wybrane Hz"));Ck(!refresh.Enabled,"Display Hz change enabled before read/selection");Walk(form.body).OfType<Button>().Single(b=>b.Text==UiText.Translate("Odczytaj ekrany i dostępne Hz")).PerformClick();await ElementVisiblePaint("display-readonly-"+size.Width);Ck(Walk(form.body).OfType<ComboBox>().Single(c=>c.AccessibleName==UiText.Translate("Częstotliwość ekranu")).SelectedIndex==-1&&!refresh.Enabled&&store.Records.Count==0,"Display enumeration preselected/applied a mode");if(size.Width==1380){using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"displays.png"));}}output.AppendLine("PASS native_display_enumeration_requires_explicit_hz_"+size.Width);}
// Run with no stored sessions, the comparison must still show both pickers and a text explaining
// that two measurements are needed. Exactly two series lists must exist.
if(page=="fps"){Walk(form.body).OfType<Button>().Single(b=>b.Text==UiText.Translate("Porównaj sesje")).PerformClick();Ck(Walk(form.body).OfType<ComboBox>().Any(b=>b.AccessibleName==UiText.Translate("Pomiar przed"))&&Walk(form.body).OfType<ComboBox>().Any(b=>b.AccessibleName==UiText.Translate("Pomiar po")),"FPS comparison pickers missing");Ck(Walk(form.body).OfType<TextBox>().Any(b=>b.Text.Contains(UiText.Translate("Potrzebne są dwa pomiary"))),"Empty FPS comparison did not explain missing evidence");output.AppendLine("PASS native_fps_comparison_empty_state_"+size.Width);Ck(Walk(form.body).OfType<Button>().Any(b=>b.Text==UiText.Translate("Pokaż / ukryj porównanie wielu pomiarów"))&&Walk(form.body).OfType<CheckedListBox>().Count(c=>c.AccessibleName==UiText.Translate("Seria przed")||c.AccessibleName==UiText.Translate("Seria po"))==2,"Repeated FPS comparison controls missing");output.AppendLine("PASS native_fps_series_controls_"+size.Width);}
if(page=="network"){Ck(Walk(form.body).OfType<Button>().Any(b=>b.Text==UiText.Translate("Zmierz odpowiedzi DNS"))&&Walk(form.body).OfType<TextBox>().Any(b=>b.AccessibleName==UiText.Translate("Domeny do benchmarku DNS")),"Real DNS benchmark controls missing");output.AppendLine("PASS native_dns_benchmark_controls_"+size.Width);}
// The next sibling in the parent's control collection must exist and start at or below the hero's
// bottom edge. Otherwise the hero overlaps the card row at this width.
if(page=="gamer"){var hero=form.gamerHero;var heroButtons=Walk(hero).OfType<Button>().ToArray();Ck(heroButtons.Length==2&&heroButtons.All(b=>b.Visible),"Gamer hero buttons are missing");var parent=hero.Parent.Controls;var index=parent.GetChildIndex(hero);Ck(index+1<parent.Count&&hero.Bottom<=parent[index+1].Top,"Gamer hero overlaps the next card grid row at "+size.Width);output.AppendLine("PASS native_gamer_hero_layout_"+size.Width);}
// The layout of every hero child is dumped per width for inspection. Each button's origin is
// mapped through screen coordinates into hero client space, and its rectangle must lie fully
// inside the hero.
if(page=="dashboard"){var hero=form.dashboardHero;File.WriteAllText(Path.Combine(directory,"hero-layout-"+size.Width+".json"),Json.Encode(Walk(hero).Select(c=>new{Type=c.GetType().Name,c.Text,c.Visible,Bounds=c.Bounds.ToString(),Parent=c.Parent.ClientSize.ToString()}).ToArray()));var actions=Walk(hero).OfType<Button>().ToArray();Ck(actions.Length==2&&actions.All(b=>b.Visible),"Banner actions are missing");Ck(actions.All(b=>new Rectangle(Point.Empty,hero.Size).Contains(new Rectangle(hero.PointToClient(b.PointToScreen(Point.Empty)),b.Size))),"Banner action clipped outside hero at "+size.Width);var parent=hero.Parent.Controls;var index=parent.GetChildIndex(hero);Ck(index+1<parent.Count&&hero.Bottom<=parent[index+1].Top,"Banner overlaps the next dashboard row at "+size.Width);output.AppendLine("PASS native_gradient_hero_actions_visible_"+size.Width);}
if(page=="power"){Ck(Walk(form.body).OfType<Label>().Any(l=>l.Text==UiText.Translate("Najlepsza wydajność")),"Best performance mode card is missing");Ck(Walk(form.body).OfType<Label>().Any(l=>l.Text.Contains(UiText.Translate("Globalny profil GPU"),StringComparison.Ordinal)),"Global GPU profile section is missing");}
// The reference screenshots are taken only at the middle width, one per listed page.
if(size.Width==1380&&(page=="dashboard"||page=="gamer"||page=="basic-opt"||page=="pro-opt"||page=="peripherals"||page=="app-tweaks"||page=="power"||page=="network"||page=="safety"||page=="tweaks"||page=="storage"||page=="fps"||page=="startup"||page=="about"||page=="settings")){using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,page+".png"));}}
// After read-only driver detection, the apply button must be enabled exactly when at least one
// list item is checked. The list's parent is scrolled into view so the screenshot shows the list.
if(size.Width==1380&&page=="power"){Walk(form.body).OfType<Button>().Single(b=>b.Text==UiText.Translate("Sprawdź dostępne opcje sterownika")).PerformClick();await ElementVisiblePaint("gpu-readonly-detection");var list=Walk(form.body).OfType<CheckedListBox>().Single();Ck(Walk(form.body).OfType<Button>().Single(b=>b.Text==UiText.Translate("Zastosuj wybrany profil globalny")).Enabled==(list.CheckedItems.Count>0),"GPU selection and apply action disagree");Ck(store.Records.Count==0,"GPU detection wrote settings");((FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(list.Parent);using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"gpu.png"));}output.AppendLine("PASS native_gpu_detect_readonly_and_selection_binding");}
output.AppendLine("PASS native_page_"+page+"_"+size.Width);}
// The subtest is split on the first ':' only, then its section on the first '/'. For example,
// "tweaks:advanced/ifeo:x" gives page "tweaks", section "advanced" and choice "ifeo:x". The
// section fields are set before ShowPage, which reads them. "debloat-new" maps to the debloat
// section with the NewUsers scope. Sections without a choice fall back to the first machine
// setting or "service:DiagTrack".
foreach(var subtest in subtests){var before=form.body.Controls.Count>0?form.body.Controls[0]:null;var parts=subtest.Split(new[]{':'},2);if(parts[0]=="fivem")form.fiveMSection=parts[1];if(parts[0]=="addons")form.addonSection=parts[1];if(parts[0]=="startup")form.startupSection=parts[1];if(parts[0]=="tools"){form.toolsSection=parts[1].StartsWith("debloat",StringComparison.Ordinal)?"debloat":parts[1];form.debloatScope=parts[1]=="debloat-new"?DebloatScope.NewUsers:DebloatScope.CurrentUser;}if(parts[0]=="tweaks"){var tweakParts=parts[1].Split(new[]{'/'},2);form.tweakSection=tweakParts[0];if(form.tweakSection=="advanced")form.advancedChoiceId=tweakParts.Length==2?tweakParts[1]:MachineSettingTarget.Settings[0].Id;if(form.tweakSection=="services")form.serviceChoiceId=tweakParts.Length==2?tweakParts[1]:"service:DiagTrack";}var navTime=Stopwatch.StartNew();form.ShowPage(parts[0]);timings.Add(new{Page=subtest,Width=size.Width,Milliseconds=navTime.Elapsed.TotalMilliseconds});await ElementVisiblePaint(subtest+"_"+size.Width,before);if(subtest=="startup:startup"&&size.Width==1380){Ck(Walk(form.body).OfType<DataGridView>().Single().Columns.Cast<DataGridViewColumn>().Any(c=>c.DataPropertyName=="Source"),"Startup source column missing");using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"startup-entries.png"));}output.AppendLine("PASS native_startup_catalog_source_column");}
// Exactly five toggles must appear, so settings from other categories have not leaked in. The
// label prefix is checked literally in both languages.
if(subtest=="tweaks:input"){Ck(Walk(form.body).OfType<FluentToggleSwitch>().Count()==5,"Input registry settings are missing or leaked into another category");Ck(Walk(form.body).OfType<Button>().Any(b=>b.Text==UiText.Translate("Zapisz profil 150/15 ms")),"Experimental response action is missing");Ck(Walk(form.body).OfType<Label>().Any(l=>l.Text.StartsWith("Aktywny stan Windows:",StringComparison.Ordinal)||l.Text.StartsWith("Active Windows state:",StringComparison.Ordinal)),"Stored and active keyboard state are not distinguished");if(size.Width==1380){using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"input.png"));}}}
// Every catalog entry must be listed, with none checked. Trying to check the first item must leave
// the checked count at 0, because absent or unscanned apps cannot be selected. The screenshot is
// taken only for the current-user variant.
if(form.toolsSection=="debloat"&&parts[0]=="tools"){var list=Walk(form.body).OfType<CheckedListBox>().Single();Ck(list.Items.Count==DebloatService.Catalog.Count&&list.CheckedItems.Count==0,"Debloat preselected apps or hid absent catalog entries");list.SetItemChecked(0,true);Ck(list.CheckedItems.Count==0,"Debloat allowed checking an absent or unscanned app");if(size.Width==1380&&parts[1]=="debloat"){using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"debloat.png"));}}}
// Only ':' is replaced in the result name. A '/' in a generated subtest stays in the PASS line.
output.AppendLine("PASS native_subview_"+subtest.Replace(':','_')+"_"+size.Width);}
}
// These counters accumulate over every navigation above. paintedPages>0 ensures the paint checks
// actually ran.
Ck(prematurePages==0&&badFirstPaints==0&&paintedPages>0,"Page was visible before layout or first paint did not fill content");output.AppendLine("PASS native_page_first_paint_fills_content");
// The reader blocks on `release` until the finally block. RunContinuationsAsynchronously keeps the
// awaiting code from running inline on the blocked reader thread. A second read for the same panel
// must return the same task. Navigating away during the read must dispose the old panel and leave
// the UI usable while the read is still running. Releasing in finally keeps the reader from being
// left blocked if a check fails.
form.ShowPage("mouse");var originalPanel=form.body.Controls[0];var started=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);var release=new ManualResetEventSlim();var presented=false;var reportedError=false;using(release){var read=form.ReadPageAsync(originalPanel,c=>{started.TrySetResult(true);release.Wait();return "slow";},_=>presented=true,_=>reportedError=true);try{Ck(read==form.ReadPageAsync(originalPanel,_=>"duplicate",_=>{}),"Duplicate read was started");await started.Task.WaitAsync(TimeSpan.FromSeconds(5));form.navigation.Single(b=>(string)b.Tag=="dashboard").PerformClick();await Task.Delay(30);Ck(form.page=="dashboard"&&originalPanel.IsDisposed&&form.body.Enabled&&!form.busy&&!read.IsCompleted,"Read blocked navigation or the UI message loop");}finally{release.Set();await read;}Ck(!presented&&!reportedError,"Cancelled read updated a disposed page or reported an error");}
// Neither the presenter nor the error callback may run once the panel they belong to is gone.
output.AppendLine("PASS native_slow_read_allows_navigation_and_discards_stale_result");
// The presenter throws if it is called, so the check can only pass if a reader exception goes
// solely to the error callback and busy is cleared.
var readError=false;await form.ReadPageAsync<string>(form.body.Controls[0],_=>{throw new IOException("fixture read failure");},_=>throw new Exception("Failed read presented data"),e=>readError=true);Ck(readError&&form.body.Enabled&&!form.busy,"Read failure was lost or disabled UI");output.AppendLine("PASS native_read_failure_keeps_ui_available");
// Starting from the expanded state, one toggle must give 64 scaled pixels and a second must give
// 240. UiTheme.Px applies the form's scaling to both values.
form.Size=new Size(1000,680);form.SetSidebarCollapsed(false,false);form.ToggleSidebarCollapse(false);form.ShowPage("dashboard");Ck(form.sidebar.Width==UiTheme.Px(form,64),"Collapsed sidebar width");form.ToggleSidebarCollapse(false);Ck(form.sidebar.Width==UiTheme.Px(form,240),"Expanded sidebar width");output.AppendLine("PASS native_sidebar_expand_collapse");
// The registry snapshot taken earlier is compared with a fresh read. Navigation alone must not
// change the input registry.
Ck(store.Records.Count==0,"Read-only navigation wrote settings");Ck(inputRegistryTarget.Equivalent(originalInputRegistry,inputRegistryTarget.Read()),"Input registry changed during read-only UI navigation");output.AppendLine("PASS native_input_navigation_preserves_keyboard_response_registry");output.AppendLine("PASS native_readonly_navigation_preserves_journal");
// Exercise detailed panel abstraction and latest-record undo with controlled fixtures.
var first=new UiFixture("first","7");var second=new UiFixture("second","3");fixtures.Add(first.Target,first);fixtures.Add(second.Target,second);
// First starts at 7 and second at 3. After enabling them with 31 and 5, disabling first must
// restore 7 from the journal. Its desired callback throws if it is evaluated. Second must keep 5,
// record 0 must be Restored and record 1 must still be pending.
await form.SetTweak(first,true,()=>"31");await form.SetTweak(second,true,()=>"5");await form.SetTweak(first,false,()=>throw new Exception("Disable must use the journal"));Ck(first.Value=="7","Selected toggle did not restore the nondefault original state");Ck(second.Value=="5","Disabling one toggle restored an unrelated last change");Ck(store.Records[0].Status=="Restored"&&store.Records[1].Pending,"Wrong journal transaction restored");output.AppendLine("PASS native_toggle_restores_selected_nondefault_state");
// Second's record is the only one still pending, so disabling it must land back on 3.
await form.SetTweak(second,false,()=>"unused");Ck(second.Value=="3","Second original state was not restored");
// Replacing an actively managed setting records desired -> active without replacing
// the pre-management original. Disabling restores that original exactly once.
await form.SetTweak(first,true,()=>"20");var replacement=store.Records.Last();int replacementCount=store.Records.Count;await form.SetTweak(first,true,()=>throw new IOException("fixture desired failed"));Ck(first.Value=="20"&&replacement.Status=="Applied"&&store.Records.Count==replacementCount&&form.status.Text.Contains("fixture desired failed"),"Toggle callback failure lost active state or error");
// A throwing desired callback on the detailed panel must leave value 20, the Applied record and
// the record count unchanged.
await form.ApplyOrRestoreTarget(first,()=>throw new IOException("fixture panel desired failed"));Ck(first.Value=="20"&&replacement.Status=="Applied"&&store.Records.Count==replacementCount,"Detailed panel callback failure lost active state");
// The write hook throws only for "invalid". The failed attempt must end with a RolledBack record
// while the earlier Applied record stays current. The hook is cleared so later writes succeed.
first.OnWrite=value=>{if(value=="invalid")throw new IOException("fixture write failed");};await form.ApplyOrRestoreTarget(first,"invalid");first.OnWrite=null;Ck(first.Value=="20"&&replacement.Status=="Applied"&&store.Records.Last().Status=="RolledBack"&&!form.busy&&form.body.Enabled,"Panel failure did not compensate or release UI");output.AppendLine("PASS native_setting_failed_replacement_preserves_active_state");
// The chain here is 7, then 20, 21 and 22, all under management. Turning the toggle off must land
// on 7 and not on any intermediate value. That restore leaves no pending record for this
// target.
await form.ApplyOrRestoreTarget(first,"21");await form.SetTweak(first,true,()=>"22");await form.SetTweak(first,false,()=>throw new Exception("Disable evaluated desired"));Ck(first.Value=="7"&&!store.Records.Any(r=>r.Target==first.Target&&r.Pending),"Toggle off did not restore full manual chain");output.AppendLine("PASS native_setting_replacement_chain_restores_original");
// After 23 and 24, one restore must return to 7. A second restore has no history, so it must
// report the missing-state message through the status text and leave the UI enabled.
await form.ApplyOrRestoreTarget(first,"23");await form.ApplyOrRestoreTarget(first,"24");await form.RestorePendingTarget(first.Kind,first.Target);Ck(first.Value=="7"&&!store.Records.Any(r=>r.Target==first.Target&&r.Status=="RestoredManual"),"Detailed restore did not restore full chain");await form.RestorePendingTarget(first.Kind,first.Target);Ck(form.status.Text.Contains(UiText.Translate("Brak wcześniejszego stanu"))&&!form.busy&&form.body.Enabled,"Missing history did not report a recoverable silent error");output.AppendLine("PASS native_setting_restore_without_history_is_silent_and_recoverable");
// Repeating the active value 26 must add no record. Restoring afterwards must still reach the
// pre-management 7.
await form.Apply(first,"25");await form.Apply(first,"26");int sameCount=store.Records.Count;await form.Apply(first,"26");Ck(first.Value=="26"&&store.Records.Count==sameCount&&!form.busy,"Shared apply could not replace or repeat an active value");await form.RestorePendingTarget(first.Kind,first.Target);Ck(first.Value=="7","Shared apply lost original rollback");output.AppendLine("PASS native_setting_shared_apply_supports_replacement_and_noop");
// Main wizard button follows the toggle even off the wizard page and then restores
// through the same audited manager. No Windows feature is toggled.
var game=new UiFixture("game-mode","original preference");fixtures.Add(game.Target,game);var wizardStore=new WizardSettingsStore(directory);var ws=wizardStore.Load();ws.Module("basic").Selected.Add("game-mode");wizardStore.Save(ws);await form.SetWizardModuleAsync("basic",true);Ck(wizardStore.Load().Module("basic").Enabled&&game.Value!="original preference"&&store.Records.Last().OperationOwner=="wizard:basic"&&store.Records.Last().Status=="Applied","Wizard main action did not reach audited apply");await form.SetWizardModuleAsync("basic",false);Ck(!wizardStore.Load().Module("basic").Enabled&&game.Value=="original preference"&&store.Records.Last().Status=="Restored","Wizard off action did not restore original preference");output.AppendLine("PASS native_wizard_master_applies_and_restores_through_change_manager");
// PC check offers the recommended score from real measurements when no profile is
// selected and leaves Fix-all to the existing, consequence-listing review. Cancelling
// applies nothing.
var csource=new FakeCheckSource{Plan=(System.Guid.NewGuid(),"Zrównoważony")};
// Two fixed per-user registry values are seeded in the fake source, so the check's verdicts come
// from fixed data. The plan uses a random GUID that matches no known performance plan.
csource.UserValues[(@"Software\Microsoft\GameBar","AutoGameModeEnabled")]=RegistryState.Dword(0);
csource.UserValues[(@"Software\Microsoft\Windows\CurrentVersion\GameDVR","HistoricalCaptureEnabled")]=RegistryState.Dword(1);
// The check source is replaced only for these steps and set back to the Windows source afterwards.
form.GamingCheckSource=()=>csource;
// Waiting for the initial load keeps the button lookup from seeing a page that is still being
// built.
form.ShowPage("gamer");await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
// Only the explicit button starts the multi-second measurement.
var checkButton=Walk(form.body).OfType<Button>().First(b=>b.Text==UiText.Translate("Sprawdź komputer"));checkButton.PerformClick();
// Polls up to 200 × 25 ms, about 5 s, for the fix-all control to appear after the measurement.
Control fix=null;for(int attempt=0;attempt<200&&fix==null;attempt++){await Task.Delay(25);var available=Walk(form.body);fix=available.FirstOrDefault(c=>c.Name=="gaming-check-select-all");}
Ck(fix is Button,"PC check did not offer fixing all items");
// The recommendation is written to a checklist row after measuring; capture the
// checklist so its Polish score and reasons are reviewable.
((FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(fix.Parent);
// Gives the scrolled panel time to repaint before the screenshot.
await Task.Delay(50);
using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"pc-check.png"));}
// Drive the recommendation selection and the review deterministically so nothing
// depends on live hardware counters while the measurement above stays real.
IReadOnlyList<GamingCheck.Item> offered=null;form.RecommendedOverride=items=>{offered=items;return items.Where(i=>i.Verdict==GamingCheck.Verdict.Improve&&i.OptionId!=null).Select(i=>i.OptionId!).Distinct().ToArray();};string reviewed=null;form.WizardReviewOverride=text=>{reviewed=text;return false;};
((Button)fix).PerformClick();
// Give the review and the page time to settle before inspecting.
for(int attempt=0;attempt<400&&reviewed==null;attempt++)await Task.Delay(25);
// Waits up to 10 s for the cancelled review path to clear busy.
for(int attempt=0;attempt<400&&form.busy;attempt++)await Task.Delay(25);
// The review override is cleared so later code reaches the normal review.
await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));form.WizardReviewOverride=null;
// The module is read back from disk, so the check below sees what was persisted and not an
// in-memory copy.
var cancelled=wizardStore.Load().Module("basic");
// Cancelling must keep the module disabled and the fixture unchanged, while the recommended ids
// stay saved as the selection. The power plan must be a performance plan, or null only if neither
// plan exists on this machine.
Ck(offered!=null&&Walk(form.body).OfType<ScoreRing>().Any()&&reviewed!=null&&form.page=="gamer"&&!cancelled.Enabled&&(cancelled.Selected.Contains("game-mode")&&cancelled.Selected.Contains("game-dvr")&&cancelled.Selected.Contains("power"))&&game.Value=="original preference"&&(cancelled.PowerPlan==GamingCheck.HighPerformance||cancelled.PowerPlan==GamingCheck.UltimatePerformance||!cancelled.PowerPlan.HasValue&&!PowerTarget.Plans().Any(p=>p.Id==GamingCheck.HighPerformance||p.Id==GamingCheck.UltimatePerformance)),"Fix-all must open the review and change nothing when it is cancelled");
output.AppendLine("PASS native_pc_check_fix_all_opens_review_and_cancel_applies_nothing");
// Fixing one enabled item uses the same reviewed wizard path to create one change.
var empty=wizardStore.Load();empty.Module("basic").Selected.Clear();empty.Module("basic").PowerPlan=null;wizardStore.Save(empty);
// After clearing the saved selection and plan, the check runs again. The first button inside the
// row named for game mode is polled for up to 5 s.
Walk(form.body).OfType<Button>().First(b=>b.Text==UiText.Translate("Sprawdź komputer")).PerformClick();Button fixButton=null;for(int attempt=0;attempt<200&&fixButton==null;attempt++){await Task.Delay(25);var fixGaming=Walk(form.body).FirstOrDefault(c=>c.Name=="gaming-check-game-mode");fixButton=fixGaming==null?null:fixGaming.Controls.OfType<Button>().FirstOrDefault();}
// This time the review override approves, so the change goes through.
Ck(fixButton!=null,"Game mode row has no fix button");string applied=null;form.WizardReviewOverride=text=>{applied=text;return true;};fixButton.PerformClick();
// Waits until the review text is captured and busy has cleared, up to 10 s.
for(int attempt=0;attempt<400&&(applied==null||form.busy);attempt++)await Task.Delay(25);
await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));form.WizardReviewOverride=null;var picked=wizardStore.Load().Module("basic");
// SetEquals requires the selection to be exactly the one fixed item.
Ck(applied!=null&&picked.Enabled&&picked.Selected.SetEquals(new[]{"game-mode"})&&game.Value!="original preference"&&form.page=="gamer","Fix button must apply through the reviewed, audited profile and return to the Cockpit");
// Switching the module off must return the fixture to its original value.
await form.SetWizardModuleAsync("basic",false);Ck(!wizardStore.Load().Module("basic").Enabled&&game.Value=="original preference","Fix applied from the check was not undone");
// The real Windows source is put back so later pages do not read fake values.
form.GamingCheckSource=()=>new GamingCheck.WindowsSource();
output.AppendLine("PASS native_pc_check_fix_applies_with_review_and_undoes");
// Program lists use one two-column picker with + and - between the panels.
using(var dialog=new ProgramListDialog("Lista testowa","Lewa: działające programy. Prawa: Twoja lista.",new[]{"discord"},false,form.UiFont(9.5f))){
 // Four samples are used: two share one process name and are expected to collapse into one row,
 // and one is already on the list.
 var fakeApps=RunningApps.Group(new[]{new RunningApps.Sample(1,1,"cs2","","Counter-Strike 2",3000,true),new RunningApps.Sample(2,1,"brave","","Brave",400,true),new RunningApps.Sample(3,1,"brave","","Brave",50,false),new RunningApps.Sample(4,1,"discord","","Discord",300,true)},false,n=>n=="cs2");
 dialog.Scanner=_=>fakeApps;
 // The dialog is placed off-screen so it can be shown, laid out and drawn without appearing on the
 // display.
 dialog.StartPosition=FormStartPosition.Manual;dialog.Location=new Point(-4000,-4000);
 dialog.Show(form);
 // Gives the scanner time to fill both lists.
 await Task.Delay(150);
 // Three distinct programs minus the one already listed leaves two rows on the left and one on the
 // right.
 Ck(dialog.LeftRows.Items.Count==2&&dialog.RightRows.Items.Count==1,"Picker should hide programs already on the list");
 // The plus button moves the selected program to the managed list in place.
 dialog.LeftRows.Activate(0);
 Ck(dialog.Result.SequenceEqual(new[]{"discord","cs2"})&&dialog.LeftRows.Items.Count==1,"Plus did not move the program to the list");
 // The minus button removes it again.
 dialog.RightRows.Activate(0);
 Ck(!dialog.Result.Contains("discord")&&dialog.LeftRows.Items.Count==2,"Minus did not remove the program");
 using(var shot=new Bitmap(dialog.Width,dialog.Height)){dialog.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"program-picker.png"));}
 dialog.Close();}
output.AppendLine("PASS native_program_list_dialog_adds_removes_and_groups");
// The reader returns a fixed key=value inventory with pipe-separated memory rows, so every tab is
// filled without querying hardware.
form.InventoryReader=()=>Task.FromResult(PcInventory.Parse("BOARD_MAKER=ASUSTeK COMPUTER INC.\nBOARD_MODEL=PRIME B650-PLUS\nBIOS_MAKER=American Megatrends Inc.\nBIOS_VERSION=3881\nBIOS_DATE=2026-06-17\nCPU=AMD Ryzen 7 9800X3D 8-Core Processor\nCORES=8\nTHREADS=16\nBASE=4700\nL3=98304\nVIRT=True\nHYPERVISOR=True\nMEM|P0 CHANNEL A DIMM 1|Kingston|KF552C40-16|17179869184|4800|5200|34\nMEM|P0 CHANNEL B DIMM 1|Kingston|KF552C40-16|17179869184|4800|5200|34\nGPU=NVIDIA GeForce RTX 5070\n",true));
// One fixed comma-separated sensor sample is returned. The tab 3 check expects its temperature
// tile to read "31 °C".
form.GpuSensorReader=()=>Task.FromResult<IReadOnlyList<GpuSensors>>(new[]{GpuSensors.Parse("NVIDIA GeForce RTX 5070, 2865, 15101, 17, 31, 40.0, 300.00, 40, 2662, 12227, 617.14")});
// The cache is cleared on each tab so every load calls the fixture reader. Polling runs up to 5 s.
// On tab 3 it continues until some tile shows a value other than the "—" placeholder, since sensor
// values arrive after the page is built.
foreach(var tabIndex in new[]{0,1,2,3}){form.hardwareTab=tabIndex;form.inventoryCache=null;form.ShowPage("hardware");await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));Control dev=null;for(int attempt=0;attempt<200;attempt++){await Task.Delay(25);dev=Walk(form.body).FirstOrDefault(c=>c.Name=="hardware-overview");if(dev!=null&&dev.Controls.Count>0&&(tabIndex!=3||Walk(dev).OfType<StatTile>().Any(t=>t.Value!="—")))break;}
Ck(dev!=null&&dev.Controls.Count>0,"Hardware tab "+tabIndex+" is empty");
// The Info tab must show the value 5200 taken from the memory rows.
if(tabIndex==0)Ck(Walk(dev).OfType<Label>().Any(l=>l.Text.Contains("5200")),"XMP state missing on Info tab");
if(tabIndex==3)Ck(Walk(dev).OfType<StatTile>().Any(t=>t.Value=="31 °C"),"GPU temperature tile missing");
((FlowLayoutPanel)form.body.Controls[0]).ScrollControlIntoView(dev.Controls[dev.Controls.Count-1]);
await Task.Delay(50);
using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"bios-tab-"+tabIndex+".png"));}}
// Readers, tab and cache are reset so later pages do not reuse fixture inventory.
form.InventoryReader=null;form.GpuSensorReader=null;form.hardwareTab=0;form.inventoryCache=null;output.AppendLine("PASS native_bios_overview_tabs_show_board_ram_cpu_gpu");
// The appearance choice saves the mode and the accent in one file before restarting.
var restarted=false;form.ThemeRestart=()=>restarted=true;form.ShowPage("settings");await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
var theme=Walk(form.body).OfType<NativeComboBox>().Single(c=>c.AccessibleName==UiText.Translate("Motyw"));
var accent=Walk(form.body).OfType<NativeComboBox>().Single(c=>c.AccessibleName==UiText.Translate("Kolor akcentu"));
// The current theme is saved so it can be written back once the check is done.
var previousMode=AppTheme.Mode;var previousAccent=AppTheme.AccentId;
// The check below expects these indices to be stored as the ids "dark" and "mint".
theme.SelectedIndex=1;accent.SelectedIndex=2;
((Button)Walk(form.body).Single(c=>c.Name=="theme-apply")).PerformClick();
var stored=File.ReadAllText(Path.Combine(directory,"theme.json"));
Ck(restarted&&stored.Contains("\"dark\"")&&stored.Contains("\"mint\""),"Theme choice not saved before restart");
// Writing the previous mode and accent back keeps the fixture theme out of later runs.
AppTheme.Save(directory,previousMode,previousAccent);form.ThemeRestart=null;output.AppendLine("PASS native_settings_theme_choice_saves_and_restarts");
// Every catalogued tweak is listed under its app with its own toggle, grouped by
// whether the app is detected. Brave is reported missing here to prove the page
// follows the detector instead of listing what happens to be installed.
form.AppInstalledOverride=app=>app!="Brave";
// The extra 300 ms lets app detection finish after the initial load.
form.ShowPage("app-tweaks");await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));await Task.Delay(300);
// The toggle count must equal the catalogued tweaks for every app except the one reported missing.
// A label naming the missing app must still appear.
Ck(Walk(form.body).OfType<FluentToggleSwitch>().ToList().Count==AppTweakCatalog.Tweaks.Count(t=>t.App!="Brave")&&Walk(form.body).OfType<Label>().Any(l=>l.Text.Contains("Brave")),"App tweaks page does not match detected apps");
// The override is cleared right after the screenshot so detection returns to normal.
using(var shot=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(shot,new Rectangle(Point.Empty,shot.Size));shot.Save(Path.Combine(directory,"app-tweaks.png"));}form.AppInstalledOverride=null;output.AppendLine("PASS native_app_tweaks_page_lists_detected_apps_and_switches");
// Navigation must release the disposed page/dialog and reuse named cached fonts.
var fonts=form.uiFonts.Count;for(int i=0;i<8;i++){form.ShowPage("mouse");form.ShowPage("dashboard");}form.ShowPage("mouse");var retained=form.AbandonPageForCheck();await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));await Task.Delay(15);GC.Collect();GC.WaitForPendingFinalizers();GC.Collect();
// The page must be collectable and the font cache must be exactly the size recorded before the
// round trips.
Ck(!retained.IsAlive,"Disposed page is still retained");Ck(form.uiFonts.Count==fonts,"Repeated navigation keeps allocating fonts");output.AppendLine("PASS native_navigation_releases_page_and_reuses_fonts");
// Memory sizes are bytes / 1048576, rounded to one decimal; for example, 157286400 bytes gives
// 150.0. Loaded assemblies whose names contain "WebView" are counted. `exit` becomes 0 only if
// every step above ran without an exception.
form.ShowPage("dashboard");using(var p=Process.GetCurrentProcess()){p.Refresh();File.WriteAllText(Path.Combine(directory,"memory.json"),Json.Encode(new{WorkingSetMb=Math.Round(p.WorkingSet64/1048576.0,1),PrivateMb=Math.Round(p.PrivateMemorySize64/1048576.0,1),ManagedMb=Math.Round(GC.GetTotalMemory(false)/1048576.0,1),p.HandleCount,UiFonts=form.uiFonts.Count,WebView2Assemblies=AppDomain.CurrentDomain.GetAssemblies().Count(a=>a.GetName().Name.Contains("WebView",StringComparison.OrdinalIgnoreCase))}));exit=0;}
         }catch(Exception e){output.AppendLine("FAIL "+e);}
         finally{File.WriteAllText(Path.Combine(directory,"navigation-timings.json"),Json.Encode(timings));File.WriteAllText(Path.Combine(directory,"native-ui-results.txt"),output.ToString());Console.WriteLine(output.ToString());form.Close();}
}
}
}
}
