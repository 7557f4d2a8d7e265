using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace OptiControl;

// Compat: the members of newer .NET that the code calls and that net48 (and Polyfill) lack,
// each doing what the .NET member does. Only members that the code calls are here.

/// <summary>A calendar date without time or zone (.NET 6 DateOnly).</summary>
public readonly record struct DateOnly(int DayNumber) : IComparable<DateOnly>
{
    public DateOnly(int year, int month, int day) : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay)) { }
    DateTime Date => new(DayNumber * TimeSpan.TicksPerDay);
    public static DateOnly FromDateTime(DateTime value) => new((int)(value.Date.Ticks / TimeSpan.TicksPerDay));
    public DateOnly AddDays(int days) => new(DayNumber + days);
    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a.DayNumber <= b.DayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a.DayNumber >= b.DayNumber;
    public static DateOnly ParseExact(string text, string format) => FromDateTime(DateTime.ParseExact(text, format, System.Globalization.CultureInfo.InvariantCulture));
    public string ToString(string format) => Date.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    public override string ToString() => ToString("yyyy-MM-dd");
}

public enum HighDpiMode { PerMonitorV2 = 3 }

public enum SystemColorMode { Classic }

internal static class Compat
{
    const StringSplitOptions Trim = (StringSplitOptions)2;

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(nint)
    {
        public static int Size => IntPtr.Size;
    }

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>The program's executable. Under Mono the process image is the runtime itself, so the entry
        /// assembly stands for it: Mono's Process.Start runs a managed .exe through the runtime.</summary>
        public static string? ProcessPath => Type.GetType("Mono.Runtime") != null && System.Reflection.Assembly.GetEntryAssembly()?.Location is { Length: > 0 } entry
            ? entry : System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(Application)
    {
        /// <summary>Sets the process DPI awareness through user32; false where it cannot be set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            try { return SetProcessDpiAwarenessContext(new IntPtr(-4)); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }

        /// <summary>net48 Windows Forms draws with the classic system colours only.</summary>
        public static void SetColorMode(SystemColorMode mode) { }
    }

    extension(Path)
    {
        /// <summary>A drive-rooted (C:\ or C:/) or UNC/device path on Windows; a path from "/" elsewhere.</summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (path is null) throw new ArgumentNullException(nameof(path));
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            if (path.Length >= 2 && (path[0] == '\\' || path[0] == '/')) return path[1] == '\\' || path[1] == '/' || path[1] == '?';
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => Trim;
    }

    /// <summary>Split that honours TrimEntries, which net48's own Split rejects.</summary>
    public static string[] Split(this string text, char separator, StringSplitOptions options)
    {
        var parts = text.Split(new[] { separator }, options & ~Trim).AsEnumerable();
        if ((options & Trim) != 0) parts = parts.Select(p => p.Trim());
        if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
        return parts.ToArray();
    }

    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
        var result = new System.Text.StringBuilder();
        int position = 0, found;
        while ((found = text.IndexOf(oldValue, position, comparison)) >= 0)
        {
            result.Append(text, position, found - position).Append(newValue);
            position = found + oldValue.Length;
        }
        return position == 0 ? text : result.Append(text, position, text.Length - position).ToString();
    }

    /// <summary>net48's MatchCollection is not IEnumerable&lt;Match&gt;.</summary>
    public static int Sum(this MatchCollection matches, Func<Match, int> selector) => matches.Cast<Match>().Sum(selector);

    extension(BitOperations)
    {
        public static int PopCount(ulong value)
        {
            int count = 0;
            for (; value != 0; value &= value - 1) count++;
            return count;
        }
    }

    extension(TextBox box)
    {
        /// <summary>Sends EM_SETCUEBANNER where Windows draws the cue; the text is kept on the box.</summary>
        public string PlaceholderText
        {
            get => CueBanners.TryGetValue(box, out var text) ? text : "";
            set
            {
                CueBanners.Remove(box);
                CueBanners.Add(box, value ?? "");
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && box.IsHandleCreated) SendMessage(box.Handle, 0x1501, (IntPtr)1, value ?? "");
                else if (Environment.OSVersion.Platform == PlatformID.Win32NT) box.HandleCreated += (_, _) => SendMessage(box.Handle, 0x1501, (IntPtr)1, box.PlaceholderText);
            }
        }
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, string> CueBanners = new();

    static int? screenDpi;

    extension(Control control)
    {
        /// <summary>Control.DeviceDpi; Mono's Windows Forms has no DeviceDpi, and there the screen's DPI is used.</summary>
        public int Dpi
        {
            get
            {
                if (screenDpi is null)
                    try { return DeviceDpi(control); }
                    catch (MissingMethodException) { using var graphics = Graphics.FromHwnd(IntPtr.Zero); screenDpi = (int)Math.Round(graphics.DpiX); }
                return screenDpi.Value;
            }
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int DeviceDpi(Control control) => control.DeviceDpi;

    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);
}

