/// <summary>Stand-in for the game server (issue 3).</summary>
static class CoreServer
{
    public static int Run(string[] args) => throw new NotImplementedException("Issue 3: the server stand-in.");
}
