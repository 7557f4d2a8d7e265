/*
 * Immutable description of one catalog service: its name plus displayed texts.
 */
namespace OptiControl;

public sealed record WindowsServiceSpec(
    string ServiceName,
    string DisplayName,
    string Description,
    string ImpactWarning);
