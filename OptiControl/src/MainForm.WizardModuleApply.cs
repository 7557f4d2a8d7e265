/*
 * Refreshes a wizard module's status card from an assessed readiness snapshot, and switches the
 * module on or off by applying or restoring its profile of system changes. A refresh loads the
 * stored wizard settings and change records, rebuilds the step controls, then updates the master
 * card, setting rows and preview buttons. Switching on checks the licence, recovery state and
 * prerequisites, previews a plan, asks for confirmation unless it runs from autostart, and applies
 * the plan. If applying fails, the pending records created by that run are rolled back. Both paths
 * work on the shared changes journal and save the whole settings object they loaded.
 */
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace OptiControl;

public sealed partial class MainForm
{
    private void RefreshWizardStatuses(FlowLayoutPanel card, string module, Label heading, Label count, FlowLayoutPanel steps, WizardMasterCard? master, FlowLayoutPanel flow, Action<WizardReadiness>? present = null)
    {
        // A late refresh after the form or card is disposed returns at once, so it never touches
        // disposed controls.
        if (card.IsDisposed || IsDisposed) return;
        WizardReadiness readiness;
        try
        {
            // A null wizardGameSessions counts as session detection being disabled.
            readiness = WizardReadiness.Assess(WizardStore.Load(), module,
                changes.SnapshotRecords(), wizardGameSessions?.Enabled ?? false);
        }
        catch (Exception ex)
        {
            // If loading fails, the card shows the error, keeps only the Historia link and blocks
            // both start and autostart, so nothing can run on an unread profile.
            heading.Text = "Nie odczytano konfiguracji profilu: " + ex.Message;
            count.Text = "Nie potwierdzono gotowości. Nie wykonano zmian.";
            foreach (var old in steps.Controls.Cast<Control>().ToArray()) old.Dispose();
            steps.Controls.Add(WizardGuideButton("Otwórz Historię", () => ShowPage("safety")));
            if (master is not null)
            {
                master.CanStart = false;
                master.CanEnableAutostart = false;
                master.StatusText = "BRAK DANYCH";
                master.AccessibleDescription = heading.Text;
                // Clicking a blocked start copies the error into the status bar.
                master.StartBlocked = () => status.Text = heading.Text;
                master.Invalidate();
            }
            if (module == "gamer" && gamerBoostBtn is not null) gamerBoostBtn.Enabled = false;
            // Bez odczytanego profilu preview nie może budować od zera
            // pustego ustawienia i interpretować go jako „wszystko off”.
            foreach (var previewButton in Walk(flow).OfType<Button>().Where(b => b.Name == "wizard-read-preview"))
                previewButton.Enabled = false;
            FitContents(card);
            return;
        }

        heading.Text = readiness.Caption;
        // Amber marks the two states that need the user's action; every other state uses the
        // normal text colour.
        heading.ForeColor = readiness.State == WizardSetupState.NeedsSetup || readiness.State == WizardSetupState.Recovery
            ? UiTheme.Amber : TextColor;
        count.Text = $"Wybrane opcje: {readiness.SelectedCount} · Zapisane zmiany: {readiness.PendingCount} · Zmiany sesji gry: {readiness.SessionChangeCount} · Do odzyskania: {readiness.RecoveryCount}";
        steps.SuspendLayout();
        try
        {
            // The ToArray copy is needed because disposing a control removes it from the
            // collection being walked.
            foreach (var old in steps.Controls.Cast<Control>().ToArray()) old.Dispose();
            // Recovery and leftover-history states offer only the Historia link; fix buttons appear
            // only while the profile can be edited.
            if (readiness.State is WizardSetupState.Recovery or WizardSetupState.RecordedChanges)
            {
                steps.Controls.Add(WizardGuideButton("Otwórz Historię", () => ShowPage("safety")));
            }
            else if (readiness.CanEdit)
            {
                foreach (var issue in readiness.Issues)
                {
                    var text = Label(issue.Message);
                    text.Name = "wizard-issue-" + issue.Id;
                    // Each issue gets a label and a fix button whose caption depends on the issue
                    // id, so "power" gives "Wybierz plan". Unknown ids fall back to "Wybierz
                    // opcje".
                    var fix = WizardGuideButton(
                        issue.Id == "cpu" ? "Wybierz rdzenie"
                        : issue.Id == "background" ? "Wskaż programy"
                        : issue.Id == "power" ? "Wybierz plan"
                        : issue.Id == "gpu" ? "Wybierz opcje GPU"
                        : issue.Id == "session-detector" ? "Wybierz gry"
                        : issue.Id == "timer" ? "Opcja timera" : "Wybierz opcje",
                        () => OpenWizardRequirement(module, issue));
                    fix.Name = "wizard-fix-" + issue.Id;
                    fix.AccessibleName = issue.Message;
                    steps.Controls.Add(text); steps.Controls.Add(fix);
                }
            }
            FitContents(steps);
        }
        finally
        {
            steps.ResumeLayout(true);
        }
        // Setting rows are enabled or disabled only inside this block, so without a live master
        // card they keep their previous state.
        if (master is not null && !master.IsDisposed)
        {
            master.MasterEnabled = readiness.SwitchOn;
            master.CanStart = readiness.CanStart;
            master.CanEnableAutostart = readiness.CanEnableAutostart;
            master.StatusText = readiness.Badge;
            master.TelemetryBadge = $"WYBRANO {readiness.SelectedCount} · HISTORIA {readiness.PendingCount} · ODZYSKAJ {readiness.RecoveryCount}";
            master.AccessibleDescription = readiness.Caption;
            // A blocked start moves focus to the first step button, which is usually the first
            // fix, and shows the caption in the status bar.
            master.StartBlocked = () =>
            {
                steps.Controls.OfType<Button>().FirstOrDefault()?.Focus();
                status.Text = readiness.Caption;
            };
            master.Invalidate();
            foreach (var row in Walk(flow).OfType<WizardSettingRow>())
                row.Enabled = readiness.CanEdit;
        }
        // The optional callback sees the readiness after the master card is updated and before the
        // card is resized.
        present?.Invoke(readiness);
        FitContents(card);
        // Preview buttons anywhere under the flow panel are found by name and follow CanPreview.
        foreach (var preview in Walk(flow).OfType<Button>().Where(b => b.Name == "wizard-read-preview"))
            preview.Enabled = readiness.CanPreview;
    }

