using System.Text.Json.Serialization;

namespace OptiControl;

public sealed partial record StartupIdentity
{
    /// <summary>One text naming the entry, for comparing rows and keying journals.</summary>
    [JsonIgnore] public string Key => $"{Type}:{Scope}:{Path}:{Name}:{View}";
}

/// <summary>
/// One startup entry as listed: its name, identity and command line, who published it, whether it
/// is on by default for the user (the app's own rows), a description and the source shown in the
/// list. CanChange tells whether the entry may be switched from the app. A row of type "error"
/// carries the read error in Command.
/// </summary>
public sealed record StartupEntry(string Name, StartupIdentity Identity, string Command, string? Publisher, bool Default, string? Description, string Source)
{
    /// <summary>A listed row: the name comes from the identity.</summary>
    public StartupEntry(StartupIdentity identity, string command, string source, bool canChange)
        : this(identity.Name, identity, command, null, false, null, source) => CanChange = canChange;

    public bool CanChange { get; init; }

    /// <summary>What the row means, without display text: identity, command and default state.</summary>
    public string SemanticFingerprint => $"{Identity.Key}|{CommandLine.Normalize(Command)}|default={Default}";
}

/// <summary>What an app-owned startup command is for and which owner maintains it.</summary>
public sealed record StartupMetadata(string Role, string Owner, string Argument)
{
    /// <summary>The wizard's game-session row, which applies the chosen CPU set at logon.</summary>
    public static readonly StartupMetadata WizardCommand = new("UseSet", "wizard", "--wizard-session");
    /// <summary>The full-screen game detector started with Windows.</summary>
    public static readonly StartupMetadata DetectorCommand = new("Detector", "startup", "--startup");
}

/// <summary>A startup entry the app installed itself, with the metadata of its command.</summary>
public sealed record InstalledStartup(string Name, StartupIdentity Identity, string Command, StartupMetadata Metadata, string? Publisher, bool Default, string? Description, string Source)
{
    /// <summary>Key of the durable marker left when this entry loses its liveness.</summary>
    public string PendingKey => $"err:{Identity.Scope}:{Identity.Name}:{Metadata.Role}:{Metadata.Owner}";
}
