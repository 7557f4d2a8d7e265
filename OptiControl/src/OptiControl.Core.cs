/*
 * Reads and changes Windows display modes through user32, and times DNS A-record lookups against a
 * chosen server. The display class lists attached adapters with their monitors and fingerprints
 * each one by hashing its identifiers. It rechecks that fingerprint under one shared lock before
 * every read, mode listing, test or write, so a call aimed at a display that has since changed
 * fails instead of touching another screen. The DNS code normalizes a domain and builds a
 * one-question query with a random id. It sends the query over UDP, validates the reply against
 * it, repeats over TCP when the reply is marked truncated, and returns the elapsed time or a
 * failure detail.
 */
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.IO.Compression;
using System.Collections.Concurrent;
using Microsoft.Win32.SafeHandles;

namespace OptiControl;

public sealed class NativeDisplayModeApi : IDisplayModeApi
    {
        /// <summary>
        /// Bits every usable mode must report; they lie inside OwnedFields, so masking a read mode
        /// with OwnedFields in Timing keeps them and ForWrite accepts that timing back.
        /// </summary>
        private const uint RequiredFields = 0x5C0000;
        /// <summary>
        /// Only these field bits survive into a DisplayTiming, and only these may be set in a
        /// timing passed to ForWrite.
        /// </summary>
        private const uint OwnedFields = 0x207C00A0;
        /// <summary>
        /// Serializes the native calls of every instance; Write calls Read while holding it, which
        /// works because a C# lock is reentrant on the same thread.
        /// </summary>
        private static readonly object NativeLock = new();

        [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int EnumDevices(string? device, uint index, ref DisplayDevice data, uint flags);
        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int EnumSettings(string device, uint index, ref DeviceMode data, uint flags);
        [DllImport("user32.dll", EntryPoint = "ChangeDisplaySettingsExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int ChangeSettings(string device, ref DeviceMode mode, nint window, uint flags, nint parameters);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DeviceMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public ushort SpecVersion, DriverVersion, Size, DriverExtra;
            public uint Fields;
            public int X, Y;
            public uint Orientation, Scaling;
            public short Color, Duplex, YResolution, TrueTypeOption, Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
            public ushort LogPixels;
            public uint Bits, Width, Height, Flags, Hertz, IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
            /// <summary>
            /// The API reads Size to learn the structure's layout, so every buffer is built here
            /// rather than with default; the strings start empty instead of null for marshalling.
            /// </summary>
            public static DeviceMode Create() => new() { Size = (ushort)Marshal.SizeOf<DeviceMode>(), DeviceName = "", FormName = "" };
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DisplayDevice
        {
            public uint Size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
            public uint Flags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
            public static DisplayDevice Create() => new() { Size = (uint)Marshal.SizeOf<DisplayDevice>(), Name = "", Description = "", Id = "", Key = "" };
        }

        public IReadOnlyList<DisplayEntry> List()
        {
            lock (NativeLock)
            {
                var list = new List<DisplayEntry>();
                // At most 256 adapters are probed, and the first zero return ends the enumeration.
                for (uint i = 0; i < 256; i++)
                {
                    var device = DisplayDevice.Create();
                    if (EnumDevices(null, i, ref device, 0) == 0) break;
                    if ((device.Flags & 1) == 0 || (device.Flags & 8) != 0) continue;
                    var macrosLens = new List<DisplayDevice>();
                    for (uint j = 0; j < 256; j++)
                    { var child = DisplayDevice.Create(); if (EnumDevices(device.Name, j, ref child, 1) == 0) break; if ((child.Flags & 1) != 0) macrosLens.Add(child); }
                    // Ordinal sorting of the monitor ids makes the hash independent of the order
                    // in which they are enumerated.
                    string macro = string.Join("\n", macrosLens.Select(m => m.Id).Order(StringComparer.Ordinal));
                    // The fingerprint covers adapter id, key and monitor ids, so any change to
                    // these gives a new hash and an older identity stops matching in
                    // CheckIdentity.
                    string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(device.Id + "\n" + device.Key + "\n" + macro)));
                    // The label joins monitor descriptions with " + ", e.g. two monitors give "A +
                    // B", and falls back to the adapter description when no monitor is active.
                    list.Add(new DisplayEntry(new DisplayIdentity(device.Name, hash), macrosLens.Count == 0 ? device.Description : string.Join(" + ", macrosLens.Select(m => m.Description)), device.Description, (device.Flags & 4) != 0, macrosLens.Count));
                }
                return list.AsReadOnly();
            }
        }

        private DisplayEntry CheckIdentity(DisplayIdentity identity)
        {
            identity.Validate();
            // SingleOrDefault also throws when two entries share the identity, so a duplicate
            // never selects one of them arbitrarily.
            return List().SingleOrDefault(e => e.Identity == identity) ?? throw new InvalidOperationException("Ekran został odłączony lub zmieniła się jego tożsamość. Nie zmieniono innego monitora.");
        }

        /// <summary>
        /// Reads one mode by index and rejects it unless the driver filled every RequiredFields
        /// bit, so callers never receive a mode without a refresh rate.
        /// </summary>
        private static DeviceMode ReadNative(string device, uint index)
        {
            var mode = DeviceMode.Create();
            if (EnumSettings(device, index, ref mode, 0) == 0) throw new IOException("Nie odczytano trybu ekranu: " + device);
            if ((mode.Fields & RequiredFields) != RequiredFields) throw new IOException("Sterownik nie podał kompletnego trybu z częstotliwością.");
            return mode;
        }
        private static DisplayTiming Timing(DeviceMode m) => new(m.Width, m.Height, m.Bits, m.Hertz, m.Flags, m.Orientation, m.Scaling, m.X, m.Y, m.Fields & OwnedFields);
        /// <summary>
        /// Index uint.MaxValue supplies the snapshot's Current part and uint.MaxValue - 1 its
        /// Stored part; both are read after the same identity check under one lock.
        /// </summary>
        public DisplaySnapshot Read(DisplayIdentity identity) { lock (NativeLock) { CheckIdentity(identity); return new(Timing(ReadNative(identity.DeviceName, uint.MaxValue)), Timing(ReadNative(identity.DeviceName, uint.MaxValue - 1))); } }
        public IReadOnlyList<DisplayTiming> Modes(DisplayIdentity identity)
        {
            lock (NativeLock)
            {
                CheckIdentity(identity);
                var list = new List<DisplayTiming>();
                // Probes up to 4096 indices and drops modes that lack required fields or report
                // Hertz 0 or 1; Distinct then merges timings that compare equal, such as modes
                // differing only in masked-off fields.
                for (uint i = 0; i < 4096; i++)
                {
                    var mode = DeviceMode.Create();
                    if (EnumSettings(identity.DeviceName, i, ref mode, 0) == 0) break;
                    if ((mode.Fields & RequiredFields) == RequiredFields && mode.Hertz > 1) list.Add(Timing(mode));
                }
                return list.Distinct().ToArray();
            }
        }
        private static DeviceMode ForWrite(DisplayTiming timing)
        {
            // Rejects zero sizes, depths below 32 bits, Orientation above 3 and Scaling above 2
            // before anything reaches the driver.
            if (timing == null || timing.Width == 0 || timing.Height == 0 || timing.Bits < 32 || timing.Orientation > 3 || timing.Scaling > 2) throw new ArgumentException("Nieprawidłowy tryb ekranu.");
            // Fields must hold all required bits and nothing outside OwnedFields; a timing made by
            // Timing passes, while one carrying an extra bit outside the mask throws.
            if ((timing.Fields & RequiredFields) != RequiredFields || (timing.Fields & ~OwnedFields) != 0) throw new ArgumentException("Nieprawidłowe pola trybu ekranu.");
            var m = DeviceMode.Create();
            // Only the owned values are copied; every other member keeps its value from Create.
            m.Fields = timing.Fields; m.Width = timing.Width; m.Height = timing.Height; m.Bits = timing.Bits; m.Hertz = timing.Hertz; m.Flags = timing.Flags; m.Orientation = timing.Orientation; m.Scaling = timing.Scaling; m.X = timing.X; m.Y = timing.Y;
            return m;
        }
        internal static void CheckResult(int code)
        {
            if (code == 0) return;
            // Zero is success and every other code throws; known codes get a reason and the rest a
            // generic one, e.g. -2 gives "(-2): tryb nieobsługiwany".
            string reason = code switch { 1 => "wymagany restart — zmiana nie jest zatwierdzona", -2 => "tryb nieobsługiwany", -3 => "nie zapisano preferencji użytkownika", -4 => "nieprawidłowe flagi", -5 => "nieprawidłowe parametry", -6 => "konflikt DualView", _ => "sterownik odrzucił zmianę" };
            throw new IOException("Windows nie potwierdził trybu ekranu (" + code + "): " + reason);
        }
        /// <summary>
        /// Makes the same flag-2 call that Write starts with, so a mode can be checked against the
        /// current identity without the later steps of Write.
        /// </summary>
        public void Test(DisplayIdentity identity, DisplayTiming mode) { lock (NativeLock) { CheckIdentity(identity); var m = ForWrite(mode); CheckResult(ChangeSettings(identity.DeviceName, ref m, 0, 2, 0)); } }
        public void Write(DisplayIdentity identity, DisplaySnapshot state)
        {
            lock (NativeLock)
            {
                // Cloned outputs and adapters without an active monitor are refused here, before
                // any change call.
                if (CheckIdentity(identity).ActiveMonitors != 1) throw new InvalidOperationException("Zmiany dla klonowanego lub niezidentyfikowanego ekranu wykonaj w Ustawieniach Windows.");
                var current = ForWrite(state.Current); var stored = ForWrite(state.Stored);
                // Both modes go through the flag-2 call first, so a mode the driver rejects stops
                // the write before either of the later calls.
                CheckResult(ChangeSettings(identity.DeviceName, ref current, 0, 2, 0));
                CheckResult(ChangeSettings(identity.DeviceName, ref stored, 0, 2, 0));
                // Read rechecks the identity and reads both modes back; only the parts that differ
                // from the requested snapshot are then written, Stored before Current.
                var verified = Read(identity);
                if (verified.Stored != state.Stored) CheckResult(ChangeSettings(identity.DeviceName, ref stored, 0, 0x10000001, 0));
                if (verified.Current != state.Current) CheckResult(ChangeSettings(identity.DeviceName, ref current, 0, 0, 0));
            }
        }
    }

public sealed record DnsSample(string Domain, double? Milliseconds, string Detail);

public static class DnsBenchmark
{
    public static string NormalizeDomain(string text)
    {
        // Trims spaces and trailing dots, converts IDN to ASCII and lowercases, e.g. "
        // Example.COM. " becomes "example.com"; IP literals, names over 253 characters, empty or
        // over-63 labels, edge hyphens and any character other than letter, digit or hyphen throw.
        var value = new IdnMapping().GetAscii(text.Trim().TrimEnd('.')).ToLowerInvariant(); if (value.Length is < 1 or > 253 || IPAddress.TryParse(value, out _) || value.Split('.').Any(l => l.Length is < 1 or > 63 || l[0] == '-' || l[^1] == '-' || l.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))) throw new ArgumentException("Podaj nazwę domeny, bez protokołu, ścieżki i adresu IP."); return value;
    }
    public static byte[] BuildQuery(string domain, ushort id)
    {
        // Header: the id in big-endian, the recursion-desired flag, one question and zero for the
        // other counts.
        domain = NormalizeDomain(domain); var packet = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        // Each label is length-prefixed; the closing bytes are the root terminator, then type A
        // and class IN, e.g. "a.pl" gives 12 + 2 + 3 + 5 = 22 bytes.
        foreach (var label in domain.Split('.')) { packet.Add((byte)label.Length); packet.AddRange(Encoding.ASCII.GetBytes(label)); } packet.AddRange([0, 0, 1, 0, 1]);
        return [.. packet];
    }
    /// <summary>
    /// Reads a big-endian 16-bit value and turns any read past the buffer into InvalidDataException
    /// rather than an index exception.
    /// </summary>
    private static ushort Word(byte[] b, int at) => at < 0 || at + 2 > b.Length ? throw new InvalidDataException("Niepełny pakiet DNS.") : BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at, 2));
    private static string Name(byte[] b, ref int at)
    {
        // after keeps the offset that follows the first compression pointer; the visited set and
        // the 128-step cap stop pointer loops, and length caps a decoded name at 254.
        int after = -1, steps = 0, length = 0; var labels = new List<string>(); var visited = new HashSet<int>();
        while (true)
        {
            if (at >= b.Length || !visited.Add(at) || ++steps > 128) throw new InvalidDataException("Uszkodzona nazwa DNS.");
            // Two high bits set mark a pointer, e.g. bytes C0 0C at offset 20 set after to 22 and
            // jump to offset 12; later pointers keep that first after.
            byte length4 = b[at++]; if ((length4 & 0b1100_0000) == 0b1100_0000) { if (at >= b.Length) throw new InvalidDataException("Niepełny wskaźnik DNS."); after = after < 0 ? at + 1 : after; at = ((length4 & 0b0011_1111) << 8) | b[at]; continue; }
            // At the zero label, at moves past the whole name: to after if a pointer was followed,
            // otherwise just past the terminator.
            if (length4 == 0) { at = after < 0 ? at : after; return string.Join('.', labels); }
            if (length4 > 63 || at + length4 > b.Length || (length += length4 + 1) > 254) throw new InvalidDataException("Nieprawidłowa etykieta DNS.");
            labels.Add(Encoding.ASCII.GetString(b, at, length4)); at += length4;
        }
    }
    public static bool ValidateResponse(byte[] response, byte[] query)
    {
        // Requires the query's id, the response bit with opcode zero, and exactly one question.
        if (response.Length < 12 || Word(response, 0) != Word(query, 0) || (response[2] & 0b1111_1000) != 0b1000_0000 || Word(response, 4) != 1) throw new InvalidDataException("Odpowiedź DNS nie pasuje do zapytania.");
        // The echoed question must match the asked name case-insensitively with type 1 and class
        // 1; q then points at the first answer record.
        int q = 12, p = 12; string asked = Name(response, ref q), expected = Name(query, ref p); if (!asked.Equals(expected, StringComparison.OrdinalIgnoreCase) || Word(response, q) != 1 || Word(response, q + 2) != 1) throw new InvalidDataException("Inna domena lub typ odpowiedzi DNS."); q += 4;
        // A set truncation bit returns true before the rcode and answers are read, which tells the
        // caller to retry over TCP; any nonzero rcode throws.
        if ((response[2] & 0b10) != 0) return true; int rcode = response[3] & 0xF; if (rcode != 0) throw new InvalidDataException("Kod odpowiedzi DNS: " + rcode + (rcode == 3 ? " (NXDOMAIN)" : ""));
        // Each answer is walked by name, type, class and data length, and the 10-byte step also
        // skips the 4-byte TTL; an A record with 4 data bytes marks success.
        bool answer = false; int count = Word(response, 6); for (int i = 0; i < count; i++) { Name(response, ref q); ushort type = Word(response, q), @class = Word(response, q + 2), length = Word(response, q + 8); q += 10; if (q + length > response.Length) throw new InvalidDataException("Niepełna odpowiedź DNS."); if (type == 1 && @class == 1 && length == 4) answer = true; q += length; }
        // False means a complete reply that contains an A record; a reply with none throws as
        // NODATA.
        return answer ? false : throw new InvalidDataException("Brak rekordu A w odpowiedzi (NODATA).");
    }
    public static async Task<DnsSample> QueryAsync(IPEndPoint server, string domain, CancellationToken token, int timeoutMs = 1500)
    {
        // The timeout must be between 1 and 10000 ms.
        domain = NormalizeDomain(domain); if (timeoutMs is < 1 or > 10000) throw new ArgumentOutOfRangeException(nameof(timeoutMs));
        // The linked source fires on the caller's token or after timeoutMs, and the stopwatch
        // spans both the UDP attempt and any TCP retry.
        byte[] query = BuildQuery(domain, (ushort)RandomNumberGenerator.GetInt32(65536)); using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(timeoutMs); var watch = Stopwatch.StartNew();
        // Cancellation by the deadline alone becomes a timeout sample, while the caller's own
        // cancellation propagates; socket and IO failures become a sample with no time, and
        // InvalidDataException from validation is not caught here.
        try
        {
            using var udp = new UdpClient(server.AddressFamily); udp.Connect(server); await udp.SendAsync(query, deadline.Token); byte[] response = (await udp.ReceiveAsync(deadline.Token)).Buffer; bool tcpFallback = ValidateResponse(response, query);
            if (tcpFallback)
            {
                // DNS over TCP prefixes each message with a 2-byte big-endian length, and the same
                // buffer is used to send and receive it; a TCP reply that is still truncated
                // throws.
                using var tcp = new TcpClient(server.AddressFamily); await tcp.ConnectAsync(server.Address, server.Port, deadline.Token); using var stream = tcp.GetStream(); byte[] length = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)query.Length); await stream.WriteAsync(length, deadline.Token); await stream.WriteAsync(query, deadline.Token); await stream.ReadExactlyAsync(length, deadline.Token); response = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)]; await stream.ReadExactlyAsync(response, deadline.Token); if (ValidateResponse(response, query)) throw new InvalidDataException("Odpowiedź TCP nadal jest obcięta.");
            }
            return new(domain, watch.Elapsed.TotalMilliseconds, tcpFallback ? "A · UDP→TCP" : "A · UDP");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return new(domain, null, "Przekroczono limit czasu."); }
        catch (Exception ex) when (ex is SocketException or IOException) { return new(domain, null, ex.Message); }
    }
}
