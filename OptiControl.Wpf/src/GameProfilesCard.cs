using System.Windows;
using System.Windows.Controls;

namespace OptiControl.Wpf;

/// <summary>
/// Premium card of the game profiles (GameProfileStore, Data/game-profiles.json): one row per
/// game with what its profile changes, edit and remove, and adding a game from the running
/// programs or by its process name. Sessions of the Premium profile apply a game's profile.
/// </summary>
public sealed class GameProfilesCard : Border
{
    private readonly MainForm classic;
    private readonly string directory;
    private readonly StackPanel rows = new();
    private readonly TextBlock state;

    internal GameProfilesCard(MainForm classic, string dataDir)
    {
        this.classic = classic;
        directory = dataDir;
        SetResourceReference(StyleProperty, "GlassCard");
        Margin = new Thickness(0, 12, 0, 0);
        var panel = new StackPanel();
        panel.Children.Add(Text(UiText.Translate("Profile gier"), "CardTitle"));
        panel.Children.Add(Text(UiText.Translate("Priorytet, rdzenie i timer tylko dla wybranej gry, na czas sesji Premium. Po wyjściu z gry wszystko wraca."), "Muted"));
        panel.Children.Add(rows);
        state = Text("", "Muted");
        panel.Children.Add(state);
        var name = new TextBox { MinWidth = 220, Margin = new Thickness(0, 0, 8, 0) };
        System.Windows.Automation.AutomationProperties.SetName(name, UiText.Translate("Dodaj nazwę procesu gry"));
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(Action("Wybierz grę…", Pick, true));
        actions.Children.Add(name);
        // The box is cleared once AddGame returns, whether the profile was saved, cancelled or
        // failed.
        actions.Children.Add(Action("Dodaj nazwę procesu gry", () => { AddGame(name.Text); name.Text = ""; }, false));
        panel.Children.Add(actions);
        Child = panel;
        Show();
    }

    /// <summary>Profiles listed at the last refresh.</summary>
    internal int Count { get; private set; }

    /// <summary>
    /// Opens the profile of the game (a new one, or the saved one when the game has a profile) and
    /// saves it under the process name without ".exe" when the person confirms.
    /// </summary>
    internal void AddGame(string exe)
    {
        try
        {
            // The normalized name is both the lookup key and the save key, so inputs that
            // normalize alike edit one shared profile.
            var game = WizardSettings.NormalizeProcess(exe);
            var profiles = GameProfileStore.Load(directory);
            // A game without a saved profile starts from a new GameProfile. Nothing is written
            // unless the dialog reports a save.
            var draft = profiles.TryGetValue(game, out var saved) ? saved : new GameProfile();
            if (!GameProfileDialog.Edit(Window.GetWindow(this), game, draft)) return;
            // The store is loaded fresh on each call and saved whole, so other games' profiles are
            // written back as loaded.
            profiles[game] = draft;
            GameProfileStore.Save(directory, profiles);
            state.Text = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only file, access and argument errors land in the state line. Any other exception
            // escapes to the caller.
            state.Text = UiText.Translate(ex.Message);
        }
        // The list is rebuilt after a save, a cancel and a reported failure alike.
        Show();
    }

    private void Pick()
    {
        var picked = classic.PickProgramFromShell("Profil gry", "Uruchom grę, a potem wybierz ją tutaj. Gry są na górze listy; kliknij strzałkę albo dwukrotnie wiersz.");
        // A null pick, when nothing was chosen, adds nothing.
        if (picked is not null) AddGame(picked.Name);
    }

    private void Remove(string game)
    {
        try
        {
            var profiles = GameProfileStore.Load(directory);
            // Removing a name that has no profile still saves the unchanged set.
            profiles.Remove(game);
            GameProfileStore.Save(directory, profiles);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            state.Text = UiText.Translate(ex.Message);
        }
        Show();
    }

    private void Show()
    {
        rows.Children.Clear();
        var profiles = GameProfileStore.Load(directory);
        // Count follows the file at this refresh, not the rows, because the empty-list hint is an
        // extra row.
        Count = profiles.Count;
        // Case-insensitive ordering keeps the row order independent of the order the store
        // returns.
        foreach (var (game, profile) in profiles.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var texts = new StackPanel();
            var title = new TextBlock { Text = game, FontWeight = FontWeights.SemiBold };
            title.SetResourceReference(TextBlock.ForegroundProperty, "OptiText");
            texts.Children.Add(title);
            texts.Children.Add(Text(UiText.Translate(profile.Describe()), "Muted"));
            grid.Children.Add(texts);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Editing goes through AddGame. The name already has a profile, so the dialog opens
            // with the saved values.
            buttons.Children.Add(Action("Edytuj", () => AddGame(game), false));
            buttons.Children.Add(Action("Usuń", () => Remove(game), false));
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
            var row = new Border { Child = grid, Margin = new Thickness(0, 8, 0, 0) };
            row.SetResourceReference(StyleProperty, "GlassRow");
            rows.Children.Add(row);
        }
        if (Count == 0) rows.Children.Add(Text(UiText.Translate("Brak profili gier. Bez profilu gra dostaje ustawienia sesji Premium."), "Muted"));
    }

    private static TextBlock Text(string text, string style)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        // A resource reference, so the text follows a theme switch.
        block.SetResourceReference(StyleProperty, style);
        return block;
    }

    private static Button Action(string text, Action click, bool primary)
    {
        var button = new Button { Content = UiText.Translate(text), Margin = new Thickness(0, 0, 8, 0) };
        button.SetResourceReference(StyleProperty, primary ? "GlowButton" : "GlassButton");
        button.Click += (_, _) => click();
        return button;
    }
}
