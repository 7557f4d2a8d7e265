using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace OptiControl;

/// <summary>A physical Ethernet or Wi-Fi adapter that is up and carries IPv4; Id is the Windows interface GUID.</summary>
public sealed class AdapterRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public override string ToString() => Name;
}

/// <summary>IPv4 DNS of one adapter: either assigned by DHCP (Automatic) or a static list of one or two servers.</summary>
public sealed class DnsState
{
    public bool Automatic { get; set; }
    public string[] Servers { get; set; } = [];
    public override string ToString() => Automatic ? "automatycznie (DHCP)" : string.Join(", ", Servers);
}

/// <summary>
/// Static IPv4 DNS servers of one adapter. The static list is read from the adapter's TCP/IP key
/// (NameServer; empty means DHCP) and written with netsh, so undo puts back DHCP or the exact
/// earlier servers.
/// </summary>
public sealed class DnsTarget : IChangeTarget
{
    const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    readonly string adapterId;
    public DnsTarget(string adapterId)
    {
        // The id becomes part of a registry path, so only a bare interface GUID is accepted.
        if (!Guid.TryParseExact(adapterId, "B", out _)) throw new ArgumentException("Nieprawidłowy identyfikator karty sieciowej.");
        this.adapterId = adapterId;
    }
    public string Kind => "dns";
    public string Target => adapterId;
    public string Title => "DNS IPv4 · " + (Find()?.Name ?? adapterId);
    public bool RequiresAdmin => true;
    public bool HasEnded => false;

    static bool Listed(NetworkInterface n) =>
        n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.Wireless80211
        && n.OperationalStatus == OperationalStatus.Up && n.Supports(NetworkInterfaceComponent.IPv4);

    /// <summary>Adapters the DNS and live-traffic pages may offer.</summary>
    public static IReadOnlyList<AdapterRow> Adapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(Listed)
            .Select(n => new AdapterRow { Id = n.Id, Name = n.Name + " · " + n.Description })
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    NetworkInterface? Find() => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id.Equals(adapterId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A public unicast IPv4 address in plain dotted form: four decimal octets 0–255 without
    /// leading zeros, not 0.0.0.0/8, loopback, multicast, reserved or broadcast. Anything else
    /// (a host name, IPv6, appended text) is refused before it can reach netsh.
    /// </summary>
    public static bool ValidV4(string value)
    {
        var parts = value.Split('.');
        if (parts.Length != 4) return false;
        var octets = new int[4];
        for (var i = 0; i < 4; i++)
        {
            var part = parts[i];
            if (part.Length is 0 or > 3 || !part.All(c => c is >= '0' and <= '9') || part.Length > 1 && part[0] == '0') return false;
            octets[i] = int.Parse(part, System.Globalization.CultureInfo.InvariantCulture);
            if (octets[i] > 255) return false;
        }
        return octets[0] is not 0 and not 127 and < 224;
    }

    public void Validate(string state)
    {
        var value = Json.Decode<DnsState>(state);
        if (value.Automatic) { if (value.Servers.Length != 0) throw new ArgumentException("Tryb automatyczny (DHCP) nie przyjmuje listy serwerów."); return; }
        if (value.Servers.Length is < 1 or > 2) throw new ArgumentException("Podaj jeden lub dwa serwery DNS IPv4.");
        if (value.Servers.Any(s => !ValidV4(s))) throw new ArgumentException("Nieprawidłowy adres serwera DNS IPv4.");
        if (value.Servers.Distinct().Count() != value.Servers.Length) throw new ArgumentException("Serwery DNS powtarzają się.");
    }

    public string Read()
    {
        if (Find() is null) throw new IOException("Karta zniknęła. Odśwież listę kart.");
        using var key = Registry.LocalMachine.OpenSubKey(InterfacesKey + adapterId)
            ?? throw new IOException("Brak konfiguracji TCP/IP tej karty w rejestrze Windows.");
        // NameServer holds the static list (comma or space separated); empty or missing means DHCP.
        var servers = (key.GetValue("NameServer") as string ?? "").Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        return Json.Encode(new DnsState { Automatic = servers.Length == 0, Servers = servers });
    }

    public void Write(string state)
    {
        Validate(state);
        var value = Json.Decode<DnsState>(state);
        var adapter = Find() ?? throw new IOException("Karta zniknęła. Odśwież listę kart.");
        // netsh takes the interface index as its name, which avoids quoting a user-chosen alias.
        var index = adapter.GetIPProperties().GetIPv4Properties()?.Index ?? throw new IOException("Karta nie obsługuje IPv4.");
        var name = "name=" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (value.Automatic) { Platform.RunNetsh(["interface", "ipv4", "set", "dnsservers", name, "source=dhcp"]); return; }
        Platform.RunNetsh(["interface", "ipv4", "set", "dnsservers", name, "source=static", "address=" + value.Servers[0], "register=primary", "validate=no"]);
        for (var i = 1; i < value.Servers.Length; i++)
            Platform.RunNetsh(["interface", "ipv4", "add", "dnsservers", name, "address=" + value.Servers[i], "index=" + (i + 1), "validate=no"]);
    }

    public bool Equivalent(string a, string b)
    {
        var x = Json.Decode<DnsState>(a); var y = Json.Decode<DnsState>(b);
        return x.Automatic == y.Automatic && x.Servers.SequenceEqual(y.Servers);
    }
}
