/*
 * Builds handler delegates for the optimization rows, each factory returning a tuple that closes
 * over one target, its status label and a refresh. Refreshes go through ReadPageAsync with a JSON
 * decoder, a success callback that fills the label and an error callback. Changes go through
 * ApplyOrRestoreTarget and restores through RestorePendingTarget keyed by Kind and Target, both
 * given the row's refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OptiControl;

/// <summary>
/// OptiControl — main window: actions of the optimization rows (services, BCD, netsh TCP, IFEO priority, DNS)
/// with read-back of the current state after every change.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns a setter for serviceChoiceId and a function that starts every initial read at once
    /// and completes when all have finished.
    /// </summary>
    private (Action<string> ChooseService, Func<Task> ReadAll) PageReadActions(List<Func<Task>> initialReads)
        => (id => serviceChoiceId = id, () => Task.WhenAll(initialReads.Select(read => read())));

    private (Func<Task> Refresh, Action Disable, Action Manual, Action Restore) WindowsServiceActions(WindowsServiceSpec svc, Label svcStatus, WindowsServiceTarget svcTarget)
    {
        Task RefreshService() => ReadPageAsync<WindowsServiceState>(svcStatus,
            _ => Json.Decode<WindowsServiceState>(svcTarget.Read()),
            st => svcStatus.Text = $"Usługa {svc.ServiceName}: {st.StartType} · {st.ServiceStatus}",
            ex => svcStatus.Text = "Usługa " + svc.ServiceName + ": " + ex.Message);

        // Disable and Manual differ only in the encoded StartType; both request a stopped service.
        return (RefreshService,
            async () => await ApplyOrRestoreTarget(svcTarget, Json.Encode(new WindowsServiceState { StartType = "Disabled", Running = false }), null, RefreshService),
            async () => await ApplyOrRestoreTarget(svcTarget, Json.Encode(new WindowsServiceState { StartType = "Manual", Running = false }), null, RefreshService),
            async () => await RestorePendingTarget(svcTarget.Kind, svcTarget.Target, null, RefreshService));
    }

    private (Func<Task> Refresh, Action Read, Action SetYes, Action Remove, Action Restore) BcdSettingActions(BcdSettingSpec bcd, Label bcdStatus, BcdSettingTarget bcdTarget)
    {
        Task RefreshBcd()
        {
            // Set before reading so the label shows progress until ReadPageAsync reports a result
            // or an error.
            bcdStatus.Text = "Odczytywanie wpisu BCD…";
            return ReadPageAsync<BcdSettingState>(bcdStatus,
                _ => Json.Decode<BcdSettingState>(bcdTarget.Read()),
                st => bcdStatus.Text = st.Present
                    ? $"BCD {{{st.EntryId:D}}} {bcd.ElementName} = {st.Value}"
                    : $"BCD {{{st.EntryId:D}}} {bcd.ElementName}: brak wpisu (domyślne zachowanie rozruchu Windows)",
                ex => bcdStatus.Text = "Odczyt BCD (wymaga Admina): " + ex.Message);
        }

        return (RefreshBcd,
            async () => await RefreshBcd(),
            async () => await ApplyOrRestoreTarget(bcdTarget, () => bcdTarget.ValueState("yes"), null, RefreshBcd),
            async () => await ApplyOrRestoreTarget(bcdTarget, () => bcdTarget.AbsentState(), null, RefreshBcd),
            async () => await RestorePendingTarget(bcdTarget.Kind, bcdTarget.Target, null, RefreshBcd));
    }

    private (Func<Task> Refresh, Action Apply, Action Read, Action Restore) NetshTcpActions(NetshTcpSpec tcp, Label tcpStatus, NetshTcpGlobalTarget tcpTarget, ComboBox tcpCombo)
    {
        Task RefreshTcp() => ReadPageAsync<string>(tcpStatus,
            _ => Json.Decode<string>(tcpTarget.Read()),
            cur =>
            {
                tcpStatus.Text = "Parametr TCP Global " + tcp.ParameterName + " = " + cur;
                // Matching ignores case; a value missing from AllowedValues gives -1, which
                // selects index 0 while the label still shows the raw value.
                var index = tcp.AllowedValues.ToList().FindIndex(o => o.Value.Equals(cur, StringComparison.OrdinalIgnoreCase));
                tcpCombo.SelectedIndex = index >= 0 ? index : 0;
                tcpCombo.Enabled = true;
            },
            ex => tcpStatus.Text = "Odczyt netsh: " + ex.Message);

        return (RefreshTcp,
            async () =>
            {
                // Only RefreshTcp's success callback enables the combo; while it is disabled,
                // Apply just asks for a read first.
                if (!tcpCombo.Enabled)
                {
                    tcpStatus.Text = "Najpierw odczytaj bieżący stan TCP.";
                    return;
                }
                // Math.Max maps a SelectedIndex of -1 (no selection) to 0, the first allowed
                // value.
                var value = tcp.AllowedValues[Math.Max(0, tcpCombo.SelectedIndex)].Value;
                await ApplyOrRestoreTarget(tcpTarget, Json.Encode(value), null, RefreshTcp);
            },
            async () => await RefreshTcp(),
            async () => await RestorePendingTarget(tcpTarget.Kind, tcpTarget.Target, null, RefreshTcp));
    }

    /// <summary>
    /// Here the refresh is a plain Action placed in the slot the other rows leave null, and no
    /// awaitable refresh is passed.
    /// </summary>
    private (Action Apply, Action Restore) IfeoPriorityActions(IfeoPriorityTarget ifeoTarget, Action refreshIfeo)
        => (async () => await ApplyOrRestoreTarget(ifeoTarget, IfeoPriorityTarget.PriorityState(3), refreshIfeo, null),
            async () => await RestorePendingTarget(ifeoTarget.Kind, ifeoTarget.Target, refreshIfeo, null));

    private EventHandler DnsAdapterChanged(ComboBox adapters, Label currentDnsLabel) => (_, _) =>
    {
        // Anything but an AdapterRow, including no selection, leaves the label unchanged.
        if (adapters.SelectedItem is not AdapterRow row) return;
        try
        {
            // Reads synchronously in the handler; a null decode leaves only the prefix, and any
            // failure replaces the label with the exception message.
            currentDnsLabel.Text = "Aktywny DNS karty: " + Json.Decode<DnsState>(new DnsTarget(row.Id).Read())?.ToString();
        }
        catch (Exception ex)
        {
            currentDnsLabel.Text = ex.Message;
        }
    };
}
