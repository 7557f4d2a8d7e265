/*
 * Builds a WPF page for Windows power settings: the Windows power mode for AC or DC, the active
 * power plan, the Ultimate plan, removal of duplicate plans, per-plan timeouts and global GPU
 * driver profiles. The constructor lays out the cards and reads the plans synchronously. It then
 * starts an asynchronous read of the power mode and exposes that task as Loading. Changes go
 * through Classic.ApplyFromShell, or through Changes.Apply inside Classic.WorkFromShell. After the
 * plan-level actions, Shell.Navigate("power") rebuilds the page from fresh system state.
 * ReadModeAsync and the mode buttons share the generation counter, so only the newest read updates
 * the UI.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
namespace OptiControl.Wpf;
public sealed class PowerView:GlassPage
{
    readonly ComboBox scope;
    readonly ComboBox plans;
    /// <summary>
    /// Bumped by every mode read. A read writes its result only if its snapshot still matches, so
    /// an AC read that finishes after a switch to DC cannot overwrite the newer text.
    /// </summary>
    int generation;
    readonly TextBlock modeState=new();
    /// <summary>
    /// The three mode buttons. They are disabled during each read and re-enabled only after a
    /// successful read that is still current.
    /// </summary>
    readonly List<Button> modeButtons=new();
    internal PowerView(ShellWindow shell,MainForm classic,ChangeManager changes):base(shell,classic,changes)
    {
        Header("Optymalizacja / GPU i Zasilanie","GPU i zasilanie","Tryb wydajności Windows, jeden plan zasilania oraz globalne profile NVIDIA / AMD.");
        Add(Buttons(Btn("Zasilanie w ustawieniach Windows",()=>OpenUri("ms-settings:powersleep"))));
        scope=Combo(new object[]{T("Zasilacz · AC"),T("Bateria · DC")},0,"Zakres trybu zasilania");
        modeState.Style=S("Muted");modeState.Margin=new Thickness(0,8,0,0);modeState.Text=T("Odczytuję wybrany tryb Windows…");
        // Every scope change starts a new read, which also bumps generation and supersedes any
        // read still running.
        scope.SelectionChanged+=async (_,_)=>await ReadModeAsync();
        Add(Card("Tryb zasilania Windows","Odpowiada wyborowi w Ustawienia → System → Zasilanie i bateria. Zasilacz i bateria mają niezależne ustawienia.",scope,modeState));
        var modeGrid=new UniformGrid3();
        // Guid.Empty is the middle option, the one whose description is the compromise text.
        foreach(Guid mode in new[]{PowerModeTarget.BestPerformance,Guid.Empty,PowerModeTarget.BestEfficiency})
        {
            string description=mode==PowerModeTarget.BestPerformance
                ?"Windows preferuje wydajność i szybszą reakcję pod obciążeniem. Możliwe wyższe zużycie prądu, temperatury, hałas i krótszy czas na baterii. Nie podkręca sprzętu ani nie gwarantuje wzrostu FPS."
                :mode==Guid.Empty?"Kompromis między wydajnością, temperaturą i zużyciem energii. Dobry do codziennej pracy."
                :"Windows preferuje oszczędzanie energii. Pod obciążeniem komputer może reagować wolniej, za to działać ciszej i dłużej na baterii.";
            // The lambda captures this iteration's mode and description. The third argument is
            // true only for the performance button.
            var button=Btn("Wybierz ten tryb",()=>ApplyModeAsync(mode,description),mode==PowerModeTarget.BestPerformance);
            // Stays disabled until the first ReadModeAsync succeeds, so no mode can be applied
            // before the current one is known.
            button.IsEnabled=false;
            modeButtons.Add(button);
            modeGrid.Add(Card(PowerModeTarget.Describe(mode),description,button));
        }
        Add(modeGrid.Panel);
        plans=new ComboBox{MinWidth=320,HorizontalAlignment=HorizontalAlignment.Left,ItemTemplate=TranslatedItemTemplate()};
        var active=Strong("");var items=new List<PowerPlan>();Guid activePlan=Guid.Empty;
        // Plans are added to the combo only after the active plan decodes. If Read throws, items
        // still holds the plans but the combo stays empty and activePlan stays Guid.Empty. If no
        // plan matches activePlan, SelectedItem is null and the label shows "—".
        try{items=PowerTarget.Plans();activePlan=Json.Decode<Guid>(new PowerTarget().Read());foreach(var plan in items)plans.Items.Add(plan);plans.SelectedItem=items.FirstOrDefault(p=>p.Id==activePlan);active.Text=T("Aktywny: ")+T(plans.SelectedItem?.ToString()??"—");}
        catch(Win32Exception exception){active.Text=T("Nie odczytano planów: ")+exception.Message;}
        // Does nothing without a selection. After applying, it navigates to the same page so the
        // active label and the other cards are rebuilt.
        Add(Card("Aktywny plan zasilania","Dostępne są wyłącznie plany obecne w systemie.",active,plans,Buttons(Btn("Zastosuj wybrany plan",async()=>{if(plans.SelectedItem is not PowerPlan selected)return;await Classic.ApplyFromShell(new PowerTarget(),Json.Encode(selected.Id));Shell.Navigate("power");},true))));
        var existingUltimate=PowerSchemeTarget.ExistingUltimate(items,activePlan);
        // An Ultimate plan that already exists but is inactive gets an enable card. If it is
        // already active, neither Ultimate card appears.
        if(existingUltimate is not null&&existingUltimate.Id!=activePlan)
            Add(HeroCard("\uE945","Plan Najwyższa wydajność","Ten plan jest już na komputerze. Aplikacja nie tworzy kolejnej kopii — włączy istniejący.",Btn("Włącz istniejący plan",async()=>{await Classic.ApplyFromShell(new PowerTarget(),Json.Encode(existingUltimate.Id));Shell.Navigate("power");},true)));
        if(existingUltimate is null)
            Add(HeroCard("\uE945","Plan Najwyższa wydajność","Ukryty plan Windows dla komputerów stacjonarnych: procesor i dyski nie przechodzą w stany oszczędzania. Większy pobór energii; na laptopie zwykle bez zysku. Plan zostanie dodany i włączony; cofniesz to w Historii zmian.",Btn("Dodaj i włącz",async()=>{await Classic.WorkFromShell(()=>Task.Run(()=>{Changes.Apply(new PowerSchemeTarget(PowerSchemeTarget.Ultimate.ToString()),Json.Encode(1),null,null,null,"power-ultimate");Changes.Apply(new PowerTarget(),Json.Encode(PowerSchemeTarget.Ultimate),null,null,null,"power-ultimate");}),"Dodano i włączono plan Najwyższa wydajność. Cofniesz to w Historii zmian.");Shell.Navigate("power");},true)));
        // Computed against the active plan read above. If that read failed, Guid.Empty is passed.
        var duplicates=PowerPlanDuplicates.Find(items,activePlan);
        if(duplicates.Count>0)
        {
            // Groups by trimmed name, ignoring case. For example "Gaming" and "gaming " give one
            // line, "• Gaming × 2", keyed by the first name seen.
            var groups=string.Join("\n",duplicates.GroupBy(p=>p.Name.Trim(),StringComparer.OrdinalIgnoreCase).Select(g=>"• "+g.Key+" × "+g.Count()));
            // Each duplicate is its own Changes.Apply with value 0 under the tag
            // "power-duplicates". Its target comes from For(plan.Id, store directory). The
            // confirmation shows the same grouped text as the card.
            Add(Card("Powielone plany zasilania",$"Znaleziono {duplicates.Count} kopii planów o tej samej nazwie (zwykle po programach do optymalizacji). Zostanie po jednym planie z każdej nazwy; aktywny i wbudowane plany Windows zostają. Każdy usunięty plan jest najpierw zapisywany do pliku, więc cofniesz to w Historii zmian.",Mono(groups),Buttons(Btn($"Usuń powielone plany ({duplicates.Count})",async()=>{if(!Confirm($"Zostaną usunięte kopie planów zasilania:\n\n{groups}\n\nPrzed usunięciem każdy plan jest eksportowany do folderu Data\\power-plans. Cofniesz to w Historii zmian."))return;await Classic.WorkFromShell(()=>Task.Run(()=>{foreach(var plan in duplicates)Changes.Apply(new PowerPlanCopyTarget(PowerPlanCopyTarget.For(plan.Id,Changes.Store.DirectoryPath)),Json.Encode(0),null,null,null,"power-duplicates");}),"Usunięto powielone plany zasilania. Cofniesz to w Historii zmian.");Shell.Navigate("power");},true))));
        }
        Section("Czasy wybranego planu");
        // The three timeout cards share one description and the default "(s)" labels.
        foreach(var (key,title) in new[]{("screen","Wyłączenie ekranu"),("sleep","Uśpienie"),("disk","Wyłączenie dysku")})
            Add(TimeoutCard(key,title,"Sekundy bezczynności: 0 = nigdy. AC = zasilacz, DC = bateria. Zmieniamy wyłącznie wybrany istniejący plan; poprzednie wartości są w Historii."));
        Add(TimeoutCard("usb-suspend","Wstrzymywanie selektywne USB","0 = Wyłączone (porty USB nie są usypiane), 1 = Włączone (domyślne oszczędzanie energii). Dotyczy tylko wybranego planu.","AC (0/1)","DC (0/1)"));
        Add(GpuProfilesCard());
        WpfText.Translate(this);
        // Exposes the first mode read so callers can await its completion.
        Loading=ReadModeAsync();
    }
    internal Task Loading{get;}
    async Task ReadModeAsync()
    {
        // The version and the AC/DC choice are captured before the await, so a later scope change
        // cannot alter this read's target.
        int version=++generation;bool dc=scope.SelectedIndex==1;scope.IsEnabled=false;foreach(var button in modeButtons)button.IsEnabled=false;
        try
        {
            // Runs the native read on the thread pool to keep the UI responsive.
            Guid mode=await Task.Run(()=>new NativePowerModeApi().Read(dc));
            if(version==generation){modeState.Text=T("Wybrany tryb Windows: ")+T(PowerModeTarget.Describe(mode));foreach(var button in modeButtons)button.IsEnabled=true;}
        }
        catch(Exception exception) when(exception is not OutOfMemoryException)
        {
            // A failed read leaves the mode buttons disabled. A stale failure is ignored, but the
            // finally block still re-enables scope either way.
            if(version==generation)
                modeState.Text=T("Nie odczytano trybu: ")+exception.Message+T(" Jeśli używasz planu niestandardowego, Windows może wymagać wybrania planu Zrównoważony.");
        }
        finally{scope.IsEnabled=true;}
    }
    async Task ApplyModeAsync(Guid mode,string description)
    {
        // The scope is taken before the confirmation dialog, and the dialog shows the same
        // selection.
        string chosenScope=scope.SelectedIndex==1?"dc":"ac";
        if(!Confirm($"{PowerModeTarget.Describe(mode)}\nZakres: {scope.SelectedItem}\n\n{description}\n\nPoprzedni tryb zostanie zapisany do cofnięcia w Historii."))
            return;
        await Classic.ApplyFromShell(new PowerModeTarget(chosenScope),Json.Encode(mode));
        // Re-reads afterwards so the label shows the mode Windows actually reports and the buttons
        // come back on.
        await ReadModeAsync();
    }
    Border TimeoutCard(string key,string title,string description,string acLabel="AC (s)",string dcLabel="DC (s)")
    {
        var ac=new TextBox{Width=120};var dc=new TextBox{Width=120};var state=Muted("Wybierz plan u góry, następnie odczytaj jego wartości.");
        // Shared by the Read and Save handlers. It is assigned before Read runs, so a failed read
        // still leaves it set to that plan.
        PowerTimeoutTarget? target=null;
        StackPanel multi=new() { Orientation=Orientation.Horizontal }; foreach((string label,TextBox box) in new[] { (acLabel,ac), (dcLabel,dc) }) { StackPanel labeled=new(); labeled.Margin=new Thickness(0,0,12,0); labeled.Children.Add(Muted(label,12)); labeled.Children.Add(box); multi.Children.Add(labeled); }
        // The target string is "{planId}:{key}", which ties the card's values to one plan.
        Button read=Btn("Odczytaj",()=>{try{if(plans.SelectedItem is not PowerPlan selected)return;target=new PowerTimeoutTarget($"{selected.Id}:{key}");var current=Json.Decode<TimeoutState>(target.Read());ac.Text=current.AcSeconds.ToString();dc.Text=current.DcSeconds.ToString();state.Text=T("Odczytany plan: ")+T(selected.Name);}catch(Exception exception) when(exception is not OutOfMemoryException){state.Text=exception.Message;}});
        // The id prefix check rejects saving after the plan selection has changed: read plan A,
        // pick B, and Save asks for a new read. uint.TryParse rejects negatives and fractions. For
        // usb-suspend, "2" fails as well.
        Button save=Btn("Zapisz",async()=>{if(target is null||plans.SelectedItem is not PowerPlan selected||!target.Target.StartsWith(selected.Id.ToString(),StringComparison.OrdinalIgnoreCase)){state.Text=T("Najpierw odczytaj wartości wybranego planu.");return;}if(!uint.TryParse(ac.Text,out uint acSeconds)||!uint.TryParse(dc.Text,out uint dcSeconds)||(key=="usb-suspend"&&(acSeconds>1||dcSeconds>1))) { state.Text=T("Wpisz liczby całkowite")+(key=="usb-suspend"?" (0 albo 1).":"."); return; } await Classic.ApplyFromShell(target,Json.Encode(new TimeoutState{AcSeconds=acSeconds,DcSeconds=dcSeconds}));},true);
        return Card(title,description,state,multi,Buttons(read,save));
    }
    Border GpuProfilesCard()
    {
        // Pairs each offered option with its checkbox. The list is rebuilt on every scan.
        var api=new WorkerGpuProfileApi();var options=new List<(GpuOption Option,CheckBox Box)>();
        var status=Muted("Sprawdź sterownik, aby zobaczyć obsługiwane opcje. Nic nie zmienia się podczas wykrywania.");
        // Sends only the checked options. result.Applied and result.AlreadyMatched report how many
        // were changed and how many already matched.
        var list=new StackPanel();var apply=Btn("Zastosuj wybrany profil globalny",async()=>{GpuOption[] choices=options.Where(o=>o.Box.IsChecked==true).Select(o=>o.Option).ToArray();if(choices.Length==0)return;if(!Confirm("Zakres: wszystkie aplikacje (globalny profil sterownika).\n\n"+string.Join("\n\n",choices.Select(o=>o.Title+"\n"+o.Description))+"\n\nBrak gwarancji wzrostu FPS. Każda faktyczna zmiana zostanie zapisana w Historii i sprawdzona odczytem. W razie błędu cofniemy wcześniejsze zmiany tej operacji."))return;await Classic.WorkFromShell(async()=>{var result=await Task.Run(()=>GpuProfileService.Apply(Changes,api,choices));status.Text=T($"Zmieniono i zweryfikowano: {result.Applied}. Już ustawione: {result.AlreadyMatched}. Cofanie jest dostępne w Historii.");},"Sprawdzono globalny profil GPU. Szczegóły i cofanie są w Historii.");},true);apply.IsEnabled=false;
        // Clears the previous options before adding new ones, pre-checking those marked Suggested.
        // Each checkbox click recomputes whether Apply is enabled, so it is on only while at least
        // one option is checked.
        var scan=Btn("Sprawdź dostępne opcje sterownika",async()=>{try{status.Text=T("Sprawdzam obsługę NVIDIA NVAPI i AMD ADLX…");GpuProbeResult result=await Task.Run(()=>api.Probe());list.Children.Clear();options.Clear();foreach(GpuOption option in result.Options){CheckBox box=new(){IsChecked=option.Suggested,Margin=new Thickness(0,4,0,4),ToolTip=option.Description,Content=new TextBlock{Text=option.Title,TextWrapping=TextWrapping.Wrap,Foreground=B("OptiText")}};box.Click+=(_,_)=>apply.IsEnabled=options.Any(static o=>o.Box.IsChecked==true);options.Add((option,box));list.Children.Add(box);}apply.IsEnabled=options.Any(static o=>o.Box.IsChecked==true);status.Text=T($"Obsługiwane opcje: {result.Options.Count}. ")+T(result.Options.Count==0?"Nie wykryto zgodnego sterownika lub funkcji. ":"Zaznacz zmiany do zastosowania. ")+string.Join("\n",result.Messages);}catch(Exception exception) when(exception is not OutOfMemoryException){status.Text=T("Nie sprawdzono GPU: ")+exception.Message;}});
        var history=Btn("Historia i cofanie",()=>Shell.Navigate("safety"));
        return Card("Globalny profil GPU · NVIDIA / AMD","Ustawia w sterowniku NVIDIA / AMD tryb maksymalnej wydajności. Nie zmienia zegarów ani napięć. Uruchom grę ponownie. Profil globalny obejmuje wszystkie aplikacje; osobne profile gier mogą go nadpisywać.",status,list,Buttons(scan,apply,history));
    }
    /// <summary>
    /// UseShellExecute hands the URI to the Windows shell, which is how the ms-settings: scheme
    /// opens. Only Win32Exception and InvalidOperationException are caught, and both are shown
    /// through Status.
    /// </summary>
    void OpenUri(string uri){try{Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});}catch(Exception exception) when(exception is Win32Exception or InvalidOperationException){Status(exception.Message);}}
}
