/*
 * Builds and runs the tweaks section: a background process list with publisher lookups,
 * game-session start and stop, toggle cards for catalogued system tweaks, a keyboard-response
 * card, and local or exported HKCU profiles. Writes go to the shared `changes` manager on the
 * thread pool through Task.Run, and refresh callbacks run after the await. Each card is added to
 * `rows`, and toggle cards also register a reader in `readTweakCards`. As cards report their
 * state, the compliance label is recomputed from `rows` and the active counter from
 * `observedSettings`. PopulateTweaks sets `countedSettings` and `observedSettings` before any card
 * is added, so the counter starts from the current section.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class TweaksSection
    {
    /// <summary>
    /// The rows are read and the display rows built inside the ReadPageAsync work delegate, and the
    /// result delegate stores them. Publishers are cached by path, ignoring case, for this refresh
    /// only, so three processes sharing one executable need a single Publisher call.
    /// </summary>
    async Task RefreshProcessPage()
    {
        await ReadPageAsync(grid,token=>
        {
            var rows=PriorityTarget.List();
            var publishers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            var display=rows.Select(p=>
            {
                // ToList forces the lazy Select inside the work delegate, so cancellation is
                // checked once per process row.
                token.ThrowIfCancellationRequested();
                var path=p.Path;
                if(!publishers.TryGetValue(path,out var publisher))
                {
                    publisher=StartupRegistrationTarget.Publisher("\""+path+"\"");
                    publishers[path]=publisher;
                }
                return new StartupProcessDisplayRow{Name=p.Name,Id=p.Id,MemoryMb=p.MemoryMb,Priority=p.Priority,Publisher=publisher,Identity=p.Identity,RawProcess=p};
            }).ToList();
            return(rows,display);
        },result=>
        {
            // The raw and display lists are replaced together before FilterDisplayRows reapplies
            // the current filter.
            processRows=result.rows;
            displayRows=result.display;
            FilterDisplayRows();
        });
    }
    async void StopCurrentSession()
    {
        await StopSession(false);
    }
    /// <summary>
    /// Any running session is stopped before the new one starts on the thread pool. If either step
    /// throws, the dialog reports it with the plan name, and a second stop is tried with its own
    /// error ignored.
    /// </summary>
    async Task ExecutePresetAsync(GameSession next,PowerPlan plan,bool useTimer)
    {
        try{await StopSession(false);await Task.Run(()=>next.Start(plan.Id,useTimer));}
        catch(Exception ex)
        {
            NativeDialog.Show(DialogOwner,"Plan "+plan.Name+" nie został aktywowany. "+ex.Message);
            try{await StopSession(false);}catch{}
        }
    }
    /// <summary>
    /// Enabled sets the target to the value from `desired`, which is evaluated on the worker
    /// thread. Disabled restores the target through the change manager.
    /// </summary>
    async Task QueueChange(bool enabled,IChangeTarget target,Func<string> desired)
    {
        await Task.Run(()=>{if(enabled)changes.SetDesired(target,desired);else changes.RestoreTarget(target);});
    }
    async Task ApplyOperationAsync(IChangeTarget target,Func<string> desired,Action? refresh=null)
    {
        // If the change throws, the exception reaches the caller and `refresh` is not invoked.
        await Task.Run(()=>changes.SetDesired(target,desired));
        refresh?.Invoke();
    }
    async Task RestoreOperationAsync(string kind,string targetId,Action? refresh=null)
    {
        await Task.Run(()=>changes.RestoreTarget(changes.ResolveTarget(kind,targetId)));
        refresh?.Invoke();
    }
    Label? compliance,activeCounter;
    /// <summary>
    /// Maps each counted setting id to true (on), false (off), or null (not read yet or
    /// unreadable).
    /// </summary>
    Dictionary<string,bool?> observedSettings=new(StringComparer.Ordinal);
    UserSetting[] countedSettings=[];
    /// <summary>
    /// Only rows with a recommendation are counted; AddTweakCard sets one only for Safe cards. With
    /// 4 of 5 matching, the label shows the warning sign in amber. When all match, including 0 of
    /// 0, it shows the check mark in green.
    /// </summary>
    void UpdateCompliance()
    {
        if(compliance==null||compliance.IsDisposed)return;
        var known=rows.Where(r=>r.RecommendedOn.HasValue).ToList();
        int matched=known.Count(r=>r.MatchesRecommendation==true);
        compliance.Text=(matched==known.Count?"✓ ":"⚠ ")+$"Zgodnie z zaleceniem: {matched} z {known.Count}";
        compliance.ForeColor=matched==known.Count?Color.FromArgb(4,120,87):Color.FromArgb(180,83,9);
    }
    void UpdateTweakCounter()
    {
        if(activeCounter==null||activeCounter.IsDisposed)return;
        // The denominator is the length of `countedSettings`. With 8 counted, 3 on and 2 unread,
        // the text reads "Aktywne: 3 z 8" plus the pending suffix for 2.
        int active=observedSettings.Values.Count(value=>value==true),unknown=observedSettings.Values.Count(value=>value==null);
        activeCounter.Text=$"Aktywne: {active} z {countedSettings.Length}"+(unknown>0?$" · oczekuje lub brak odczytu: {unknown}":"");
    }
    bool BelongsToSection(UserSetting s)
    {
        // "input" and "games" each take one category; any other section takes every setting
        // outside both.
        return tweakSection=="input"?s.Category=="Mysz i Klawiatura (HKCU)"
            :tweakSection=="games"?s.Category=="Gry i Fullscreen (HKCU)"
            :s.Category!="Gry i Fullscreen (HKCU)"&&s.Category!="Mysz i Klawiatura (HKCU)";
    }
    void AddTweakCard(string title,string riskLevel,string description,string technicalTooltip,Func<(bool,string)> read,Func<bool,Task> applyToggle,Action<bool?>? changed=null)
    {
        bool safe=riskLevel=="Safe";
        // Non-Safe cards get an extra caution paragraph appended after the description and the
        // technical text.
        technicalTooltip=$"{description}\r\n\r\n{technicalTooltip}"+(safe?"":"\r\n\r\nSprawdź przed zmianą — to ustawienie może mieć skutki uboczne.");
        var toggle=new FluentToggleSwitch{AccessibleName=title,AccessibleDescription=description};
        var vl=MonoLabel("",9.2f,false,Muted);vl.Visible=false;
        // A description longer than 170 characters is cut to its first 167 plus an ellipsis,
        // giving 168 characters.
        string detail=description.Length>170?description[..167]+"…":description;
        var card=new SettingRow(title,detail,toggle,technicalTooltip,techToolTip,UiFont(10f,FontStyle.Bold),UiFont(9.2f,FontStyle.Regular),UiFont(8.6f,FontStyle.Regular)){RecommendedOn=safe?true:null};card.Controls.Add(vl);
        // The hidden label is written by the state binding, and its text is mirrored into the
        // card's detail line.
        vl.TextChanged+=(_,__)=>card.Detail=vl.Text;
        rows.Add(card);(tweakCards?.Controls??flow.Controls).Add(card);
        var userChanged=changed;
        // The wrapper records the state on the card and recomputes compliance before the caller's
        // own callback runs.
        changed=value=>{card.CurrentOn=value;UpdateCompliance();userChanged?.Invoke(value);};
        var refresh=BindTweakState(card,toggle,vl,read,changed);readTweakCards.Add(refresh);
        // The read in `finally` runs even when applying throws, so the switch and titlebar always
        // show the state read back afterwards.
        toggle.UserToggled+=async(_,__)=>{bool on=toggle.Checked;try{await applyToggle(on);}finally{await refresh();RefreshTitlebarTelemetry();}};
    }
    void AddSystemTweakCard(SystemTweak s)
    {
        AddTweakCard(s.Title,s.Safe?"Safe":"Advanced",s.Description,s.Technical,
            s.Read,
            async value=>await ToggleSystemTweakAsync(s,value,false),value=>{if(observedSettings.ContainsKey(s.Id))observedSettings[s.Id]=value;UpdateTweakCounter();});
        UpdateTweakCounter();
    }
    void AddInfoCard(SystemTweak s)
    {
        // An info card has no toggle and no reader, so RefreshTweaksAsync skips it. Its
        // recommendation is never set, so compliance ignores it.
        SettingRow card=null!;card=new SettingRow(s.Title,s.Description,null,s.Technical,techToolTip,UiFont(10f,FontStyle.Bold),UiFont(9.2f,FontStyle.Regular),UiFont(8.6f,FontStyle.Regular));rows.Add(card);(tweakCards?.Controls??flow.Controls).Add(card);
    }
    void AddKeyboardResponseCard(KeyboardResponseTarget target)
    {
        var stored=MonoLabel("",9.5f,false,Muted);var live=MonoLabel("",9.5f,false,Muted);
        // The stored registry values and the live Windows state are read in separate try blocks,
        // so one failure still lets the other line show.
        Action load=()=>
        {
            try
            {
                var snapshot=Json.Decode<KeyboardResponseState>(target.Read());
                stored.Text="Zapis rejestru: "+string.Join(" · ",KeyboardResponseTarget.ValueNames.Select(name=>
                {
                    var value=snapshot.Values[name];
                    // A missing value prints "brak wpisu". The stored kind is cast to
                    // RegistryValueKind so its type name is printed.
                    string text=value.Exists?value.Data+" ("+(RegistryValueKind)value.Kind+")":"brak wpisu";
                    return name+"="+text;
                }));
            }catch(Exception ex){stored.Text="Nie odczytano rejestru: "+ex.Message;}
            try
            {
                var access=new NativeKeyboardApi().ReadAccess();
                live.Text=$"Aktywny stan Windows: FilterKeys {KeyboardAccessState.Describe(access.FilterFlags)} · start {access.DelayMs} ms · powtarzanie {access.RepeatMs} ms · akceptacja {access.WaitMs} ms. Odczyt aktywnego stanu nie oznacza testu input lagu.";
            }catch(Exception ex){live.Text="Nie odczytano aktywnego stanu Windows: "+ex.Message;}
        };
        foreach(var part in new[]{stored,live})hoverPart.Add(part);
        AddActionCard("Eksperymentalne złagodzenie opóźnienia keyboard-repeat",
            "Zapisuje FilterKeys na HKCU (AutoRepeatDelay=150, AutoRepeatRate=15, Flags=27, BounceTime=0). To funkcja dostępności WinAPI, a nie sterownikowy Rapid-Fire; brak dowodu poprawy input lagu. Wymaga nowej sesji. Zastępuje inne wpisy tego targetu po zgodzie i zachowuje wartości oraz brakujące wpisy do precyzyjnego cofnięcia.",
            "target=KeyboardResponse;HKCU Control Panel\\Accessibility\\Keyboard Response DACL trustee HKCU SID;REG_SZ value comparison without IncludeDefault;LocalMachineIndependent;dependency WinAPI-FilterKeys;change kind=keyboard-response-registry;estimatedInputLatencyMs=0-30",load,async()=>
        {
            // The second button (Cancel) is the default, and any result other than OK returns
            // without writing anything.
            if(NativeDialog.Show(DialogOwner,"Zapis pięciu wartości REG_SZ w HKCU\\Control Panel\\Accessibility\\Keyboard Response:\r\nAutoRepeatDelay=150\r\nAutoRepeatRate=15\r\nFlags=27\r\nBounceTime=0\r\nDelayBeforeAcceptance=0\r\n\r\nTo eksperymentalna konfiguracja FilterKeys — funkcji dostępności. Flags=27 włącza FilterKeys i wyłącza skrót prawego Shift. Nie jest to sterownikowy Rapid-Fire ani gwarancja mniejszego input lagu. Wymaga przelogowania; Windows może interpretować lub normalizować czasy.\r\n\r\nPoprzednie typy, wartości i brakujące wpisy zostaną zapisane do dokładnego cofnięcia w Historii. Zapisać profil?","Eksperymentalny profil Keyboard Response",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
            await Apply(target,Json.Encode(KeyboardResponseTarget.OptimizedState()),load);
        },load,"Przywróć zapisany stan rejestru",async()=>await RestorePendingTarget(target.Kind,target.Target,load));
    }
    void PopulateTweaks()
    {
        // Choosing a tab keeps the section and builds the page again for it.
        tweakSectionTabs.TabSelected+=index=>{tweakSection=tabKeys[index];ShowPage("tweaks");};
        // Only the catalogued HKCU settings of the section are counted; the timer switches and the
        // keyboard response card are left out of the active counter.
        countedSettings=[.. SystemTweaks.CountedSettings(tweakSection)];
        // Every counted setting starts as null until its card's first read reports a value.
        observedSettings=countedSettings.ToDictionary(s=>s.Id,_=>(bool?)null,StringComparer.Ordinal);
        var keyboardResponse=new KeyboardResponseTarget();
        foreach(var s in SystemTweaks.For(tweakSection,changes))
        {
            AddSystemTweakCard(s);
        }
        // The keyboard-response card appears only on the input tab.
        if(tweakSection=="input")AddKeyboardResponseCard(keyboardResponse);
        UpdateTweakCounter();
    }
    /// <summary>
    /// Runs every registered card reader at once. The task completes when all finish and faults if
    /// any reader throws.
    /// </summary>
    Task RefreshTweaksAsync()=>Task.WhenAll(readTweakCards.Select(load=>load()));
    Control UiPair(Control left,Control right)=>new TableLayoutPanel{ColumnCount=2,Height=82,Dock=DockStyle.Top}
    .Tap(t=>{t.RowStyles.Add(new RowStyle(SizeType.Percent,100));t.Controls.Add(left,0,0);t.Controls.Add(right,1,0);});
    void SetupOptiProfiles()
    {
        // Index 0 is selected unconditionally, so this expects at least one built-in preset; the
        // saved list is checked for items first.
        presetCombo.Items.AddRange([.. OptiProfileManager.BuiltInPresets.Keys]);presetCombo.SelectedIndex=0;
        savedCombo.Items.AddRange([.. saved.Keys]);if(savedCombo.Items.Count>0)savedCombo.SelectedIndex=0;
        async void review()
        {
            if(presetCombo.SelectedItem is not string name||!OptiProfileManager.BuiltInPresets.TryGetValue(name,out var doc))return;
            await Work(async()=>{
                // The profile is applied as one batch through the change manager, so every setting
                // gets its own History record.
                await Task.Run(()=>OptiProfileManager.ApplyProfile(changes,doc));
                RefreshSystemPage();
            },"Zakończono przegląd presetu HKCU.");
        }
        // `review` runs once here during setup and applies the preset currently selected, which is
        // the first one.
        review();
    }
    void ShowSafetyPage()
    {
        ShowPage("safety");
    }
    void LoadSavedProfiles()
    {
        savedCombo.Items.Clear();foreach(var name in saved.Keys)savedCombo.Items.Add(name);if(savedCombo.Items.Count>0)savedCombo.SelectedIndex=0;
    }
    void SaveNamedProfile()
    {
        try{
            // The length check uses the untrimmed text, but the key is trimmed: "  Gra  " passes
            // at 7 characters and is stored as "Gra". A profile with the same name is overwritten.
            if(string.IsNullOrWhiteSpace(nameInput.Text)||nameInput.Text.Length>40)throw new ArgumentException("Podaj nazwę profilu (1–40 znaków).");
            var doc=OptiProfileManager.CaptureCurrent(nameInput.Text.Trim(),null);
            // The whole dictionary is rewritten to the profiles file on every save, then the combo
            // is reloaded from it.
            saved[doc.Name]=doc;File.WriteAllText(profilesFile,Json.Encode(saved));LoadSavedProfiles();status.Text="Zapisano profil lokalny: "+doc.Name;
        }catch(Exception ex){NativeDialog.Show(DialogOwner,ex.Message);}
    }
    async void ApplySavedProfile()
    {
        if(savedCombo.SelectedItem is not string name||!saved.TryGetValue(name,out var doc))return;
        await Work(async()=>{
            // A saved profile goes through the same batch path as a built-in preset.
            await Task.Run(()=>OptiProfileManager.ApplyProfile(changes,doc));
            RefreshSystemPage();
        },"Zakończono przegląd zapisanego profilu HKCU.");
    }
    void DeleteSavedProfile()
    {
        if(savedCombo.SelectedItem is not string name)return;
        // The file is rewritten only when a profile with that name was actually removed.
        if(saved.Remove(name)){File.WriteAllText(profilesFile,Json.Encode(saved));LoadSavedProfiles();status.Text="Usunięto profil lokalny.";}
    }

    void SaveOptiProfileFile()
    {
        using var d=new SaveFileDialog{Filter="Profil OptiControl JSON|*.json",FileName="OptiControl-profil.json"};
        if(d.ShowDialog(DialogOwner)!=DialogResult.OK)return;
        // The export captures the current state under the raw name text and does not add it to the
        // local saved profiles.
        try{var doc=OptiProfileManager.CaptureCurrent(nameInput.Text,null);File.WriteAllText(d.FileName,Json.Encode(doc));status.Text="Wyeksportowano profil do pliku JSON.";}
        catch(Exception ex){NativeDialog.Show(DialogOwner,ex.Message);}
    }
    }
}
