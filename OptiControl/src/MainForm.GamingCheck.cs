/*
 * Runs the gaming readiness check off the UI thread and rebuilds the score ring, header texts and
 * result rows from its items. RunGamingCheckAsync disables the check button, runs GamingCheck.Run
 * on a worker thread, and turns any exception into one Info item before handing the list to
 * ShowGamingCheck. ShowGamingCheck re-enables the button, replaces the rows and stores the items
 * in lastItems. The option runner feeds the chosen option ids into the basic profile and then
 * re-runs the check. Arrange sizes the header around the ring and texts, and the arranging flag
 * blocks re-entry.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Net.Http;
using System.Runtime.Versioning;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    /// <summary>Builds the full readiness review from live Windows state and Gaming Mode.</summary>
    private async void RunGamingCheckAsync()
    {
        var button = check;
        var panel = results;
        // The button stays disabled until ShowGamingCheck runs, so a second click cannot start an
        // overlapping check.
        if (button.IsDisposed || !button.Enabled) return;
        button.Enabled = false;
        button.Text = "Sprawdzam…";
        IReadOnlyList<GamingCheck.Item> items;
        try
        {
            var source = GamingCheckSource();
            // The source is built on the calling thread, and only GamingCheck.Run moves to the
            // thread pool.
            items = await Task.Run(() => GamingCheck.Run(source));
        }
        catch (Exception ex)
        {
            // A failure becomes a single Info row carrying the message, so the panel is still
            // rebuilt and the button re-enabled.
            items = [new("error", GamingCheck.Verdict.Info, "Sprawdzenie", "Nie odczytano: " + ex.Message, null, null)];
        }
        if (panel.IsDisposed) return;
        // If the continuation is not on the panel's thread, BeginInvoke marshals the rebuild
        // there.
        if (panel.InvokeRequired) panel.BeginInvoke((Action)(() => ShowGamingCheck(items)));
        else ShowGamingCheck(items);
    }
    private void ShowGamingCheck(IReadOnlyList<GamingCheck.Item> items)
    {
        var panel = results;
        if (panel.IsDisposed || check.IsDisposed) return;
        check.Enabled = true;
        check.Text = "Sprawdź ponownie";
        panel.SuspendLayout();
        // ToArray snapshots the rows first, because disposing a WinForms control also removes it
        // from panel.Controls during the loop.
        foreach (var old in panel.Controls.Cast<Control>().ToArray()) old.Dispose();
        var improvements = items.Count(i => i.Verdict == GamingCheck.Verdict.Improve);
        // With Improve option ids a, a and b, automatic.Length is 2 while improvements is 3.
        var automatic = items.Where(i => i.Verdict == GamingCheck.Verdict.Improve && i.OptionId != null).Select(i => i.OptionId!).Distinct().ToArray();
        var score = GamingCheck.Score(items);
        scoreRing.Score = score;
        // The 85 threshold matches ScoreRing.Tone. One improvement with a score of 90 gives
        // "Prawie wszystko gotowe", and zero improvements wins at any score.
        scoreTitle.Text = UiText.Translate(improvements == 0 ? "Komputer jest gotowy do gry" : score >= 85 ? "Prawie wszystko gotowe" : "Warto odświeżyć PC");
        scoreText.Text = UiText.Translate(improvements == 0
            ? "Wszystko, co sprawdzamy, jest ustawione dobrze."
            : $"Do poprawy: {improvements}. "
            + (automatic.Length > 0 ? $"Aplikacja może poprawić {automatic.Length} od razu — zobaczysz podgląd." : "Pozostałe zmienisz ręcznie — szczegóły poniżej."));
        recommend.Visible = automatic.Length > 0;
        recommend.Text = UiText.Translate("Wykonaj zalecane") + " (" + automatic.Length + ")";
        recommend.Width = TextRenderer.MeasureText(recommend.Text, recommend.Font).Width + UiTheme.Px(this, 48);
        lastItems = items;
        foreach (var item in items)
        {
            Button? action = null;
            if (item.Verdict == GamingCheck.Verdict.Improve && item.Page is { } page)
            {
                var option = item.OptionId;
                // Only Improve items that have a page get a button. It opens the page when there
                // is no option id and applies the option when there is one.
                action = option == null ? Button("Zmień", () => OpenShortcut(page)) : Button("Popraw", async () => await RunGamingCheckOptionsAsync(option));
            }
            panel.Controls.Add(new GamingCheckRow(item.Verdict, UiText.Translate(item.Title), UiText.Translate(item.Detail), action, UiFont(10f, FontStyle.Bold), UiFont(9.4f)) { Name = "gaming-check-" + item.Id });
        }
        panel.ResumeLayout(true);
        // Re-sizes the current page, when it is a FlowLayoutPanel, to the rebuilt rows.
        if (body.Controls.Count > 0 && body.Controls[0] is FlowLayoutPanel page2) ResizePage(page2);
    }
    /// <summary>Applies one or more verified gaming recommendations from the checklist through the basic profile's review.</summary>
    private async Task RunGamingCheckOptionsAsync(params string[] options)
    {
        var message = await Work(() =>
        {
            GamingCheck.Apply(changes, options.Distinct().ToArray());
            return "Dodano zalecenia do profilu Podstawowego. Sprawdź podgląd zmian.";
        });
        // Nothing changes in Windows before the profile's review is accepted.
        if (message != null) await SetWizardModuleAsync("basic", true);
        if (!IsDisposed) RunGamingCheckAsync();
    }
    /// <summary>Raises the chosen game instance to AboveNormal as an owned change that can be undone.</summary>
    private async void BoostGame(DetectedGame item) => await Work(async () =>
    {
        await Task.Run(() => UniversalGameDetector.BoostGameProcess(changes, item));
        RefreshActiveGamesUi(false);
    }, "Sprawdzono AboveNormal dla wybranej instancji gry. Własną zmianę można cofnąć w Historii.", false);
    /// <summary>Undoes the manual change owned by this game.</summary>
    private async void RestoreGameChange(DetectedGame item) => await Work(async () =>
    {
        // Restores only the change owned under "game-manual:" plus this game's identity.
        await Task.Run(() => changes.RestoreOwned("game-manual:" + item.Identity));
        RefreshActiveGamesUi(false);
    }, "Cofnięto własną ręczną zmianę tej gry.", false);
    private GlassPanel header = new() { Name = "dashboard-header" };
    private FlowLayoutPanel texts = Panel();
    private IReadOnlyList<GamingCheck.Item>? lastItems;
    /// <summary>
    /// Stays true while Arrange runs, so a nested call returns at once.
    /// </summary>
    private bool arranging;
    private Button check = new() { Text = "Sprawdź komputer", Name = "gaming-check", TabStop = true, AccessibleName = UiText.Translate("Sprawdź komputer") };
    private Button recommend = null!;
    /// <summary>
    /// A non-null RecommendedOverride result replaces the default set of distinct Improve option
    /// ids. The method does nothing before the first check fills lastItems.
    /// </summary>
    private async Task RunGamingCheckOptionsAsync() { if (lastItems != null) await RunGamingCheckOptionsAsync(RecommendedOverride?.Invoke(lastItems) ?? lastItems.Where(i => i.Verdict == GamingCheck.Verdict.Improve && i.OptionId != null).Select(i => i.OptionId!).Distinct().ToArray()); }
    private ScoreRing scoreRing = null!;
    private Label scoreText = Label("", 9.4f), scoreTitle = Label("", 10f, true);
    private FlowLayoutPanel results = Panel();
    private void Arrange()
    {
        if (arranging) return;
        arranging = true;
        try
        {
            scoreRing.Location = Point.Empty;
            var left = scoreRing.Width + UiTheme.Px(this, 18);
            // The width is at least P(160). A MaximumSize height of 0 caps only the width.
            var width = Math.Max(UiTheme.Px(this, 160), header.Width - left);
            scoreTitle.MaximumSize = new Size(width, 0);
            scoreText.MaximumSize = new Size(width, 0);
            texts.Location = new Point(left, UiTheme.Px(this, 10));
            // Forces layout now so that texts.Bottom is current. For example, a ring bottom of 120
            // and a texts bottom of 100 give a header height of 124 at 100% scale.
            texts.PerformLayout();
            var desired = Math.Max(scoreRing.Bottom, texts.Bottom) + UiTheme.Px(this, 4);
            if (header.Height != desired) header.Height = desired;
        }
        finally
        {
            arranging = false;
        }
    }
}
