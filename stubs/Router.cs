/// <summary>Stand-in for a UPnP router (issue 6).</summary>
static class Router
{
    public static int Run(string[] args) => throw new NotImplementedException("Issue 6: the router stand-in.");
}
