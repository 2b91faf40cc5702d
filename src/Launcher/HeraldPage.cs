/*
 * Builds a self-contained HTML news page for the shard from the world database and the realm-event
 * record file. Build opens the database read-only and checks which tables exist. It then loads
 * guilds, player characters, bots, keeps, relics, server firsts, nemesis tallies and recent realm
 * events into plain lists, skipping any absent table. Render turns those lists into one string of
 * sections, HTML-encoding each database value through a local helper. Write calls Build and
 * publishes the result as index.html in the output folder through a temporary file and a move.
 */
using System.Globalization;
using System.Text;
using VELTALOR.GS;
using System.Data.SQLite;

namespace OfflineDaoc.Launcher;

/// <summary>
/// Renders the shard's report as a single static page, written by an atomic file rename.
///
/// Deliberately a string renderer, not a template engine: the page is self-contained
/// (inline CSS, no assets, no network) and HTML-encodes every value it writes. An
/// unreadable record file yields a page without realm events rather than an error.
/// Everything it shows is read from the world database or the realm-event record file
/// this GS already writes.
/// </summary>
public static class HeraldPage
{
    /// <summary>
    /// Index 0 is an empty placeholder, so a realm number from 1 to 3 indexes its name directly;
    /// callers check that range before indexing.
    /// </summary>
    private static readonly string[] RealmNames = { "", "Albion", "Midgard", "Hibernia" };
    /// <summary>
    /// CSS class suffixes parallel to RealmNames, matching the .alb, .mid and .hib rules in Css
    /// that color cards and realm labels.
    /// </summary>
    private static readonly string[] RealmCss = { "", "alb", "mid", "hib" };

    /// <summary>
    /// Maps the numeric Class column of player characters to a display name; ids not listed here
    /// show as "Adventurer". Bot rows carry their class name as text and bypass this table.
    /// </summary>
    private static readonly Dictionary<int, string> ClassNames = new()
    {
        [1] = "Paladin", [2] = "Armsman", [3] = "Scout", [4] = "Minstrel", [5] = "Theurgist", [6] = "Cleric", [7] = "Wizard",
        [8] = "Sorcerer", [9] = "Infiltrator", [10] = "Friar", [11] = "Mercenary", [12] = "Necromancer", [13] = "Cabalist", [14] = "Fighter",
        [15] = "Elementalist", [16] = "Acolyte", [17] = "Rogue", [18] = "Mage", [19] = "Reaver", [20] = "Disciple", [21] = "Thane",
        [22] = "Warrior", [23] = "Shadowblade", [24] = "Skald", [25] = "Hunter", [26] = "Healer", [27] = "Spiritmaster", [28] = "Shaman",
        [29] = "Runemaster", [30] = "Bonedancer", [31] = "Berserker", [32] = "Savage", [33] = "Heretic", [34] = "Valkyrie", [35] = "Viking",
        [36] = "Mystic", [37] = "Seer", [38] = "Rogue", [39] = "Bainshee", [40] = "Eldritch", [41] = "Enchanter", [42] = "Mentalist",
        [43] = "Blademaster", [44] = "Hero", [45] = "Champion", [46] = "Warden", [47] = "Druid", [48] = "Bard", [49] = "Nightshade",
        [50] = "Ranger", [51] = "Magician", [52] = "Guardian", [53] = "Naturalist", [54] = "Stalker", [55] = "Animist", [56] = "Valewalker",
        [57] = "Forester", [58] = "Vampiir", [59] = "Warlock", [63] = "Sluaghbinder",
    };

    /// <summary>
    /// Keyed by the relic's original realm and its relic type, so a captured relic keeps the name
    /// it has in the realm it came from; unknown pairs render as "a relic".
    /// </summary>
    private static readonly Dictionary<(int Realm, int Type), string> RelicNames = new()
    {
        [(1, 0)] = "Scabbard of Excalibur", [(1, 1)] = "Merlin's Staff", [(2, 0)] = "Thor's Hammer", [(2, 1)] = "Horn of Valhalla",
        [(3, 0)] = "Lug's Spear of Lightning", [(3, 1)] = "Cauldron of Dagda",
    };

