/*
 * Immutable record bundling a GPU inventory summary, optional graphics tools, a driver summary and
 * driver options.
 */
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;

namespace OptiControl;

public sealed record GpuEnvironmentReport(string InventorySummary, IReadOnlyList<OptionalGraphicsTool> Tools, string DriverSummary, IReadOnlyList<GpuOption> DriverOptions);
