/*
 * Manages the color page's saved profiles: loading one copies its values into the controls, and
 * deleting one rewrites the whole profile file as JSON. The page also computes eDPI and applies or
 * restores a desktop color matrix on a background thread inside eah.Work. A crash UI harness swaps
 * the form's crash reader for one that counts scans, and finds controls by name under form.body.
 * It runs named test cases that record pass or fail, and waits for page loads with timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    private sealed partial class ColorPage
    {
        internal void LoadSelectedProfile()
        {
            var name = savedProfiles.SelectedItem as string;
            // Returns silently when nothing is selected or the name has no profile.
            if (name is null || !colorProfiles.TryGetValue(name, out var profile)) return;
            // Validate runs before any control is written, so the fields change only after it
            // returns.
            profile.Validate();
            saturation.Value = (decimal)profile.Saturation;
            warmth.Value = (decimal)profile.Warmth;
            brightness.Value = (decimal)profile.Brightness;
            profileName.Text = name;
            eah.status.Text = "Wczytano profil koloru na pola wyboru.";
        }

        internal void DeleteSelectedProfile()
        {
            var name = savedProfiles.SelectedItem as string;
            if (name is null) return;
            // Remove returns false for an unknown name, so the file is rewritten only when a
            // profile was actually removed.
            if (colorProfiles.Remove(name))
            {
                File.WriteAllText(colorFile, Json.Encode(colorProfiles));
                ean();
                eah.status.Text = "Usunięto profil koloru.";
            }
        }

        internal void UpdateEdpi()
        {
            // With dpi 800 and sens 0.5 the text shows 400.000, because F3 gives three decimals.
            result.Text = $"eDPI: {dpi.Value * sens.Value:F3}. Porównuj tylko w tej samej grze, przy tej samej skali czułości.";
        }

        /// <summary>
        /// Both handlers recompute from the current values of both controls, so either change
        /// refreshes the result.
        /// </summary>
        internal void OnDpiChanged(object sender, EventArgs e) => UpdateEdpi();

        internal void OnSensitivityChanged(object sender, EventArgs e) => UpdateEdpi();

        internal async void ApplyColor()
        {
            // The controls are read here on the calling thread, not inside Task.Run. Each value is
            // divided by 100, so a saturation of 120 becomes 1.2.
            var desired = DesktopColorTarget.Matrix((double)saturation.Value / 100d, (double)warmth.Value / 100d, (double)brightness.Value / 100d);
            await eah.Work(async () =>
            {
                await Task.Run(() =>
                {
                    // The earlier color is restored first, then the new matrix is applied, both on
                    // the same background thread.
                    eah.RestoreDesktopColor();
                    eah.changes.Apply(new DesktopColorTarget(), Json.Encode(desired), null, null, null, "");
                });
                state.Text = "Efekt zastosowany i odczytany kontrolnie.";
            }, "Kolor zastosowany. Cofnięcie w Historii lub przy zamknięciu.", false);
        }

        internal async void RestoreColor()
        {
            await eah.Work(async () =>
            {
                await Task.Run(() => eah.RestoreDesktopColor());
                state.Text = "Przywrócono stan sprzed efektu.";
            }, "Przywrócono poprzedni kolor.", false);
        }
    }

    private sealed partial class CrashUiHarness
    {
        public CrashFixtureClock clock;
        public MainForm form;
        public int scans;
        public List<object> results;
        public int failed;
        public string directory;
        public ChangeStore store;
        public ApplicationContext context;

        internal void UseCrashSource(CrashFixtureSource source)
        {
            var service = new CrashDiagnostics(source, clock);
            // Each read increments scans, so tests can count how often the form scanned.
            form.crashReader = (days, token) =>
            {
                scans++;
                return service.ReadAsync(days, token);
            };
        }

        /// <summary>
        /// Single throws on zero or duplicate matches, so an ambiguous name fails the case.
        /// </summary>
        internal Button FindButton(string name) =>
            Walk(form.body).OfType<Button>().Single(b => b.Name == name);

        internal DataGridView FindGrid(string name) =>
            Walk(form.body).OfType<DataGridView>().Single(c => c.Name == name);

        internal Control FindControl(string name) =>
            Walk(form.body).Single(c => c.Name == name);

        /// <summary>
        /// Exceptions are caught and recorded, so one failing case does not stop later cases;
        /// failed counts them.
        /// </summary>
        internal async Task RunCase(string name, Func<Task> run)
        {
            try
            {
                await run();
                results.Add(new { name, passed = true, error = "" });
                Console.WriteLine("PASS " + name);
            }
            catch (Exception ex)
            {
                failed++;
                results.Add(new { name, passed = false, error = ex.ToString() });
                Console.WriteLine("FAIL " + name + ": " + ex.Message);
            }
        }

        internal async Task WaitForPage()
        {
            form.body.Refresh();
            // Both waits throw TimeoutException after 30 seconds, which RunCase records as a
            // failure.
            await form.initialPageLoad.WaitAsync(TimeSpan.FromSeconds(30));
            // Only the reads present in pageReads at this moment are awaited.
            await Task.WhenAll(form.pageReads.Values.ToArray<Task>()).WaitAsync(TimeSpan.FromSeconds(30));
        }

        internal async Task OpenDiagnostics()
        {
            form.toolsSection = "diagnostics";
            form.ShowPage("tools");
            await WaitForPage();
        }
    }
}
