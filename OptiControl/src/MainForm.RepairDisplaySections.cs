/*
 * Runs Windows maintenance actions and manages the display refresh rate for the repair and
 * hardware sections. Repair actions pass their result text to the output box, and the SFC/DISM
 * repair first asks for confirmation. Display handling is a chain: RefreshDisplayScreens fills the
 * screen list and then calls RefreshDisplayModes, which reads the active and stored modes and
 * lists the matching rates. ApplyDisplayMode tries the chosen rate and keeps it only after the
 * user confirms. The loading flag, snapshot and refreshGeneration are shared state that stop late
 * or stale reads from overwriting newer ones.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class RepairSection
    {
    async void ConfirmServices()
    {
        await ReadPageTaskAsync(output, Maintenance.Services, text => output.Text = text, error => output.Text = "Nie odczytano: " + error.Message);
    }

    async void FlushDns()
    {
        await Work(async () => output.Text = await Maintenance.FlushDns(), "Wyczyszczono cache DNS.", false);
    }

    void OpenProcesses()
    {
        try { System.Diagnostics.Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "Taskmgr.exe")) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }

    async Task Repair(bool dism, bool repair)
    {
        // Only the repair variant asks first; declining returns before Work runs.
        if (repair && MessageBox.Show(this, "Naprawa zmienia pliki Windows i nie ma cofnięcia w Historii. Zalecany punkt przywracania. Kontynuować?", "Naprawa Windows", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
        // The label passed to Work is "DISM" or "SFC", chosen by the dism flag.
        await Work(async () => output.Text = await Maintenance.Repair(dism, repair), (dism ? "DISM" : "SFC"));
    }
    }
    private sealed partial class HardwareSection
    {

    async Task RefreshDisplayScreens()
    {
        // Setting loading makes DisplayScreenChanged ignore the SelectedIndex change below, and
        // clearing snapshot keeps Apply from using an old screen's state.
        loading = true; screens.Enabled = false; snapshot = null; apply.Enabled = false; rates.Items.Clear();
        try
        {
            await ReadPageAsync(screens, token => api.List(), entries =>
            {
                screens.Items.Clear(); foreach (var entry in entries) screens.Items.Add(entry);
                if (entries.Count > 0) screens.SelectedIndex = 0; else current.Text = "Nie wykryto aktywnych wyjść ekranowych w tej sesji.";
            }, ex => current.Text = "Nie odczytano ekranów: " + ex.Message);
        }
        finally
        {
            loading = false;
            if (!screens.IsDisposed) screens.Enabled = true;
        }
        // Modes are read once here, because the selection change made while loading was
        // suppressed.
        if (!screens.IsDisposed) await RefreshDisplayModes();
    }

    async void ShowDisplaySettings() => await RefreshDisplayScreens();

    async void DisplayScreenChanged(object? sender, EventArgs e)
    {
        if (!loading) await RefreshDisplayModes();
    }

    void DisplayRateChanged(object? sender, EventArgs e)
    {
        // Apply is enabled only when the picked rate differs from the active or stored rate; with
        // 60 active and 60 stored, picking 60 disables it and picking 144 enables it.
        apply.Enabled = rates.Enabled && rates.SelectedItem is uint hertz && snapshot is not null && (hertz != snapshot.Current.Hertz || hertz != snapshot.Stored.Hertz);
    }

    async Task RefreshDisplayModes()
    {
        // Each call takes a new generation number, and callbacks from older calls return without
        // touching the UI.
        int version = ++refreshGeneration;
        snapshot = null; rates.Items.Clear(); apply.Enabled = false;
        bool handled = false;
        var entry = screens.SelectedItem as DisplayEntry;
        if (entry is null) return;
        await ReadPageAsync(current, _ => (State: api.Read(entry.Identity), Modes: api.Modes(entry.Identity)), data =>
        {
            if (version != refreshGeneration) return; handled = true; snapshot = data.State;
            current.Text = "Ekran: " + entry.Monitor + "\r\nGPU: " + entry.Adapter + "\r\nAktywny: " + snapshot.Current + "\r\nZapisany w Windows: " + snapshot.Stored;
            // Only modes with the same width, height, bits, orientation and flags as the active
            // mode count, listed once each in ascending order; for example, 1920x1080 modes at 60,
            // 144 and 60 give 60 and 144.
            foreach (var hertz in data.Modes.Where(m => m.Width == snapshot.Current!.Width && m.Height == snapshot.Current.Height && m.Bits == snapshot.Current.Bits && m.Orientation == snapshot.Current.Orientation && m.Flags == snapshot.Current.Flags).Select(m => m.Hertz).Distinct().Order())
                rates.Items.Add(hertz);
            // No rate is preselected, so Apply stays disabled until the user picks one.
            rates.SelectedIndex = -1;
            if (entry.ActiveMonitors != 1 || !snapshot.Current.SameGeometry(snapshot.Stored)) current.Text += "\r\nZmianę tej konfiguracji wykonaj w Ustawieniach Windows (klonowanie, brak identyfikacji lub różna geometria trybów).";
            // Rate changes are allowed only with exactly one active monitor and matching geometry
            // for the active and stored modes.
            rates.Enabled = entry.ActiveMonitors == 1 && snapshot.Current.SameGeometry(snapshot.Stored);
        }, ex => { if (version == refreshGeneration) { handled = true; snapshot = null; current.Text = ex.Message; } });
        // If neither callback handled this still-current generation, the read is started again.
        if (!handled && version == refreshGeneration && !current.IsDisposed) await RefreshDisplayModes();
    }

    async void ApplyDisplayMode()
    {
        try
        {
            if (screens.SelectedItem is not DisplayEntry entry || rates.SelectedItem is not uint hertz || snapshot is null) return;
            var target = new DisplayModeTarget(Json.Encode(entry.Identity));
            var expected = snapshot; var desired = DisplayModeTarget.WithRefresh(expected, hertz);
            if (MessageBox.Show(this, entry + Environment.NewLine + "Obecnie: " + expected.Current + Environment.NewLine + "Wybrane: " + hertz + " Hz (nominalnie)" + Environment.NewLine + Environment.NewLine + "Obraz może na chwilę zgasnąć. W ciągu 15 sekund potwierdź czytelny obraz. Bez potwierdzenia aplikacja spróbuje przywrócić wcześniejszy tryb i zapisaną preferencję Windows. Zmiana obowiązuje na tym wyjściu także po ponownym logowaniu. Nie uruchamiaj jej podczas rozgrywki.", "Zmiana odświeżania", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
            await Work(async () =>
            {
                // The trial carries the desired active mode while keeping the previously stored
                // mode.
                var trial = new DisplaySnapshot(desired.Current, expected.Stored);
                var record = await Task.Run(() => changes.Apply(target, Json.Encode(trial), null, null, Json.Encode(expected), ""));
                bool keep = false;
                // keep becomes true only after CommitStage succeeds, so a declined or timed-out
                // confirmation, or an exception, leads the finally block to call Restore.
                try { if (ConfirmDisplayMode(this, TimeSpan.FromSeconds(15))) { await Task.Run(() => changes.CommitStage(record, Json.Encode(desired))); keep = true; } }
                finally
                {
                    if (!keep)
                        await Task.Run(() => changes.Restore(record));
                }
                if (!current.IsDisposed) current.Text = keep ? "Zachowano wybrane Hz. Cofanie wcześniejszego trybu jest w Historii." : "Cofnięto próbę — odczytaj ekrany ponownie.";
            }, "Zakończono próbę odświeżania. Odczytaj ekrany, aby zobaczyć bieżący stan.", false);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message); }
    }

    async void RestoreDisplayMode()
    {
        if (screens.SelectedItem is not DisplayEntry entry) return;
        // Restores the pending "display-mode" change for the selected screen's encoded identity,
        // then re-reads the screens.
        await RestorePendingTarget("display-mode", Json.Encode(entry.Identity), null, RefreshDisplayScreens);
    }

    void OpenWindowsDisplaySettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:display-advanced") { UseShellExecute = true }); }
        catch (Exception ex) { current.Text = ex.Message; }
    }

    async void ReadSecurity() => await ReadSecurityStateAsync();
    }
}