/// <summary>
/// ECDSA P-256 with SHA-256 in the shape of System.Security.Cryptography.ECDsa, backed by
/// BouncyCastle: Mono has no ECDsa (ECDsa.Create() throws there). Signatures use the IEEE P1363
/// layout (r || s), as .NET's SignData does.
/// </summary>
public sealed class ECDsa : IDisposable
{
    AsymmetricKeyParameter? privateKey, publicKey;

    public static ECDsa Create() => new();

    /// <summary>A new key on the named curve (only nistP256 is used).</summary>
    public static ECDsa Create(ECCurve curve)
    {
        var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
        generator.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new ECDsa { privateKey = pair.Private, publicKey = pair.Public };
    }

    public void ImportFromPem(string pem)
    {
        object read;
        try { read = new PemReader(new StringReader(pem)).ReadObject(); }
        catch (Exception ex) { throw new ArgumentException("No supported key in the PEM text.", ex); }
        switch (read)
        {
            case AsymmetricCipherKeyPair pair: privateKey = pair.Private; publicKey = pair.Public; break;
            case ECPrivateKeyParameters key: privateKey = key; publicKey = new ECPublicKeyParameters(key.AlgorithmName, key.Parameters.G.Multiply(key.D).Normalize(), key.Parameters); break;
            case ECPublicKeyParameters key: publicKey = key; break;
            default: throw new ArgumentException("No supported key in the PEM text.");
        }
    }

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        try { publicKey = PublicKeyFactory.CreateKey(source.ToArray()); }
        catch (Exception ex) { throw new CryptographicException("Invalid public key.", ex); }
        if (publicKey is not ECPublicKeyParameters) throw new CryptographicException("Not an EC public key.");
        bytesRead = source.Length;
    }

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey ?? throw new CryptographicException("No key.")).GetDerEncoded();

    public string ExportPkcs8PrivateKeyPem()
    {
        var text = new StringWriter();
        var writer = new PemWriter(text);
        writer.WriteObject(new Org.BouncyCastle.OpenSsl.Pkcs8Generator(privateKey ?? throw new CryptographicException("No private key.")));
        writer.Writer.Flush();
        return text.ToString();
    }

    public byte[] SignData(byte[] data, HashAlgorithmName hash)
    {
        var signer = SignerUtilities.GetSigner(Algorithm(hash));
        signer.Init(true, privateKey ?? throw new CryptographicException("No private key."));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash)
    {
        var verifier = SignerUtilities.GetSigner(Algorithm(hash));
        verifier.Init(false, publicKey ?? throw new CryptographicException("No public key."));
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }

    static string Algorithm(HashAlgorithmName hash) =>
        hash == HashAlgorithmName.SHA256 ? "SHA-256withPLAIN-ECDSA" : throw new CryptographicException("Unsupported hash: " + hash.Name);

    public void Dispose() { privateKey = publicKey = null; }
}

/// <summary>
/// net48's TcpListener is not IDisposable and has no AcceptTcpClientAsync(CancellationToken):
/// Dispose stops it, and cancelling stops the pending accept with OperationCanceledException.
/// </summary>
public sealed class TcpListener(System.Net.IPAddress address, int port) : System.Net.Sockets.TcpListener(address, port), IDisposable
{
    public async Task<System.Net.Sockets.TcpClient> AcceptTcpClientAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using (token.Register(Stop))
            try { return await AcceptTcpClientAsync(); }
            catch (Exception ex) when (token.IsCancellationRequested && ex is System.Net.Sockets.SocketException or ObjectDisposedException or InvalidOperationException)
            { throw new OperationCanceledException(token); }
    }

    public void Dispose() => Stop();
}

/// <summary>
/// A named mutex that also holds between processes under Mono, whose named Mutex is private to
/// one process: there the name stands for a lock file in the temp folder, held with a byte-range
/// lock while owned; the system drops the lock when its owner dies. Elsewhere it is the kernel mutex.
/// </summary>
public sealed class Mutex : IDisposable
{
    readonly System.Threading.Mutex? kernel;
    readonly FileStream? file;
    bool held;

    public Mutex(bool initiallyOwned, string name)
    {
        if (Type.GetType("Mono.Runtime") == null) { kernel = new System.Threading.Mutex(initiallyOwned, name); return; }
        file = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '-') + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        if (initiallyOwned) WaitOne(TimeSpan.Zero);
    }

    public bool WaitOne(TimeSpan timeout)
    {
        if (kernel != null) return kernel.WaitOne(timeout);
        var wait = System.Diagnostics.Stopwatch.StartNew();
        while (!held)
        {
            try { file!.Lock(0, 1); held = true; }
            catch (IOException) when (wait.Elapsed < timeout) { Thread.Sleep(100); }
            catch (IOException) { return false; }
        }
        return true;
    }

    public void ReleaseMutex()
    {
        if (kernel != null) { kernel.ReleaseMutex(); return; }
        file!.Unlock(0, 1);
        held = false;
    }

    public void Dispose() { kernel?.Dispose(); file?.Dispose(); }
}
