/*
 * Builds the English UI string table: the embedded Base64 gzip JSON is decoded into a dictionary,
 * the extended and WPF entries are added onto it, and En exposes the result through lazyEn.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace OptiControl;

internal static partial class UiTranslations
{
    public static IReadOnlyDictionary<string, string> En => lazyEn.Value;

    /// <summary>
    /// The embedded table (Base64 of gzip JSON). It ships empty: every entry comes from the
    /// extended and WPF tables that Load adds.
    /// </summary>
    private const string Payload = "H4sIAAAAAAAC/6uuBQBDv6ajAgAAAA==";

    private static Dictionary<string, string> Load()
    {
        try
        {
            var rawBytes = Convert.FromBase64String(Payload);
            using var input = new MemoryStream(rawBytes);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            // A null decode result becomes an empty ordinal-keyed dictionary, so the two Add calls
            // still get a target.
            var payload = Json.Decode<Dictionary<string, string>>(reader.ReadToEnd()) ?? new Dictionary<string, string>(StringComparer.Ordinal);
            AddExtendedTranslations(payload);
            AddWpfTranslations(payload);
            return payload;
        }
        catch
        {
            // Any Base64, gzip or JSON failure lands here, and the same two tables are still
            // added.
            var fallback = new Dictionary<string, string>(StringComparer.Ordinal);
            AddExtendedTranslations(fallback);
            AddWpfTranslations(fallback);
            return fallback;
        }
    }
}
