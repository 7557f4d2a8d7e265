/*
 * Handles the startup-process page: it filters the display rows into the grid by name and runs
 * priority, affinity, close and game-session actions on the grid's current row through the owning
 * form. The public fields hold the controls, rows and form these methods read on each call. Each
 * row action returns quietly when no row is current. Affinity, close and session also need the
 * row's RawProcess.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OptiControl;

#pragma warning disable SYSLIB1054

public sealed partial class MainForm
{
    private sealed partial class jq
    {
        public TextBox search;

        public DataGridView grid;

        public List<StartupProcessDisplayRow> displayRows;

        public MainForm form;

        /// <summary>
        /// Indexed by priorities.SelectedIndex, so its order must match the combo box items.
        /// </summary>
        public int[] priorityValues;

        public ComboBox priorities;

        public ComboBox sessionPlans;

        public CheckBox sessionTimerChoice;

        public Action showPage;

        internal void ApplyFilter()
        {
            var query = search.Text.Trim();
            // An empty query shows every row; otherwise only Name is matched, ignoring case.
            grid.DataSource = displayRows.Where(r => query.Length == 0 || r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        internal void SearchChanged(object sender, EventArgs e)
        {
            ApplyFilter();
        }

        internal async void Reload()
        {
            await eso();
        }

        internal async void ApplyPriority()
        {
            var row = grid.CurrentRow?.DataBoundItem as StartupProcessDisplayRow;
            if (row is null) return;
            // showPage ??= stores ShowStartupPage the first time the field is null, and that
            // action is passed to Apply. The chosen priority value is JSON-encoded for a
            // PriorityTarget built from the row's identity.
            await form.Apply(new PriorityTarget(row.Identity), Json.Encode(priorityValues[priorities.SelectedIndex]), showPage ??= ShowStartupPage).ConfigureAwait(true);
        }

        internal void ShowStartupPage()
        {
            form.ShowPage("startup");
        }

        internal async void PickAffinity()
        {
            var row = grid.CurrentRow?.DataBoundItem as StartupProcessDisplayRow;
            if (row?.RawProcess != null) await form.AffinityPicker(row.RawProcess).ConfigureAwait(true);
        }

        internal async void CloseProcess()
        {
            var row = grid.CurrentRow?.DataBoundItem as StartupProcessDisplayRow;
            if (row?.RawProcess != null) await form.CloseSelectedProcess(row.RawProcess, false).ConfigureAwait(true);
        }

        internal async void StartGameSession()
        {
            // Only one session may run at a time; while one is active, this shows a message and
            // stops.
            if (form.session?.Active == true) { NativeDialog.Show(form.DialogOwner, "Najpierw zakończ aktywną sesję."); return; }
            var row = grid.CurrentRow?.DataBoundItem as StartupProcessDisplayRow;
            // Needs both a process and a PowerPlan choice. The timer checkbox is read before the
            // await, and the new session's Start runs inside form.StartSession.
            if (row?.RawProcess != null && sessionPlans.SelectedItem is PowerPlan plan) { var useTimer = sessionTimerChoice.Checked; var next = new GameSession(form.changes, row.RawProcess); await form.StartSession(next, () => next.Start(plan.Id, useTimer)).ConfigureAwait(true); }
        }
    }
#pragma warning restore SYSLIB1054
}
