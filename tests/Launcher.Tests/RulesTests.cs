/*
 * Table tests for the rules the launcher rests on. They cover which host addresses, accounts and
 * passwords the join-friend flow accepts, whether a TCP port answers, where the classic client
 * lives, and how XP rate ranges parse. They also cover Living Server settings round-tripping
 * through a SQLite world, update keep patterns and pack plans, realm rank from points, and the
 * Herald page's HTML. Each test instance works in its own temporary folder, deleted on Dispose.
 */
using System.Net;
using System.Net.Sockets;
using OfflineDaoc.Launcher.Updates;
using VELTALOR.GS;

namespace OfflineDaoc.Launcher.Tests;

/// <summary>The rules the launcher's jobs rest on.</summary>
public class RulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("100.90.12.34", true)]
    [InlineData("192.168.1.20", true)]
    [InlineData("127.0.0.1", false)]
    [InlineData("127.1", false)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("0.1.2.3", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("::1", false)]
    [InlineData(" 10.0.0.7 ", true)]
    public void HostAddressRules(string text, bool allowed)
    {
        Assert.Equal(allowed, JoinFriend.TryParseHost(text, out var address, out var error));
        // An accepted address must come with an empty error, and a refused one with a non-empty
        // error.
        Assert.Equal(allowed, error == "");
        // An accepted address must print back exactly as the trimmed text, so a short or padded
        // form cannot parse to a different address.
        if (allowed) Assert.Equal(text.Trim(), address.ToString());
    }

    [Fact]
    public void AccountAndPasswordRules()
    {
        // Both fields cap at 20 characters, since 21 fails. Accounts refuse spaces, while
        // passwords allow spaces and symbols but not tabs.
        Assert.True(JoinFriend.IsValidAccount("Hero42"));
        Assert.False(JoinFriend.IsValidAccount(""));
        Assert.False(JoinFriend.IsValidAccount("has space"));
        Assert.False(JoinFriend.IsValidAccount(new string('a', 21)));
        Assert.True(JoinFriend.IsValidPassword("with space ~!"));
        Assert.False(JoinFriend.IsValidPassword(""));
        Assert.False(JoinFriend.IsValidPassword("tab\there"));
        Assert.False(JoinFriend.IsValidPassword(new string('a', 21)));
    }

    [Fact]
    public async Task CanReachAsyncAnswersOnlyWhereSomeoneListens()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True(await JoinFriend.CanReachAsync(IPAddress.Loopback, port, TimeSpan.FromSeconds(3)));
        listener.Stop();
        // After Stop the same port is refused, so the second call must return false within the
        // timeout.
        Assert.False(await JoinFriend.CanReachAsync(IPAddress.Loopback, port, TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public void ClassicClientComesFromTheSharedRuntimeOnlyWhenItHoldsGameDll()
    {
        // With no client-opendaoc/app folder, the client falls back to _dir/client on the classic
        // login port and reports not installed.
        var world = JoinClient.For(_dir, null);
        Assert.Equal(Path.Combine(_dir, "client"), world.ClientDirectory);
        Assert.Equal(JoinClient.ClassicLoginPort, world.LoginPort);
        Assert.False(world.IsInstalled);

        string shared = Directory.CreateDirectory(Path.Combine(_dir, "client-opendaoc", "app")).FullName;
        // game.dll alone makes the shared folder the client directory, but IsInstalled also needs
        // connect.exe. The same instance reports true once that file appears, so the check reads
        // the disk each time.
        File.WriteAllText(Path.Combine(shared, "game.dll"), "");
        var client = JoinClient.For(_dir, null);
        Assert.Equal(shared, client.ClientDirectory);
        Assert.False(client.IsInstalled);
        File.WriteAllText(Path.Combine(shared, "connect.exe"), "");
        Assert.True(client.IsInstalled);
        // ArgumentList keeps "pass word" as one argument, in the order game.dll, host, account,
        // password.
        Assert.Equal(new[] { "game.dll", "10.1.2.3", "acc", "pass word" },
            client.CreateStartInfo(IPAddress.Parse("10.1.2.3"), "acc", "pass word").ArgumentList);
    }

    /// <summary>
    /// Ranges are split on semicolons, may carry spaces or a trailing empty entry, and a lone level
    /// such as 20 counts as a range. The errors cover overlap, reversed bounds, a missing rate,
    /// level 0, a rate of 0 or NaN, and no ranges at all.
    /// </summary>
    [Theory]
    [InlineData("1-50:10; 51-255:1", null)]
    [InlineData("20:2;", null)]
    [InlineData("1-50:10;40-60:2", "40-60 overlaps 1-50")]
    [InlineData("50-1:2", "\"50-1\" ends before it starts")]
    [InlineData("1-50", "\"1-50\" is not in the form first-last:rate")]
    [InlineData("0-5:1", "\"0-5\" is not a level range")]
    [InlineData("1-5:0", "\"0\" is not a rate above 0 and at most 1000")]
    [InlineData("1-5:NaN", "\"NaN\" is not a rate above 0 and at most 1000")]
    [InlineData(" ; ", "no ranges were given")]
    public void XpRateRules(string spec, string? error)
    {
        Assert.Equal(error is null, LevelRangeXpRates.TryParse(spec, out var ranges, out var said));
        Assert.Equal(error, said);
        if (error is null) Assert.NotEmpty(ranges);
    }

    [Fact]
    public void LivingServerSettingsRoundTripThroughTheWorld()
    {
        string world = Path.Combine(_dir, "world.db");
        TestFiles.Sql(world, "CREATE TABLE ServerProperty (ServerProperty_ID TEXT, Category TEXT, `Key` TEXT UNIQUE, Description TEXT, DefaultValue TEXT, Value TEXT, LastTimeRowUpdated TEXT)");
        // Three fields differ from Recommended, so the round trip proves more than the defaults.
        // The save has no baseline and a guard that returns true.
        var changed = SocialExpansionSettings.Recommended with { GuildSharePercent = 35, ScheduleMode = "session", LivingLeeroy = false };
        changed.Save(world, null, () => true);
        var problems = new List<string>();
        Assert.Equal(changed, SocialExpansionSettings.Load(world, problems));
        Assert.Empty(problems);
    }

    [Fact]
    public void KeepPatternsAndPlans()
    {
        // Matching ignores case, ** spans folders and ? matches exactly one character, so
        // user1.txt passes while user12.txt fails.
        var keep = GameUpdater.Glob(new[] { "runtime/**/*.cfg", "runtime/user?.txt" });
        Assert.True(keep("runtime/a.cfg"));
        Assert.True(keep("RUNTIME/x/y/a.cfg"));
        Assert.True(keep("runtime/user1.txt"));
        Assert.False(keep("runtime/user12.txt"));
        Assert.False(keep("other/a.cfg"));

        string runtime = Directory.CreateDirectory(Path.Combine(_dir, "runtime")).FullName;
        // The source file lists a mirror after a comment line. The state file sits in the game
        // root, one level above runtime, which ForLauncher must report as GameRoot.
        File.WriteAllText(Path.Combine(runtime, GameUpdater.SourceFile), "# mirror\nfile:///nowhere/manifest.json\n");
        File.WriteAllText(Path.Combine(_dir, GameUpdater.StateFile),
            """{"format":1,"version":"1","components":["base"],"packs":{"a":{"content":"1","files":[]},"old":{"content":"1","files":[]}},"orphans":[],"trash":[],"packFolders":[]}""");
        var updater = GameUpdater.ForLauncher(runtime);
        Assert.Equal(_dir, updater.GameRoot);
        // State has a at content 1 while the manifest offers 2, b is new, c belongs to the
        // optional extra component, and the installed pack old is no longer listed.
        GameUpdater.PackInfo Pack(string id, string component, string content) => new(id, component, "s", id + ".zip", 1, 1, content, false, 1, "");
        var manifest = new GameUpdater.Manifest(1, "2", "", "", new() { ["s"] = "file:///x" },
            new() { ["base"] = new("Base", true, "", 1, 1), ["extra"] = new("Extra", false, "", 1, 1) }, [],
            [Pack("a", "base", "2"), Pack("b", "base", "1"), Pack("c", "extra", "1")]);
        // With no extra choices the plan keeps only the required base component, installs a and b,
        // and removes old; choosing extra adds c.
        var plan = updater.MakePlan(manifest, []);
        Assert.Equal(new[] { "base" }, plan.Components);
        Assert.Equal(new[] { "a", "b" }, plan.Install.Select(p => p.Id));
        Assert.Equal(new[] { "old" }, plan.Remove);
        Assert.Equal(new[] { "a", "b", "c" }, updater.MakePlan(manifest, ["extra"]).Install.Select(p => p.Id));
    }

    /// <summary>
    /// 0 points give RR1L0, 10 reach L1, 25 reach L2 and 7125 reach RR2L0, and long.MaxValue must
    /// come out capped at RR10L9.
    /// </summary>
    [Theory]
    [InlineData(0, "RR1L0")]
    [InlineData(10, "RR1L1")]
    [InlineData(25, "RR1L2")]
    [InlineData(7125, "RR2L0")]
    [InlineData(long.MaxValue, "RR10L9")]
    public void RealmRanks(long points, string rank) => Assert.Equal(rank, HeraldPage.RealmRank(points));

    [Fact]
    public void HeraldPageShowsTheWorld()
    {
        string world = Path.Combine(_dir, "world.db");
        // The seed exercises each filter. A character in realm 7 and a starting guild must not
        // appear, and guild names must be HTML-escaped. Class 2 at level 50 shows as Armsman 50,
        // and a relic held by realm 2 but from realm 1 reads as captured from Albion.
        TestFiles.Sql(world, """
            CREATE TABLE Guild (GuildID TEXT, GuildName TEXT, Realm INT, RealmPoints INT, MeritPoints INT, IsStartingGuild INT);
            INSERT INTO Guild VALUES ('g1', 'Knights <of> Dawn', 1, 500, 20, 0), ('g0', 'Starters', 1, 0, 0, 1);
            CREATE TABLE VELTALORCharacters (Name TEXT, Realm INT, Class INT, Level INT, RealmPoints INT, GuildID TEXT);
            INSERT INTO VELTALORCharacters VALUES ('Aldric', 1, 2, 50, 7125, 'g1'), ('Nobody', 7, 2, 50, 9999, '');
            CREATE TABLE Keep (Name TEXT, Realm INT, OriginalRealm INT, Level INT, ClaimedGuildName TEXT);
            INSERT INTO Keep VALUES ('Caer Benowyc', 2, 1, 5, 'Wolves');
            CREATE TABLE Relic (Realm INT, OriginalRealm INT, relicType INT, LastCaptureDate TEXT);
            INSERT INTO Relic VALUES (2, 1, 0, '2025-01-02');
            """);
        // none.txt does not exist, so the page shows its no-events line; a missing world database
        // must throw instead of giving an empty page.
        string html = HeraldPage.Build(world, Path.Combine(_dir, "none.txt"), new DateTime(2026, 12, 13));
        Assert.Contains("Knights &lt;of&gt; Dawn", html);
        Assert.Contains("<td>Armsman 50</td>", html);
        Assert.Contains("RR2L0", html);
        Assert.DoesNotContain("Nobody", html);
        Assert.DoesNotContain("Starters", html);
        Assert.Contains("Caer Benowyc", html);
        Assert.Contains("Scabbard of Excalibur <span class=\"muted\">captured from Albion", html);
        Assert.Contains("No realm events recorded yet.", html);
        Assert.Throws<InvalidOperationException>(() => HeraldPage.Build(Path.Combine(_dir, "missing.db"), "", DateTime.Now));
    }
}
