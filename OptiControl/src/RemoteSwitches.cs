namespace OptiControl;

/// <summary>
/// One option switched off by the authors: Reason is shown to the user, and the optional build
/// range (inclusive at both ends) limits it to some Windows builds.
/// </summary>
public sealed record DisabledOption(string Id, string Reason, int? FromBuild, int? ToBuild)
{
    public bool Applies(int build) => (FromBuild is null || build >= FromBuild) && (ToBuild is null || build <= ToBuild);
}

/// <summary>
/// Options the authors switched off remotely for this Windows build. The list comes from the
/// signed update manifest kept in the data folder; a missing, edited or unverifiable file switches
/// nothing off.
/// </summary>
public sealed class RemoteSwitches(IReadOnlyList<DisabledOption> options, int build)
{
    public const string FileName = "remote-switches.oc1";
    public static RemoteSwitches None { get; } = new([], 0);

    /// <summary>The reason the option is switched off on this build, or null when it is not.</summary>
    public string? Disabled(string id) => options.FirstOrDefault(o => o.Id == id && o.Applies(build))?.Reason;

    /// <summary>
    /// Reads the stored signed manifest and trusts it only when its signature verifies with the
    /// update channel's public key (or the key given).
    /// </summary>
    public static RemoteSwitches Load(string directory, string? publicKey = null)
    {
        publicKey ??= UpdateConfig.PublicKey;
        var path = Path.Combine(directory, FileName);
        if (string.IsNullOrEmpty(publicKey) || !File.Exists(path)) return None;
        var manifest = UpdateManifestCodec.Verify(File.ReadAllText(path), publicKey, out _);
        return manifest is null ? None : new RemoteSwitches(manifest.Disabled, Environment.OSVersion.Version.Build);
    }
}
