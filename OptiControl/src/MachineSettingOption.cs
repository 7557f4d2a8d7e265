/*
 * Holds one selectable integer value together with its display label.
 */
using Microsoft.Win32;

namespace OptiControl;

public sealed record MachineSettingOption(int Value, string Label);
