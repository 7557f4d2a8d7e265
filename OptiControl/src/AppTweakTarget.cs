/*
 * Applies one catalog tweak through the IChangeTarget contract, with every state passed around as
 * an encoded AppTweakState. Read produces the current state from one of three sources: an HKCU
 * DWORD, a top-level key in a JSON object file, or the first matching key=value line. Write runs
 * Validate first. It refuses to edit a file while the owning process is running, then writes the
 * desired state back to the same place. IsOptimized and Equivalent compare values
 * case-insensitively. The expand and running delegates are injected, so a caller can redirect the
 * file path and fake whether the app is running.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// Stan jednego ustawienia aplikacji z katalogu. <c>Exists</c> mówi, czy ustawienie istnieje,
/// <c>Value</c> to jego wartość zapisana tekstem.
/// </summary>
public sealed class AppTweakState
{
    /// <summary>
    /// When Exists is false the setting is absent, and Equivalent ignores Value.
    /// </summary>
    public bool Exists { get; set; }
    public string Value { get; set; } = "";
}

/// <summary>
/// Ustawienie zachowania programu do szybkiej gry: w pliku ustawień aplikacji (JSON albo linie
/// klucz=wartość) lub w zasadach przeglądarki w rejestrze (HKCU). Odczyt i zapis dotyczą tylko tej
/// jednej pozycji; plik zapisywany jest przez plik tymczasowy, a plik JSON zapisywany jest od nowa z wcięciami.
/// </summary>
public sealed class AppTweakTarget : IChangeTarget
{
    private readonly AppTweak tweak;
    private readonly Func<string, string> expand;
    /// <summary>
    /// Receives the tweak's process names and reports whether the app is running.
    /// </summary>
    private readonly Func<string[], bool> running;

    /// <summary>
    /// Environment variables in Location are expanded. The app counts as running if
    /// GetProcessesByName finds at least one process for any of the names.
    /// </summary>
    public AppTweakTarget(string id)
        : this(AppTweakCatalog.Get(id), Environment.ExpandEnvironmentVariables,
            names => names.Any(n => Process.GetProcessesByName(n).Length > 0))
    {
    }

    /// <summary>One catalog tweak against a given settings file, with the app's running state given.</summary>
    internal AppTweakTarget(string id, string path, Func<bool> running)
        : this(AppTweakCatalog.Get(id), _ => path, _ => running())
    {
    }

    internal AppTweakTarget(AppTweak tweak, Func<string, string> expand, Func<string[], bool> running)
    {
        this.tweak = tweak;
        this.expand = expand;
        this.running = running;
    }

    public string Kind => "app-tweak";
    public string Target => tweak.Id;
    public string Title => tweak.App + ": " + tweak.Title;
    public bool RequiresAdmin => false;
    public bool HasEnded => false;

    /// <summary>
    /// For chrome-background this produces Exists = true with Value "0".
    /// </summary>
    public string Optimized() => Json.Encode(new AppTweakState { Exists = true, Value = tweak.Value });
    public bool IsOptimized(string state)
    {
        var current = Json.Decode<AppTweakState>(state);
        // The comparison ignores case, so a read value of "FALSE" still counts as optimized
        // against "false".
        return current.Exists && string.Equals(current.Value, tweak.Value, StringComparison.OrdinalIgnoreCase);
    }

    public string Read()
    {
        // The path is computed for every kind, but the registry branch never uses it.
        var path = expand(tweak.Location);
        switch (tweak.Kind)
        {
            case AppTweakKind.UserRegistryDword:
                {
                    var value = RegistryHiveHelper.ReadValue(Registry.CurrentUser, tweak.Location, tweak.Key);
                    // A missing value, or one that is not a DWORD (such as a string "0"), reads as
                    // absent. A DWORD is reported as its decimal text in the invariant culture.
                    return Json.Encode(!value.Exists || value.Kind != RegistryKind.Dword
                        ? new AppTweakState()
                        : new AppTweakState { Exists = true, Value = Json.Decode<int>(value.Data).ToString(System.Globalization.CultureInfo.InvariantCulture) });
                }
            case AppTweakKind.JsonKey:
                {
                    if (!File.Exists(path)) return Json.Encode(new AppTweakState());
                    // A missing file reads as absent. Malformed JSON throws from Parse, and a root
                    // that is not an object throws InvalidDataException.
                    var document = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                        ?? throw new InvalidDataException("Plik ustawień nie jest obiektem JSON.");
                    // An explicit JSON null counts as absent. The value is kept as raw JSON text,
                    // so a boolean reads as false and a string keeps its quotes.
                    return Json.Encode(document.TryGetPropertyValue(tweak.Key, out var value) && value is not null
                        ? new AppTweakState { Exists = true, Value = value.ToJsonString() }
                        : new AppTweakState());
                }
            default:
                if (!File.Exists(path)) return Json.Encode(new AppTweakState());
                // Only the text before the first "=" is the key, and it must match
                // case-sensitively. For example, "ui.hardware_acceleration = false" gives the
                // value "false". A line that starts with "=" is skipped because at must be above
                // 0.
                foreach (var line in File.ReadAllLines(path))
                {
                    var at = line.IndexOf('=');
                    if (at > 0 && line[..at].Trim() == tweak.Key)
                        return Json.Encode(new AppTweakState { Exists = true, Value = line[(at + 1)..].Trim() });
                }
                return Json.Encode(new AppTweakState());
        }
    }

    public void Write(string state)
    {
        // Validation comes first, so a bad state throws before any registry value or file is
        // touched.
        Validate(state);
        var desired = Json.Decode<AppTweakState>(state);
        var path = expand(tweak.Location);
        // Aplikacja nadpisuje swoje ustawienia przy zamykaniu, więc jej pliku nie zmieniamy, gdy działa.
        if (tweak.Kind != AppTweakKind.UserRegistryDword && tweak.Processes.Length > 0 && running(tweak.Processes))
            throw new InvalidOperationException("Zamknij " + tweak.App + " (także z zasobnika przy zegarze) i spróbuj ponownie — program nadpisuje swoje ustawienia przy zamykaniu.");

        switch (tweak.Kind)
        {
            case AppTweakKind.UserRegistryDword:
                // When the state is absent, a RegistryState with Exists = false is handed to the
                // helper instead of a DWORD.
                RegistryHiveHelper.WriteValue(Registry.CurrentUser, tweak.Location, tweak.Key,
                    desired.Exists ? RegistryState.Dword(int.Parse(desired.Value, System.Globalization.CultureInfo.InvariantCulture)) : new RegistryState { Exists = false });
                break;

            case AppTweakKind.JsonKey:
                {
                    // A missing file starts from an empty object. An existing file must hold a
                    // JSON object.
                    var document = File.Exists(path)
                        ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                            ?? throw new InvalidDataException("Plik ustawień nie jest obiektem JSON.")
                        : new JsonObject();
                    // The value is parsed as JSON, so the text "false" is stored as a boolean, not
                    // a string. The other keys are kept, but the whole file is reformatted with
                    // indentation.
                    if (desired.Exists) document[tweak.Key] = JsonNode.Parse(desired.Value);
                    else document.Remove(tweak.Key);
                    Save(path, document.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    break;
                }

            default:
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
                // Only the first line with a matching key is replaced or removed. Any later
                // duplicates stay, and a key that is not found is appended at the end.
                var at = lines.FindIndex(l => { var e = l.IndexOf('='); return e > 0 && l[..e].Trim() == tweak.Key; });
                if (desired.Exists)
                {
                    var line = tweak.Key + "=" + desired.Value;
                    if (at >= 0) lines[at] = line; else lines.Add(line);
                }
                else if (at >= 0) lines.RemoveAt(at);
                // Lines are always joined with "\n", whatever line endings the file had. A
                // trailing newline is added only if at least one line remains, so an empty list
                // writes an empty file.
                Save(path, string.Join("\n", lines) + (lines.Count > 0 ? "\n" : ""));
                break;
        }
    }

    /// <summary>
    /// Creates the parent folder, writes the full text beside the target, and then moves it over
    /// the target. An interrupted write therefore leaves the old file, not a truncated one.
    /// </summary>
    private static void Save(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".opticontrol.tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    public void Validate(string state)
    {
        var desired = Json.Decode<AppTweakState>(state);
        // An absent state is always valid for every kind.
        if (!desired.Exists) return;
        if (tweak.Kind == AppTweakKind.UserRegistryDword && !int.TryParse(desired.Value, out _))
            throw new ArgumentException("Wartość rejestru musi być liczbą.");
        // Parse throws on invalid JSON, so Write never stores text it could not read back.
        if (tweak.Kind == AppTweakKind.JsonKey) JsonNode.Parse(desired.Value);
        // This applies to every kind. It stops one value from adding extra key=value lines to a
        // prefs file.
        if (desired.Value.Contains('\n') || desired.Value.Contains('\r'))
            throw new ArgumentException("Wartość nie może mieć wielu linii.");
    }

    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<AppTweakState>(a);
        var y = Json.Decode<AppTweakState>(b);
        // Two absent states are equal whatever their Value holds.
        return x.Exists == y.Exists && (!x.Exists || string.Equals(x.Value, y.Value, StringComparison.OrdinalIgnoreCase));
    }
}
