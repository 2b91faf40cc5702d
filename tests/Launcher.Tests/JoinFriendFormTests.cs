using System.Net;
using System.Net.Sockets;
using OfflineDaoc.Launcher;

namespace OfflineDaoc.Launcher.Tests;

public class JoinFriendFormTests
{
    [Fact]
    public async Task JoinStartsTheClientWithHostAccountAndPasswordOnlyWhenTheHostAnswers()
    {
        // Loopback stands in for the friend's host: the decision takes an already parsed address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Bound but not listening: connects to it are refused, and no other test can take the port.
        using var silent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        try
        {
            int open = ((IPEndPoint)listener.LocalEndpoint).Port, closed = ((IPEndPoint)silent.LocalEndPoint).Port;
            var reachable = new JoinClient("client", "connect.exe", open, null);
            var start = await JoinFriendForm.StartInfoIfReachableAsync(reachable, IPAddress.Loopback, "friend", "s3cret!", TimeSpan.FromSeconds(5));
            Assert.NotNull(start);
            Assert.Equal("game.dll 127.0.0.1 friend s3cret!", start!.Arguments);

            var unreachable = reachable with { LoginPort = closed };
            Assert.Null(await JoinFriendForm.StartInfoIfReachableAsync(unreachable, IPAddress.Loopback, "friend", "s3cret!", TimeSpan.FromSeconds(5)));
        }
        finally
        {
            listener.Stop();
        }
    }
}
