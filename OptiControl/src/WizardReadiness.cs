/*
 * Derives a wizard module's setup state from its settings, its prerequisite issues and the
 * recorded changes. It exposes switch, edit, preview and autostart permissions, plus the badge and
 * caption for that state. Owns decides which change records belong to a module and is used by
 * Assess, HeldElsewhere and RequireRecovered, so changing it affects all three.
 */
using System.Runtime.CompilerServices;

namespace OptiControl;

public sealed record WizardReadiness
{
    public WizardReadiness(WizardSetupState State, int SelectedCount, int PendingCount, int SessionChangeCount, int RecoveryCount, IReadOnlyList<WizardSetupIssue> Issues)
    {
        this.State = State; this.SelectedCount = SelectedCount; this.PendingCount = PendingCount;
        this.SessionChangeCount = SessionChangeCount; this.RecoveryCount = RecoveryCount; this.Issues = Issues;
    }

    public WizardSetupState State { get; init; }
    public int SelectedCount { get; init; }
    public int PendingCount { get; init; }
    public int SessionChangeCount { get; init; }
    public int RecoveryCount { get; init; }
    public IReadOnlyList<WizardSetupIssue> Issues { get; init; }
    /// <summary>
    /// The switch shows as on while the module is enabled or still holds its own pending or
    /// unrecovered changes, and editing is allowed only when it is off.
    /// </summary>
    public bool SwitchOn => State is WizardSetupState.Enabled or WizardSetupState.RecordedChanges or WizardSetupState.Recovery;
    public bool CanStart => State == WizardSetupState.ReadyForPreview;
    public bool CanEdit => !SwitchOn;
    /// <summary>
    /// Preview, and with it autostart, needs no prerequisite issues and no leftover or unrecovered
    /// changes. Being in the Enabled state does not block it.
    /// </summary>
    public bool CanPreview => Issues.Count == 0 && State is not (WizardSetupState.RecordedChanges or WizardSetupState.Recovery);
    public bool CanEnableAutostart => CanPreview;

    public string Badge => State switch
    {
        WizardSetupState.Recovery => "ODZYSKAJ", WizardSetupState.Enabled => "WŁĄCZONY",
        WizardSetupState.RecordedChanges => "HISTORIA", WizardSetupState.NeedsSelection => "WYBIERZ",
        WizardSetupState.NeedsSetup => "UZUPEŁNIJ", _ => "PODGLĄD"
    };

    public string Caption => State switch
    {
        WizardSetupState.Recovery => "Zmiany wymagają odzyskania. Wyłącz moduł, aby ponowić cofanie, lub otwórz Historię.",
        WizardSetupState.Enabled => "Profil jest włączony. Zmianę zakresu poprzedź jego wyłączeniem.",
        WizardSetupState.RecordedChanges => "Pozostały własne zmiany w Historii. Cofnij je przed ponownym uruchomieniem profilu.",
        WizardSetupState.NeedsSelection => "Krok 1 · Wybierz zakres profilu.",
        WizardSetupState.NeedsSetup => "Krok 2 · Uzupełnij wymagane ustawienia.",
        _ => "Krok 3 · Konfiguracja jest gotowa do podglądu. Nie oznacza to zastosowania zmian."
    };

    /// <summary>
    /// A record belongs to a module when its owner equals the module's owner string. For the pro
    /// module, owners starting with wizard:pro:session also count.
    /// </summary>
    public static bool Owns(string module, ChangeRecord record)
    {
        return record.OperationOwner == WizardProfileService.Owner(module) ||
               module == "pro" && (record.OperationOwner ?? "").StartsWith("wizard:pro:session", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the latest pending record of another owner that touches one of the option's targets.
    /// Returns null if the option is unknown or has no targets.
    /// </summary>
    public static ChangeRecord? HeldElsewhere(string module, string optionId, IReadOnlyList<ChangeRecord> records)
    {
        if (!TweakCatalog.Options.TryGetValue(optionId, out var info) || info.Targets.Length == 0) return null;
        return records.LastOrDefault(r => r.Pending && !Owns(module, r) && info.Covers(r.Kind, r.Target));
    }

    public static void RequireRecovered(string module, IReadOnlyList<ChangeRecord> records)
    {
        if (!WizardCatalog.ModuleKnown(module)) throw new ArgumentException("Nieznany moduł profilu.");
        // Unlike Assess, this check counts matching records whether or not they are pending.
        if (records.Any(r => r.Status is "Prepared" or "NeedsRecovery" && Owns(module, r)))
            throw new InvalidOperationException("Najpierw odzyskaj własne zmiany tego modułu w Historii albo ponów jego wyłączenie. Nie uruchomiono kolejnej sesji ani autostartu.");
    }

    public static WizardReadiness Assess(WizardSettings settings, string module, IReadOnlyList<ChangeRecord> records, bool proRuntimeEnabled = false)
    {
        settings.Validate();
        if (!WizardCatalog.ModuleKnown(module)) throw new ArgumentException("Nieznany moduł profilu.");
        var configured = settings.Modules.TryGetValue(module, out var value) ? value : new WizardModuleSettings();
        var issues = WizardPrerequisites.Inspect(module, configured, true);
        var owned = records.Where(r => r.Pending && Owns(module, r)).ToArray();
        var rec = owned.Count(r => r.Status is "Prepared" or "NeedsRecovery");
        var enabled = module == "pro" ? proRuntimeEnabled : configured.Enabled;
        // States are chosen by priority: recovery, enabled, leftover owned changes, empty
        // selection, setup issues, then ready. For example, two owned pending records, one of them
        // NeedsRecovery, give Recovery with RecoveryCount 1 and PendingCount 2, even when the
        // module is enabled.
        var state = rec > 0 ? WizardSetupState.Recovery : enabled ? WizardSetupState.Enabled : owned.Length > 0 ? WizardSetupState.RecordedChanges
            : configured.Selected.Count == 0 ? WizardSetupState.NeedsSelection : issues.Count > 0 ? WizardSetupState.NeedsSetup : WizardSetupState.ReadyForPreview;
        // SessionChangeCount counts owned records whose owner is not exactly the module owner,
        // which only the pro session prefix can produce.
        return new WizardReadiness(state, configured.Selected.Count, owned.Length,
            owned.Count(r => r.OperationOwner != WizardProfileService.Owner(module)), rec, issues);
    }
}
