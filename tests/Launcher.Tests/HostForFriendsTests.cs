using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using OfflineDaoc.Launcher;

namespace OfflineDaoc.Launcher.Tests;

public class HostForFriendsTests : IDisposable
{
    /// <summary>
    /// A loopback-only config on ports 10330 and 10430 with UPnP off, and the baseline that Disable
    /// must restore exactly.
    /// </summary>
    const string LocalConfig = "<root>\n  <Server>\n    <IP>127.0.0.1</IP>\n    <Port>10330</Port>\n    <UdpPort>10430</UdpPort>\n    <EnableUPnP>False</EnableUPnP>\n    <DBType>SQLITE</DBType>\n  </Server>\n</root>";
    readonly string _runtime = Path.Combine(Path.GetTempPath(), "host-for-friends-" + Guid.NewGuid().ToString("N"));
    string Config => Path.Combine(_runtime, "server", "config", "serverconfig.xml");

    public HostForFriendsTests() => Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
    public void Dispose() => Directory.Delete(_runtime, true);

    [Fact]
    public void HostingAndInternetModeRewriteTheServerConfigAfterABackup()
    {
        File.WriteAllText(Config, LocalConfig);
        Assert.Equal(new HostForFriends.State(false, 10330, 10430, true, false), HostForFriends.Read(_runtime));

        HostForFriends.Enable(_runtime);
        // Enable saves the untouched text before switching the IP to 0.0.0.0.
        Assert.Equal(LocalConfig, File.ReadAllText(Path.Combine(_runtime, "server", "config", "serverconfig.before-host-for-friends.xml")));
        Assert.Equal("0.0.0.0", XDocument.Load(Config).Root!.Element("Server")!.Element("IP")!.Value);
        HostForFriends.EnableInternet(_runtime);
        Assert.Equal(new HostForFriends.State(true, 10330, 10430, true, true), HostForFriends.Read(_runtime));

        HostForFriends.Disable(_runtime);
        // Disable gives back the original file text byte for byte, not a re-serialized copy.
        Assert.Equal(LocalConfig, File.ReadAllText(Config));
    }

