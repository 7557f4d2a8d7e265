/*
 * Runs a firmware and hardware page. It reads boot-firmware evidence and GPU memory adapters, asks
 * Windows to restart into UEFI setup after two confirmations, and exports whatever readings exist
 * as JSON. Both read methods follow one pattern: a busy flag, a per-run CancellationTokenSource
 * kept where the Stop methods can cancel it, a linked token passed to the reader delegate, and a
 * finally block that clears the flag and refreshes the buttons. RequestRestart needs a completed
 * firmware reading and then sets restartNeedsRead, so another read must happen before the next
 * restart. PowerModeView reads the Windows power mode for AC or DC and uses a generation counter
 * to drop stale results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm : Form {
    private sealed partial class FirmwarePageScope {
    internal void UpdateButtons() {
            readBoot.Enabled = !readingFirmware && !confirming;
            stopBoot.Enabled = readingFirmware;
            // Restart needs a finished reading whose evidence permits entering setup,
            // administrator rights, and no read or confirmation in progress. It also stays off
            // once the service records an attempt, and restartNeedsRead keeps it off after any
            // attempt until a new reading arrives.
            restart.Enabled = !readingFirmware && !confirming && !restartNeedsRead && firmware?.Evidence.CanEnterSetup == true && eoj.firmwareAdmin() && eoj.firmwareService?.Attempted != true;
            readGpu.Enabled = !readingGpu;
            stopGpu.Enabled = readingGpu;
            // Export needs at least one reading and no read running, so it never captures a
            // half-finished state.
            export.Enabled = (firmware is not null || memory is not null) && !readingFirmware && !readingGpu;
        }
    internal async void ReadFirmware() {
                if (readingFirmware) return;
                readingFirmware = true;
                // Clearing the old reading first also disables restart and export while the read
                // runs.
                firmware = null;
                bootDetail.Text = "";
                bootStatus.Text = "Odczytywanie firmware…";
                UpdateButtons();
                using var own = new CancellationTokenSource();
                try {
                    // Storing the source lets StopFirmware cancel this run; the finally block
                    // clears it again.
                    firmwareCancel = own;
                    await eoj.ReadPageTaskAsync(bootStatus, async token => {
                        // The linked token stops the reader when either the page task's token or
                        // the Stop button fires.
                        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, own.Token);
                        return await eoj.firmwareReader(linked.Token).ConfigureAwait(false);
                    }, found => {
                        // A result that arrives after Stop is dropped, so a cancelled run never
                        // becomes the reading that restart relies on.
                        if (own.IsCancellationRequested) return;
                        firmware = found;
                        restartNeedsRead = false;
                        bootStatus.Text = found.AtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
                            + " · " + found.Evidence.ModeText + " · " + found.Evidence.SupportText;
                        bootDetail.Text = "Tryb rozruchu nie określa stanu Secure Boot. Stan ochrony odczytaj osobno poniżej.\r\n"
                            + (found.Evidence.OsIndicationsSupported is { } bits ? "OsIndicationsSupported: 0x" + bits.ToString("X16") + "\r\n" : "")
                            + found.Evidence.ModeError + "\r\n" + found.Evidence.SupportError
                            + (eoj.firmwareAdmin() ? "" : "\r\nBezpośredni restart do UEFI wymaga uruchomienia OptiControl jako administrator.")
                            + (eoj.firmwareService?.Attempted == true ? "\r\nŻądanie restartu już wysłano lub jego wynik pozostaje niepewny. Nie ponawiamy go automatycznie." : "");
                    }, error => bootStatus.Text = own.IsCancellationRequested ? "Przerwano odczyt firmware." : "Nie odczytano firmware: " + error.Message);
                } finally {
                    readingFirmware = false;
                    firmwareCancel = null;
                    // The form may have closed during the await, so controls are touched only
                    // while they still exist.
                    if (!readBoot.IsDisposed) UpdateButtons();
                }
        }
    internal void StopFirmware() => firmwareCancel?.Cancel();
    internal async void RequestRestart() {
                // This repeats the button's conditions and adds eoj.busy, because the method can
                // be called without the button being enabled.
                if (confirming || readingFirmware || firmware is null || !firmware.Evidence.CanEnterSetup || !eoj.firmwareAdmin() || eoj.busy) return;
                // An active FPS measurement blocks the restart with a message instead of silently
                // returning.
                if (eoj.fpsJob?.Snapshot().Active == true) {
                    bootStatus.Text = "Przed restartem zakończ pomiar FPS.";
                    return;
                }
                // The reading shown to the user is captured here, so later checks can tell whether
                // it changed while a dialog was open.
                var approved = firmware;
                confirming = true;
                UpdateButtons();
                try {
                    if (!Confirm(1, Wording.FirmwareStageOneConfirmation)) { bootStatus.Text = "Anulowano — nie wysłano żądania restartu."; return; }
                    // Each modal dialog can outlast a re-read or a closed form. Continuing only
                    // while firmware is still the approved object keeps the restart tied to the
                    // evidence the user confirmed.
                    if (bootStatus.IsDisposed || firmware != approved || readingFirmware) return;
                    if (!Confirm(2, Wording.FirmwareStageTwoConfirmation)) { bootStatus.Text = "Anulowano — nie wysłano żądania restartu."; return; }
                    if (bootStatus.IsDisposed || firmware != approved || readingFirmware || !eoj.firmwareAdmin() || eoj.busy) return;
                    await eoj.Work(async () => {
                        // The inner finally sets restartNeedsRead on success and on failure, so
                        // every attempt requires a fresh reading.
                        try {
                            // The service is created once and reused, so its Attempted state
                            // persists and keeps restart disabled on later visits.
                            eoj.firmwareService ??= new FirmwareRestartService(
                                eoj.firmwareReader,
                                eoj.firmwareAdmin,
                                audit => FirmwareRestartService.Save(eoj.changes.Store.DirectoryPath, audit),
                                async (file, args) => { _ = await Maintenance.Run(file, args, 15).ConfigureAwait(false); },
                                TimeProvider.System);
                            // The dispatching flag turns on only when the service signals the
                            // command is ready. The outer finally always resets it.
                            eoj.firmwareService.OnCommandReady = () => eoj.firmwareRestartDispatching = true;
                            var request = await eoj.firmwareService.RequestAsync(approved!);
                            if (!bootStatus.IsDisposed) bootStatus.Text = "Windows przyjął polecenie restartu do UEFI. Brak potwierdzenia rzeczywistego wejścia. Audyt: " + request.Id;
                        }
                        catch (Exception error) {
                            if (!bootStatus.IsDisposed) bootStatus.Text = error.Message;
                            // Rethrowing lets eoj.Work see the failure after the status shows the
                            // message.
                            throw;
                        }
                        finally { restartNeedsRead = true; }
                    }, "Zakończono obsługę żądania UEFI. Sprawdź wynik.", false);
                } finally {
                    eoj.firmwareRestartDispatching = false;
                    confirming = false;
                    if (!restart.IsDisposed) UpdateButtons();
                }
        }
    /// <summary>
    /// An injected confirmation callback takes precedence. Otherwise SilentChecks makes every stage
    /// return false without a dialog, and the dialog's default button is No.
    /// </summary>
    internal bool Confirm(int stage, string message) =>
            eoj.FirmwareRestartConfirmation is { } requested ? requested(stage, message) : !eoj.SilentChecks && NativeDialog.Show(eoj.DialogOwner, message, stage == 1 ? "Przejście do UEFI" : "Potwierdź natychmiastowy restart", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    internal void OpenRecovery() {
        // An injected recovery handler replaces the normal window opening.
        if (eoj.FirmwareRecoveryRequested is { } open) open();
        else eoj.OpenWindows("recovery");
    }
    internal async void ReadGpu() {
                if (readingGpu) return;
                readingGpu = true;
                memory = null;
                // Unbinding first keeps the old adapters from staying visible or selectable during
                // the new read.
                table.DataSource = null;
                table.Visible = gpuDetail.Visible = false;
                gpuStatus.Text = "Sprawdzanie adapterów DirectX…";
                UpdateButtons();
                using var own = new CancellationTokenSource();
                try {
                    gpuCancel = own;
                    await eoj.ReadPageTaskAsync(gpuStatus, async token => {
                        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, own.Token);
                        return await eoj.gpuMemoryReader(linked.Token).ConfigureAwait(false);
                    }, found => {
                        if (own.IsCancellationRequested) return;
                        memory = found;
                        // The adapters are bound as a list so the grid can show and select them.
                        table.DataSource = found.Adapters.ToList();
                        // Clearing selection and the current cell keeps any adapter detail hidden
                        // until the user picks a row.
                        table.ClearSelection();
                        table.CurrentCell = null;
                        table.Visible = found.Adapters.Count is > 0;
                        // For three adapters with no limit flag and an empty Error, the text ends
                        // with " · adaptery: 3"; limit and error parts are appended only when set.
                        gpuStatus.Text = found.AtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · adaptery: " + found.Adapters.Count + (found.LimitReached ? " · limit 32" : "") + (found.Error.Length is > 0 ? " · odczyt niepełny: " + found.Error : "");
                        // With zero adapters the table stays hidden and the detail explains that
                        // nothing was determined.
                        gpuDetail.Text = found.Adapters.Count is 0 ? "Brak odczytanych adapterów. Nie określono stanu ReBAR." : "Wybierz adapter. Brak GPU Upload Heaps nie oznacza wyłączonego ReBAR.";
                        gpuDetail.Visible = true;
                        eoj.FitContents(gpuCard);
                    }, error => gpuStatus.Text = own.IsCancellationRequested ? "Przerwano odczyt GPU." : "Nie odczytano GPU: " + error.Message);
                } finally {
                    readingGpu = false;
                    gpuCancel = null;
                    if (!readGpu.IsDisposed) UpdateButtons();
                }
        }
    internal void StopGpu() => gpuCancel?.Cancel();
    internal async void Export() {
                if (firmware is null && memory is null) return;
                // Either reading may be null; the export carries whatever exists.
                var snapshot = new PlatformHardwareExport(firmware, memory);
                try {
                    // An injected export handler replaces the save dialog entirely.
                    if (eoj.PlatformExportRequested is { } requested) await requested(snapshot);
                    else {
                        using var dialog = new SaveFileDialog { Filter = "Raport JSON|*.json", FileName = "OptiControl-platforma.json" };
                        // Cancelling the dialog returns without changing the status text.
                        if (dialog.ShowDialog(eoj.DialogOwner) is not DialogResult.OK) return;
                        // UTF8Encoding(false) writes the file without a byte-order mark.
                        await File.WriteAllTextAsync(dialog.FileName, Json.Encode(snapshot), new UTF8Encoding(false));
                    }
                    if (!gpuStatus.IsDisposed) gpuStatus.Text = "Zapisano dostępne odczyty platformy wraz z czasem i błędami.";
                } catch (Exception error) {
                    if (!gpuStatus.IsDisposed) gpuStatus.Text = "Nie zapisano odczytów: " + error.Message;
                }
        }
    internal void ShowAdapter(object sender, EventArgs args) {
            // Details appear only for exactly one selected row bound to a GpuMemoryEvidence. IDs
            // print as four hex digits, so a VendorId of 4660 shows as "1234".
            if (table.SelectedRows.Count == 1 && table.SelectedRows[0].DataBoundItem is GpuMemoryEvidence e)
                gpuDetail.Text = e.Name + " · LUID " + e.Identity + " · PCI " + e.VendorId.ToString("X4") + ":" + e.DeviceId.ToString("X4") + "\r\n" + e.RebarText + "\r\n" + e.Explanation + "\r\n" + e.Error;
    }
    /// <summary>
    /// Produces the same payload Export writes, without a dialog or file.
    /// </summary>
    internal string ExportJson() => Json.Encode(new PlatformHardwareExport(firmware, memory));
    }

    private sealed class PowerModeView {
        public int generation;
        public ComboBox scope;
        public List<Button> buttons;
        public MainForm form;
        public Label state;
        internal async Task ReadModeAsync() {
            // Each call takes a new generation number; callbacks from an older call see a mismatch
            // and do nothing.
            var version = ++generation;
            // Selecting index 1 reads the DC mode; any other index, including -1, reads AC.
            var targetScope = scope.SelectedIndex == 1 ? "dc" : "ac";
            scope.Enabled = false;
            foreach (var button in buttons) button.Enabled = false;
            await form.ReadPageAsync(state, token => new NativePowerModeApi().Read(targetScope == "dc"), mode => {
                if (version != generation) return;
                state.Text = "Wybrany tryb Windows: " + PowerModeTarget.Describe(mode);
                // Mode buttons are re-enabled only after a successful current read, so a failed
                // read leaves them disabled.
                foreach (var b in buttons) b.Enabled = true;
            }, error => {
                if (version != generation) return;
                state.Text = "Nie odczytano trybu: " + error.Message + " Jeśli używasz planu niestandardowego, Windows może wymagać wybrania planu Zrównoważony.";
            });
            // The scope box comes back after every read, whether it succeeded, failed or became
            // stale.
            if (!scope.IsDisposed) scope.Enabled = true;
        }
        /// <summary>
        /// The async void handler lets a scope change start a new read, which supersedes any read
        /// still running.
        /// </summary>
        internal async void OnScopeChanged(object sender, EventArgs args) => await ReadModeAsync();
    }
    private sealed partial class jc { public Guid mode; public string description; public PowerModeView view; }
}
