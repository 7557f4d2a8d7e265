/*
 * Describes one tweak: its risk, whether it needs administrator rights, a restart or a sign-out,
 * whether it changes a game process, and which targets it touches, and turns these into Polish
 * labels for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OptiControl;

public sealed record TweakInfo(
    string Id, TweakRisk Risk, bool Admin, TweakRestart Restart, bool GameProcess, string[] Targets)
{
    public const string AntiCheatNote =
        "Zmienia proces gry. Gry z ochroną anti-cheat (np. Vanguard, EAC, BattlEye) mogą odmówić dostępu; wtedy zmiana nie zostanie zastosowana.";

    public bool Covers(string kind, string target) =>
        Targets.Any(t =>
        {
            var index = t.IndexOf('/');
            var targetKind = t[..index];
            var pattern = t[(index + 1)..];
            if (targetKind != kind)
                return false;
            return pattern.StartsWith('*')
                ? target.EndsWith(pattern[1..], StringComparison.Ordinal)
                : target == pattern;
        });

    public string RiskText =>
        Risk switch { TweakRisk.Low => "Ryzyko: niskie", TweakRisk.Medium => "Ryzyko: średnie", _ => "Ryzyko: wysokie" };

    public IReadOnlyList<string> Labels
    {
        get
        {
            var labels = new List<string> { RiskText };
            if (Admin) labels.Add("Administrator");
            if (Restart == TweakRestart.Reboot) labels.Add("Restart");
            else if (Restart == TweakRestart.SignOut) labels.Add("Przelogowanie");
            if (GameProcess) labels.Add("Anti-cheat");
            return labels;
        }
    }
}
