namespace OptiControl;

// Podział fizycznej pamięci według statusu stron.
public sealed record MemoryLists(long FreeMb, long StandbyMb, long ModifiedMb);
