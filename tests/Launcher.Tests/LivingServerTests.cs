/*
 * Tests the Living Server page's load and save against a SQLite world made fresh for each test.
 * Each test seeds a ServerProperty table, loads it through SocialExpansionSettings.Load, changes
 * one stored value as the page would, and saves. Written treats any row with LastTimeRowUpdated
 * set as touched. The seed rows leave that column null, so the asserts can check that a save
 * writes only changed or repaired keys, and that it writes nothing while a server runs.
 */
using System.Data.SQLite;

namespace OfflineDaoc.Launcher.Tests;

/// <summary>The Living Server page's load and save, as the page calls them, on a world like stubs/world.sql.</summary>
public class LivingServerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own GUID-named folder, so tests running in parallel never share
    /// a database file; Dispose deletes the folder recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "living-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string _world;

    public LivingServerTests()
    {
        _world = Path.Combine(_dir, "opendaoc.sqlite3.db");
        // The seed rows leave LastTimeRowUpdated null, so they stay out of Written until a save
        // rewrites them.
        TestFiles.Sql(_world, """
            CREATE TABLE ServerProperty (ServerProperty_ID TEXT, Category TEXT, `Key` TEXT NOT NULL UNIQUE, Description TEXT,
                DefaultValue TEXT, Value TEXT, LastTimeRowUpdated TEXT);
            INSERT INTO ServerProperty (ServerProperty_ID, Category, `Key`, Description, DefaultValue, Value) VALUES
                ('bot_guilds_enabled', 'guild', 'bot_guilds_enabled', '', 'False', 'True'),
                ('bot_schedule_mode', 'bots', 'bot_schedule_mode', '', 'off', 'session'),
                ('xp_rate_by_level', 'rates', 'xp_rate_by_level', '', '', '1-19:2;20-50:4');
            """);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavingThePagesRecordWritesOnlyTheChangedRowAndReadsBackEqual()
    {
        var (loaded, problemKeys) = Load();
        var shown = Shown(loaded, "xp_rate_by_level", "1-30:3;31-50:6");

        // Passing loaded as the baseline is what lets the save skip unchanged rows, so the
        // expected list holds only xp_rate_by_level.
        shown.Save(_world, loaded, () => true, problemKeys);

        Assert.Equal(new[] { "xp_rate_by_level=1-30:3;31-50:6" }, Written());
        Assert.Equal(shown, Load().Settings);
    }

    [Fact]
    public void ARunningServerRefusesTheSave()
    {
        var (loaded, problemKeys) = Load();
        Func<bool> serverRunning = () => true;

        // The guard delegate returns false here, so Save must throw before touching the database,
        // which an empty Written then confirms.
        var refused = Assert.Throws<InvalidOperationException>(() =>
            Shown(loaded, "bot_living_leeroy", "False").Save(_world, loaded, () => !serverRunning(), problemKeys));

        Assert.StartsWith("Stop the server first.", refused.Message);
        Assert.Empty(Written());
    }

    [Fact]
    public void ABadStoredValueIsListedAndRepairedByTheNextSave()
    {
        // Both rows are inserted without LastTimeRowUpdated. 60 lies outside the 0 to 50 range and
        // is expected back as 50; yes is expected back as False.
        TestFiles.Sql(_world, "INSERT INTO ServerProperty (`Key`, Value) VALUES ('bot_guild_min_level', '60'), ('bot_living_grats', 'yes')");
        var problems = new List<string>();
        var problemKeys = new HashSet<string>();
        var loaded = SocialExpansionSettings.Load(_world, problems, problemKeys);
        Assert.Equal(new[] { "bot_guild_min_level = \"60\" is outside 0 to 50.", "bot_living_grats = \"yes\" is not True or False, so the server reads it as False." }, problems);

        // Only bot_personalities_enabled changes, but passing problemKeys makes the save also
        // rewrite the two bad keys listed by Load.
        Shown(loaded, "bot_personalities_enabled", "True").Save(_world, loaded, () => true, problemKeys);

        Assert.Equal(new[] { "bot_guild_min_level=50", "bot_living_grats=False", "bot_personalities_enabled=True" }, Written());
        var (reloaded, problemKeysLeft) = Load();
        Assert.Empty(problemKeysLeft);
        Assert.Equal(50, reloaded.GuildMinLevel);
    }

    /// <summary>What the page does on opening.</summary>
    private (SocialExpansionSettings Settings, HashSet<string> ProblemKeys) Load()
    {
        var problemKeys = new HashSet<string>();
        return (SocialExpansionSettings.Load(_world, [], problemKeys), problemKeys);
    }

    /// <summary>The page's record after the player changed one control: its stored values read back.</summary>
    private static SocialExpansionSettings Shown(SocialExpansionSettings loaded, string key, string value)
    {
        // Rebuilding the record from stored values runs the same parser the page uses; an empty
        // problems list shows the edited value is itself valid.
        var values = loaded.ToStoredValues().ToDictionary(pair => pair.Key, pair => pair.Value);
        values[key] = value;
        var problems = new List<string>();
        var shown = SocialExpansionSettings.FromStoredValues(values, problems);
        Assert.Empty(problems);
        return shown;
    }

    /// <summary>The rows a save touched, as key=value in key order.</summary>
    private List<string> Written()
    {
        using var connection = Open();
        using var command = new SQLiteCommand("SELECT `Key`, Value FROM ServerProperty WHERE LastTimeRowUpdated IS NOT NULL ORDER BY `Key`", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetString(0) + "=" + reader.GetString(1));
        return rows;
    }

    private SQLiteConnection Open()
    {
        // Pooling=False keeps no pooled connection holding the file after the using block, so
        // Dispose can delete the folder.
        var connection = new SQLiteConnection("Data Source=" + _world + ";Pooling=False");
        connection.Open();
        return connection;
    }
}
