/// <summary>Stand-in for the game client and the new client's runtime (issue 3).</summary>
static class Client
{
    public static int Connect(string[] args) => throw new NotImplementedException("Issue 3: the client stand-in.");

    public static int NewClient(string[] args) => throw new NotImplementedException("Issue 3: the new client stand-in.");
}
