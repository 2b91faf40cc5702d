namespace OfflineDaoc.Launcher.Updates;

/// <summary>The download half of the updater: the manifest, the pack zips and the orphans.</summary>
public sealed partial class GameUpdater
{
    const string Owed = "Issue 7: the download half of GameUpdater.";

    public Task<Manifest> FetchManifestAsync(CancellationToken ct = default) => throw new NotImplementedException(Owed);

    private Task<(string Zip, bool OneUse)> DownloadAsync(Manifest manifest, PackInfo pack, string downloadsFolder,
        List<LocalPack> localCopies, Action<long> onBytes, Action<string> onActivity, CancellationToken ct) =>
        throw new NotImplementedException(Owed);

    private int RemoveOrphans(Func<string, bool> keep) => throw new NotImplementedException(Owed);

    public sealed partial class MissingPacksException
    {
        public MissingPacksException(PackInfo[] missing) : base(Describe(missing))
        {
            Missing = missing;
        }
    }
}
