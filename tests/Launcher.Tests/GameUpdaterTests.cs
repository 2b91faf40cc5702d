/*
 * Drives GameUpdater end to end against a file-URI source in a per-test temp folder. Pack writes
 * zips and computes their SHA-256, Publish writes the manifest, and InstallAsync fetches it, plans
 * and applies. The tests cover a first install, a state file without its lists, changed content
 * with orphan removal, a bad hash and a pack found later in a bundle. Each assertion builds a
 * fresh updater so that the state is read back from disk.
 */
using System.IO.Compression;
using System.Text.Json;
using OfflineDaoc.Launcher.Updates;

namespace OfflineDaoc.Launcher.Tests;

public sealed class GameUpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root, which Dispose
    /// deletes with everything in it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
    private string Source => Path.Combine(_root, "source");
    private string Game => Path.Combine(_root, "game");

    public GameUpdaterTests()
    {
        Directory.CreateDirectory(Source);
        Directory.CreateDirectory(Path.Combine(Game, "runtime"));
        // The runtime folder's source file is a "#" comment line followed by the manifest's file
        // URI.
        File.WriteAllText(Path.Combine(Game, "runtime", GameUpdater.SourceFile),
            "# the test's update folder\n" + new Uri(Path.Combine(Source, "manifest.json")).AbsoluteUri);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Progress&lt;T&gt; would post reports to a synchronization context, so the last one might
    /// arrive after the await returns. Calling straight through keeps the final report in hand for
    /// the asserts.
    /// </summary>
    private sealed class Sync(Action<GameUpdater.Progress> report) : IProgress<GameUpdater.Progress>
    {
        public void Report(GameUpdater.Progress value) => report(value);
    }

    /// <summary>A pack zip in the source folder; files are "path=text", paths relative to the game root.</summary>
    private GameUpdater.PackInfo Pack(string id, string source, params string[] files)
    {
        string zip = Path.Combine(Source, id + ".zip");
        // ZipFile.Open in Create mode throws if the file exists, and Publish "2" packs "docs"
        // again under the same name.
        File.Delete(zip);
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string[] f in files.Select(f => f.Split('=')))
                using (StreamWriter w = new(archive.CreateEntry(f[0]).Open()))
                    w.Write(f[1]);
        using FileStream stream = File.OpenRead(zip);
        // The hash is upper-case hex without dashes, taken from the finished zip. The size is read
        // from the same open stream.
        string hash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(stream)).Replace("-", "");
        return new(id, "base", source, id + ".zip", 10, files.Length, string.Join(",", files), false, stream.Length, hash);
    }

    private void Publish(string version, params GameUpdater.PackInfo[] packs) =>
        File.WriteAllText(Path.Combine(Source, "manifest.json"), JsonSerializer.Serialize(new GameUpdater.Manifest(1, version, "", "",
            new() { ["web"] = new Uri(Source).AbsoluteUri, ["disc"] = "on the disc" },
            new() { ["base"] = new("Base", true, "", 0, 0) }, ["runtime/keep/*.ini"], packs)));

    private GameUpdater Updater() => GameUpdater.ForLauncher(Path.Combine(Game, "runtime"));

    private static async Task<GameUpdater.Result> InstallAsync(GameUpdater updater, Action<GameUpdater.Progress>? report = null)
    {
        GameUpdater.Manifest manifest = await updater.FetchManifestAsync();
        // The plan is made with an empty second argument, and progress goes through Sync.
        return await updater.ApplyAsync(updater.MakePlan(manifest, []), new Sync(report ?? (_ => { })), CancellationToken.None);
    }

    private string Text(string rel) => File.ReadAllText(Path.Combine(Game, rel));
    private bool Exists(string rel) => File.Exists(Path.Combine(Game, rel));

    [Fact]
    public async Task FirstInstallFromAFileSourceWritesTheFilesAndTheState()
    {
        GameUpdater.PackInfo[] packs = [Pack("docs", "web", "runtime/docs/a.txt=A", "runtime/docs/b.txt=B"), Pack("cfg", "web", "runtime/c.ini=C")];
        Publish("1", packs);
        GameUpdater.Progress? last = null;

        GameUpdater.Result result = await InstallAsync(Updater(), p => last = p);

        Assert.Equal(2, result.Packs);
        // The last report's Done equals the sum of both zip sizes, so progress counts downloaded
        // zip bytes.
        Assert.Equal(packs.Sum(p => p.ZipSize), last!.Done);
        Assert.Equal(("A", "B", "C"), (Text("runtime/docs/a.txt"), Text("runtime/docs/b.txt"), Text("runtime/c.ini")));
        GameUpdater again = Updater();
        Assert.Equal("1", again.State.Version);
        Assert.True(again.MakePlan(await again.FetchManifestAsync(), []).UpToDate);
        // After a successful install the downloads folder is removed.
        Assert.False(Directory.Exists(again.DownloadsFolder));
    }

    [Fact]
    public async Task AStateFileWithoutItsListsIsPlannedAndInstalledOver()
    {
        Publish("1", Pack("docs", "web", "runtime/docs/a.txt=A"));
        // A state file holding only a version must not count as up to date.
        File.WriteAllText(Path.Combine(Game, GameUpdater.StateFile), "{\"version\": \"1\"}");

        GameUpdater updater = Updater();
        await InstallAsync(updater);

        Assert.Equal("A", Text("runtime/docs/a.txt"));
        Assert.Equal(new[] { "docs" }, updater.State.Packs.Keys);
    }

    [Fact]
    public async Task ChangedContentReplacesFilesAndRemovesOnlyTrueOrphans()
    {
        Publish("1", Pack("docs", "web", "runtime/docs/a.txt=A", "runtime/old/b.txt=B", "runtime/moved.txt=M"),
            Pack("cfg", "web", "runtime/keep/player.ini=default"));
        await InstallAsync(Updater());
        File.WriteAllText(Path.Combine(Game, "runtime/keep/player.ini"), "mine");
        // docs drops b.txt and hands moved.txt to a new pack; cfg leaves the manifest, its kept file stays.
        Publish("2", Pack("docs", "web", "runtime/docs/a.txt=A2"), Pack("more", "web", "runtime/moved.txt=M"));

        GameUpdater updater = Updater();
        GameUpdater.Result result = await InstallAsync(updater);

        // Only b.txt is removed. moved.txt now belongs to "more", and player.ini matches the keep
        // pattern even though its pack left the manifest.
        Assert.Equal(1, result.Removed);
        Assert.Equal("A2", Text("runtime/docs/a.txt"));
        // Once its last file goes, the emptied folder is deleted too.
        Assert.False(Directory.Exists(Path.Combine(Game, "runtime", "old")));
        Assert.True(Exists("runtime/moved.txt"));
        Assert.Equal("mine", Text("runtime/keep/player.ini"));
        Assert.Empty(updater.State.Orphans);
        Assert.Equal(new[] { "docs", "more" }, updater.State.Packs.Keys.OrderBy(k => k));
    }

    [Fact]
    public async Task APackWithABadHashFailsAndTheNextAttemptContinues()
    {
        GameUpdater.PackInfo good = Pack("bad", "web", "runtime/x.txt=X");
        // A hash of all zeros cannot match, so applying the pack throws InvalidDataException,
        // whose message names the pack.
        Publish("1", good with { ZipSha256 = new string('0', 64) });

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => InstallAsync(Updater()));

        Assert.Contains("bad", error.Message);
        Assert.False(Exists("runtime/x.txt"));
        // The version stays "1". A failed attempt records nothing, so the next updater still sees
        // the game as not installed.
        Publish("1", good);
        GameUpdater updater = Updater();
        Assert.False(updater.IsInstalled);
        await InstallAsync(updater);
        Assert.Equal("X", Text("runtime/x.txt"));
    }

    [Fact]
    public async Task APackWithoutAddressIsMissingUntilAZipHoldingItIsFound()
    {
        // A pack whose source is "disc" has no address to download from.
        GameUpdater.PackInfo pack = Pack("part1", "disc", "runtime/big.dat=data");
        Publish("1", pack);
        GameUpdater updater = Updater();

        var missing = await Assert.ThrowsAsync<GameUpdater.MissingPacksException>(() => InstallAsync(updater));
        Assert.Equal(pack, Assert.Single(missing.Missing));

        string found = Path.Combine(_root, "found");
        Directory.CreateDirectory(found);
        // The pack zip is nested under parts/ inside another zip, so AddPackFolder must look
        // inside zips by file name.
        using (ZipArchive bundle = ZipFile.Open(Path.Combine(found, "bundle.zip"), ZipArchiveMode.Create))
            bundle.CreateEntryFromFile(Path.Combine(Source, pack.File), "parts/" + pack.File);
        updater.AddPackFolder(found);
        await InstallAsync(updater);

        Assert.Equal("data", Text("runtime/big.dat"));
        Assert.True(updater.IsInstalled);
        Assert.False(Directory.Exists(updater.DownloadsFolder)); // the copy taken out was one-use
    }
}
