/*
 * Drives each page of the classic window through its sidebar key and main button. It then checks
 * the effect in the current user's registry, in the change journal at w.Changes.Store, in files
 * under the temp folder, or in the page's own labels and status line. Tests that touch a registry
 * value first read it with Value, then force a known starting state with Set, and put the first
 * value back in a finally block. OnScreen compares a control's own rendering with a capture of the
 * real screen, so a test can wait until a page has actually been painted.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace OptiControl.Tests;

/// <summary>
/// Each page opened from the sidebar of the classic window and its main action clicked as a user
/// clicks it; the effect is read where the code puts it (Mono's registry, the journal, a file, the
/// page's own status line where the step reaches Windows). Then the rules the pages rest on: one
/// operation at a time, a cancelled review, the undo from History.
/// </summary>
public class ClassicPageTests
{
    /// <summary>
    /// Registry key and value names under the current user. The game-mode and Chrome-policy tests
    /// read, force and restore these values.
    /// </summary>
    const string GameBar = @"Software\Microsoft\GameBar", GameMode = "AutoGameModeEnabled";
    const string Chrome = @"Software\Policies\Google\Chrome", ChromeBackground = "BackgroundModeEnabled";

    /// <summary>
    /// Returns null both when the key is missing and when the value is. A null "before" therefore
    /// means the value must be deleted again on restore.
    /// </summary>
    static object? Value(string key, string name) { using var k = Registry.CurrentUser.OpenSubKey(key); return k?.GetValue(name); }
    static void Set(string key, string name, object? value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(key);
        // A null value deletes the name, and false suppresses the error if it is already absent.
        // This lets the finally blocks restore a value that did not exist before the test.
        if (value is null) k.DeleteValue(name, false); else k.SetValue(name, value);
    }

    /// <summary>Whether the control's pixels on the screen are (nine in ten) the ones it paints.</summary>
    static bool OnScreen(Control control)
    {
        // Renders the control off screen into one bitmap and copies the same area of the real
        // screen into another, both at the control's size.
        using var painted = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(painted, new Rectangle(Point.Empty, painted.Size));
        using var screen = new Bitmap(control.Width, control.Height);
        using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(control.PointToScreen(Point.Empty), Point.Empty, screen.Size);
        var same = 0;
        for (var y = 0; y < screen.Height; y++)
            for (var x = 0; x < screen.Width; x++)
            {
                Color a = painted.GetPixel(x, y), b = screen.GetPixel(x, y);
                // Two pixels count as the same when the summed absolute difference of their red,
                // green and blue channels is below 30. For example, (100,100,100) against
                // (110,105,108) differs by 23 and counts.
                if (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 30) same++;
            }
        // Integer form of same/total > 0.9, with no division. On a 100×50 control of 5000 pixels,
        // more than 4500 must match.
        return same * 10 > screen.Width * screen.Height * 9;
    }

    [Fact]
    public void DashboardDiagnosticsReadsTheJournalAndReportsWhatWindowsRefused()
    {
        using var w = new ClassicWindow();
        w.Open("dashboard");
        var progress = w.Find<Label>(l => l.Name == "dashboard-scan-status");
        ClassicWindow.Click(w.Button("Uruchom diagnostykę"));
        // Waits until the status label starts with its completion word, which only appears once
        // the journal read is done.
        w.Pump(() => progress.Text.StartsWith("Diagnostyka"));
        Assert.StartsWith("Diagnostyka zakończona: odczytano", progress.Text);
        // [1-9] requires the count after the label to start with a nonzero digit, so at least one
        // read must have been refused.
        Assert.Matches(@"brak odczytu: [1-9]", progress.Text);
        // The dashboard must also state that the journal holds no unfinished changes.
        Assert.Contains(w.Controls, c => c.Text == "Brak niedokończonych zmian");
    }

    [Fact]
    public void GamerCheckOffersGameModeAndItsFixTurnsItOnThroughTheBasicProfile()
    {
        var before = Value(GameBar, GameMode);
        // Forcing game mode to 0 makes the check find something to fix, whatever the machine's
        // setting was.
        Set(GameBar, GameMode, 0);
        try
        {
            using var w = new ClassicWindow();
            w.Open("gamer");
            ClassicWindow.Click(w.Button("Sprawdź komputer"));
            w.Pump(() => w.Controls.Any(c => c.Name == "gaming-check-game-mode"));
            // The fix is the only Button among the descendants of the check row. Single fails if
            // the row has none or several.
            var fix = ClassicWindow.Walk(w.Find<Control>(c => c.Name == "gaming-check-game-mode")).OfType<Button>().Single();
            w.Run(fix);
            Assert.Equal(1, Value(GameBar, GameMode));
            // The fix goes through the basic wizard profile. This is shown by one journal record
            // owned by wizard:basic and by the stored basic module being enabled.
            var record = w.Changes.Store.Records.Single();
            Assert.Equal(("wizard:basic", "Applied"), (record.OperationOwner, record.Status));
            Assert.True(new WizardSettingsStore(w.Dir).Load().Module("basic").Enabled);
        }
        finally { Set(GameBar, GameMode, before); }
    }

    [Fact]
    public void BasicProfileSwitchAppliesTheReviewedOptionAndTurningItOffRestoresIt()
    {
        var before = Value(GameBar, GameMode);
        Set(GameBar, GameMode, 0);
        try
        {
            string? review = null;
            var accept = false;
            // The review override saves the text it was shown and answers with the current value
            // of accept. This lets the same window reject a review first and accept one later.
            using var w = new ClassicWindow(f => f.WizardReviewOverride = text => { review = text; return accept; });
            w.Open("basic-opt");
            // Turning on the game-mode row gives the basic profile an option to apply, which makes
            // CanStart true.
            w.Find<WizardSettingRow>(r => (string?)r.Tag == "game-mode").Toggle();
            var master = w.Find<WizardMasterCard>();
            // The head card shows on screen, not the pixels of the page shown before.
            w.Pump(() => OnScreen(master));
            Assert.True(master.CanStart);
            // A cancelled review changes nothing and the switch goes back off.
            w.Run(() => master.TogglePart(0));
            Assert.NotNull(review);
            Assert.False(master.MasterEnabled);
            Assert.Empty(w.Changes.Store.Records);
            Assert.False(new WizardSettingsStore(w.Dir).Load().Module("basic").Enabled);
            (accept, review) = (true, null);
            // Clearing the reports lets the wait conditions count only what the next toggles add:
            // more than zero after turning on, more than one after turning off.
            w.Reports.Clear();
            // The second delegate is the condition Run waits for: the switch is on and a report
            // has arrived.
            w.Run(() => master.TogglePart(0), () => master.MasterEnabled && w.Reports.Count > 0);
            Assert.Contains("Włącz Tryb gry Windows", review);
            Assert.Equal(1, Value(GameBar, GameMode));
            Assert.Equal(("wizard:basic", "Applied"), (w.Changes.Store.Records.Single().OperationOwner, w.Changes.Store.Records.Single().Status));
            // Turning the switch off writes back 0. The same single record changes to Restored
            // rather than a second record being added.
            w.Run(() => master.TogglePart(0), () => !master.MasterEnabled && w.Reports.Count > 1);
            Assert.Equal(0, Value(GameBar, GameMode));
            Assert.Equal("Restored", w.Changes.Store.Records.Single().Status);
        }
        finally { Set(GameBar, GameMode, before); }
    }

    [Fact]
    public void StorageScanListsOnlyOldFilesOfTheChosenCategory()
    {
        // The folder the cleanup service names for the user TEMP category. made records whether
        // this test creates it, so finally removes it only then and only if it is empty.
        var temp = CleanupService.DefaultRoots()["TEMP użytkownika"];
        var made = !Directory.Exists(temp);
        var dir = Path.Combine(temp, "optictl-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var old = Path.Combine(dir, "old.tmp");
        var fresh = Path.Combine(dir, "fresh.tmp");
        File.WriteAllText(old, "x");
        File.WriteAllText(fresh, "y");
        // old is dated ten days back while fresh keeps the current time, so the scan's age rule
        // must keep the first and leave out the second.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
        try
        {
            using var w = new ClassicWindow();
            w.Open("storage");
            // The checkbox tag matches the DefaultRoots key, so only that category is selected for
            // the scan.
            ClassicWindow.Click(w.Find<CheckBox>(b => (string?)b.Tag == "TEMP użytkownika"));
            var summary = w.Find<Label>(l => l.Name == "cleanup-summary");
            ClassicWindow.Click(w.Button("Przeskanuj zaznaczone"));
            w.Pump(() => summary.Text.StartsWith("Do kwarantanny"));
            var files = w.Find<TextBox>(t => t.Name == "cleanup-files").Lines;
            Assert.Contains(old, files);
            Assert.DoesNotContain(fresh, files);
        }
        finally
        {
            Directory.Delete(dir, true);
            if (made && !Directory.EnumerateFileSystemEntries(temp).Any()) Directory.Delete(temp);
        }
    }

    [Fact]
    public void DebloatScanReportsThatWindowsPackagesCannotBeListed()
    {
        using var w = new ClassicWindow();
        w.Open("debloat");
        // The status label is found by its hint text before the scan. The test's only check is the
        // wait for the same label to switch to the failure prefix.
        var status = w.Find<Label>(l => l.Text.StartsWith("Przeskanuj aplikacje, a następnie"));
        ClassicWindow.Click(w.Button("Przeskanuj aplikacje"));
        w.Pump(() => status.Text.StartsWith("Skan nie powiódł się: "));
    }

    [Fact]
    public void StartupPriorityIsAppliedToTheChosenProcessThroughTheJournal()
    {
        // A real sleep process gives a live PID to select in the grid. finally kills it.
        using var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            using var w = new ClassicWindow();
            // Reaches the page through the Ctrl+3 shortcut, then waits until the process grid
            // lists the child.
            w.Key(Keys.Control | Keys.D3);
            var grid = w.Find<DataGridView>();
            w.Pump(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (int)r.Cells["Id"].Value == child.Id));
            grid.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Cells["Id"].Value == child.Id).Selected = true;
            const string belowNormal = "BelowNormal (16384) · Tło / Ograniczony";
            w.Find<ComboBox>(c => c.Items.Contains(belowNormal)).SelectedItem = belowNormal;
            w.Run(w.Button("Zastosuj priorytet"));
            child.Refresh();
            Assert.Equal(ProcessPriorityClass.BelowNormal, child.PriorityClass);
            var record = w.Changes.Store.Records.Single();
            // The journal target is the PID joined with the start time in UTC ticks. A later
            // process reusing the same PID therefore produces a different target string.
            Assert.Equal(("priority", "Applied", child.Id + ":" + child.StartTime.ToUniversalTime().Ticks), (record.Kind, record.Status, record.Target));
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void CockpitGameThatHasExitedIsReportedWhenItsPriorityIsReverted()
    {
        using var game = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        // Adds "sleep" to the shared static game list under the list's own lock. finally removes
        // it again, so the entry does not outlive this test.
        lock (UniversalGameDetector.CustomGames) UniversalGameDetector.CustomGames.Add("sleep");
        try
        {
            using var w = new ClassicWindow();
            w.Open("gamer:2");
            ClassicWindow.Click(w.Button("Odczytaj gry"));
            w.Pump(() => w.Controls.Any(c => c.Text == "Cofnij ręczny priorytet tej gry"));
            // The game exits after the cockpit listed it, so reverting its priority finds the
            // process gone and must say so in the status.
            game.Kill();
            game.WaitForExit();
            ClassicWindow.Click(w.Button("Cofnij ręczny priorytet tej gry"));
            Assert.StartsWith("Nie zmieniono priorytetu gry: ", w.Status);
        }
        finally { lock (UniversalGameDetector.CustomGames) UniversalGameDetector.CustomGames.Remove("sleep"); }
    }

    [Fact]
    public void AppTweakSwitchWritesThePolicyAndSwitchingBackRemovesIt()
    {
        var before = Value(Chrome, ChromeBackground);
        Set(Chrome, ChromeBackground, null);
        try
        {
            // The override reports only Google Chrome as installed, so the Chrome tweak is offered
            // whatever is installed on the machine.
            using var w = new ClassicWindow(f => f.AppInstalledOverride = app => app == "Google Chrome");
            w.Open("app-tweaks");
            var toggle = w.Find<FluentToggleSwitch>();
            // The toggle becomes enabled only after the page has finished checking installed apps.
            w.Pump(() => toggle.Enabled);
            w.Run(toggle, () => toggle.Enabled && w.Reports.Count > 0);
            // Turning the tweak on writes 0 for the background-mode policy. Turning it off deletes
            // the value, so restoring means absence, not 1.
            Assert.Equal(0, Value(Chrome, ChromeBackground));
            Assert.True(toggle.Checked);
            Assert.Equal("Applied", w.Changes.Store.Records.Single().Status);
            w.Run(toggle, () => toggle.Enabled && w.Reports.Count > 1);
            Assert.Null(Value(Chrome, ChromeBackground));
            Assert.Equal("Restored", w.Changes.Store.Records.Single().Status);
        }
        finally { Set(Chrome, ChromeBackground, before); }
    }

    [Fact]
    public void NetworkProbeMeasuresTheTypedHost()
    {
        using var w = new ClassicWindow();
        w.Open("network");
        // The host box is found by its default address before localhost is typed in.
        var host = w.Find<TextBox>(t => t.Text == "1.1.1.1");
        host.Text = "localhost";
        var result = w.Find<Label>(l => l.Text.StartsWith("Pełny test 8 prób ICMP"));
        ClassicWindow.Click(w.Button("Wykonaj 8 prób ICMP"));
        // The wait ends once the result label has left both its initial hint and its in-progress
        // text.
        w.Pump(() => !result.Text.StartsWith("Pełny test") && !result.Text.StartsWith("Wykonuję"));
        // Expects all eight ICMP replies from localhost to arrive.
        Assert.StartsWith("Host: localhost · localhost · odebrano 8/8", result.Text);
    }

    [Fact]
    public void ChangeMadeOnAPageIsUndoneFromTheHistoryPage()
    {
        var before = Value(Chrome, ChromeBackground);
        Set(Chrome, ChromeBackground, null);
        try
        {
            using var w = new ClassicWindow(f => f.AppInstalledOverride = app => app == "Google Chrome");
            w.Open("app-tweaks");
            var toggle = w.Find<FluentToggleSwitch>();
            w.Pump(() => toggle.Enabled);
            w.Run(toggle);
            Assert.Equal(0, Value(Chrome, ChromeBackground));
            // Open returns the page object it shows, which is kept here to compare against after
            // the undo.
            var page = w.Open("safety");
            var row = w.Find<NativeHistoryRow>();
            // Run waits until the window shows a page object other than this one, meaning the
            // history page was rebuilt after the undo.
            w.Run(ClassicWindow.Walk(row).OfType<Button>().Single(b => b.Text == "Cofnij"), () => w.Page != page);
            Assert.Null(Value(Chrome, ChromeBackground));
            Assert.Equal("Restored", w.Changes.Store.Records.Single().Status);
            Assert.StartsWith("✓ Cofnięto zmianę: ", w.Status);
            // The rebuilt row offers no undo button any more.
            Assert.Empty(ClassicWindow.Walk(w.Find<NativeHistoryRow>()).OfType<Button>().Where(b => b.Text == "Cofnij"));
        }
        finally { Set(Chrome, ChromeBackground, before); }
    }

    [Fact]
    public void PageAskedForWhileAnOperationRunsIsShownWhenItEnds()
    {
        var before = Value(Chrome, ChromeBackground);
        Set(Chrome, ChromeBackground, null);
        try
        {
            using var w = new ClassicWindow(f => f.AppInstalledOverride = app => app == "Google Chrome");
            var tweaks = w.Open("app-tweaks");
            var toggle = w.Find<FluentToggleSwitch>();
            w.Pump(() => toggle.Enabled);
            // Click rather than Run, so the operation is still in progress when the next lines
            // run.
            ClassicWindow.Click(toggle);
            Assert.True(w.Busy);
            ClassicWindow.Click(ClassicWindow.Walk(w.Form).OfType<NavigationButton>().Single(b => (string)b.Tag == "dashboard"));
            // Asking for the dashboard while busy leaves the tweaks page in place.
            Assert.Same(tweaks, w.Page);
            // Once the operation ends, the deferred request is shown. That is the dashboard, which
            // lists the title of the record just added.
            w.Pump(() => !w.Busy && w.Page != tweaks);
            Assert.Contains(w.Controls, c => c.Text == "Uruchom diagnostykę");
            Assert.Contains(w.Controls, c => c.Text == w.Changes.Store.Records.Single().Title);
        }
        finally { Set(Chrome, ChromeBackground, before); }
    }
}
