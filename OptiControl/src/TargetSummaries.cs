using System.ComponentModel;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>
/// One-line descriptions of what a target reads now, for the status labels of the system
/// settings cards. Each reads the registry (or Windows) afresh through the target itself.
/// </summary>
internal static class TargetSummaries
{
    /// <summary>A registry value as "data (kind)", or "brak wpisu" when it is absent.</summary>
    private static string Show(RegistryState value) =>
        value.Exists ? Json.Decode<object>(value.Data) + " (" + (RegistryValueKind)value.Kind + ")" : "brak wpisu";

    extension(KeyboardResponseTarget target)
    {
        /// <summary>The five HKCU Keyboard Response values as stored, e.g. "AutoRepeatDelay=150 (String)".</summary>
        public string ReadSummary()
        {
            var state = Json.Decode<KeyboardResponseState>(target.Read());
            return "Zapis rejestru: " + string.Join(" · ", KeyboardResponseTarget.ValueNames.Select(name =>
                name + "=" + (state.Values.TryGetValue(name, out var value) ? Show(value) : "brak wpisu")));
        }

        /// <summary>
        /// FilterKeys as Windows applies it in this session (SystemParametersInfo). False when
        /// Windows does not give it.
        /// </summary>
        public bool TryReadLiveSummary(out string summary)
        {
            try
            {
                var access = new NativeKeyboardApi().ReadAccess();
                summary = $"Aktywny stan Windows: FilterKeys {KeyboardAccessState.Describe(access.FilterFlags)} · start {access.DelayMs} ms · powtarzanie {access.RepeatMs} ms · akceptacja {access.WaitMs} ms.";
                return true;
            }
            catch (Exception error) when (error is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
            {
                summary = "";
                return false;
            }
        }
    }

    extension(MmcssGamesTarget target)
    {
        /// <summary>The three values of the MMCSS Games profile as stored in HKLM.</summary>
        public string ReadSummary()
        {
            var state = Json.Decode<MmcssGamesState>(target.Read());
            return "Priority = " + Show(state.Priority) + " · Scheduling Category = " + Show(state.SchedulingCategory)
                + " · GPU Priority = " + Show(state.GpuPriority);
        }
    }

    extension(IfeoPriorityTarget target)
    {
        /// <summary>CpuPriorityClass under IFEO PerfOptions of the executable, or its absence.</summary>
        public string ReadSummary()
        {
            var state = Json.Decode<IfeoPriorityState>(target.Read());
            if (!state.CpuPriorityClass.Exists)
                return state.PerfOptionsKeyPresent
                    ? "PerfOptions istnieje, bez CpuPriorityClass — priorytet ustala Windows."
                    : "Brak wpisu PerfOptions — priorytet ustala Windows.";
            var text = "CpuPriorityClass = " + Show(state.CpuPriorityClass);
            if (state.CpuPriorityClass.Kind == (int)RegistryValueKind.DWord)
            {
                text += Json.Decode<int>(state.CpuPriorityClass.Data) switch
                {
                    1 => " · Idle", 2 => " · Normal", 3 => " · High", 5 => " · BelowNormal", 6 => " · AboveNormal",
                    _ => " · wartość nieznana"
                };
            }
            return text + (state.HasForeignData ? " · klucz zawiera też inne wpisy" : "");
        }
    }
}
