/*
 * Lets a user build a list of program names or pick one running program, and turns profile
 * documents into planned per-user registry changes. The dialog fills its left list from what
 * `Scanner` returns and its right list from `chosen`. Both lists are rebuilt together because the
 * left one hides names that are already chosen. `OptiProfileManager.Preview` validates a document,
 * resolves each setting to a desired state and keeps only the changes that differ from the current
 * registry and clash with no pending history record. `ApplyProfile` hands that plan to
 * `ChangeManager.ApplyBatch`, and `CaptureCurrent` reads the registry back into a schema 2
 * document.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OptiControl;

// Dialog do wpisywania programów do list.
// Lewa kolumna: działające programy. Prawa: Twoja lista i ręczny wpis.
internal sealed partial class ProgramListDialog : Form
{
    /// <summary>
    /// When true, the dialog picks one program: the left list keeps already chosen names, and the
    /// right list and its title are left untouched.
    /// </summary>
    private readonly bool single;
    private readonly List<RunningApp> running = new();
    /// <summary>
    /// Names on the user's list, used both to hide left entries and to fill the right list.
    /// </summary>
    private readonly List<string> chosen;
    private readonly ProgramRows left;
    private readonly ProgramRows right;
    private readonly TextBox leftSearch;
    private readonly TextBox rightSearch;
    private readonly TextBox manual;
    private readonly Label leftTitle;
    private readonly Label rightTitle;
    private readonly Label hint;
    private readonly CheckBox all;

    /// <summary>
    /// Returns a copy, so callers cannot change the dialog's own list through it.
    /// </summary>
    public List<string> Result => chosen.ToList();

    internal ProgramRows LeftRows => left;
    internal ProgramRows RightRows => right;
    internal TextBox ManualInput => manual;

    // Program wybrany w trybie pojedynczym
    public RunningApp? Picked { get; private set; }

    // Źródło listy programów.
    internal Func<bool, List<RunningApp>>? Scanner { get; set; }

    /// <summary>
    /// Clears `running` before scanning, so a failed scan leaves the left list empty with the error
    /// text in `hint`. Only `InvalidOperationException` and `Win32Exception` are caught; other
    /// exceptions propagate. The checkbox state is passed to `Scanner`, which must be set before
    /// this runs.
    /// </summary>
    private void Rescan()
    {
        running.Clear();
        try
        {
            running.AddRange(Scanner!(all.Checked));
            hint.Text = "";
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            hint.Text = e.Message;
        }

        // The left list depends on `chosen`, so both lists are refreshed after every scan.
        FillLeft();
        FillRight();
    }

    // Szukanie bez rozróżniania wielkości liter
    private static bool Match(string text, string query) =>
        query.Length == 0 || text.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    private void FillLeft()
    {
        var q = leftSearch.Text.Trim();
        left.BeginUpdate();
        left.Items.Clear();
        // In list mode, a running app already on the list is hidden, compared case-insensitively,
        // so "game.exe" on the list hides "Game.exe". The filter text may match either the window
        // title or the name.
        foreach (var a in running.Where(a =>
            (single || !chosen.Contains(a.Name, StringComparer.OrdinalIgnoreCase))
            && (Match(a.Title, q) || Match(a.Name, q))))
            left.Items.Add(a);
        left.EndUpdate();
        // The count is of the filtered entries actually shown.
        leftTitle.Text = $"{UiText.Translate(single ? "Wybierz grę lub program" : "Działające programy")} ({left.Items.Count})";
    }

    private void FillRight()
    {
        if (single)
            return;
        var q = rightSearch.Text.Trim();
        right.BeginUpdate();
        right.Items.Clear();
        foreach (var name in chosen.Where(n => Match(n, q)))
            right.Items.Add(name);
        right.EndUpdate();
        // This count is the whole list, not the filtered one: with 5 names and 2 shown, the title
        // still ends in (5).
        rightTitle.Text = $"{UiText.Translate("Twoja lista")} ({chosen.Count})";
    }
}

public static class OptiProfileManager
{
    /// <summary>
    /// Validation runs first, so a bad document throws before any registry read. Each candidate
    /// then goes through `Add`, which drops changes already in effect.
    /// </summary>
    public static IReadOnlyList<PlannedChange> Preview(
        ChangeManager changes,
        OptiProfileDocument doc,
        IUserRegistry? registry = null)
    {
        var r = registry ?? new NativeUserRegistry();
        ValidateDocument(doc, r);
        var plan = new List<PlannedChange>();
        // Dokładne stany z profilu mają pierwszeństwo; bez nich stan
        // wynika z flag optymalizacji.
        var orderedSettings = doc.ExactUserSettings is { Count: > 0 }
            ? doc.ExactUserSettings.Select(p => (p.Key, p.Value))
            : (doc.OptimizedSettings ?? new Dictionary<string, bool>()).Select(p => (p.Key, p.Value
                ? UserSettingTarget.Settings.Single(s => s.Id == p.Key).OptimizedState()
                : UserSettingTarget.Settings.Single(s => s.Id == p.Key).NormalState()));
        // Each `id` is resolved with `Single`, which throws unless exactly one setting has it.
        // `ValidateDocument` has already rejected unknown ids in both maps. A legacy flag of true
        // maps to `OptimizedState`, and false maps to `NormalState`.
        foreach (var (id, state) in orderedSettings)
        {
            var setting = UserSettingTarget.Settings.Single(s => s.Id == id);
            // States are serialized with `Json.Encode`, the string form that targets validate and
            // compare.
            Add(changes, new UserSettingTarget(id, r), Json.Encode(state),
                setting.Description, setting.RestartNote, plan);
        }

        // An exact state wins over the flag. For example, with no exact state and the flag set to
        // false, the desired value is `DisabledState`.
        if (doc.ExactClassicContextMenu is not null || doc.ClassicContextMenu.HasValue)
        {
            var desired = doc.ExactClassicContextMenu is not null
                ? Json.Encode(doc.ExactClassicContextMenu)
                : doc.ClassicContextMenu!.Value
                    ? ClassicContextMenuTarget.EnabledState()
                    : ClassicContextMenuTarget.DisabledState();
            Add(changes, new ClassicContextMenuTarget(r), desired,
                "Zmiana menu kontekstowego Eksploratora dla bieżącego użytkownika.",
                "Może wymagać restartu Eksploratora lub przelogowania.", plan);
        }

        // An empty plan means every setting already matches the profile.
        return plan.AsReadOnly();
    }

    /// <summary>
    /// The plan is rebuilt here rather than reused, so the recorded "before" values reflect the
    /// registry at apply time. The result is whatever `ApplyBatch` returns.
    /// </summary>
    public static int ApplyProfile(
        ChangeManager changes,
        OptiProfileDocument doc,
        IUserRegistry? registry = null)
    {
        var plan = Preview(changes, doc, registry);
        return changes.ApplyBatch(plan, "");
    }

    public static void ValidateDocument(OptiProfileDocument doc, IUserRegistry? registry = null)
    {
        // Checked first, because every later rule dereferences `doc`.
        if (doc is null) throw new ArgumentException("Brak dokumentu profilu (null).");
        if (doc.SchemaVersion is not (1 or 2))
            throw new ArgumentException($"Nieobsługiwana wersja profilu: {doc.SchemaVersion}");
        // Exact states exist only in version 2, so a version 1 document that carries them is
        // rejected.
        if (doc.SchemaVersion == 1 && (doc.ExactUserSettings != null || doc.ExactClassicContextMenu != null))
            throw new ArgumentException("Dokładne stany ustawień wymagają wersji profilu 2.");
        if (string.IsNullOrWhiteSpace(doc.Name) || doc.Name.Length > 80)
            throw new ArgumentException("Nazwa profilu musi zawierać 1–80 znaków.");
        var r = registry ?? new NativeUserRegistry();
        // An empty exact dictionary counts as absent. A document whose maps are all empty and
        // whose flag is null is rejected.
        bool hasExact = (doc.ExactUserSettings?.Count > 0) || doc.ExactClassicContextMenu is not null;
        bool hasLegacy = (doc.OptimizedSettings?.Count > 0) || doc.ClassicContextMenu is not null;
        if (!hasExact && !hasLegacy)
            throw new ArgumentException("Profil nie zawiera żadnych ustawień do zastosowania.");

        // Each exact entry needs a known id, a structurally valid state and acceptance by its own
        // target in encoded form.
        if (doc.ExactUserSettings is not null)
            foreach (var pair in doc.ExactUserSettings)
            {
                if (!UserSettingTarget.Settings.Any(s => s.Id == pair.Key))
                    throw new ArgumentException($"Nieznany identyfikator ustawienia w profilu: {pair.Key}");
                RegistryHiveHelper.ValidateStructuralState(pair.Value);
                new UserSettingTarget(pair.Key, r).Validate(Json.Encode(pair.Value));
            }

        // Legacy values are plain booleans, so only their keys need checking.
        if (doc.OptimizedSettings is not null)
            foreach (var pair in doc.OptimizedSettings)
            {
                if (!UserSettingTarget.Settings.Any(s => s.Id == pair.Key))
                    throw new ArgumentException($"Nieznany identyfikator ustawienia w presecie: {pair.Key}");
            }

        if (doc.ExactClassicContextMenu is not null)
        {
            // Enforces the key nesting: the InprocServer32 key requires the CLSID key, and an
            // existing default value requires the InprocServer32 key.
            if (doc.ExactClassicContextMenu.InprocKeyPresent && !doc.ExactClassicContextMenu.ClsidKeyPresent)
                throw new ArgumentException("Uszkodzony stan ClassicContextMenu w profilu.");
            RegistryHiveHelper.ValidateStructuralState(doc.ExactClassicContextMenu.DefaultValue);
            if (doc.ExactClassicContextMenu.DefaultValue.Exists && !doc.ExactClassicContextMenu.InprocKeyPresent)
                throw new ArgumentException("Wartość menu kontekstowego wymaga klucza InprocServer32.");
            new ClassicContextMenuTarget(r).Validate(Json.Encode(doc.ExactClassicContextMenu));
            // With an exact menu state present, the legacy flag is not validated, matching the
            // precedence used in `Preview`.
            return;
        }

        if (doc.ClassicContextMenu.HasValue)
            new ClassicContextMenuTarget(r).Validate(
                doc.ClassicContextMenu.Value
                    ? ClassicContextMenuTarget.EnabledState()
                    : ClassicContextMenuTarget.DisabledState());
    }

    /// <summary>
    /// Fills both the exact and the legacy maps from the same reads, so the derived flags agree
    /// with the exact states. `Preview` uses the exact map whenever it is non-empty.
    /// </summary>
    public static OptiProfileDocument CaptureCurrent(string name, IUserRegistry? registry = null)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80)
            throw new ArgumentException("Podaj nazwę profilu (1–80 znaków).");
        var r = registry ?? new NativeUserRegistry();
        var document = new OptiProfileDocument
        {
            SchemaVersion = 2, Name = name.Trim(),
            ExactUserSettings = new Dictionary<string, RegistryState>(),
            OptimizedSettings = new Dictionary<string, bool>()
        };

        foreach (var setting in UserSettingTarget.Settings)
        {
            var state = r.Read(setting);
            document.ExactUserSettings[setting.Id] = state;
            document.OptimizedSettings[setting.Id] = setting.IsOptimized(state);
        }

        // The target returns JSON text, which is decoded back into the typed state.
        document.ExactClassicContextMenu = Json.Decode<ClassicContextMenuState>(
            new ClassicContextMenuTarget(r).Read())!;
        // The flag is true only when the InprocServer32 key is present and its default value
        // exists.
        document.ClassicContextMenu = document.ExactClassicContextMenu.InprocKeyPresent
                                       && document.ExactClassicContextMenu.DefaultValue.Exists;
        return document;
    }

    /// <summary>
    /// The presets are schema 1, so they carry flags only. The last preset sets every known setting
    /// to false, which means `NormalState` for each, plus the disabled context menu state.
    /// </summary>
    public static IReadOnlyDictionary<string, OptiProfileDocument> BuiltInPresets { get; } = new Dictionary<string, OptiProfileDocument>
    {
        ["Gracz · Bezpieczny profil HKCU"] = new OptiProfileDocument
        {
            SchemaVersion = 1, Name = "Gracz · Bezpieczny profil HKCU",
            OptimizedSettings = new Dictionary<string, bool>
            {
                ["game-mode"] = true, ["mouse-speed"] = true,
                ["keyboard-layout-hotkey"] = true, ["keyboard-language-hotkey"] = true,
                ["keyboard-switch-layout-hotkey"] = true,
                ["background-capture"] = true, ["app-capture"] = true,
                ["gameconfig-dvr"] = true, ["fso-behavior-mode"] = true,
                ["fso-honor-user"] = true, ["menu-show-delay"] = true,
                ["taskbar-transparency"] = true, ["taskbar-animations"] = true,
                ["taskbar-end-task"] = true, ["widgets-taskbar"] = true,
                ["copilot-taskbar"] = true
            }
        },
        ["Czysty Pulpit i Eksplorator Windows 11"] = new OptiProfileDocument
        {
            SchemaVersion = 1, Name = "Czysty Pulpit i Eksplorator Windows 11",
            OptimizedSettings = new Dictionary<string, bool>
            {
                ["taskbar-end-task"] = true, ["start-recommendations"] = true,
                ["search-highlights"] = true, ["copilot-taskbar"] = true,
                ["widgets-taskbar"] = true, ["explorer-show-ext"] = true
            }
        },
        ["Standardowy Windows (Domyślne HKCU)"] = new OptiProfileDocument
        {
            SchemaVersion = 1, Name = "Standardowy Windows (Domyślne HKCU)",
            OptimizedSettings = UserSettingTarget.Settings.ToDictionary(s => s.Id, _ => false),
            ClassicContextMenu = false
        }
    };

    /// <summary>
    /// Builds one plan entry, or none when the current value already matches. A pending history
    /// record for the same kind and target is accepted only when its status is "Applied" and the
    /// registry still holds what it wrote; its `Id` is then kept on the entry.
    /// </summary>
    private static void Add(
        ChangeManager changes,
        IChangeTarget target,
        string desired,
        string effect,
        string restart,
        List<PlannedChange> plan)
    {
        // Validation happens before the read, so an invalid desired state throws even when nothing
        // would change.
        target.Validate(desired);
        var before = target.Read();
        if (target.Equivalent(before, desired)) return;
        var owner = changes.Store.Records
            .SingleOrDefault(r => r.Pending && r.Kind == target.Kind && r.Target == target.Target);
        // For example, a pending record that is not "Applied", or one whose written value has
        // since been changed in the registry, stops the whole preview.
        if (owner is not null &&
            (owner.Status != "Applied" || !target.Equivalent(before, owner.Desired)))
            throw new InvalidOperationException("Najpierw wyjaśnij zmianę w Historii: " + target.Title);
        // Any pending record on one of the target's alias (kind, target) pairs blocks the change
        // until that record is undone.
        var aliases = target.ConflictsWith.ToHashSet();
        var conflict = changes.Store.Records.FirstOrDefault(r =>
            r.Pending && aliases.Contains((r.Kind, r.Target)));
        if (conflict is not null)
            throw new InvalidOperationException("Najpierw cofnij nakładającą się zmianę: "
                + target.Title + "\n" + ChangeOwners.ChangedBy(conflict));
        // `owner?.Id` is null when no pending record covers this target.
        plan.Add(new PlannedChange(target, before, desired, owner?.Id, effect, restart));
    }
}
