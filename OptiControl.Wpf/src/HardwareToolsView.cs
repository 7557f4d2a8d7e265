/*
 * Builds a page of five cards for monitor refresh rate, restarting into UEFI setup, CPU access to
 * GPU memory, security state, and full hardware and NVIDIA reads. Every read starts from a button,
 * and nothing is chosen or changed automatically. Reads that can block run on background tasks or
 * through the classic form's shell helpers. The refresh change goes through ChangeManager as a
 * trial that is kept only after confirmation and is otherwise restored. The last firmware and GPU
 * memory reads and the security, spec and NVIDIA texts are kept in fields, and the CSV export
 * combines them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OptiControl;
using Win = System.Windows;

namespace OptiControl.Wpf;

/// <summary>Narzędzia BIOS/ekranu przeniesione z klasycznego szkieletu: Hz, UEFI,
/// ReBAR i zabezpieczenia.</summary>
public sealed class HardwareToolsView : GlassPage
{
    /// <summary>
    /// Adds the cards in a fixed top-to-bottom order, then the back button. The page is translated
    /// only after all of them have been added.
    /// </summary>
    internal HardwareToolsView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Optymalizacja / BIOS i ekran / Narzędzia", "Narzędzia BIOS i ekranu", "Odświeżanie monitora, restart do UEFI, ReBAR, zabezpieczenia i pełna specyfikacja.");
        DisplayCard();
        BootCard();
        GpuMemoryCard();
        SecurityCard();
        ReadsCard();
        Add(Buttons(Btn("← Wróć do BIOS i sprzęt", () => Shell.Navigate("hardware"), false)));
        WpfText.Translate(this);
    }

    /// <summary>
    /// Holds the last successful firmware read. It is null until a read succeeds and is cleared
    /// when each new read starts. The restart button and the CSV export both read it.
    /// </summary>
    private FirmwareSnapshot? firmware;
    /// <summary>
    /// Holds the last successful GPU memory report. It is cleared when each check starts and is
    /// exported as part of the CSV platform row.
    /// </summary>
    private GpuMemoryReport? gpuMemory;

    /// <summary>
    /// All state for this card lives in locals that the nested functions and button lambdas
    /// capture, so each instance of the card keeps its own snapshot and generation.
    /// </summary>
    private void DisplayCard()
    {
        NativeDisplayModeApi api = new();
        ComboBox screens = new() { MinWidth = 380, HorizontalAlignment = HorizontalAlignment.Left };
        ComboBox rates = new() { MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
        TextBlock current = Mono(T("Odczyt ekranów uruchamiasz przyciskiem. Żadne Hz nie zostaną wybrane automatycznie."));
        DisplaySnapshot? snapshot = null;
        // Each RebuildRates call takes a new number, and results from an older call are dropped.
        // For example, selecting screen A (1) and then B (2) before A finishes makes A resume with
        // 1 != 2, so it returns without touching the UI.
        int generation = 0;
        // Declared before it exists because RebuildRates refers to it. The button is assigned
        // below, before any event or refresh can run RebuildRates.
        Button apply = null!;
        // Built once and reused. It reads the captured snapshot variable when invoked, so it
        // always compares against the latest snapshot, not the one present when it was created.
        Func<DisplayTiming, bool>? sameDisplayMode = null;
        async Task RebuildRates()
        {
            int version = ++generation;
            // Clearing the snapshot before the items means any SelectionChanged raised by Clear
            // sees no snapshot and keeps apply disabled.
            snapshot = null;
            rates.Items.Clear();
            // Nieodczytany/niejednoznaczny profil nigdy nie może być zastosowany. Każdy wybór liczymy ponownie.
            apply.IsEnabled = false;
            if (screens.SelectedItem is not DisplayEntry entry) return;
            try
            {
                (DisplaySnapshot read, IReadOnlyList<DisplayTiming> modes) = await Task.Run(() => (api.Read(entry.Identity), api.Modes(entry.Identity)));
                if (version != generation) return;
                snapshot = read;
                current.Text = T("Ekran: ") + entry.Monitor + "\nGPU: " + entry.Adapter + "\n" + T("Aktywny: ") + read.Current + "\n" + T("Zapisany w Windows: ") + read.Stored;
                sameDisplayMode ??= m => m.Width == snapshot!.Current.Width && m.Height == snapshot.Current.Height
                    && m.Bits == snapshot.Current.Bits && m.Orientation == snapshot.Current.Orientation
                    && m.Flags == snapshot.Current.Flags;
                // Keeps only modes with the active width, height, bits, orientation and flags,
                // then lists their distinct rates in ascending order. For example, matching modes
                // at 60, 144, 60 and 120 Hz give 60, 120, 144.
                foreach (uint hertz in modes.Where(sameDisplayMode).Select(static m => m.Hertz).Distinct().Order()) rates.Items.Add(hertz);
                // Gdy Windows klonuje/rozciąga albo ma kilka aktywnych konfiguracji fizycznie tego samego trybu,
                // pojedyncze ChangeDisplaySettingsEx mogłoby przestroić inny monitor. Wtedy API odczytuje, ale nie ustawia.
                bool safeApply = entry.ActiveMonitors == 1 && read.Current.SameGeometry(read.Stored);
                if (!safeApply) current.Text += "\n" + T("Zmianę tej konfiguracji wykonaj w Ustawieniach Windows (klonowanie, brak identyfikacji lub różna geometria trybów).");
                // Disabling the list also blocks apply, because the rates handler requires
                // rates.IsEnabled.
                rates.IsEnabled = safeApply;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A failure from a stale generation is ignored so it cannot overwrite the newer
                // screen's text.
                if (version != generation) return;
                snapshot = null;
                current.Text = e.Message;
            }
        }
        // Lists outputs in the background, selects the first, then rebuilds rates explicitly. The
        // selection event also starts a rebuild, but the generation counter discards whichever
        // finishes stale. If listing throws, the old items stay and the still-selected screen is
        // re-read.
        async Task LoadRefreshRates()
        {
            // Disabled while listing so the user cannot change the selection while the items are
            // being replaced.
            screens.IsEnabled = false;
            try
            {
                IReadOnlyList<DisplayEntry> entries = await Task.Run(() => api.List());
                screens.Items.Clear();
                foreach (DisplayEntry entry in entries) screens.Items.Add(entry);
                if (entries.Count > 0) screens.SelectedIndex = 0;
                else current.Text = T("Nie wykryto aktywnych wyjść ekranowych w tej sesji.");
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                current.Text = T("Nie odczytano ekranów: ") + e.Message;
            }
            finally { screens.IsEnabled = true; }
            await RebuildRates();
        }
        screens.SelectionChanged += async (_, _) => await RebuildRates();
        // Apply needs an enabled list, a loaded snapshot and a rate that differs from both the
        // active and the stored rate. With active 144 and stored 144, choosing 120 enables it.
        // With active 120 and stored 144, choosing 144 does not.
        rates.SelectionChanged += (_, _) => apply.IsEnabled = rates.IsEnabled
            && rates.SelectedItem is uint hertz
            && snapshot != null
            && hertz != snapshot.Current.Hertz
            && hertz != snapshot.Stored.Hertz;
        Button refresh = Btn("Odczytaj ekrany i dostępne Hz", () => LoadRefreshRates(), false);
        apply = Btn("Zastosuj wybrane Hz", async () =>
        {
            // Re-checked at click time because the selection or snapshot may have changed since
            // the button was enabled.
            if (screens.SelectedItem is not DisplayEntry entry || snapshot == null || rates.SelectedItem is not uint hertz) return;
            // The expected state is captured before the await. Desired comes from
            // DisplayModeTarget.WithRefresh applied to that snapshot and the chosen rate.
            DisplaySnapshot expected = snapshot, desired = DisplayModeTarget.WithRefresh(expected, hertz);
            string warning = T("Obecnie: ") + expected.Current + "\n" + T("Wybrane: ") + hertz + " Hz\n\n"
                + T("Obraz może na chwilę zgasnąć. W ciągu 15 sekund potwierdź czytelny obraz. Bez potwierdzenia aplikacja przywróci wcześniejszy tryb. Nie uruchamiaj tego podczas gry.");
            if (!Confirm($"{entry}\n{warning}")) return;
            // The trial pairs the desired active mode with the previously stored mode. The full
            // desired state is passed only to CommitStage after confirmation.
            var target = new DisplayModeTarget(Json.Encode(entry.Identity)); DisplaySnapshot trial = new(desired.Current, expected.Stored);
            bool keep = false;
            await Classic.WorkFromShell(async () =>
            {
                // Apply runs off the UI thread and receives the snapshot read earlier as the
                // expected prior state.
                ChangeRecord record = await Task.Run(() => Changes.Apply(target, Json.Encode(trial), expectedBefore: Json.Encode(expected)));
                // Whenever keep is not set (confirmation declined, or CommitStage throwing),
                // finally restores the trial record.
                try
                {
                    if (!Classic.ConfirmDisplayModeFromShell()) return;
                    await Task.Run(() => Changes.CommitStage(record, Json.Encode(desired)));
                    keep = true;
                }
                finally { if (!keep) await Task.Run(() => Changes.Restore(record)); }
            }, "Zakończono próbę odświeżania. Odczytaj ekrany, aby zobaczyć bieżący stan.");
            // Keep is read after WorkFromShell returns, so the message reflects whether the commit
            // completed.
            current.Text = T(keep ? "Zachowano wybrane Hz. Cofanie wcześniejszego trybu jest w Historii." : "Cofnięto próbę — odczytaj ekrany ponownie.");
        }, true);
        // Starts disabled. Only the rates handler enables it.
        apply.IsEnabled = false;
        // Looks up the recorded change by the "display-mode" kind and the encoded screen identity.
        // A lookup failure is shown as status, and screens are re-read either way.
        Button revert = Btn("Cofnij Hz wybranego ekranu", async () =>
        {
            if (screens.SelectedItem is not DisplayEntry entry) return;
            try { await Classic.RestoreFromShell(Changes.ResolveTarget("display-mode", Json.Encode(entry.Identity))); }
            catch (InvalidOperationException e) { Status(e.Message); }
            await LoadRefreshRates();
        }, false);
        Add(Card("Ekrany i odświeżanie", "Zmienia częstotliwość odświeżania monitora (Hz to częstotliwość ekranu, nie FPS). Bez potwierdzenia w 15 sekund zmiana cofa się sama. VRR, G-SYNC i FreeSync ustawisz w panelu sterownika.",
            Buttons(refresh), Muted("Ekran", 12), screens, current, Muted("Dostępne Hz — wybierz świadomie", 12), rates, Buttons(apply, revert,
            Btn("Zaawansowane ustawienia ekranu", () => Open("ms-settings:display-advanced"), false))));
    }

    /// <summary>
    /// Set when the boot card is built and exposed internally to other code.
    /// </summary>
    internal FrameworkElement BootCardElement { get; private set; } = null!;

    private void BootCard()
    {
        TextBlock status = Strong("Tryb rozruchu i obsługa wejścia do ustawień — odczyt na żądanie.");
        TextBlock detail = Mono("");
        // Declared first so its own click lambda can disable it.
        Button restart = null!;
        restart = Btn("Uruchom ponownie do UEFI", async () =>
        {
            // Copied to a local so the same snapshot is used across both dialogs and the restart
            // call, even if a new read replaces the field meanwhile.
            FirmwareSnapshot? current = firmware;
            // Repeats the enabling conditions, so a stale enabled state cannot send a request.
            if (current == null || !current.Evidence.CanEnterSetup || !Classic.FirmwareAdminForShell) return;
            if (!Confirm("Komputer zostanie ponownie uruchomiony do ustawień UEFI. Zapisz pracę i zamknij grę. OptiControl nie wybierze ani nie zmieni za Ciebie ustawień firmware.\n\nKontynuować?"))
            {
                status.Text = T("Anulowano — nie wysłano żądania restartu."); return;
            }
            if (!Confirm("Uruchomić komputer ponownie TERAZ?\n\nPolecenie: shutdown.exe /r /fw /t 0\nNie wymuszamy zamknięcia programów. Windows lub aplikacja mogą zatrzymać restart."))
            {
                status.Text = T("Anulowano — nie wysłano żądania restartu."); return;
            }
            // Disabled before the request is sent and never re-enabled here. Only a new read can
            // re-enable it, and that also checks FirmwareRestartAttempted.
            restart.IsEnabled = false;
            status.Text = T(await Classic.RestartToUefiFromShell(current));
        }, true);
        restart.IsEnabled = false;
        Button read = Btn("Odczytaj tryb i obsługę UEFI", async () =>
        {
            status.Text = T("Odczytywanie firmware…");
            // Clearing the snapshot and disabling restart first means a failed or timed-out read
            // leaves nothing stale to act on.
            firmware = null;
            restart.IsEnabled = false;
            try
            {
                // The read is cancelled after 60 seconds.
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                FirmwareSnapshot snapshot = await Classic.ReadFirmwareFromShell(cancel.Token);
                firmware = snapshot;
                status.Text = snapshot.AtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + T(snapshot.Evidence.ModeText)
                    + " · " + T(snapshot.Evidence.SupportText);
                detail.Text = T("Tryb rozruchu nie określa stanu Secure Boot — ten odczytasz niżej.") + "\n"
                    + (snapshot.Evidence.OsIndicationsSupported is ulong support ? "OsIndicationsSupported: 0x" + support.ToString("X16") + "\n" : "")
                    + snapshot.Evidence.ModeError + "\n" + snapshot.Evidence.SupportError
                    + (Classic.FirmwareAdminForShell ? "" : "\n" + T("Bezpośredni restart do UEFI wymaga uruchomienia OptiControl jako administrator."))
                    + (Classic.FirmwareRestartAttempted ? "\n" + T("Żądanie restartu już wysłano. Nie ponawiamy go automatycznie.") : "");
                restart.IsEnabled = snapshot.Evidence.CanEnterSetup && Classic.FirmwareAdminForShell && !Classic.FirmwareRestartAttempted;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                status.Text = T("Nie odczytano firmware: ") + e.Message;
            }
        }, false);
        Border boot = Card("Tryb rozruchu i wejście do UEFI",
            "Sprawdza tryb BIOS/UEFI i pozwala uruchomić komputer ponownie od razu do ustawień UEFI (administrator, podwójne potwierdzenie).",
            Buttons(read), status, detail, Buttons(restart, Btn("Odzyskiwanie Windows", () => Open("ms-settings:recovery"), false)));
        BootCardElement = boot;
        Add(boot);
    }

    private void GpuMemoryCard()
    {
        TextBlock status = Strong("Odczyt DirectX na żądanie, osobno dla każdego adaptera.");
        StackPanel list = new();
        Add(Card("ReBAR i dostęp CPU do pamięci GPU",
            "Sprawdza, czy procesor ma bezpośredni dostęp do pamięci karty graficznej. ReBAR włączysz w BIOS/UEFI (Above 4G Decoding + Re-Size BAR).",
            Buttons(Btn("Sprawdź dostęp do VRAM", async () =>
            {
                status.Text = T("Sprawdzanie adapterów DirectX…");
                list.Children.Clear();
                // Cleared first so a failed check exports no earlier report.
                gpuMemory = null;
                try
                {
                    using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    GpuMemoryReport report = await Classic.ReadGpuMemoryFromShell(cancel.Token);
                    gpuMemory = report;
                    // A non-empty Error is appended as a partial-read note, while the adapters
                    // that were read are still listed.
                    status.Text = report.AtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + T("adaptery: ") + report.Adapters.Count + (report.Error.Length > 0 ? " · " + T("odczyt niepełny: ") + report.Error : "");
                    foreach (GpuMemoryEvidence adapter in report.Adapters)
                        list.Children.Add(Row(adapter.Name, T(adapter.Architecture) + " · " + adapter.Memory + " · GPU Upload Heaps: " + T(adapter.UploadText) + "\n" + T(adapter.Explanation),
                            Pill(adapter.RebarText, adapter.CpuVisibleVram ? null : B("OptiMuted"))));
                    // With no adapters, an explicit line says the ReBAR state was not determined
                    // instead of leaving the list blank.
                    if (report.Adapters.Count == 0) list.Children.Add(Muted("Brak odczytanych adapterów. Nie określono stanu ReBAR.", 0));
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    status.Text = T("Nie odczytano GPU: ") + e.Message;
                }
            }, true)), status, list));
    }

    private void SecurityCard()
    {
        TextBlock status = Strong("Odczyt na żądanie. Szczegóły ochrony znajdziesz też w Zabezpieczeniach Windows → Zabezpieczenia urządzenia.");
        StackPanel list = new();
        Add(Card("Stan zabezpieczeń systemu",
            "VBS, integralność pamięci (HVCI) i Secure Boot. Tylko odczyt.",
            Buttons(Btn("Sprawdź VBS, HVCI i Secure Boot", async () =>
            {
                status.Text = T("Odczytywanie stanu zabezpieczeń…");
                list.Children.Clear();
                DiagnosticScanResult report;
                try
                {
                    using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                    report = await Classic.ReadSecurityFromShell(cancel.Token);
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // A failed or timed-out read becomes an "unavailable" report, so the same
                    // rendering path below runs in both cases.
                    report = SystemSecurityDiagnostics.UnavailableReport(e);
                }
                foreach (DiagnosticCheck check in report.Checks)
                {
                    // Attention is amber, Unavailable is muted, and any other state uses the
                    // accent brush.
                    Brush state = check.State == DiagnosticState.Attention ? new SolidColorBrush(Color.FromRgb(217, 119, 6))
                        : check.State == DiagnosticState.Unavailable ? B("OptiMuted") : B("OptiAccent");
                    list.Children.Add(Row(check.Title, check.Value, Pill(check.State == DiagnosticState.Attention ? "SPRAWDŹ" : check.State == DiagnosticState.Unavailable ? "BRAK ODCZYTU" : "ODCZYTANO", state), check.Detail));
                }
                status.Text = report.CapturedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + T(report.Summary);
                // Stores the summary and each check as plain lines for the CSV export.
                securityText = status.Text + "\n" + string.Join("\n", report.Checks.Select(c => c.Title + ": " + c.Value + " · " + c.Detail));
            }, true)), status, list));
    }

    /// <summary>
    /// The CSV shows this default until a security read runs. The spec and NVIDIA texts start
    /// empty.
    /// </summary>
    private string securityText = "Nie wykonano odczytu.";
    private string specText = "";
    private string nvidiaText = "";

    private void ReadsCard()
    {
        TextBlock spec = Mono(""); TextBlock nvidia = Mono("");
        Border card = Card("Pełna specyfikacja i czujniki NVIDIA",
            "Płyta, BIOS, RAM i dyski oraz temperatura, obciążenie, moc i Resizable BAR karty NVIDIA. Tylko odczyt.",
            Buttons(Btn("Odczytaj specyfikację", async () =>
            {
                spec.Text = T("Odczytywanie…");
                // The field is updated only on success. After a failure it keeps the previous read
                // while the text block shows the error.
                try { spec.Text = specText = await Maintenance.Hardware(); }
                catch (Exception e) when (e is not OutOfMemoryException) { spec.Text = T("Nie udało się odczytać: ") + e.Message; }
            }, false), Btn("Odczytaj GPU (NVIDIA)", async () =>
            {
                nvidia.Text = T("Odczytywanie…");
                try { nvidia.Text = nvidiaText = await Maintenance.Gpu(); }
                catch (Exception e) when (e is not OutOfMemoryException) { nvidia.Text = T("Nie udało się odczytać: ") + e.Message; }
            }, false)), new ScrollViewer { MaxHeight = 260, Content = spec, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            new ScrollViewer { MaxHeight = 160, Content = nvidia, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Buttons(Btn("Eksportuj CSV", () =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = "OptiControl-sprzet.csv" };
                if (dialog.ShowDialog(Win::Window.GetWindow(this)) != true) return;
                // Writes one header row plus four rows, with each value quoted by Q. The platform
                // row is the JSON of the firmware and GPU memory fields, which are null if never
                // read. Only I/O and access errors are caught and reported.
                try { File.WriteAllText(dialog.FileName, "Sekcja,Odczyt\r\nSprzet," + Q(specText) + "\r\nGPU," + Q(nvidiaText) + "\r\nZabezpieczenia," + Q(securityText) + "\r\nPlatforma," + Q(Json.Encode(new PlatformHardwareExport(firmware, gpuMemory))), Encoding.UTF8); Status("Zapisano odczyty do pliku CSV."); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Status(e.Message); }
            }, false)));
        Add(card);
    }

    private void Open(string uri)
    {
        // UseShellExecute lets the shell resolve ms-settings: URIs, which cannot be started as
        // executables.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { Status(e.Message); }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes, so commas and line breaks stay inside
    /// one CSV field. For example, a"b becomes "a""b".
    /// </summary>
    internal static string Q(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
