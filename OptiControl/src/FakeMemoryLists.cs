/*
 * Counting memory-list double whose purge leaves 800 MB on standby and moves the rest to free, so
 * 1000/3000 becomes 3200/800.
 */
namespace OptiControl;

sealed class FakeMemoryLists : IMemoryListApi
{
    public int Reads, Purges;
    public MemoryLists Lists { get; set; } = new(0, 0, 0);
    public MemoryLists Read() { Reads++; return Lists; }
    public void PurgeStandby()
    {
        Purges++;
        Lists = new(Lists.FreeMb + Lists.StandbyMb - 800, 800, Lists.ModifiedMb);
    }
}
