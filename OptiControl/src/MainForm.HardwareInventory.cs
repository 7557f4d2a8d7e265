/*
 * Builds the hardware page of the main form as tabs for board and firmware, memory modules,
 * processor and live GPU sensors. LoadInventoryAsync sets a loading status and renders once from
 * whatever is cached. It then reads the inventory in the background, stores it in inventoryCache
 * and renders again. BuildInventory disposes every control in _inventory and rebuilds only the
 * selected tab; any tab other than 3 shows nothing until the cache is filled. The GPU tab renders
 * without the cache and polls sensors on a timer that each rebuild and page disposal tear down.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace OptiControl;

public sealed partial class MainForm
{
    /// <summary>
    /// Drives the two-second GPU sensor poll while the GPU tab is shown; it is null whenever
    /// another tab is built or polling is suppressed.
    /// </summary>
    private System.Windows.Forms.Timer? _gpuTimer;
    /// <summary>
    /// Looked up lazily by name and then reused, so the deep control search runs only until the
    /// card is first found.
    /// </summary>
    private Control? _bootCard;

    /// <summary>
    /// An empty status text is what hides the status line, so callers clear the text rather than
    /// toggling visibility.
    /// </summary>
    private void OnHardwareStatusChanged(object? sender, EventArgs e) => _status.Visible = _status.Text.Length > 0;

    /// <summary>
    /// Clearing the cache first means the rebuild inside LoadInventoryAsync shows an empty page for
    /// the non-GPU tabs until the new read finishes.
    /// </summary>
    private async void RefreshInventory()
    {
        inventoryCache = null;
        await LoadInventoryAsync();
    }

    private void ShowBootCard()
    {
        _bootCard ??= _hardwareFlow.Controls.Find("platform-boot-card", true).FirstOrDefault();
        if (_bootCard is not null)
            _hardwareFlow.ScrollControlIntoView(_bootCard);
    }

    /// <summary>
    /// Rebuilds from the cached inventory only; switching tabs never starts a new read.
    /// </summary>
    private void SelectHardwareTab(int index)
    {
        hardwareTab = index;
        BuildInventory();
    }

    private void OnHardwarePageDisposed(object? sender, EventArgs e)
    {
        _gpuTimer?.Dispose();
        _gpuTimer = null;
    }

    private SettingRow ValueRow(string title, string description, string value)
    {
        // UseMnemonic is off so an ampersand in a hardware string is drawn literally instead of
        // becoming an access-key underline.
        var label = new Label { Text = UiText.Translate(value), AutoSize = true, Font = UiFont(10.5f, FontStyle.Bold), ForeColor = UiTheme.Text, BackColor = Color.Transparent, UseMnemonic = false };
        return new SettingRow(title, description, label, null, null, UiFont(10f, FontStyle.Bold), UiFont(9.2f), UiFont(8.6f));
    }

    /// <summary>
    /// The eyebrow text is never drawn; it only reaches screen readers through AccessibleName,
    /// prefixed to the untranslated title.
    /// </summary>
    private SettingRow HeaderRow(string eyebrow, string title, string lines) =>
        new(title, lines, null, null, null, UiFont(15f, FontStyle.Bold, UiTheme.DisplayFamily), UiFont(9.4f), UiFont(8.6f))
        {
            Detail = "",
            AccessibleName = UiText.Translate(eyebrow) + ": " + title,
        };

    private void BuildInventory()
    {
        // The old timer goes first so no further tick is scheduled against tiles that are about to
        // be disposed.
        _gpuTimer?.Dispose();
        _gpuTimer = null;
        _inventory.SuspendLayout();
        // ToArray takes a snapshot because disposing a control removes it from the collection
        // being enumerated.
        foreach (Control old in _inventory.Controls.Cast<Control>().ToArray()) old.Dispose();
        PcInventory? inventory = inventoryCache;
        // Only the GPU tab can render without inventory data; every other tab leaves the page
        // empty until the read completes.
        if (inventory is null && hardwareTab != 3)
        {
            _inventory.ResumeLayout(true);
            ResizePage(_hardwareFlow);
            return;
        }

        switch (hardwareTab)
        {
            case 0:
            {
                PcInventory i = inventory!;
                // Trim strips the separator when maker or model is empty, e.g. maker "" and model
                // "B550" gives " · B550", which trims to "B550".
                _inventory.Controls.Add(HeaderRow(
                    "Płyta i firmware",
                    $"{i.BoardMaker} · {i.BoardModel}".Trim(' ', '·'),
                    string.Join(" · ", new[] { i.BiosMaker, i.BiosVersion.Length > 0 ? "BIOS " + i.BiosVersion : "", i.BiosDate }.Where(s => s.Length > 0)) + "\n" + i.CpuName));
                // The button opens a web search in the default browser through the shell; a launch
                // failure is reported in the status line instead of throwing.
                var biosSearch = Button("Szukaj aktualizacji BIOS", () =>
                {
                    // Escaping keeps spaces and symbols in the board name valid inside the query
                    // string.
                    string query = Uri.EscapeDataString(i.BoardMaker + " " + i.BoardModel + " BIOS");
                    try
                    {
                        Process.Start(new ProcessStartInfo("https://www.bing.com/search?q=" + query) { UseShellExecute = true });
                    }
                    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                    {
                        _status.Text = ex.Message;
                    }
                }, false);
                _inventory.Controls.Add(new SettingRow("Aktualizacja BIOS", "Plik BIOS dla tej płyty jest u producenta. Przycisk wyszukuje Twój model; aktualizację robisz narzędziem producenta.", biosSearch, null, null, UiFont(10f, FontStyle.Bold), UiFont(9.2f), UiFont(8.6f)));
                _inventory.Controls.Add(ValueRow(
                    "Secure Boot",
                    i.SecureBoot == true ? "Firmware sprawdza ścieżkę startu, zanim ruszy Windows. Wymagany przez część gier z anticheatem." : "Część gier (np. z anticheatem Vanguard / FACEIT) wymaga Secure Boot. Włączysz go w UEFI.",
                    OnOffText(i.SecureBoot, "Włączone", "Wyłączone")));
                // An active hypervisor takes precedence; the firmware virtualization flag is shown
                // only when Windows is not using it.
                _inventory.Controls.Add(ValueRow(
                    "Wirtualizacja",
                    i.Hypervisor == true ? "Windows korzysta z wirtualizacji (np. izolacja pamięci, WSL). Ustawienie Windows, nie tylko przełącznik BIOS." : "Wirtualizacja procesora w UEFI (SVM / VT-x).",
                    i.Hypervisor == true ? "Włączona (Windows jej używa)" : OnOffText(i.VirtualizationFirmware, "Włączona w UEFI", "Wyłączona w UEFI")));
                // Takes the highest configured speed across modules; DefaultIfEmpty keeps Max from
                // throwing on an empty list, which then shows 0 MT/s.
                uint speed = i.Memory.Select(m => m.ConfiguredMts).DefaultIfEmpty(0u).Max();
                string profileDescription = i.MemoryProfileOn switch
                {
                    true => "Profil jest aktywny — pamięć pracuje powyżej prędkości bazowej (JEDEC).",
                    false => "Pamięć pracuje z prędkością bazową. Jeśli kości są szybsze, włącz XMP / EXPO w UEFI.",
                    null => "Windows nie podał wystarczających danych o pamięci.",
                };
                string profileValue = i.MemoryProfileOn switch
                {
                    true => $"Profil włączony ({speed} MT/s)",
                    false => $"Prędkość bazowa ({speed} MT/s)",
                    null => "Nie odczytano",
                };
                _inventory.Controls.Add(ValueRow("XMP / EXPO", profileDescription, profileValue));
                // When an integrated GPU is reported, its name is the first entry in Gpus that
                // IsIntegrated accepts.
                _inventory.Controls.Add(ValueRow(
                    "Zintegrowana grafika (iGPU)",
                    "Widać ją tylko, gdy procesor ma grafikę i jest włączona w UEFI. Komputer z kartą graficzną jej nie potrzebuje.",
                    i.HasIntegratedGpu ? "Jest: " + i.Gpus.First(PcInventory.IsIntegrated) : "Tylko karta graficzna"));
                _inventory.Controls.Add(Label("Integralność pamięci (VBS) to ustawienie Windows, nie BIOS-u — znajdziesz ją niżej w Stanie zabezpieczeń.", false));
                break;
            }
            case 1:
            {
                PcInventory memory = inventory!;
                // With no modules reported, only the message is shown and the header and
                // per-module rows are skipped.
                if (memory.Memory.Count == 0)
                {
                    _inventory.Controls.Add(Label("Windows nie podał danych o modułach pamięci.", false));
                    break;
                }
                // Capacity is the sum over modules, e.g. two 16 GB modules give "32 GB · 2 kości".
                _inventory.Controls.Add(HeaderRow(
                    "Pamięć RAM",
                    $"{memory.Memory.Sum(m => m.CapacityGb):0} GB · {memory.Memory.Count} " + UiText.Translate(memory.Memory.Count == 1 ? "kość" : "kości"),
                    memory.Memory.Count >= 2 ? "Praca dwukanałowa możliwa." : "Jedna kość — druga taka sama zwykle podnosi 1% low."));
                foreach (RamModule module in memory.Memory)
                {
                    // A configured speed of 0 means unknown and is shown as a dash.
                    string speedText = module.ConfiguredMts > 0u ? $"{module.ConfiguredMts} MT/s" : "—";
                    SettingRow row = ValueRow(
                        module.Slot.Length > 0 ? module.Slot : "Moduł",
                        string.Join(" · ", new[] { module.Maker, module.Part, $"{module.CapacityGb:0} GB", module.Generation }.Where(s => s.Length > 0)),
                        speedText);
                    // The JEDEC comparison goes in Detail only when a rated speed was reported.
                    row.Detail = module.RatedMts > 0u ? $"Bazowo (JEDEC) {module.RatedMts} MT/s · teraz {module.ConfiguredMts} MT/s" : "";
                    _inventory.Controls.Add(row);
                }
                _inventory.Controls.Add(Label("Timingi i napięcia zmienia się w UEFI. OptiControl ich nie zapisuje — zła wartość może sprawić, że komputer nie wystartuje.", false));
                break;
            }
            case 2:
            {
                PcInventory cpu = inventory!;
                // Parts are joined with " · ", e.g. "8 rdzeni / 16 wątków · L3 96 MB · 3D V-Cache"
                // for a name containing X3D.
                var parts = new List<string> { $"{cpu.Cores} rdzeni / {cpu.Threads} wątków" };
                if (cpu.L3Mb > 0) parts.Add($"L3 {cpu.L3Mb} MB");
                if (cpu.CpuName.Contains("X3D", StringComparison.OrdinalIgnoreCase)) parts.Add("3D V-Cache");
                _inventory.Controls.Add(HeaderRow("Procesor", cpu.CpuName.Length > 0 ? cpu.CpuName : "Procesor", string.Join(" · ", parts)));
                _inventory.Controls.Add(ValueRow("Taktowanie bazowe", "Wartość, którą podaje procesor. W grach pracuje szybciej (boost), zależnie od temperatury i zasilania.", cpu.BaseMhz > 0 ? $"{cpu.BaseMhz} MHz" : "—"));
                _inventory.Controls.Add(Label("Napięć i limitów procesora (PBO, Curve Optimizer) OptiControl nie zmienia — to ustawienia UEFI.", false));
                break;
            }
            default:
            {
                var tiles = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Color.Transparent, Margin = Padding.Empty, Name = "gpu-tiles" };
                // The first non-integrated GPU names the card; a generic label is used when there
                // is no inventory yet or only integrated graphics.
                string gpuName = inventory?.Gpus.FirstOrDefault(g => !PcInventory.IsIntegrated(g)) ?? "Karta graficzna";
                SettingRow header = HeaderRow("Karta graficzna", gpuName, "Zegary, obciążenie, temperatura, moc i wentylator z czujników karty. Odświeżane co 2 sekundy.");
                _inventory.Controls.Add(header);
                _inventory.Controls.Add(tiles);
                // Maps caption to tile so each poll updates existing tiles instead of adding new
                // ones.
                var map = new Dictionary<string, StatTile>();

                // Creates a tile on first use and appends it to the panel, so tile order follows
                // the order of first writes.
                StatTile Tile(string caption)
                {
                    if (map.TryGetValue(caption, out StatTile? existing))
                        return existing;
                    var tile = new StatTile(caption, "—", UiFont(8.8f), UiFont(16f, FontStyle.Bold, UiTheme.DisplayFamily))
                    {
                        Size = new Size(UiTheme.Px(this, 196), UiTheme.Px(this, 72)),
                    };
                    tiles.Controls.Add(tile);
                    return map[caption] = tile;
                }

                // Uses the injectable GpuSensorReader when set, otherwise the real sensor read.
                async Task RefreshGpuAsync()
                {
                    try
                    {
                        IReadOnlyList<GpuSensors> gpus = await (GpuSensorReader?.Invoke() ?? GpuSensors.ReadAsync(CancellationToken.None));
                        // The user may have switched tabs during the await, disposing the tiles;
                        // writing to them then is skipped.
                        if (tiles.IsDisposed) return;
                        // An empty sensor list is shown as a single "Czujniki" tile rather than a
                        // row of dashes.
                        if (gpus.Count == 0)
                        {
                            Tile("Czujniki").Value = UiText.Translate("Tylko karty NVIDIA");
                            return;
                        }
                        // Only the first reported GPU is displayed.
                        GpuSensors gpu = gpus[0];
                        Tile("Zegar rdzenia").Value = $"{gpu.CoreMhz} MHz";
                        Tile("Zegar pamięci").Value = $"{gpu.MemoryMhz} MHz";
                        Tile("Obciążenie").Value = $"{gpu.LoadPercent}%";
                        Tile("Temperatura").Value = $"{gpu.TemperatureC} °C";
                        Tile("Moc").Value = $"{gpu.PowerW:0} / {gpu.PowerLimitW:0} W";
                        // A null fan reading shows a dash instead of a percentage.
                        Tile("Wentylator").Value = gpu.FanPercent is int fan ? $"{fan}%" : "—";
                        Tile("VRAM").Value = $"{gpu.VramUsedGb:0.0} / {gpu.VramTotalGb:0.0} GB";
                        Tile("Sterownik").Value = gpu.Driver;
                    }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception or TimeoutException)
                    {
                        // Checked again because the failure can arrive after a rebuild has
                        // disposed the tiles.
                        if (!tiles.IsDisposed)
                            Tile("Czujniki").Value = UiText.Translate("Nie odczytano");
                    }
                }

                // The first read starts immediately so values appear without waiting for the first
                // tick; the task is deliberately not awaited.
                _ = RefreshGpuAsync();
                // With SilentChecks set, the tab gets that single read and no polling timer.
                if (!SilentChecks)
                {
                    _gpuTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                    _gpuTimer.Tick += async (_, _) => await RefreshGpuAsync();
                    _gpuTimer.Start();
                }
                _inventory.Controls.Add(Label("Podkręcania, limitu mocy i sterowania wentylatorem OptiControl świadomie nie zmienia — zła wartość może spowodować niestabilność lub przegrzanie.", false));
                break;
            }
        }
        // Layout is resumed on both paths, and the flow is resized so its scroll extent matches
        // the rebuilt content.
        _inventory.ResumeLayout(true);
        ResizePage(_hardwareFlow);
    }

    /// <summary>
    /// Reads the inventory through ReadPageTaskAsync, using the injectable InventoryReader when
    /// set. On success the result is cached and the page rebuilt; on failure the error message goes
    /// to the status line.
    /// </summary>
    private async Task LoadInventoryAsync()
    {
        _status.Text = UiText.Translate("Odczyt z Windows…");
        // Renders right away so the GPU tab or previously cached data stay usable while the read
        // runs.
        BuildInventory();
        await ReadPageTaskAsync(
            _inventory,
            ct => InventoryReader is not null ? InventoryReader() : PcInventory.ReadAsync(CancellationToken.None),
            inv =>
            {
                inventoryCache = inv;
                // Clearing the text is what hides the status line once data has arrived.
                _status.Text = "";
                BuildInventory();
            },
            error => _status.Text = UiText.Translate("Nie odczytano: ") + error.Message);
    }
}
