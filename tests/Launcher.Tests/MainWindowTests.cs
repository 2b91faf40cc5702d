/*
 * Tests two launcher helpers. The portable account must be created once, with an account and
 * password that pass the join-friend rules, and then read back unchanged. ServerRunning and
 * ServerProcess must find a CoreServer.exe only under this game root's runtime/server folder.
 * StartServer copies an executable into a folder, writes it a serverconfig.xml with a free port,
 * starts it, and waits until that port accepts connections.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using OfflineDaoc.Launcher;
using OfflineDaoc.Launcher.Updates;

namespace OfflineDaoc.Launcher.Tests;

public class MainWindowTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "main-window-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_temp, true);

    [Fact]
    public void PortableAccountIsMadeOnceAndReadBack()
    {
        Directory.CreateDirectory(_temp);
        var made = PortableCredentials.ReadOrCreate(_temp);
        Assert.True(JoinFriend.IsValidAccount(made.Account));
        Assert.True(JoinFriend.IsValidPassword(made.Password));
        Assert.Equal(made, PortableCredentials.ReadOrCreate(_temp));
    }

    [Fact]
    public void ServerRunningFindsOnlyThisInstallationsServer()
    {
        string game = Path.Combine(_temp, "game");
        // A server under another folder is started, checked and killed before ours starts, so the
        // false result comes from the path check and not from no server running.
        using (var elsewhere = StartServer(Path.Combine(_temp, "other", "runtime", "server")))
        {
            try
            {
                Assert.False(GameUpdater.ServerRunning(game));
            }
            finally
            {
                elsewhere.Kill();
                elsewhere.WaitForExit();
            }
        }
        using var ours = StartServer(Path.Combine(game, "runtime", "server"));
        try
        {
            Assert.True(GameUpdater.ServerRunning(game));
            // ServerProcess must return the very process started here, compared by Id.
            using var found = GameUpdater.ServerProcess(game);
            Assert.Equal(ours.Id, found?.Id);
        }
        finally
        {
            ours.Kill();
            ours.WaitForExit();
        }
    }

    /// <summary>The server stand-in copied into the folder as CoreServer.exe, started, and listening on a free loopback port.</summary>
    private static Process StartServer(string folder)
    {
        string server = TestFiles.StandIn(folder, "CoreServer.exe");
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        // A listener on port 0 picks a free port, which is released at once so the server can bind
        // it from its config.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        File.WriteAllText(Path.Combine(folder, "config", "serverconfig.xml"), $"<root><Server><IP>127.0.0.1</IP><Port>{port}</Port></Server></root>");
        var started = Process.Start(new ProcessStartInfo(server) { UseShellExecute = false, WorkingDirectory = folder })!;
        // Polls every 100 ms. The catch filter lets the SocketException escape once 20 seconds
        // pass or the process has exited, so a dead server fails the test instead of looping.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return started;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !started.HasExited)
            {
            }
        }
    }
}
