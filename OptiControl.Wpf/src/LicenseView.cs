/*
 * Shows the license page: current license state, a key entry box with activate, paste and remove
 * actions, this machine's identifier and the list of pages a license unlocks. When opened for a
 * locked page, it adds a card naming that page. Activation and removal report through the shell
 * status line and call Shell.LicenseChanged only on success, and Refresh formats License.Current
 * into the state text.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace OptiControl.Wpf;

public sealed class LicenseView : GlassPage
{
    /// <summary>
    /// Blocks a second activation while one is still awaiting the server.
    /// </summary>
    bool activating;

    internal TextBox KeyBox { get; }
    internal TextBlock State { get; }

    internal LicenseView(ShellWindow shell, MainForm classic, ChangeManager changes, string? lockedPage = null) : base(shell, classic, changes)
    {
        Header("Ustawienia aplikacji", "Licencja", "Licencja odblokowuje zaawansowane opcje. Podstawowe funkcje, Historia zmian i „Przywróć wszystko” działają zawsze, bez licencji.");
        State = Strong("");
        if (lockedPage != null)
            Add(HeroCard("\uE72E", "Ta funkcja wymaga licencji","„" + T(PageTitle(lockedPage))
                + "” " + T("należy do zaawansowanych opcji. Wpisz klucz licencyjny poniżej, aby ją odblokować.")));
        Add(Card("Stan licencji", "", State));
        KeyBox = new TextBox { MinWidth = 420, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, FontFamily = new FontFamily("Cascadia Mono, Consolas") };
        AutomationProperties.SetName(KeyBox, T("Klucz licencyjny"));
        var activate = Btn("Aktywuj", Activate, true);
        // Trims clipboard text so stray whitespace or line breaks around a pasted key are dropped.
        var paste = Btn("Wklej", () => { if (Clipboard.ContainsText()) KeyBox.Text = Clipboard.GetText().Trim(); });
        var remove = Btn("Usuń licencję z tego komputera", Remove);
        Add(Card("Klucz licencyjny", "Wpisz klucz OC2-. Aktywacja wymaga internetu. Licencja działa na jednym komputerze; po potwierdzeniu przez serwer możesz korzystać offline do 24 godzin. Klucz jest zapisany z ochroną konta Windows.", KeyBox, Buttons(activate, paste, remove)));
        // Read once while building the page, so the copy button copies the same value that is
        // shown.
        string machine = License.MachineId();
        var copyMachine = Btn("Kopiuj identyfikator", () => { Clipboard.SetText(machine); Shell.SetStatus("Skopiowano identyfikator komputera."); });
        Add(Row("Identyfikator tego komputera", "Licencja zostaje przypisana do tego komputera przy pierwszej aktywacji.", copyMachine, machine));
        var list = new StackPanel();
        foreach (string key in License.LockedPages) list.Children.Add(Muted("• " + PageTitle(key)));
        list.Children.Add(Muted("• Włączanie profili Premium i Peryferia"));
        Add(Card("Co odblokowuje licencja", "", list));
        Refresh();
    }

    /// <summary>
    /// Looks up the navigation label for a page key. Two keys outside the layout have fixed labels,
    /// and any other key is returned unchanged.
    /// </summary>
    internal static string PageTitle(string key)
    {
        foreach (var group in MainForm.NavigationLayout)
            foreach (var item in group.Items)
                if (item.Page == key) return item.Label;
        return key switch { "hardware-tools" => "Narzędzia sprzętu", "windows-tools" => "Narzędzia Windows", _ => key };
    }

    void Refresh()
    {
        LicenseInfo? lic = License.Current;
        // Without a license, the online error is shown if one is set, otherwise a default prompt.
        if (lic == null) { State.Text = T(License.OnlineError ?? "Brak ważnej aktywacji — połącz się z internetem lub wpisz klucz."); return; }
        string who = lic.Name.Length > 0 ? lic.Name : T("bez nazwy");
        // Expires null is shown as a perpetual license, and a non-null Machine adds a note that
        // the license is tied to this computer.
        State.Text = T("Aktywna licencja ") + lic.Edition + " · " + who + " · " + T("wydana ") + lic.Issued.ToString("yyyy-MM-dd") + " · " + (lic.Expires is { } e ? T("ważna do ") + e.ToString("yyyy-MM-dd") : T("bezterminowa")) + (lic.Machine != null ? " · " + T("tylko ten komputer") : "");
    }

    /// <summary>
    /// ActivateAsync returns an error message, or null on success; write errors while storing the
    /// key are turned into such a message.
    /// </summary>
    async void Activate()
    {
        if (activating) return;
        activating = true;
        string? error;
        try { State.Text = T("Sprawdzanie licencji na serwerze…"); error = await License.ActivateAsync(KeyBox.Text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = T("Nie zapisano klucza: ") + ex.Message; }
        finally { activating = false; }
        if (error != null) { Shell.SetStatus(error); State.Text = T(error); return; }
        KeyBox.Text = "";
        Shell.SetStatus("Licencja aktywna — zaawansowane opcje są odblokowane.");
        Shell.LicenseChanged();
    }

    /// <summary>
    /// Asks for confirmation before deactivating. On a write error it reports the message and
    /// returns without signalling a license change.
    /// </summary>
    void Remove()
    {
        if (!License.Unlocked) { Shell.SetStatus("Na tym komputerze nie ma licencji."); return; }
        if (!Confirm("Usunąć licencję z tego komputera? Zaawansowane opcje zostaną zablokowane. Zmiany już wprowadzone pozostaną i możesz je cofnąć w Historii.")) return;
        try { License.Deactivate(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Shell.SetStatus(ex.Message); return; }
        Shell.SetStatus("Usunięto licencję z tego komputera.");
        Shell.LicenseChanged();
    }
}
