/*
 * Pairs an optional firmware snapshot with an optional GPU memory report for export.
 */
namespace OptiControl;

public sealed record PlatformHardwareExport(FirmwareSnapshot? Firmware, GpuMemoryReport? GpuMemory);
