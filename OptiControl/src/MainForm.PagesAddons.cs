/*
 * Builds the "Nakładka" page from one of five sections. AddonsPage checks the stored addonSection
 * against AddonSections, falling back to "overlay". It draws one button per section and then hands
 * the page to a single section builder. That builder creates a fresh scope object, fills its
 * controls from crosshairSettings or from a profile file in the change journal's data folder,
 * attaches event handlers and adds cards. A section button stores its key and calls
 * ShowPage("addons"), so switching sections rebuilds the whole page, and no scope outlives the
 * page it was built for.
 */
namespace OptiControl;

/// <summary>
/// The "Nakładka" page (addons): the crosshair overlay with its settings and profiles (CrosshairOverlayEditor), the
/// pixel editor of a sight (CrosshairEditorScope), the programs where the crosshair shows or
/// hides (BlockListScope), the aim trainer and the desktop colour with the eDPI calculator
/// (ColorPage). addonSection picks the section; each section builds its scope anew.
/// </summary>
public sealed partial class MainForm
{
    /// <summary>
    /// The array order is the order of the section buttons. Each Key must match a case in the
    /// switch of AddonsPage, except "overlay", which the default branch handles.
    /// </summary>
    private static readonly (string Key, string Title)[] AddonSections =
    [
        ("overlay", "Celownik"), ("editor", "Edytor wzoru"), ("blacklist", "Lista programów"), ("train", "Trening"), ("color", "Kolory i czułość")
    ];
    /// <summary>
    /// Choices for the show/hide shortcut. If the stored key is not among them, AddonKeys appends
    /// it so the setting is not lost.
    /// </summary>
    private static readonly string[] ToggleKeys = ["F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12", "Insert", "Home", "End", "PageUp", "PageDown", "Pause", "Scroll"];
    /// <summary>
    /// Choices for the hold key. The mouse buttons and modifiers use the names of the WinForms Keys
    /// enumeration.
    /// </summary>
    private static readonly string[] HoldKeys = ["RButton", "LButton", "MButton", "XButton1", "XButton2", "ShiftKey", "ControlKey", "Menu", "CapsLock"];
    /// <summary>
    /// Shared by both lean combos, so left and right may be set to the same key.
    /// </summary>
    private static readonly string[] LeanKeys = ["Q", "E", "Z", "C", "A", "D", "X", "V", "XButton1", "XButton2"];
    /// <summary>
    /// Joined to the data folder in AddonColorSection and shown in the card text, so the name the
    /// user reads matches the file that is written.
    /// </summary>
    private const string ColorProfilesFile = "desktop-color-profiles.json";

    private void AddonsPage()
    {
        var flow = Page("Nakładka", "Celownik na wierzchu gry, własny wzór celownika, lista programów, trening celowania i kolor pulpitu.");
        // An unknown or null addonSection counts as "overlay". For example, "foo" selects the
        // overlay section and also highlights its button.
        var key = Array.Exists(AddonSections, s => s.Key == addonSection) ? addonSection : "overlay";
        // Each closure captures its own section. The button of the current key is drawn as
        // primary. A click only stores the key and asks ShowPage to rebuild the page.
        flow.Controls.Add(Row([.. AddonSections.Select(section =>
            (Control)Button(section.Title, () => { addonSection = section.Key; ShowPage("addons"); }, section.Key == key))]));
        // The default branch covers "overlay" and every fallback from the check above.
        switch (key)
        {
            case "editor": AddonEditorSection(flow); break;
            case "blacklist": AddonFilterSection(flow); break;
            case "train": AddonTrainingSection(flow); break;
            case "color": AddonColorSection(flow); break;
            default: AddonOverlaySection(flow); break;
        }
        Finish(flow);
    }

    /// <summary>
    /// UseMnemonic is off, so an "&amp;" in the text is shown as typed instead of marking an access
    /// key.
    /// </summary>
    private CheckBox AddonCheck(string text, bool value) => new()
    {
        Text = text, Checked = value, AutoSize = true, UseMnemonic = false, ForeColor = TextColor,
        BackColor = Color.Transparent, Margin = new Padding(0, 6, 14, 6)
    };

