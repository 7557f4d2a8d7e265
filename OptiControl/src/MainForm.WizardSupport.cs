namespace OptiControl;

/// <summary>
/// Parts of the profile pages that the page code calls: the fix buttons of the guidance card, the
/// read-only state preview of a profile and the rollback of a failed Premium session pass.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// A secondary button of the guidance card. It only leads to a choice or a view; like every
    /// form button it ignores clicks while an operation runs.
    /// </summary>
    private Button WizardGuideButton(string text, Action click) => Button(text, click, primary: false);

    /// <summary>
    /// The read-only preview of a profile: the chosen options, then every system setting the
    /// profile would change with its current value read now and the value it would get. Nothing is
    /// written; a read error or a conflict in History is thrown to the caller.
    /// </summary>
    private IEnumerable<string> ReadInventory(string module, WizardModuleSettings config, WizardExecutionContext? context)
    {
        var settings = new WizardSettings();
        settings.Modules[module] = config;
        var plan = WizardProfileService.Preview(changes, settings, module, context);
        var lines = new List<string> { "Podgląd nie zmienia ustawień, ponieważ wszystkie operacje tylko odczytują wartość.", "", "Wybrane opcje: " + config.Selected.Count };
        foreach (var option in config.Selected.Order(StringComparer.Ordinal).Select(WizardCatalog.Get))
            lines.Add("• " + option.Title + (option.Session ? " — działa dopiero w sesji rozpoznanej gry" : ""));
        lines.Add("");
        lines.Add("Ustawienia do zmiany: " + plan.Count);
        lines.AddRange(DescribeProfilePlan(plan).Split(["\r\n"], StringSplitOptions.None));
        return lines;
    }

    /// <summary>
    /// After a failed session pass of the Premium profile: stops its game sessions, undoes the
    /// profile's own changes and stores the profile as off. Each step is tried even when an earlier
    /// one failed; the thrown message keeps the cause and names every step that needs History.
    /// </summary>
    private async Task RollBackProSessionAsync(WizardGameSessions runtime, Exception cause)
    {
        var cleanup = new List<string>();
        try { await Task.Run(runtime.Stop); }
        catch (Exception error) { cleanup.Add("Sesja: " + error.Message); }
        try { await Task.Run(() => WizardProfileService.Restore(changes, "pro")); }
        catch (Exception error) { cleanup.Add("Profil: " + error.Message); }
        try
        {
            var settings = WizardStore.Load();
            settings.Module("pro").Enabled = false;
            WizardStore.Save(settings);
        }
        catch (Exception error) { cleanup.Add("Zapis profilu: " + error.Message); }
        throw new InvalidOperationException(cause.Message + (cleanup.Count > 0
            ? " Sprawdź odzyskiwanie w Historii: " + string.Join("; ", cleanup)
            : " Cofnięto własne zmiany profilu Premium."), cause);
    }
}
