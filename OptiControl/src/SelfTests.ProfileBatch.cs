using Microsoft.Win32;

namespace OptiControl;

internal static partial class SelfTests
{
    /// <summary>
    /// A simulated machine for profile batches. Values live in memory (raw registry values in the
    /// FakeRegistryAccess); every Write call is logged in Writes, also failed ones. A step in Fail
    /// makes its next write throw once; GameModeRestore makes the next restoring Game Mode write
    /// throw. BaselineGameMode is a Game Mode value set outside after the preview was approved (with
    /// StaleGameModeRead the first read still returns the approved value); GameModeCount is how many
    /// Game Mode states this Windows knows, and the plan asks for the highest. Externals names areas
    /// ("timer") whose values someone else has changed.
    /// </summary>
    internal sealed class BatchSource : IProfileBatchSource
    {
        static readonly Dictionary<BatchStep, string> Areas = new()
        {
            [BatchStep.GameMode] = "game-mode", [BatchStep.MouseAcceleration] = "mouse", [BatchStep.NetworkThrottling] = "network",
            [BatchStep.VisualEffects] = "visual", [BatchStep.SystemResponsiveness] = "mmcss", [BatchStep.GamesTask] = "mmcss",
            [BatchStep.TimerRunning] = "timer", [BatchStep.SmtMitigation] = "smt", [BatchStep.GpuScheduling] = "gpu", [BatchStep.TimerReference] = "timer",
        };
        readonly Dictionary<BatchStep, string> values = new()
        {
            [BatchStep.GameMode] = "0", [BatchStep.MouseAcceleration] = "1", [BatchStep.NetworkThrottling] = "10", [BatchStep.VisualEffects] = "0",
            [BatchStep.SystemResponsiveness] = "20", [BatchStep.GamesTask] = "0", [BatchStep.TimerRunning] = ProfileKit.RuntimeIdle,
            [BatchStep.SmtMitigation] = "0", [BatchStep.GpuScheduling] = "1", [BatchStep.TimerReference] = "156250",
        };
        bool gameModeWritten; int gameModeReads;

        public HashSet<BatchStep> Fail { get; } = [];
        public List<BatchStep> Writes { get; } = [];
        public HashSet<string> Externals { get; } = [];
        public int GameModeCount { get; init; } = 2;
        public int? BaselineGameMode { get; init; }
        public bool StaleGameModeRead { get; init; }
        public bool NonAdmin { get; init; } = true;
        public FakeRegistryAccess Registry { get; } = new();
        IRegistryAccess IProfileBatchSource.Registry => Registry;
        /// <summary>The MMCSS Games task value.</summary>
        public int GamesDelay => int.Parse(values[BatchStep.GamesTask]);

        /// <summary>The plan the user approved: what the preview showed and what to write.</summary>
        public IReadOnlyList<ProfileChange> Selections =>
        [
            Change(typeof(GameModeService), BatchStep.GameMode, (GameModeCount - 1).ToString()),
            Change(typeof(PointerAccelerationService), BatchStep.MouseAcceleration, "0"),
            Change(typeof(NetworkThrottlingService), BatchStep.NetworkThrottling, "-1"),
            Change(typeof(SystemResponsivenessService), BatchStep.SystemResponsiveness, "10"),
            Change(typeof(SystemResponsivenessService), BatchStep.GamesTask, "1"),
            Change(typeof(TimerResolutionService), BatchStep.TimerRunning, "5000"),
            Change(typeof(TimerResolutionService), BatchStep.SmtMitigation, "1"),
            Change(typeof(TimerInvestigationService), BatchStep.TimerReference, values[BatchStep.TimerReference]),
        ];
        ProfileChange Change(Type service, BatchStep target, string desired) => new(ProfileKit.Step(service), target, values[target], desired);

        public string Read(BatchStep target)
        {
            lock (values)
            {
                if (Externals.Contains(Areas[target])) return "zmienione-poza-aplikacją";
                if (target == BatchStep.GameMode && BaselineGameMode is int outside && !gameModeWritten)
                    return StaleGameModeRead && gameModeReads++ == 0 ? values[target] : outside.ToString();
                return values[target];
            }
        }

        public void Write(BatchStep target, string state, bool restore)
        {
            lock (values)
            {
                Writes.Add(target);
                if (restore && target == BatchStep.GameMode && Fail.Remove(BatchStep.GameModeRestore) || Fail.Remove(target))
                    throw new IOException($"Zapis {target} odrzucony przez system.");
                if (target == BatchStep.GameMode && (!int.TryParse(state, out var mode) || mode < 0 || mode >= GameModeCount))
                    throw new ArgumentException("Ten Windows nie zna takiego stanu Trybu gry: " + state);
                values[target] = state;
                gameModeWritten |= target == BatchStep.GameMode;
            }
        }

        public void Release(BatchStep target) { lock (values) values[target] = ProfileKit.RuntimeIdle; }

        public RegistrySubtreeReader CreateRegistryReader(RegistryHive hive, RegistryViewPreference view = RegistryViewPreference.Default) => new(Registry, hive, null, view);
        public RegistrySubtreeReader CreateRegistryReader(RegistryHive hive, string path) => new(Registry, hive, path, RegistryViewPreference.Default);
    }
}
