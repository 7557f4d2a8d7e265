/*
 * Checks one module's wizard configuration for gaps that would block planning and returns them as
 * issues, each pointing to an action, option or settings section. `Inspect` only reports what it
 * finds. `Require` calls `Inspect` and turns any issues into a single exception. The planner calls
 * `Require` before it reads any system state.
 */
namespace OptiControl;

public sealed record WizardSetupIssue(string Id, string Message, WizardSetupAction Action, string? OptionId = null, string? Section = null);

public static class WizardPrerequisites
{
    public static IReadOnlyList<WizardSetupIssue> Inspect(string module, WizardModuleSettings config, bool requireSelection = true)
    {
        var settings = new WizardSettings();
        settings.Modules[module] = config;
        // Wraps the lone module config in a fresh `WizardSettings` so the shared validation runs
        // on just this module, without needing the caller's full settings.
        settings.Validate();
        var selected = config.Selected;
        var issues = new List<WizardSetupIssue>();
        if (requireSelection && selected.Count == 0)
            issues.Add(new WizardSetupIssue("selection", "Wybierz przynajmniej jedną opcję. Zaznaczenie zapisuje tylko wybór do profilu.",
                WizardSetupAction.ChooseOptions));
        if (module == "pro")
        {
            // Session options only take effect when a session detector is selected. For example, a
            // session option chosen without `auto-games`, `fivem-session` or `fullscreen-games`
            // raises this issue. The three detectors are left out of the first test so a detector
            // alone does not trigger it.
            if (selected.Any(id => WizardCatalog.Get(id).Session && id is not ("auto-games" or "fivem-session" or "fullscreen-games"))
                && !selected.Overlaps(["auto-games", "fivem-session", "fullscreen-games"]))
                issues.Add(new WizardSetupIssue("session-detector",
                    "Opcje sesyjne wymagają Auto-sesji gier lub dedykowanej sesji FiveM.", WizardSetupAction.SelectOption, "auto-games"));
            if (selected.Contains("cpu-affinity") && config.CpuMask == 0)
                issues.Add(new WizardSetupIssue("cpu", "Wybierz rdzenie CPU dla procesu gry.", WizardSetupAction.Settings, Section: "cpu"));
            if (selected.Contains("background-priority") && config.BackgroundProcesses.Count == 0)
                issues.Add(new WizardSetupIssue("background", "Wskaż nazwy programów, których priorytet można obniżyć na czas gry.", WizardSetupAction.Settings, Section: "background"));
            // Both a core mask and at least one process name are needed; either one missing raises
            // the same issue.
            if (selected.Contains("background-cores") && (config.BackgroundMask == 0 || config.BackgroundProcesses.Count == 0))
                issues.Add(new WizardSetupIssue("background-cores", "Wybierz rdzenie dla programów w tle i wskaż te programy.", WizardSetupAction.Settings, Section: "background"));
            if (selected.Contains("timer-exclusions") && !selected.Contains("timer"))
                issues.Add(new WizardSetupIssue("timer", "Lista wyjątków wymaga zaznaczenia opcji timera.", WizardSetupAction.SelectOption, "timer"));
        }
        var needsPlan = selected.Overlaps(["power", "usb-suspend", "mouse-usb", "core-parking", "min-cpu-state"]);
        // The power option itself needs an explicit plan. The four dependent options accept a null
        // plan, because `Preview` then falls back to the active scheme, but they reject an empty
        // Guid.
        if ((selected.Contains("power") && config.PowerPlan == null) || (needsPlan && config.PowerPlan == Guid.Empty))
            issues.Add(new WizardSetupIssue("power", "Wybierz konkretny istniejący plan zasilania w ustawieniach profilu.", WizardSetupAction.Settings, Section: "power"));
        if (selected.Contains("gpu-performance") && config.GpuKeys.Count == 0)
            issues.Add(new WizardSetupIssue("gpu", "Odczytaj sterownik GPU i wybierz konkretne obsługiwane opcje.", WizardSetupAction.Settings, Section: "gpu"));
        return issues.ToArray();
    }

    public static void Require(string module, WizardModuleSettings config, bool requireSelection = true)
    {
        var issues = Inspect(module, config, requireSelection);
        // All messages go into one exception, one bullet per line, so the user sees every gap at
        // once.
        if (issues.Count > 0)
            throw new InvalidOperationException("Uzupełnij konfigurację profilu:\r\n" + string.Join("\r\n", issues.Select(i => "• " + i.Message)));
    }
}
