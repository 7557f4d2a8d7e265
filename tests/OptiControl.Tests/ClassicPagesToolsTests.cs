/*
 * Opens more pages of the classic window and presses their buttons. Many of these steps reach
 * Windows calls that fail here, so the tests check the error each page shows and that the
 * pending-change list stays empty. Where a page does write something, such as the keyboard
 * registry profile, theme.json or the crosshair presets, the test checks the stored values. For
 * the keyboard it also checks that undo returns to the values read before. The licence test covers
 * both routes: opening locked pages, and the shell methods that enable modules and autostart.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace OptiControl.Tests;

/// <summary>
/// Pages of the classic window, each opened as a user opens it and driven through its main button,
/// under Xvfb and Mono. Where a page reaches Windows, the test checks the page's own error.
/// </summary>
public class ClassicPagesToolsTests
{
    [Fact]
    public void KeyboardSavesTheFilterKeysProfileInTheRegistryAndUndoesIt()
    {
        using var w = new ClassicWindow();
        w.Open("keyboard");
        // The SystemParametersInfo card reports its Windows error; the registry card below still works.
        Assert.True(w.Shows("Odczyt klawiatury niedostępny"));
        var target = new KeyboardResponseTarget();
        // The values read before saving are later compared with Equivalent rather than exact
        // equality.
        var before = target.Read();
        w.Press("Zapisz profil 150/15 ms");
        using (var key = Registry.CurrentUser.OpenSubKey(KeyboardResponseTarget.Key))
            Assert.Equal(["150", "15", "27", "0", "0"], KeyboardResponseTarget.ValueNames.Select(n => key?.GetValue(n) as string));
        // Saving adds exactly one pending change, of kind keyboard-response. The undo press must
        // remove it.
        Assert.Equal("keyboard-response", Assert.Single(w.Form.PendingChanges()).Kind);
        w.Press("Cofnij zapis profilu");
        Assert.Empty(w.Form.PendingChanges());
        Assert.True(target.Equivalent(before, target.Read()));
    }

    [Fact]
    public void MouseShowsOnlyItsWindowsReadErrorAndOffersNoChange()
    {
        using var w = new ClassicWindow();
        w.Open("mouse");
        Assert.True(w.Shows("Brak odczytu"));
        // No button whose text begins with the apply word may appear. Ordinal comparison avoids
        // culture rules.
        Assert.DoesNotContain(w.Controls.OfType<Button>(), b => b.Text.StartsWith("Zastosuj", StringComparison.Ordinal));
    }

    [Fact]
    public void TimerRequestReportsTheWindowsApiErrorAndLeavesNoRequest()
    {
        using var w = new ClassicWindow();
        w.Open("timer");
        Assert.True(w.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Odczyt niedostępny: ", StringComparison.Ordinal)));
        w.Press("Włącz żądanie 0,5 ms");
        // The request fails before it takes effect. The status has the incomplete-operation
        // prefix, an error report exists, nothing is pending and the timer service is inactive.
        Assert.StartsWith("⚠ Nie wykonano całej operacji: ", w.Status);
        Assert.Contains(w.Reports, r => r.Error);
        Assert.Empty(w.Form.PendingChanges());
        Assert.False(Platform.TimerService.IsActive);
    }

    [Fact]
    public void PowerUltimatePlanReportsThePowerApiErrorAndChangesNothing()
    {
        using var w = new ClassicWindow();
        w.Open("power");
        w.Press("Dodaj i włącz plan Najwyższa wydajność");
        // The error report must mention powrprof, the Windows power library.
        Assert.Contains(w.Reports, r => r.Error && r.Text.Contains("powrprof"));
        Assert.Empty(w.Form.PendingChanges());
    }

    [Fact]
    public void MemoryReleaseReportsWhyTheStandbyListWasNotCleared()
    {
        using var w = new ClassicWindow();
        w.Open("memory");
        w.Press("Zwolnij pamięć RAM");
        // Without admin mode the lists are not read; with it, the Windows memory API fails here.
        if (Platform.IsAdmin) Assert.Equal("⚠ Nie wykonano całej operacji: " + Assert.Single(w.Reports, r => r.Error).Text, w.Status);
        else Assert.True(w.Shows(RamRelease.Describe(new(RamRelease.Outcome.NeedsAdmin, null, null))));
    }

    [Fact]
    public void SettingsSavesTheChosenThemeToTheDataFolderBeforeRestarting()
    {
        using var w = new ClassicWindow();
        w.Open("settings");
        var restarted = false;
        // Replacing the restart hook makes pressing apply record the call instead of restarting.
        w.Form.ThemeRestart = () => restarted = true;
        // Combo boxes are found by their label text. Indexes 1, 3 and 2 must produce the dark,
        // orange and none values checked in theme.json below.
        w.Find<ComboBox>("Motyw").SelectedIndex = 1;
        w.Find<ComboBox>("Kolor akcentu").SelectedIndex = 3;
        w.Find<ComboBox>("Szkło ramki okna").SelectedIndex = 2;
        w.Press("Zastosuj wygląd i uruchom ponownie");
        Assert.True(restarted);
        var saved = File.ReadAllText(Path.Combine(w.Dir, "theme.json"));
        Assert.All(new[] { "\"dark\"", "\"orange\"", "\"none\"" }, value => Assert.Contains(value, saved));
    }

    [Fact]
    public void AboutOpensTheCockpitAndThePremiumPageItNames()
    {
        using var w = new ClassicWindow();
        w.Open("settings");
        w.Press("O aplikacji");
        w.Press("Otwórz Kokpit");
        Assert.True(w.Shows("Kokpit gracza"));
        // Settings is opened again because the first press left it for the cockpit.
        w.Open("settings");
        w.Press("O aplikacji");
        w.Press("Optymalizacja Premium");
        Assert.True(w.Shows("OBSZAR ROBOCZY / LICENCJA"));
    }

    [Fact]
    public void FiveMStartWithoutAGameProcessSaysSoAndChangesNothing()
    {
        using var w = new ClassicWindow();
        w.Open("fivem");
        w.Press("Start profilu FiveM");
        // Reports are compared as (text, error) tuples, and true marks this one as an error.
        Assert.Contains(("Najpierw wybierz proces gry — Uruchom FiveM i odśwież procesy.", true), w.Reports);
        Assert.Empty(w.Form.PendingChanges());
        w.Press("Sieć i transfer");
        w.Press("Ustawienia DNS");
        Assert.True(w.Shows("Sieć i DNS"));
    }

    [Fact]
    public void FpsCaptureOfAChosenProcessStopsAtTheMissingPresentMon()
    {
        using var child = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false })!;
        try
        {
            using var w = new ClassicWindow();
            w.Open("fps");
            // What "Wybierz grę…" (a modal picker) adds to the list.
            var games = w.Find<ComboBox>("Wybierz grę do pomiaru");
            // Items.Add returns the new item's index, and that index is selected directly.
            games.SelectedIndex = games.Items.Add(PriorityTarget.List().Single(p => p.Id == child.Id));
            var output = w.Find<TextBox>(t => t.Text == "Uruchom pomiar, aby zobaczyć wyniki.");
            w.Press("Start pomiaru FPS");
            w.Pump(() => output.Text == "Pomiar nie został ukończony: Brak dołączonego narzędzia PresentMon.");
            // The start button is enabled again after the failed capture, so another attempt is
            // possible.
            Assert.True(w.Button("Start pomiaru FPS").Enabled);
        }
        finally { child.Kill(); }
    }

    [Fact]
    public void HardwareDisplayReadShowsTheWindowsErrorAndKeepsApplyOff()
    {
        using var w = new ClassicWindow();
        w.Open("hardware");
        w.Press("Odczytaj ekrany i dostępne Hz");
        w.Pump(() => w.Controls.OfType<Label>().Any(l => l.Text.StartsWith("Nie odczytano ekranów: ", StringComparison.Ordinal)));
        // A failed read leaves the screen list empty, the apply button disabled and nothing
        // pending.
        Assert.Empty(w.Find<ComboBox>("Wybierz ekran").Items);
        Assert.False(w.Button("Zastosuj wybrane Hz").Enabled);
        Assert.Empty(w.Form.PendingChanges());
    }

    [Fact]
    public void AddonsCommitsTheCrosshairSavesAndLoadsItAsProfileAndReportsTheOverlayError()
    {
        using var w = new ClassicWindow();
        w.Open("addons");
        w.Find<NumericUpDown>("Rozmiar").Value = 20;
        w.Press("Zastosuj");
        // Apply copies the size into the settings the shell reads.
        Assert.Equal(20, w.Form.CrosshairSettingsForShell.Size);
        w.Press("Zapisz jako profil");
        var saved = Json.Decode<Dictionary<string, CrosshairSettings>>(File.ReadAllText(Path.Combine(w.Dir, "crosshair-presets.json")));
        Assert.Equal(20, saved["Mój celownik"].Size);
        // Loading the profile brings back its keys, not the ones picked since.
        w.Find<ComboBox>("Klawisz przytrzymania").SelectedItem = "LButton";
        w.Press("Wczytaj");
        // RButton is the hold key stored with the profile, not the LButton picked just before
        // loading.
        Assert.Equal("RButton", w.Form.CrosshairSettingsForShell.HoldKey);
        w.Press("Pokaż / ukryj celownik");
        Assert.StartsWith("Nakładka niedostępna: ", w.Status);
    }

    [Fact]
    public void LockedPagesAndProfilesStayLockedWithoutALicence()
    {
        using var w = new ClassicWindow();
        foreach (var key in new[] { "pro-opt", "peripherals", "tweaks", "system", "tools", "hardware-tools", "windows-tools" })
        {
            w.Open(key);
            Assert.True(w.Shows("Ta funkcja wymaga licencji. Wpisz klucz w Ustawienia aplikacji → Licencja."), key);
            // A locked page may show the licence notice but no button, wizard card, setting row or
            // toggle.
            Assert.Empty(w.Controls.Where(c => c is Button or WizardMasterCard or WizardSettingRow or FluentToggleSwitch));
        }
        foreach (var module in new[] { "pro", "peripherals" })
        {
            // The approval callback accepts any review, so only the licence check can stop the
            // module from being enabled.
            var enable = w.Form.SetModuleFromShellAsync(module, true, _ => true);
            w.Pump(() => enable.IsCompleted);
            Assert.Contains("wymaga licencji", w.Status);
            var autostart = w.Form.SetWizardAutostartAsync(module, true);
            w.Pump(() => autostart.IsCompleted);
            Assert.Contains("wymaga licencji", w.Status);
            var stored = new WizardSettingsStore(w.Dir).Load().Module(module);
            // Neither Enabled nor Autostart may have been stored for either module.
            Assert.False(stored.Enabled || stored.Autostart, module);
        }
        // None of the attempts on locked pages or modules leaves a journal record.
        Assert.Empty(w.Changes.Store.Records);
    }
}
