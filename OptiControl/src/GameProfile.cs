/*
 * Holds per-game process settings: a Win32 priority class limited to three allowed values, an
 * optional CPU affinity mask, and two optional switches. Describe turns them into one short
 * summary line.
 */
using System.Numerics;

namespace OptiControl;

/// <summary>
/// Profile głównych gier dodawane wyłącznie do wybranych procesów. Priorytet jest wartością
/// Win32 stosowaną przez Menedżera zadań; domyślnie podwyższony (AboveNormal), bez klasy realtime.
/// </summary>
public sealed class GameProfile
{
    /// <summary>
    /// Values are the Win32 priority class constants ABOVE_NORMAL, HIGH and NORMAL; the first word
    /// of each label is used by Describe.
    /// </summary>
    public static readonly (int Value, string Label)[] Priorities =
    [
        (0x00008000, "Wyższy (AboveNormal) — zalecany"),
        (0x00000080, "Wysoki (High)"),
        (0x00000020, "Normalny (bez zmiany)")
    ];

    /// <summary>
    /// Defaults to AboveNormal, the first entry in Priorities.
    /// </summary>
    public int Priority { get; set; } = 0x00008000;
    public ulong CpuMask { get; set; }
    public bool? Timer { get; set; }
    public bool? Background { get; set; }

    public void Validate()
    {
        if (!Priorities.Any(p => p.Value == Priority)) throw new ArgumentException("Nieobsługiwany priorytet gry.");
    }

    public string Describe()
    {
        // Priority must be one of the listed values, or First throws. For example, AboveNormal
        // with mask 0b1111 gives "Wyższy priorytet · rdzenie: 4". A zero mask and null switches
        // add nothing to the line.
        var parts = new List<string> { Priorities.First(p => p.Value == Priority).Label.Split(' ')[0] + " priorytet" };
        if (CpuMask != 0) parts.Add("rdzenie: " + BitOperations.PopCount(CpuMask));
        if (Timer is not null) parts.Add(Timer.Value ? "timer 0,5 ms" : "bez timera");
        if (Background is not null) parts.Add(Background.Value ? "spowalnia programy w tle" : "nie rusza programów w tle");
        return string.Join(" · ", parts);
    }
}
