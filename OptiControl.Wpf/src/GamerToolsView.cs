/*
 * Builds a four-tab gamer page: Windows graphics preferences per game and for all games, local
 * backups of game settings files, a read-only scan of running games with an editable custom list,
 * and a 7-day pause of Windows Update. The static Tab field decides which single card the
 * constructor builds, and picking another segment stores the index and navigates to this same page
 * so the other card gets built. Graphics and update changes go through ChangeManager or the
 * Classic shell helpers, so they land in the change history and can be undone. Game backups and
 * the custom game list are stored under Changes.Store.DirectoryPath, and read failures are shown
 * as status or label text instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OptiControl;

namespace OptiControl.Wpf;

/// <summary>Narzędzia dla gier: grafika Windows dla gry, kopie ustawień gier, rozpoznane gry i wstrzymanie aktualizacji na czas grania.</summary>
[SupportedOSPlatform("windows")]
public sealed class GamerToolsView : GlassPage
{
    /// <summary>
    /// The order of these names must match the switch in the constructor: index 1 builds Backups, 2
    /// builds Games, 3 builds Updates, and 0 or any other value builds Graphics.
    /// </summary>
    private static readonly string[] Tabs = ["Grafika w grze", "Kopie ustawień gier", "Rozpoznawane gry", "Aktualizacje Windows"];

    /// <summary>Wybrana podstrona — zapamiętywana na czas pracy.</summary>
    internal static int Tab;

    internal Task Loading { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Builds the header, the tab strip, the card for the current Tab and the back button, then
    /// translates the finished tree.
    /// </summary>
    internal GamerToolsView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Główne / Kokpit / Narzędzia dla gier", "Narzędzia dla gier", "Grafika Windows dla gry, kopie ustawień, lista gier i wstrzymanie aktualizacji na czas grania.");

        ListBox tabs = new ListBox { Style = S("Segments"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        foreach (string name in Tabs)
        {
            tabs.Items.Add(new ListBoxItem { Content = T(name) });
        }
        // Clamp keeps a stored Tab outside 0..3 from selecting nothing; for example, 7 becomes 3
        // and -2 becomes 0.
        tabs.SelectedIndex = Math.Clamp(Tab, 0, Tabs.Length - 1);
        tabs.SelectionChanged += (_, _) =>
        {
            // SelectedIndex can be -1 when the selection is cleared, so Max stores 0 and the page
            // falls back to the graphics tab.
            Tab = Math.Max(0, tabs.SelectedIndex);
            // The constructor reads Tab only once, so navigating to this same page is how the
            // newly chosen tab gets built.
            shell.Navigate("gamer-tools");
        };
        Add(tabs);

        switch (Tab)
        {
            case 1:
                Backups();
                break;
            case 2:
                Games();
                break;
            case 3:
                Updates();
                break;
            default:
                Graphics();
                break;
        }

        Add(Buttons(Btn("← Wróć do Kokpitu", () => Shell.Navigate("gamer"), false)));

        // Runs last so it also reaches the texts of the card and buttons added above.
        WpfText.Translate(this);
    }

    /// <summary>
    /// The chosen game path lives in a local that the choose, apply and restore handlers share
    /// through their closures.
    /// </summary>
    private void Graphics()
    {
        TextBlock chosen = Strong("Nie wybrano gry.");
        string? gamePath = null;
        // High performance starts checked, so choosing a game and pressing apply requests it
        // unless the user unticks it.
        CheckBox gpu = Toggle("Wymuś wysoką wydajność dla tej gry — najmocniejszy GPU na laptopie hybrydowym", true);
        CheckBox fso = Toggle("Wyłącz optymalizacje pełnego ekranu dla tej gry", false);
        CheckBox windowed = Toggle("Wyłącz optymalizacje pełnego ekranu dla wszystkich gier", false);
        CheckBox vrr = Toggle("Włącz VRR (zmienna częstotliwość odświeżania) dla wszystkich gier", false);
        // The global boxes show the current system state; if reading fails, they keep their
        // default of false.
        try
        {
            windowed.IsChecked = new GraphicsPreferenceTarget("global-windowed").IsOn();
            vrr.IsChecked = new GraphicsPreferenceTarget("global-vrr").IsOn();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidDataException) { }

        Button choose = Btn("Wybierz grę (.exe)…", () =>
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Gra|*.exe", Title = T("Wybierz plik uruchamiający grę") };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            gamePath = dialog.FileName;
            chosen.Text = T("Gra: ") + Path.GetFileName(gamePath);
            try
            {
                // The OR keeps the box checked when the game has no high-GPU preference yet, so
                // the default request survives choosing a game.
                gpu.IsChecked = new GraphicsPreferenceTarget("gpu-high:" + gamePath).IsOn() || gpu.IsChecked == true;
                fso.IsChecked = new GraphicsPreferenceTarget("fso-off:" + gamePath).IsOn();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Status(T("Nie odczytano ustawień gry: ") + ex.Message);
            }
        }, false);

        // Collects only checked options, so unticking a box never turns a setting off here; only
        // the restore button undoes saved settings.
        Button apply = Btn("Zastosuj ustawienia grafiki", async () =>
        {
            List<GraphicsPreferenceTarget> targets = new List<GraphicsPreferenceTarget>();
            if (gamePath is not null && gpu.IsChecked == true)
            {
                targets.Add(new GraphicsPreferenceTarget("gpu-high:" + gamePath));
            }
            if (gamePath is not null && fso.IsChecked == true)
            {
                targets.Add(new GraphicsPreferenceTarget("fso-off:" + gamePath));
            }
            if (windowed.IsChecked == true)
            {
                targets.Add(new GraphicsPreferenceTarget("global-windowed"));
            }
            if (vrr.IsChecked == true)
            {
                targets.Add(new GraphicsPreferenceTarget("global-vrr"));
            }
            // Drops targets that are already on, so the confirmation lists only real changes and
            // no no-op records reach the history.
            targets.RemoveAll(t => t.IsOn());
            if (targets.Count == 0)
            {
                // Tells the two empty cases apart: with no game chosen and neither global box
                // ticked, the user is asked to choose something; otherwise every ticked option is
                // already on.
                Status(gamePath is null && windowed.IsChecked != true && vrr.IsChecked != true ? "Najpierw wybierz grę albo zaznacz opcję dla wszystkich gier." : "Zaznaczone ustawienia są już włączone.");
                return;
            }
            if (!Confirm("Zostaną zapisane ustawienia grafiki Windows (konto użytkownika, bez administratora):\n\n" + string.Join("\n", targets.Select(t => "• " + t.Title)) + "\n\nKażdą zmianę cofniesz w Historii zmian. Uruchom grę ponownie, aby zadziałały."))
            {
                return;
            }
            // The writes run on a thread-pool thread through Task.Run.
            await Classic.WorkFromShell(() => Task.Run(() =>
            {
                foreach (GraphicsPreferenceTarget target in targets)
                {
                    // The owner is "graphics:" plus the target string, which is the prefix the
                    // restore handler searches for.
                    Changes.Apply(target, target.Desired(), owner: "graphics:" + target.Target);
                }
            }), "Zapisano ustawienia grafiki. Cofniesz je w Historii zmian.");
        }, true);

        Button restore = Btn("Cofnij ustawienia grafiki", async () =>
        {
            // Takes pending history records whose owner has the graphics prefix, and Distinct
            // ensures each owner is restored once even when it has several records.
            List<string> owners = Changes.SnapshotRecords().Where(r => r.Pending && r.OperationOwner.StartsWith("graphics:", StringComparison.Ordinal)).Select(r => r.OperationOwner).Distinct().ToList();
            if (owners.Count == 0)
            {
                Status("Brak ustawień grafiki zapisanych przez OptiControl.");
                return;
            }
            await Classic.WorkFromShell(() => Task.Run(() =>
            {
                foreach (string owner in owners)
                {
                    Changes.RestoreOwned(owner);
                }
            }), "Przywrócono poprzednie ustawienia grafiki Windows.");
        }, false);

        Add(Card("Grafika w grze", "Te same przełączniki, które Windows ma w Ustawienia → Ekran → Grafika — zebrane w jednym miejscu. Podgląd przed zapisem, cofanie jednym kliknięciem.",
            Buttons(choose), chosen, gpu, fso, windowed, vrr, Buttons(apply, restore)));
    }

    /// <summary>
    /// The caption goes in a wrapping TextBlock so long option texts break across lines instead of
    /// widening the card.
    /// </summary>
    private CheckBox Toggle(string text, bool on)
    {
        return new CheckBox { Content = new TextBlock { Text = T(text), TextWrapping = TextWrapping.Wrap, Foreground = B("OptiText") }, IsChecked = on, Margin = new Thickness(0, 8, 0, 0) };
    }

    private void Backups()
    {
        // Backups are kept in a GameConfigs folder inside the change store's directory.
        GameConfigBackup service = new GameConfigBackup(Path.Combine(Changes.Store.DirectoryPath, "GameConfigs"));
        // Keeps only catalog games that have at least one settings file on this account; a game
        // whose files cannot be read counts as not found.
        List<GameConfigBackup.Game> detected = GameConfigBackup.Catalog.Where(g =>
        {
            try
            {
                return service.Find(g).Count > 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }).ToList();
        ComboBox games = Combo(detected.Select(g => (object)g.Name), 0, "Gra");
        // The combo items are built from detected in the same order, so its index maps straight
        // onto that list; -1 or an index past the end gives null.
        GameConfigBackup.Game? Selected() => games.SelectedIndex >= 0 && games.SelectedIndex < detected.Count ? detected[games.SelectedIndex] : null;
        ComboBox snapshots = new ComboBox { MinWidth = 420, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        TextBlock info = Muted("");
        // Fill replaces this list each time it runs, and the restore handler uses it to turn the
        // snapshot combo index into a snapshot.
        IReadOnlyList<GameConfigBackup.Snapshot> list = Array.Empty<GameConfigBackup.Snapshot>();
        // Rebuilds the file summary and the snapshot list for the selected game, and selects the
        // first snapshot when there is one.
        void Fill()
        {
            snapshots.Items.Clear();
            GameConfigBackup.Game? game = Selected();
            if (game is null)
            {
                info.Text = T(detected.Count == 0 ? "Nie znaleziono ustawień obsługiwanych gier na tym koncie. Uruchom grę raz, aby je utworzyła." : "Wybierz grę.");
                return;
            }
            IReadOnlyList<string> files = service.Find(game);
            info.Text = T("Pliki ustawień: ") + files.Count + " · " + string.Join(" · ", files.Select(Path.GetFileName));
            list = service.List(game);
            foreach (GameConfigBackup.Snapshot snapshot in list)
            {
                snapshots.Items.Add(snapshot.CreatedLocal.ToString("dd.MM.yyyy HH:mm") + " — " + T(snapshot.Reason));
            }
            if (snapshots.Items.Count > 0)
            {
                snapshots.SelectedIndex = 0;
            }
        }
        games.SelectionChanged += (_, _) => Fill();
        Fill();
        Button backup = Btn("Zapisz kopię ustawień", () =>
        {
            GameConfigBackup.Game? game = Selected();
            if (game is null)
            {
                return;
            }
            try
            {
                service.Backup(game, "Kopia ręczna");
                // Refills so the new copy appears in the snapshot list straight away.
                Fill();
                Status(T("✔ Zapisano kopię ustawień gry ") + game.Name + ".");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Status(T("⚠ Nie zapisano kopii: ") + ex.Message);
            }
        }, true);
        Button restore = Btn("Przywróć wybraną kopię", () =>
        {
            GameConfigBackup.Game? game = Selected();
            // Guards against no game, no snapshot selected, or a combo index that no longer fits
            // the current list.
            if (game is null || snapshots.SelectedIndex < 0 || snapshots.SelectedIndex >= list.Count)
            {
                return;
            }
            GameConfigBackup.Snapshot snapshot = list[snapshots.SelectedIndex];
            if (!Confirm($"Przywrócić ustawienia {game.Name} z {snapshot.CreatedLocal:dd.MM.yyyy HH:mm}?\n\n" + string.Join("\n", snapshot.Files.Select(f => "• " + f)) + "\n\nZamknij grę przed przywróceniem. Obecne pliki zostaną najpierw zapisane jako kopia, więc możesz to cofnąć."))
            {
                return;
            }
            try
            {
                service.Restore(game, snapshot);
                // Refills after restoring so the snapshot list shows the copy listed in the status
                // message.
                Fill();
                Status(T("✔ Przywrócono ustawienia ") + game.Name + T(". Poprzednie pliki są w kopii „Automatycznie przed przywróceniem”."));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Status(T("⚠ Nie przywrócono: ") + ex.Message);
            }
        }, false);
        Add(Card("Kopie ustawień gier", "Zapisz działające ustawienia grafiki i sterowania, zanim gra je zresetuje po aktualizacji. Kopie są lokalne, w folderze Data — nic nie jest pobierane ani wysyłane.",
            Muted("Gra", 12), games, info,
            Buttons(backup),
            Muted("Zapisane kopie", 12), snapshots,
            Buttons(restore)));
    }

    /// <summary>
    /// Shows a manual scan of running games and the user's own process list, which is kept in the
    /// wizard settings store.
    /// </summary>
    private void Games()
    {
        StackPanel found = new StackPanel();
        TextBlock state = Strong("Kliknij „Odczytaj gry”. Odczyt niczego nie zmienia.");

        // The detector is created for each scan and disposed by the using declaration once the
        // scan ends or throws.
        async Task Scan()
        {
            state.Text = T("Odczytywanie uruchomionych gier…");
            try
            {
                using UniversalGameDetector detector = new UniversalGameDetector();
                await detector.ScanAsync();
                IReadOnlyList<DetectedGame> games = detector.GetActiveGames();
                // The old rows are cleared only after the scan succeeds, so a failed scan leaves
                // the previous results on screen.
                found.Children.Clear();
                foreach (DetectedGame game in games)
                {
                    // Uses the process name as the title when the detected display name is empty.
                    found.Children.Add(Row(game.DisplayName.Length > 0 ? game.DisplayName : game.ProcessName, game.ProcessName + " · PID " + game.ProcessId + (game.Fullscreen ? T(" · pełny ekran") : ""), Pill(game.CurrentPriority.ToString(), null)));
                }
                state.Text = games.Count == 0 ? T("Nie znaleziono uruchomionej gry. Uruchom grę i odczytaj ponownie albo dodaj ją do listy „Twoje gry”.") : T("Uruchomione gry: ") + games.Count;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                state.Text = T("Nie odczytano gier: ") + ex.Message;
            }
        }

        WizardSettingsStore store = new WizardSettingsStore(Changes.Store.DirectoryPath);
        TextBlock custom = Muted("");
        void ShowCustom()
        {
            try
            {
                List<string> names = store.Load().CustomGames;
                custom.Text = names.Count == 0 ? T("Brak własnych gier na liście.") : string.Join(" · ", names);
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or ArgumentException)
            {
                custom.Text = ex.Message;
            }
        }
        ShowCustom();

        Add(Card("Rozpoznawane gry", "Odczytowy detektor: znane gry, Twoje gry i programy w pełnym ekranie. Sesje Premium włączają się dla wykrytej gry, a po jej zamknięciu wszystko wraca.",
            state, Buttons(Btn("Odczytaj gry", Scan, true), Btn("Ustawienia sesji Premium", () => Shell.Navigate("pro-opt"), false)), found));
        Add(Card("Twoje gry", "Gry, których OptiControl jeszcze nie zna: wybierz z uruchomionych programów albo wpisz nazwę procesu.",
            custom, Buttons(Btn("Edytuj listę gier…", () => EditText("Twoje gry", "Nazwy procesów .exe, jedna na wiersz", string.Join(Environment.NewLine, store.Load().CustomGames), value =>
            {
                // Splits on line breaks and commas, trims each name, removes duplicates and caps
                // the count; for example "a.exe, b.exe\r\na.exe" becomes a.exe and b.exe.
                List<string> names = value.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Distinct().Take(WizardSettings.MaxProfileItems).ToList();
                // Loads, edits and saves the whole settings object, so the other wizard settings
                // are kept.
                var settings = store.Load(); settings.CustomGames = names; store.Save(settings);
                ShowCustom();
            }), false))));
    }

    /// <summary>
    /// Shows whether Windows Update is paused and lets the user pause it, resume it, or open its
    /// Settings page.
    /// </summary>
    private void Updates()
    {
        WindowsUpdatePauseTarget target = new WindowsUpdatePauseTarget();
        TextBlock state = Strong("");

        void Refresh()
        {
            try
            {
                // The pause state depends on the stored values and the current UTC time, so the
                // label is recomputed after every action.
                state.Text = WindowsUpdatePauseTarget.IsPaused(target.Read(), DateTime.UtcNow) ? T("Aktualizacje są wstrzymane.") : T("Aktualizacje działają normalnie.");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                state.Text = T("Nie odczytano stanu: ") + ex.Message;
            }
        }
        Refresh();

        async Task Pause()
        {
            if (!Confirm("Wstrzymać aktualizacje Windows na 7 dni?\n\nZapis w HKLM\\SOFTWARE\\Microsoft\\WindowsUpdate\\UX\\Settings (6 wartości dat). Poprzedni stan trafi do Historii."))
            {
                return;
            }
            // Confirmation is asked before the write, and the previous state is recorded for the
            // history by the shell helper.
            await Classic.ApplyFromShell(target, target.Paused());
            Refresh();
        }

        async Task Resume()
        {
            try
            {
                // An InvalidOperationException from the restore is shown as status, and the label
                // is refreshed whether or not the restore succeeded.
                await Classic.RestoreFromShell(target);
            }
            catch (InvalidOperationException ex)
            {
                Status(ex.Message);
            }
            Refresh();
        }

        void Open()
        {
            try
            {
                // UseShellExecute must be true for the ms-settings: URI to be handed to the shell,
                // which opens the Windows Update page of Settings.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                Status(ex.Message);
            }
        }

        Add(Card("Wstrzymaj aktualizacje Windows na 7 dni",
            "Pobieranie i instalowanie aktualizacji w tle potrafi zabrać dysk i procesor w trakcie gry. To samo co „Wstrzymaj na 1 tydzień” w Windows Update; po 7 dniach Windows wznowi aktualizacje sam. Wymaga administratora.",
            state,
            Buttons(Btn("Wstrzymaj na 7 dni", Pause, true), Btn("Wznów (cofnij wstrzymanie)", Resume, false), Btn("Otwórz Windows Update", Open, false))));
    }
}
