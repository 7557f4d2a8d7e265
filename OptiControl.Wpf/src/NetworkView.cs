/*
 * Builds a WPF page for DNS and network checks on one adapter. It shows the selected adapter's
 * current DNS and benchmarks the listed DNS operators with A queries. It can select the fastest
 * operator, apply the chosen servers, flush the DNS cache, and run an eight-try ICMP ping with
 * live bars. The `averages` map links the benchmark to the "fastest" button, so a measurement must
 * run first. Applying a setting goes through `Classic.ApplyFromShell`, and `ReadDns` runs
 * afterwards to show the new state.
 */
#pragma warning disable WFO1000, CA2014
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OptiControl;
using OptiControl;

namespace OptiControl.Wpf;

public sealed class NetworkView : GlassPage
{
    /// <summary>
    /// Each entry holds a display name, a primary and a secondary IPv4 server, and a flag for
    /// automatic (DHCP) mode. A flagged entry is never queried. Array indices are shared by the
    /// provider combo, `results` and the `averages` keys.
    /// </summary>
    static readonly (string, string, string, bool)[] Providers =
    [
        ("Cloudflare Primary", "1.1.1.1", "1.0.0.1", false), ("Google Public DNS", "8.8.8.8", "8.8.4.4", false),
        ("Quad9 Security DNS", "9.9.9.9", "149.112.112.112", false), ("Cloudflare Malware Block", "1.1.1.2", "1.0.0.2", false),
        ("Cisco OpenDNS", "208.67.222.222", "208.67.220.220", false), ("Automatycznie (DHCP)", "", "", true)
    ];
    readonly ComboBox adapters;
    readonly ComboBox provider;
    readonly TextBlock currentDns;
    readonly StackPanel dnsBars = new() { Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Keys are `Providers` indices. Only operators whose every sample got an answer are stored
    /// here, so "Zaznacz najszybszy" picks only among complete runs.
    /// </summary>
    readonly Dictionary<int, double> averages = [];

    internal NetworkView(ShellWindow shell, MainForm classic, ChangeManager changes) : base(shell, classic, changes)
    {
        Header("Optymalizacja / Sieć i DNS", "Sieć i DNS", "Konfiguracja wybranej karty i pomiary na żądanie. Wynik DNS nie jest pingiem w grze.");

        adapters = new() { MinWidth = 360, HorizontalAlignment = HorizontalAlignment.Left };
        currentDns = Strong("Wybierz aktywną kartę IPv4…");
        try
        {
            foreach (var adapter in DnsTarget.Adapters()) adapters.Items.Add(adapter);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { currentDns.Text = T("Nie odczytano kart sieciowych: ") + ex.Message; }
        // The handler is attached before `SelectedIndex` is set, so choosing the first adapter
        // already fills in `currentDns`.
        adapters.SelectionChanged += (_, _) => ReadDns();
        if (adapters.Items.Count > 0) adapters.SelectedIndex = 0;
        // Items keep the order of `Providers`, so a combo index maps straight back to an entry.
        // Only the automatic entry gets a translated label without addresses.
        provider = Combo(Providers.Select(p => p.Item4 ? (object)T(p.Item1) : $"{p.Item1} ({p.Item2}, {p.Item3})"), 0, "Operator DNS");
        provider.MinWidth = 360;
        TextBox domains = new() { Text = "example.com, microsoft.com, wikipedia.org", MinWidth = 360, HorizontalAlignment = HorizontalAlignment.Left };
        System.Windows.Automation.AutomationProperties.SetName(domains, T("Domeny do benchmarku DNS"));
        TextBlock output = Mono(T("Brak pomiaru DNS. Zapytania A wysyłamy bezpośrednio do wybranych operatorów, z pominięciem cache systemu."));
        var measure = Btn("Zmierz odpowiedzi DNS", async () =>
        {
            // Clearing first means a failed or rejected run leaves nothing for the
            // fastest-operator button to choose from.
            averages.Clear(); dnsBars.Children.Clear(); output.Text = T("Pomiar w toku…");
            try
            {
                // Empty pieces between commas are dropped, and the limit is checked after
                // normalising and removing duplicates. For example, "example.com,,microsoft.com"
                // counts as two domains.
                string[] domainList = domains.Text.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(DnsBenchmark.NormalizeDomain).Distinct().ToArray();
                if (domainList.Length is < 1 or > 5) throw new ArgumentException("Podaj 1–5 domen oddzielonych przecinkami.");
                var results = Providers.Select(_ => new List<DnsSample>()).ToArray();
                // Queries run one after another, two rounds over every domain. Each operator
                // therefore gets 2 × domain-count samples.
                for (int round = 0; round < 2; round++)
                    foreach (string domain in domainList)
                        for (int slot = 0; slot < Providers.Length; slot++)
                        {
                            // Rotating the start shifts the order between rounds. With six
                            // entries, round 0 goes 0..5 and round 1 goes 1..5 then 0, so the same
                            // operator does not always go first.
                            int i = (slot + round) % Providers.Length; if (Providers[i].Item4) continue;
                            results[i].Add(await DnsBenchmark.QueryAsync(new(System.Net.IPAddress.Parse(Providers[i].Item2), 53), domain, System.Threading.CancellationToken.None, 1500));
                        }
                var summary = new List<string>();
                var summaryBars = new List<(string Label, double? Value)>();
                for (int i = 0; i < Providers.Length; i++)
                {
                    if (Providers[i].Item4) continue;
                    var items = results[i]; var ok = items.Where(s => s.Milliseconds.HasValue).ToArray();
                    double? avg = ok.Length == 0 ? null : ok.Average(s => s.Milliseconds!.Value);
                    // An operator with any failed sample still shows its average in the text but
                    // gets no bar and no `averages` entry. For example, 5/6 successes gives a text
                    // average of the five answers, a "brak" bar, and no chance of being selected.
                    if (ok.Length == items.Count && avg.HasValue) averages[i] = avg.Value;
                    summaryBars.Add((Providers[i].Item1, ok.Length == items.Count ? avg : null));
                    summary.Add($"{Providers[i].Item1} · A: {ok.Length}/{items.Count} · " + (avg.HasValue ? $"średnio {avg:F2} ms" : "brak poprawnych odpowiedzi"));
                    summary.AddRange(items.Select(s => $"  {s.Domain}: {(s.Milliseconds is double d ? d.ToString("F2") + " ms" : "błąd")} · {s.Detail}"));
                }
                DrawBars(dnsBars, summaryBars, "ms");
                output.Text = string.Join("\n", summary);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { output.Text = T("Pomiar nie został zakończony: ") + T(ex.Message); }
        });
        // `MinBy` returns the pair with the smallest average, and its key is the `Providers`
        // index, which is also the combo index.
        var select = Btn("Zaznacz najszybszy", () => { if (averages.Count != 0) provider.SelectedIndex = averages.MinBy(p => p.Value).Key; else output.Text = T("Brak operatora z kompletem poprawnych odpowiedzi. Powtórz pomiar."); });
        var apply = Btn("Zastosuj wybrany DNS IPv4", async () =>
        {
            if (adapters.SelectedItem is not AdapterRow adapter) { currentDns.Text = T("Wybierz kartę sieciową."); return; }
            // If the combo has no selection (index -1), the first entry is used.
            var selected = Providers[Math.Max(0, provider.SelectedIndex)];
            // Automatic mode carries an empty server list, while a static choice always sends the
            // pair of primary and secondary servers.
            DnsState state = selected.Item4 ? new() { Automatic = true, Servers = [] } : new() { Automatic = false, Servers = [selected.Item2, selected.Item3] };
            if (!Confirm($"Karta: {adapter}\nNowy DNS: {(selected.Item4 ? T("automatycznie (DHCP)") : selected.Item2 + ", " + selected.Item3)}\n\nWymaga administratora. Poprzednia konfiguracja trafi do Historii i można ją cofnąć jednym kliknięciem.")) return;
            // The state is passed as JSON, and the current DNS is re-read afterwards so the
            // display reflects what the adapter now reports.
            await Classic.ApplyFromShell(new DnsTarget(adapter.Id), Json.Encode(state)); ReadDns();
        }, true);
        // The flush result text replaces the benchmark output, and the wrapper receives the
        // success message to show.
        var flush = Btn("Wyczyść cache DNS", async () => { await Classic.WorkFromShell(async () => { output.Text = await Maintenance.FlushDns(); }, "Wyczyszczono pamięć podręczną DNS."); });
        Add(Card("Karta sieciowa i serwery DNS", "Domeny zostaną wysłane do pięciu operatorów DNS przez UDP/53 (TCP po obcięciu odpowiedzi). Cache operatora i filtrowanie wpływają na wyniki. Zastosowanie DNS wymaga administratora; poprzednia konfiguracja karty trafia do Historii.", Muted("Karta sieciowa", 12), adapters, currentDns, Muted("Operator DNS", 12), provider, Muted("Domeny do pomiaru (1–5)", 12), domains, Buttons(measure, select, apply, flush), Muted("Średni czas zapytania A [ms] z dwóch serii. Krótszy pasek = szybciej.", 12), dnsBars, output));

        TextBox host = new() { Text = "1.1.1.1", Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
        StackPanel pingBars = new() { Orientation = Orientation.Horizontal, Height = 90, Margin = new Thickness(0, 12, 0, 0) };
        TextBlock result = Mono(T("Pełny test: 8 prób ICMP."));
        Add(Card("Ping: 8 prób ICMP do wybranego hosta", "RTT min / średni / max i jitter (średnia różnica kolejnych pakietów).", host, Buttons(Btn("Wykonaj 8 prób", async () =>
        {
            pingBars.Children.Clear(); var samples = new List<double?>();
            // The progress callback is marshalled to the UI thread with `Dispatcher.InvokeAsync`,
            // so `samples` grows and the bars are redrawn there. Each reply adds one column, and a
            // missing reply adds a failure column.
            try { result.Text = await NetworkProbe.Measure(host.Text, (number, value) => Dispatcher.InvokeAsync(() => { samples.Add(value); DrawPing(pingBars, samples); result.Text = T($"Próba {number} / 8 · ") + (value.HasValue ? $"RTT {value:F1} ms" : T("brak odpowiedzi")); })); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { result.Text = T("Nie ukończono pomiaru: ") + ex.Message; }
        }, true)), pingBars, result));
        // Translation runs once, after the whole visual tree is built, so it reaches both cards.
        WpfText.Translate(this);
    }

    /// <summary>
    /// Reads the adapter's configuration through `DnsTarget`, decodes it as `DnsState` and shows
    /// its text form. A read or decode error replaces the line with the exception message.
    /// </summary>
    void ReadDns()
    {
        if (adapters.SelectedItem is not AdapterRow adapter) return;
        try { currentDns.Text = T("Aktywny DNS karty: ") + T(Json.Decode<DnsState>(new DnsTarget(adapter.Id).Read())!.ToString()); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { currentDns.Text = ex.Message; }
    }
    /// <summary>
    /// Bar widths are relative to the largest value, and the smallest value is highlighted. With
    /// values 10 and 20, max is 20, so the 10 ms bar fills half the lane and gets the gradient.
    /// </summary>
    void DrawBars(Panel host, IReadOnlyList<(string Label, double? Value)> bars, string unit)
    {
        host.Children.Clear();
        // Without any values, max falls back to 1 and best to -1. A null value never equals best,
        // and tied minimums are all highlighted.
        double max = bars.Where(b => b.Value.HasValue).Select(b => b.Value!.Value).DefaultIfEmpty(1).Max(); double best = bars.Where(b => b.Value.HasValue).Select(b => b.Value!.Value).DefaultIfEmpty(-1).Min();
        foreach (var (label, value) in bars)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) }; row.ColumnDefinitions.Add(new() { Width = new GridLength(190) }); row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) }); row.ColumnDefinitions.Add(new() { Width = new GridLength(90) });
            row.Children.Add(new TextBlock { Text = label, Foreground = B("OptiText"), VerticalAlignment = VerticalAlignment.Center });
            var track = new Border { Height = 10, CornerRadius = new(5), Background = B("OptiRowBorder"), VerticalAlignment = VerticalAlignment.Center };
            var fill = new Border { Height = 10, CornerRadius = new(5), HorizontalAlignment = HorizontalAlignment.Left, Background = value == best ? B("OptiAccentGradient") : B("OptiAccent"), Opacity = value == best ? 1 : .55 };
            // Width is set on `SizeChanged` so the fill follows the lane's actual width. Measured
            // bars are at least 6 px wide, and missing values get zero width.
            var lane = new Grid(); lane.Children.Add(track); lane.Children.Add(fill); lane.SizeChanged += (_, e) => fill.Width = value.HasValue ? Math.Max(6, e.NewSize.Width * value.Value / max) : 0; Grid.SetColumn(lane, 1); row.Children.Add(lane);
            var text = new TextBlock { Text = value.HasValue ? $"{value:F1} {unit}" : T("brak"), Foreground = B("OptiMuted"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center }; Grid.SetColumn(text, 2); row.Children.Add(text);
            host.Children.Add(row);
        }
    }
    /// <summary>
    /// Draws one column per ping sample, scaled so the largest RTT is 64 px tall. Samples of 20 and
    /// 40 ms give heights of 32 and 64. A lost reply shows "×" over a fixed 4 px red stub.
    /// </summary>
    void DrawPing(Panel host, IReadOnlyList<double?> samples)
    {
        host.Children.Clear(); double max = samples.Where(s => s.HasValue).Select(s => s!.Value).DefaultIfEmpty(1).Max();
        foreach (var s in samples)
        {
            var col = new StackPanel { Width = 46, Margin = new Thickness(0,0,8,0), VerticalAlignment = VerticalAlignment.Bottom };
            col.Children.Add(new TextBlock { Text = s.HasValue ? $"{s:F0}" : "×", FontSize = 11, Foreground = B("OptiMuted"), HorizontalAlignment = HorizontalAlignment.Center });
            col.Children.Add(new Border { Height = s.HasValue ? Math.Max(4, 64 * s.Value / max) : 4, CornerRadius = new(4), Background = s.HasValue ? B("OptiAccentGradient") : new SolidColorBrush(Color.FromRgb(220,38,38)), Margin = new Thickness(6,2,6,0) });
            host.Children.Add(col);
        }
    }
}
