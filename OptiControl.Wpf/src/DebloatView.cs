/*
 * Provides a page for scanning, removing and restoring optional Windows app packages listed in a
 * fixed catalog. ScanAsync fills the detected packages for the current scope. Rebuild draws one
 * row per catalog entry that matches the search, or one per detected package. Each row's switch
 * adds or removes a package full name in the selected set, and RemoveAsync removes the detected
 * packages that are in that set. After removal the page clears its scan state and redraws both the
 * catalog rows and the previously removed list. The scope field is static and survives
 * re-navigation, while all other state belongs to the page instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using OptiControl;

namespace OptiControl.Wpf;

public sealed class DebloatView : GlassPage
{
    /// <summary>
    /// Static so that the choice survives the navigation that rebuilds this page; it is cast to and
    /// from the segment index, so the enum order must match the order of the two items.
    /// </summary>
    private static DebloatScope scope;
    private readonly DebloatService service;
    private readonly StackPanel list = new();
    private readonly TextBox search = new() { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox showAbsent = new() { IsChecked = true, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock scanStatus;
    private readonly TextBlock results;
    private readonly TextBlock restoreStatus;
    private readonly StackPanel removedList = new();
    private readonly Button remove;
    /// <summary>
    /// Keys are package full names compared case-insensitively; the set is kept across Rebuild
    /// calls, so filtering the list never drops a selection.
    /// </summary>
    private readonly HashSet<string> selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Empty until the first successful scan, so every catalog row starts without a detected
    /// package.
    /// </summary>
    private List<DebloatCandidate> detected = [];
    /// <summary>
    /// Tells rows with no detected package apart: after a scan they read "nieobecna", before one
    /// they prompt for a scan.
    /// </summary>
    private bool scanned;

    internal DebloatView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        // Rooted at the change store directory; the log button below opens its Debloat subfolder.
        service = new DebloatService(changes.Store.DirectoryPath);
        Header("Optymalizacja / Aplikacje", "Aplikacje Windows", "Usuń aplikacje Windows, których nie używasz. Nic nie jest zaznaczone domyślnie.");
        ListBox scopes = new() { Style = S("Segments"), HorizontalAlignment = HorizontalAlignment.Left };
        scopes.Items.Add(new ListBoxItem { Content = T("Bieżące konto") });
        scopes.Items.Add(new ListBoxItem { Content = T("Nowe konta (administrator)") });
        // Set before the SelectionChanged handler is attached, so restoring the saved scope does
        // not trigger navigation again.
        scopes.SelectedIndex = (int)scope;

        scopes.SelectionChanged += (_, _) =>
        {
            // SelectedIndex can be -1 when nothing is selected; clamping maps that to the first
            // scope.
            scope = (DebloatScope)Math.Max(0, scopes.SelectedIndex);
            // Navigating recreates the page so the scope card text changes, but it also discards
            // detected and selected, so the user must scan again.
            shell.Navigate("debloat");
        };
        Add(Card("Zakres", scope == DebloatScope.CurrentUser
            ? "Usuwanie dotyczy tylko tego konta Windows. Inne istniejące konta pozostają bez zmian."
            : "Usuwa pakiety przygotowane dla nowych kont. Nie odinstalowuje aplikacji z istniejących kont. Wymaga administratora.", scopes));
        scanStatus = Strong("Przeskanuj aplikacje, a następnie zaznacz tylko te, których nie używasz.");
        results = Mono("");
        results.Visibility = Visibility.Collapsed;
        // Starts disabled; Rebuild and the row switches enable it once at least one package is
        // selected.
        remove = Btn("Usuń zaznaczone (0)", () => RemoveAsync(), true);
        remove.IsEnabled = false;
        showAbsent.Content = T("Pokaż również aplikacje nieobecne w systemie");
        AutomationProperties.SetName(search, T("Szukaj aplikacji"));
        search.TextChanged += (_, _) => Rebuild();
        showAbsent.Click += (_, _) => Rebuild();
        Add(Card("Wybierz aplikacje", "Aplikacje już usunięte są widoczne, ale nie można ich zaznaczyć. Usunięcie może skasować dane lokalne aplikacji. Samą aplikację przywrócisz w sekcji „Usunięte wcześniej”.",
            Buttons(Btn("Przeskanuj aplikacje", () => ScanAsync(), false), remove, Btn("Wyczyść zaznaczenia", () => { selected.Clear(); Rebuild(); scanStatus.Text = T("Zaznaczenia wyczyszczone."); }, false)),
            scanStatus, Muted("Szukaj", 12), search, showAbsent, list, results));

        restoreStatus = Muted("", 12);
        restoreStatus.Visibility = Visibility.Collapsed;
        Add(Card(
            "Usunięte wcześniej",
            "Aplikacje usunięte przez OptiControl. „Przywróć” odzyskuje aplikację z plików, które Windows zachował, " +
            "a gdy ich już nie ma, otwiera jej stronę w Sklepie Microsoft. Dane lokalne aplikacji nie wracają.",
            removedList,
            restoreStatus));
        RebuildRemoved();
        Add(Card("Ponowna instalacja i dziennik", "Usunięte aplikacje zainstalujesz ponownie ze Sklepu Microsoft.",
            Buttons(Btn("Otwórz Sklep Microsoft", () => Open("ms-windows-store://home"), false),
                    Btn("Otwórz dzienniki", () =>
                    {
                        // Creating the folder first lets Explorer open it even before any removal
                        // has written a log.
                        string directory = Path.Combine(Changes.Store.DirectoryPath, "Debloat");
                        Directory.CreateDirectory(directory);
                        try { Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { directory }, UseShellExecute = true }); }
                        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { Status(ex.Message); }
                    }, false),
                    Btn("Programy i deinstalatory", () => { ProgramsToolsView.Tab = 0; shell.Navigate("programs-tools"); }, false),
                    Btn("Autostart", () => shell.Navigate("startup"), false))));
        WpfText.Translate(this);
        Rebuild();
    }

    internal int RowCount => list.Children.Count;

    internal int RemovedCount => removedList.Children.Count;

    private void RebuildRemoved()
    {
        removedList.Children.Clear();
        List<DebloatService.RemovedApp> applications;
        // A log read failure replaces the whole list with a message; it is not rethrown.
        try { applications = service.Removed(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            removedList.Children.Add(Muted(T("Nie odczytano dziennika: ") + ex.Message, 12));
            return;
        }

        if (applications.Count == 0)
        {
            removedList.Children.Add(Muted(T("Brak aplikacji usuniętych przez OptiControl."), 12));
            return;
        }

        foreach (DebloatService.RemovedApp app in applications)
        {
            // Entries whose package is no longer in the catalog have no spec, so the raw package
            // name serves as the title.
            string title = app.Spec?.Title ?? app.Entry.Package.Name;
            string meta = T("Usunięto ") + app.Run.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                + " · " + T(app.Entry.Scope == DebloatScope.CurrentUser ? "bieżące konto" : "nowe konta");
            // The lambda captures this iteration's app and title, so each Restore button acts on
            // its own entry.
            removedList.Children.Add(Row(title, meta, Btn("Przywróć", () => RestoreAsync(app, title), false), app.Entry.Package.PackageFullName));
        }
    }

    private async Task RestoreAsync(DebloatService.RemovedApp app, string title)
    {
        restoreStatus.Visibility = Visibility.Visible;
        restoreStatus.Text = T("Przywracanie: ") + title + "…";
        try
        {
            // The service returns one of three outcomes: Registered, already installed, or
            // OpenStore.
            DebloatService.RestoreOutcome outcome = await service.RestoreAsync(app);
            if (outcome == DebloatService.RestoreOutcome.OpenStore)
            {
                // Nothing of the removed package remains on disk, so the Store page is opened instead.
                Open(app.Spec?.StoreUri ?? "ms-windows-store://home");
                // The status shows the title so the user knows which Store page to act on.
                restoreStatus.Text = T("Plików aplikacji już nie ma, więc otwarto jej stronę w Sklepie Microsoft. Kliknij tam Pobierz: ") + title;
            }
            else
            {
                restoreStatus.Text = (outcome == DebloatService.RestoreOutcome.Registered ? T("Przywrócono: ") : T("Już zainstalowana: ")) + title;
            }
            // Reached only on success, so a failed restore leaves the list as it was and shows the
            // error instead.
            RebuildRemoved();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            restoreStatus.Text = T("Nie przywrócono: ") + title + " — " + ex.Message;
        }
    }

    private void Rebuild()
    {
        list.Children.Clear();
        // An empty query matches every catalog entry, because Contains("") is true.
        string query = search.Text.Trim();
        foreach (DebloatSpec spec in DebloatService.Catalog.OrderBy(spec => spec.Title))
        {
            if (spec.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || spec.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                // Several detected packages can share one catalog name, for example with different
                // full names, and each one gets its own row.
                List<DebloatCandidate> matches = [.. detected.Where(candidate => candidate.Package.Name.Equals(spec.Name, StringComparison.OrdinalIgnoreCase))];
                if (matches.Count == 0)
                {
                    // A catalog entry with no detected package is shown only while the "show
                    // absent" box is checked.
                    if (showAbsent.IsChecked == true) list.Children.Add(AppRow(spec, null));
                    continue;
                }
                foreach (DebloatCandidate candidate in matches) list.Children.Add(AppRow(spec, candidate));
            }
        }
        // The count covers all selected packages, including ones hidden by the current search.
        remove.IsEnabled = selected.Count > 0;
        remove.Content = T($"Usuń zaznaczone ({selected.Count})");
    }

    private Border AppRow(DebloatSpec spec, DebloatCandidate? candidate)
    {
        // Rows without a detected package cannot be switched on, and the checked state is rebuilt
        // from the selected set so it matches earlier choices.
        CheckBox box = new() { Style = S("Switch"), IsEnabled = candidate is not null, IsChecked = candidate is not null && selected.Contains(candidate.Package.PackageFullName) };
        AutomationProperties.SetName(box, spec.Title);
        box.Click += (_, _) =>
        {
            if (candidate is null) return;
            // Keeping the set in sync here means Rebuild and RemoveAsync see the change without
            // reading any checkbox.
            if (box.IsChecked == true) selected.Add(candidate.Package.PackageFullName); else selected.Remove(candidate.Package.PackageFullName);
            remove.IsEnabled = selected.Count > 0;
            remove.Content = T($"Usuń zaznaczone ({selected.Count})");
            scanStatus.Text = T($"Wykryto {detected.Count} pakietów z katalogu. Zaznaczono {selected.Count}.");
        };
        StackPanel status = new() { Orientation = Orientation.Horizontal };
        // A muted brush marks rows without a package, whether they are absent after a scan or
        // waiting for a scan.
        status.Children.Add(Pill(candidate is not null ? "wykryto" : scanned ? "nieobecna" : "wykonaj skan", candidate is null ? B("OptiMuted") : null));
        box.Margin = new Thickness(12, 0, 0, 0);
        status.Children.Add(box);
        return Row(spec.Title, spec.Impact, status, candidate?.Package.PackageFullName ?? spec.Name);
    }

    private async Task ScanAsync()
    {
        scanStatus.Text = T("Odczytywanie pakietów Windows…");
        try
        {
            // The scan replaces the previous results, and the selection is cleared so that no
            // stale full names carry over into the next removal.
            detected = await service.ScanAsync(scope);
            scanned = true;
            selected.Clear();
            Rebuild();
            scanStatus.Text = detected.Count == 0
                ? T("Nie wykryto opcjonalnych aplikacji z katalogu. System może być już po debloacie.")
                : T($"Wykryto {detected.Count} pakietów. Zaznacz samodzielnie aplikacje do usunięcia.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { scanStatus.Text = T("Skan nie powiódł się: ") + ex.Message; }
    }

    private async Task RemoveAsync()
    {
        // Only selected names that also appear in the current scan results are removed; names not
        // found there are ignored.
        DebloatCandidate[] selection = [.. detected.Where(candidate => selected.Contains(candidate.Package.PackageFullName))];
        if (selection.Length == 0) { scanStatus.Text = T("Najpierw wykonaj skan i zaznacz aplikacje."); return; }
        string message = "Usunięcie może skasować dane lokalne aplikacji. Aplikację przywrócisz później w sekcji „Usunięte wcześniej”, ale bez jej danych lokalnych.\n" +
            (scope == DebloatScope.NewUsers ? "Zakres: pakiety dla nowych kont Windows.\n" : "Zakres: bieżące konto Windows.\n") +
            "\n" + string.Join("\n", selection.Select(candidate => "• " + candidate.Spec.Title)) + "\n\nUsunąć te pozycje?";
        // Cancelling keeps the selection, so the user can adjust it and try again.
        if (!Confirm(message)) return;
        // The removal runs through the classic form's work wrapper, which receives the completion
        // message as its second argument.
        await Classic.WorkFromShell(async () =>
        {
            DebloatRun run = await service.RemoveAsync(selection);
            results.Visibility = Visibility.Visible;
            // Any state other than "Removed" or "Skipped" is reported as not confirmed, together
            // with the entry's detail text.
            results.Text = string.Join("\n", run.Entries.Select(entry => $"{entry.Package.Name} · {(entry.State == "Removed" ? T("Usunięto") : entry.State == "Skipped" ? T("Pominięto") : T("Nie potwierdzono"))} · {entry.Detail}"));
            scanStatus.Text = T($"Potwierdzono usunięcie {run.Entries.Count(entry => entry.State == "Removed")} z {run.Entries.Count} pakietów. Sprawdź wynik poniżej.");
            selected.Clear();
            // Clearing detected and scanned forces a fresh scan before another removal, and the
            // rows return to the scan prompt.
            detected.Clear();
            scanned = false;
            Rebuild();
            // Newly removed packages appear in the restore section straight away.
            RebuildRemoved();
        }, "Zakończono próbę usuwania. Szczegóły zapisano w Data/Debloat.");
    }

    private void Open(string uri)
    {
        // UseShellExecute lets Windows route store and other URIs to their registered handlers;
        // failures only update the status text.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { Status(ex.Message); }
    }
}
