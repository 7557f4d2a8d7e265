/*
 * Builds one optimisation module's page and a small three-column card grid. A static table gives
 * each module key its title, glyph and tab names. The constructor wires tabs, switches and buttons
 * to the classic form's shell methods, and most handlers end by calling Refresh. Refresh reloads
 * the wizard settings from the change store's directory, assesses readiness and rebuilds the
 * current tab's option rows. Ticking a row saves the selection and refreshes again, while an
 * updating flag drops clicks raised during that rebinding. The selected tab is kept per module in
 * static memory, so a recreated page reopens on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OptiControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OptiControl.Wpf;

/// <summary>
/// Lays cards out in a UniformGrid fixed at three columns, spacing them through margins alone.
/// </summary>
internal sealed class UniformGrid3
{
    public readonly UniformGrid Panel = new() { Columns = 3 };
    public void Add(FrameworkElement card)
    {
        // The child count before adding gives the column: counts 0 and 1 get a right margin of 12,
        // count 2 (third column) gets 0, and count 5 gets 0 again; every card keeps a bottom
        // margin of 12.
        card.Margin = new Thickness(0, 0, Panel.Children.Count % 3 == 2 ? 0 : 12, 12);
        Panel.Children.Add(card);
    }
}
/// <summary>
/// One option row; Refresh creates it and the row's checkbox carries it in Tag, which OnOptionClick
/// reads back.
/// </summary>
public sealed class OptionRowModel
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string HeldBy { get; init; } = "";
    public bool Selected { get; init; }
    public bool Editable { get; init; }
    public bool Session { get; init; }
    public string SessionText => UiText.Translate("W trakcie gry");
    public Visibility SessionVisibility => Session ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Ids missing from TweakCatalog.Options give an empty label line instead of a lookup failure.
    /// </summary>
    public string Labels => TweakCatalog.Options.ContainsKey(Id) ? TweakCatalog.LabelLine(Id) : "";
    /// <summary>
    /// Only tweaks flagged GameProcess get this warning; every other row gets null.
    /// </summary>
    public string LabelsHint => TweakCatalog.Options.TryGetValue(Id, out var tweak) && tweak.GameProcess
        ? UiText.Translate("Zmienia proces gry. Gry z ochroną anti-cheat (np. Vanguard, EAC, BattlEye) mogą odmówić dostępu; wtedy zmiana nie zostanie zastosowana.")
        : null;
    /// <summary>
    /// An empty HeldBy hides the note, so rows held by nothing show no extra text.
    /// </summary>
    public Visibility HeldByVisibility => HeldBy.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
/// Module page in the new shell: option tabs, row selections, the working preview, tab memory
/// and the emergency stop - all backed by the same stores the classic screen uses.
public partial class ProfileView : UserControl
{
    /// <summary>
    /// The constructor indexes this directly, so a module key not listed here throws
    /// KeyNotFoundException; each tab's position in the array is the Tab number that Refresh
    /// matches against the catalog.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Glyph, string[] Tabs)> Modules = new()
    {
        ["basic"] = ("Optymalizacja podstawowa", "\uE945", new[] { "Windows", "Usługi", "Wyświetlanie", "Zasilanie" }),
        ["pro"] = ("Optymalizacja Premium", "\uE734", new[] { "Najważniejsze", "Gry", "Listy programów", "Zaawansowane" }),
        ["peripherals"] = ("Peryferia", "\uE962", new[] { "Mysz", "Klawiatura", "Kolejki i Timer", "Suwaki precyzyjne" }),
    };
    /// <summary>
    /// Static, so the remembered tab outlives each page instance and is shared by all pages of the
    /// same module.
    /// </summary>
    private static readonly Dictionary<string, int> lastTab = new();
    private readonly ShellWindow shell;
    private readonly MainForm classic;
    private readonly ChangeManager changes;
    private readonly string module;
    /// <summary>
    /// True only while Refresh runs, so checkbox clicks raised by rebinding the list are not saved
    /// as user choices.
    /// </summary>
    private bool updating;

    internal ProfileView(ShellWindow shell, MainForm classic, ChangeManager changes, string module)
    {
        this.shell = shell; this.classic = classic; this.changes = changes; this.module = module;
        InitializeComponent();
        var (name, glyph, tabs) = Modules[module];
        PageTitle.Text = UiText.Translate(name);
        CardTitle.Text = PageTitle.Text;
        ModuleGlyph.Text = glyph;
        Eyebrow.Text = UiText.Translate("OPTYMALIZACJA") + " / " + PageTitle.Text.ToUpperInvariant();
        foreach (var tab in tabs) Tabs.Items.Add(new ListBoxItem { Content = UiText.Translate(tab) });
        // The remembered index is set before SelectionChanged is subscribed, so restoring it
        // neither writes it back nor triggers an extra refresh.
        Tabs.SelectedIndex = lastTab.TryGetValue(module, out var remembered) ? remembered : 0;
        // Math.Max turns a cleared selection (-1) into 0, so the stored value is always a valid
        // index.
        Tabs.SelectionChanged += (_, _) => { lastTab[module] = Math.Max(0, Tabs.SelectedIndex); Refresh(); };
        MasterSwitch.Click += async (_, _) => await ToggleModuleAsync(MasterSwitch.IsChecked == true);
        AutostartSwitch.Click += async (_, _) => { await classic.SetAutostartFromShellAsync(module, AutostartSwitch.IsChecked == true); Refresh(); };
        SettingsButton.Click += (_, _) => { classic.EditModuleSettingsFromShell(module); Refresh(); };
        SuggestButton.Click += (_, _) => { classic.SuggestModuleFromShell(module); Refresh(); };
        PreviewButton.Click += async (_, _) => await ReadPreviewAsync();
        if (module == "pro")
        {
            EmergencyCard.Visibility = Visibility.Visible;
            EmergencyText.Text = UiText.Translate("Gdy coś działa źle w trakcie gry, naciśnij Ctrl+Shift+F12 (działa także w grze) albo ten przycisk. Optymalizacja Premium wyłączy się od razu i cofnie wszystkie swoje zmiany.");
            EmergencyButton.Click += async (_, _) => { await classic.EmergencyStopAsync(); Refresh(); };
            // The game profiles card exists only on the "pro" page; on other modules GameProfiles
            // stays null.
            GameProfiles = new GameProfilesCard(classic, changes.Store.DirectoryPath);
            ((StackPanel)Content).Children.Add(GameProfiles);
        }
        // The classic screen's status is forwarded to the shell while this page is loaded.
        classic.StatusChanged += OnClassicStatus;
        Unloaded += (_, _) => classic.StatusChanged -= OnClassicStatus;
        // Removing before adding keeps one subscription: the constructor's subscription and any
        // reload after an unload never stack up duplicate handlers.
        Loaded += (_, _) => { classic.StatusChanged -= OnClassicStatus; classic.StatusChanged += OnClassicStatus; };
        WpfText.Translate(this);
        Refresh();
    }

    private void OnClassicStatus(string text) => shell.SetStatus(text);

    internal GameProfilesCard GameProfiles { get; private set; }

    internal void Refresh()
    {
        updating = true;
        try
        {
            var settings = new WizardSettingsStore(changes.Store.DirectoryPath).Load();
            var config = settings.Module(module);
            // Only the "pro" module reports its live running state to the assessment; other
            // modules pass false.
            var readiness = WizardReadiness.Assess(settings, module, changes.SnapshotRecords(), module == "pro" && classic.ModuleRunningNow(module));
            MasterSwitch.IsChecked = readiness.SwitchOn;
            AutostartSwitch.IsChecked = config.Autostart;
            StateBadge.Text = UiText.Translate(readiness.Badge);
            Guidance.Text = UiText.Translate(readiness.Caption);
            Counters.Text = UiText.Translate($"Wybrane opcje: {readiness.SelectedCount} · Zapisane zmiany: {readiness.PendingCount} · Zmiany sesji gry: {readiness.SessionChangeCount} · Do odzyskania: {readiness.RecoveryCount}");
            Issues.ItemsSource = readiness.Issues.Select(i => "• " + UiText.Translate(i.Message)).ToList();
            var tab = Math.Max(0, Tabs.SelectedIndex);
            var records = changes.SnapshotRecords();
            var remote = RemoteSwitches.Load(changes.Store.DirectoryPath);
            // A row switched off remotely or held by another profile says what holds it.
            string HeldByOther(string id)
            {
                // A remote switch-off takes priority; only when there is none is ownership by
                // another profile checked.
                var remoteNote = remote.Disabled(id);
                if (remoteNote != null) return UiText.Translate("Wyłączone przez twórców OptiControl: ") + remoteNote;
                var held = WizardReadiness.HeldElsewhere(module, id, records);
                return held == null ? "" : UiText.Translate(ChangeOwners.ChangedBy(held));
            }
            // Rows are the catalog options of this module whose Tab equals the selected tab index;
            // editability comes from readiness, so every row on the page is locked or unlocked
            // together.
            Options.ItemsSource = WizardCatalog.Options.Where(o => o.Module == module && o.Tab == tab)
                .Select(o => new OptionRowModel { Id = o.Id, Title = UiText.Translate(o.Title), Description = UiText.Translate(o.Description), Selected = config.Selected.Contains(o.Id), Editable = readiness.CanEdit, Session = o.Session, HeldBy = HeldByOther(o.Id) })
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                or System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            // A corrupt or locked settings file must not throw out of this refresh;
            // the page stays on its last good state.
            shell.SetStatus(UiText.Translate("Nie odczytano profilu: ") + ex.Message);
        }
        finally { updating = false; }
    }

    private void OnOptionClick(object sender, RoutedEventArgs e)
    {
        // Clicks while updating, from non-checkbox senders, or without a row model in Tag are
        // ignored.
        if (updating || sender is not CheckBox box || box.Tag is not OptionRowModel model) return;
        var want = box.IsChecked == true;
        try
        {
            var store = new WizardSettingsStore(changes.Store.DirectoryPath);
            var settings = store.Load();
            // A running profile has to be switched off before its scope changes.
            if (classic.ModuleRunningNow(module)) throw new InvalidOperationException("Najpierw wyłącz profil, aby zmienić jego zakres.");
            if (want) settings.Module(module).Selected.Add(model.Id);
            else settings.Module(module).Selected.Remove(model.Id);
            store.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                or System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            // A running profile blocks the write: say so, never crash.
            MessageBox.Show(Window.GetWindow(this), UiText.Translate(ex.Message), UiText.Translate("Wybór profilu"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Runs after success and failure alike, so a refused click puts the checkbox back to the
        // stored state.
        Refresh();
    }

    private async Task ToggleModuleAsync(bool enable)
    {
        // Disabling the switch during the await stops a second toggle from starting while the
        // first is still running.
        MasterSwitch.IsEnabled = false;
        try
        {
            // The classic form receives a callback that shows the review dialog for the change
            // summary, owned by this page's window.
            await classic.SetModuleFromShellAsync(module, enable, summary => Dialogs.Review(Window.GetWindow(this), summary));
        }
        finally { MasterSwitch.IsEnabled = true; Refresh(); }
    }

    /// <summary>
    /// Shows a read-only preview of what the profile would change, without writing anything.
    /// </summary>
    private async Task ReadPreviewAsync()
    {
        PreviewOutput.Visibility = Visibility.Visible;
        PreviewOutput.Text = UiText.Translate("Odczytywanie stanu Windows…");
        try
        {
            // Reading settings and Windows state runs on a worker thread so the page stays
            // responsive.
            var plan = await Task.Run(() => WizardProfileService.Preview(changes,
                new WizardSettingsStore(changes.Store.DirectoryPath).Load(), module));
            // An empty plan means nothing static needs changing; otherwise the count is followed
            // by the plan description.
            PreviewOutput.Text = plan.Count == 0
                ? UiText.Translate("Wybrane ustawienia statyczne są zgodne albo profil zawiera wyłącznie opcje sesyjne. Nie wykonano zapisu.")
                : UiText.Translate("Do zmiany: ") + plan.Count + "\n" + UiText.Translate(MainForm.DescribeProfilePlan(plan));
        }
        catch (Exception ex) { PreviewOutput.Text = UiText.Translate("Nie uzyskano pełnego odczytu: ") + ex.Message; }
    }
}