    private async Task MaterializeWizardAsync(string module, bool enabled, bool fromAutostart)
    {
        var settings = WizardStore.Load();
        var w = settings.Module(module);
        if (!enabled)
        {
            // For "pro", game-session handling is created if missing and stopped before the
            // profile is restored.
            if (module == "pro")
            {
                wizardGameSessions ??= new WizardGameSessions(changes);
                await Task.Run(wizardGameSessions.Stop);
            }

            // The restore runs off the UI thread, and Enabled is cleared and saved only if it
            // returns without throwing.
            var removed = await Task.Run(() => WizardProfileService.Restore(changes, module));
            w.Enabled = false;
            WizardStore.Save(settings);
            return;
        }
        // The licence, recovery state and prerequisites are all checked before any preview or
        // system change is made.
        if (License.ModuleLocked(module))
            throw new InvalidOperationException(UiText.Translate("Ta funkcja wymaga licencji. Wpisz klucz w Ustawienia aplikacji → Licencja."));
        WizardReadiness.RequireRecovered(module, changes.SnapshotRecords());
        WizardPrerequisites.Require(module, w, true);
        var plan = await Task.Run(() => WizardProfileService.Preview(changes, settings, module));
        // The review lists the selected options sorted by id and flags session-only options. It
        // then gives the number of planned changes and the plan's description.
        var review = "Wybrane opcje:\r\n" + string.Join("\r\n\r\n", w.Selected.Order().Select(id => WizardCatalog.Get(id)).Select(o => "• " + o.Title + "\r\n" + o.Description + (o.Session ? "\r\nDziała dopiero w jawnie włączonej sesji rozpoznanej gry." : "") ))
            + "\r\n\r\nZmiany systemowe do wykonania: " + plan.Count + "\r\n\r\n" + DescribeProfilePlan(plan);
        // Autostart runs skip confirmation entirely. An override that returns false cancels before
        // anything is applied.
        if (!fromAutostart)
        {
            if (WizardReviewOverride is not null)
            {
                if (!WizardReviewOverride(review))
                    return;
            }
            // Silent checks show no dialog: without an override their review stands as accepted.
            else if (!SilentChecks)
            {
                using var confirm = CreateWizardReview(review, UiFont(9.75f));
                if (confirm.ShowDialog(DialogOwner) != DialogResult.OK) return;
            }
        }
        // Record ids taken before applying let the rollback touch only the records created by this
        // run.
        var beforeIds = changes.SnapshotRecords().Select(r => r.Id).ToHashSet();
        try
        {
            var applied = await Task.Run(() => WizardProfileService.Apply(changes, plan, module));
            // Enabled is saved only after the apply succeeds. For "pro", the session setup is
            // inside the same try, so a failure there also triggers rollback.
            w.Enabled = true;
            WizardStore.Save(settings);
            if (module == "pro")
            {
                EnsureGameDetectorStarted();
                wizardGameSessions ??= new WizardGameSessions(changes);
                wizardGameSessions.Configure(w);
                sessionTimer.Start();
                await Task.Run(() => wizardGameSessions.Reconcile(gameDetector.GetActiveGames()));
            }
        }
        catch (Exception ex)
        {
            var cleanupErrors = new List<string>();
            if (module == "pro" && wizardGameSessions is not null)
            {
                try { await Task.Run(wizardGameSessions.Stop); }
                catch (Exception cleanupError) { cleanupErrors.Add(cleanupError.Message); }
            }

            // Only pending records owned by this module and absent before the run are undone,
            // newest first. Each restore is tried on its own, and its error is collected so one
            // failure does not stop the rest.
            foreach (var record in changes.SnapshotRecords()
                         .Where(r => r.Pending
                             && !beforeIds.Contains(r.Id)
                             && r.OperationOwner == WizardProfileService.Owner(module))
                         .Reverse())
            {
                try { await Task.Run(() => changes.Restore(record)); }
                catch (Exception cleanupError) { cleanupErrors.Add(cleanupError.Message); }
            }

            w.Enabled = false;
            WizardStore.Save(settings);
            // The original exception stays as the inner exception. The message adds either the
            // collected cleanup errors with a pointer to Historia, or a note that the run's steps
            // were undone.
            throw new InvalidOperationException(ex.Message + (cleanupErrors.Count > 0
                ? " Sprawdź odzyskiwanie w Historii: " + string.Join("; ", cleanupErrors)
                : " Cofnięto wykonane kroki tego uruchomienia."), ex);
        }
    }
    /// <summary>
    /// Does nothing when enabled is false. Otherwise it restores every record owned by
    /// "wizard:startup", whatever the module, and then clears that module's Enabled and Autostart
    /// flags.
    /// </summary>
    private async Task RestoreStartupWizardAsync(string module, bool enabled)
    {
        var settings = WizardStore.Load();
        var w = settings.Module(module);
        if (!enabled) return;
        var removed = await Task.Run(() => changes.RestoreOwned("wizard:startup"));
        w.Enabled = false;
        w.Autostart = false;
        WizardStore.Save(settings);
    }
}
