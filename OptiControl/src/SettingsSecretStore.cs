using System.Security.Cryptography;
using System.Text;

namespace OptiControl;

/// <summary>
/// Holds the installation key that seals the wizard section of the settings file. The key is 32
/// random bytes kept in one file; it is created on first use and never leaves this class except
/// as an HMAC-SHA256 seal.
/// </summary>
public sealed class SettingsSecretStore(string path)
{
    readonly object gate = new();
    byte[]? key;
    public string Path { get; } = System.IO.Path.GetFullPath(path);

    byte[] Key()
    {
        lock (gate)
        {
            if (key is not null) return key;
            if (File.Exists(Path))
            {
                var stored = File.ReadAllBytes(Path);
                if (stored.Length != 32) throw new InvalidDataException("Klucz ustawień ma nieprawidłową długość: " + Path);
                return key = stored;
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var fresh = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(fresh);
            // CreateNew: a key written meanwhile by another instance is never overwritten.
            try
            {
                using var file = new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                file.Write(fresh, 0, fresh.Length); file.Flush(true);
            }
            catch (IOException) when (File.Exists(Path)) { return key = File.ReadAllBytes(Path); }
            return key = fresh;
        }
    }

    public string Seal(string text)
    {
        using var hmac = new HMACSHA256(Key());
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    public bool Verify(string text, string seal)
    {
        var expected = Seal(text);
        if (seal is null || seal.Length != expected.Length) return false;
        // Constant-time comparison, so the seal cannot be guessed byte by byte.
        var diff = 0;
        for (var i = 0; i < expected.Length; i++) diff |= char.ToUpperInvariant(seal[i]) ^ expected[i];
        return diff == 0;
    }
}
