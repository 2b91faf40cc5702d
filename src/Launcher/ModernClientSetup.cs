namespace OfflineDaoc.Launcher;

/// <summary>Copies the player's own client into the profile's folder and patches the copy.</summary>
public static class ModernClientSetup
{
    public sealed record Patch(string ClientVersion);

    const string Owed = "Issue 8: client setup.";

    public static Patch Load(string runtime) => throw new NotImplementedException(Owed);
    public static bool IsSetUp(ModernClientProfile profile) => throw new NotImplementedException(Owed);
    public static string? CheckSource(string folder, Patch patch) => throw new NotImplementedException(Owed);
    public static void Install(string source, string destination, Patch patch, IProgress<(long done, long total, string activity)>? progress, CancellationToken ct) => throw new NotImplementedException(Owed);
    public static string[] Stale(string folder, Patch patch) => throw new NotImplementedException(Owed);
    public static string[] NeedSource(string folder, Patch patch) => throw new NotImplementedException(Owed);
    public static string? RememberedSource(string folder) => throw new NotImplementedException(Owed);
    public static void Update(string folder, Patch patch, string? source) => throw new NotImplementedException(Owed);
}
