using System.Net;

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

    const string Owed = "Issue 6: Host for Friends.";

    public static State Read(string runtime) => throw new NotImplementedException(Owed);
    public static void Enable(string runtime) => throw new NotImplementedException(Owed);
    public static void Disable(string runtime) => throw new NotImplementedException(Owed);
    public static void EnableInternet(string runtime) => throw new NotImplementedException(Owed);
    public static void DisableInternet(string runtime) => throw new NotImplementedException(Owed);
    /// <summary>The listen address of a hosting server: every address of this PC.</summary>
    public const string AllAddresses = "0.0.0.0";

    /// <summary>Loopback, or Host for Friends' all-addresses value; anything else, and nothing, is refused.</summary>
    public static bool IsAllowedListenAddress(string? ip) =>
        ip == AllAddresses || (IPAddress.TryParse(ip ?? "", out var address) && IPAddress.IsLoopback(address));
    public static Settings LoadSettings(string runtime) => throw new NotImplementedException(Owed);
    public static void SaveSettings(string runtime, Settings settings) => throw new NotImplementedException(Owed);
    public static bool TryParseFriendAddresses(string text, out List<string> friends, out string error) => throw new NotImplementedException(Owed);
    public static List<IPAddress> TailscaleAddresses() => throw new NotImplementedException(Owed);
    public static string FirewallRuleName(State state, string protocol) => throw new NotImplementedException(Owed);
    public static string FirewallScript(string runtime, State state, bool add, List<string> friends) => throw new NotImplementedException(Owed);
    public static RouterCheck CheckRouter(State state) => throw new NotImplementedException(Owed);
}