    /// <summary>
    /// Callers clamp the stored value into [min, max] before they pass it in, so an out-of-range
    /// setting cannot reach the control.
    /// </summary>
    private NumericUpDown AddonNumber(decimal min, decimal max, decimal value, string name)
    {
        var number = Number(min, max, value);
        number.AccessibleName = name;
        number.Width = 110;
        return number;
    }

    /// <summary>A caption and its input side by side.</summary>
    private FlowLayoutPanel AddonField(string caption, Control input)
    {
        // The 10-pixel top margin lowers the caption beside its taller input inside the same row.
        var label = Label(caption, false);
        label.Margin = new Padding(0, 10, 8, 0);
        return Row(label, input);
    }

    /// <summary>A key list with the current key selected; a stored key missing from the list is added.</summary>
    private ComboBox AddonKeys(string[] keys, string current, Func<string, bool> isCurrent, string name)
    {
        var combo = Combo();
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.AccessibleName = name;
        combo.Items.AddRange([.. keys]);
        // The stored key is appended only when it is not blank and no listed key satisfies
        // isCurrent. For example, a stored "F13" goes to the end of ToggleKeys and is then
        // selected.
        if (!string.IsNullOrWhiteSpace(current) && !keys.Any(isCurrent)) combo.Items.Add(current);
        // The search covers any appended key too. When nothing matches, FindIndex returns -1,
        // Math.Max turns it into 0, and the first key is selected. The match is decided by
        // isCurrent, not by plain string equality.
        combo.SelectedIndex = Math.Max(0, combo.Items.Cast<string>().ToList().FindIndex(k => isCurrent(k)));
        return combo;
    }

