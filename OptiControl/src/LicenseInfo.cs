/*
 * Immutable license details; Issued is required, while Expires may be null.
 */
namespace OptiControl;

internal sealed record LicenseInfo(string Name, string Edition, DateOnly Issued, DateOnly? Expires, string Machine);
