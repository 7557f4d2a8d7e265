/*
 * Runs the WPF self-checks inside a real Application. For each of the light and dark themes it
 * builds a ChangeManager over its own store directory, wraps a MainForm in an off-screen
 * ShellWindow, and walks the screens in a fixed order. It drives buttons by raising Click events
 * and answers dialogs through static override hooks. Each stage asserts with Require, writes PNG
 * screenshots through Save and appends a PASS line. The first exception in a theme skips the rest
 * of that theme and adds one FAIL line. After both themes the lines go to wpf-results.txt, and the
 * exit code is 0 only when no theme failed.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OptiControl;

namespace OptiControl.Wpf;

/// <summary>
/// --checks dla okna WPF: ekrany działają w prawdziwym oknie, z motywem, zrzuty
/// obu motywów.
/// </summary>
public static class WpfChecks
{
    /// <summary>
    /// Collects each visible TextBlock text that Save finds with Polish letters during an English
    /// run, across both themes and all screenshots. The ordinal SortedSet drops duplicates and
    /// gives wpf-untranslated.txt a stable order. The set is static and nothing here clears it.
    /// </summary>
    private static readonly SortedSet<string> untranslated = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the exit code of app.Run. The whole sequence is queued on the dispatcher before the
    /// message loop starts, so it runs once Run begins pumping, and the app.Shutdown call inside it
    /// ends the loop with 0 or 1. dataDirectory receives the per-theme stores, the screenshots, the
    /// zip bundles and the result files.
    /// </summary>
    public static int Run(string dataDirectory)
    {
        var output = new StringBuilder();
        var failures = 0;
        Directory.CreateDirectory(dataDirectory);
        // UiText is initialised before any view is built. Its IsEnglish flag later decides whether
        // Require throws and whether Save scans for Polish text.
        UiText.Initialize(dataDirectory);
        // A Pro license dated today is installed so the Premium screens open. The license stage
        // later clears it and installs the same values again.
        License.SetForChecks(new LicenseInfo("Checks", "Pro", DateOnly.FromDateTime(DateTime.Today), null, null));
        // OnExplicitShutdown keeps the application alive when a theme's shell window closes. Only
        // the app.Shutdown call after both themes stops the loop.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // InvokeAsync runs the async lambda on the UI thread. Each await Task.Delay hands control
        // back to the dispatcher, so layout, rendering and the pages' background reads can run
        // between steps.
        app.Dispatcher.InvokeAsync(async () =>
        {
            // Each theme gets a fresh manager, form and shell, with its store under
            // dataDirectory/theme. Records, wizard settings and profiles saved in the light run
            // therefore do not carry into the dark one.
            foreach (var theme in new[] { "light", "dark" })
            {
                // A failure anywhere in a theme jumps to the catch, so no later stage runs for
                // that theme. PASS lines already appended stay in the output.
                try
                {
                    AppTheme.Apply(theme, "blue");
                    // Both the app theme and the resource dictionaries get the theme. Save later
                    // reads Application.Current.ThemeMode to pick the background colour under each
                    // screenshot.
                    ThemeResources.Apply(app, theme == "dark");
                    // The second constructor argument is a delegate that returns false. The store
                    // directory is the per-theme folder that later stages reload settings from
                    // through manager.Store.DirectoryPath.
                    var manager = new ChangeManager(new ChangeStore(Path.Combine(dataDirectory, theme)), () => false, Platform.TargetFor);
                    var classic = new MainForm(manager) { HostedByShell = true };
                    // The classic form stays the owner of section, tab and reader state. Later
                    // stages set its SystemSection, HardwareTab and reader hooks directly, before
                    // navigating.
                    classic.ConfigureForChecks();
                    var shell = new ShellWindow(classic, manager)
                    {
                        // Poza polem widzenia: pracownia ma prawo otworzyć okno,
                        // musi zrobić to bez kradzieży fokusu od pracy użytkownika.
                        Left = -4000,
                        Top = -4000,
                        Width = 1280,
                        Height = 900,
                        ShowActivated = false
                    };
                    // The fake source supplies the power plan and the user registry values.
                    // GamingCheck.Run below is called with this same source to get the expected
                    // number of cockpit rows.
                    var source = new FakeCheckSource
                    {
                        Plan = (Guid.NewGuid(), "Zrównoważony")
                    };
                    // Ocena i plan biorą stan z tego samego źródła co kokpit —
                    // bez tego badanie mierzyłoby nie to, co widać.
                    source.UserValues[("Software\\Microsoft\\GameBar", "AutoGameModeEnabled")] =
                        RegistryState.Dword(0);
                    // The cockpit is expected to be the current page right after Show, so its
                    // source has to be set before Show.
                    shell.CockpitSource = () => source;
                    shell.Show();
                    // Fixed delays give the dispatcher time to show and lay out a page. Where a
                    // page exposes a task or a filled list, the code waits on that instead.
                    await Task.Delay(400);

                    var cockpit = shell.CurrentPage as CockpitView
                        ?? throw new InvalidOperationException("Cockpit not shown");
                    // Polls up to 100 times at 50 ms, about 5 s, until result rows appear, because
                    // they arrive asynchronously. If they never come, the loop ends and the
                    // Require below fails.
                    for (var i = 0; i < 100 && cockpit.Results.Items.Count == 0; i++)
                    {
                        await Task.Delay(50);
                    }
                    // The row count must equal the number of items GamingCheck.Run yields for the
                    // fake source. ScoreText must differ from a lone dash, and the recommend
                    // button must be visible.
                    Require(cockpit.Results.Items.Count == GamingCheck.Run(source).Count, "Cockpit rows missing");
                    Require(cockpit.ScoreText.Text != "—" && cockpit.Recommend.Visibility == Visibility.Visible,
                        "Score or recommended button missing");
                    // Podgląd przejmuje powiedzenie tego, co się zrobi — bez okna.
                    string? reviewed = null;
                    // Stands in for the selection dialog. It takes the OptionId of every Improve
                    // item, skips items without an id and removes duplicate ids, so the fix flow
                    // goes on without a window.
                    Dialogs.RecommendedOverride = list => list
                        .Where(item => item.OptionId is not null && item.Verdict == GamingCheck.Verdict.Improve)
                        .Select(item => item.OptionId!)
                        .Distinct()
                        .ToArray();
                    // Captures the summary text and returns false, as a user pressing cancel
                    // would. The check below then requires that no record in the manager is left
                    // Pending.
                    Dialogs.ReviewOverride = summary =>
                    {
                        reviewed = summary;
                        return false;
                    };
                    // RaiseEvent with ButtonBase.ClickEvent runs the button's Click handlers
                    // directly, with no mouse input and no focus change.
                    cockpit.Recommend.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // Allows up to 200 polls of 50 ms, about 10 s, for the flow to reach the
                    // review dialog.
                    for (var i = 0; i < 200 && reviewed == null; i++)
                    {
                        await Task.Delay(50);
                    }
                    Require(reviewed is not null
                        && reviewed.Contains("Tryb gry", StringComparison.Ordinal)
                        && !manager.SnapshotRecords().Any(r => r.Pending),
                        "Fix flow must show the review and apply nothing on cancel");
                    // Both hooks are static. A hook left set would silently answer dialogs in
                    // later stages and themes, so they are cleared before the next stage.
                    Dialogs.RecommendedOverride = null;
                    Dialogs.ReviewOverride = null;
                    await Task.Delay(300);
                    Save(shell, Path.Combine(dataDirectory, $"wpf-cockpit-{theme}.png"));
                    output.AppendLine($"PASS wpf_cockpit_{theme}");

                    // Podstawowy profil: wybory kaflem, ulepszanie podglądem z jednym Zatwierdź.
                    shell.Navigate("basic-opt");
                    await Task.Delay(400);
                    var profile = shell.CurrentPage as ProfileView
                        ?? throw new InvalidOperationException("Basic profile not shown");
                    // Searches the whole visual tree for the CheckBox whose Tag model has Id
                    // game-mode. The tile has to be realised in the tree, which the delay above
                    // allows for.
                    var choice = Descendants<CheckBox>(profile)
                        .FirstOrDefault(c => c.Tag is OptionRowModel m && m.Id == "game-mode");
                    if (choice is null)
                    {
                        throw new InvalidOperationException("Game mode switch missing");
                    }
                    // IsChecked is set first because raising ClickEvent only runs the handlers and
                    // does not toggle the box. Together the two lines mimic one user click.
                    choice.IsChecked = true;
                    choice.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    // A new WizardSettingsStore reloads from the manager's directory, so the check
                    // sees what the click persisted rather than the view's in-memory state.
                    Require(new WizardSettingsStore(manager.Store.DirectoryPath).Load().Module("basic").Selected
                        .Contains("game-mode"), "Option choice not saved");
                    string? planText = null;
                    Dialogs.ReviewOverride = text =>
                    {
                        planText = text;
                        return false;
                    };
                    // Turning on the master switch starts the upgrade plan. The review hook above
                    // cancels it, and the switch must then fall back to unchecked with nothing
                    // Pending.
                    profile.MasterSwitch.IsChecked = true;
                    profile.MasterSwitch.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    for (var i = 0; i < 200 && planText is null; i++)
                    {
                        await Task.Delay(50);
                    }
                    // The extra 300 ms after the review text arrives gives the cancel path time to
                    // reset the switch before it is checked.
                    await Task.Delay(300);
                    Dialogs.ReviewOverride = null;
                    Require(planText is not null && profile.MasterSwitch.IsChecked == false
                        && !manager.SnapshotRecords().Any(r => r.Pending),
                        "Main switch must show the review and stay off when cancelled");
                    Save(shell, Path.Combine(dataDirectory, $"wpf-basic-{theme}.png"));

                    // Bez licencji Premium pokazuje ekran licencji, a zły klucz jest odrzucany.
                    License.SetForChecks(null);
                    shell.Navigate("pro-opt");
                    await Task.Delay(300);
                    var license = shell.CurrentPage as LicenseView
                        ?? throw new InvalidOperationException("Locked screen did not show the license screen");
                    // A malformed key. Require expects License to stay locked and the view's State
                    // text to show a message.
                    license.KeyBox.Text = "OC1-zly.klucz";
                    // The activate button is found by its translated caption, so the lookup works
                    // in both Polish and English runs.
                    Descendants<Button>(license)
                        .First(b => b.Content as string == UiText.Translate("Aktywuj"))
                        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Require(!License.Unlocked && license.State.Text.Length > 0, "Bad key must be refused with a message");
                    Save(shell, Path.Combine(dataDirectory, $"wpf-license-{theme}.png"));

                    License.SetForChecks(new LicenseInfo("Checks", "Pro", DateOnly.FromDateTime(DateTime.Today), null, null));
                    // Installing the license again does not refresh the shell by itself.
                    // LicenseChanged must replace the license page with the Premium ProfileView
                    // without another Navigate.
                    shell.LicenseChanged();
                    await Task.Delay(300);
                    Require(shell.CurrentPage is ProfileView, "License did not unlock the Premium screen");
                    output.AppendLine($"PASS wpf_license_{theme}");

                    // Premium zawiera plan awaryjny i profile gier.
                    shell.Navigate("pro-opt");
                    await Task.Delay(400);
                    Require(shell.CurrentPage is ProfileView p && p.EmergencyCard?.Visibility == Visibility.Visible,
                        "Premium screen or emergency card missing");
                    var profiles = ((ProfileView)shell.CurrentPage).GameProfiles
                        ?? throw new InvalidOperationException("Game profiles card missing");
                    // The dialog override edits the draft in place and returns true, as if the
                    // user confirmed. AddGame must then persist a profile that GameProfileStore
                    // reloads under the key cs2, the given executable name without its .exe
                    // extension.
                    GameProfileDialog.Override = (_, draft) =>
                    {
                        draft.Priority = 128;
                        draft.Timer = false;
                        return true;
                    };
                    profiles.AddGame("cs2.exe");
                    GameProfileDialog.Override = null;
                    Require(profiles.Count == 1
                        && GameProfileStore.Load(manager.Store.DirectoryPath).TryGetValue("cs2", out var profile2)
                        && profile2.Priority == 128 && profile2.Timer == false,
                        "Game profile not saved");

                    // Premium pokazuje wniosek z ostatniej sesji gry.
                    var checksDir = manager.Store.DirectoryPath;
                    // A synthetic session report is saved into the store directory before the
                    // Premium screenshot. The FPS screen is later required to list the first
                    // consumer's name in its report card, so that name ties the two stages
                    // together.
                    var session = new GameSessionReport
                    {
                        Game = "Counter-Strike 2",
                        StartUtc = DateTime.UtcNow.AddMinutes(-42),
                        EndUtc = DateTime.UtcNow,
                        GameCpuPercent = 31,
                        BackgroundCpuPercent = 9,
                        PeakMemoryGb = 14.2
                    };
                    session.Consumers.Add(new SessionConsumer("MsMpEng", 5.2,
                        GameSessionReport.HintFor("MsMpEng")));
                    session.Consumers.Add(new SessionConsumer("chrome", 2.1,
                        GameSessionReport.HintFor("chrome")));
                    session.Consumers.Add(new SessionConsumer("Spotify", 0.8, ""));
                    // Hints hold the consumer name followed by a colon and its hint. The third
                    // consumer carries an empty hint.
                    session.Hints.Add("MsMpEng: " + GameSessionReport.HintFor("MsMpEng"));
                    GameSessionReport.Save(checksDir, session);
                    Save(shell, Path.Combine(dataDirectory, $"wpf-premium-{theme}.png"));
                    output.AppendLine($"PASS wpf_profiles_{theme}");

                    // Ekran System: karty i przełączniki.
                    classic.SystemSection = "games";
                    shell.Navigate("tweaks");
                    await Task.Delay(300);
                    var system = shell.CurrentPage as SystemView
                        ?? throw new InvalidOperationException("System screen not shown");
                    // The tabs must match SystemTweaks.SectionKeys one to one. The games section
                    // must hold as many switches as SystemTweaks.For returns for this manager, and
                    // at least one.
                    Require(system.Tabs.Items.Count == SystemTweaks.SectionKeys.Length, "System tabs missing");
                    Require(system.RowModels.Count == SystemTweaks.For("games", manager).Count
                        && system.RowModels.Count > 0, "System switches missing");
                    // Odczyt stanów trwa w tle — czekamy na jego koniec.
                    var reading = system.Reading;
                    for (var i = 0; i < 300 && !reading.IsCompleted; i++) await Task.Delay(50);
                    Require(reading.IsCompleted && system.RowModels.All(r => !r.Detail.StartsWith("Odczytywanie", StringComparison.Ordinal)),
                        "System states not read");
                    // The badges only need to be filled: Compliance must contain a z, and
                    // ActiveCounter must not be empty.
                    Require(system.Compliance.Text.Contains("z", StringComparison.Ordinal)
                        && system.ActiveCounter.Text.Length > 0, "System badges missing");
                    // Reading states must not create Pending records. The same rule is checked
                    // after opening every later screen.
                    Require(!manager.SnapshotRecords().Any(r => r.Pending),
                        "Reading the System screen must not change anything");
                    await Task.Delay(200);
                    Save(shell, Path.Combine(dataDirectory, $"wpf-system-{theme}.png"));
                    // Sekcje narzędziowe pokazują kartę narzędzi zamiast przełączników.
                    system.Tabs.SelectedIndex = Array.IndexOf(SystemTweaks.SectionKeys, "services");
                    await Task.Delay(200);
                    Require(system.ToolHost.Content is SystemToolSections
                        && system.Rows.Items.Count == 0 && classic.SystemSection == "services",
                        "Tool section card missing");
                    Save(shell, Path.Combine(dataDirectory, $"wpf-system-tools-{theme}.png"));
                    // The input section shows the tool card and its switches together. ToolHost
                    // holds SystemToolSections, and RowModels still matches SystemTweaks.For for
                    // input.
                    system.Tabs.SelectedIndex = Array.IndexOf(SystemTweaks.SectionKeys, "input");
                    await Task.Delay(200);
                    Require(system.ToolHost.Content is SystemToolSections
                        && system.RowModels.Count == SystemTweaks.For("input", manager).Count,
                        "Input section incomplete");
                    output.AppendLine($"PASS wpf_system_{theme}");

                    // Ustawienie trzymane przez kogoś innego: profil i ekran System podają jego źródło.
                    var held = new ChangeRecord
                    {
                        Kind = "user-setting",
                        Target = "game-mode",
                        Title = "Tryb gry",
                        Status = "Applied",
                        OperationOwner = ""
                    };
                    // An Applied user-setting record for game-mode with an empty OperationOwner is
                    // added straight to the store, so game-mode appears held by another source.
                    // The finally block removes it, so later stages such as the history count see
                    // the store as it was.
                    manager.Store.Records.Add(held);
                    try
                    {
                        // by is the translated owner text that ChangeOwners.ChangedBy gives for
                        // this record. Both the profile row and the System row must show this
                        // exact string.
                        var by = UiText.Translate(ChangeOwners.ChangedBy(held));
                        shell.Navigate("basic-opt");
                        await Task.Delay(400);
                        // Only the game-mode model may carry HeldBy and Labels. Every other option
                        // model in the page must have an empty HeldBy, which proves the label
                        // follows the record and not the screen.
                        var labelled = Descendants<CheckBox>(shell.CurrentPage)
                            .Select(c => c.Tag).OfType<OptionRowModel>().FirstOrDefault(m => m.Id == "game-mode");
                        Require(labelled is not null && labelled.HeldBy == by && labelled.Labels.Length > 0,
                            "Profile row does not name the source of the setting");
                        Require(Descendants<CheckBox>(shell.CurrentPage)
                            .Select(c => c.Tag).OfType<OptionRowModel>().Where(m => m.Id != "game-mode")
                            .All(m => m.HeldBy.Length == 0), "Free options must not name a source");
                        // Etykieta siedzi w wysokim kaflu — do niej trzeba dojść kółkiem,
                        // inaczej zrzut pokazuje pusty rząd i nie ma co oceniać.
                        var heldSwitch = Descendants<CheckBox>(shell.CurrentPage)
                            .First(c => c.Tag is OptionRowModel m && m.Id == "game-mode");
                        heldSwitch.BringIntoView();
                        await Task.Delay(150);
                        // Walks up the visual parents from the switch to the nearest ScrollViewer.
                        // If none is found, scrolling is skipped and the screenshot is still
                        // taken. Otherwise the view scrolls 320 units past where BringIntoView
                        // left it.
                        DependencyObject? host = heldSwitch;
                        while (host is not null and not ScrollViewer)
                        {
                            host = VisualTreeHelper.GetParent(host);
                        }
                        if (host is ScrollViewer stage)
                        {
                            stage.ScrollToVerticalOffset(stage.VerticalOffset + 320);
                        }
                        await Task.Delay(250);
                        Save(shell, Path.Combine(dataDirectory, $"wpf-basic-held-{theme}.png"));

                        // The held record is still in the store here, so the game-mode row on the
                        // System games section must also name the source in its Detail.
                        classic.SystemSection = "games";
                        shell.Navigate("tweaks");
                        await Task.Delay(300);
                        // Zrzut dopiero po odczycie stanów.
                        var heldSystem = shell.CurrentPage as SystemView
                            ?? throw new InvalidOperationException("System screen not shown");
                        // Waits up to 15 s for the row states, since Detail holds the placeholder
                        // until the read completes.
                        for (var i = 0; i < 300 && !heldSystem.Reading.IsCompleted; i++)
                        {
                            await Task.Delay(50);
                        }
                        // The row is matched on the tweak's Target kind and key through a property
                        // pattern, not on its title, so it is found in either language.
                        var sysRow = heldSystem.RowModels.FirstOrDefault(
                            m => m.Tweak.Target is { Kind: "user-setting", Target: "game-mode" });
                        Require(sysRow is not null && sysRow.Detail.Contains(by, StringComparison.Ordinal),
                            "System switch does not name the source of the setting");
                        await Task.Delay(200);
                        Save(shell, Path.Combine(dataDirectory, $"wpf-system-held-{theme}.png"));
                    }
                    finally
                    {
                        manager.Store.Records.Remove(held);
                    }
                    output.AppendLine($"PASS wpf_source_of_truth_{theme}");

                    // Powitanie: pokazuje się raz, zapisuje wybór bezpieczny domyślnie,
                    // a tryb podstawowy tnie nawigację bez ruszania zaawansowanych.
                    var welcomeShot = Path.Combine(dataDirectory, $"wpf-welcome-{theme}.png");
                    // Builds the real welcome dialog off-screen and checks that take() returns the
                    // safe defaults before any input. It saves a screenshot, closes the dialog and
                    // returns a different choice: Standard caution, reports allowed, simple view
                    // off. The saved settings can then be told apart from the defaults.
                    ShellWindow.WelcomeOverride = pc =>
                    {
                        var (dialog, take) = Dialogs.BuildWelcome(shell, pc, false,
                            new WelcomeChoice(true, CautionLevel.Safe, false));
                        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                        dialog.Left = -4000;
                        dialog.Top = -4000;
                        dialog.ShowActivated = false;
                        dialog.Show();
                        dialog.UpdateLayout();
                        Require(take() == new WelcomeChoice(true, CautionLevel.Safe, false),
                            "Welcome must start with the safe defaults and no report consent");
                        Save(dialog, welcomeShot);
                        dialog.Close();
                        return new WelcomeChoice(false, CautionLevel.Standard, true);
                    };
                    // The static override is cleared in finally, even when ShowWelcomeIfNeeded
                    // throws, so it cannot fire in a later stage.
                    try { shell.ShowWelcomeIfNeeded(); } finally { ShellWindow.WelcomeOverride = null; }
                    // Settings reloaded from disk must show the welcome as no longer Pending and
                    // hold the choice the override returned, and the form must not be in simple
                    // view.
                    var welcomed = OnboardingSettings.Load(manager.Store.DirectoryPath);
                    Require(!welcomed.Pending && welcomed.Caution == CautionLevel.Standard
                        && welcomed.ErrorReportsAllowed && !classic.SimpleView && File.Exists(welcomeShot),
                        "Welcome choices not applied");
                    // The full menu is counted first. The simple menu must list SimpleViewPages
                    // plus one extra item, the switch back, and be shorter than the full menu.
                    var fullMenu = shell.Navigation.Items.Count;
                    shell.SetSimpleMenu(true);
                    await Task.Delay(150);
                    Require(shell.Navigation.Items.Count == MainForm.SimpleViewPages.Count + 1
                        && fullMenu > shell.Navigation.Items.Count, "Simple menu must list only the essential screens and the switch");
                    Save(shell, Path.Combine(dataDirectory, $"wpf-simple-menu-{theme}.png"));
                    // A second call must not show the welcome again. This override throws if it is
                    // invoked, which lands in the theme's catch.
                    ShellWindow.WelcomeOverride = _ =>
                        throw new InvalidOperationException("Welcome shown twice");
                    try { shell.ShowWelcomeIfNeeded(); } finally { ShellWindow.WelcomeOverride = null; }
                    shell.SetSimpleMenu(false);
                    // Switching the simple menu off must give back exactly the item count measured
                    // before.
                    Require(shell.Navigation.Items.Count == fullMenu, "Full menu not restored");
                    output.AppendLine($"PASS wpf_welcome_{theme}");

                    // Ustawienia: paczka na wsparcie idzie przez podgląd i plik;
                    // aktualizacja pyta, weryfikuje i dopiero wtedy instaluje.
                    shell.Navigate("settings");
                    await Task.Delay(300);
                    var settingsPage = shell.CurrentPage as SettingsView
                        ?? throw new InvalidOperationException("Settings not shown");
                    var bundlePath = Path.Combine(dataDirectory, $"support-{theme}.zip");
                    string? bundlePreview = null;
                    // Here the review returns true, so the bundle is written. The path override
                    // replaces the save-file dialog with a fixed per-theme zip path.
                    Dialogs.ReviewOverride = text => { bundlePreview = text; return true; };
                    SettingsView.SupportBundlePathOverride = () => bundlePath;
                    try
                    {
                        settingsPage.SupportBundleButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        await Task.Delay(300);
                    }
                    finally
                    {
                        Dialogs.ReviewOverride = null;
                        SettingsView.SupportBundlePathOverride = null;
                    }
                    // The preview text must mention system.txt, and the file must exist at the
                    // overridden path.
                    Require(bundlePreview is not null && bundlePreview.Contains("system.txt", StringComparison.Ordinal)
                        && File.Exists(bundlePath), "Support bundle not previewed or not saved");
                    // The zip must contain a system.txt entry and no entry whose name contains
                    // license in any letter case.
                    using (var zip = System.IO.Compression.ZipFile.OpenRead(bundlePath))
                    {
                        Require(zip.Entries.Any(e => e.FullName == "system.txt")
                            && !zip.Entries.Any(e => e.FullName.Contains("license", StringComparison.OrdinalIgnoreCase)),
                            "Support bundle content wrong");
                    }
                    settingsPage.SupportBundleButton.BringIntoView();
                    await Task.Delay(200);
                    Save(shell, Path.Combine(dataDirectory, $"wpf-settings-support-{theme}.png"));
                    output.AppendLine($"PASS wpf_support_bundle_{theme}");

                    // Aktualizacje: bez ustawienia zawsze wyłączone (nie udaje "aktualne");
                    // ze zgodnym, podpisanym opisem — pytanie, sprawdzenie pliku, instalacja.
                    Require(UpdateConfig.Configured || (!settingsPage.CheckUpdates.IsEnabled
                        && settingsPage.UpdateStatus.Text.Contains(UiText.Translate("nie jest jeszcze skonfigurowany").Split(' ')[0], StringComparison.Ordinal)),
                        "Unconfigured updates must stay off");
                    // The secret signs the manifest and the public key goes to the client. The
                    // manifest carries the hash of the served bytes and version 9.9.9, while the
                    // client reports 0.7.0.
                    var (updSecret, updPub) = FakeUpdateServer.Keys();
                    var updMsi = new byte[] { 7, 7, 7 };
                    var updServer = new FakeUpdateServer
                    {
                        Msi = updMsi,
                        Manifest = UpdateManifestCodec.Sign(updSecret, new UpdateManifest(
                            "9.9.9", DateTime.UtcNow, "https://updates.invalid/OptiControl-9.9.9-x64.msi",
                            FakeUpdateServer.Sha(updMsi), "Test", Array.Empty<DisabledOption>()))
                    };
                    string? installed = null, updateQuestion = null;
                    // The client sends its requests through an HttpClient whose message handler is
                    // the fake server, so no network is used. The factory is put back to
                    // UpdateClient.ForThisApp in finally.
                    ShellWindow.UpdateClientFactory = dir => new UpdateClient(
                        new HttpClient(updServer), "https://updates.invalid/update.oc1", updPub, dir, new Version(0, 7, 0));
                    // Records the installer path instead of installing. The check then requires
                    // the file at that path to hold exactly the bytes the fake server serves.
                    ShellWindow.InstallOverride = msi => installed = msi;
                    Dialogs.ReviewOverride = q => { updateQuestion = q; return true; };
                    try
                    {
                        // With the review hook answering true, the check expects an Available
                        // state, a question that mentions 9.9.9, and the install hook to have
                        // received the downloaded file.
                        var box = await shell.CheckForUpdatesAsync(interactive: true);
                        Require(box.State == UpdateState.Available, "Test update not found: " + box.Message);
                    }
                    finally
                    {
                        ShellWindow.UpdateClientFactory = UpdateClient.ForThisApp;
                        ShellWindow.InstallOverride = null;
                        Dialogs.ReviewOverride = null;
                    }
                    Require(updateQuestion is not null && updateQuestion.Contains("9.9.9", StringComparison.Ordinal)
                        && installed is not null && File.ReadAllBytes(installed).SequenceEqual(updMsi),
                        "Update must ask first and install only the verified file");
                    output.AppendLine($"PASS wpf_updates_{theme}");

                    // BIOS: obraz maszyny za atrapą czytnika.
                    var inventory = new PcInventory("ASUSTeK", "ROG STRIX B650E-F GAMING WIFI",
                        "American Megatrends", "3024", "2025-02-14", "AMD Ryzen 7 7800X3D 8-Core Processor",
                        8, 16, 4200, 96, new[]
                        {
                            new RamModule("P0 CHANNEL A DIMM 1", "G.Skill", "F5-6000J3038F16G", 16, 4800, 6000, 34),
                            new RamModule("P0 CHANNEL B DIMM 1", "G.Skill", "F5-6000J3038F16G", 16, 4800, 6000, 34)
                        },
                        new[] { "NVIDIA GeForce RTX 4070 SUPER", "AMD Radeon(TM) Graphics" }, true, false, true);
                    // The stub inventory and GPU readings replace the hardware readers.
                    // InventoryCache is cleared so the page reads the stub and not a result cached
                    // earlier.
                    classic.InventoryReader = () => Task.FromResult(inventory);
                    classic.GpuSensorReader = () => Task.FromResult<IReadOnlyList<GpuSensors>>(
                        new[] { new GpuSensors("NVIDIA GeForce RTX 4070 SUPER", 2610, 10501, 87, 64, 182.4, 220, 48, 7.8, 12.0, "581.57") });
                    classic.InventoryCache = null;
                    classic.HardwareTab = 0;
                    shell.Navigate("hardware");
                    await Task.Delay(200);
                    var hardware = shell.CurrentPage as HardwareView
                        ?? throw new InvalidOperationException("BIOS screen not shown");
                    // Loading and later Sensing are tasks the HardwareView exposes. Awaiting them
                    // ensures the tabs are filled before their text is searched.
                    await hardware.Loading;
                    await Task.Delay(200);
                    var cells = Descendants<TextBlock>(hardware).Select(t => t.Text).ToList();
                    // The expected texts come from the stub. The first is maker and model joined
                    // by a middle dot, and the second is a profile line that starts with the 6000
                    // speed.
                    Require(cells.Contains("ASUSTeK · ROG STRIX B650E-F GAMING WIFI")
                        && cells.Any(t => t.StartsWith("Profil włączony (6000", StringComparison.Ordinal))
                        && cells.Contains("Włączone"), "BIOS info tab incomplete");
                    Save(shell, Path.Combine(dataDirectory, $"wpf-bios-{theme}.png"));
                    hardware.Tabs.SelectedIndex = 1;
                    await Task.Delay(200);
                    // Tab 1 lists the memory modules. Both stub modules report 6000, so exactly
                    // two 6000 MT/s cells are expected.
                    Require(Descendants<TextBlock>(hardware).Count(t => t.Text == "6000 MT/s") == 2, "RAM modules missing");
                    hardware.Tabs.SelectedIndex = 3;
                    await hardware.Sensing;
                    await Task.Delay(200);
                    // The VRAM text swaps the dot for the current culture's decimal separator,
                    // because the page formats 7.8 and 12.0 with that culture. Under a comma
                    // culture the expected text is 7,8 / 12,0 GB.
                    Require(hardware.TileValue("Temperatura") == $"64 °C"
                        && hardware.TileValue("VRAM") == $"7.8 / 12.0 GB".Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator),
                        "GPU tiles missing");
                    Save(shell, Path.Combine(dataDirectory, $"wpf-gpu-{theme}.png"));
                    // The stub readers and the tab index are reset, so they do not leak into later
                    // stages or the next theme.
                    classic.InventoryReader = null;
                    classic.GpuSensorReader = null;
                    classic.HardwareTab = 0;
                    output.AppendLine($"PASS wpf_bios_{theme}");

                    // Koniec ogonów: każdy ekran otwiera się w WPF, nie w klasycznym
                    // oknie — i nie rusza systemu, zanim ktoś nie kliknie przycisku.
                    var mapped = MainForm.NavigationLayout.SelectMany(g => g.Items).Select(p => p.Page)
                        .Concat(new[] { "settings", "about" }).Where(k => !shell.HasWpfPage(k)).ToList();
                    Require(mapped.Count == 0, "Screens still in the classic window: " + string.Join(", ", mapped));
                    // Ekran wykrywania oprogramowania bez szukania w całym systemie —
                    // w zrzutach pokazuje Discorda i przeglądarkę na zielono jak pełny wynik.
                    classic.AppInstalledOverride = name => name is "Discord" or "Chrome";
                    string[] moved =
                    {
                        "dashboard", "fps", "addons", "fivem", "debloat", "app-tweaks",
                        "power", "storage", "network", "safety", "settings", "about", "windows-tools"
                    };
                    // Opens each key in turn. Pages with background work expose a task that is
                    // awaited before checking, and every page must leave the store without Pending
                    // records before its screenshot.
                    for (var i = 0; i < moved.Length; i++)
                    {
                        var key = moved[i];
                        shell.Navigate(key);
                        await Task.Delay(250);
                        Require(shell.CurrentPage is not null, "Screen not shown: " + key);
                        // Matches on the concrete page type. Pages not listed just get the delay,
                        // the Pending check and a screenshot.
                        switch (shell.CurrentPage)
                        {
                            case PowerView power:
                                await power.Loading;
                                break;
                            case StorageView storage:
                                await storage.Loading;
                                Require(storage.CategoryCount > 0, "Cleanup categories missing");
                                break;
                            case FiveMView fivem:
                                await fivem.Loading;
                                break;
                            case FpsView fps:
                                await fps.Loading;
                                // The report card must show the first consumer name from the
                                // session saved earlier in this theme. Only the before measurement
                                // may be enabled at the start.
                                Require(fps.ReportCard is not null && Descendants<TextBlock>(fps.ReportCard).Any(t => t.Text == "MsMpEng")
                                    && fps.MeasureBefore.IsEnabled && !fps.MeasureAfter.IsEnabled,
                                    "FPS report card or before/after assistant wrong");
                                break;
                            case AppTweaksView appTweaks:
                                await appTweaks.Reading;
                                Require(appTweaks.RowModels.Count > 0, "App settings missing");
                                break;
                            case DebloatView debloat:
                                Require(debloat.RowCount > 0, "Debloat catalog missing");
                                break;
                            case HistoryView history:
                                // The history must list exactly the store's records. The held
                                // record was removed earlier, so this compares against the store
                                // as it stands.
                                Require(history.Count == manager.Store.Records.Count, "History count wrong");
                                break;
                            case OverlayView overlay:
                                Require(overlay.PreviewReady, "Crosshair preview missing");
                                break;
                        }
                        await Task.Delay(150);
                        Require(!manager.SnapshotRecords().Any(r => r.Pending),
                            "Opening " + key + " must not change anything");
                        Save(shell, Path.Combine(dataDirectory, $"wpf-{key}-{theme}.png"));
                    }
                    classic.AppInstalledOverride = null;
                    // Narzędzia grania to jeden ekran z kartami (wcześniej klasyczne okno).
                    for (var tab = 0; tab < 4; tab++)
                    {
                        // The tab index is static and is set before each Navigate so the page
                        // opens on that tab. Four tabs are visited, and it goes back to 0
                        // afterwards.
                        GamerToolsView.Tab = tab;
                        shell.Navigate("gamer-tools");
                        await Task.Delay(250);
                        Require(shell.CurrentPage is GamerToolsView && !manager.SnapshotRecords().Any(r => r.Pending),
                            "Gamer tools tab failed: " + tab);
                        Save(shell, Path.Combine(dataDirectory, $"wpf-gamer-tools-{tab}-{theme}.png"));
                    }
                    GamerToolsView.Tab = 0;

                    // Ekrany narzędzi — każdy w WPF, bez klasycznego okna.
                    var toolStops = new List<(string Key, Action Switch, string Slug)>
                    {
                        ("hardware-tools", () => { }, "hardware-tools"),
                        ("startup", () => { }, "startup"),
                        ("tweaks", () => classic.SystemSection = "profiles", "system-profiles"),
                        ("tweaks", () => classic.SystemSection = "advanced", "system-advanced"),
                        ("tweaks", () => classic.SystemSection = "services", "system-services"),
                        ("tweaks", () => classic.SystemSection = "input", "system-input")
                    };
                    for (var tab = 0; tab < 5; tab++)
                    {
                        // n copies the loop variable for each lambda. A lambda capturing tab
                        // directly would share one variable and see 5 after the loop.
                        var n = tab;
                        toolStops.Add(("overlay-tools", () => OverlayToolsView.Tab = n, "overlay-tools-" + n));
                    }
                    for (var tab = 0; tab < 3; tab++)
                    {
                        var n = tab;
                        toolStops.Add(("programs-tools", () => ProgramsToolsView.Tab = n, "programs-tools-" + n));
                    }
                    // Each stop runs its prepare action first, to pick a tab or section, then
                    // navigates. It then requires a WPF page with nothing embedded and the classic
                    // form hidden.
                    foreach (var (key, prepare, slug) in toolStops)
                    {
                        prepare();
                        shell.Navigate(key);
                        await Task.Delay(300);
                        Require(shell.CurrentPage is not null && !shell.ShowingEmbedded && !classic.Visible,
                            "Tool screen not shown in WPF: " + slug);
                        if (shell.CurrentPage is StartupView startup)
                        {
                            // The autostart read must have finished and succeeded. A status
                            // starting with Nie odczytano counts as a failed read, and its text
                            // goes into the message.
                            await startup.Loading;
                            Require(!startup.StatusText.StartsWith("Nie odczytano", StringComparison.Ordinal),
                                "Autostart read failed: " + startup.StatusText);
                        }
                        // The tool card on System sections loads in the background, so it is
                        // awaited before the Pending check and screenshot.
                        if (shell.CurrentPage is SystemView systemView && systemView.ToolHost?.Content is SystemToolSections toolSections)
                        {
                            await toolSections.Loading;
                        }
                        await Task.Delay(150);
                        Require(!manager.SnapshotRecords().Any(r => r.Pending),
                            "Opening " + slug + " must not change anything");
                        Save(shell, Path.Combine(dataDirectory, $"wpf-{slug}-{theme}.png"));
                    }
                    // The static tab indexes and the section are reset, so the next theme starts
                    // from the same state.
                    OverlayToolsView.Tab = 0;
                    ProgramsToolsView.Tab = 0;
                    classic.SystemSection = "games";
                    output.AppendLine($"PASS wpf_all_screens_{theme}");

                    // Jedno okno: narzędzie otwiera się obudowane, tu, bez klasycznego okna.
                    foreach (var key in new[] { "classic:gamer:4", "tools", "classic:tweaks", "classic:hardware" })
                    {
                        // classic:tweaks embeds the classic System page, so the section is set to
                        // services before navigating.
                        if (key == "classic:tweaks")
                        {
                            classic.SystemSection = "services";
                        }
                        shell.Navigate(key);
                        await Task.Delay(400);
                        // EmbeddedBody is the classic form's content hosted inside the shell. It
                        // must be visible, larger than 400 × 300 and hold child controls, while
                        // the classic form itself stays hidden.
                        var body = classic.EmbeddedBody;
                        Require(shell.ShowingEmbedded && !classic.Visible,
                            "Tool must open inside the new window: " + key);
                        Require(body.Visible && body.Width > 400 && body.Height > 300 && body.Controls.Count > 0,
                            $"Tool page empty or not sized: {key} {body.Width}x{body.Height} controls={body.Controls.Count}");
                        // The embedded body is Windows Forms, so it is captured with DrawToBitmap
                        // rather than Save. Colons in the key become hyphens in the file name.
                        using (var bitmap = new System.Drawing.Bitmap(body.Width, body.Height))
                        {
                            body.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, body.Width, body.Height));
                            bitmap.Save(Path.Combine(dataDirectory, $"wpf-embedded-{key.Replace(':', '-')}-{theme}.png"));
                        }
                    }
                    // Powrót na normalny ekran WPF chowa narzędzie i pokazuje wskazane.
                    shell.Navigate("safety");
                    await Task.Delay(200);
                    Require(!shell.ShowingEmbedded && shell.CurrentPage is HistoryView,
                        "Returning to a WPF screen must hide the tool page");
                    // Przywrócenie wszystkiego: wybór, zgoda, jeden przebieg dla wszystkich.
                    string? restorePreview = null;
                    // The review hook captures the restore-all preview and returns false, so
                    // nothing is restored.
                    Dialogs.ReviewOverride = text => { restorePreview = text; return false; };
                    ((HistoryView)shell.CurrentPage).RestoreAllButton.RaiseEvent(
                        new RoutedEventArgs(ButtonBase.ClickEvent));
                    for (var i = 0; i < 100 && restorePreview is null; i++)
                    {
                        await Task.Delay(50);
                    }
                    Dialogs.ReviewOverride = null;
                    Require(restorePreview is not null
                        && restorePreview.Contains("Przywrócić wszystko", StringComparison.Ordinal),
                        "Restore-everything preview missing");
                    output.AppendLine($"PASS wpf_one_window_{theme}");
                    // Closing the shell does not end the app because of OnExplicitShutdown, so the
                    // loop goes on with the next theme.
                    shell.Close();
                }
                catch (Exception ex)
                {
                    // Adds one FAIL line per failing theme, labelled wpf_cockpit with the theme
                    // and the exception message whatever stage threw. failures sets the exit code.
                    failures++;
                    output.AppendLine($"FAIL wpf_cockpit_{theme}: {ex.Message}");
                }
            }
            // Written once after both themes, with every PASS and FAIL line from both.
            File.WriteAllText(Path.Combine(dataDirectory, "wpf-results.txt"), output.ToString());
            // Save fills the untranslated set only in English runs, so the file is written only
            // then.
            if (UiText.IsEnglish)
            {
                File.WriteAllLines(Path.Combine(dataDirectory, "wpf-untranslated.txt"), untranslated);
            }
            app.Shutdown(failures == 0 ? 0 : 1);
        });
        return app.Run();
    }

    /// <summary>
    /// Depth-first, pre-order walk of the visual tree. Each child is yielded before its own
    /// descendants, and matching children are searched too. The walk is lazy, so First and
    /// FirstOrDefault stop at the first match. Only children already in the visual tree are seen,
    /// which is why callers wait before searching.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
            {
                yield return typed;
            }
            foreach (var nested in Descendants<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Throws only when the condition fails in a Polish run. In an English run it does nothing, so
    /// every stage goes on and Save can collect untranslated texts from all screens.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition && !UiText.IsEnglish)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Renders the window's content, not its frame, to a PNG. It takes the size from the content
    /// after a layout pass, and in English runs it first records visible Polish texts.
    /// </summary>
    private static void Save(Window window, string path)
    {
        var content = (FrameworkElement)window.Content!;
        if (UiText.IsEnglish)
        {
            // Testowe tłumaczenie: każdy widoczny napis po polsku meldujemy tutaj —
            // inaczej zrzut wygląda na przetłumaczony, mimo że nie ruszał go żaden Translate.
            foreach (var text in Descendants<TextBlock>(content))
            {
                // A text counts as Polish when it contains any Polish diacritic letter. Polish
                // words without diacritics are not caught.
                if (text.IsVisible && text.Text.IndexOfAny("ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".ToCharArray()) >= 0)
                {
                    untranslated.Add(text.Text);
                }
            }
        }
        // Runs any pending layout so ActualWidth and ActualHeight reflect the current page before
        // the bitmap is sized.
        content.UpdateLayout();
        // The size has a floor of 1 so an element with no size yet still gives a valid bitmap. The
        // int cast drops fractions, so 1279.6 becomes 1279.
        var width = (int)Math.Max(1, content.ActualWidth);
        var height = (int)Math.Max(1, content.ActualHeight);
        // At 96 DPI one bitmap pixel equals one device-independent unit, so the PNG matches the
        // layout size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Pod treścią tło w kolorze motywu — inaczej przezroczyste miejsca wychodzą czarne.
            Brush back = Application.Current.ThemeMode == ThemeMode.Dark
                ? new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20))
                : new SolidColorBrush(Color.FromRgb(0xf3, 0xf3, 0xf3));
            context.DrawRectangle(back, null, new Rect(0, 0, width, height));
            // The content is painted through a VisualBrush over the background rectangle at the
            // bitmap origin, wherever the window sits on screen, including the off-screen
            // position.
            context.DrawRectangle(new VisualBrush(content), null, new Rect(0, 0, width, height));
        }
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an earlier screenshot with the same name.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
