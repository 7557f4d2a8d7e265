using System;

namespace OptiControl;

/// <summary>
/// Stala konfiguracja licencyjna - TYLKO URL + klucz publiczny, NIE sekrety.
/// Configured = poprawny adres HTTPS i niepusty klucz publiczny.
/// </summary>
internal static class LicenseServerConfig
{
    internal const string BaseUrl = "https://licensing-server.example";

    /// <summary>Klucz publiczny ECDSA P-256 w X.509 SubjectPublicKeyInfo (base64, DER) - tylko weryfikacja podpisow.</summary>
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENdVyl3nau/0hsTpJQ6k4zFfTBF5OhZMvtTPwDWNBUkfyosVDH/wEl3nqkPCr0ZofxUJ0ao2y7J+iFyxfaCkkDg==";

    /// <summary>
    /// Configured is true only when BaseUrl parses as an absolute URI with the "https" scheme and
    /// PublicKey is non-empty. A plain-HTTP or relative address counts as unconfigured.
    /// </summary>
    internal static bool Configured =>
        Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" && PublicKey.Length > 0;
}
