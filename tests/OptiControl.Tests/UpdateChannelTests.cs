/*
 * Tests the update client against a fake server: a check accepts only a manifest that verifies
 * against the client's public key and is newer, stores its disabled options for RemoteSwitches to
 * load, and the download is held to the manifest's installer hash. Wrong keys, replayed manifests
 * and an edited switch file must all disable nothing or fail.
 */
namespace OptiControl.Tests;

public class UpdateChannelTests
{
    /// <summary>
    /// Puts the SHA of the given installer bytes into the manifest, so a download passes only while
    /// the server serves exactly those bytes.
    /// </summary>
    static UpdateManifest Manifest(string version, byte[] msi, DateTime published, params DisabledOption[] disabled) =>
        new(version, published, "https://updates.invalid/OptiControl.msi", FakeUpdateServer.Sha(msi), "", disabled);

    [Fact]
    public async Task CheckTrustsOnlyASignedNewerManifestAndDownloadChecksTheInstallerHash()
    {
        var dir = TestDirectory.Create();
        var (privateKey, publicKey) = FakeUpdateServer.Keys();
        var msi = new byte[] { 1, 2, 3 };
        // Version 9.0.0 is newer than the client's 1.0.0, so the check reports Available.
        var server = new FakeUpdateServer { Msi = msi, Manifest = UpdateManifestCodec.Sign(privateKey, Manifest("9.0.0", msi, DateTime.UtcNow, new DisabledOption("game-mode", "off", null, null))) };
        var client = new UpdateClient(new HttpClient(server), "https://updates.invalid/manifest", publicKey, dir, new Version(1, 0, 0));

        var check = await client.CheckAsync();
        Assert.Equal(UpdateState.Available, check.State);
        Assert.Equal("off", RemoteSwitches.Load(dir, publicKey).Disabled("game-mode"));
        Assert.Equal(msi, File.ReadAllBytes(await client.DownloadAsync(check.Manifest!, dir)));

        // The manifest still carries the hash of the old bytes, so this download must throw.
        server.Msi = [9];
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(check.Manifest!, dir));
        // Fresh keys make a signature that the client's public key rejects.
        server.Manifest = UpdateManifestCodec.Sign(FakeUpdateServer.Keys().privateKey, Manifest("9.0.1", msi, DateTime.UtcNow));
        Assert.Equal(UpdateState.Failed, (await client.CheckAsync()).State);
        // A manifest published before the saved one is refused as a replay.
        server.Manifest = UpdateManifestCodec.Sign(privateKey, Manifest("1.5.0", msi, DateTime.UtcNow.AddDays(-30)));
        Assert.Equal(UpdateState.Failed, (await client.CheckAsync()).State);
    }

    [Fact]
    public void EditedSwitchFileSwitchesNothingOff()
    {
        var dir = TestDirectory.Create();
        var (privateKey, publicKey) = FakeUpdateServer.Keys();
        var token = UpdateManifestCodec.Sign(privateKey, Manifest("1.0.0", [1], DateTime.UtcNow, new DisabledOption("a", "off", null, null)));
        int dot = token.LastIndexOf('.');
        // Swaps one character just before the last dot between A and B, so the file always differs
        // from what was signed.
        File.WriteAllText(Path.Combine(dir, RemoteSwitches.FileName), token.Substring(0, dot - 3) + (token[dot - 3] == 'A' ? 'B' : 'A') + token.Substring(dot - 2));
        Assert.Null(RemoteSwitches.Load(dir, publicKey).Disabled("a"));
    }
}
