using System.Security.Cryptography;
using System.Text;

namespace OptiControl;

public static partial class WizardProfileService
{
    /// <summary>A path as an absolute journal token.</summary>
    public static string Token(string path) => Path.GetFullPath(path);

    /// <summary>A module's saved settings as a token (SHA-256 of their JSON), so a restore can name the module it was shown.</summary>
    public static string Token(WizardModuleSettings module) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Encode(module))));

    /// <summary>First step of an apply: the reviewed plan and the options it prepares; nothing is written.</summary>
    public static WizardApplyResult AssembleApply(ChangeManager manager, WizardSettings settings, string module, WizardExecutionContext context) =>
        WizardMutationGuard.Run(() =>
        {
            var plan = Preview(manager, settings, module, context);
            var options = settings.Module(module).Selected.Order(StringComparer.Ordinal).ToArray();
            return new WizardApplyResult(Owner(module), module, plan, options, [], null);
        }, WizardMutationGuard.DefaultTimeout);

    /// <summary>
    /// Second step: journals the plan as Prepared, commits it, and keeps a copy of the records in
    /// the journal folder named by journalToken (when it is not the manager's own).
    /// </summary>
    public static WizardApplyResult CompleteApply(ChangeManager manager, WizardApplyResult result, WizardExecutionContext context, string journalToken) =>
        WizardMutationGuard.Run(() =>
        {
            var records = result.Plan.Count == 0 ? [] : manager.Prepare(result.Plan, result.Owner);
            manager.CommitPrepared(records);
            var journal = Token(journalToken);
            if (!string.Equals(journal, manager.Store.DirectoryPath, StringComparison.OrdinalIgnoreCase) && records.Count > 0)
            {
                var copy = new ChangeStore(journal);
                copy.Records.RemoveAll(r => records.Any(x => x.Id == r.Id));
                copy.Records.AddRange(records.Select(r => Json.Decode<ChangeRecord>(Json.Encode(r))));
                copy.Save();
            }
            return result with { Records = records, Journal = journal };
        }, WizardMutationGuard.DefaultTimeout);

    /// <summary>Assembles and completes an apply of the module in this manager's journal.</summary>
    public static ChangeState Apply(ChangeManager manager, WizardSettings settings, string module, WizardExecutionContext context)
    {
        var result = CompleteApply(manager, AssembleApply(manager, settings, module, context), context, manager.Store.DirectoryPath);
        return new ModuleState(result.Records.ToList(), result.Owner);
    }

    /// <summary>
    /// Resumes the module's own prepared records (e.g. after a restart between the two steps).
    /// Prepared records of another owner block it, so one choice never continues another's work.
    /// </summary>
    public static ChangeState ApplyPrepared(ChangeManager manager, WizardModuleSettings config, string module, WizardExecutionContext context) =>
        WizardMutationGuard.Run(() =>
        {
            var owner = Owner(module);
            WizardPrerequisites.Require(module, config, requireSelection: false);
            var prepared = manager.SnapshotRecords().Where(r => r.Status == ModuleStates.Prepared).ToArray();
            var foreign = prepared.FirstOrDefault(r => r.OperationOwner != owner);
            if (foreign is not null) throw new InvalidOperationException("Przygotowane zmiany należą do innego wyboru: " + ChangeOwners.Describe(foreign) + ". Dokończ je lub cofnij w Historii.");
            var own = prepared.Where(r => r.OperationOwner == owner).ToList();
            if (own.Count == 0) throw new InvalidOperationException("Brak przygotowanych zmian tego profilu do wznowienia.");
            foreach (var record in own) record.LiveTarget ??= context.Target(record.Kind, record.Target);
            manager.CommitPrepared(own);
            return (ChangeState)new ModuleState(own, owner);
        }, WizardMutationGuard.DefaultTimeout);

    /// <summary>Restores the module named by the token (see Token) and clears its saved Enabled flag.</summary>
    public static void RestoreOwnedState(ChangeManager manager, WizardSettings settings, WizardExecutionContext context, string moduleToken) =>
        WizardMutationGuard.Run(() =>
        {
            var (name, module) = settings.Modules.FirstOrDefault(m => m.Value is not null && Token(m.Value) == moduleToken);
            if (module is null) throw new InvalidOperationException("Nie znaleziono profilu do przywrócenia; ustawienia zmieniły się od podglądu.");
            if (manager.SnapshotRecords().Any(r => r.Pending && r.OperationOwner == Owner(name))) manager.RestoreOwned(Owner(name));
            module.Enabled = false;
            return 0;
        }, WizardMutationGuard.DefaultTimeout);
}
