using System.Windows;
using System.Windows.Controls;

namespace OptiControl.Wpf;

/// <summary>
/// Edits one game's profile (GameProfile): priority, CPU cores, the 0.5 ms timer and the
/// background programs, each "no change" unless chosen. The draft is changed only when the person
/// saves.
/// </summary>
internal static class GameProfileDialog
{
    /// <summary>Fills and confirms the draft instead of the window (checks); gets the game name.</summary>
    internal static Func<string, GameProfile, bool>? Override { get; set; }

    private static readonly string[] TimerChoices = ["Bez zmiany", "Timer 0,5 ms", "Bez timera"];
    private static readonly string[] BackgroundChoices = ["Bez zmiany", "Spowalnia programy w tle", "Nie rusza programów w tle"];

    /// <summary>True when the person saved; the draft then holds the choices.</summary>
    public static bool Edit(Window? owner, string game, GameProfile draft)
    {
        if (Override is not null) return Override(game, draft);
        var panel = new StackPanel();
        TextBlock Caption(string text)
        {
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 4) };
            block.SetResourceReference(FrameworkElement.StyleProperty, "Muted");
            return block;
        }
        ComboBox Choices(IEnumerable<string> items, int selected)
        {
            var combo = new ComboBox { MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var item in items) combo.Items.Add(UiText.Translate(item));
            combo.SelectedIndex = selected;
            return combo;
        }
        // Null (no change) is the first entry, then on and off.
        static int Index(bool? value) => value is null ? 0 : value.Value ? 1 : 2;
        static bool? Value(int index) => index switch { 1 => true, 2 => false, _ => null };

        panel.Children.Add(Caption("Priorytet gry"));
        var priority = Choices(GameProfile.Priorities.Select(p => p.Label),
            Math.Max(0, Array.FindIndex(GameProfile.Priorities, p => p.Value == draft.Priority)));
        panel.Children.Add(priority);

        panel.Children.Add(Caption("Rdzenie procesora dla gry"));
        var advice = CpuTopology.Current().AffinityAdvice;
        if (advice.Length > 0) panel.Children.Add(new TextBlock { Text = advice, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        var cores = new WrapPanel();
        var boxes = new List<CheckBox>();
        // One box per logical processor, at most 64 because the mask is one 64-bit value; none
        // ticked is mask 0, which leaves the cores as they are.
        for (var i = 0; i < Math.Min(Environment.ProcessorCount, 64); i++)
        {
            var box = new CheckBox { Content = "CPU " + i, IsChecked = (draft.CpuMask & (1UL << i)) != 0, Margin = new Thickness(0, 2, 14, 2) };
            boxes.Add(box);
            cores.Children.Add(box);
        }
        panel.Children.Add(cores);
        panel.Children.Add(Caption("Brak zaznaczenia: rdzenie bez zmiany."));

        panel.Children.Add(Caption("Timer"));
        var timer = Choices(TimerChoices, Index(draft.Timer));
        panel.Children.Add(timer);
        panel.Children.Add(Caption("Programy w tle"));
        var background = Choices(BackgroundChoices, Index(draft.Background));
        panel.Children.Add(background);

        var cancel = Dialogs.Action("Anuluj", false);
        cancel.IsCancel = true;
        var save = Dialogs.Action("Zapisz profil gry", true);
        save.IsDefault = true;
        var dialog = Dialogs.Frame(owner, UiText.Translate("Profil gry:") + " " + game,
            Dialogs.Card(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }), cancel, save);
        dialog.Width = 560;
        dialog.Height = 560;
        save.Click += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() != true) return false;

        draft.Priority = GameProfile.Priorities[Math.Max(0, priority.SelectedIndex)].Value;
        draft.CpuMask = 0;
        for (var i = 0; i < boxes.Count; i++)
            if (boxes[i].IsChecked == true) draft.CpuMask |= 1UL << i;
        draft.Timer = Value(timer.SelectedIndex);
        draft.Background = Value(background.SelectedIndex);
        return true;
    }
}
