/*
 * Builds the power, memory, about and settings pages of the main window, plus the grid helpers,
 * game-session start and stop, report export, relaunch as administrator, and the close and dispose
 * path. The pages share form fields with the background code: MemoryPage creates memoryGauge,
 * memorySummary and memoryChart, and RecordTelemetry later writes into them only while they are
 * not disposed. Session code shares session, sessionTimer and timerPoll with OnClosing, which
 * stops the timers, undoes temporary changes and restarts the timers if the user cancels.
 * OnClosing may also cancel the close, stop the FPS job and call Close again, so it can run more
 * than once for one close request.
 */
using System.Diagnostics;
using static OptiControl.Native;
namespace OptiControl;

public sealed partial class MainForm : Form
{
    private DataGridView Grid(int height)
    {
        var grid=new DataGridView { Height=height, ReadOnly=true, AllowUserToAddRows=false, AllowUserToDeleteRows=false, MultiSelect=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns=false, RowHeadersVisible=false, BackgroundColor=UiTheme.Canvas, BorderStyle=BorderStyle.None, CellBorderStyle=DataGridViewCellBorderStyle.None, ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None, ColumnHeadersHeight=32, ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing, EnableHeadersVisualStyles=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill };
        grid.DefaultCellStyle.BackColor=Surface;
        grid.DefaultCellStyle.ForeColor=TextColor;
        grid.DefaultCellStyle.Font=UiFont(9.5f);
        grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(24,68,92);
        grid.DefaultCellStyle.SelectionForeColor=Color.White;
        grid.ColumnHeadersDefaultCellStyle.BackColor=UiTheme.Canvas;
        grid.ColumnHeadersDefaultCellStyle.ForeColor=Muted;
        grid.ColumnHeadersDefaultCellStyle.Font=UiFont(8.25f,FontStyle.Bold);
        grid.GridColor=Color.FromArgb(26,34,50);
        grid.RowTemplate.Height=40;
        // The header row reports RowIndex -1, and the upper bound skips rows that are gone by the
        // time the event fires; either would otherwise index outside Rows.
        grid.CellMouseEnter+=(_,e)=>{ if(e.RowIndex>=0 && e.RowIndex<grid.Rows.Count) grid.Rows[e.RowIndex].DefaultCellStyle.BackColor=UiTheme.Raised; };
        // Leaving writes back Surface, the grid's base cell colour, so a row that was hovered ends
        // up looking like the rest.
        grid.CellMouseLeave+=(_,e)=>{ if(e.RowIndex>=0 && e.RowIndex<grid.Rows.Count) grid.Rows[e.RowIndex].DefaultCellStyle.BackColor=Surface; };
        return grid;
    }
    /// <summary>
    /// Columns bound to Id, MemoryMb, ProcessId or Bytes are right-aligned in a monospaced font so
    /// digits line up. Widths come from FillWeight because the grid fills its width: weights 3 and
    /// 1 give 75% and 25%.
    /// </summary>
    private void Column(DataGridView grid,string property,string title,int weight){var column=new DataGridViewTextBoxColumn{DataPropertyName=property,HeaderText=title.ToUpperInvariant(),FillWeight=weight};if(property is "Id" or "MemoryMb" or "ProcessId" or "Bytes"){column.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight;column.DefaultCellStyle.Font=MonoFont(9f);}grid.Columns.Add(column);}
    /// <summary>
    /// Fills a combo with the system plans and selects the active one, matched by the GUID that
    /// PowerTarget.Read returns as JSON.
    /// </summary>
    private ComboBox PlanPicker()
    {
        var combo=Combo();
        // A plan list Windows refuses leaves the picker empty and says why in the status line,
        // so the rest of the page still opens.
        try
        {
        var current=Json.Decode<Guid>(new PowerTarget().Read());
        foreach(var plan in PowerTarget.Plans()) combo.Items.Add(plan);
        // If no listed plan has the active GUID, nothing is selected and SelectedItem stays null,
        // which PowerPage prints as an empty name.
        if(combo.Items.Cast<PowerPlan>().FirstOrDefault(p=>p.Id==current) is {} selected) combo.SelectedItem=selected;
        }
        catch(Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or System.ComponentModel.Win32Exception) { status.Text=UiText.Translate("Nie odczytano planów zasilania: ")+error.Message; }
        return combo;
    }
    private void ProcessesPage() => StartupProcessManagerPage();
    /// <summary>
    /// The session is stored before the work runs. If it is not Active afterwards it is cleared;
    /// otherwise the timer starts. The status label is written only if it still exists and is not
    /// disposed, because the page can change while start runs on a worker thread.
    /// </summary>
    private async Task StartSession(GameSession next, Action start) { session=next; await Work(async()=>{ await Task.Run(start); if(sessionStatus is { } sessionState && !sessionState.IsDisposed) sessionState.Text="Aktywna sesja: "+next.Name; },"Sesja aktywna. Poprzedni stan zapisany."); if(!next.Active) session=null; else sessionTimer.Start(); }
    /// <summary>
    /// The timer stops first so no tick runs during Stop. The field is cleared only after
    /// session.Stop returns inside the work. The timer is restarted only if a session still reports
    /// Active and this stop was not automatic.
    /// </summary>
    private async Task StopSession(bool automatic=false) { if(session is null) return; sessionTimer.Stop(); await Work(async()=>{ await Task.Run(()=>session.Stop()); session=null; if(sessionStatus is { } sessionState && !sessionState.IsDisposed) sessionState.Text="Sesja zakończona. Poprzedni stan przywrócony.";},"Sesja zakończona."); if(session?.Active == true && !automatic) sessionTimer.Start(); }
    private void PowerPage()
    {
        var flow=Page("Zasilanie","Tryb wydajności Windows, klasyczne plany oraz globalne profile NVIDIA / AMD.");
        // The button closure captures this variable while it is still null; it is assigned near
        // the end of the method, so the scroll goes to the card that is finally added.
        Control? gpuCard=null;
        flow.Controls.Add(Row(Button("Przejdź do NVIDIA / AMD ↓",()=>ScrollTo(gpuCard)),Button("Zasilanie w ustawieniach Windows",()=>OpenWindows("power"))));
        PowerModeCards(flow);
        // The label text is fixed at build time from the picker's initial selection, which is the
        // active plan. Changing the combo does not update it; the page is rebuilt through Refresh
        // after a plan is applied.
        var plans=PlanPicker(); var current=MonoLabel("Aktywny: "+plans.SelectedItem,10,true);
        // After enabling the chosen plan, Refresh rebuilds the page so the label and the cards
        // below reflect the new active plan.
        flow.Controls.Add(Card("Wybierz aktywny plan zasilania","Dostępne są wyłącznie plany obecne w systemie.",current,plans,Button("Zastosuj wybrany plan",()=>this.RunStatusQuiet(async()=>{var selected=(PowerPlan)plans.SelectedItem!; await Work(()=>new PowerTarget().Enable(selected.Id),$"Plan „{selected.Name}” włączony."); this.RunQuiet(()=>Refresh(System.Threading.CancellationToken.None),$"Plan „{selected.Name}” włączony.");},"Plan"),primary:true)));
        // Plan reads may fail (Win32Exception, or no power API); the page then renders with an empty list and
        // Guid.Empty as active, so no duplicate or existing-plan card has a match.
        List<PowerPlan> allPlans=[]; var activePlan=Guid.Empty;
        try
        {
            // This read is separate from the one in PlanPicker, so a failure here only hides the
            // duplicate and existing-plan cards.
            allPlans=PowerTarget.Plans();
            activePlan=Json.Decode<Guid>(new PowerTarget().Read());
        }
        catch(Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or System.ComponentModel.Win32Exception) { }
        var existingUltimate=PowerSchemeTarget.ExistingUltimate(allPlans,activePlan);
        // Three outcomes: an Ultimate plan exists but is inactive, so this card enables it; none
        // exists, so the card at the end creates one; it exists and is active, so neither card
        // appears.
        if(existingUltimate is not null && existingUltimate.Id!=activePlan)
            flow.Controls.Add(Card("Plan Najwyższa wydajność","Ten plan jest już na komputerze. Aplikacja nie tworzy kolejnej kopii — włączy istniejący.",Button("Włącz istniejący plan Najwyższa wydajność",()=>this.RunStatusQuiet(async()=>{await Work(()=>new PowerTarget().Enable(existingUltimate.Id),$"Plan „{existingUltimate.Name}” włączony."); this.RunQuiet(()=>Refresh(System.Threading.CancellationToken.None),$"Plan „{existingUltimate.Name}” włączony.");},$"Plan „{existingUltimate.Name}”"),primary:true)));
        // Groups use the trimmed name, ignoring case. Duplicates named "Gaming", "gaming " and
        // "Turbo" give two lines, "• Gaming: 2 do usunięcia" and "• Turbo: 1 do usunięcia", with
        // the key taken from the first plan in each group.
        var duplicates=PowerPlanDuplicates.Find(allPlans,activePlan);
        if(duplicates.Count>0)
            flow.Controls.Add(Card("Powielone plany zasilania",$"Znaleziono {duplicates.Count} kopii planów o tej samej nazwie (zwykle po programach do optymalizacji). Zostanie po jednym planie z każdej nazwy; aktywny i wbudowane plany Windows zostają. Każdy usunięty plan jest najpierw zapisywany do pliku, więc cofniesz to w Historii zmian.",
                Label(string.Join(Environment.NewLine,duplicates.GroupBy(p=>p.Name.Trim(),StringComparer.OrdinalIgnoreCase).Select(g=>$"• {g.Key}: {g.Count()} do usunięcia")),false),
                Button($"Usuń powielone plany ({duplicates.Count})",()=>DeleteDuplicatePowerPlans(duplicates),primary:true)));
        if(existingUltimate is null)
            flow.Controls.Add(Card("Plan Najwyższa wydajność",
            "Ukryty plan Windows dla komputerów stacjonarnych: procesor i dyski nie przechodzą w stany oszczędzania. Większy pobór energii; na laptopie zwykle bez zysku. Plan zostanie dodany i włączony; cofniesz to w Historii zmian.",
            Button("Dodaj i włącz plan Najwyższa wydajność",()=>CreateUltimatePlan(),primary:true)));
        // The timeout cards receive the same picker, so they work with the plan list already
        // loaded above.
        PowerTimeoutCards(flow,plans);
        gpuCard=GpuProfilesCard();
        flow.Controls.Add(gpuCard);
        Finish(flow);
    }
    private void AboutPage()
    {
        var flow=Page("O aplikacji","Co robi OptiControl, jak działa i gdzie znajdziesz szczegóły.");
        var identity = new SettingRow("OptiControl", UiText.Translate("Wersja") + " 0.7.0 · " + UiText.Translate("działa lokalnie, bez konta i bez wysyłania danych"), null, null, null, UiFont(16, FontStyle.Bold, UiTheme.DisplayFamily), UiFont(9.4f), UiFont(8.6f));
        flow.Controls.Add(new SettingList{Controls={identity}});
        // Each tuple becomes one titled card whose rows pair a description with an optional
        // control.
        AppSettingsCards(flow,
            ("O aplikacji", [
                Row("Do czego służy","Sprawdza komputer pod kątem gier i poprawia ustawienia Windows, zasilania, karty graficznej i programów w tle. Każda zmiana ma podgląd przed zapisem i cofanie w Historii.",Button("Otwórz Kokpit",()=>ShowPage("gamer"),primary:true)),
                Row("Sesje gier (Premium)","Gdy grasz, podnosi priorytet gry i ogranicza programy w tle; po wyjściu z gry wszystko wraca.",Button("Optymalizacja Premium",()=>ShowPage("pro-opt"))),
                Row("Historia i cofanie","Każdą zmianę cofniesz, poza usuniętymi plikami z kwarantanny, usuniętymi aplikacjami Windows i naprawami systemu.",Button("Historia zmian",()=>ShowPage("history")))]),
            ("Wersja",[
                Row("Zainstalowana wersja","Pliki aplikacji i folder Data obok OptiControl.exe.",MonoLabel(AppVersion)),
                Row("Folder danych",changes.Store.DirectoryPath,Button("Otwórz folder",new HelpPageScope{form=this}.OpenDataFolder))]));
        AppSettingsCards(flow,
            ("Dokumentacja",[
                Row("Co robi każdy przycisk","Dokładne wpisy rejestru, funkcje Windows i komendy wykonywane przez każdą funkcję.",OpenDocument("Otwórz","docs\\JAK_DZIALAJA_FUNKCJE.md")),
                Row("Mapa technologii dla graczy","Co aplikacja ma, czego świadomie nie robi i dlaczego.",OpenDocument("Otwórz","docs\\TECHNOLOGIE_DLA_GRACZY.md")),
                Row("Instrukcja","Uruchamianie, dane, aktualizacja i funkcje.",OpenDocument("Otwórz","README.md")),
                Row("Skróty klawiszowe","Ctrl+K — wyszukiwanie · Ctrl+B — zwinięcie menu · Ctrl+1…6 — główne widoki.")]));
        Finish(flow);
    }
    private void ExportReport()
    {
        // The dialog is disposed by using, whether or not a file is chosen.
        using var dialog=new SaveFileDialog{Filter="Raport JSON|*.json",FileName="OptiControl-raport.json"};
        // A cancelled dialog returns before anything is written and leaves the status line as it
        // was.
        if(dialog.ShowDialog(DialogOwner)!=DialogResult.OK) return;
        // The report combines the app version, the UTC time, a fresh health snapshot and the full
        // change history. Any exception while building or writing it is shown in a dialog instead
        // of the status line.
        try{File.WriteAllText(dialog.FileName,Json.Encode(new{Version=AppVersion,GeneratedUtc=DateTime.UtcNow,Health=HealthSnapshot.Read(),History=changes.Store.Records}));status.Text="✔ Raport JSON zapisany lokalnie.";}catch(Exception ex){NativeDialog.Show(DialogOwner,ex.Message,"Eksport nieudany");}
    }
    private void Elevate()
    {
        // Relaunching during an active game session is refused, because closing this instance
        // would leave the session's changes in place.
        if(session?.Active == true) {NativeDialog.Show(DialogOwner,"Najpierw zakończ sesję gry."); return;}
        if(InstallSecurity.ProgramFolderUnsafe())
        {
            NativeDialog.Show(DialogOwner,
                "Tryb administratora jest dostępny tylko po instalacji OptiControl w chronionym folderze (Program Files).\n\nTen folder może zmienić każdy program uruchomiony na Twoim koncie, więc podmieniony plik DLL dostałby uprawnienia administratora.\n\nZainstaluj aplikację skryptem Install.ps1 (uruchom PowerShell jako administrator) i otwórz ją z menu Start.",
                "OptiControl",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return;
        }
        // The new process is started with the runas verb and given this instance's data folder, so
        // the elevated copy uses the same change store. This window closes only after
        // Process.Start returns. If the UAC prompt is declined, Windows raises a Win32Exception
        // and the window stays open with the reason.
        try{Process.Start(new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=true,Verb="runas",ArgumentList={"--data-dir",changes.Store.DirectoryPath}});Close();}
        catch(System.ComponentModel.Win32Exception ex){status.Text="Tryb administratora nie został uruchomiony: "+ex.Message;}
    }
    /// <summary>
    /// This is an async void handler, so every cancellation decision is made before the first
    /// await; the form reads args.Cancel as soon as the handler yields.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs args)
    {
        // When this returns true, the handler stops here and does no cleanup.
        if(HideInsteadOfClosing(args)) return;
        // While a job is running or a firmware restart is being dispatched, closing is refused
        // unless the close reason lets MustWaitBeforeClosing allow it.
        if(MustWaitBeforeClosing(busy,firmwareRestartDispatching,args.CloseReason))
        {
            args.Cancel=true;
            status.Text="Poczekaj na zakończenie bieżącej operacji.";
            return;
        }
        StopFpsOverlay();
        // A running or recovering FPS job blocks the close. The job is stopped asynchronously and
        // Close is called again, which re-enters this handler with the job no longer active.
        if(!fpsAllowCloseAfterFailure && fpsJob?.Snapshot() is { } fps && (fps.Active || fps.Recovery))
        {
            args.Cancel=true;
            // fpsClosing makes repeated close requests during the stop return at once instead of
            // starting a second StopAsync.
            if(fpsClosing) return;
            fpsClosing=true;RefreshFpsCaptureUi();status.Text="Zatrzymywanie własnego pomiaru FPS przed zamknięciem…";
            try
            {
                await fpsJob.StopAsync();
                fpsClosing=false;
                if(!IsDisposed) Close();
            }
            catch(Exception ex)
            {
                fpsClosing=false;status.Text="Nie zamknięto aplikacji: "+ex.Message;RefreshFpsCaptureUi();
                if(!SilentChecks && NativeDialog.Show(DialogOwner,"Nie potwierdzono zatrzymania własnej sesji FPS. Zapis odzyskiwania zostaje na dysku. Zamknąć mimo tego?\r\n\r\n"+ex.Message,"Pomiar FPS wymaga uwagi",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes)
                {
                    // This flag lets the next pass skip the FPS check, so the close the user
                    // confirmed can go through.
                    fpsAllowCloseAfterFailure=true;
                    Close();
                }
            }
            return;
        }
        // Both timers stop before temporary changes are undone, so no tick can reapply them during
        // the restore.
        sessionTimer.Stop(); timerPoll.Stop();
        try{wizardGameSessions?.Stop();if(session?.Active == true) session.Stop(); ReleaseTimerChange(); RestoreDesktopColor();}
        catch(Exception ex){args.Cancel=(SilentChecks ? DialogResult.Yes : NativeDialog.Show(DialogOwner,"Nie potwierdzono cofnięcia wszystkich zmian tymczasowych: "+ex.Message+"\r\nZmiana pozostaje w Historii. Zamknąć mimo tego?","Zmiany wymagają uwagi",MessageBoxButtons.YesNo,MessageBoxIcon.Warning))!=DialogResult.Yes;if(args.Cancel){sessionTimer.Start();timerPoll.Start();}}
        // The crosshair and trainer windows close, and desktop colour handling shuts down, only
        // when the close really goes ahead.
        if(!args.Cancel) { crosshair?.Close(); trainer?.Close(); DesktopColorTarget.Shutdown(); }
    }
    /// <summary>
    /// Owned resources are released before base.Dispose; the cached fonts are released after it,
    /// once the child controls that may still use them have been disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if(disposing)
        {
            fpsJob?.RequestStop();
            appUninstallService?.Dispose();
            gameDetector?.Dispose();
            // The cancellation source is cancelled and disposed only while the form is not yet
            // disposed, so a second Dispose call does not touch it again.
            if(!IsDisposed)
            {
                pageCancellation.Cancel();
                pageCancellation.Dispose();
            }
            sessionTimer.Dispose();
            timerPoll.Dispose();
            sidebarMotion.Dispose();
            techToolTip.Dispose();
            toast.Dispose();
            crosshair?.Dispose();
            trainer?.Dispose();
        }
        base.Dispose(disposing);
        if(disposing)
        {
            foreach(var font in uiFonts.Values) font.Dispose();
            uiFonts.Clear();
        }
    }
    /// <summary>
    /// Adds at most one sample per 1800 ms and keeps the newest 30, about one minute at the
    /// two-second pace stated on the memory page.
    /// </summary>
    private void RecordTelemetry()
    {
        if(currentLoad is null) return;
        // A stopped clock (never started or Reset) skips the wait, so the first call after
        // MemoryPage records at once.
        if(telemetryHistoryClock.IsRunning && telemetryHistoryClock.ElapsedMilliseconds < 1800) return;
        telemetryHistoryClock.Restart();
        telemetryHistory.Enqueue(currentLoad);
        while(telemetryHistory.Count>30) telemetryHistory.Dequeue();
        if(memoryChart is { IsDisposed:false }) { memoryChart.Samples=telemetryHistory.ToArray(); memoryChart.Invalidate(); }
        // Math.Max(1, total) avoids dividing by zero when no total is known; 6.4 GB used of 16 GB
        // gives a ratio of 0.4.
        if(memoryGauge is { IsDisposed:false }) { memoryGauge.Ratio=currentLoad.MemoryUsedGb/Math.Max(1,currentLoad.MemoryTotalGb); memoryGauge.Invalidate(); }
        // Available memory is total minus used: 16.0 − 6.4 prints as 9.6 GB.
        if(memorySummary is { IsDisposed:false }) memorySummary.Text=$"Zajęte {currentLoad.MemoryUsedGb:F1} GB · dostępne {currentLoad.MemoryTotalGb-currentLoad.MemoryUsedGb:F1} GB · razem {currentLoad.MemoryTotalGb:F1} GB";
    }
    private void MemoryPage()
    {
        var flow=Page("Pamięć RAM","Rzeczywiste wykorzystanie pamięci fizycznej i historia odczytów z ostatniej minuty.");
        var grid=new NativeCardGrid{FitCard=FitContents};
        // With no reading yet the gauge starts at 0. RecordTelemetry fills it on its next pass.
        memoryGauge=new NativeGauge{Caption="wykorzystanie RAM",Ratio=currentLoad is null ? 0 : currentLoad.MemoryUsedGb/Math.Max(1,currentLoad.MemoryTotalGb)};
        memorySummary=Label("Oczekiwanie na odczyt…");
        grid.Controls.Add(Card("Pamięć fizyczna","Dane z Windows. Wykorzystany RAM nie jest sam w sobie problemem.",memoryGauge,memorySummary));
        // The chart gets a copy of the history so far; later samples arrive through
        // RecordTelemetry.
        memoryChart=new MemoryHistoryChart{Samples=[.. telemetryHistory]};
        grid.Controls.Add(Card("Ostatnie 60 sekund","Cyjan: pamięć wykorzystana. Zielone tło: pamięć dostępna. Próbka co 2 sekundy; historia zaczyna się wraz z uruchomieniem aplikacji.",memoryChart));
        flow.Controls.Add(grid);
        var ramResult=Label("");
        flow.Controls.Add(Card("Zwolnij pamięć RAM",
            "Czyści listę Standby (pamięć podręczną plików, którą Windows i tak może odtworzyć), gdy wolnej pamięci jest mniej niż 1 GB. "
            + "Programy zachowują swoją pamięć, więc nic nie trafia do pliku stronicowania i gra nie przycina się po czyszczeniu. Gdy pamięci wystarcza, nic nie jest robione. "
            + "Wymaga trybu administratora.",
            Button("Zwolnij pamięć RAM",async()=>{RamRelease.Result? result=null; await Work(async()=>{result=await Task.Run(()=>RamRelease.Run());}, "Sprawdzono listy pamięci."); if(result is not null&&!ramResult.IsDisposed)ramResult.Text=UiText.Translate(RamRelease.Describe(result));},primary:true), ramResult));
        flow.Controls.Add(Card("Gdy brakuje pamięci","Zamknij aplikacje, które zużywają najwięcej RAM, a których nie potrzebujesz.",
            Row(Button("Przejdź do procesów",()=>ShowPage("startup"),primary:true),Button("Odczytaj sprzęt",()=>ShowPage("hardware")))));
        Finish(flow);
        // Resetting stops the throttle clock, so the next RecordTelemetry call fills the newly
        // created controls without waiting 1.8 seconds.
        telemetryHistoryClock.Reset(); RefreshTitlebarTelemetry();
    }
    private void SettingsPage()
    {
        var flow=Page("Ustawienia aplikacji","Wygląd i zachowanie OptiControl. Ustawienia dotyczą tylko tej aplikacji.");
        var language=new NativeComboBox{Width=UiTheme.Px(this,220),Font=UiFont(9.5f)};
        // Index 1 is English and index 0 is Polish; the handler attached below relies on this
        // order.
        language.Items.Add("Polski (Polish)");language.Items.Add("English (Angielski)");language.SelectedIndex=UiText.IsEnglish?1:0;
        // The choice is saved in the data folder and applies at once: the window translates itself
        // and the page is built again in the new language.
        language.SelectedIndexChanged+=new SettingsPageScope{form=this,langCombo=language}.OnLanguageChanged;
        var themeCombo=new NativeComboBox{Width=UiTheme.Px(this,260),Font=UiFont(9.5f),AccessibleName="Motyw"};
        foreach(var mode in AppTheme.Modes) themeCombo.Items.Add(UiText.Translate(mode.Caption));
        // FindIndex returns -1 when the saved id is not in the list; Math.Max turns that into the
        // first entry instead of an invalid index. The accent and glass combos below do the same.
        themeCombo.SelectedIndex=Math.Max(0,Array.FindIndex(AppTheme.Modes,m=>m.Id==AppTheme.Mode));
        var accentCombo=new NativeComboBox{Width=UiTheme.Px(this,260),Font=UiFont(9.5f),AccessibleName="Kolor akcentu"};
        foreach(var accent in AppTheme.Accents) accentCombo.Items.Add(UiText.Translate(accent.Caption));
        accentCombo.SelectedIndex=Math.Max(0,Array.FindIndex(AppTheme.Accents,a=>a.Id==AppTheme.AccentId));
        var glassCombo=new NativeComboBox{Width=UiTheme.Px(this,260),Font=UiFont(9.5f),AccessibleName="Szkło ramki okna"};
        foreach(var setting in AppTheme.Glasses) glassCombo.Items.Add(UiText.Translate(setting.Caption));
        glassCombo.SelectedIndex=Math.Max(0,Array.FindIndex(AppTheme.Glasses,g=>g.Id==AppTheme.Glass));
        // Each combo index is used directly into the matching Modes/Accents/Glasses array; the
        // three choices are written to theme.json before the restart (ThemeRestart replaces the
        // restart in the checks).
        var apply=Button("Zastosuj wygląd i uruchom ponownie",new SettingsPageScope{form=this,themeCombo=themeCombo,accentCombo=accentCombo,glassCombo=glassCombo}.SaveThemeAndRestart,primary:true);
        // The width is the measured caption plus 48 DPI-scaled pixels, so the translated caption
        // fits without clipping.
        apply.Name="theme-apply";apply.Width=TextRenderer.MeasureText(apply.Text,apply.Font).Width+UiTheme.Px(this,48);
        var guardian=new FluentToggleSwitch{Checked=SystemGuardian.IsEnabled(changes.Store.DirectoryPath),AccessibleName="Strażnik systemu"};
        // The second delegate re-reads the stored guardian state, so after a failed change the
        // switch shows what is really saved.
        guardian.UserToggled+=(_,_)=>this.RunRestoreQuiet(async()=>{await Task.Run(()=>SystemGuardian.SetEnabled(changes.Store.DirectoryPath,guardian.Checked));status.Text=(guardian.Checked?"✔ Strażnik został włączony. ":"Strażnik został wyłączony. ")+"Zmiana: Ustawienia aplikacji → Obsługa";},()=>guardian.Checked=SystemGuardian.IsEnabled(changes.Store.DirectoryPath));
        var simple=new FluentToggleSwitch{Checked=SimpleView,AccessibleName="Widok uproszczony"};
        // Task.Yield makes the delegate asynchronous before switching the view; the second
        // argument is the message shown if the change fails.
        simple.UserToggled+=(_,_)=>this.RunQuiet(async()=>{await Task.Yield();SetSimpleView(simple.Checked,true);status.Text=(simple.Checked?"✔ Widok uproszczony włączony. ":"Widok pełny włączony. ")+"Zmiana: Ustawienia aplikacji → Obsługa";},"Uproszczony widok zależy od aplikacji, z której uruchomiono program");
        // The status text depends on MotionOn, not on the switch alone, because animations can
        // stay off through Windows settings even when the app setting is on.
        var motion=new FluentToggleSwitch{Checked=UiTheme.UserAnimations,AccessibleName="Krótkie animacje interfejsu"};motion.UserToggled+=(_,_)=>this.RunQuiet(async()=>{await Task.Run(()=>UiTheme.UserAnimations=motion.Checked);SaveAppearance();status.Text=MotionOn() ? "✔ Krótkie animacje włączone. Zmiana: Ustawienia aplikacji → Obsługa" : "Krótkie animacje wyłączone w ustawieniach aplikacji lub przez Windows.";},"Animacje są zależne od aplikacji i ustawień Windows");
        AppSettingsCards(flow,
            ("Język",[Row("Język","Polski albo angielski. Zmiana działa od razu i jest zapisywana w folderze Data.",language)]),
            ("Wygląd",[
                Row("Motyw","Jasny, ciemny liquid glass albo taki jak w Windows.",themeCombo),
                Row("Kolor akcentu","Kolor przycisków, zaznaczeń i wskaźników.",accentCombo),
                Row("Szkło ramki okna","Efekt Windows 11 na pasku tytułu okna: Mica, Akryl albo bez szkła.",glassCombo),
                Row("Zastosuj wygląd","Aplikacja uruchomi się ponownie — ustawienia i historia zostają.",apply),
                Row("Krótkie animacje",MotionOn() ? "Animacje menu i przełączników." : "Animacje są ograniczone przez ustawienia aplikacji lub Windows.",motion)]),
            ("Obsługa",[
                Row("Strażnik systemu","Gdy zmiana zostanie przerwana przez zawieszenie, restart albo awarię, przy następnym starcie aplikacja przywróci stan sprzed niej.",guardian),
                Row("Widok uproszczony","W menu tylko najważniejsze funkcje. Resztę pokaże „Wszystkie funkcje” albo Ctrl+K.",simple),
                Row("Skróty klawiszowe","Ctrl+K — wyszukiwanie · Ctrl+B — zwinięcie menu · Ctrl+1…6 — główne widoki.")]),
            ("Dane",[Row("Dane lokalne","Dziennik zmian, profile i pomiary są w folderze Data. Zachowaj go przy aktualizacji aplikacji.",
                Row(Button("Historia zmian",()=>ShowPage("history")),Button("O aplikacji",()=>ShowPage("about"))))]));
        // Finish completes the page after all cards are added.
        Finish(flow);
    }
}
