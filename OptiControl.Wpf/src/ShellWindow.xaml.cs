/*
 * Hosts a window that switches its content area between native WPF pages and an embedded classic
 * form body, and drives its sidebar, updates, restarts and licensing. Navigate is the central
 * path: it resolves a key to a lock screen, a page built fresh from the wpfPages factories, or the
 * classic host, then marks the matching sidebar item through Select. The classic form calls back
 * through ShellOpen and ShellRedirect, so each side can hand pages to the other. The selecting
 * flag mutes sidebar selection events while lists are rebuilt or reselected in code, and embedding
 * blocks redirects while the classic form is showing a page.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Forms.Integration;

namespace OptiControl.Wpf;

/// <summary>Hybrid shell: native WPF pages for the migrated screens, with the classic form host embedded
/// in the content area for all the others.</summary>
public partial class ShellWindow : Window
{
    /// <summary>
    /// Owned classic form; its body is embedded on demand and it is closed from the Closed handler.
    /// </summary>
    private readonly MainForm classic;
    private readonly ChangeManager changes;
    /// <summary>
    /// Page key to factory; each navigation calls the factory again, so every visit gets a new view
    /// instance.
    /// </summary>
    private readonly Dictionary<string, Func<FrameworkElement>> wpfPages;
    /// <summary>
    /// True while lists are rebuilt or selected in code, so OnNavigate ignores the SelectionChanged
    /// events that causes.
    /// </summary>
    private bool selecting;
    /// <summary>
    /// Created lazily on the first embedded navigation and then reused, only toggled between
    /// visible and collapsed.
    /// </summary>
    private WindowsFormsHost? classicHost;
    /// <summary>
    /// Set only for the duration of classic.ShowEmbeddedPage, so ShellRedirect refuses to pull that
    /// page back into WPF while it is being shown.
    /// </summary>
    private bool embedding;
    internal const string ViewToggleKey = "view-toggle";

    public ShellWindow(MainForm classic, ChangeManager changes) : this(classic, changes, true)
    {
    }

    /// <summary>
    /// embeddedRoot is the first segment of the last embedded key; currentKey is what Relocalize
    /// and SetSimpleMenu navigate or select again.
    /// </summary>
    private string embeddedRoot = "", currentKey = "gamer";

    /// <summary>
    /// startServices false skips the welcome screen, update check, background services and the
    /// static license subscription.
    /// </summary>
    internal ShellWindow(MainForm classic, ChangeManager changes, bool startServices)
    {
        this.classic = classic;
        this.changes = changes;
        InitializeComponent();

        wpfPages = new Dictionary<string, Func<FrameworkElement>>
        {
            ["gamer"] = () => new CockpitView(this, changes) { Source = CockpitSource ?? (() => new GamingCheck.WindowsSource()) },
            ["basic-opt"] = () => new ProfileView(this, classic, changes, "basic"),
            ["pro-opt"] = () => new ProfileView(this, classic, changes, "pro"),
            ["peripherals"] = () => new ProfileView(this, classic, changes, "peripherals"),
            ["tweaks"] = () => new SystemView(this, classic, changes),
            ["hardware"] = () => new HardwareView(this, classic),
            ["fps"] = () => new FpsView(this, classic, changes),
            ["app-tweaks"] = () => new AppTweaksView(this, classic),
            ["settings"] = () => new SettingsView(this, classic, changes),
            ["about"] = () => new AboutView(this, changes),
            ["license"] = () => new LicenseView(this, classic, changes, null),
            ["power"] = () => new PowerView(this, classic, changes),
            ["safety"] = () => new HistoryView(this, classic, changes),
            ["history"] = () => new HistoryView(this, classic, changes),
            ["dashboard"] = () => new DashboardView(this, classic, changes),
            ["network"] = () => new NetworkView(this, classic, changes),
            ["storage"] = () => new StorageView(this, classic, changes),
            ["debloat"] = () => new DebloatView(this, classic, changes),
            ["fivem"] = () => new FiveMView(this, classic, changes),
            ["addons"] = () => new OverlayView(this, classic, changes),
            ["gamer-tools"] = () => new GamerToolsView(this, classic, changes),
            ["windows-tools"] = () => new WindowsToolsView(this, classic, changes),
            ["hardware-tools"] = () => new HardwareToolsView(this, classic, changes),
            ["overlay-tools"] = () => new OverlayToolsView(this, classic, changes),
            ["programs-tools"] = () => new ProgramsToolsView(this, classic, changes),
            ["startup"] = () => new StartupView(this, classic, changes),
        };

        var page = Path.Combine(AppContext.BaseDirectory, "assets", "app_icon.png");
        if (File.Exists(page))
        {
            var icon = new BitmapImage(new Uri(page));
            Logo.Source = icon;
            Icon = icon;
        }
        BuildNavigation();
        // Lets the classic form open any page in this shell, WPF or embedded.
        classic.ShellOpen = key => Navigate(key);
        classic.ShellRedirect = key =>
        {
            // Declines when a page is already being embedded, when no WPF page exists, or when the
            // key is the root just embedded, so a page opened explicitly as classic stays classic
            // instead of bouncing back.
            if (embedding || !wpfPages.ContainsKey(key) || key == embeddedRoot) return false;
            // Deferred through the dispatcher so the switch happens after the classic form's
            // current call returns; true tells it the redirect was accepted.
            Dispatcher.InvokeAsync(() => Navigate(key));
            return true;
        };
        // The native handle exists only after SourceInitialized, so the classic form is attached
        // to the shell here rather than in the constructor.
        SourceInitialized += (_, _) => classic.AttachToShell(new WindowInteropHelper(this).Handle);
        Loaded += async (_, _) =>
        {
            Navigate("gamer");
            if (startServices) ShowWelcomeIfNeeded();
            if (startServices && UpdateConfig.Configured)
            {
                var updates = UpdateSettings.Load(changes.Store.DirectoryPath);
                // Checks when automatic checks are on and there is no recorded check or the last
                // one is over 24 hours old; for example 25 hours ago checks, 3 hours ago skips.
                if (updates.AutoCheck &&
                    (updates.LastCheckUtc is not { } last || DateTime.UtcNow - last > TimeSpan.FromHours(24)))
                    _ = CheckForUpdatesAsync(false);
            }
            if (startServices) await classic.StartBackgroundServicesAsync();
        };
        if (startServices) License.Changed += OnLicenseChanged;
        // License.Changed is static, so unsubscribing here stops it from reaching a closed window.
        Closed += (_, _) =>
        {
            License.Changed -= OnLicenseChanged;
            classic.CloseFromShell();
        };
    }

    internal ChangeManager Changes => changes;
    internal bool HasWpfPage(string key) => wpfPages.ContainsKey(key);
    internal bool ShowingEmbedded => classicHost?.Visibility == Visibility.Visible;

    /// <summary>
    /// Shows the classic form's page for key inside column 1 of the root grid, hiding the WPF
    /// scroll area.
    /// </summary>
    private void ShowEmbedded(string key)
    {
        if (classicHost is null)
        {
            classicHost = new WindowsFormsHost
            {
                Margin = new Thickness(14, 12, 14, 4),
                Child = classic.EmbedBody(),
            };
            Grid.SetColumn(classicHost, 1);
            ((Grid)Content).Children.Add(classicHost);
        }
        PageScroll.Visibility = Visibility.Collapsed;
        classicHost.Visibility = Visibility.Visible;
        classic.EmbeddedActive = true;
        // For "gamer:baseId" this stores "gamer", which ShellRedirect then refuses to redirect.
        embeddedRoot = key.Split(':')[0];
        embedding = true;
        try { classic.ShowEmbeddedPage(key); }
        finally { embedding = false; }
    }

    private void HideEmbedded()
    {
        classic.EmbeddedActive = false;
        if (classicHost is { })
            classicHost.Visibility = Visibility.Collapsed;
        PageScroll.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds the sidebar with new translated texts and lock glyphs, translates the window, then
    /// recreates the current page by navigating to it again.
    /// </summary>
    internal void Relocalize()
    {
        // Clearing the lists drops their selection and raises SelectionChanged; the flag keeps
        // that from navigating.
        selecting = true;
        try
        {
            Navigation.Items.Clear();
            SettingsNav.Items.Clear();
            AddNavigationItems();
        }
        finally { selecting = false; }
        WpfText.Translate(this);
        Navigate(currentKey);
    }

    /// <summary>
    /// Starts a new instance on the same data directory and closes this window; on failure the
    /// window stays open and the status shows the error.
    /// </summary>
    internal void RestartApp()
    {
        try
        {
            var executable = Environment.ProcessPath ?? AppHost.EntryAssemblyPath;
            var start = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false };
            // When running under the dotnet host, the entry assembly must be passed as the first
            // argument or the host would not know what to run.
            if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                start.ArgumentList.Add(AppHost.EntryAssemblyPath);
            start.ArgumentList.Add("--data-dir");
            start.ArgumentList.Add(changes.Store.DirectoryPath);
            System.Diagnostics.Process.Start(start);
            Close();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            SetStatus(UiText.Translate("Nie uruchomiono ponownie: ") + exception.Message);
        }
    }

    internal void SetStatus(string text) => Status.Text = UiText.Translate(text);

    /// <summary>
    /// Switches the classic form and the sidebar between simple and full menus, keeping the current
    /// page and only reselecting its sidebar entry.
    /// </summary>
    internal void SetSimpleMenu(bool simple)
    {
        classic.SetSimpleView(simple, true);
        selecting = true;
        try
        {
            Navigation.Items.Clear();
            SettingsNav.Items.Clear();
            AddNavigationItems();
            WpfText.Translate(Navigation);
        }
        finally { selecting = false; }
        Select(currentKey.Split(':')[0]);
    }

    /// <summary>Replaces the installer launch (which exits the process) in tests.</summary>
    internal static Action<string>? InstallOverride { get; set; }

    /// <summary>Swaps the update channel in tests.</summary>
    internal static Func<string, UpdateClient?> UpdateClientFactory { get; set; } = UpdateClient.ForThisApp;

    /// <summary>
    /// True when the factory returns a client for the data directory, meaning an update channel is
    /// configured.
    /// </summary>
    internal bool UpdatesAvailableForChecks => UpdateClientFactory(changes.Store.DirectoryPath) is not null;

    /// <summary>Asks the published channel for a newer version; when interactive and one exists, asks
    /// before downloading, verifying and launching the installer (which takes over from this process).</summary>
    internal async Task<UpdateCheck> CheckForUpdatesAsync(bool interactive)
    {
        var directory = changes.Store.DirectoryPath;
        var client = UpdateClientFactory(directory);
        if (client is null)
            return new UpdateCheck(UpdateState.NotConfigured, null, "Kanał aktualizacji nie jest skonfigurowany w tej wersji.");
        var result = await client.CheckAsync();
        // Non-interactive checks that find a version only point the user to the settings page;
        // every other outcome shows the translated client message.
        SetStatus(result.State == UpdateState.Available && !interactive
            ? UiText.Translate("Dostępna wersja ") + result.Manifest!.Version + UiText.Translate(" — zainstalujesz ją w Ustawieniach aplikacji.")
            : UiText.Translate(result.Message));
        // Returns before any prompt unless a version is available and the call is interactive.
        if (result.State != UpdateState.Available || !interactive) return result;
        var manifest = result.Manifest!;
        var asked = UiText.Translate("Dostępna wersja ") + manifest.Version +
                    (string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n\n" + manifest.Notes) + "\n\n" +
                    UiText.Translate("Pobrać i zainstalować? Instalator zostanie sprawdzony podpisaną sumą SHA-256, Windows poprosi o zgodę administratora, a OptiControl zamknie się na czas instalacji. Historia i ustawienia zostają.");
        // Declining the dialog returns the check result without downloading.
        if (!Dialogs.Review(this, asked)) return result;
        try
        {
            SetStatus(UiText.Translate("Pobieranie aktualizacji…"));
            // The installer is downloaded into a fixed temp subfolder; the client returns its
            // path.
            var installer = await client.DownloadAsync(manifest, Path.Combine(Path.GetTempPath(), "OptiControl-update"));
            // Tests receive the path instead; otherwise the installer is launched and this window
            // closes so it can take over.
            if (InstallOverride is not null) InstallOverride(installer);
            else { UpdateClient.Install(installer); Close(); }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
            or InvalidOperationException or System.ComponentModel.Win32Exception or TaskCanceledException)
        {
            SetStatus(UiText.Translate("Nie zainstalowano aktualizacji: ") + exception.Message);
        }
        return result;
    }

    /// <summary>Swaps the welcome choice in tests; production asks the first-run screen.</summary>
    internal static Func<string, WelcomeChoice>? WelcomeOverride { get; set; }

    /// <summary>Call when the license changes; refreshes navigation and locked page content.</summary>
    internal void LicenseChanged() => Relocalize();

    /// <summary>Activation may finish off the dispatcher (direct validator call); UI work is marshalled.</summary>
    private void OnLicenseChanged() => Dispatcher.InvokeAsync(() => { if (IsLoaded) LicenseChanged(); });

    /// <summary>
    /// Called once from the constructor; the two SelectionChanged handlers are attached only here,
    /// while later rebuilds reuse AddNavigationItems.
    /// </summary>
    private void BuildNavigation()
    {
        AddNavigationItems();
        Navigation.SelectionChanged += (_, _) => OnNavigate(Navigation);
        SettingsNav.SelectionChanged += (_, _) => OnNavigate(SettingsNav);
    }

    /// <summary>Adds navigation entries into the groups — shared by first build and view switches.</summary>
    private void AddNavigationItems()
    {
        // Simple view drops group headers and keeps only keys listed in SimpleViewPages.
        var simple = classic.SimpleView;
        foreach (var (group, items) in MainForm.NavigationLayout)
        {
            if (!simple)
            {
                // Group header
                var header = new ListBoxItem
                {
                    Content = new TextBlock
                    {
                        Text = UiText.Translate(group),
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(6, 12, 0, 2),
                    },
                    IsEnabled = false,
                    Focusable = false
                };
                // Headers are disabled and unfocusable, so they cannot be selected or trigger
                // navigation.
                header.SetResourceReference(StyleProperty, "NavItem");
                ((TextBlock)header.Content).SetResourceReference(TextBlock.ForegroundProperty, "OptiMuted");
                Navigation.Items.Add(header);
            }
            foreach (var (key, glyph, text) in items)
            {
                if (simple && !MainForm.SimpleViewPages.Contains(key)) continue;
                Navigation.Items.Add(NavItem(key, glyph, text));
            }
        }
        // Widoczna zmiana widoku w samym menu bocznym — bez szukania w Ustawieniach i bez restartu.
        var viewToggle = NavItem(ViewToggleKey,
            (simple ? '\uE71D' : '\uE8BC').ToString(), simple ? "Wszystkie funkcje" : "Widok uproszczony");
        viewToggle.Margin = new Thickness(0, 10, 0, 0);
        viewToggle.Opacity = 0.8;
        Navigation.Items.Add(viewToggle);
        // Settings, license and about live in a separate list below the main navigation.
        SettingsNav.Items.Add(NavItem("settings", "\uE713", "Ustawienia aplikacji"));
        SettingsNav.Items.Add(NavItem("license", LockGlyph, "Licencja"));
        SettingsNav.Items.Add(NavItem("about", "\uE946", "O aplikacji"));
    }

    private static readonly string LockGlyph = '\uE72E'.ToString();

    /// <summary>
    /// Same item as Item, plus the shared sidebar style from resources.
    /// </summary>
    private static ListBoxItem NavItem(string key, string glyph, string text)
    {
        var item = Item(key, glyph, text);
        item.SetResourceReference(StyleProperty, "NavItem");
        return item;
    }

    /// <summary>
    /// Builds an item tagged with its key: icon, translated label and a small lock glyph when the
    /// license locks that page, or empty text otherwise.
    /// </summary>
    private static ListBoxItem Item(string key, string glyph, string text)
    {
        var item = new ListBoxItem { Tag = key, Padding = new Thickness(8, 7, 8, 7) };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16, Width = 28, VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(new TextBlock { Text = UiText.Translate(text), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = License.PageLocked(key) ? LockGlyph : "",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 11, Opacity = .6, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        item.Content = panel;
        item.ToolTip = UiText.Translate(text);
        return item;
    }

    /// <summary>
    /// Handles a user selection in either list; programmatic changes are filtered out by the
    /// selecting flag.
    /// </summary>
    private void OnNavigate(ListBox source)
    {
        if (selecting || source.SelectedItem is not ListBoxItem item || item.Tag is not string key) return;
        // The toggle is an action, not a page: it rebuilds the menu and leaves the current page as
        // is.
        if (key == ViewToggleKey) { SetSimpleMenu(!classic.SimpleView); return; }
        selecting = true;
        // Only one list holds a selection; clearing the other under the flag keeps that change
        // from navigating a second time.
        try { (source == Navigation ? SettingsNav : Navigation).SelectedItem = null; }
        finally { selecting = false; }
        Navigate(key);
    }

    /// <summary>Swaps the content: native WPF page, or the embedded classic host for screens still in progress.</summary>
    internal void Navigate(string key)
    {
        const string classicPrefix = "classic:";
        var classicPage = key.StartsWith(classicPrefix, StringComparison.Ordinal);
        var wpfKey = classicPage ? key.Substring(classicPrefix.Length) : key;
        var root = wpfKey.Split(':')[0];

        // Locked roots show a license view for that root in place of any page; currentKey keeps
        // the full requested key so a later Relocalize reopens it.
        if (License.PageLocked(root))
        {
            HideEmbedded();
            SetStatus("");
            currentKey = key;
            PageHost.Content = CurrentPage = new LicenseView(this, classic, changes, root);
            PageScroll.ScrollToHome();
            Select(root);
        }
        else if (!classicPage && wpfPages.TryGetValue(wpfKey, out var factory))
        {
            HideEmbedded();
            SetStatus("");
            currentKey = wpfKey;
            PageHost.Content = CurrentPage = factory();
            PageScroll.ScrollToHome();
            Select(wpfKey);
        }
        else
        {
            SetStatus("");
            currentKey = key;
            CurrentPage = null;
            // "gamer-classic" has no page of its own; it embeds the classic gamer page and selects
            // the "gamer" sidebar entry.
            ShowEmbedded(wpfKey == "gamer-classic" ? "gamer" : wpfKey);
            var effectiveRoot = wpfKey.Split(':')[0];
            Select(effectiveRoot == "gamer-classic" ? "gamer" : effectiveRoot);
        }
    }

    /// <summary>
    /// Marks the sidebar item for key in both lists, which also clears the list that has no match.
    /// </summary>
    private void Select(string key)
    {
        selecting = true;
        try
        {
            // Sub-pages without their own sidebar entry highlight their parent, for example
            // "startup" highlights "debloat" and "history" highlights "safety".
            var wanted = key == "history" ? "safety"
                : key == "gamer-tools" ? "gamer"
                : key == "windows-tools" ? "safety"
                : key == "hardware-tools" ? "hardware"
                : key == "overlay-tools" ? "addons"
                : key == "programs-tools" || key == "startup" ? "debloat"
                : key;
            foreach (var list in new[] { Navigation, SettingsNav })
                list.SelectedItem = list.Items.OfType<ListBoxItem>().FirstOrDefault(li => li.Tag as string == wanted);
        }
        finally { selecting = false; }
    }

    /// <summary>Navigates to the embedded classic host page with the prefix (e.g. "gamer:baseId");
    /// "storage" opens its WPF page.</summary>
    internal void OpenClassic(string key) => Navigate(key == "storage" ? key : "classic:" + key);

    /// <summary>
    /// Set by Navigate to the shown WPF page or license view, and null while the classic host is
    /// shown.
    /// </summary>
    internal FrameworkElement? CurrentPage { get; private set; }
    /// <summary>
    /// When null, the cockpit page uses GamingCheck.WindowsSource.
    /// </summary>
    internal Func<GamingCheck.ISource>? CockpitSource { get; set; }
}