    /// <summary>
    /// Inline stylesheet with light colors by default and a second palette under
    /// prefers-color-scheme dark, so the page needs no external file.
    /// </summary>
    private const string Css = """
        :root{--paper:#f3e9d2;--ink:#2b2016;--muted:#7a6a52;--rule:#8a6d3b;--alb:#ab403a;--mid:#3e5e90;--hib:#397542;--card:#efe2c4}
        @media (prefers-color-scheme:dark){:root{--paper:#231f1a;--ink:#e6d9bd;--muted:#a6997f;--rule:#c29d4d;--card:#2c2620;--alb:#d9645d;--mid:#7b9fd6;--hib:#6fb27a}}
        *{box-sizing:border-box}body{margin:0;background:var(--paper);color:var(--ink);font:16px/1.5 Georgia,'Times New Roman',serif}
        main{max-width:980px;margin:0 auto;padding:24px 16px 48px}
        header{text-align:center;margin-bottom:8px}h1{font-size:clamp(34px,7vw,64px);letter-spacing:.04em;margin:6px 0;font-variant:small-caps}
        .rule{border-top:3px double var(--rule);margin:6px 0}.dateline{margin:0;color:var(--muted);font-style:italic}
        h2{font-variant:small-caps;letter-spacing:.06em;border-bottom:1px solid var(--rule);padding-bottom:4px;margin:32px 0 12px}
        h3{margin:0 0 4px}.sub{margin:18px 0 8px;font-size:17px}
        .realms{display:grid;grid-template-columns:repeat(auto-fit,minmax(240px,1fr));gap:12px}
        .card{background:var(--card);border-top:4px solid var(--rule);padding:12px 14px}.card.alb{border-color:var(--alb)}.card.mid{border-color:var(--mid)}.card.hib{border-color:var(--hib)}
        .big{font-size:40px;margin:0;line-height:1.1}.caption{margin:0 0 8px;color:var(--muted)}
        .relics{margin:0;padding-left:18px}.captured{font-weight:bold}.muted{color:var(--muted)}
        table{width:100%;border-collapse:collapse;font-size:15px}th,td{text-align:left;padding:6px 8px;border-bottom:1px solid color-mix(in srgb,var(--rule) 35%,transparent)}
        th{font-variant:small-caps;letter-spacing:.04em;color:var(--muted);font-weight:normal}.num{text-align:right;font-variant-numeric:tabular-nums}
        .realm{font-weight:bold}.realm.alb{color:var(--alb)}.realm.mid{color:var(--mid)}.realm.hib{color:var(--hib)}
        section{overflow-x:auto}footer{margin-top:40px;text-align:center;color:var(--muted);font-style:italic;font-size:14px}
        """;

    /// <summary>
    /// Formats a realm point total as realm rank and level, e.g. "RR2L0" from 7,125 points.
    /// </summary>
    public static string RealmRank(long realmPoints)
    {
        // Zero or negative totals return the first rank at once; the threshold table is not
        // consulted for them.
        if (realmPoints <= 0)
        {
            return "RR1L0";
        }

        // Scans from the top level down and stops at the first threshold not above the total.
        // Example: 7,200 points fails index 11 (9,625) and stops at index 10 (7,125). Index 0 is
        // never tested, so any positive total below 25 stops at index 1, whose threshold is 0, and
        // reads RR1L1.
        var level = 0;
        for (var index = RealmPointsForLevel.Length - 1; index > 0; index--)
        {
            if (RealmPointsForLevel[index] <= realmPoints)
            {
                level = index;
                break;
            }
        }

        // Ten levels per rank: level 10 gives RR2L0, level 37 gives RR4L7, and the top index 99
        // gives RR10L9.
        return $"RR{level / 10 + 1}L{level % 10}";
    }

