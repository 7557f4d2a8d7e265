/*
 * Builds the handlers for the DNS page, the safety page and each change-history row, and returns
 * them as tuples of delegates. The delegates capture the controls passed in and the form fields
 * historyFilter, historyOffset and toolsSection. measure fills the shared averages dictionary,
 * which pickFastest reads later, so picking only works after a measurement. The safety handlers
 * change the filter or paging fields and then call ShowPage("safety"), which redraws the page with
 * the new values. Longer work runs through ReadPageTaskAsync or Work.
 */
using System.Net;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm : Form
{
    // DNS page: provider benchmark, fastest-provider pick, DNS switch on the selected
    // adapter, cache flush and the live latency probe.
    private (Action measure, Action pickFastest, Action applyDns, Action flushCache, Action probe) DnsPageActions(
        NativeBarChart chart,
        TextBox domainsInput,
        TextBox benchOutput,
        ComboBox providerPicker,
        Label probeResult,
        Label currentDnsLabel,
        ListBox adapters,
        TextBox customHost,
        NativeSeriesChart liveChart,
        (string Name, string Primary, string Secondary, bool Automatic)[] providers)
    {
        // Maps a provider's index to its average reply time in milliseconds. An entry is added
        // only when every query to that provider succeeded. Because applyDns indexes providers
        // with providerPicker.SelectedIndex, a key here can be used directly as a picker index.
        Dictionary<int, double> averages = [];

        Action measure = async () =>
        {
            // Old results are cleared first, so a failed or cancelled run leaves pickFastest with
            // nothing to pick rather than stale numbers.
            averages.Clear();
            chart.Bars = Array.Empty<NativeBarChart.Bar>();
            await ReadPageTaskAsync(chart, async token =>
            {
                // Blank entries between commas are dropped, and after normalizing, duplicates
                // count once, so ",," yields zero domains and is rejected below.
                string[] domains = domainsInput.Text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(DnsBenchmark.NormalizeDomain).Distinct().ToArray();
                if (domains.Length is < 1 or > 5)
                {
                    throw new ArgumentException("Podaj 1–5 domen oddzielonych przecinkami.");
                }

                List<DnsSample>[] samples = providers.Select(_ => new List<DnsSample>()).ToArray();
                // Two rounds with a rotated provider order, so no provider always goes first.
                for (int round = 0; round < 2; round++)
                {
                    foreach (string domain in domains)
                    {
                        for (int offset = 0; offset < providers.Length; offset++)
                        {
                            // With three providers, round 0 queries them in the order 0,1,2 and
                            // round 1 in the order 1,2,0.
                            int index = (offset + round) % providers.Length;
                            // Automatic entries have no address to query, so their sample lists
                            // stay empty.
                            if (!providers[index].Automatic)
                            {
                                // Queries run one after another against the primary address only,
                                // on port 53, with a 1500 ms limit. Three domains give each
                                // provider 6 samples.
                                samples[index].Add(await DnsBenchmark.QueryAsync(new IPEndPoint(IPAddress.Parse(providers[index].Primary), 53), domain, token, 1500));
                            }
                        }
                    }
                }

                List<NativeBarChart.Bar> bars = [];
                List<string> lines = [];
                for (int index = 0; index < providers.Length; index++)
                {
                    if (providers[index].Automatic)
                    {
                        continue;
                    }

                    List<DnsSample> results = samples[index];
                    DnsSample[] valid = results.Where(s => s.Milliseconds.HasValue).ToArray();
                    // The average covers only the successful samples, so the text can still show
                    // one when some samples failed.
                    double? average = valid.Length == 0 ? null : valid.Average(s => s.Milliseconds.Value);
                    // With 5 of 6 replies valid, the average is printed, but it gets no averages
                    // entry and no bar value.
                    if (valid.Length == results.Count && average.HasValue)
                    {
                        averages[index] = average.Value;
                    }

                    // A null value marks a provider with at least one failed query in the chart.
                    bars.Add(new NativeBarChart.Bar(providers[index].Name, valid.Length != results.Count ? null : average));
                    lines.Add($"{providers[index].Name} · A: {valid.Length}/{results.Count} · " + (average.HasValue ? $"średnio {average:F2} ms" : "brak poprawnych odpowiedzi"));
                    lines.AddRange(results.Select(s => $"  {s.Domain}: {(s.Milliseconds is double ms ? ms.ToString("F2") + " ms" : "błąd")} · {s.Detail}"));
                }

                // The output box is written from inside the work, so this check skips the write
                // once the page's controls have been disposed.
                if (!chart.IsDisposed)
                {
                    benchOutput.Text = string.Join(Environment.NewLine, lines);
                }

                return bars;
            }, bars =>
            {
                chart.Bars = bars;
                chart.Invalidate();
            }, ex => benchOutput.Text = "Pomiar nie został zakończony: " + ex.Message);
        };

        Action pickFastest = () =>
        {
            if (averages.Count == 0)
            {
                benchOutput.Text = "Brak operatora z kompletem poprawnych odpowiedzi. Powtórz pomiar.";
                return;
            }

            // Selects the provider with the lowest complete average. Its dictionary key is the
            // provider's position in the picker.
            providerPicker.SelectedIndex = averages.MinBy(p => p.Value).Key;
        };

        Action applyDns = async () =>
        {
            if (adapters.SelectedItem is not AdapterRow adapter)
            {
                NativeDialog.Show(DialogOwner, "Wybierz kartę sieciową.");
                return;
            }

            // Automatic clears the server list; otherwise the provider's primary and secondary
            // addresses are set.
            var provider = providers[providerPicker.SelectedIndex];
            DnsState state = provider.Automatic
                ? new DnsState { Automatic = true, Servers = Array.Empty<string>() }
                : new DnsState { Automatic = false, Servers = new[] { provider.Primary, provider.Secondary } };
            DnsTarget target = new(adapter.Id);
            // The callback reads the adapter's state back through the same target and shows it in
            // the label.
            await Apply(target, Json.Encode(state), () => currentDnsLabel.Text = "Aktywny DNS karty: " + Json.Decode<DnsState>(target.Read()));
        };

        // The flush command's output replaces the benchmark text in the same box.
        Action flushCache = async () => await Work(async () => benchOutput.Text = await Maintenance.FlushDns(), "Wyczyszczono pamięć podręczną DNS.", false);

        Action probe = async () =>
        {
            // The host is read once at click time, and a fresh list restarts the live chart on
            // each run.
            string host = customHost.Text;
            List<double?> samples = [];
            await ReadPageTaskAsync(liveChart, token => NetworkProbe.Measure(host, (number, value) =>
            {
                // Progress can arrive after the page has been left; returning early avoids
                // touching disposed controls.
                if (liveChart.IsDisposed)
                {
                    return;
                }

                samples.Add(value);
                // The chart gets a new array on each sample, so later additions to the list don't
                // change what it already holds.
                liveChart.Samples = samples.ToArray();
                liveChart.Invalidate();
                probeResult.Text = $"Próba {number} / 8 · " + (value.HasValue ? $"RTT {value:F1} ms" : "brak odpowiedzi");
            }, token), text => probeResult.Text = text, ex => probeResult.Text = "Nie ukończono pomiaru: " + ex.Message);
        };

        return (measure, pickFastest, applyDns, flushCache, probe);
    }

    // Safety page: restore point, history filter and paging, and jumps to related pages.
    private (Action createRestorePoint, Action openRecovery, EventHandler filterChanged, Action refresh, Func<ChangeRecord, bool> matchesFilter, Action openTweaks, Action previousPage, Action nextPage, Action openWindowsTools) SafetyPageActions(
        TextBox restoreOutput,
        ComboBox filter,
        List<ChangeRecord> records)
    {
        Action createRestorePoint = async () => await Work(async () =>
        {
            // The output box is shown before the wait, so the result appears in place when it
            // arrives.
            restoreOutput.Visible = true;
            restoreOutput.Text = await Maintenance.RestorePoint();
        }, "Sprawdzono wynik tworzenia punktu przywracania.", false);

        Action openRecovery = () => OpenWindows("recovery");

        EventHandler filterChanged = (_, _) =>
        {
            historyFilter = (string)filter.SelectedItem!;
            // Returning to the first page keeps the offset from pointing past a shorter filtered
            // list.
            historyOffset = 0;
            ShowPage("safety");
        };

        Action refresh = () => ShowPage("safety");

        // The filter is read each time the delegate runs, so a later filter change takes effect
        // without rebuilding the delegate. Unknown values match every record.
        Func<ChangeRecord, bool> matchesFilter = r => historyFilter switch
        {
            "Otwarte" => r.Pending,
            "Do odzyskania" => r.Status is "NeedsRecovery" or "Prepared",
            "Przywrócone" => r.Status is "Restored" or "RolledBack",
            _ => true
        };

        Action openTweaks = () => ShowPage("tweaks");

        Action previousPage = () =>
        {
            // Pages hold 15 records; from offset 10 this goes to 0, not to -5.
            historyOffset = Math.Max(0, historyOffset - 15);
            ShowPage("safety");
        };

        Action nextPage = () =>
        {
            // Advances only if a record exists beyond the current page. With 30 records at offset
            // 15, 30 < 30 is false, so the offset stays.
            if (historyOffset + 15 < records.Count)
            {
                historyOffset += 15;
            }

            ShowPage("safety");
        };

        Action openWindowsTools = () =>
        {
            // Set before ShowPage so the tools page opens on the Windows section.
            toolsSection = "windows";
            ShowPage("tools");
        };

        return (createRestorePoint, openRecovery, filterChanged, refresh, matchesFilter, openTweaks, previousPage, nextPage, openWindowsTools);
    }

    // One history row: full details of a recorded change and its restore.
    private (Action showDetails, Action restore) ChangeRecordActions(ChangeRecord record)
    {
        // Shows the state before the change and the requested state side by side for comparison
        // before restoring.
        Action showDetails = () => NativeDialog.Show(
            DialogOwner,
            $"{record.Title}\r\n\r\n{record.Detail}\r\nCel: {record.Target}\r\n\r\nPrzed:\r\n{record.Before}\r\n\r\nPo / żądany stan:\r\n{record.Desired}",
            "Szczegóły zmiany",
            MessageBoxButtons.OK,
            MessageBoxIcon.None,
            MessageBoxDefaultButton.Button1);

        // Restoring is handed to the shared change tracker along with the full record.
        Action restore = () => changes.Restore(record);

        return (showDetails, restore);
    }
}
