/*
 * Holds the state of one setting change so it can be written off the UI thread and later undone.
 * ApplyAsync runs SetDesired on a pool thread, keeps the returned record in applied, then
 * refreshes. Undo hands that record back to the owner's change service, so ApplyAsync must have
 * finished first.
 */
namespace OptiControl;

public sealed partial class MainForm
{
    private sealed class ChangeScope
    {
        public MainForm owner = null!;

        public IChangeTarget target = null!;

        public string desired = null!;

        public ChangeRecord? applied;

        public Action refresh = null!;

        public Func<string> readDesired = null!;

        public Func<ChangeRecord> setDesired = null!;

        public Action restore = null!;

        public Func<Task> restoreWork = null!;

        internal async Task ApplyAsync()
        {
            // Each delegate field is filled on first use with the matching method, and later calls
            // reuse it.
            var result = await Task.Run(setDesired ??= SetDesired);
            applied = result;
            refresh?.Invoke();
        }

        internal ChangeRecord SetDesired() => owner.changes.SetDesired(target, readDesired ??= ReadDesired);

        internal string ReadDesired() => desired;

        internal async void Undo() => await owner.Work(restoreWork ??= RestoreAsync, "Przywrócono poprzedni stan.", false);

        internal async Task RestoreAsync()
        {
            await Task.Run(restore ??= Restore);
            owner.ShowPage(owner.page!);
        }

        internal void Restore() =>
            owner.changes.Restore(applied!);
    }
}
