/*
 * Builds one page with three tabs: installed programs with their uninstallers, leftover AppData
 * folders with a quarantine, and crash events with minidump file metadata. The selected tab index
 * is kept in a static field, and changing the tab navigates the shell to the same page so that
 * only the chosen tab's section is built. Each section reads its data only when a button is
 * pressed. It keeps the last report and the current selection in locals that its event handlers
 * close over. Destructive actions ask for confirmation and run through Classic.WorkFromShell.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OptiControl;
namespace OptiControl.Wpf;
/// <summary>
/// Each instance builds its controls once in the constructor; to switch tabs, a new view is created
/// through Shell.Navigate instead of swapping content in place.
/// </summary>
public sealed class ProgramsToolsView : GlassPage
{
    /// <summary>
    /// Order matters: index 1 builds Leftovers, index 2 builds Crashes, and every other index
    /// builds Programs, matching the switch in the constructor.
    /// </summary>
    static readonly string[] Tabs = { "Programy i deinstalatory", "Pozostałości po programach", "Awarie i zawieszenia" };
    /// <summary>
    /// Static, so the chosen tab survives the rebuild that Shell.Navigate triggers; every instance
    /// of the page shares it.
    /// </summary>
    internal static int Tab;
    internal ProgramsToolsView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Optymalizacja / Aplikacje / Programy", "Programy i porządki", "Deinstalatory programów, foldery po usuniętych programach i raporty awarii.");
        var tabs = new ListBox { Style = S("Segments"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        foreach (string item in Tabs) tabs.Items.Add(new ListBoxItem { Content = T(item) });
        // The clamp keeps a stored index outside 0..2 from selecting nothing; for example, 5
        // becomes 2.
        tabs.SelectedIndex = Math.Clamp(Tab, 0, Tabs.Length - 1);
        // Math.Max turns a cleared selection (-1) into 0, the programs tab.
        tabs.SelectionChanged += (_, _) => { Tab = Math.Max(0, tabs.SelectedIndex); Shell.Navigate("programs-tools"); };
        Add(tabs);
        // Only the selected tab's controls and handlers are created, so the other tabs' scanners
        // are not touched until their tab is chosen.
        switch (Tab) { case 1: Leftovers(); break; case 2: Crashes(); break; default: Programs(); break; }
        WpfText.Translate(this); // elementy dynamiczne (przyciski, podpowiedzi) pozostałych zakładek
    }

    /// <summary>
    /// Widths are star units, so they are proportions of the free width rather than pixels: with
    /// 38, 14, 24, 14 and 12, the first column gets 38 of 102 shares.
    /// </summary>
    DataGrid Table(params (string Header, string Binding, double Width)[] columns)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
            MaxHeight = 360, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(0, 10, 0, 0), CanUserAddRows = false
        };
        // Each column binds by property name, so the Binding strings come from nameof on the row
        // type and follow any rename of those properties.
        foreach (var column in columns) grid.Columns.Add(new DataGridTextColumn { Header = T(column.Header), Binding = new Binding(column.Binding), Width = new DataGridLength(column.Width, DataGridLengthUnitType.Star) });
        return grid;
    }
    
    void Programs()
    {
        // Stays null until "Odczytaj programy" succeeds and again after an uninstaller launch;
        // Refresh does nothing while it is null.
        AppCatalogReport? report = null;
        var search = new TextBox { MinWidth = 320, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, IsEnabled = false };
        var showProtected = new CheckBox { Content = T("Pokaż też składniki i pozycje z ograniczeniem usuwania"), IsEnabled = false, Margin = new Thickness(0, 8, 0, 0) };
        var table = Table(("Program", nameof(InstalledApp.Name), 38), ("Wersja", nameof(InstalledApp.Version), 14), ("Wydawca", nameof(InstalledApp.Publisher), 24), ("Zakres", nameof(InstalledApp.Scope), 14), ("Rozmiar", nameof(InstalledApp.Size), 12));
        var detail = Mono(T("Wybierz program, aby zobaczyć szczegóły i deinstalator."));
        var status = Strong("Odczyt na żądanie: klasyczne programy tego konta i całego komputera.");
        InstalledApp? selected = null;
        UninstallPlan? plan = null;
        Button? remove = null;
        // Refilters the last report and drops the selection, because replacing ItemsSource
        // invalidates the previous row and its plan.
        void Refresh()
        {
            if (report == null) return;
            string q = search.Text.Trim();
            // Entries marked Protected appear only when the checkbox is ticked. A non-empty query
            // must appear, ignoring case, in the name, version, publisher or scope; for example,
            // "soft" matches a publisher field "Microsoft".
            table.ItemsSource = report.Apps.Where(a => (showProtected.IsChecked == true || !a.Registration.Protected) && (q.Length == 0 || new[] { a.Name, a.Version, a.Publisher, a.Scope }.Any(s => s.Contains(q, StringComparison.OrdinalIgnoreCase)))).ToList();
            // remove is assigned before any handler can fire, so the null-forgiving operator holds
            // here.
            selected=null; plan=null; remove!.IsEnabled=false;
        }
        // Each new selection asks Classic.ReviewAppFromShell for a plan and a launch decision. The
        // button is enabled only when CanLaunch is true. When the plan is null, the detail text
        // says that no direct uninstaller is available.
        table.SelectionChanged += (_,_) => { if (table.SelectedItem is not InstalledApp app) { selected=null; plan=null; remove!.IsEnabled=false; return; } selected=app; var review=Classic.ReviewAppFromShell(app); plan=review.Plan; remove!.IsEnabled=review.CanLaunch; detail.Text=app.Name+" · "+app.Version+"\n"+T("Wydawca (rejestr): ")+app.Publisher+"\n"+T("Źródło: ")+app.Source+" · "+app.Scope+"\n"+T("Katalog instalacji: ")+app.Registration.Location+"\n"+T("Rozmiar podany przez producenta: ")+app.Size+"\n\n"+T(review.Reason)+"\n"+(plan?.Preview ?? T("Deinstalator bezpośredni niedostępny. Użyj ustawień Windows.")); };
        search.TextChanged += (_,_)=>Refresh();
        showProtected.Click += (_,_)=>Refresh();
        // The selected app and plan are copied to chosen and approved before any await, so a
        // selection change during the run cannot swap the target. The finally block clears the
        // report and table whether the launch succeeds or not, forcing a fresh read. A caught
        // exception is shown in the status and then rethrown to WorkFromShell.
        remove=Btn("Uruchom deinstalator", async()=>{ if(selected==null||plan==null) return; if(!Confirm(T("Program: ")+selected.Name+"\n"+T("Wersja: ")+selected.Version+"\n"+T("Wydawca: ")+selected.Publisher+"\n\n"+plan.Preview+"\n\n"+T("To zewnętrzny deinstalator programu. Może usunąć program, jego ustawienia lub dane i zażądać administratora. Nie ma cofnięcia w Historii. Zamknij grę i zapisz pracę. Uruchomić?"))) { status.Text=T("Anulowano — nie uruchomiono deinstalatora."); return; } var chosen=selected; var approved=plan; await Classic.WorkFromShell(async()=>{try{status.Text=T("Uruchomiono deinstalator. Zakończ jego kreator, a potem odczytaj listę ponownie. Audyt: ")+await Classic.LaunchUninstallFromShell(chosen,approved);}catch(Exception ex){status.Text=ex.Message;throw;}finally{report=null;table.ItemsSource=null;selected=null;plan=null;remove?.IsEnabled=false;}},"Zakończono próbę uruchomienia deinstalatora. Odczytaj listę po zakończeniu jego kreatora."); },true); remove.IsEnabled=false;
        var settingsButton = Btn("Aplikacje w ustawieniach Windows", () => Open("ms-settings:appsfeatures"));
        // The read is cancelled after two minutes. Search and the protected checkbox stay disabled
        // until the first successful read. Any exception except OutOfMemoryException is shown in
        // the status line instead of escaping the handler.
        Add(Card("Zainstalowane programy", "Programy z ich własnymi deinstalatorami. Nic nie jest zaznaczane ani usuwane automatycznie. Dziennik uruchomień: Data\\Uninstall.", Buttons(Btn("Odczytaj programy", async () => { status.Text = T("Odczytywanie rejestracji programów…"); report = null; table.ItemsSource = null; try { using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2)); report = await Classic.AppCatalogForShell.ReadAsync(cancel.Token); status.Text = report.CapturedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + T(report.Summary); search.IsEnabled = showProtected.IsEnabled = true; Refresh(); } catch (Exception ex) when (ex is not OutOfMemoryException) { status.Text = T("Nie odczytano katalogu: ") + ex.Message; } }), settingsButton), status, Muted("Szukaj", 12), search, showProtected, table, detail, Buttons(remove)));
    }

    void Leftovers()
    {
        // The detail text depends on the selection. The move button stays disabled until a preview
        // for the current folder reports CanQuarantine.
        LeftoverFolder? selected=null; var table=Table(("Folder", nameof(LeftoverFolder.Name), 30), ("Obszar", nameof(LeftoverFolder.Area), 12), ("Ocena", nameof(LeftoverFolder.Assessment), 26), ("Możliwe powiązanie", nameof(LeftoverFolder.Matches), 32)); LeftoverPreview? preview=null; Button? move=null; var recent=new CheckBox{Content=T("Zaawansowane: uwzględnij pliki zmienione w ostatnich 30 dniach"),Margin=new Thickness(0,8,0,0)}; var detail=Mono(T("Wybierz folder, następnie wykonaj podgląd jego plików.")); var status=Strong("Skan na żądanie. Żaden folder nie jest uznawany automatycznie za zbędny.");
        LeftoverReport? report = null;
        LeftoverScanner scanner = Classic.LeftoverScannerForShell;
        // The detail text uses the first case that applies: a protection note if one exists,
        // otherwise any name matches, otherwise a warning that no match proves nothing.
        table.SelectionChanged += (_,_)=>{selected=table.SelectedItem as LeftoverFolder; preview=null; move!.IsEnabled=false; detail.Text=selected==null?"":selected.Path+"\n"+(selected.Protection.Length>0?T(selected.Protection):selected.Matches.Length>0?T("Możliwe powiązanie: ")+selected.Matches+T(". Nie traktujemy go jako pozostałości."):T("Brak dopasowania nazwy nie dowodzi, że folder jest nieużywany. Może zawierać ustawienia, hasła lub zapisy gry."));};
        // The scan has a three-minute cancellation window, and the table stays empty if it fails.
        var read=Btn("Odczytaj foldery AppData", async()=>{status.Text=T("Odczytywanie folderów i katalogu programów…");table.ItemsSource=null;report=null;try{using var cancel=new CancellationTokenSource(TimeSpan.FromMinutes(3));report=await scanner.ReadAsync(cancel.Token);table.ItemsSource=report.Folders.ToList();status.Text=report.AtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")+" · "+T("Foldery: ")+report.Folders.Count+T(". Brak dopasowania nie potwierdza osierocenia.");}catch(Exception ex) when(ex is not OutOfMemoryException){status.Text=T("Odczyt nie powiódł się: ")+ex.Message;}});
        // Recent files are included only when the checkbox is ticked and the folder has no name
        // matches. If the selection changed while awaiting, the result is discarded. Bytes are
        // divided by 1048576, so 5242880 bytes shows as 5.0 MB. At most 40 file paths are listed.
        var previewButton=Btn("Podgląd plików folderu", async()=>{if(selected?.CanInspect!=true){detail.Text=T("Wybierz folder, który nie jest chroniony.");return;}var requested=selected;detail.Text=T("Odczytywanie metadanych folderu…");try{var result=await scanner.PreviewAsync(requested,recent.IsChecked==true&&requested.Matches.Length==0);if(selected!=requested) return;preview=result;move!.IsEnabled=result.CanQuarantine;detail.Text=result.Folder.Path+"\n"+T(result.Complete?"Pełny podgląd":"Podgląd niepełny — rozmiar to dolna granica")+$": {result.Files.Count} "+T("plików")+$" · {result.Bytes/1048576.0:F1} MB.\n"+T(result.Note)+"\n\n"+string.Join("\n",result.Files.Take(40).Select(f=>f.Path));}catch(Exception ex) when(ex is not OutOfMemoryException){detail.Text=T("Nie odczytano: ")+ex.Message;}});
        var batches=new ComboBox{MinWidth=420,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
        // The confirmed preview is what gets quarantined. Moved and Skipped counts come from the
        // returned batch's file states, and the history list is reloaded afterward so the new
        // batch appears.
        move=Btn("Przenieś do kwarantanny", async()=>{if(preview?.CanQuarantine!=true)return;var approved=preview;if(!Confirm(approved.Folder.Path+"\n\n"+T("Przenieść")+$" {approved.Files.Count} "+T("plików")+$" ({approved.Bytes/1048576.0:F1} MB) "+T("do kwarantanny?")+"\n"+(approved.IncludeRecent&&!approved.AllOld?T("TRYB ZAAWANSOWANY: podgląd obejmuje niedawno zmieniane pliki, które mogą być nadal używane.")+"\n":"")+T("Folder może zawierać ustawienia, hasła lub zapisy gry. Zamknij powiązane programy. Pliki można odtworzyć bez nadpisywania nowszych."))) return;await Classic.WorkFromShell(async()=>{var batch=await scanner.QuarantineAsync(approved);status.Text=T($"Kwarantanna: przeniesiono {batch.Files.Count(f=>f.State=="Moved")}; pominięto {batch.Files.Count(f=>f.State=="Skipped")}.");preview=null;move!.IsEnabled=false;await Load();},"Próba kwarantanny zakończona. Sprawdź wynik i pominięte pliki.");},true);
        move.IsEnabled=false;
        // The folder opens in the shell only when it may be inspected, still exists, and passes
        // CleanupService.Ordinary.
        Add(Card("Pozostałości AppData", "Foldery w AppData bez zainstalowanego programu. Domyślnie tylko pliki starsze niż 30 dni; chronione foldery są pomijane. Przed usunięciem trafiają do kwarantanny.", Buttons(read, Btn("Otwórz folder", () =>{if(selected?.CanInspect==true&&Directory.Exists(selected.Path)&&CleanupService.Ordinary(selected.Path))Open(selected.Path);})), status, table, recent, Buttons(previewButton, move),detail));
        // History is read on the thread pool, and the first batch is preselected. Only IO, access
        // and JSON errors are caught and shown; any other exception propagates to the caller.
        async Task Load(){try{var list=await Task.Run(scanner.History);batches.Items.Clear();foreach(var i in list)batches.Items.Add(i);if(batches.Items.Count>0)batches.SelectedIndex=0;}catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException){status.Text=ex.Message;}}
        // Restore calls Finish with false and purge with true. The purge prompt counts only files
        // in the Moved or Planned state and shows the first three original paths. Both actions
        // reload the history afterward.
        Add(Card("Kwarantanna AppData", "Odtwarzanie nie nadpisuje nowego pliku. Trwałe usunięcie paczki zwalnia miejsce i nie ma cofnięcia.", Buttons(Btn("Odczytaj kwarantannę", Load)), batches, Buttons(Btn("Odtwórz paczkę", async()=>{var batch=batches.SelectedItem as CleanupBatch;if(batch==null)return;await Classic.WorkFromShell(async()=>{await Task.Run(()=>scanner.Finish(batch,false));status.Text=T($"Odtworzono {batch.Files.Count(f=>f.State=="Restored")} plików.");await Load();},"Odtwarzanie zakończone. Nowe pliki nie są nadpisywane.");},true),Btn("Usuń trwale paczkę", async()=>{var batch=batches.SelectedItem as CleanupBatch;if(batch==null)return;var files=batch.Files.Where(f=>f.State is "Moved" or "Planned").ToArray();if(!Confirm(T("Trwale usunąć")+$" {files.Length} "+T("plików z paczki")+" "+batch.Id+"?\n\n"+string.Join("\n",files.Take(3).Select(f=>f.Original))+"\n\n"+T("Nie ma cofnięcia tej operacji.")))return;await Classic.WorkFromShell(async()=>{await Task.Run(()=>scanner.Finish(batch,true));status.Text=T($"Usunięto trwale {batch.Files.Count(f=>f.State=="Purged")} plików.");await Load();},"Próba trwałego usunięcia zakończona.");}))));
    }

    void Crashes()
    {
        // The report range is 7 or 30 days, defaulting to 7. Selecting an event or a dump replaces
        // the shared detail text; a dump shows only its path and a note, because dump contents are
        // not read.
        var days=Combo(new object[]{7,30},0,"Zakres raportu awarii"); days.MinWidth=120; var status=Strong("Odczyt na żądanie: zdarzenia Windows i metadane plików minidump."); var events=Table(("Kiedy", nameof(CrashEventRow.When), 18), ("Dziennik", nameof(CrashEventRow.Log), 12), ("ID", nameof(CrashEventRow.Id), 7), ("Dostawca", nameof(CrashEventRow.Provider), 25), ("Opis", nameof(CrashEventRow.Description), 45)); var dumps=Table(("Plik", nameof(MinidumpFile.Name), 40), ("Rozmiar", nameof(MinidumpFile.Bytes), 15), ("Modyfikacja", nameof(MinidumpFile.LastWriteUtc), 25)); var detail=Mono(""); CrashReport? report=null; events.SelectionChanged += (_,_)=>{if(events.SelectedItem is CrashEventRow r)detail.Text=$"{r.When} · {r.Log} · ID {r.Id} · {r.Provider}\n{T(r.Meaning)}\n\n{r.Description}";};dumps.SelectionChanged += (_,_)=>{if(dumps.SelectedItem is MinidumpFile d)detail.Text=d.Path+"\n"+T("Czas modyfikacji pliku nie potwierdza czasu awarii. Zawartości zrzutu nie odczytano.");};
        Button? export=null;
        // CSV fields are quoted as MainForm.QuoteCsv does and separated by semicolons; JSON
        // is chosen only when the saved extension is .json, in any case. Dump contents are never
        // written, only event rows and, for JSON, the whole report.
        export=Btn("Zapisz pełny raport", async()=>{if(report==null)return;var save=new Microsoft.Win32.SaveFileDialog{FileName="OptiControl-raport-awarii",DefaultExt=".csv",Filter="CSV (*.csv)|*.csv|JSON (*.json)|*.json"};if(save.ShowDialog(Window.GetWindow(this))==true){bool json=Path.GetExtension(save.FileName).Equals(".json",StringComparison.OrdinalIgnoreCase);string output=json?JsonSerializer.Serialize(report,new JsonSerializerOptions{WriteIndented=true}):"Time;Log;Id;Level;Provider;Task;Keywords;Meaning;Description"+Environment.NewLine+string.Join(Environment.NewLine,report.Events.Select(e=>string.Join(";",new[]{e.When,e.Log,e.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),e.Level,e.Provider,e.Task,e.Keywords,e.Meaning,e.Description}.Select(MainForm.QuoteCsv))));await File.WriteAllTextAsync(save.FileName,output,System.Text.Encoding.UTF8);status.Text=T("Zapisano pełny raport: ")+save.FileName+T(". Zawartości zrzutów nie dołączono.");}}); export.IsEnabled=false;
        // The boxed combo item is cast straight to int, which relies on the combo holding only the
        // integers 7 and 30. Export is re-enabled only after a successful read, so it never saves
        // a stale or partial report.
        var readButton = Btn("Odczytaj raporty awarii", async () => { status.Text = T("Odczytywanie dzienników i metadanych minidump…"); report = null; export!.IsEnabled=false; events.ItemsSource=null; dumps.ItemsSource=null; try { using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2)); report = await Classic.ReadCrashesFromShell((int)days.SelectedItem, cancel.Token); status.Text = report.CapturedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + T(report.Summary); events.ItemsSource = report.Events.ToList(); dumps.ItemsSource = report.Dumps.Files.ToList(); export.IsEnabled = true; } catch (Exception ex) when (ex is not OutOfMemoryException) { status.Text = T("Nie odczytano raportu: ") + ex.Message; } }, true);
        // The card text names the event IDs per log; the filtering itself happens inside
        // Classic.ReadCrashesFromShell.
        Add(Card("Awarie, restarty i pliki minidump", "Application: 1000/1001 · System: 41/1001. Sam wpis nie rozstrzyga przyczyny; brak wpisu nie wyklucza awarii. Zawartość zrzutów nie jest otwierana.", Muted("Ostatnie dni", 12), days, Buttons(readButton, export), status, Muted("Zdarzenia", 12), events, Muted("Pliki minidump", 12), dumps, detail));
    }
    /// <summary>
    /// UseShellExecute lets the shell resolve both folder paths and ms-settings: URIs. Start
    /// failures are reported through Status instead of throwing.
    /// </summary>
    void Open(string target){try{Process.Start(new ProcessStartInfo(target){UseShellExecute=true});}catch(Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException){Status(ex.Message);}}
}
