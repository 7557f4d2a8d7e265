/*
 * Makes key pairs on the fly to issue and verify licence keys. The first test runs TryVerify over
 * valid, foreign, tampered, malformed, expired and other-machine keys. The second saves a key that
 * the embedded public key did not sign, then checks which pages and modules stay locked.
 */
namespace OptiControl.Tests;

public class LicenseTests
{
    static readonly DateOnly Today = new(2026, 11, 11);

    [Fact]
    public void KeyVerifiesOnlySignedUnchangedUnexpiredAndForThisMachine()
    {
        var (pem, pub) = License.NewKeyPair();
        var key = License.Issue(pem, "Jan", "Pro", Today, Today.AddDays(1), "AAAA-BBBB-CCCC-DDDD");
        // Surrounding whitespace is trimmed, and the machine id matches regardless of letter case.
        Assert.True(License.TryVerify(" " + key + "\r\n", pub, Today, "aaaa-bbbb-cccc-dddd", out var info, out _));
        Assert.Equal(("Jan", "Pro", Today, (DateOnly?)Today.AddDays(1)), (info!.Name, info.Edition, info.Issued, info.Expires));
        // A key still verifies on its expiry day; one day after that it is refused.
        Assert.True(License.TryVerify(key, pub, Today.AddDays(1), "AAAA-BBBB-CCCC-DDDD", out _, out _));

        var foreign = License.Issue(License.NewKeyPair().PrivateKey, "Jan", "Pro", Today, null);
        Assert.False(License.TryVerify(foreign, pub, Today, "X", out _, out _));
        int dot = key.IndexOf('.');
        // Swaps the character three places before the first dot between 'A' and 'B', so the key
        // changes but keeps its shape.
        var tampered = key.Substring(0, dot - 3) + (key[dot - 3] == 'A' ? 'B' : 'A') + key.Substring(dot - 2);
        Assert.False(License.TryVerify(tampered, pub, Today, "AAAA-BBBB-CCCC-DDDD", out _, out _));
        Assert.False(License.TryVerify("OC1-@@@.###", pub, Today, "X", out _, out _));
        Assert.False(License.TryVerify(key, pub, Today.AddDays(2), "AAAA-BBBB-CCCC-DDDD", out _, out var expired));
        Assert.Contains("wygasła", expired);
        Assert.False(License.TryVerify(key, pub, Today, "1111-2222-3333-4444", out _, out var wrongPc));
        Assert.Contains("innego komputera", wrongPc);
        // A clock turned back does not bring an expired key back.
        Assert.Equal(Today, License.EffectiveToday(Today.AddDays(-10), Today));
    }

    [Fact]
    public void SavedKeyNotSignedByTheEmbeddedKeyLeavesAdvancedPagesLocked()
    {
        var dir = TestDirectory.Create();
        var (pem, _) = License.NewKeyPair();
        File.WriteAllText(Path.Combine(dir, "license.key"), License.Issue(pem, "A", "Pro", DateOnly.FromDateTime(DateTime.Now), null));
        // License.Current is shared state, so it is saved and put back in finally; otherwise the
        // locked licence would carry into other tests.
        var saved = License.Current;
        try
        {
            License.Initialize(dir);
            Assert.False(License.Unlocked);
            Assert.True(License.PageLocked("pro-opt") && License.PageLocked("system") && License.ModuleLocked("pro"));
            Assert.False(License.PageLocked("dashboard") || License.ModuleLocked("basic"));
            Assert.NotNull(License.Activate("OC1-garbage"));
            Assert.False(License.Unlocked);
        }
        finally { License.SetForChecks(saved); }
    }
}
