namespace OfflineDaoc.Patcher;

/// <summary>Applies one world update step to the world database.</summary>
public sealed class WorldUpdate(string world, string file, string version, Action<string> log)
{
    public void Apply() => throw new NotImplementedException("Issue 9: world updates.");
}
