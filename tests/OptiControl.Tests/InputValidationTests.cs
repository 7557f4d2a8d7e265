/*
 * Checks that DnsTarget.ValidV4 accepts only a bare dotted IPv4 unicast address, and that
 * PriorityTarget refuses an identity without a start time.
 */
namespace OptiControl.Tests;

public class InputValidationTests
{
    [Fact]
    public void DnsAcceptsOnlyPublicUnicastDottedIpv4()
    {
        Assert.True(DnsTarget.ValidV4("1.1.1.1"));
        // These cover appended text, IPv6, unspecified, loopback, multicast, an octet over 255, a
        // lone number and a leading zero.
        foreach (var bad in new[] { "1.1.1.1 & whoami", "::1", "0.0.0.0", "127.0.0.1", "224.0.0.1", "999.1.1.1", "1", "01.1.1.1" })
            Assert.False(DnsTarget.ValidV4(bad), bad);
    }

    [Fact]
    public void PriorityTargetRefusesAnIdentityWithoutAStartTime()
    {
        Assert.ThrowsAny<ArgumentException>(() => new PriorityTarget("4"));
        Assert.ThrowsAny<ArgumentException>(() => new PriorityTarget("1:0"));
    }
}
