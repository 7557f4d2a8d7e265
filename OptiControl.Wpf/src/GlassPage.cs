/*
 * Base for WPF pages that build their visual tree in code: each page appends elements to one
 * vertical StackPanel that serves as its content, using helper factories that translate text
 * through UiText.Translate, fetch styles and brushes from resources by key and set accessibility
 * names. The page forwards status messages from the classic form to the shell's status line,
 * subscribing in the constructor and on Loaded and dropping the handler on Unloaded. Async helpers
 * keep work off the UI thread: one disables a button while its task runs, another runs a read on
 * the thread pool and turns failures into a status message. A static flow lists pending changes in
 * a confirmation dialog before asking the classic form to restore everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using OptiControl;
using Brush = System.Windows.Media.Brush;
using FontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;

namespace OptiControl.Wpf
{
    public abstract partial class GlassPage : UserControl
    {
        /// <summary>
        /// Set once in the constructor and shared with derived pages; Shell receives status text
        /// and Classic supplies the operations and state the pages act on.
        /// </summary>
        protected readonly ShellWindow Shell;
        protected readonly MainForm Classic;
        protected readonly ChangeManager Changes;
        /// <summary>
        /// Every element added by Header, Section and Add lands here in call order, so pages appear
        /// top to bottom in the order they are built.
        /// </summary>
        protected readonly StackPanel Root = new StackPanel();

        protected GlassPage(ShellWindow shell, MainForm classic, ChangeManager changes)
        {
            Shell = shell; Classic = classic; Changes = changes;
            Content = Root;
            // The page listens to the classic form's status events. It unsubscribes on Unloaded so
            // the long-lived form does not keep a removed page alive, and subscribes again when it
            // is loaded again.
            classic.StatusChanged += OnClassicStatus;
            Unloaded += (_, _) => classic.StatusChanged -= OnClassicStatus;
            // Removing before adding keeps exactly one subscription: the constructor has already
            // subscribed, so without the removal the first Loaded would attach a second handler
            // and every status would be forwarded twice.
            Loaded += (_, _) => { classic.StatusChanged -= OnClassicStatus; classic.StatusChanged += OnClassicStatus; };
        }

        /// <summary>
        /// Forwards the form's status text unchanged to the shell.
        /// </summary>
        private void OnClassicStatus(string text) => Shell.SetStatus(text);

        /// <summary>
        /// Most factories below pass their labels through this; Mono is the exception and shows its
        /// text as given.
        /// </summary>
        protected static string T(string text) => UiText.Translate(text);

        /// <summary>
        /// Item template whose text binding passes through a translating converter.
        /// </summary>
        protected static DataTemplate TranslatedItemTemplate()
        {
            // The binding has no path, so the converter receives the whole item and translates its
            // ToString text; a null item becomes an empty string before translation.
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding
            {
                Converter = new TranslatingConverter()
            });
            return new DataTemplate { VisualTree = text };
        }

        private sealed class TranslatingConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
                => UiText.Translate(value?.ToString() ?? "");

            /// <summary>
            /// The binding is effectively one-way: DoNothing tells WPF not to write anything back
            /// to the source.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
                => System.Windows.Data.Binding.DoNothing;
        }

        /// <summary>
        /// FindResource throws when the key cannot be resolved, and the cast throws on a resource
        /// of another type, so a wrong key fails while the page is being built rather than later.
        /// </summary>
        protected Style S(string key) => (Style)FindResource(key);
        protected Brush B(string key) => (Brush)FindResource(key);
        protected Slider SliderRow(Panel host, string title, int min, int max, int value, Action<int> changed)
        {
            // The starting value is clamped into range, e.g. min 0, max 10, value 14 shows 10. The
            // changed callback is attached afterwards, so it is not invoked for this initial
            // value.
            var slider = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), IsSnapToTickEnabled = true, TickFrequency = 1, MinWidth = 160 };
            var label = new TextBlock { Text = ((int)slider.Value).ToString(), Width = 50, TextAlignment = TextAlignment.Right, Foreground = B("OptiAccent"), FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            // Snapping to ticks of 1 keeps the value whole, so the label and the callback see the
            // same integer; the callback fires on every step, including while dragging.
            slider.ValueChanged += (_, _) => { label.Text = ((int)slider.Value).ToString(); changed((int)slider.Value); };
            AutomationProperties.SetName(slider, T(title));
            // Three columns: a fixed 150-pixel title, a stretching slider and an auto-width value
            // label.
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = T(title), Style = S("Muted"), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(slider, 1); grid.Children.Add(slider);
            Grid.SetColumn(label, 2); grid.Children.Add(label);
            host.Children.Add(grid);
            return slider;
        }

        protected void Header(string eyebrow, string title, string subtitle)
        {
            // Upper-casing happens after translation, so it applies to the translated text.
            Root.Children.Add(new TextBlock { Text = T(eyebrow).ToUpperInvariant(), Style = S("Eyebrow"), Margin = new Thickness(0, 0, 0, 6) });
            Root.Children.Add(new TextBlock { Text = T(title), Style = S("PageTitle") });
            Root.Children.Add(new TextBlock { Text = T(subtitle), Style = S("Muted"), Margin = new Thickness(0, 4, 0, 18) });
        }

        protected TextBlock Section(string title)
        {
            // The local FontSize takes precedence over any size set by the CardTitle style.
            var t = new TextBlock { Text = T(title), Style = S("CardTitle"), FontSize = 17, Margin = new Thickness(4, 10, 0, 8) };
            Root.Children.Add(t);
            return t;
        }

        protected TextBlock Muted(string text = "", double size = 0)
        {
            var t = new TextBlock { Text = T(text), Style = S("Muted") };
            // The default size of 0, or any negative value, keeps the font size from the Muted
            // style.
            if (size > 0) t.FontSize = size;
            return t;
        }

        protected TextBlock Mono(string text = "") => new TextBlock
        {
            Text = text, Style = S("Muted"), FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12, Margin = new Thickness(0, 6, 0, 0)
        };

        protected TextBlock Strong(string text = "") => new TextBlock
        {
            Text = T(text), FontWeight = FontWeights.SemiBold, Foreground = B("OptiAccent"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
        };

        /// <summary>
        /// Empty title or description strings are skipped; a null string would throw on Length.
        /// </summary>
        protected Border Card(string title, string description, params UIElement[] content)
        {
            var panel = new StackPanel();
            if (title.Length > 0)
                panel.Children.Add(new TextBlock { Text = T(title), Style = S("CardTitle"), TextWrapping = TextWrapping.Wrap });
            if (description.Length > 0)
                panel.Children.Add(Muted(description));
            foreach (var item in content)
            {
                if (item is null) continue;
                // Null entries are skipped, and only elements whose margin is still zero get the
                // default top gap of 10; a margin set by the caller is kept.
                if (item is FrameworkElement fe && fe.Margin == new Thickness()) fe.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(item);
            }
            return new Border { Style = S("GlassCard"), Child = panel };
        }

        /// <summary>
        /// Three columns: a square glyph tile, stretching title and description text, and a
        /// horizontal row of actions on the right.
        /// </summary>
        protected Border HeroCard(string glyph, string title, string description, params UIElement[] actions)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var icon = new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(14), Background = B("OptiSelection"),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 16, 0),
                Child = new TextBlock
                {
                    Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 24, Foreground = B("OptiAccent"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            grid.Children.Add(icon);

            var texts = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            texts.Children.Add(new TextBlock { Text = T(title), Style = S("CardTitle") });
            texts.Children.Add(Muted(description));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var action in actions)
            {
                // Unlike Card, this overwrites each action's margin with a left gap of 8,
                // replacing any margin the caller set.
                if (action is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 0);
                actionsPanel.Children.Add(action);
            }
            Grid.SetColumn(actionsPanel, 2);
            grid.Children.Add(actionsPanel);

            return new Border { Style = S("GlassCard"), Child = grid };
        }

        protected Border Row(string title, string description, UIElement? right = null, string detail = "")
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var texts = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            texts.Children.Add(new TextBlock { Text = T(title), FontWeight = FontWeights.SemiBold, Foreground = B("OptiText"), TextWrapping = TextWrapping.Wrap });
            if (description.Length > 0)
                texts.Children.Add(new TextBlock { Text = T(description), Style = S("Muted"), Margin = new Thickness(0, 2, 0, 0) });
            if (detail.Length > 0)
            {
                // Detail text is translated here because Mono does not translate, then shown
                // smaller with a tighter top margin.
                var detailText = Mono(T(detail));
                detailText.Margin = new Thickness(0, 4, 0, 0);
                detailText.FontSize = 11.5;
                texts.Children.Add(detailText);
            }
            grid.Children.Add(texts);

            // A right element that is not a FrameworkElement is not added at all, and one that is
            // has its vertical alignment forced to center.
            if (right is FrameworkElement rightFe)
            {
                rightFe.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(rightFe, 1);
                grid.Children.Add(rightFe);
            }

            return new Border { Style = S("GlassRow"), Child = grid };
        }

        protected Border Pill(string text, Brush? foreground = null)
        {
            // Without an explicit foreground the pill text uses the accent brush.
            var pill = new Border { Style = S("Pill"), Child = new TextBlock { Text = T(text), FontWeight = FontWeights.Bold, FontSize = 12, Foreground = foreground ?? B("OptiAccent") } };
            return pill;
        }

        protected Button Btn(string text, Action click, bool primary = false)
        {
            var button = new Button { Content = T(text), Style = S(primary ? "GlowButton" : "GlassButton") };
            button.Click += (_, _) => click();
            return button;
        }

        protected Button Btn(string text, Func<Task> click, bool primary = false)
        {
            var button = new Button { Content = T(text), Style = S(primary ? "GlowButton" : "GlassButton") };
            // The button stays disabled while the task runs, so repeated clicks cannot start
            // overlapping runs; finally re-enables it even when the task throws, and the exception
            // still leaves the handler.
            button.Click += async (_, _) =>
            {
                button.IsEnabled = false;
                try { await click(); }
                finally { button.IsEnabled = true; }
            };
            return button;
        }

        protected static WrapPanel Buttons(params UIElement[] items)
        {
            var panel = new WrapPanel();
            foreach (var item in items)
            {
                // Each item's margin is replaced with right and bottom gaps of 8 so wrapped rows
                // stay spaced.
                if (item is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8);
                panel.Children.Add(item);
            }
            return panel;
        }

        protected ComboBox Combo(IEnumerable<object> items, int selected = 0, string name = "")
        {
            var combo = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var item in items) combo.Items.Add(item);
            // The requested index is clamped: with 5 items, 9 selects index 4 and -1 selects 0; an
            // empty list is left without a selection.
            if (combo.Items.Count > 0) combo.SelectedIndex = Math.Clamp(selected, 0, combo.Items.Count - 1);
            if (name.Length > 0) AutomationProperties.SetName(combo, T(name));
            return combo;
        }

        protected CheckBox Switch(bool on, string name)
        {
            var check = new CheckBox { Style = S("Switch"), IsChecked = on };
            AutomationProperties.SetName(check, T(name));
            return check;
        }

        /// <summary>
        /// The prompt is translated before display, and the result of Dialogs.Review decides
        /// whether the caller proceeds.
        /// </summary>
        protected bool Confirm(string text) => Dialogs.Review(Window.GetWindow(this), T(text));

        protected void Add(UIElement element) => Root.Children.Add(element);

        /// <summary>
        /// Static so other pages can run it with any owner element; it shows what will be undone,
        /// asks for confirmation, restores through the classic form, then reports the result.
        /// </summary>
        internal static async Task RestoreEverythingFlow(FrameworkElement owner, ShellWindow shell, MainForm classic)
        {
            var pending = classic.PendingChanges();
            // At most 15 change titles are listed, followed by a bullet with the remaining count:
            // with 20 pending, 15 titles and then 5 as the remainder.
            var pendingList = pending.Count == 0 ? T("• brak zapisanych zmian ustawień")
                : string.Join("\n", pending.Take(15).Select(r => "• " + T(r.Title))) +
                  (pending.Count > 15 ? "\n• " + T("… i jeszcze ") + (pending.Count - 15) : "");
            var ok = Dialogs.Review(Window.GetWindow(owner),
                T("Przywrócić wszystko do stanu sprzed OptiControl?") + "\n\n" +
                T("Zostanie cofnięte:") + "\n" +
                T("• profile Podstawowa, Premium i Peryferia zostaną wyłączone") + "\n" +
                T("• sesja gry zakończona, nakładki ukryte, żądanie timera zwolnione") + "\n" +
                T("• zmiany ustawień: ") + pending.Count + "\n" +
                pendingList + "\n\n" +
                T("Nie dotyczy (tego nie da się cofnąć automatycznie):") + "\n" +
                T("• pliki w kwarantannie — odtworzysz je w Twój komputer") + "\n" +
                T("• usunięte aplikacje Windows — zainstalujesz je ze Sklepu") + "\n" +
                T("• naprawy SFC / DISM"));
            // Declining returns before anything is changed.
            if (!ok) return;
            var restored = await classic.RestoreEverythingAsync();
            // Only the first line of the restore report goes to the status line; the full text
            // goes to the message box.
            shell.SetStatus(restored.Split('\n')[0]);
            // With SilentChecks set the summary box is skipped, but the status line has already
            // been updated.
            if (!classic.SilentChecks) MessageBox.Show(Window.GetWindow(owner), T(restored), T("Przywróć wszystko"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        protected void Status(string text) => Shell.SetStatus(text);

        /// <summary>
        /// Runs a status read off the UI thread. Non-fatal errors go to the
        /// given handler or the status line, and the default value is returned.
        /// </summary>
        protected async Task<TResult?> ReadAsync<TResult>(Func<TResult> read, Action<Exception>? failed = null)
        {
            // read runs on the thread pool, so it must not touch UI objects; when called from the
            // UI thread, the await resumes there, so failed and Status also run on it.
            try { return await Task.Run(read); }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Any exception except OutOfMemoryException ends here. The result is then default,
                // which is null for references but zero or false for value types, so for value
                // types a caller cannot tell a failure from a genuine default result.
                if (failed is not null) failed(e); else Status(T("Nie odczytano: ") + e.Message);
                return default;
            }
        }
    }
}