    [Fact]
    public void ReadTakesDefaultsForMissingValuesAndRefusesABadPort()
    {
        File.WriteAllText(Config, "<root><Server><IP>0.0.0.0</IP></Server></root>");
        Assert.Equal(new HostForFriends.State(true, 10300, 10400, true, false), HostForFriends.Read(_runtime));
        File.WriteAllText(Config, "<root><Server><Port>login</Port></Server></root>");
        // A port that is not a number is reported as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => HostForFriends.Read(_runtime));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("0.0.0.0", true)]
    [InlineData("192.168.1.10", false)]
    [InlineData("localhost", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void OnlyLoopbackOrAllAddressesMayBeListenedOn(string? ip, bool allowed) =>
        Assert.Equal(allowed, HostForFriends.IsAllowedListenAddress(ip));

    [Theory]
    [InlineData("", "")]
    [InlineData(" 203.0.113.5 ,198.51.100.7, ", "203.0.113.5|198.51.100.7")]
    public void FriendAddressesAreCommaSeparated(string text, string expected)
    {
        Assert.True(HostForFriends.TryParseFriendAddresses(text, out var friends, out _));
        Assert.Equal(expected, string.Join("|", friends));
    }

    [Theory]
    [InlineData("203.0.113.5, 127.0.0.1", "127.0.0.1")]
    [InlineData("203.0.113.5, example.org", "example.org")]
    [InlineData("203.0.113.5 198.51.100.7", "203.0.113.5 198.51.100.7")]
    public void AnOddFriendAddressIsNamed(string text, string odd)
    {
        Assert.False(HostForFriends.TryParseFriendAddresses(text, out _, out string error));
        Assert.Contains($"\"{odd}\"", error);
    }

    // Runs the script the way the form does (cmd.exe /c), here through the cmd.exe and netsh stand-ins.
    [Fact]
    public void FirewallScriptReplacesBothRulesAndRemovesThem()
    {
        var state = new HostForFriends.State(true, 10330, 10430, true, true);
        string rules = Path.Combine(_runtime, "rules.txt");
        var add = HostForFriends.FirewallScript(_runtime, state, true, new() { "203.0.113.5" });
        RunScript(add, rules);
        // Running the add script twice still leaves two lines, so it replaces existing rules
        // instead of adding copies.
        RunScript(add, rules);

        string[] lines = File.ReadAllLines(rules);
        Assert.Equal(2, lines.Length);
        string from = "\tremoteip=100.64.0.0/10,LocalSubnet,203.0.113.5";
        Assert.StartsWith(HostForFriends.FirewallRuleName(state, "TCP") + "\t", lines[0]);
        Assert.Contains("\tprotocol=TCP\tlocalport=10330" + from, lines[0]);
        Assert.StartsWith(HostForFriends.FirewallRuleName(state, "UDP") + "\t", lines[1]);
        Assert.Contains("\tprotocol=UDP\tlocalport=10430" + from, lines[1]);

        // With false the script only deletes, which leaves the rules file empty.
        RunScript(HostForFriends.FirewallScript(_runtime, state, false, new()), rules);
        Assert.Empty(File.ReadAllLines(rules));
    }

    void RunScript(string text, string rules)
    {
        string script = Path.Combine(_runtime, "host-for-friends-firewall.cmd"), path = Path.Combine(TestFiles.Top(), "stubs", "path");
        File.WriteAllText(script, text);
        var start = new ProcessStartInfo(Path.Combine(path, "cmd.exe")) { UseShellExecute = false, Arguments = $"/c \"{script}\"" };
        start.Environment["PATH"] = path + Path.PathSeparator + start.Environment["PATH"];
        start.Environment["DAOC_SANDBOX_NETSH_RULES"] = rules;
        using var process = Process.Start(start)!;
        process.WaitForExit();
    }
}

// These set DAOC_SANDBOX_SSDP, so they stay in one class and never run at the same time.
public class HostForFriendsRouterTests
{
    /// <summary>
    /// Internet mode on ports 10330 and 10430, passed to CheckRouter.
    /// </summary>
    static readonly HostForFriends.State Internet = new(true, 10330, 10430, true, true);

    [Theory]
    [InlineData("203.0.113.7", true, "Router ready")]
    [InlineData("192.168.1.20", false, "private")]
    public void CheckRouterAsksTheRouterForItsInternetAddress(string internet, bool usable, string says)
    {
        string folder = Path.Combine(Path.GetTempPath(), "router-" + Guid.NewGuid().ToString("N"));
        using var router = Process.Start(new ProcessStartInfo(TestFiles.StandIn(folder, "router")) { UseShellExecute = false, RedirectStandardOutput = true, Arguments = internet + " 127.0.0.1:0" })!;
        try
        {
            var check = WithSsdp(router.StandardOutput.ReadLine()!.Substring("SSDP ".Length));
            // A private internet address is still reported, but marked as not usable.
            Assert.Equal((usable, internet), (check.Usable, check.InternetAddress?.ToString()));
            Assert.Contains(says, check.Message);
            Assert.Contains(internet, check.Message);
        }
        finally
        {
            router.Kill();
            router.WaitForExit();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void CheckRouterSaysSoWhenNoRouterAnswers()
    {
        // The socket is bound but never read, so no answer comes back and CheckRouter has to give
        // up on its own.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var check = WithSsdp(silent.Client.LocalEndPoint!.ToString());
        Assert.Equal((false, null), (check.Usable, check.InternetAddress));
        Assert.Contains("No router answered", check.Message);
    }

    static HostForFriends.RouterCheck WithSsdp(string target)
    {
        // The variable points CheckRouter's search at the given endpoint. It is cleared in finally
        // so that later tests see it unset.
        Environment.SetEnvironmentVariable(HostForFriends.SsdpVariable, target);
        try { return HostForFriends.CheckRouter(Internet); }
        finally { Environment.SetEnvironmentVariable(HostForFriends.SsdpVariable, null); }
    }
}
