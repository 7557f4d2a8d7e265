
namespace OptiControl.Wpf;

public partial class ShellWindow
{
    /// <summary>
    /// Shows the first-run welcome while the onboarding answers are pending (a new install, or a
    /// newer question), saves the answers and switches the menu to the chosen view. Closing the
    /// welcome without "Zaczynamy" saves nothing, so it asks again at the next start. Silent checks
    /// without an override never open it.
    /// </summary>
    internal void ShowWelcomeIfNeeded()
    {
        var directory = changes.Store.DirectoryPath;
        var settings = OnboardingSettings.Load(directory);
        if (!settings.Pending) return;
        // The PC line uses the same source as the cockpit, so the welcome and the check describe
        // the same machine.
        var source = CockpitSource?.Invoke() ?? new GamingCheck.WindowsSource();
        var pc = OnboardingSettings.DescribePc(source.OnBattery(), source.Topology(), Platform.IsAdmin);
        WelcomeChoice choice;
        if (WelcomeOverride is not null) choice = WelcomeOverride(pc);
        else if (classic.SilentChecks) return;
        else
        {
            var (dialog, take) = Dialogs.BuildWelcome(this, pc, Platform.IsAdmin, new WelcomeChoice(true, CautionLevel.Safe, false));
            if (dialog.ShowDialog() != true) return;
            choice = take();
        }
        settings.Version = OnboardingSettings.CurrentVersion;
        settings.Caution = choice.Caution;
        settings.SetErrorReports(choice.ErrorReports);
        try { settings.Save(directory); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus(UiText.Translate("Nie zapisano wyboru: ") + ex.Message);
        }
        SetSimpleMenu(choice.Simple);
    }
}
