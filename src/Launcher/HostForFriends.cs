using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace OfflineDaoc.Launcher;

/// <summary>Host for Friends: the server's listen settings, the firewall rules and the router.</summary>
public static class HostForFriends
{
    public sealed record State(bool Hosting, int LoginPort, int UdpPort, bool DetectRegionIP, bool Internet);

    public sealed record RouterCheck(bool Usable, IPAddress? InternetAddress, string Message);

    public sealed class Settings
    {
        public List<string> FriendAddresses { get; set; } = new();
        public List<string> FirewallAppliedFor { get; set; } = new();
    }

    public const string SettingsFile = "host-for-friends.json";
    /// <summary>Where the router search is sent, as host:port; the start command points it at the router stand-in.</summary>
    public const string SsdpVariable = "DAOC_SANDBOX_SSDP";
    const string SsdpMulticast = "239.255.255.250:1900";
    const string Gateway = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";

    /// <summary>Short waits: a router on the home network answers at once or not at all.</summary>
    static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(3) };

    static string ConfigPath(string runtime) => Path.Combine(runtime, "server", "config", "serverconfig.xml");

    // Missing elements take the server's defaults; hosting means listening on all addresses.
    public static State Read(string runtime)
    {
        var server = Server(XDocument.Load(ConfigPath(runtime)));
        return new(server.Element("IP")?.Value.Trim() == AllAddresses, Port(server, "Port", JoinClient.ClassicLoginPort), Port(server, "UdpPort", 10400),
            Switch(server, "DetectRegionIP", true), Switch(server, "EnableUPnP", false));
    }
    public static void Enable(string runtime)
    {
        File.Copy(ConfigPath(runtime), Path.Combine(runtime, "server", "config", "serverconfig.before-host-for-friends.xml"), true);
        Change(runtime, ("IP", AllAddresses));
    }
    public static void Disable(string runtime) => Change(runtime, ("IP", "127.0.0.1"), ("EnableUPnP", bool.FalseString));
    public static void EnableInternet(string runtime) => Change(runtime, ("EnableUPnP", bool.TrueString));
    public static void DisableInternet(string runtime) => Change(runtime, ("EnableUPnP", bool.FalseString));

    // Only the named values change; the rest of the file keeps its text and layout (no declaration
    // or byte order mark is added). Switches are written True/False, as the config holds them.
    static void Change(string runtime, params (string Name, string Value)[] values)
    {
        var document = XDocument.Load(ConfigPath(runtime), LoadOptions.PreserveWhitespace);
        var server = Server(document);
        foreach (var (name, value) in values) server.SetElementValue(name, value);
        File.WriteAllText(ConfigPath(runtime), document.Declaration + document.ToString(SaveOptions.DisableFormatting));
    }
    static XElement Server(XDocument document) =>
        document.Root?.Element("Server") ?? throw new InvalidDataException("serverconfig.xml has no <Server> element.");
    static int Port(XElement server, string name, int fallback) =>
        server.Element(name) is not { } element ? fallback
        : int.TryParse(element.Value.Trim(), out int port) && port is >= 1 and <= 65535 ? port
        : throw new InvalidDataException($"<{name}> is not a port: {element.Value}");
    static bool Switch(XElement server, string name, bool fallback) =>
        server.Element(name) is not { } element ? fallback
        : bool.TryParse(element.Value.Trim(), out bool on) ? on
        : throw new InvalidDataException($"<{name}> is neither true nor false: {element.Value}");

    /// <summary>The listen address of a hosting server: every address of this PC.</summary>
    public const string AllAddresses = "0.0.0.0";

    /// <summary>Loopback, or Host for Friends' all-addresses value; anything else, and nothing, is refused.</summary>
    public static bool IsAllowedListenAddress(string? ip) =>
        ip == AllAddresses || (IPAddress.TryParse(ip ?? "", out var address) && IPAddress.IsLoopback(address));
    public static Settings LoadSettings(string runtime)
    {
        string path = Path.Combine(runtime, SettingsFile);
        return File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new() : new();
    }
    public static void SaveSettings(string runtime, Settings settings) =>
        File.WriteAllText(Path.Combine(runtime, SettingsFile), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Comma-separated addresses, each one JoinFriend.TryParseHost accepts; blanks between commas
    /// are skipped, so empty text is an empty list.
    /// </summary>
    public static bool TryParseFriendAddresses(string text, out List<string> friends, out string error)
    {
        friends = new();
        error = "";
        foreach (string entry in text.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0))
        {
            if (!JoinFriend.TryParseHost(entry, out var address, out _))
            {
                error = $"\"{entry}\" is not a friend's internet address: type theirs in dotted form, such as 203.0.113.5, not this PC's own.";
                return false;
            }
            friends.Add(address.ToString());
        }
        return true;
    }

    public static List<IPAddress> TailscaleAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && In(a, 100, 64, 10)).ToList();

    /// <summary>The ports are part of the name, so rules for other ports don't count as present.</summary>
    public static string FirewallRuleName(State state, string protocol) =>
        $"DAoC Sandbox Host for Friends {protocol} {(protocol == "TCP" ? state.LoginPort : state.UdpPort)}";

    /// <summary>
    /// The .cmd run elevated: deletes both rules, then when adding allows the server's login and UDP
    /// ports from Tailscale, the local subnet and the friends. Names and paths are in double quotes,
    /// which cmd hands to netsh unchanged and netsh takes off; they never hold a quote themselves.
    /// </summary>
    public static string FirewallScript(string runtime, State state, bool add, List<string> friends)
    {
        var script = new StringBuilder("@echo off\r\n");
        foreach (string protocol in new[] { "TCP", "UDP" })
            script.Append($"netsh advfirewall firewall delete rule name=\"{FirewallRuleName(state, protocol)}\"\r\n");
        if (add)
        {
            string from = string.Join(",", new[] { "100.64.0.0/10", "LocalSubnet" }.Concat(friends));
            string program = Path.GetFullPath(Path.Combine(runtime, "server", "CoreServer.exe"));
            foreach (var (protocol, port) in new[] { ("TCP", state.LoginPort), ("UDP", state.UdpPort) })
                script.Append($"netsh advfirewall firewall add rule name=\"{FirewallRuleName(state, protocol)}\" dir=in action=allow program=\"{program}\" protocol={protocol} localport={port} remoteip={from}\r\n");
        }
        return script.ToString();
    }

    /// <summary>
    /// Asks the router over UPnP for its internet address: an SSDP search (sent where
    /// DAOC_SANDBOX_SSDP says, else to the SSDP multicast address), its device description, and
    /// GetExternalIPAddress of its WAN connection service.
    /// </summary>
    public static RouterCheck CheckRouter(State state)
    {
        string? location = Search();
        if (location is null)
            return new(false, null, "No router answered (UPnP). Turn UPnP on in your router, or use Tailscale.");
        IPAddress? address;
        try
        {
            // Read as bytes: the XML names its own encoding, and routers often quote the charset, which
            // reading as text refuses.
            var description = XDocument.Load(new MemoryStream(Http.GetByteArrayAsync(location).GetAwaiter().GetResult()));
            var service = description.Descendants().FirstOrDefault(e => e.Name.LocalName == "service"
                && Child(e, "serviceType") is { } type && (type.Contains(":WANIPConnection:") || type.Contains(":WANPPPConnection:")));
            if (service is null)
                return new(false, null, "Your router answered but offers no internet connection service over UPnP. Use Tailscale.");
            string baseUrl = Child(description.Root!, "URLBase") is { Length: > 0 } urlBase ? urlBase : location;
            address = ExternalAddress(new Uri(new Uri(baseUrl), Child(service, "controlURL")), Child(service, "serviceType")!);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or XmlException or UriFormatException)
        {
            address = null;
        }
        if (address is null)
            return new(false, null, "Your router answered but did not tell its internet address over UPnP. Use Tailscale.");
        if (!JoinFriend.IsAllowedHost(address) || In(address, 10, 0, 8) || In(address, 172, 16, 12) || In(address, 192, 168, 16) || In(address, 100, 64, 10))
            return new(false, address, $"Your router's internet address {address} is private (your provider shares it, or another router sits in front): friends can't reach it. Use Tailscale.");
        return new(true, address, $"Router ready: friends on the internet join at {address} (login port {state.LoginPort}).");
    }

    // The LOCATION of the first answer, or null when none comes within the wait.
    static string? Search()
    {
        string target = Environment.GetEnvironmentVariable(SsdpVariable) is { Length: > 0 } set ? set.Trim() : SsdpMulticast;
        int colon = target.LastIndexOf(':');
        var to = new IPEndPoint(IPAddress.Parse(target.Substring(0, colon)), int.Parse(target.Substring(colon + 1)));
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.ReceiveTimeout = 2500;
        byte[] search = Encoding.ASCII.GetBytes($"M-SEARCH * HTTP/1.1\r\nHOST: {target}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {Gateway}\r\n\r\n");
        udp.Send(search, search.Length, to);
        var until = DateTime.UtcNow.AddSeconds(2.5);
        try
        {
            while (DateTime.UtcNow < until)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                foreach (string line in Encoding.ASCII.GetString(udp.Receive(ref from)).Split('\n'))
                    if (line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase)) return line.Substring(9).Trim();
            }
        }
        // A timeout, or a port nobody listens on.
        catch (SocketException) { }
        return null;
    }

    static IPAddress? ExternalAddress(Uri control, string serviceType)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, control)
        {
            Content = new StringContent("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
                + $"<s:Body><u:GetExternalIPAddress xmlns:u=\"{serviceType}\"/></s:Body></s:Envelope>", Encoding.UTF8, "text/xml"),
        };
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{serviceType}#GetExternalIPAddress\"");
        using var response = Http.SendAsync(request).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode) return null;
        string? value = XDocument.Load(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()).Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value.Trim();
        return IPAddress.TryParse(value ?? "", out var address) ? address : null;
    }

    static string? Child(XElement element, string name) => element.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value.Trim();

    // Whether an IPv4 address lies in first.second.0.0/bits.
    static bool In(IPAddress address, int first, int second, int bits)
    {
        byte[] b = address.GetAddressBytes();
        uint value = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]), mask = uint.MaxValue << (32 - bits);
        return (value & mask) == (uint)(first << 24 | second << 16);
    }
}
