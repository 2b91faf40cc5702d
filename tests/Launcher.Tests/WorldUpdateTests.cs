/*
 * Tests for world updates, realm event records and the herald page. Each test gets its own
 * temporary runtime folder with a data subfolder, which is deleted afterwards. Steps writes update
 * SQL files and a format 1 JSON index holding their SHA-256 hashes. The tests then call
 * WorldUpdates.Prepare and check the database files through read-only queries.
 */
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text;
using VELTALOR.GS;

namespace OfflineDaoc.Launcher.Tests;

public sealed class WorldUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh GUID folder and tests
    /// share no files.
    /// </summary>
    readonly string runtime = Path.Combine(Path.GetTempPath(), "world-update-tests-" + Guid.NewGuid().ToString("N"));
    string Data(string name) => Path.Combine(runtime, "data", name);
    string World => Data("opendaoc.sqlite3.db");

    public WorldUpdateTests() => Directory.CreateDirectory(Path.Combine(runtime, "data"));
    public void Dispose() => Directory.Delete(runtime, true);

    static long Count(string database, string sql)
    {
        // Read Only keeps checks from changing the file, and with pooling off no connection keeps
        // it open when Dispose deletes the folder.
        using var c = new SQLiteConnection("Data Source=" + database + ";Pooling=False;Read Only=True");
        c.Open();
        using var cmd = new SQLiteCommand(sql, c);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    // Writes the steps and a format 1 list holding their hashes.
    void Steps(params (string Version, string Sql)[] steps)
    {
        var folder = Path.Combine(runtime, WorldUpdates.Folder);
        Directory.CreateDirectory(folder);
        var list = steps.Select(s =>
        {
            File.WriteAllText(Path.Combine(folder, s.Version + ".sql"), s.Sql);
            using var sha = SHA256.Create();
            // BitConverter gives dashed pairs such as "AB-CD"; removing the dashes gives plain hex
            // of the UTF-8 SQL text. Any later edit to the file makes this hash stale.
            var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s.Sql))).Replace("-", "");
            return $"{{\"Version\":\"{s.Version}\",\"File\":\"{s.Version}.sql\",\"Sha256\":\"{hash}\"}}";
        });
        // Produces
        // {"Format":1,"Steps":[{"Version":"1.0.1","File":"1.0.1.sql","Sha256":"..."},...]}.
        File.WriteAllText(Path.Combine(folder, WorldUpdates.Index), "{\"Format\":1,\"Steps\":[" + string.Join(",", list) + "]}");
    }

    [Fact]
    public void PrepareMakesTheWorldBacksItUpAndAppliesEachStepOnce()
    {
        // Only the clean world exists, so Prepare has to make the world file from it.
        TestFiles.Sql(Data(WorldUpdates.CleanWorld), "CREATE TABLE Keep (Name TEXT)");
        Steps(("1.0.1", "INSERT INTO Keep VALUES ('Dun Bolg')"), ("1.0.2", "CREATE TABLE offline_release_notes (Note TEXT)"));

        var said = WorldUpdates.Prepare(runtime);

        // Four lines: the made-world line, one line not checked here, then one line for each step
        // in list order.
        Assert.Equal(4, said.Count);
        Assert.StartsWith("Made a new world", said[0]);
        Assert.Contains("1.0.1", said[2]);
        Assert.Contains("1.0.2", said[3]);
        Assert.Equal(1, Count(World, "SELECT count(*) FROM Keep"));
        Assert.Equal(1, Count(World, "SELECT count(*) FROM sqlite_master WHERE name='offline_release_notes'"));
        // The clean world stays unchanged, so the steps ran on the copy.
        Assert.Equal(0, Count(Data(WorldUpdates.CleanWorld), "SELECT count(*) FROM Keep"));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(runtime, "backups")));
        // The backup holds the world as it was before any step ran.
        Assert.Equal(0, Count(Path.Combine(backup, "opendaoc.sqlite3.db"), "SELECT count(*) FROM Keep"));
        Assert.Equal(said, File.ReadAllLines(Path.Combine(backup, "UPDATE-REPORT.txt")));

        // On a second run nothing is pending, so nothing is reported and no new backup folder
        // appears.
        Assert.Empty(WorldUpdates.Prepare(runtime));
        Assert.Equal(1, Count(World, "SELECT count(*) FROM Keep"));
        Assert.Single(Directory.GetDirectories(Path.Combine(runtime, "backups")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ADamagedStepStopsTheRunWithTheWorldUntouched(bool sqlFails)
    {
        // Here the world already exists, so no copy is made from a clean world.
        TestFiles.Sql(World, "CREATE TABLE Keep (Name TEXT)");
        // A failing step's first statement must be rolled back with the rest.
        Steps(("1.0.1", sqlFails ? "INSERT INTO Keep VALUES ('Dun Bolg'); INSERT INTO NoSuchTable VALUES (1)" : "INSERT INTO Keep VALUES ('Dun Bolg')"),
            ("1.0.2", "INSERT INTO Keep VALUES ('Dun Ailinne')"));
        // Adding ";" leaves the SQL meaning the same but changes its bytes, so only the hash check
        // can reject 1.0.2.
        if (!sqlFails) File.AppendAllText(Path.Combine(runtime, WorldUpdates.Folder, "1.0.2.sql"), ";");
        // This snapshot lets the test check that the file is unchanged byte for byte.
        var before = File.ReadAllBytes(World);

        var error = Assert.ThrowsAny<Exception>(() => WorldUpdates.Prepare(runtime));

        Assert.Contains(sqlFails ? "1.0.1.sql" : "1.0.2.sql", error.Message);
        Assert.Equal(before, File.ReadAllBytes(World));
        // Neither step is recorded as applied, not even 1.0.1 in the hash case.
        Assert.Equal(2, WorldUpdates.Pending(World, WorldUpdates.Load(runtime)!).Length);
    }

    string Records()
    {
        // Seven lines: two are invalid (too few fields, unreadable time), and two valid ones share
        // the start time 2025-03-07T21:30.
        var path = Path.Combine(runtime, "realm-events.txt");
        File.WriteAllLines(path, new[]
        {
            "Relic raid on Bledmeer\tAlbion\tVictory\t2025-03-02T20:40:00Z",
            "Siege of Dun Crauchon\tMidgard\tRepelled\t2025-03-04T19:15:00Z",
            "not a record",
            "Broken time\tAlbion\tVictory\tyesterday",
            "Dragon hunt at Dartmoor\tAlbion\tVictory\t2025-04-06T18:00:00Z",
            "Defence of Nottmoor\tMidgard\tRunning\t2025-03-07T21:30:00Z",
            "Second raid on Bledmeer\tAlbion\tDefeat\t2025-03-07T21:30:00Z",
        });
        return path;
    }

    /// <summary>
    /// Name matches part of the text regardless of case ("BLEDMEER"), but realm "Alb" matches
    /// nothing. "2025-03" keeps the four March records. Skip 1, take 2 gives the second and third
    /// records while the total stays 5.
    /// </summary>
    [Theory]
    [InlineData("", "", "", "", 0, 10, 5, "Dragon hunt at Dartmoor|Second raid on Bledmeer|Defence of Nottmoor|Siege of Dun Crauchon|Relic raid on Bledmeer")]
    [InlineData("", "", "", "", 1, 2, 5, "Second raid on Bledmeer|Defence of Nottmoor")]
    [InlineData("BLEDMEER", "", "", "", 0, 10, 2, "Second raid on Bledmeer|Relic raid on Bledmeer")]
    [InlineData("", "albion", "victory", "", 0, 10, 2, "Dragon hunt at Dartmoor|Relic raid on Bledmeer")]
    [InlineData("", "Alb", "", "", 0, 10, 0, "")]
    [InlineData("", "", "", "2025-03", 0, 1, 4, "Second raid on Bledmeer")]
    public void ReadFiltersNewestFirstAndPages(string name, string realm, string outcome, string started, int skip, int take, int total, string page)
    {
        var (records, count) = RealmEventRecordStore.Read(Records(), name, realm, outcome, started, skip, take);

        Assert.Equal(page, string.Join("|", records.Select(r => r.Name)));
        Assert.Equal(total, count);
    }

    [Fact]
    public void TheHeraldPageListsTheRealmEvents()
    {
        // An empty Keep table with the columns the page reads, so only the events section has
        // content.
        TestFiles.Sql(World, "CREATE TABLE Keep (Name TEXT, Realm INTEGER, OriginalRealm INTEGER, Level INTEGER, ClaimedGuildName TEXT)");

        var html = HeraldPage.Build(World, Records(), DateTime.Now);

        // Checks only the text after this heading.
        var section = html.Substring(html.IndexOf("From the Frontier and Beyond"));
        Assert.True(section.IndexOf("Dragon hunt at Dartmoor") < section.IndexOf("Relic raid on Bledmeer"));
        Assert.Contains("<td>Siege of Dun Crauchon</td><td>Midgard</td><td>Repelled</td>", section);
        Assert.DoesNotContain("Broken time", section);
    }
}
