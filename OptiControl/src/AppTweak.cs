namespace OptiControl;

/// <summary>
/// One app setting of the catalog: Location is a file path (with %VARIABLES%) or an HKCU key,
/// Key the JSON key, prefs key or registry value name, and Value the text written for the
/// optimized state. Processes are the app's process names that must be closed before its file is
/// changed.
/// </summary>
public sealed record AppTweak(string Id, string App, string Title, string Description, AppTweakKind Kind,
    string Location, string Key, string Value, params string[] Processes);
