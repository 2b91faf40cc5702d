using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace OfflineDaoc.Launcher;

/// <summary>
/// The pure rules behind Join a friend: which host address may be typed, and how an account or password
/// is spelled, plus a plain reachability probe of the host.
/// </summary>
public static class JoinFriend
{
    /// <summary>
    /// Whether an address may be typed for a host at all. A joinable host must be ANOTHER machine
    /// (loopback is refused, so one cannot join itself) reached over IPv4. The unspecified 0.x range,
    /// multicast and above (224 and up) and link-local 169.254.x.x are refused as well.
    /// </summary>
    public static bool IsAllowedHost(IPAddress address) =>
        // AddressFamily first, unconditionally: the byte indexing below is only meaningful for IPv4.
        address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address)
        && address.GetAddressBytes() is [var first, var second, ..]
        && first != 0 && first < 224 && !(first == 169 && second == 254);

    /// <summary>
    /// Parses, validates and canonicalises what was typed. The text must echo the parsed address
    /// exactly: that rejects any spelling not in the canonical dotted decimal .NET emits back
    /// ("1.2.3.4.5", "127.1"), and an IPv6 literal outright.
    /// </summary>
    public static bool TryParseHost(string text, out IPAddress address, out string error)
    {
        text = text.Trim();
        bool parsed = IPAddress.TryParse(text, out IPAddress? parsedAddress);
        if (!parsed || parsedAddress is null || parsedAddress.AddressFamily != AddressFamily.InterNetwork
            || !string.Equals(parsedAddress.ToString(), text, StringComparison.Ordinal))
        {
            // The out value must be assigned, so callers should go by the return value, not by
            // address.
            address = IPAddress.None;
            error = "Enter the host's address in dotted form, such as 100.90.12.34.";
            return false;
        }
        // This fires for 0.x, multicast and link-local too, even though the message names only
        // this PC.
        if (!IsAllowedHost(parsedAddress))
        {
            address = IPAddress.None;
            error = "Use the host's Tailscale, home-network or internet address, not this PC's own.";
            return false;
        }
        address = parsedAddress;
        error = "";
        return true;
    }

    /// <summary>
    /// An account: one to twenty ASCII letters and digits.
    /// </summary>
    public static bool IsValidAccount(string account) =>
        account.Length is >= 1 and <= 20 && account.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// A password: printable ASCII, one to twenty characters.
    /// </summary>
    public static bool IsValidPassword(string password) =>
        password.Length is >= 1 and <= 20 && password.All(character => character is >= ' ' and <= '~');

    /// <summary>
    /// Whether the host answers: a TCP connect to its address on the given port.
    /// False on refusal or timeout.
    /// </summary>
    public static async Task<bool> CanReachAsync(IPAddress host, int port, TimeSpan timeout)
    {
        using TcpClient client = new(AddressFamily.InterNetwork);
        using CancellationTokenSource cancel = new(timeout);
        try
        {
            // The token's timer starts when the source is created, and the connect is cancelled
            // once the timeout passes. That surfaces as OperationCanceledException, which is
            // reported as unreachable.
            await client.ConnectAsync(host, port, cancel.Token);
            return client.Connected;
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // Only socket, cancellation and disposal failures mean "no answer". Other errors, such
            // as a port outside 0 to 65535, still propagate.
            return false;
        }
    }
}
