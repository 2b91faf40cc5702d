using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// Stand-in for the game server, CoreServer.exe. Listens on the IP and Port of
/// config/serverconfig.xml in its own folder and takes logins: "LOGIN &lt;account&gt; &lt;password&gt;".
/// An account is made at its first login (kept in accounts.txt), later logins need its password.
/// Each login and its answer are appended to logins.log. Runs until it is stopped.
/// </summary>
static class CoreServer
{
    static readonly object Files = new();

    public static int Run(string[] args)
    {
        string folder = Path.GetDirectoryName(Environment.ProcessPath)!;
        var server = XDocument.Load(Path.Combine(folder, "config", "serverconfig.xml")).Root!.Element("Server")!;
        var listener = new TcpListener(IPAddress.Parse((string)server.Element("IP")!), int.Parse((string)server.Element("Port")!));
        listener.Start();
        Console.WriteLine($"Listening on {listener.LocalEndpoint}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            _ = Task.Run(() => Serve(client, folder));
        }
    }

    static void Serve(TcpClient client, string folder)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                string? line = new StreamReader(stream).ReadLine();
                // A reachability probe connects and closes without a line.
                if (line is null) return;
                string[] parts = line.Split(' ', 3);
                string answer = parts.Length == 3 && parts[0] == "LOGIN" ? Login(folder, parts[1], parts[2]) : "ERROR expected LOGIN <account> <password>";
                new StreamWriter(stream) { AutoFlush = true }.WriteLine(answer);
                lock (Files)
                    File.AppendAllText(Path.Combine(folder, "logins.log"), $"{DateTime.Now:s} {client.Client.RemoteEndPoint} {(parts.Length == 3 ? parts[1] : "?")}: {answer}\n");
            }
            catch (IOException)
            {
                // The client went away; the next one is served.
            }
        }
    }

    static string Login(string folder, string account, string password)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
        string accounts = Path.Combine(folder, "accounts.txt");
        lock (Files)
        {
            var known = File.Exists(accounts) ? File.ReadAllLines(accounts).Select(l => l.Split(' ')).ToDictionary(p => p[0], p => p[1]) : [];
            if (!known.TryGetValue(account, out var stored))
            {
                File.AppendAllText(accounts, $"{account} {hash}\n");
                return $"OK account {account} created, welcome";
            }
            return stored == hash ? $"OK welcome back, {account}" : "DENIED wrong password for " + account;
        }
    }
}
