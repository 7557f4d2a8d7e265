using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace OptiControl;

public sealed partial class WizardModuleSettings
{
    /// <summary>
    /// The 0.5 ms timer request of this module: true asks for it, false refuses it, null leaves it
    /// to the "timer" option.
    /// </summary>
    public bool? TimerResolution { get; set; }
    /// <summary>Keys of the mouse preset values the user chose to set (e.g. "Sensitivity").</summary>
    [JsonPropertyName("mouse_keys")]
    public HashSet<string> SelectedMouseKeys { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Raise the detected game in the foreground (AboveNormal) for the session.</summary>
    public bool ForegroundBoost { get; set; }
    /// <summary>Games picked for the rising-load benchmark, by process name.</summary>
    public HashSet<string> SelectedRisingGameNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The user asked the disk steps to cover every fixed disk, not only the system disk.</summary>
    public bool AllDisksRequested { get; set; }

    /// <summary>
    /// CpuMask as logical CPU indices, lowest first (mask 9 gives 0 and 3). Adding or removing an
    /// index sets or clears its bit in CpuMask.
    /// </summary>
    [JsonIgnore]
    public IList<int> LogicalCpuIndices => new CpuIndexList(this);

    sealed class CpuIndexList : Collection<int>
    {
        readonly WizardModuleSettings owner;
        public CpuIndexList(WizardModuleSettings owner) : base(Enumerable.Range(0, 64).Where(i => (owner.CpuMask >> i & 1UL) != 0).ToList()) => this.owner = owner;
        static ulong Bit(int index) => index is >= 0 and < 64 ? 1UL << index : throw new ArgumentOutOfRangeException(nameof(index), "Procesor logiczny spoza zakresu 0–63.");
        protected override void InsertItem(int index, int item) { owner.CpuMask |= Bit(item); if (!Contains(item)) base.InsertItem(index, item); }
        protected override void SetItem(int index, int item) { owner.CpuMask &= ~Bit(this[index]); owner.CpuMask |= Bit(item); base.SetItem(index, item); }
        protected override void RemoveItem(int index) { owner.CpuMask &= ~Bit(this[index]); base.RemoveItem(index); }
        protected override void ClearItems() { owner.CpuMask = 0; base.ClearItems(); }
    }
}

public sealed partial class WizardSettings
{
    /// <summary>The user answered the guide prompt (read it or skipped it).</summary>
    public bool GuidePromptResolved { get; set; }
    /// <summary>Pages of the guide this installation counts; null when unknown.</summary>
    public int? GuidePages { get; set; } = WizardGuide.ContentPages;

    /// <summary>Unlike Module, never creates the entry.</summary>
    public WizardModuleSettings? FindModule(string name) => Modules.TryGetValue(name, out var module) ? module : null;
}
