using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace OptiControl;

/// <summary>
/// The application settings as one JSON file: the startup choices, app-level module flags and the
/// wizard section. Sections this build does not know (e.g. a legacy "response_plan") are kept.
/// </summary>
public sealed class AppSettings
{
    public int Version { get; set; } = SettingsStore.CurrentVersion;
    public WizardSettings? Wizard { get; set; }
    public StartupSettings Startup { get; set; } = new();
    /// <summary>App-level feature flags by name, e.g. "usb-suspend" in older files.</summary>
    public Dictionary<string, bool> Modules { get; set; } = new(StringComparer.Ordinal);
    /// <summary>True when the loaded file held a wizard section that was adopted.</summary>
    [JsonIgnore] public bool HasStoredWizard { get; internal set; }
    public bool HasModule(string name) =>
        Modules.TryGetValue(name, out var on) && on || Wizard?.Modules.ContainsKey(name) == true;
}

public sealed class StartupSettings
{
    /// <summary>Off by default: the game detector starts with Windows only after an explicit choice.</summary>
    public bool RunGameDetectorAtStartup { get; set; }
}

/// <summary>
/// Reads and writes AppSettings. Writes go to a flushed temporary file that is then swapped in.
/// A wizard section is adopted on load only when the file is in the current format (files of
/// version 1 predate the wizard; a full Save migrates them) or when this store saved that exact
/// wizard in this session; a sealed wizard must also carry a valid seal from the secret store.
/// While open, the store holds an exclusive lock file next to the settings file.
/// </summary>
public sealed class SettingsStore : IDisposable
{
    public const int CurrentVersion = 2;
    /// <summary>Set together with the startup detector, so the uninstaller removes that startup entry.</summary>
    public const string AutomaticUnregisterModule = "automatic-unregister";
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = null,
        WriteIndented = true,
    };

    readonly string path;
    readonly SettingsSecretStore secrets;
    readonly object gate = new();
    FileStream? lockFile;
    string? confirmedWizard;

    public SettingsStore(string path, SettingsSecretStore secrets)
    {
        this.path = Path.GetFullPath(path);
        this.secrets = secrets;
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
        try { lockFile = new FileStream(this.path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) { throw new InvalidOperationException("Plik ustawień jest już otwarty przez inną instancję OptiControl.", error); }
    }

    public AppSettings Load()
    {
        lock (gate)
        {
            ThrowIfDisposed();
            if (!File.Exists(path)) return new AppSettings();
            var root = ReadRoot();
            var settings = new AppSettings
            {
                Version = root["version"] is JsonValue version ? version.GetValue<int>() : CurrentVersion,
                Startup = root["startup"] is JsonObject startup ? startup.Deserialize<StartupSettings>(Options) ?? new() : new(),
            };
            if (root["modules"] is JsonObject modules)
                foreach (var item in modules)
                    if (item.Value is JsonValue flag && flag.TryGetValue<bool>(out var on)) settings.Modules[item.Key] = on;
            // An empty string or null stands for "no wizard", never for a default one.
            if (root["wizard"] is JsonObject section)
            {
                var wizard = section.Deserialize<WizardSettings>(Options) ?? throw new InvalidDataException("Brak sekcji kreatora.");
                ValidateWizard(wizard);
                var text = Canonical(wizard);
                var sealOk = root["wizard_seal"] is not JsonValue seal || secrets.Verify(text, seal.GetValue<string>());
                var adopted = text == confirmedWizard || settings.Version >= CurrentVersion && sealOk;
                settings.Wizard = adopted ? wizard : null;
                settings.HasStoredWizard = adopted;
            }
            return settings;
        }
    }

    public void Save(AppSettings settings)
    {
        lock (gate)
        {
            ThrowIfDisposed();
            var root = ExistingRoot();
            // A full save migrates a legacy file to the current format; a wizard-only save does not.
            root["version"] = CurrentVersion;
            root["startup"] = JsonSerializer.SerializeToNode(settings.Startup, Options);
            var modules = root["modules"] as JsonObject ?? new JsonObject();
            foreach (var item in settings.Modules) modules[item.Key] = item.Value;
            if (settings.Startup.RunGameDetectorAtStartup) modules[AutomaticUnregisterModule] = true;
            root["modules"] = modules;
            if (settings.Wizard is not null) PutWizard(root, settings.Wizard);
            Write(root);
        }
    }

    public void SaveWizard(WizardSettings wizard)
    {
        lock (gate)
        {
            ThrowIfDisposed();
            var root = ExistingRoot();
            PutWizard(root, wizard);
            Write(root);
        }
    }

    public async Task SaveWizardAsync(WizardSettings wizard, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        await Task.Run(() => SaveWizard(wizard), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the current file to another installation. The wizard seal is renewed with the
    /// target's secret store, or dropped when the copy has none.
    /// </summary>
    public async Task CloneToAsync(string target, SettingsSecretStore? targetSecrets, CancellationToken token = default)
    {
        JsonObject root;
        lock (gate) { ThrowIfDisposed(); root = File.Exists(path) ? ReadRoot() : new JsonObject { ["version"] = CurrentVersion }; }
        root.Remove("wizard_seal");
        if (targetSecrets is not null && root["wizard"] is JsonObject section)
            root["wizard_seal"] = targetSecrets.Seal(Canonical(section.Deserialize<WizardSettings>(Options)!));
        var full = Path.GetFullPath(target);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var bytes = Encoding.UTF8.GetBytes(root.ToJsonString(Options));
        var tmp = full + ".tmp";
        using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
        {
            await file.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
            await file.FlushAsync(token).ConfigureAwait(false);
        }
        File.Move(tmp, full, true);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (lockFile is null) return;
            lockFile.Dispose(); lockFile = null;
            try { File.Delete(path + ".lock"); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    void ThrowIfDisposed() { if (lockFile is null) throw new ObjectDisposedException(nameof(SettingsStore)); }

    static string Canonical(WizardSettings wizard) => JsonSerializer.Serialize(wizard, Options);

    /// <summary>Rejects module names and option ids the catalogue does not know, instead of dropping them.</summary>
    static void ValidateWizard(WizardSettings wizard)
    {
        if (wizard.Modules is null) throw new InvalidDataException("Uszkodzona sekcja kreatora.");
        foreach (var item in wizard.Modules)
        {
            if (!WizardCatalog.ModuleKnown(item.Key) || item.Value?.Selected is null) throw new InvalidDataException("Nieznany moduł kreatora: " + item.Key);
            foreach (var id in item.Value.Selected)
                if (!ModuleStates.KnownOption(id)) throw new InvalidDataException("Nieznana opcja kreatora: " + id);
        }
        if (wizard.GuidePages is < 0) throw new InvalidDataException("Nieprawidłowa liczba stron przewodnika.");
    }

    void PutWizard(JsonObject root, WizardSettings wizard)
    {
        ValidateWizard(wizard);
        var text = Canonical(wizard);
        root["wizard"] = JsonNode.Parse(text);
        root["wizard_seal"] = secrets.Seal(text);
        confirmedWizard = text;
    }

    /// <summary>
    /// An unreadable file is moved aside before the error is raised, so the next load starts from
    /// defaults instead of failing again, and the damaged bytes stay available.
    /// </summary>
    JsonObject ReadRoot()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new JsonException("Plik ustawień nie zawiera obiektu JSON.");
        }
        catch (JsonException error)
        {
            var kept = path + ".corrupt";
            File.Copy(path, kept, true);
            File.Delete(path);
            throw new InvalidOperationException($"Plik ustawień był uszkodzony (przerwany uruchomieniowy zapis?). Kopię zachowano jako {kept}; ustawienia zostaną zapisane od nowa.", error);
        }
    }

    /// <summary>The file as it is now, or a new current-format root; a legacy version is kept as it is.</summary>
    JsonObject ExistingRoot()
    {
        JsonObject root;
        try { root = File.Exists(path) ? ReadRoot() : new JsonObject(); }
        catch (InvalidOperationException) { root = new JsonObject(); }
        if (root["version"] is null) root["version"] = CurrentVersion;
        return root;
    }

    void Write(JsonObject root)
    {
        var tmp = path + ".tmp";
        var bytes = Encoding.UTF8.GetBytes(root.ToJsonString(Options));
        using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            file.Write(bytes, 0, bytes.Length); file.Flush(true);
        }
        File.Move(tmp, path, true);
    }
}
