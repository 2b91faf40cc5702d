using System.Net.Sockets;

/// <summary>
/// Stand-in for the game client's connect.exe and for the new client's runtime OfflineDAoC.exe.
/// </summary>
static class Client
{
    const int DefaultPort = 10300;

    /// <summary>
    /// connect.exe game.dll &lt;host&gt;[:port] &lt;account&gt; &lt;password&gt;: logs in to the server and records
    /// its answer in connect.log in the working folder. Exit code 0 on a login.
    /// </summary>
    public static int Connect(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("Usage: connect.exe game.dll <host>[:port] <account> <password>");
            return 2;
        }
        string[] address = args[1].Split(':');
        string host = address[0];
        int port = address.Length > 1 ? int.Parse(address[1]) : DefaultPort;
        string answer;
        if (!File.Exists(args[0]))
            answer = "no game.dll at " + Path.GetFullPath(args[0]);
        else
        {
            try
            {
                using var client = ConnectWithRetry(host, port);
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                new StreamWriter(stream) { AutoFlush = true }.WriteLine($"LOGIN {args[2]} {args[3]}");
                answer = new StreamReader(stream).ReadLine() ?? "the server closed the connection";
            }
            catch (Exception e) when (e is SocketException or IOException)
            {
                answer = "no login: " + e.Message;
            }
        }
        File.AppendAllText("connect.log", $"{DateTime.Now:s} {host}:{port} as {args[2]}: {answer}\n");
        Console.WriteLine(answer);
        return answer.StartsWith("OK") ? 0 : 1;
    }

    /// <summary>The launcher may start the server just before the client, so refused connects are retried for a while.</summary>
    static TcpClient ConnectWithRetry(string host, int port)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                return new TcpClient(host, port);
            }
            catch (SocketException) when (DateTime.UtcNow < until)
            {
                Thread.Sleep(300);
            }
        }
    }

    /// <summary>The new client's runtime: records in OfflineDAoC.log beside it that it started, and exits.</summary>
    public static int NewClient(string[] args)
    {
        string folder = Path.GetDirectoryName(Environment.ProcessPath)!;
        File.AppendAllText(Path.Combine(folder, "OfflineDAoC.log"),
            $"{DateTime.Now:s} started in {Environment.CurrentDirectory} with [{string.Join(" ", args)}]\n");
        return 0;
    }
}
