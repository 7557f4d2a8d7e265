/*
 * Builds and rebuilds a read-only dashboard card from a game session report. On construction it
 * shows the latest report saved in the given directory, then redraws whenever the classic form
 * raises SessionReportReady. Show clears the panel and lays out, in order, a title, a summary
 * line, three headline tiles, one row per CPU consumer and a bulleted hint block. A null report
 * gets the title plus an explanatory placeholder.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OptiControl.Wpf;

// Short report that appears on the dashboard by itself AFTER the game
// closes: which programs were eating the CPU while the player was in the game, and what
// to do about it. Read-only: it never changes anything in the system.
public sealed class SessionReportCard : Border
{
    private readonly string directory;
    private readonly StackPanel panel = new();

    internal SessionReportCard(string directory, MainForm classic)
    {
        this.directory = directory;
        SetResourceReference(StyleProperty, "GlassCard");
        Child = panel;
        // Unloaded drops the handler and Loaded re-adds it, so a card taken out of the visual tree
        // and put back keeps receiving reports.
        classic.SessionReportReady += OnReady;
        Unloaded += (_, _) => classic.SessionReportReady -= OnReady;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription, so a Loaded that follows the
            // constructor's own subscription does not make each report draw twice.
            classic.SessionReportReady -= OnReady;
            classic.SessionReportReady += OnReady;
        };
        // The report passed here may be null, which shows the placeholder text.
        Show(GameSessionReport.Latest(directory));
    }

    /// <summary>
    /// The event may be raised off the UI thread, so rendering is queued on the dispatcher instead
    /// of touching WPF elements directly.
    /// </summary>
    private void OnReady(GameSessionReport report) =>
        Dispatcher.InvokeAsync(() => Show(report));

    private TextBlock Text(string text, string style, double size = 0)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(StyleProperty, style);
        // A size of 0 or less keeps the font size set by the referenced style.
        if (size > 0) block.FontSize = size;
        return block;
    }

    internal void Show(GameSessionReport report)
    {
        // Every call rebuilds the whole card from scratch, so repeated reports replace the old
        // content instead of stacking below it.
        panel.Children.Clear();
        panel.Children.Add(Text(UiText.Translate("Raport po grze"), "CardTitle"));
        if (report is null)
        {
            panel.Children.Add(Text(UiText.Translate("Po zamknięciu gry pojawi się tu, które programy zabierały procesor w trakcie gry i co z tym zrobić. Raport tylko odczytuje dane — nic nie zmienia."), "Muted"));
            return;
        }

        // Minutes are rounded with no decimals, so a 90.6-minute session reads "91 min".
        panel.Children.Add(Text(
            $"{report.Game} · {report.StartUtc.ToLocalTime():dd.MM HH:mm} · {report.Duration.TotalMinutes:F0} min", "Muted"));

        // headline numbers
        var tiles = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        // The local function appends straight into the captured tiles panel, so the order of the
        // calls sets the tile order.
        void Tile(string caption, string value)
        {
            var stack = new StackPanel();
            stack.Children.Add(Text(UiText.Translate(caption), "Muted", 12));
            var v = new TextBlock { Text = value, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0) };
            v.SetResourceReference(TextBlock.ForegroundProperty, "OptiText");
            stack.Children.Add(v);
            var card = new Border { Child = stack, Width = 200, Margin = new Thickness(0, 0, 10, 10) };
            card.SetResourceReference(StyleProperty, "GlassRow");
            tiles.Children.Add(card);
        }
        Tile("Gra zajmowała procesor", $"{report.GameCpuPercent:F0}%");
        Tile("Programy w tle", $"{report.BackgroundCpuPercent:F0}%");
        // A peak of 0 or less means no memory figure, and a dash is shown instead of "0.0 GB".
        Tile("Najwięcej pamięci", report.PeakMemoryGb > 0 ? $"{report.PeakMemoryGb:F1} GB" : "—");
        panel.Children.Add(tiles);

        foreach (var consumer in report.Consumers)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel();
            var name = new TextBlock { Text = consumer.Name, FontWeight = FontWeights.SemiBold };
            name.SetResourceReference(TextBlock.ForegroundProperty, "OptiText");
            info.Children.Add(name);
            // An empty hint adds no second line, leaving only the program name in the row.
            if (consumer.Hint.Length > 0) info.Children.Add(Text(UiText.Translate(consumer.Hint), "Muted"));
            row.Children.Add(info);
            var pill = new Border
            {
                Child = new TextBlock
                {
                    Text = $"{consumer.CpuPercent:F1}% CPU",
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    Foreground = consumer.CpuPercent >= 5 ? new SolidColorBrush(Color.FromRgb(217, 119, 6)) : (Brush)FindResource("OptiAccent"),
                },
                VerticalAlignment = VerticalAlignment.Center,
            };
            pill.SetResourceReference(StyleProperty, "Pill");
            Grid.SetColumn(pill, 1);
            row.Children.Add(pill);
            var host = new Border { Child = row };
            host.SetResourceReference(StyleProperty, "GlassRow");
            panel.Children.Add(host);
        }

        // Each hint is translated and prefixed with a bullet, one per line; with no hints the
        // block is still added, but empty.
        var hints = Text(string.Join("\n", report.Hints.Select(h => "• " + UiText.Translate(h))), "Muted");
        hints.Margin = new Thickness(0, 8, 0, 0);
        hints.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(hints);
    }
}
