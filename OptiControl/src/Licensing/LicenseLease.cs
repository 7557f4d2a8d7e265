namespace OptiControl.Licensing;

/// <summary>
/// What the licence server signs for one machine: valid from IssuedAt until ValidUntil (at most 24
/// hours), never past the licence's own ExpiresAt.
/// </summary>
public sealed record LicenseLease(
    string Id,
    string Name,
    string Edition,
    string Features,
    int Revision,
    string Machine,
    string KeyHash,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    DateTimeOffset? ExpiresAt
);
