/*
 * Connects the main form's dashboard, GPU-profile, power-mode, history-restore and navigation
 * actions to confirmation dialogs, background work and page changes. Changing handlers confirm
 * with NativeDialog, then run through Apply or Work; reads go through ReadPageAsync or
 * ReadPageTaskAsync with separate success and error callbacks. Closure-captured locals hold
 * per-page state: the selected-key set on the GPU page and the scanning flag on the dashboard.
 * Shared fields such as changes, dashboardDiagnostics and toolsSection carry state between pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private async void ApplyPowerMode(ComboBox scope, Guid mode, string description, Func<Task> refresh)
    {
        // Scope index 1 maps to "dc"; any other index, including -1 when nothing is selected, maps
        // to "ac".
        PowerModeTarget target = new(scope.SelectedIndex == 1 ? "dc" : "ac", null);
        if (NativeDialog.Show(
            DialogOwner,
            PowerModeTarget.Describe(mode) + "\r\n"
            + "Zakres: " + scope.SelectedItem + "\r\n\r\n"
            + description + "\r\n\r\n"
            + "Poprzedni tryb zostanie zapisany do cofnięcia w Historii.",
            "Zmiana trybu zasilania",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Information) != DialogResult.OK) return;

        // The refresh runs only if the scope control still exists, because the page may have been
        // rebuilt during the await.
        await Apply(target, Json.Encode(mode));
        if (!scope.IsDisposed) await refresh();
    }

    private async Task ShowGpuProfilePage(CheckedListBox list, Button read, Button apply, Control safety, Label detail, Label status, WorkerGpuProfileApi api)
    {
        // Keys of checked options, kept in sync by ItemCheck; ApplyOptions reads this set, not the
        // list's check states.
        HashSet<string> selected = [];

        list.ItemCheck += (_, e) =>
        {
            if (list.Items[e.Index] is not GpuOption option) return;
            // ItemCheck fires before the check state changes, so the new state must come from
            // e.NewValue rather than the list.
            if (e.NewValue == CheckState.Checked) selected.Add(option.Key);
            else selected.Remove(option.Key);
            // Apply stays disabled until at least one option key is selected.
            if (apply != null) apply.Enabled = selected.Count > 0;
        };
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedItem is GpuOption option) detail.Text = option.Description;
        };

        void Populate(GpuProbeResult probe)
        {
            // The set is cleared so keys from a previous probe cannot reach the next apply.
            selected.Clear();
            list.Items.Clear();
            foreach (GpuOption option in probe.Options)
                list.Items.Add(option, option.Suggested);
            // Height is 28 px per option plus 12, clamped to 80–240 before scaling: 3 options give
            // 96, 10 give 292 → 240, and 0 give 12 → 80.
            list.Height = UiTheme.Px(this, Math.Clamp(probe.Options.Count * 28 + 12, 80, 240));
            list.Visible = probe.Options.Count > 0;
            status.Text = $"Obsługiwane opcje: {probe.Options.Count}. "
                + (probe.Options.Count == 0 ? "Nie wykryto zgodnego sterownika lub funkcji. " : "Zaznacz zmiany do zastosowania. ")
                + string.Join("\r\n", probe.Messages);
            apply.Enabled = selected.Count > 0;
            if (list.Parent != null) FitContents(list.Parent);
        }

        async Task ReadProfile()
        {
            status.Text = "Sprawdzam obsługę NVIDIA NVAPI i AMD ADLX…";
            // The probe runs through ReadPageAsync; success repopulates the list, and a failure
            // only updates the status label.
            await ReadPageAsync<GpuProbeResult>(list, _ => api.Probe(), Populate, error => status.Text = "Nie sprawdzono GPU: " + error.Message);
        }

        async void ApplyOptions()
        {
            // Choices keep list order and are filtered by key; the Cast holds because Populate
            // adds only GpuOption items.
            GpuOption[] choices = list.Items.Cast<GpuOption>().Where(o => selected.Contains(o.Key)).ToArray();
            if (choices.Length == 0) return;
            if (NativeDialog.Show(DialogOwner, "Zakres: wszystkie aplikacje (globalny profil sterownika).\r\n\r\n" + string.Join("\r\n\r\n", choices.Select(o => o.Title + "\r\n" + o.Description)) + "\r\n\r\nBrak gwarancji wzrostu FPS. Każda faktyczna zmiana zostanie zapisana w Historii i sprawdzona odczytem. W razie błędu cofniemy wcześniejsze zmiany tej operacji.", "Globalny profil GPU", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            await Work(async () =>
            {
                // The driver change runs on the thread pool, recorded through changes, and the
                // label is updated only if it still exists.
                GpuProfileService.Result result = await Task.Run(() => GpuProfileService.Apply(changes, api, choices));
                if (!status.IsDisposed)
                    status.Text = $"Zmieniono i zweryfikowano: {result.Applied}. Już ustawione: {result.AlreadyMatched}. Cofanie jest dostępne w Historii.";
            }, "Sprawdzono globalny profil GPU. Szczegóły i cofanie są w Historii.", false);
        }

        apply.Click += (_, _) => ApplyOptions();
        read.Click += async (_, _) => await ReadProfile();
        safety.Click += (_, _) => ShowPage("safety");
        await ReadProfile();
    }

    private void WireDashboard(FlowLayoutPanel flow, FlowLayoutPanel diagnostic, NativeSkeleton skeleton, Button scanButton, Label progress, Control tweaks, Control debloat, Control safety)
    {
        bool scanning = false;

        async Task Scan()
        {
            // Repeated clicks while a scan is awaited return immediately instead of starting a
            // second scan.
            if (scanning) return;
            scanning = true;
            skeleton.Visible = true;
            scanButton.Enabled = false;
            Progress<string> updates = new(message =>
            {
                // Reports that arrive after the result or error callback cleared the flag are
                // dropped, so they cannot overwrite the final text.
                if (scanning && !progress.IsDisposed) progress.Text = message;
            });
            try
            {
                await ReadPageTaskAsync<DiagnosticScanResult>(
                    diagnostic,
                    token => (dashboardDiagnostics ??= DashboardDiagnostics.For(changes, securityReader)).ScanAsync(token, updates),
                    result =>
                    {
                        scanning = false;
                        PresentDiagnostic(flow, diagnostic, progress, result);
                    },
                    ex =>
                    {
                        scanning = false;
                        progress.Text = "Nie zakończono skanu: " + ex.Message;
                    });
            }
            finally
            {
                // Runs on success, error or cancellation, restoring the skeleton and the button
                // unless they were disposed meanwhile.
                scanning = false;
                if (!skeleton.IsDisposed) skeleton.Visible = false;
                if (!scanButton.IsDisposed) scanButton.Enabled = true;
            }
        }

        scanButton.Click += async (_, _) => await Scan();
        tweaks.Click += (_, _) => ShowPage("tweaks");
        debloat.Click += (_, _) => ShowPage("debloat");
        safety.Click += (_, _) => ShowPage("safety");
    }

    private void PresentDiagnostic(FlowLayoutPanel flow, FlowLayoutPanel diagnostic, Label progress, DiagnosticScanResult result)
    {
        PresentDiagnosticChecks(diagnostic, result, true, true);
        progress.Text = result.CapturedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + result.Summary;
        if (flow is NativePage surface)
        {
            // Any check in the Attention state turns the page glow amber; otherwise it uses the
            // accent colour, and Invalidate repaints it.
            surface.Glow = result.Checks.Any(c => c.State == DiagnosticState.Attention) ? UiTheme.Amber : Accent;
            surface.Invalidate();
        }
    }

    private async void ReadGpuTile()
    {
        await ReadPageTaskAsync<string>(gpuTile, _ => Maintenance.Gpu(default), text =>
        {
            // Skips the first (header) line, takes the first non-blank line and splits it on
            // commas.
            string[] parts = text.Split('\n').Skip(1).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Split(',');
            // Fewer than four fields, or no data line, falls through to the "unavailable" reading.
            if (parts != null && parts.Length >= 4)
            {
                // Field 3 becomes the main reading, and fields 0 and 2 form the detail line.
                gpuTile.SetReading(parts[3].Trim(), parts[0].Trim() + " · " + parts[2].Trim(), null);
                return;
            }
            gpuTile.SetReading("Niedostępne", "Brak obsługi NVIDIA SMI — szczegóły w Sprzęt i BIOS", null);
        }, null);
    }

    private async void RestoreChange(ChangeRecord record)
    {
        await Work(async () =>
        {
            // The restore runs off the UI thread, then the dashboard is rebuilt to show the new
            // state.
            await Task.Run(() => changes.Restore(record));
            ShowPage("dashboard");
        }, "Przywrócono poprzedni stan.", false);
    }

    private void ShowLeftovers()
    {
        // Set before ShowPage so the tools page opens on the leftovers section.
        toolsSection = "leftovers";
        ShowPage("tools");
    }

    private NativeButton BrandButton(string title, string detail, string glyph, string key)
    {
        NativeButton button = new()
        {
            Text = title,
            Description = detail,
            Glyph = glyph,
            GlyphFont = UiFont(15f, FontStyle.Regular, "Segoe Fluent Icons"),
            DescriptionFont = UiFont(8f, FontStyle.Regular, null),
            Font = UiFont(9f, FontStyle.Bold, null),
            Width = 218,
            Height = 78,
            Margin = new Padding(0, 4, 10, 4),
            BackColor = UiTheme.Raised,
            ForeColor = TextColor,
            AccessibleName = title + ". " + detail
        };
        button.Click += (_, _) =>
        {
            // Navigation clicks are ignored while an operation is in progress.
            if (!busy) ShowPage(key);
        };
        return button;
    }
}
