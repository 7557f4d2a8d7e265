/*
 * Handles license keys and signed leases. Keys are normalized, then hashed with SHA-256 or checked
 * for format. Sign serializes a lease as web-style JSON and signs it with ECDSA over SHA-256. It
 * packs the result as the lease prefix, the base64url body, a dot and the base64url signature.
 * TryVerify reverses this and accepts a lease only if it is bound to the given machine and key
 * hash and falls inside a short validity window.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OptiControl.Licensing;

public sealed record LicenseDetails(
    string Id,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    bool Revoked,
    string Machine,
    int Revision,
    string DiscordId
);

public sealed record CreatedLicense(string Key, LicenseDetails License);

public static class LicenseProtocol
{
    public const ulong OwnerId = 591709687205068805;
    public const string LeasePrefix = "OCL1-";
    public const string KeyPrefix = "OC2-";

    /// <summary>
    /// Null becomes an empty string, so the hashing and format checks never see null.
    /// </summary>
    public static string Normalize(string key) => (key ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// The digest is taken over the normalized key, so " oc2-ab " and "OC2-AB" give the same
    /// uppercase hex hash.
    /// </summary>
    public static string HashKey(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(key))));

    /// <summary>
    /// 20 random bytes give 40 uppercase hex characters, which matches the length IsKey expects.
    /// </summary>
    public static string NewKey() => KeyPrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(20));

    public static bool IsKey(string key)
    {
        key = Normalize(key);
        // A valid key is exactly 4 + 40 = 44 characters after normalization.
        if (key.Length != KeyPrefix.Length + 40 || !key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            return false;
        var random = key[KeyPrefix.Length..];
        foreach (var c in random)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Sign(LicenseLease lease, string privatePem)
    {
        // The signature covers these exact serialized bytes, and TryVerify checks it against the
        // decoded bytes before parsing them.
        var body = JsonSerializer.SerializeToUtf8Bytes(lease, Json);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privatePem);
        return LeasePrefix + Encode(body) + "." + Encode(ecdsa.SignData(body, HashAlgorithmName.SHA256));
    }

    public static bool TryVerify(
        string signed,
        string publicKey,
        string machine,
        string keyHash,
        DateTimeOffset now,
        out LicenseLease lease)
    {
        lease = null!;
        // Oversized input over 8192 characters is rejected before any decoding work is done.
        if (string.IsNullOrEmpty(signed)
            || signed.Length > 8192
            || !signed.StartsWith(LeasePrefix, StringComparison.Ordinal))
        {
            return false;
        }
        var pieces = signed[LeasePrefix.Length..].Split('.');
        // Exactly one dot must separate the body from the signature.
        if (pieces.Length != 2) return false;
        try
        {
            var payload = Decode(pieces[0]);
            using var ecdsa = ECDsa.Create();
            // The public key is base64 of a DER SubjectPublicKeyInfo, not PEM text like the
            // private key in Sign.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!ecdsa.VerifyData(
                payload,
                Decode(pieces[1]),
                HashAlgorithmName.SHA256))
            {
                return false;
            }
            var parsed = JsonSerializer.Deserialize<LicenseLease>(payload, Json);
            // The machine is compared without regard to case, while the key hash must match
            // exactly. IssuedAt may be at most 5 minutes ahead of now, and the lease must still be
            // valid and span at most 24 hours.
            if (parsed is null
                || parsed.Features != "all-current"
                || string.IsNullOrWhiteSpace(parsed.Id)
                || string.IsNullOrWhiteSpace(parsed.Name)
                || parsed.Name.Length > 100
                || parsed.Edition != "Pro"
                || parsed.Revision < 0
                || !string.Equals(parsed.Machine, machine, StringComparison.OrdinalIgnoreCase)
                || parsed.KeyHash != keyHash
                || parsed.IssuedAt > now.AddMinutes(5)
                || parsed.ValidUntil <= now
                || parsed.ValidUntil <= parsed.IssuedAt
                || (parsed.ValidUntil - parsed.IssuedAt) > TimeSpan.FromHours(24))
            {
                return false;
            }
            // When the license carries an expiry, that expiry must be in the future and the lease
            // may not outlast it.
            if (parsed.ExpiresAt is { } expiresAt
                && (expiresAt <= now || parsed.ValidUntil > expiresAt))
            {
                return false;
            }
            lease = parsed;
            return true;
        }
        catch (Exception ex) when (
            ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Produces base64url without padding, so the packed string contains no '+', '/' or '='.
    /// </summary>
    private static string Encode(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Decode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four. For example, a length of 10 becomes (10 + 3)
        // / 4 * 4 = 12, which adds two '=' characters.
        return Convert.FromBase64String(normalized.PadRight((normalized.Length + 3) / 4 * 4, '='));
    }
}

public sealed record ClaimLicenseRequest(string Key, string DiscordId);
