/*
 * Runs GamingCheck against a FakeCheckSource and checks the verdicts, linked option ids, pages and
 * score that result. In one test the source reports a dual-cache CPU on the high-performance plan
 * with core-parking values; in the other it throws on every read.
 */
namespace OptiControl.Tests;

public class GamingCheckTests
{
    /// <summary>
    /// Sixteen cores of two logical processors each, with two L3 caches: 96L &lt;&lt; 20 bytes (96
    /// MiB) listing 0–15 and 32L &lt;&lt; 20 bytes listing 16–31.
    /// </summary>
    static readonly CpuTopology X3d = CpuTopology.Classify("AMD Ryzen 9 9950X3D",
        Enumerable.Range(0, 16).Select(i => new CpuTopology.Core(0, [i * 2, i * 2 + 1])).ToArray(),
        [new CpuTopology.L3Cache(96L << 20, [.. Enumerable.Range(0, 16)]), new CpuTopology.L3Cache(32L << 20, [.. Enumerable.Range(16, 16)])]);

    [Fact]
    public void DualCacheX3dIsToldToUseBalancedAndIsNeverOfferedUnparking()
    {
        var items = GamingCheck.Run(new FakeCheckSource
        {
            Plan = (GamingCheck.HighPerformance, "Wysoka wydajność"),
            Topo = X3d,
            PlanValues = { ["core-parking"] = new TimeoutState { AcSeconds = 100, DcSeconds = 100 } }
        });
        var power = items.Single(i => i.Id == "power-plan");
        Assert.Equal((GamingCheck.Verdict.Improve, null, "power"), (power.Verdict, power.OptionId, power.Page));
        Assert.DoesNotContain(items, i => i.OptionId is "power" or "core-parking");
    }

    [Fact]
    public void DeniedReadsBecomeInformationAndAreLeftOutOfTheScore()
    {
        var items = GamingCheck.Run(new FakeCheckSource { Throw = true });
        Assert.NotEmpty(items);
        Assert.All(items, i => Assert.Equal(GamingCheck.Verdict.Info, i.Verdict));
        Assert.Null(GamingCheck.Score(items));
    }
}
