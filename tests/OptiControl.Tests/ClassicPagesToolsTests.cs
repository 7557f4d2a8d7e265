using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace OptiControl.Tests;

/// <summary>
/// Pages of the classic window, each opened as a user opens it and driven through its main button,
/// under Xvfb and Mono. Where a page reaches Windows, the test checks the page's own error.
/// </summary>
public class ClassicPagesToolsTests
{
    /// <summary>
    /// The window as program.cs builds it (data dir, no licence, journal), in the silent mode of the
    /// built-in checks so no dialog blocks; operation reports are collected instead of toasts.
    /// </summary>
    sealed class Window : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        public readonly string Dir = TestDirectory.Create();
        public readonly MainForm Form;
        public readonly List<(string Text, bool Error)> Reports = [];
        readonly NativePageHost host;
        readonly SynchronizationContext? previous = SynchronizationContext.Current;

        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts to the thread that first used it (and each new
        /// control installs it again); xunit may run this test on another thread, so awaits inside the
        /// window post to the form itself, as on the program's one UI thread.
        /// </summary>
        sealed class FormContext(Control form) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object? state) => form.BeginInvoke(callback, state);
            public override SynchronizationContext CreateCopy() => this;
        }

        public Window(string key)
        {
            UiText.Initialize(Dir);
            License.Initialize(Dir);
            Form = new MainForm(new ChangeManager(new ChangeStore(Dir), () => false, Platform.TargetFor));
            Form.ConfigureSilentChecks();
            Form.OperationFeedback = (text, error) => Reports.Add((text, error));
            Form.Show();
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new FormContext(Form));
            Form.SetSimpleView(false, false);
            host = Walk(Form).OfType<NativePageHost>().Single();
            Open(key);
        }

        static IEnumerable<Control> Walk(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Walk(c))).ToList();
        public IEnumerable<Control> Page => Walk(host);
        public bool Shows(string text) => Page.Any(c => c.Text == text);
        public string Status => ((Label)typeof(MainForm).GetField("status", Private)!.GetValue(Form)!).Text;
        public T Find<T>(string name) where T : Control => Page.OfType<T>().Single(c => c.AccessibleName == name);

        /// <summary>Sidebar button of the page; pages without one open through their palette shortcut.</summary>
        public void Open(string key)
        {
            var before = host.Controls.Count > 0 ? host.Controls[0] : null;
            if (Walk(Form).OfType<NavigationButton>().FirstOrDefault(b => (string?)b.Tag == key) is { } button) button.PerformClick();
            else typeof(MainForm).GetMethod("OpenShortcut", Private)!.Invoke(Form, [key]);
            Until(() => host.Controls.Count > 0 && host.Controls[0] != before && host.Controls[0].Visible);
        }

        /// <summary>Clicks the page's button with this text and waits for the window's operation to end.</summary>
        public void Click(string text)
        {
            Page.OfType<Button>().First(b => b.Text == text).PerformClick();
            Until(() => !Form.IsBusy && host.Controls.Count > 0 && host.Controls[0].Visible);
            Pump(100);
        }

        public void Until(Func<bool> done, int ms = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < ms) Pump(10);
            Assert.True(done(), "timed out; status: " + Status);
        }

        static void Pump(int ms) { Application.DoEvents(); Thread.Sleep(ms); Application.DoEvents(); }

        public void Dispose() { Form.Close(); Form.Dispose(); SynchronizationContext.SetSynchronizationContext(previous); WindowsFormsSynchronizationContext.AutoInstall = true; }
    }

    [Fact]
    public void KeyboardSavesTheFilterKeysProfileInTheRegistryAndUndoesIt()
    {
        using var w = new Window("keyboard");
        // The SystemParametersInfo card reports its Windows error; the registry card below still works.
        Assert.True(w.Shows("Odczyt klawiatury niedostępny"));
        var target = new KeyboardResponseTarget();
        var before = target.Read();
        w.Click("Zapisz profil 150/15 ms");
        using (var key = Registry.CurrentUser.OpenSubKey(KeyboardResponseTarget.Key))
            Assert.Equal(["150", "15", "27", "0", "0"], KeyboardResponseTarget.ValueNames.Select(n => key?.GetValue(n) as string));
        Assert.Equal("keyboard-response", Assert.Single(w.Form.PendingChanges()).Kind);
        w.Click("Cofnij zapis profilu");
        Assert.Empty(w.Form.PendingChanges());
        Assert.True(target.Equivalent(before, target.Read()));
    }

    [Fact]
    public void MouseShowsOnlyItsWindowsReadErrorAndOffersNoChange()
    {
        using var w = new Window("mouse");
        Assert.True(w.Shows("Brak odczytu"));
        Assert.DoesNotContain(w.Page.OfType<Button>(), b => b.Text.StartsWith("Zastosuj", StringComparison.Ordinal));
    }

    [Fact]
    public void TimerRequestReportsTheWindowsApiErrorAndLeavesNoRequest()
    {
        using var w = new Window("timer");
        Assert.True(w.Page.OfType<Label>().Any(l => l.Text.StartsWith("Odczyt niedostępny: ", StringComparison.Ordinal)));
        w.Click("Włącz żądanie 0,5 ms");
        Assert.StartsWith("⚠ Nie wykonano całej operacji: ", w.Status);
        Assert.Contains(w.Reports, r => r.Error);
        Assert.Empty(w.Form.PendingChanges());
        Assert.False(Platform.TimerService.IsActive);
    }

    [Fact]
    public void ProcessesSetsTheChosenPriorityOnTheSelectedProcessThroughTheJournal()
    {
        using var child = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        try
        {
            using var w = new Window("processes");
            var grid = w.Page.OfType<DataGridView>().Single();
            w.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(r => (int?)r.Cells["Id"].Value == child.Id));
            grid.ClearSelection();
            grid.Rows.Cast<DataGridViewRow>().Single(r => (int?)r.Cells["Id"].Value == child.Id).Selected = true;
            w.Page.OfType<ComboBox>().Single(c => c.Items.Contains("BelowNormal (16384) · Tło / Ograniczony")).SelectedIndex = 2;
            w.Click("Zastosuj priorytet");
            child.Refresh();
            Assert.Equal(ProcessPriorityClass.BelowNormal, child.PriorityClass);
            var record = Assert.Single(w.Form.PendingChanges());
            Assert.Equal(("priority", child.Id + ":" + child.StartTime.ToUniversalTime().Ticks), (record.Kind, record.Target));
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void PowerUltimatePlanReportsThePowerApiErrorAndChangesNothing()
    {
        using var w = new Window("power");
        w.Click("Dodaj i włącz plan Najwyższa wydajność");
        Assert.Contains(w.Reports, r => r.Error && r.Text.Contains("powrprof"));
        Assert.Empty(w.Form.PendingChanges());
    }

    [Fact]
    public void MemoryReleaseReportsWhyTheStandbyListWasNotCleared()
    {
        using var w = new Window("memory");
        w.Click("Zwolnij pamięć RAM");
        // Without admin mode the lists are not read; with it, the Windows memory API fails here.
        if (Platform.IsAdmin) Assert.Equal("⚠ Nie wykonano całej operacji: " + Assert.Single(w.Reports, r => r.Error).Text, w.Status);
        else Assert.True(w.Shows(RamRelease.Describe(new(RamRelease.Outcome.NeedsAdmin, null, null))));
    }

    [Fact]
    public void SettingsSavesTheChosenThemeToTheDataFolderBeforeRestarting()
    {
        using var w = new Window("settings");
        var restarted = false;
        w.Form.ThemeRestart = () => restarted = true;
        w.Find<ComboBox>("Motyw").SelectedIndex = 1;
        w.Find<ComboBox>("Kolor akcentu").SelectedIndex = 3;
        w.Find<ComboBox>("Szkło ramki okna").SelectedIndex = 2;
        w.Click("Zastosuj wygląd i uruchom ponownie");
        Assert.True(restarted);
        var saved = File.ReadAllText(Path.Combine(w.Dir, "theme.json"));
        Assert.All(new[] { "\"dark\"", "\"orange\"", "\"none\"" }, value => Assert.Contains(value, saved));
    }

    [Fact]
    public void AboutOpensTheCockpitAndThePremiumPageItNames()
    {
        using var w = new Window("settings");
        w.Click("O aplikacji");
        w.Click("Otwórz Kokpit");
        Assert.True(w.Shows("Kokpit gracza"));
        w.Open("settings");
        w.Click("O aplikacji");
        w.Click("Optymalizacja Premium");
        Assert.True(w.Shows("OBSZAR ROBOCZY / LICENCJA"));
    }

    [Fact]
    public void FiveMStartWithoutAGameProcessSaysSoAndChangesNothing()
    {
        using var w = new Window("fivem");
        w.Click("Start profilu FiveM");
        Assert.Contains(("Najpierw wybierz proces gry — Uruchom FiveM i odśwież procesy.", true), w.Reports);
        Assert.Empty(w.Form.PendingChanges());
        w.Click("Sieć i transfer");
        w.Click("Ustawienia DNS");
        Assert.True(w.Shows("Sieć i DNS"));
    }

    [Fact]
    public void FpsCaptureOfAChosenProcessStopsAtTheMissingPresentMon()
    {
        using var child = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        try
        {
            using var w = new Window("fps");
            // What "Wybierz grę…" (a modal picker) adds to the list.
            var games = w.Find<ComboBox>("Wybierz grę do pomiaru");
            games.SelectedIndex = games.Items.Add(PriorityTarget.List().Single(p => p.Id == child.Id));
            var output = w.Page.OfType<TextBox>().Single(t => t.Text == "Uruchom pomiar, aby zobaczyć wyniki.");
            w.Click("Start pomiaru FPS");
            w.Until(() => output.Text == "Pomiar nie został ukończony: Brak dołączonego narzędzia PresentMon.");
            Assert.True(w.Page.OfType<Button>().Single(b => b.Text == "Start pomiaru FPS").Enabled);
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void HardwareDisplayReadShowsTheWindowsErrorAndKeepsApplyOff()
    {
        using var w = new Window("hardware");
        w.Click("Odczytaj ekrany i dostępne Hz");
        w.Until(() => w.Page.OfType<Label>().Any(l => l.Text.StartsWith("Nie odczytano ekranów: ", StringComparison.Ordinal)));
        Assert.Empty(w.Find<ComboBox>("Wybierz ekran").Items);
        Assert.False(w.Page.OfType<Button>().Single(b => b.Text == "Zastosuj wybrane Hz").Enabled);
        Assert.Empty(w.Form.PendingChanges());
    }

    [Fact]
    public void AddonsCommitsTheCrosshairSavesItAsProfileAndReportsTheOverlayError()
    {
        using var w = new Window("addons");
        w.Find<NumericUpDown>("Rozmiar").Value = 20;
        w.Click("Zastosuj");
        Assert.Equal(20, w.Form.CrosshairSettingsForShell.Size);
        w.Click("Zapisz jako profil");
        var saved = Json.Decode<Dictionary<string, CrosshairSettings>>(File.ReadAllText(Path.Combine(w.Dir, "crosshair-presets.json")));
        Assert.Equal(20, saved["Mój celownik"].Size);
        w.Click("Pokaż / ukryj celownik");
        Assert.StartsWith("Nakładka niedostępna: ", w.Status);
    }

    [Fact]
    public void LockedPagesAndProfilesStayLockedWithoutALicence()
    {
        using var w = new Window("settings");
        foreach (var key in new[] { "pro-opt", "peripherals", "tweaks", "system", "tools", "hardware-tools", "windows-tools" })
        {
            w.Open(key);
            Assert.True(w.Shows("OBSZAR ROBOCZY / LICENCJA"), key);
            Assert.Empty(w.Page.OfType<Button>());
        }
        foreach (var module in new[] { "pro", "peripherals" })
        {
            var enable = w.Form.SetModuleFromShellAsync(module, true, _ => true);
            w.Until(() => enable.IsCompleted);
            Assert.Contains("wymaga licencji", w.Status);
            var autostart = w.Form.SetWizardAutostartAsync(module, true);
            w.Until(() => autostart.IsCompleted);
            Assert.Contains("wymaga licencji", w.Status);
            var stored = new WizardSettingsStore(w.Dir).Load().Module(module);
            Assert.False(stored.Enabled || stored.Autostart, module);
        }
        Assert.Empty(w.Form.PendingChanges());
    }
}
