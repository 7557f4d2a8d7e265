/*
 * Pairs a leftover report with its preview as one immutable, value-compared record.
 */
namespace OptiControl;

public sealed record LeftoverExport(LeftoverReport Overview, LeftoverPreview Preview);
