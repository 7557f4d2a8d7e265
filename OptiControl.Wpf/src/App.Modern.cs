/*
 * Shows Windows startup entries as rows with on/off switches, and lets the user disable or
 * re-enable each entry that can be changed. ReadAsync builds the entry list from the native
 * backend and from pending change records, then calls Present to draw rows that match the search
 * box. A switch click goes to ToggleAsync, which applies or restores a change through the change
 * manager on a background task and then calls ReadAsync again. The constructor starts the first
 * read and exposes it as Loading.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace OptiControl.Wpf;

public sealed class StartupView : GlassPage
{
    readonly TextBlock status;
    readonly StackPanel list = new();
    readonly TextBox search = new() { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// ReadAsync replaces this list as a whole, and only after a read succeeds, so Present never
    /// sees a half-built list.
    /// </summary>
    List<Entry> entries = [];
    internal StartupView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Optymalizacja / Aplikacje / Autostart", "Autostart", "Programy uruchamiane razem z Windows. Wyłączenie każdego wpisu można cofnąć w Historii.");
        status = Strong("Odczytywanie wpisów autostartu…");
        AutomationProperties.SetName(search, T("Szukaj programu")); search.TextChanged += (_,_) => Present();
        Add(Card("Autostart użytkownika i systemu", "Przełącznik pokazuje, czy wpis jest aktywny. RunOnce może kończyć instalacje, a zadania mogą odpowiadać za aktualizacje programu — wyłączaj świadomie.",
            Buttons(Btn("Odśwież", ReadAsync), Btn("Autostart w ustawieniach Windows", () => Open("ms-settings:startupapps"))),
            status, Muted("Szukaj", 12), search, list));
        Add(Buttons(Btn("← Wróć do Aplikacji", () => Shell.Navigate("debloat"))));
        WpfText.Translate(this);
        Loading = ReadAsync();
    }
    internal Task Loading { get; }
    internal int Count => entries.Count;
    internal string StatusText => status.Text;
    async Task ReadAsync()
    {
        status.Text = T("Odczytywanie wpisów autostartu…");
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            // The backend call runs on the thread pool, and the one-minute token cancels both the
            // task start and the listing.
            var native = await Task.Run(() => NativeStartupBackend.ListAsync(cancel.Token), cancel.Token);
            var loaded = new List<Entry>();
            // Entries disabled here earlier may no longer appear in the native list. Each pending
            // startup-item record whose decoded identity matches no listed entry by == is added
            // back, so the user can still re-enable it.
            foreach (var r in Changes.Store.Records.Where(r=>r.Pending && r.Kind == "startup-item").ToArray())
            {
                var id = Json.Decode<StartupIdentity>(r.Target);
                if(!native.Any(e=>e.Identity == id))
                    native.Add(new StartupEntry(id, "Wyłączono — kopia jest w Historii.", "Wyłączony przez OptiControl", true));
            }
            foreach (var entry in native)
                loaded.Add(new(entry.Identity.Name ?? "", entry.Source ?? "", entry.Command ?? "", entry.CanChange, entry.Identity, false));
            // Older Run-key records get no identity and are flagged Legacy, so TargetFor addresses
            // them by name.
            foreach (var legacy in Changes.Store.Records.Where(r=>r.Pending && r.Kind == "startup-run").ToArray())
                loaded.Add(new(legacy.Target, "HKCU Run (starszy wpis)", "Kopia starszego wpisu HKCU Run jest w Historii.", true, null, true));
            entries = loaded;
            status.Text = T("Wpisy autostartu: ") + entries.Count;
            Present();
        }
        catch(Exception ex) when (ex is not OutOfMemoryException) { status.Text = T("Nie odczytano autostartu: ") + ex.Message; }
    }
    void Present()
    {
        list.Children.Clear();
        var q = search.Text.Trim();
        // An empty query shows every entry. Otherwise the query is matched case-insensitively as a
        // substring of the name, source or command, and at most 300 rows are drawn.
        foreach(var e in entries.Where(e=>q.Length == 0 || new[]{e.Name,e.Source,e.Command}.Any(s=>s.Contains(q, StringComparison.OrdinalIgnoreCase))).Take(300))
        {
            // The switch state comes from ordinal, case-sensitive text checks on Source, so a
            // change to those source strings changes how entries are shown.
            var disabled = e.Legacy || e.Source.Contains("Wyłączony", StringComparison.Ordinal) || e.Source.Contains("wyłączone", StringComparison.Ordinal);
            UIElement on;
            if(e.CanChange)
            {
                var toggle = Switch(!disabled, e.Name);
                // At click time IsChecked already holds the new state, so it is passed as the
                // wanted state.
                toggle.Click += async (_,_) => await ToggleAsync(e, toggle.IsChecked == true);
                on = toggle;
            }
            else on = Pill("tylko odczyt", B("OptiMuted"));
            list.Children.Add(Row(e.Name, T(e.Source), on, e.Command));
        }
        if(list.Children.Count == 0) list.Children.Add(Muted(entries.Count == 0 ? "Brak wpisów." : "Brak wyników dla wyszukiwania."));
    }
    IChangeTarget TargetFor(Entry e) => e.Identity is not null ? new StartupItemTarget(e.Identity.Encode()) : new StartupRegistrationTarget(e.Name);
    async Task ToggleAsync(Entry e, bool enable)
    {
        var target = TargetFor(e);
        // Declining calls Present, which redraws the rows and puts the clicked switch back to its
        // earlier state.
        if(!enable && !Confirm(T("Wyłączyć: ") + e.Name + "?\n" + T("Źródło: ") + T(e.Source) + "\n\n" + T("Program nie uruchomi się przez ten wpis. Cofanie jest dostępne w Historii.")))
        { Present(); return; }
        await Classic.WorkFromShell(() => Task.Run(() => {
            // Enabling restores the most recent pending record for the same target kind and key.
            // If there is none it throws, and the message suggests other ways to re-enable the
            // program.
            if(!enable) Changes.Apply(target, e.Identity is null ? Json.Encode(new RegistryState { Exists = false }) : StartupItemTarget.Disabled(target.Read(), e.Identity.Type));
            else Changes.Restore(Changes.Store.Records.LastOrDefault(r=>r.Pending && r.Kind == target.Kind && r.Target == target.Target) ?? throw new InvalidOperationException("Brak poprzedniego wpisu do odtworzenia. Użyj ustawień programu lub Menedżera zadań."));
        }), "Zmieniono i zweryfikowano wybrany wpis autostartu.");
        // The list is read again afterwards, so the switches show the state Windows now reports.
        await ReadAsync();
    }
    void Open(string uri) { try{Process.Start(new ProcessStartInfo(uri){UseShellExecute=true});}catch(Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException){Status(ex.Message);}}
    sealed record Entry(string Name, string Source, string Command, bool CanChange, StartupIdentity? Identity, bool Legacy);
}
