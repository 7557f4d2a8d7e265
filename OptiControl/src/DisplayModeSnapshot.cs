using System.Collections.Concurrent;
using System.Diagnostics;

namespace OptiControl;

/// <summary>One output as read for the refresh-rate card: its identity, monitor and current Hz.</summary>
public sealed record DisplayScreen(DisplayIdentity Identity, string Monitor, uint CurrentRefreshHz, int ActiveMonitors)
{
    public string DeviceName => Identity.DeviceName;
    public override string ToString() => Monitor + " · " + DeviceName + " · " + CurrentRefreshHz + " Hz";
}

/// <summary>A refresh rate the driver reports for the screen's current resolution.</summary>
public sealed record DisplayModeOption(uint Width, uint Height, uint RefreshHz, bool Current)
{
    public override string ToString() => $"{RefreshHz} Hz · {Width}×{Height}" + (Current ? " · obecnie" : "");
}

/// <summary>What one read of all screens found: the screens and the rates each offers.</summary>
public sealed class DisplayModeSnapshot
{
    private readonly Dictionary<DisplayIdentity, IReadOnlyList<DisplayModeOption>> modes;

    internal DisplayModeSnapshot(IReadOnlyList<DisplayScreen> screens, Dictionary<DisplayIdentity, IReadOnlyList<DisplayModeOption>> modes)
    {
        Screens = screens;
        this.modes = modes;
    }

    public IReadOnlyList<DisplayScreen> Screens { get; }

    /// <summary>Rates at the screen's current geometry, lowest first; empty for an unknown screen.</summary>
    public IReadOnlyList<DisplayModeOption> OptionsFor(DisplayScreen screen) =>
        modes.TryGetValue(screen.Identity, out var found) ? found : [];
}

/// <summary>Outcome of a trial change: whether the new rate was kept, and the text for the user.</summary>
public sealed record DisplayModeChangeResult(bool Kept, string Message);

/// <summary>
/// Refresh-rate changes with a confirmation window, over the display API (EnumDisplaySettingsEx /
/// ChangeDisplaySettingsEx in NativeDisplayModeApi). The mode read before the last change of each
/// screen is kept for this run, so "restore last" can put it back.
/// </summary>
public static class DisplayModeChanges
{
    private static readonly ConcurrentDictionary<DisplayIdentity, DisplaySnapshot> previous = new();

    extension(IDisplayModeApi api)
    {
        /// <summary>Reads every attached screen, its active and stored mode, and the rates it offers.</summary>
        public DisplayModeSnapshot Discover()
        {
            var screens = new List<DisplayScreen>();
            var modes = new Dictionary<DisplayIdentity, IReadOnlyList<DisplayModeOption>>();
            foreach (var entry in api.List())
            {
                var state = api.Read(entry.Identity);
                var current = state.Current;
                // Only modes with the active geometry are offered, so a change alters the rate alone.
                var options = api.Modes(entry.Identity)
                    .Where(m => m.Width == current.Width && m.Height == current.Height && m.Bits == current.Bits && m.Orientation == current.Orientation && m.Flags == current.Flags)
                    .Select(m => m.Hertz).Distinct().Order()
                    .Select(hz => new DisplayModeOption(current.Width, current.Height, hz, hz == current.Hertz))
                    .ToArray();
                screens.Add(new DisplayScreen(entry.Identity, entry.Monitor, current.Hertz, entry.ActiveMonitors));
                modes[entry.Identity] = options;
            }
            return new DisplayModeSnapshot(screens, modes);
        }

        /// <summary>
        /// Validates the rate like the journaled display target, applies it to the active mode only,
        /// then asks confirm. Only a yes within the timeout keeps it (and writes it as the stored
        /// preference too); no, a late answer or any failure writes the earlier mode back.
        /// </summary>
        public async Task<DisplayModeChangeResult> ApplyWithRollbackAsync(DisplayScreen screen, DisplayModeOption option, TimeSpan timeout, Func<bool> confirm)
        {
            var before = api.Read(screen.Identity);
            var desired = DisplayModeTarget.WithRefresh(before, option.RefreshHz);
            new DisplayModeTarget(Json.Encode(screen.Identity), api).Validate(Json.Encode(desired));
            var trial = new DisplaySnapshot(desired.Current, before.Stored);
            api.Write(screen.Identity, trial);
            var clock = Stopwatch.StartNew();
            bool keep = false;
            try
            {
                keep = await Task.Run(confirm).ConfigureAwait(false) && clock.Elapsed < timeout;
                if (keep)
                {
                    api.Write(screen.Identity, desired);
                    previous[screen.Identity] = before;
                    return new(true, $"Zachowano {option.RefreshHz} Hz na {screen.DeviceName}. Wcześniejszy tryb ({before.Current.Hertz} Hz) przywrócisz przyciskiem „Cofnij Hz”.");
                }
            }
            finally
            {
                if (!keep) api.Write(screen.Identity, before);
            }
            return new(false, $"Bez potwierdzenia — przywrócono {before.Current.Hertz} Hz na {screen.DeviceName}.");
        }

        /// <summary>Writes back the mode read before the last kept change of this screen in this run.</summary>
        public string RestoreLast(DisplayScreen? screen)
        {
            if (screen is null) return "Najpierw odczytaj ekrany i wybierz ekran.";
            if (!previous.TryGetValue(screen.Identity, out var earlier))
                return "Brak zapisanego wcześniejszego trybu dla " + screen.DeviceName + ". Zmiany z innych modułów cofniesz w Historii.";
            api.Write(screen.Identity, earlier);
            previous.TryRemove(screen.Identity, out _);
            return $"Przywrócono wcześniejszy tryb {screen.DeviceName}: {earlier.Current}.";
        }
    }
}

/// <summary>The Windows Settings page for display details the app does not change itself.</summary>
public static class DisplaySettingsApi
{
    /// <summary>Opens Settings → Display → Advanced display; a failure is shown, not thrown.</summary>
    public static void OpenAdvancedDisplaySettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:display-advanced") { UseShellExecute = true })?.Dispose(); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or FileNotFoundException or InvalidOperationException)
        {
            NativeDialog.Show(UiText.Translate("Nie otwarto ustawień ekranu: ") + error.Message, "OptiControl");
        }
    }
}
