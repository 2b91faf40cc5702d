/*
 * Imitates a router's UPnP gateway on loopback. Run checks its arguments and opens an HTTP
 * listener on a free loopback port, whose URL goes into every SSDP answer. It then runs the UDP
 * answer loop and the HTTP loop together until the process is stopped.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Stand-in for a home router's UPnP. Usage: router &lt;internet address&gt; &lt;loopback address:port&gt;.
/// Answers SSDP searches for the gateway on the given loopback address and port (port 0 picks one;
/// the first line printed is "SSDP address:port"), and serves over HTTP on loopback its device
/// description and the GetExternalIPAddress action of its WANIPConnection service, which reports
/// the internet address it was started with. Runs until stopped.
/// </summary>
static class Router
{
    const string Gateway = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
    const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
    const string Udn = "uuid:5a3d0e47-1c2b-4f6e-9a8d-0b1c2d3e4f50";

    public static int Run(string[] args)
    {
        if (args.Length != 2 || !IPAddress.TryParse(args[0], out var internet) || !IPEndPoint.TryParse(args[1], out var ssdp) || !IPAddress.IsLoopback(ssdp.Address))
        {
            Console.Error.WriteLine("Usage: router <internet address> <loopback address:port>");
            return 2;
        }
        var http = new TcpListener(IPAddress.Loopback, 0);
        http.Start();
        string location = $"http://127.0.0.1:{((IPEndPoint)http.LocalEndpoint).Port}/rootDesc.xml";
        using var udp = new UdpClient(ssdp);
        Console.WriteLine("SSDP " + udp.Client.LocalEndPoint);
        Task.WaitAll(Answer(udp, location), Serve(http, internet));
        return 0;
    }

    // Answers M-SEARCH requests whose search target is something this router is.
    static async Task Answer(UdpClient udp, string location)
    {
        while (true)
        {
            var request = await udp.ReceiveAsync();
            var lines = Encoding.ASCII.GetString(request.Buffer).Split("\r\n");
            string? target = lines.FirstOrDefault(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))?[3..].Trim();
            if (!lines[0].StartsWith("M-SEARCH * ") || target is not ("ssdp:all" or "upnp:rootdevice" or Gateway or Service)) continue;
            // For ssdp:all this sends a single answer, as the gateway, where a UPnP device sends
            // one answer for each device and service it has.
            string st = target == "ssdp:all" ? Gateway : target;
            byte[] answer = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\nLOCATION: {location}\r\nSERVER: Linux UPnP/1.1 router-stand-in/1.0\r\nST: {st}\r\nUSN: {Udn}::{st}\r\n\r\n");
            await udp.SendAsync(answer, answer.Length, request.RemoteEndPoint);
        }
    }

    static async Task Serve(TcpListener http, IPAddress internet)
    {
        while (true)
        {
            using var client = await http.AcceptTcpClientAsync();
            try { await Exchange(client, internet); }
            // A caller that hangs up only ends its own exchange.
            catch (IOException) { }
        }
    }

    static async Task Exchange(TcpClient client, IPAddress internet)
    {
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        string[] first = (await reader.ReadLineAsync() ?? "").Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            if (line.IndexOf(':') is > 0 and int colon) headers[line[..colon]] = line[(colon + 1)..].Trim();
        var body = new char[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        if (body.Length > 0) await reader.ReadBlockAsync(body, 0, body.Length);
        var (status, text) = Respond(first[0], first.Length > 1 ? first[1] : "", headers.GetValueOrDefault("SOAPAction", ""), new string(body), internet);
        byte[] content = Encoding.UTF8.GetBytes(text);
        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head);
        await stream.WriteAsync(content);
    }

    static (string Status, string Text) Respond(string method, string path, string action, string body, IPAddress internet)
    {
        if (method == "GET" && path == "/rootDesc.xml")
            return ("200 OK", $"""
                <?xml version="1.0"?>
                <root xmlns="urn:schemas-upnp-org:device-1-0"><specVersion><major>1</major><minor>0</minor></specVersion>
                <device><deviceType>{Gateway}</deviceType><friendlyName>Router stand-in</friendlyName><UDN>{Udn}</UDN>
                <deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>
                <deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>
                <serviceList><service><serviceType>{Service}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
                <controlURL>/ctl/IPConn</controlURL><eventSubURL>/evt/IPConn</eventSubURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList>
                </device></deviceList></device></deviceList></device></root>
                """);
        if (method != "POST" || path != "/ctl/IPConn") return ("404 Not Found", "");
        // Only GetExternalIPAddress is handled. Any other action, including the port-mapping
        // actions that the WANIPConnection service defines, gets the Invalid Action fault.
        if (action.Trim('"') == Service + "#GetExternalIPAddress" && body.Contains("GetExternalIPAddress"))
            return ("200 OK", Envelope($"<u:GetExternalIPAddressResponse xmlns:u=\"{Service}\"><NewExternalIPAddress>{internet}</NewExternalIPAddress></u:GetExternalIPAddressResponse>"));
        return ("500 Internal Server Error", Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>401</errorCode><errorDescription>Invalid Action</errorDescription></UPnPError></detail></s:Fault>"));
    }

    static string Envelope(string content) =>
        $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{content}</s:Body></s:Envelope>";
}
