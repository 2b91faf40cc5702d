namespace OfflineDaoc.Launcher;

/// <summary>The account this installation logs into its own server with.</summary>
public sealed record PortableCredentials(string Account, string Password)
{
    public static PortableCredentials ReadOrCreate(string runtime) =>
        throw new NotImplementedException("Issue 3: the portable account.");
}
