/*
 * A WPF page that gathers Windows maintenance actions: SFC and DISM checks and repairs, restore
 * point creation, a read-only service listing, DNS cache flushing, and shortcuts to recovery
 * settings, Task Manager and other tool pages. Long-running tools go through Run, which wraps the
 * work in the classic form's WorkFromShell, shows the result in the shared output block and saves
 * each log to a timestamped file under the change store directory. Navigation buttons first set
 * shared state on another object, then call Shell.Navigate, so the target page opens on the chosen
 * section.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
namespace OptiControl.Wpf;
public sealed class WindowsToolsView : GlassPage
{
    /// <summary>
    /// Shared by the SFC, DISM, restore point and DNS actions; each run overwrites the previous
    /// result.
    /// </summary>
    private readonly TextBlock output;
    internal WindowsToolsView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Ochrona / Narzędzia Windows", "Narzędzia Windows", "Sprawdzanie i naprawa plików Windows, punkt przywracania i szybka diagnostyka.");
        output = Mono(T("Wynik narzędzia pojawi się tutaj. Naprawa może potrwać kilkanaście minut."));
        // The two flags passed to Repair choose the tool (false for SFC, true for DISM) and the
        // mode (false for check only, true for repair).
        Add(Card("Pliki Windows — SFC i DISM", "Najpierw uruchom samo sprawdzenie. Naprawę włączaj przy konkretnym problemie. Wymaga administratora.", Buttons(Repair("SFC /verifyonly (sprawdź)", false, false), Repair("SFC /scannow (napraw)", false, true), Repair("DISM /ScanHealth (sprawdź)", true, false), Repair("DISM /RestoreHealth (napraw)", true, true)), new ScrollViewer { MaxHeight = 280, Content = output, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        Add(HeroCard("\uE81C", "Punkt przywracania Windows", "Zalecany przed większymi zmianami. Wymaga administratora i włączonej ochrony systemu.", Btn("Odzyskiwanie Windows", () => Open("ms-settings:recovery")), Btn("Utwórz punkt przywracania", () => Run("RestorePoint", Maintenance.RestorePoint), true)));
        TextBlock services = Mono("");
        // This read bypasses WorkFromShell, so its own catch shows any failure except
        // OutOfMemoryException inline in the services block.
        Add(Card("Usługi systemowe", "Odczyt usług, które programy do optymalizacji najczęściej wyłączają. Nie wyłączamy usług zbiorczo — pojedyncze usługi zmienisz w System → Usługi i sieć.", Buttons(Btn("Odczytaj usługi", async () => { services.Text = T("Odczytywanie…"); try { services.Text = await Maintenance.Services(); } catch (Exception ex) when (ex is not OutOfMemoryException) { services.Text = T("Nie odczytano: ") + ex.Message; } }), Btn("Usługi i sieć", () => { Classic.SystemSection = "services"; Shell.Navigate("tweaks"); })), services));
        Add(HeroCard("\uE774", "DNS — naprawa cache", "Czyści pamięć DNS Windows. Pomaga, gdy strona albo serwer gry nie chce się połączyć.", Btn("Wyczyść cache DNS", async () => await Classic.WorkFromShell(async () => output.Text = await Maintenance.FlushDns(), "Wyczyszczono cache DNS.")))); Add(HeroCard("\uE9D9", "Menedżer zadań", "Standardowy Menedżer zadań Windows: obciążenie, autostart i procesy.", Btn("Otwórz", () => Open(Path.Combine(Environment.SystemDirectory, "Taskmgr.exe")))));
        Section("Więcej narzędzi");
        // The key is mapped to a tab index (apps to 0, leftovers to 1, any other key to 2), which
        // is stored before navigating so the target page can read it.
        foreach (var (key, glyph, title, description) in new[] { ("apps", "\uE71D", "Programy i deinstalatory", "Zainstalowane programy z ich własnymi deinstalatorami."), ("leftovers", "\uE74D", "Pozostałości po programach", "Foldery w AppData po odinstalowanych programach — z podglądem i kwarantanną."), ("diagnostics", "\uE9D9", "Awarie i zawieszenia", "Zdarzenia Windows o awariach gier i niebieskich ekranach (tylko odczyt).") })
            Add(HeroCard(glyph, title, description, Btn("Otwórz", () => { ProgramsToolsView.Tab = key == "apps" ? 0 : key == "leftovers" ? 1 : 2; Shell.Navigate("programs-tools"); })));
        // Called after every card is added, so it covers all the controls built above.
        WpfText.Translate(this);
    }
    /// <summary>
    /// Only repair mode asks for confirmation; declining returns before Run starts. The tool name
    /// passed to Run also ends up in the log file name.
    /// </summary>
    private Button Repair(string label, bool dism, bool repair) => Btn(label, async () => { if (repair && !Confirm("Naprawa zmienia pliki Windows i nie ma cofnięcia w Historii. Zalecany jest punkt przywracania. Kontynuować?")) return; await Run(dism ? "DISM" : "SFC", () => Maintenance.Repair(dism, repair)); }, repair);
    private async Task Run(string name, Func<Task<string>> action)
        => await Classic.WorkFromShell(async () =>
        {
            output.Text = T("Narzędzie pracuje. Naprawa może potrwać kilkanaście minut; możesz dalej korzystać z aplikacji.");
            string log = "";
            try { log = await action(); }
            catch (Exception ex) { log = "BŁĄD: " + ex.Message; throw; }
            finally
            {
                output.Text = log;
                // Write errors from IO or permissions are ignored, so a failed save never hides
                // the tool's result or its exception.
                try
                {
                    string diagnostics = Path.Combine(Changes.Store.DirectoryPath, "Maintenance");
                    Directory.CreateDirectory(diagnostics);
                    // The UTC timestamp with milliseconds keeps file names in time order and
                    // separate between runs, for example "...-DISM.txt".
                    File.WriteAllText(Path.Combine(diagnostics, DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff") + "-" + name + ".txt"), log);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }, "Narzędzie zakończone. Sprawdź wynik i zapisany log.");
    /// <summary>
    /// Shell execution lets both ms-settings URIs and executable paths open; launch errors become a
    /// status message instead of an exception.
    /// </summary>
    private void Open(string target) { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { Status(ex.Message); } }
}