    /// <summary>Profiles stored under a name; a missing file gives none, a damaged one is reported.</summary>
    private Dictionary<string, T> LoadNamedProfiles<T>(string file)
    {
        // Names ignore case. Copying the decoded pairs into this dictionary merges names that
        // differ only in case, and the last one read wins.
        var profiles = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A null result from Json.Decode is treated like an empty file, so the method returns
            // no profiles.
            if (File.Exists(file))
                foreach (var pair in Json.Decode<Dictionary<string, T>>(File.ReadAllText(file)) ?? new Dictionary<string, T>()) profiles[pair.Key] = pair.Value;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            status.Text = UiText.Translate("Nie odczytano zapisanych profili: ") + error.Message;
        }
        return profiles;
    }

    // ---- Crosshair overlay: settings, preview, profiles (CrosshairOverlayEditor in MainForm.PageClosures)
    private void AddonOverlaySection(FlowLayoutPanel flow)
    {
        // Each stored value below is clamped to its control's range before the control is built.
        // For example, a Size of 100 shows as 60.
        var s = crosshairSettings;
        var view = new CrosshairOverlayEditor
        {
            dru = this, sights = EnsureCrosshairSights(), color = Color.FromArgb(s.Argb),
            file = Path.Combine(changes.Store.DirectoryPath, CrosshairPresetsFile)
        };
        // Profiles come from the presets file in the data folder. Because LoadNamedProfiles never
        // throws for a missing or damaged file, the section always builds.
        view.profiles = LoadNamedProfiles<CrosshairSettings>(view.file);
        view.sightCombo = Combo();
        view.sightCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        view.sightCombo.AccessibleName = "Wzór celownika";
        view.useSightImage = AddonCheck("Rysuj wybrany wzór zamiast linii", s.UseSightImage);
        view.maskR = AddonNumber(0, 255, Math.Clamp(s.ColorMaskR, 0, 255), "Kolor R");
        view.maskG = AddonNumber(0, 255, Math.Clamp(s.ColorMaskG, 0, 255), "Kolor G");
        view.maskB = AddonNumber(0, 255, Math.Clamp(s.ColorMaskB, 0, 255), "Kolor B");
        view.maskA = AddonNumber(0, 255, Math.Clamp(s.ColorMaskA, 0, 255), "Krycie wzoru A");
        view.scaleNum = AddonNumber(20, 400, Math.Clamp(s.ScalePercent, 20, 400), "Skala wzoru %");
        view.x = AddonNumber(-2000, 2000, Math.Clamp(s.OffsetX, -2000, 2000), "Przesunięcie X");
        view.y = AddonNumber(-2000, 2000, Math.Clamp(s.OffsetY, -2000, 2000), "Przesunięcie Y");
        // Opacity is stored as a fraction and shown as a percentage. For example, 0.85 becomes 85,
        // and any value above 1 becomes 100.
        view.opacity = AddonNumber(0, 100, (decimal)Math.Clamp(s.Opacity * 100, 0, 100), "Krycie %");
        view.size = AddonNumber(2, 60, Math.Clamp(s.Size, 2, 60), "Rozmiar");
        view.gap = AddonNumber(0, 60, Math.Clamp(s.Gap, 0, 60), "Odstęp od środka");
        view.thickness = AddonNumber(1, 10, Math.Clamp(s.Thickness, 1, 10), "Grubość linii");
        view.outline = AddonCheck("Obrys", s.Outline);
        view.dot = AddonCheck("Kropka w środku", s.Dot);
        view.hud = AddonCheck("CPU i RAM pod celownikiem", s.ShowHud);
        view.hotkeyCombo = AddonKeys(ToggleKeys, s.ToggleHotkey, view.drx, "Skrót: pokaż / ukryj");
        view.holdMode = AddonCheck("Tryb przytrzymania: widoczny tylko z wciśniętym klawiszem", s.HoldMode);
        view.invertedMode = AddonCheck("Odwrotnie: ukryj, gdy klawisz jest wciśnięty", s.InvertedHoldMode);
        view.holdKeyCombo = AddonKeys(HoldKeys, s.HoldKey, view.dry, "Klawisz przytrzymania");
        view.enableLean = AddonCheck("Przechył celownika (lean)", s.EnableLean);
        view.leanAngle = AddonNumber(1, 90, Math.Clamp(s.LeanAngle, 1, 90), "Kąt przechyłu");
        view.leanLeftCombo = AddonKeys(LeanKeys, s.LeanLeftKey, view.drz, "Klawisz przechyłu w lewo");
        view.leanRightCombo = AddonKeys(LeanKeys, s.LeanRightKey, view.dsa, "Klawisz przechyłu w prawo");
        // The preview starts from the stored settings and the currently selected sight, before any
        // field is edited.
        view.preview = new CrosshairPreview { Width = 240, Height = 180, Settings = s, Sight = GetSelectedSight(), AccessibleName = "Podgląd celownika" };
        view.saved = Combo();
        view.saved.DropDownStyle = ComboBoxStyle.DropDownList;
        view.saved.AccessibleName = "Zapisane profile celownika";
        view.name = TextInput("Mój celownik");
        view.name.AccessibleName = "Nazwa profilu celownika";
        // These two calls run before any handler below is attached, so nothing they set raises
        // this section's handlers.
        view.drw();
        view.dsz();

        // Every change redraws only the preview; "Zastosuj" commits the settings to the overlay.
        view.drv = view.dsu;
        // The same delegate, stored in view.drv, is attached to all twelve number fields.
        foreach (var number in new[] { view.maskR, view.maskG, view.maskB, view.maskA, view.scaleNum, view.x, view.y, view.opacity, view.size, view.gap, view.thickness, view.leanAngle })
            number.ValueChanged += view.drv;
        foreach (var box in new[] { view.useSightImage, view.outline, view.dot, view.hud, view.holdMode, view.invertedMode, view.enableLean })
            box.CheckedChanged += view.dsv;
        view.sightCombo.SelectedIndexChanged += view.dsw;
        foreach (var combo in new[] { view.hotkeyCombo, view.holdKeyCombo, view.leanLeftCombo, view.leanRightCombo })
            combo.SelectedIndexChanged += view.dsx;
        view.saved.SelectedIndexChanged += view.dsy;
        // Runs after every handler is attached, unlike the two calls above.
        view.dsc();

        // A null overlay counts as hidden. The text is fixed at build time and includes the stored
        // toggle hotkey.
        var state = Label(crosshair?.Visible == true ? "Celownik jest widoczny." : "Celownik jest ukryty. Skrót " + s.ToggleHotkey + " pokazuje go także w grze.", false);
        flow.Controls.Add(Card("Celownik na wierzchu gry",
            "Przezroczyste okno nad grą, które nie przechwytuje kliknięć. Nie ingeruje w pliki ani pamięć gry. Zmiany pól widać od razu w podglądzie; „Zastosuj” przenosi je na nakładkę.",
            view.preview, state,
            Row(Button("Zastosuj", view.dsd, true), Button("Pokaż / ukryj celownik", view.dsn, false), Button("Edytuj wzór w edytorze", view.dsi, false))));
        flow.Controls.Add(Card("Wzór i kolor", "Wzór z listy albo linie rysowane przez nakładkę. Kolor R/G/B barwi linie i wzory białe; A ustala krycie wzoru.",
            AddonField("Wzór", view.sightCombo), view.useSightImage,
            Row(Button("Importuj obraz…", view.dse, false), Button("Usuń wzór", view.dsf, false), Button("Przywróć domyślne wzory", view.dsg, false)),
            Row(AddonField("R", view.maskR), AddonField("G", view.maskG), AddonField("B", view.maskB), AddonField("A", view.maskA)),
            Row(Button("Wybierz kolor…", view.dsh, false)),
            Row(AddonField("Skala %", view.scaleNum), Button("−10%", view.dsj, false), Button("+10%", view.dsk, false), Button("100%", view.dsl, false))));
        flow.Controls.Add(Card("Kształt i położenie", "Rozmiar, odstęp i grubość linii w pikselach; przesunięcie od środka ekranu.",
            Row(AddonField("Rozmiar", view.size), AddonField("Odstęp", view.gap), AddonField("Grubość", view.thickness), AddonField("Krycie %", view.opacity)),
            Row(view.outline, view.dot, view.hud),
            Row(AddonField("X", view.x), AddonField("Y", view.y), Button("Wyśrodkuj", view.dsm, false))));
        flow.Controls.Add(Card("Klawisze", "Skrót działa globalnie, także w grze. Przytrzymanie i przechył są odczytywane tylko, gdy celownik jest widoczny.",
            AddonField("Pokaż / ukryj", view.hotkeyCombo), view.holdMode, view.invertedMode, AddonField("Klawisz przytrzymania", view.holdKeyCombo),
            view.enableLean, Row(AddonField("Kąt", view.leanAngle), Button("−5°", view.dsp, false), Button("+5°", view.dsq, false)),
            Row(AddonField("W lewo", view.leanLeftCombo), AddonField("W prawo", view.leanRightCombo)),
            Row(Button("Podgląd: lewo", view.dsr, false), Button("Podgląd: prosto", view.dst, false), Button("Podgląd: prawo", view.dss, false))));
        // The card text names the same presets file that view.file points to, which is built from
        // CrosshairPresetsFile.
        flow.Controls.Add(Card("Profile celownika", "Pełna konfiguracja (wzór, kolor, skala, przesunięcie, klawisze) w Data/crosshair-presets.json.",
            AddonField("Profil", view.saved), AddonField("Nazwa", view.name),
            Row(Button("Zapisz jako profil", view.dta, true), Button("Wczytaj", view.dtb, false), Button("Usuń profil", view.dtc, false))));
        flow.Controls.Add(Card("Dźwięk w grze", "Głośność gry, komunikatora i przeglądarki ustawisz osobno w mikserze Windows.",
            Button("Otwórz mikser głośności", view.dso, false)));
    }

    // ---- Pixel editor of the selected sight (CrosshairEditorScope in MainForm.CrosshairEditorScope)
    private void AddonEditorSection(FlowLayoutPanel flow)
    {
        // The active sight falls back to the first available sight. If the list is empty, active
        // stays null and LoadSight is skipped, so the grid keeps the pixel editor's own defaults.
        var sights = EnsureCrosshairSights();
        var active = GetSelectedSight() ?? sights.FirstOrDefault();
        var editor = new CrosshairEditorScope { owner = this, sights = sights, activeSight = active, pixelEditor = new CrosshairPixelEditor() };
        if (active is not null) editor.pixelEditor.LoadSight(active);
        editor.useRgbaPen = AddonCheck("Pióro w kolorze RGBA (wyłączone: białe, barwi je kolor celownika)", false);
        // The pen fields start from the pixel editor's pen, which LoadSight may have set above.
        editor.penR = AddonNumber(0, 255, editor.pixelEditor.PenR, "Pióro R");
        editor.penG = AddonNumber(0, 255, editor.pixelEditor.PenG, "Pióro G");
        editor.penB = AddonNumber(0, 255, editor.pixelEditor.PenB, "Pióro B");
        editor.penA = AddonNumber(0, 255, editor.pixelEditor.PenA, "Pióro A (krycie)");
        editor.cursorReadout = MonoLabel("X=— Y=—", 9f);
        editor.livePreview = new CrosshairPreview { Width = 240, Height = 180, Settings = crosshairSettings, AccessibleName = "Podgląd wzoru" };
        // Default name for "Zapisz jako": with no sight, "Custom-Sight"; for a built-in "Dot",
        // "Dot-Custom"; a user sight keeps its own name.
        editor.sightNameInput = TextInput(active is null ? "Custom-Sight" : active.IsBuiltIn ? active.Name + "-Custom" : active.Name);
        editor.sightNameInput.AccessibleName = "Nazwa wzoru dla „Zapisz jako”";
        // The grid size is clamped to 8–64 cells and the zoom to 4–20, matching the ranges of the
        // −8/+8 and −2/+2 buttons below.
        editor.imageSizeNum = AddonNumber(8, 64, Math.Clamp(editor.pixelEditor.GridWidth, 8, 64), "Rozmiar siatki");
        editor.cellSizeNum = AddonNumber(4, 20, Math.Clamp(editor.pixelEditor.CellSize, 4, 20), "Powiększenie");
        // The handler is kept in a field so one delegate can be attached to all four pen fields.
        editor.penChanged = editor.PenValueChanged;
        editor.useRgbaPen.CheckedChanged += editor.PenToggled;
        foreach (var pen in new[] { editor.penR, editor.penG, editor.penB, editor.penA }) pen.ValueChanged += editor.penChanged;
        editor.pixelEditor.CursorMoved += editor.ShowCursor;
        editor.pixelEditor.PixelsChanged += editor.RefreshPreview;
        editor.imageSizeNum.ValueChanged += editor.ChangeGridSize;
        editor.cellSizeNum.ValueChanged += editor.ChangeCellSize;
        // Both calls come after the handlers are wired, so the pen fields and the preview start in
        // step with the loaded sight.
        editor.SyncPen();
        editor.RefreshPreview();

        // The pattern test below is also false when active is null, so Save is off when there is
        // no sight, while "Zapisz jako" stays available.
        var save = Button("Zapisz", editor.SaveActiveSight, true);
        // A built-in sight is never overwritten; its copy is saved under a new name.
        save.Enabled = active is { IsBuiltIn: false };
        flow.Controls.Add(Card("Edytor wzoru celownika",
            "Lewy przycisk myszy rysuje piórem, prawy wymazuje. Zielone linie to środek ekranu. Zapisany wzór od razu trafia do nakładki. Edytujesz: " + (active?.Name ?? "nowy wzór") + " (inny wybierzesz w zakładce Celownik).",
            editor.pixelEditor, editor.cursorReadout,
            Row(save, Button("Zapisz jako", editor.SaveNamedSight, false), Button("Wyczyść siatkę", editor.ClearCanvas, false)),
            AddonField("Nazwa dla „Zapisz jako”", editor.sightNameInput)));
        flow.Controls.Add(Card("Pióro i siatka", "Pióro białe barwi kolor celownika; pióro RGBA rysuje dokładnie ten kolor.",
            editor.useRgbaPen,
            Row(AddonField("R", editor.penR), AddonField("G", editor.penG), AddonField("B", editor.penB), AddonField("A", editor.penA), Button("Wybierz kolor…", editor.PickColor, false)),
            Row(AddonField("Siatka", editor.imageSizeNum), Button("−8", editor.ShrinkGrid, false), Button("+8", editor.GrowGrid, false)),
            Row(AddonField("Powiększenie", editor.cellSizeNum), Button("−2", editor.ShrinkCells, false), Button("+2", editor.GrowCells, false))));
        flow.Controls.Add(Card("Podgląd", "Tak wzór wygląda na nakładce z obecnymi ustawieniami koloru i skali.", editor.livePreview));
    }

    // ---- Programs where the crosshair shows or hides (BlockListScope in MainForm.InputScopes and MainForm.PageScopes)
    private void AddonFilterSection(FlowLayoutPanel flow)
    {
        // Whitelist mode starts from the stored crosshair settings. Its CheckedChanged handler is
        // attached only after this initial Checked value is set.
        var scope = new BlockListScope
        {
            owner = this,
            blockedList = new ListBox
            {
                Height = 200, IntegralHeight = false, BackColor = Background, ForeColor = TextColor,
                BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Lista programów celownika"
            },
            detectedCombo = Combo(),
            whitelistToggle = AddonCheck("Tryb Whitelist: celownik widoczny tylko w programach z listy", crosshairSettings.WhitelistMode),
            manualInput = TextInput("")
        };
        scope.detectedCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        scope.detectedCombo.AccessibleName = "Uruchomione programy z oknem";
        scope.manualInput.AccessibleName = "Nazwa procesu wpisana ręcznie";
        // Both lists are filled before OnWhitelistChanged is wired, so building the section writes
        // nothing back.
        scope.RefreshBlockedList();
        scope.RefreshDetectedProcesses();
        scope.whitelistToggle.CheckedChanged += scope.OnWhitelistChanged;
        flow.Controls.Add(Card("Gdzie ma być widoczny celownik",
            "Celownik sprawdza aktywne okno i chowa się w programach z listy (Blacklist) albo pokazuje tylko w nich (Whitelist).",
            scope.whitelistToggle,
            AddonField("Uruchomione programy", scope.detectedCombo),
            Row(Button("Dodaj do listy", scope.AddDetectedProcess, true), Button("Odśwież", scope.RefreshDetectedProcesses, false), Button("Wskaż plik .exe…", scope.BrowseForProcess, false)),
            AddonField("Albo wpisz nazwę procesu", scope.manualInput),
            Row(Button("Dodaj wpisany", scope.AddManualProcess, false))));
        flow.Controls.Add(Card("Lista programów", "Wpisy zapisujemy od razu w profilu Default-Filter.",
            scope.blockedList,
            Row(Button("Usuń zaznaczony", scope.RemoveSelectedProcess, false), Button("Przywróć domyślną listę", scope.ResetDefaults, false))));
    }

    // ---- Aim trainer
    private void AddonTrainingSection(FlowLayoutPanel flow)
    {
        // The modes array must keep the same order as the combo items added below, because the
        // selected index looks up the name passed to the trainer.
        string[] modes = ["Flick", "Tracking", "Mieszany"];
        // Index 1 is the default, giving 60 seconds. The combo shows each value with an " s"
        // suffix, while the trainer receives the plain number.
        int[] durations = [30, 60, 90];
        var mode = Combo();
        mode.DropDownStyle = ComboBoxStyle.DropDownList;
        mode.AccessibleName = "Tryb treningu";
        mode.Items.AddRange(["Flick", "Tracking", "Mieszany"]);
        mode.SelectedIndex = 0;
        var duration = Combo();
        duration.DropDownStyle = ComboBoxStyle.DropDownList;
        duration.AccessibleName = "Czas treningu";
        foreach (var seconds in durations) duration.Items.Add(seconds + " s");
        duration.SelectedIndex = 1;
        var level = Combo();
        level.DropDownStyle = ComboBoxStyle.DropDownList;
        level.AccessibleName = "Poziom";
        level.Items.AddRange(["Łatwy", "Średni", "Trudny"]);
        // The level is passed as its index, from 0 to 2, with "Średni" (1) as the default.
        level.SelectedIndex = 1;
        // Math.Max guards against an index of −1. With the defaults, the trainer receives "Flick",
        // 60 and 1.
        flow.Controls.Add(Card("Trening celowania",
            "Ćwiczenie celowania w osobnym oknie: Flick (szybkie trafienia), Tracking (śledzenie) albo Mieszany. Esc kończy trening. Wynik pokazuje celność i czas reakcji.",
            AddonField("Tryb", mode), AddonField("Czas", duration), AddonField("Poziom", level),
            Row(Button("Rozpocznij trening", () => StartTrainerFromShell(modes[Math.Max(0, mode.SelectedIndex)], durations[Math.Max(0, duration.SelectedIndex)], Math.Max(0, level.SelectedIndex)), true))));
    }

    // ---- Desktop colour and eDPI (ColorPage in MainForm.Profiles and .17)
    private void AddonColorSection(FlowLayoutPanel flow)
    {
        // Each preset is a named tuple of three numbers, which ApplyPreset copies into the fields.
        // Saving or loading a profile only touches the fields and the profile file.
        var page = new ColorPage
        {
            form = this,
            builtInPresets = [("Neutralny", 100, 0, 100), ("Żywy", 135, 0, 100), ("Ciepły wieczór", 100, 35, 95), ("Chłodny kontrast", 115, -20, 105), ("Widoczność w cieniach", 125, 10, 112)],
            colorFile = Path.Combine(changes.Store.DirectoryPath, ColorProfilesFile),
            presetPicker = Combo(),
            saturation = AddonNumber(0, 200, 100, "Nasycenie %"),
            warmth = AddonNumber(-100, 100, 0, "Ocieplenie"),
            brightness = AddonNumber(50, 150, 100, "Jasność %"),
            state = Label("Efekt jest wyłączony, dopóki go nie zastosujesz.", true),
            savedProfiles = Combo(),
            profileName = TextInput(""),
            result = Label("", false),
            dpi = AddonNumber(50, 32000, 800, "DPI myszy"),
            sens = AddonNumber(0.001m, 100, 1, "Czułość w grze")
        };
        // The profiles are loaded after the initializer because they need colorFile, which is set
        // there.
        page.colorProfiles = LoadNamedProfiles<DesktopColorProfile>(page.colorFile);
        // Sensitivity allows three decimal places, with a minimum of 0.001 and an arrow step of
        // 0.05.
        page.sens.DecimalPlaces = 3;
        page.sens.Increment = 0.05m;
        page.presetPicker.DropDownStyle = ComboBoxStyle.DropDownList;
        page.presetPicker.AccessibleName = "Gotowe ustawienia koloru";
        foreach (var preset in page.builtInPresets) page.presetPicker.Items.Add(preset.Name);
        // A preset only fills the fields; nothing reaches the screen before "Zastosuj kolor".
        page.presetPicker.SelectedIndexChanged += (_, _) => { if (page.presetPicker.SelectedIndex >= 0) page.ApplyPreset(); };
        page.savedProfiles.DropDownStyle = ComboBoxStyle.DropDownList;
        page.savedProfiles.AccessibleName = "Zapisane profile koloru";
        page.profileName.AccessibleName = "Nazwa profilu koloru";
        page.RefreshSavedProfiles();
        page.dpi.ValueChanged += page.OnDpiChanged;
        page.sens.ValueChanged += page.OnSensitivityChanged;
        // Computed once at build time so the result label is filled before any change. For
        // example, 800 DPI × 1 gives 800, and 1600 × 0.5 also gives 800.
        page.UpdateEdpi();
        flow.Controls.Add(Card("Kolor całego pulpitu",
            "Nasycenie, ciepło i jasność całego obrazu (Windows Magnification API). Cofane przy zamknięciu aplikacji i w Historii.",
            AddonField("Gotowe ustawienie", page.presetPicker),
            Row(AddonField("Nasycenie %", page.saturation), AddonField("Ocieplenie", page.warmth), AddonField("Jasność %", page.brightness)),
            page.state,
            Row(Button("Zastosuj kolor", page.ApplyColor, true), Button("Przywróć poprzedni kolor", page.RestoreColor, false))));
        // The card names the same file name that colorFile is built from.
        flow.Controls.Add(Card("Profile koloru", "Twoje ustawienia koloru w Data/" + ColorProfilesFile + ". Wczytanie wypełnia pola; zastosujesz je przyciskiem powyżej.",
            AddonField("Profil", page.savedProfiles), AddonField("Nazwa", page.profileName),
            Row(Button("Zapisz profil", page.SaveProfile, true), Button("Wczytaj", page.LoadSelectedProfile, false), Button("Usuń profil", page.DeleteSelectedProfile, false))));
        flow.Controls.Add(Card("Kalkulator czułości (eDPI)", "eDPI = DPI × czułość w grze. Nie zmienia ustawień myszy.",
            Row(AddonField("DPI myszy", page.dpi), AddonField("Czułość w grze", page.sens)), page.result));
    }
}
