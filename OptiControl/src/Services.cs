/*
 * Change-target doubles. ProbeTarget forwards identity, admin and conflict data to a wrapped
 * target, but Read returns fixed baseline states per kind and Write throws, so a probe can read
 * without changing anything. ProbeOwnerTarget keeps its state in a public string that Write
 * replaces.
 */
namespace OptiControl;

sealed class ProbeTarget : IChangeTarget
{
    private readonly IChangeTarget real; private readonly Guid plan;
    public ProbeTarget(IChangeTarget real, Guid plan) { this.real = real; this.plan = plan; }
    public string Kind => real.Kind;
    public string Target => real.Target;
    public string Title => real.Title;
    public bool RequiresAdmin => real.RequiresAdmin;
    public bool HasEnded => false;
    /// <summary>
    /// Power reads as the empty GUID, keyboard-access and mouse give fixed encoded states, and any
    /// other kind gives a fixed JSON string literal.
    /// </summary>
    public string Read() => Kind == "power" ? Json.Encode(Guid.Empty)
        : Kind == "keyboard-access" ? Json.Encode(new KeyboardAccessState { StickyFlags = 511, FilterFlags = 127, ToggleFlags = 31 })
        : Kind == "mouse" ? Json.Encode(new MouseState { Acceleration = 1, Threshold1 = 6, Threshold2 = 10, Speed = 4 })
        : "\"probe-before\"";
    public void Write(string state) { throw new InvalidOperationException("Probe must not write"); }
    public bool Equivalent(string a, string b) { return a == b; }
    public void Validate(string state) { }
    public IEnumerable<(string, string)> ConflictsWith => real.ConflictsWith;
}

sealed class ProbeOwnerTarget : IChangeTarget
{
    public string Kind => "fixture"; public string Target => "owner"; public string Title => "Owner fixture";
    public bool RequiresAdmin => false;
    public bool HasEnded => false;
    public string Value = "1";
    public string Read() => Value;
    public void Write(string state) => Value = state;
    public bool Equivalent(string a, string b) => a == b;
}