    /// <summary>
    /// Builds the page, creates outputFolder if needed, publishes index.html there and returns that
    /// file's path. An exception from Build propagates before the folder is created or anything is
    /// written.
    /// </summary>
    public static string Write(string database, string recordsPath, string outputFolder, DateTime nowLocal)
    {
        var html = Build(database, recordsPath, nowLocal);
        Directory.CreateDirectory(outputFolder);

        var target = Path.Combine(outputFolder, "index.html");
        var scratch = target + ".tmp";
        // The complete page goes to a sibling .tmp file first, as UTF-8 without a byte order mark,
        // so index.html is replaced by a move rather than rewritten in place; a leftover .tmp from
        // an earlier failure is simply overwritten.
        File.WriteAllText(scratch, html, new UTF8Encoding(false));
        File.Move(scratch, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Reads everything the page shows and hands it to Render. Each optional table is queried only
    /// if sqlite_master lists it, so a partial schema produces empty sections instead of SQL
    /// errors.
    /// </summary>
    public static string Build(string database, string recordsPath, DateTime nowLocal)
    {
        // Checked up front so a missing database gives a clear message; FailIfMissing below also
        // stops SQLite from creating an empty file.
        if (!File.Exists(database))
        {
            throw new InvalidOperationException($"The world database is missing: {database}");
        }

        // Read-only, unpooled connection with a 10 second command timeout; with pooling off,
        // disposing the connection at the end of Build closes the database file.
        var builder = new SQLiteConnectionStringBuilder
        {
            DataSource = database,
            ReadOnly = true,
            FailIfMissing = true,
            Pooling = false,
            DefaultTimeout = 10,
        };

        using var connection = new SQLiteConnection(builder.ConnectionString);
        connection.Open();

        var tables = Tables(connection);

        // Keyed by GuildID as text, so player GuildID values and bot membership GuildId values,
        // both converted through Str, match whatever their stored type. Rows with a nonzero
        // IsStartingGuild are excluded, so their members show no guild name.
        var guilds = new Dictionary<string, (string Name, int Realm, long RealmPoints, long Merit)>(StringComparer.Ordinal);
        if (tables.Contains("Guild"))
        {
            foreach (var row in Rows(connection,
                "SELECT GuildID, GuildName, Realm, RealmPoints, MeritPoints FROM Guild WHERE COALESCE(IsStartingGuild,0)=0"))
            {
                // A repeated GuildID overwrites the earlier entry.
                guilds[Str(row[0])] = (Str(row[1]), Int(row[2]), Long(row[3]), Long(row[4]));
            }
        }

        // Offline world bots live in their own tables and join a Guild row through
        // offline_bot_guild_members.
        var botGuild = new Dictionary<long, string>();
        // Maps each bot id to its guild id; if a bot appears twice, the last row read wins.
        if (tables.Contains("offline_bot_guild_members"))
        {
            foreach (var row in Rows(connection, "SELECT BotId, GuildId FROM offline_bot_guild_members"))
            {
                botGuild[Long(row[0])] = Str(row[1]);
            }
        }

        var characters = new List<Character>();
        if (tables.Contains("VELTALORCharacters"))
        {
            foreach (var row in Rows(connection, "SELECT Name, Realm, Class, Level, RealmPoints, GuildID FROM VELTALORCharacters"))
            {
                var gid = Str(row[5]);
                // A GuildID with no matching non-starting guild leaves the guild name empty.
                var g = guilds.TryGetValue(gid, out var guild) ? guild.Name : "";
                characters.Add(new Character(Str(row[0]), Int(row[1]),
                    ClassNames.GetValueOrDefault(Int(row[2]), "Adventurer"), Int(row[3]), Long(row[4]), g, false));
            }
        }

        if (tables.Contains("offline_world_bots"))
        {
            foreach (var row in Rows(connection,
                "SELECT BotId, Name, Realm, ClassName, Level, RealmPoints FROM offline_world_bots WHERE COALESCE(IsRetired,0)=0"))
            {
                // Two lookups: bot id to guild id, then guild id to name; a miss at either step
                // gives an empty guild.
                var g = botGuild.TryGetValue(Long(row[0]), out var gid) && guilds.TryGetValue(gid, out var guild)
                    ? guild.Name : "";
                // Bots store their class as text, so ClassName is taken as read; the query has
                // already dropped retired bots.
                characters.Add(new Character(Str(row[1]), Int(row[2]), Str(row[3]), Int(row[4]), Long(row[5]), g, true));
            }
        }

        // Drops rows whose realm is not 1 to 3 or whose name is blank, so every later per-realm
        // count and lookup sees only valid realms.
        characters.RemoveAll(ch => ch.Realm is < 1 or > 3 || string.IsNullOrWhiteSpace(ch.Name));

        var keeps = new List<(string Name, int Realm, int Original, int Level, string Claimed)>();
        if (tables.Contains("Keep"))
        {
            // Only keeps built by one of the three realms are read. The current Realm column is
            // not filtered, and keeps whose current realm lies outside 1 to 3 count toward no card
            // and are left out of the enemy-hands table.
            foreach (var row in Rows(connection, "SELECT Name, Realm, OriginalRealm, Level, COALESCE(ClaimedGuildName,'') FROM Keep WHERE OriginalRealm IN (1,2,3)"))
            {
                keeps.Add((Str(row[0]), Int(row[1]), Int(row[2]), Int(row[3]), Str(row[4])));
            }
        }

        var relics = new List<(int Realm, int Original, int Type, string Captured)>();
        if (tables.Contains("Relic"))
        {
            // Render groups relics under the realm whose shrine holds them now, taken from the
            // Realm column, and names them by OriginalRealm and relicType.
            foreach (var row in Rows(connection, "SELECT Realm, OriginalRealm, relicType, COALESCE(LastCaptureDate,'') FROM Relic WHERE OriginalRealm IN (1,2,3)"))
            {
                relics.Add((Int(row[0]), Int(row[1]), Int(row[2]), Str(row[3])));
            }
        }

        var firsts = new List<(string Title, int Realm, string Name, string ClassName, string AchievedUtc)>();
        if (tables.Contains("offline_server_firsts"))
        {
            // The 40 newest firsts with a nonblank name; the order is the sort order of the stored
            // AchievedUtc column.
            foreach (var row in Rows(connection,
                "SELECT Title, Realm, Name, ClassName, AchievedUtc FROM offline_server_firsts WHERE Name <> '' ORDER BY AchievedUtc DESC LIMIT 40"))
            {
                firsts.Add((Str(row[0]), Int(row[1]), Str(row[2]), Str(row[3]), Str(row[4])));
            }
        }

        var wanted = new List<(string Name, int Realm, int Slain, int Hunters)>();
        if (tables.Contains("offline_bot_nemesis"))
        {
            // Groups nemesis rows per killer name and realm: SUM(Kills) is shown as Kills and the
            // row count as "Hunted by", keeping the ten killers with the most kills.
            foreach (var row in Rows(connection,
                "SELECT KillerName, KillerRealm, SUM(Kills), COUNT(*) FROM offline_bot_nemesis\n" +
                "GROUP BY KillerName, KillerRealm ORDER BY SUM(Kills) DESC LIMIT 10"))
            {
                wanted.Add((Str(row[0]), Int(row[1]), Int(row[2]), Int(row[3])));
            }
        }

        // The record file is optional; when it is absent the list stays empty and the events
        // section shows its placeholder sentence.
        var events = new List<RealmEventRecord>();
        try
        {
            if (File.Exists(recordsPath))
            {
                // Only the first element of the returned tuple, the list of records, is used.
                events = RealmEventRecordStore.Read(recordsPath, "", "", "", "", 0, 12).Item1;
            }
        }
        catch (Exception)
        {
            // Any exception while reading the record file is caught here, so a damaged file costs
            // only the realm events section.
            events = new List<RealmEventRecord>();
        }

        return Render(nowLocal, characters, guilds, keeps, relics, firsts, wanted, events);
    }

    /// <summary>
    /// Appends the sections in fixed order: header, The War, Server Firsts, Realm Point Leaders,
    /// Most Wanted when there are tallies, Guilds of Note, Census, realm events and footer. A
    /// section without data shows a muted sentence instead of an empty table.
    /// </summary>
    private static string Render(
        DateTime now,
        List<Character> characters,
        Dictionary<string, (string Name, int Realm, long RealmPoints, long Merit)> guilds,
        List<(string Name, int Realm, int Original, int Level, string Claimed)> keeps,
        List<(int Realm, int Original, int Type, string Captured)> relics,
        List<(string Title, int Realm, string Name, string ClassName, string AchievedUtc)> firsts,
        List<(string Name, int Realm, int Slain, int Hunters)> wanted,
        List<RealmEventRecord> events)
    {
        // Every value from the database or the record file passes through this before reaching the
        // markup; null becomes an empty string.
        string E(string? v) => System.Net.WebUtility.HtmlEncode(v ?? "");

        // Realm numbers outside 1 to 3 render as an empty cell instead of indexing past the realm
        // arrays.
        string Realm(int r) => r is >= 1 and <= 3
            ? $"<span class=\"realm {RealmCss[r]}\">{RealmNames[r]}</span>" : "";

        var html = new StringBuilder();
        html.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        html.Append("<title>The Camelot Herald</title><style>").Append(Css).Append("</style></head><body><main>");

        html.Append("<header><div class=\"rule\"></div><h1>The Camelot Herald</h1>");
        // The timestamp uses the invariant culture, so day and month names come out in English
        // whatever the machine's locale.
        html.Append($"<p class=\"dateline\">News from the three realms · DAoC Sandbox · {E(now.ToString("dddd, d MMMM yyyy, h:mm tt", CultureInfo.InvariantCulture))}</p>");
        html.Append("<div class=\"rule\"></div></header>");

        // The War.
        html.Append("<section><h2>The War</h2><div class=\"realms\">");
        // One card for each of the three realms, even one with no keeps or relics.
        for (var realm = 1; realm <= 3; realm++)
        {
            // held counts keeps the realm owns now and theirs the part of those it did not build;
            // holding 5 keeps, 2 of them built elsewhere, reads "5 keeps held, 2 taken from the
            // enemy".
            var held = keeps.Count(k => k.Realm == realm);
            var theirs = keeps.Count(k => k.Realm == realm && k.Original != realm);
            var shrine = relics.Where(r => r.Realm == realm).ToList();

            html.Append($"<div class=\"card {RealmCss[realm]}\"><h3>{RealmNames[realm]}</h3>");
            html.Append($"<p class=\"big\">{held}</p><p class=\"caption\">keeps held{(theirs > 0 ? $", {theirs} taken from the enemy" : "")}</p>");
            html.Append("<ul class=\"relics\">");
            if (shrine.Count == 0)
            {
                html.Append("<li class=\"muted\">No relics on its shrines</li>");
            }
            // Sorted by original realm, then relic type, so the list order stays the same between
            // runs.
            foreach (var r in shrine.OrderBy(r => r.Original).ThenBy(r => r.Type))
            {
                var name = RelicNames.GetValueOrDefault((r.Original, r.Type), "a relic");
                // A relic counts as captured when its original realm differs from the shrine's
                // realm; RealmNames[r.Original] stays in range because the query kept only
                // original realms 1 to 3.
                var captured = r.Original != realm;
                html.Append(captured
                    ? $"<li class=\"captured\">{E(name)} <span class=\"muted\">captured from {RealmNames[r.Original]}</span></li>"
                    : $"<li>{E(name)}</li>");
            }
            html.Append("</ul></div>");
        }
        html.Append("</div>");

        // Keeps held by a valid realm other than the one that built them, sorted by keep name.
        var surrendered = keeps
            .Where(k => k.Realm != k.Original && k.Realm is >= 1 and <= 3)
            .OrderBy(k => k.Name)
            .ToList();
        if (surrendered.Count > 0)
        {
            html.Append("<h3 class=\"sub\">Keeps in enemy hands</h3><table><tr><th>Keep</th><th>Held by</th><th>Built by</th><th>Claimed by</th></tr>");
            foreach (var k in surrendered)
            {
                html.Append($"<tr><td>{E(k.Name)}</td><td>{Realm(k.Realm)}</td><td>{Realm(k.Original)}</td><td>{E(k.Claimed)}</td></tr>");
            }
            html.Append("</table>");
        }
        else
        {
            // Also shown when the Keep table is absent or empty.
            html.Append("<p class=\"muted\">Every keep stands in the hands of the realm that built it.</p>");
        }
        html.Append("</section>");

        // Firsts.
        html.Append("<section><h2>Server Firsts</h2>");
        if (firsts.Count == 0)
        {
            html.Append("<p class=\"muted\">No firsts recorded yet. The first of each class to reach level 50 or a new realm rank will be named here.</p>");
        }
        else
        {
            html.Append("<table><tr><th>Achievement</th><th>Who</th><th>Realm</th><th>When</th></tr>");
            foreach (var f in firsts)
            {
                html.Append($"<tr><td>{E(f.Title)}</td><td>{E(f.Name)} <span class=\"muted\">{E(f.ClassName)}</span></td><td>{Realm(f.Realm)}</td><td>{E(When(f.AchievedUtc))}</td></tr>");
            }
            html.Append("</table>");
        }
        html.Append("</section>");

        // Realm point leaders, players and bots together.
        var leaders = characters.Where(ch => ch.RealmPoints > 0)
            .OrderByDescending(ch => ch.RealmPoints).ThenBy(ch => ch.Name).Take(20).ToList();
        // Leaders are players and bots ranked together: only positive totals, highest first, ties
        // broken by name, at most 20 rows.
        html.Append("<section><h2>Realm Point Leaders</h2>");
        if (leaders.Count == 0)
        {
            html.Append("<p class=\"muted\">No one has earned realm points yet. The frontier awaits.</p>");
        }
        else
        {
            html.Append("<table><tr><th>#</th><th>Name</th><th>Class</th><th>Realm</th><th>Guild</th><th class=\"num\">Realm points</th><th>Rank</th></tr>");
            // The position is the row number, so tied totals still get consecutive positions.
            var rank = 1;
            foreach (var ch in leaders)
            {
                // The N0 format uses the group separators of the current culture, unlike the
                // invariant dateline.
                html.Append($"<tr><td>{rank++}</td><td>{E(ch.Name)}</td><td>{E(ch.ClassName)} {ch.Level}</td><td>{Realm(ch.Realm)}</td><td>{E(ch.Guild)}</td>" +
                    $"<td class=\"num\">{ch.RealmPoints:N0}</td><td>{RealmRank(ch.RealmPoints)}</td></tr>");
            }
            html.Append("</table>");
        }
        html.Append("</section>");

        // Most wanted enemies: what the shard's bots got killed by most (offline_bot_nemesis).
        if (wanted.Count > 0)
        {
            // The whole section is left out when there are no nemesis tallies.
            html.Append("<section><h2>Most Wanted</h2><p class=\"muted\">The enemies the realms most want to settle a score with.</p>");
            html.Append("<table><tr><th>Name</th><th>Realm</th><th class=\"num\">Kills</th><th class=\"num\">Hunted by</th></tr>");
            foreach (var w in wanted)
            {
                html.Append($"<tr><td>{E(w.Name)}</td><td>{Realm(w.Realm)}</td><td class=\"num\">{w.Slain:N0}</td><td class=\"num\">{w.Hunters:N0}</td></tr>");
            }
            html.Append("</table></section>");
        }

        // Guilds of note: counts both players and bots under each guild.
        var notable = guilds.Select(g => new
            {
                g.Value.Name,
                g.Value.Realm,
                g.Value.RealmPoints,
                g.Value.Merit,
                Members = characters.Count(ch => ch.Guild == g.Value.Name && ch.Realm == g.Value.Realm),
            })
            .Where(g => g.Members > 0 && g.Realm is >= 1 and <= 3)
            .OrderByDescending(g => g.RealmPoints).ThenByDescending(g => g.Members).ThenBy(g => g.Name)
            .Take(15).ToList();

        // notable counts members by matching the character's guild name and realm, not a guild id.
        // Guilds with no matched member or a realm outside 1 to 3 are dropped, and the rest sort
        // by realm points, then members, then name, keeping 15.
        html.Append("<section><h2>Guilds of Note</h2>");
        if (notable.Count == 0)
        {
            html.Append("<p class=\"muted\">No guilds have formed yet.</p>");
        }
        else
        {
            html.Append("<table><tr><th>Guild</th><th>Realm</th><th class=\"num\">Members</th><th class=\"num\">Realm points</th><th class=\"num\">Merit</th></tr>");
            foreach (var g in notable)
            {
                html.Append($"<tr><td>{E(g.Name)}</td><td>{Realm(g.Realm)}</td><td class=\"num\">{g.Members:N0}</td><td class=\"num\">{g.RealmPoints:N0}</td><td class=\"num\">{g.Merit:N0}</td></tr>");
            }
            html.Append("</table>");
        }
        html.Append("</section>");

        // Census.
        html.Append("<section><h2>Census</h2><table><tr><th>Realm</th><th class=\"num\">Characters</th><th class=\"num\">Level 50</th><th class=\"num\">Level 40–49</th><th class=\"num\">Level 20–39</th><th class=\"num\">Below 20</th><th>Most common class</th></tr>");
        // One census row for each realm. The level bands are 50 and up, 40 to 49, 20 to 39 and
        // below 20, so each character falls in exactly one band.
        for (var realm = 1; realm <= 3; realm++)
        {
            var pop = characters.Where(ch => ch.Realm == realm).ToList();
            // A tie for most common class goes to the name that sorts first, and a realm with no
            // characters shows an empty cell.
            var commonClass = pop.GroupBy(ch => ch.ClassName).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).FirstOrDefault()?.Key ?? "";
            html.Append($"<tr><td>{Realm(realm)}</td><td class=\"num\">{pop.Count:N0}</td><td class=\"num\">{pop.Count(p => p.Level >= 50):N0}</td>" +
                $"<td class=\"num\">{pop.Count(p => p.Level is >= 40 and < 50):N0}</td><td class=\"num\">{pop.Count(p => p.Level is >= 20 and < 40):N0}</td>" +
                $"<td class=\"num\">{pop.Count(p => p.Level < 20):N0}</td><td>{E(commonClass)}</td></tr>");
        }
        html.Append("</table></section>");

        // Realm events.
        html.Append("<section><h2>From the Frontier and Beyond</h2>");
        // Events appear in the order the record store returned them.
        if (events.Count == 0)
        {
            html.Append("<p class=\"muted\">No realm events recorded yet.</p>");
        }
        else
        {
            html.Append("<table><tr><th>Event</th><th>Realm</th><th>Outcome</th><th>Began</th></tr>");
            foreach (var ev in events)
            {
                // The event's Realm is stored text and is only encoded, not passed through the
                // Realm span helper, so it gets no realm color.
                html.Append($"<tr><td>{E(ev.Name)}</td><td>{E(ev.Realm)}</td><td>{E(ev.Outcome)}</td><td>{E(When(ev.StartedUtc))}</td></tr>");
            }
            html.Append("</table>");
        }
        html.Append("</section>");

        html.Append("<footer>Written by the DAoC Sandbox launcher from this game's own records. Nothing here leaves your computer.</footer>");
        html.Append("</main></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Turns a stored UTC timestamp string into local display time. A string that fails to parse,
    /// or parses to a year of 2000 or earlier, yields an empty cell.
    /// </summary>
    private static string When(string utc)
    {
        // AssumeUniversal treats a timestamp without an offset as UTC, and AdjustToUniversal keeps
        // the parsed kind as UTC, so ToLocalTime shifts it once.
        return DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) && t.Year > 2000
            ? t.ToLocalTime().ToString("d MMM yyyy, h:mm tt", CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// The cumulative realm point total each realm level begins at, indexed by level
    /// (index 2 = RR1L2 at 25 points, index 10 = RR2L0 at 7,125 points).
    /// </summary>
    private static readonly long[] RealmPointsForLevel =
        Enumerable.Range(0, 100)
            .Select(n => n <= 1 ? 0L : (long)Math.Round((25.0 / 3.0) * n * n * n
                - 12.5 * n * n + (25.0 / 6.0) * n))
            .ToArray();

    /// <summary>
    /// One shape for player rows and bot rows; IsBot records which source a row came from, and
    /// Guild holds the resolved guild name or an empty string.
    /// </summary>
    public sealed record Character(string Name, int Realm, string ClassName, int Level, long RealmPoints, string Guild, bool IsBot);

    /// <summary>
    /// Every column value goes through its invariant-culture string form, with null becoming an
    /// empty string.
    /// </summary>
    private static string Str(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Null, text, fractional or out-of-range values become 0 rather than throwing; a stored "3.5"
    /// reads as 0.
    /// </summary>
    private static int Int(object? v) => int.TryParse(Str(v), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    private static long Long(object? v) => long.TryParse(Str(v), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Table names are matched case-sensitively against the literal names Build checks.
    /// </summary>
    private static HashSet<string> Tables(SQLiteConnection c)
    {
        return Rows(c, "SELECT name FROM sqlite_master WHERE type='table'").Select(r => Str(r[0])).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Reads all rows into memory before returning, so the command and reader are disposed; callers
    /// index each row array by its position in the SELECT list.
    /// </summary>
    private static List<object?[]> Rows(SQLiteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var values = new object?[reader.FieldCount];
            for (var i = 0; i < values.Length; i++)
            {
                // DBNull becomes null, so Str, Int and Long see one empty value.
                values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }
            rows.Add(values);
        }
        return rows;
    }
}
