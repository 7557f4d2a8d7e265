namespace OptiControl;

/// <summary>
/// The crosshair overlay of the window: the overlay itself, the sight list and the saved presets in
/// the data folder of the change journal (Data/crosshair-sights.json, Data/crosshair-presets.json).
/// </summary>
public sealed partial class MainForm
{
    private const string CrosshairPresetsFile = "crosshair-presets.json";

    /// <summary>Created on the first toggle; null until then and after a failed window call.</summary>
    private CrosshairOverlay? crosshair;
    /// <summary>The sight list shared by the editors and the overlay, read once from the data folder.</summary>
    private List<CrosshairSight>? crosshairSights;

    /// <summary>
    /// The sight list of the data folder, read on first use. A damaged file is reported in the
    /// status line and the built-in set is used instead.
    /// </summary>
    private List<CrosshairSight> EnsureCrosshairSights()
    {
        if (crosshairSights is not null) return crosshairSights;
        try { crosshairSights = CrosshairSightCatalog.LoadSights(changes.Store.DirectoryPath); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            crosshairSights = CrosshairSightCatalog.CreateDefaultSights();
            status.Text = UiText.Translate("Nie odczytano wzorów celownika: ") + error.Message;
        }
        return crosshairSights;
    }

    /// <summary>The sight with this name (ignoring case), or the selected one for null; null when none matches.</summary>
    private CrosshairSight? GetSelectedSight(string? name = null)
    {
        var wanted = name ?? crosshairSettings.SelectedSight;
        return EnsureCrosshairSights().FirstOrDefault(s => string.Equals(s.Name, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Stores a copy of the settings under the name in Data/crosshair-presets.json (same name in
    /// any case overwrites), through a temporary file. A damaged file is reported as IOException
    /// and left as it is.
    /// </summary>
    private void SaveCrosshairPreset(string name, CrosshairSettings settings)
    {
        var directory = changes.Store.DirectoryPath;
        var path = Path.Combine(directory, CrosshairPresetsFile);
        var presets = new Dictionary<string, CrosshairSettings>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path))
        {
            try
            {
                foreach (var pair in Json.Decode<Dictionary<string, CrosshairSettings>>(File.ReadAllText(path)))
                    presets[pair.Key] = pair.Value;
            }
            catch (Exception error) when (error is System.Text.Json.JsonException or InvalidDataException)
            {
                throw new IOException(UiText.Translate("Plik profili celownika jest uszkodzony: ") + path, error);
            }
        }
        presets[name] = Json.Decode<CrosshairSettings>(Json.Encode(settings));
        Directory.CreateDirectory(directory);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, Json.Encode(presets));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Shows the overlay with the current settings or hides it (button and global hotkey). A window
    /// call that fails leaves it hidden and says why in the status line.
    /// </summary>
    private void ToggleCrosshair()
    {
        if (crosshair?.Visible == true)
        {
            crosshair.UserEnabled = false;
            crosshair.Hide();
            status.Text = UiText.Translate("Nakładka jest ukryta.");
            return;
        }
        if (crosshair is null || crosshair.IsDisposed) crosshair = new CrosshairOverlay();
        crosshair.Configure(crosshairSettings, Screen.FromControl(this), GetSelectedSight(null));
        crosshair.UserEnabled = true;
        RefreshOverlay();
        if (crosshair.Visible) status.Text = UiText.Translate("Nakładka jest widoczna.");
    }

    /// <summary>
    /// Keeps a switched-on overlay current (timer tick and after a change): the process filter
    /// against the foreground window, the CPU / RAM line, and a new frame. A failure switches the
    /// overlay off and is reported in the status line.
    /// </summary>
    private void RefreshOverlay()
    {
        if (crosshair is null || crosshair.IsDisposed || !crosshair.UserEnabled) return;
        try
        {
            crosshair.Suppressed = !crosshairSettings.ShouldShowForProcess(CrosshairOverlay.ForegroundProcess());
            string? hud = null;
            if (crosshairSettings.ShowHud)
            {
                // A failed reading is shown in place of the numbers; the crosshair stays.
                try { hud = SystemLoad.Sample().ToString(); }
                catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or System.ComponentModel.Win32Exception)
                {
                    hud = "CPU · RAM: " + error.Message;
                }
            }
            crosshair.Hud = hud;
            if (crosshair.Present()) return;
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or System.ComponentModel.Win32Exception)
        {
            crosshair.Hide();
            status.Text = UiText.Translate("Nakładka niedostępna: ") + error.Message;
            crosshair.UserEnabled = false;
            return;
        }
        crosshair.UserEnabled = false;
        status.Text = UiText.Translate("Nakładka niedostępna: ") + crosshair.Error;
    }
}
