namespace OptiControl;

/// <summary>
/// Visibility of the Explorer shell windows captured when the session started. The target id is
/// the JSON list of those windows, so the history can rebuild it after a restart. The state is a
/// JSON array with one entry per captured window: true shown, false hidden, null when the window is
/// gone (Explorer restarted). Only captured windows that still exist are ever touched.
/// </summary>
public sealed class DesktopVisibilityTarget(string windows, IDesktopVisibilityApi api) : IChangeTarget
{
    private readonly ShellWindow[] captured = Json.Decode<ShellWindow[]>(windows);

    public string Kind => "desktop-visibility";
    public string Target => windows;
    public string Title => "Ukrycie pulpitu i paska zadań na czas gry";
    public bool RequiresAdmin => false;
    public bool HasEnded => !captured.Any(api.Alive);
    public string EndedDetail => "Okna powłoki z początku sesji już nie istnieją (Explorer uruchomił się ponownie). Nowych okien nie zmieniono.";

    /// <summary>The state that hides every captured window.</summary>
    public string Hidden() => Json.Encode(captured.Select(_ => (bool?)false).ToArray());

    public string Read() => Json.Encode(captured.Select(w => api.Alive(w) ? api.Visible(w) : (bool?)null).ToArray());

    public void Validate(string state)
    {
        if (Json.Decode<bool?[]>(state).Length != captured.Length) throw new ArgumentException("Stan nie pasuje do zapisanych okien powłoki.");
    }

    public void Write(string state)
    {
        Validate(state);
        var wanted = Json.Decode<bool?[]>(state);
        for (var i = 0; i < captured.Length; i++)
            if (wanted[i] is { } visible && api.Alive(captured[i]) && api.Visible(captured[i]) != visible)
                api.SetVisible(captured[i], visible);
    }

    /// <summary>A window gone on either side has no visibility to compare, so it does not count.</summary>
    public bool Equivalent(string a, string b)
    {
        var left = Json.Decode<bool?[]>(a);
        var right = Json.Decode<bool?[]>(b);
        return left.Length == right.Length && left.Zip(right, (x, y) => x is null || y is null || x == y).All(same => same);
    }
}
