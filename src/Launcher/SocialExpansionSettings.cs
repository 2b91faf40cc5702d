/*
 * Converts the launcher's Living Server settings between a record and the string rows of the
 * ServerProperty table in a SQLite world database. Load opens the file read-only, ReadStored
 * fetches the rows for the keys in Settings, and FromStoredValues rebuilds the record. Missing or
 * blank rows take the value from Defaults, and a value the server would misread is listed as a
 * problem and held the way the problem message says the server reads it. Save validates the record
 * and refuses to run while the serverStopped callback returns false. It then upserts, in one
 * transaction, only the rows that differ from the previous record or are named in alsoWrite, and
 * reads them back to confirm. Defaults, Recommended and AllOff give the starting records that the
 * launcher edits.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OfflineDaoc.Launcher;

/// <summary>
/// The "Living Server" toggles: the server's own settings (guilds, personality, voices, the living world, the
/// clock schedule and the two leveling XP tables), edited from the launcher. One record, one key-value row
/// each in the world database's <c>ServerProperty</c> table.
/// </summary>
public sealed record SocialExpansionSettings
{
    /// <summary>
    /// A table of level ranges separated by semicolons, each range followed by a colon and a rate,
    /// so levels 1 to 19 get 3 here; Recommended uses it, and Validate checks it through the
    /// server's LevelRangeXpRates parser.
    /// </summary>
    public const string SuggestedPlayerXp = "1-19:3;20-34:5;35-50:12";
    /// <summary>
    /// The same format as SuggestedPlayerXp, with fractional rates such as 1.5 allowed; it is
    /// assigned to BotXpByLevel in Recommended.
    /// </summary>
    public const string SuggestedBotXp = "1-19:1.5;20-34:2.5;35-50:6";

    /// <summary>
    /// Each bool property maps to exactly one key in Settings and ToStoredValues, and is written as
    /// "True" or "False".
    /// </summary>
    public bool BotGuilds { get; init; }
    /// <summary>
    /// A whole percent from 0 to 100, while the stored bot_guild_share is a fraction from 0 to 1,
    /// so 70 is written as "0.7" and a stored "0.125" loads as 13.
    /// </summary>
    public int GuildSharePercent { get; init; }
    /// <summary>
    /// Validate only accepts 0 to 50; FromStoredValues clamps stored values into that range.
    /// </summary>
    public int GuildMinLevel { get; init; }
    public bool GuildSocial { get; init; }
    public bool GuildRecruitPlayer { get; init; }
    public bool GuildClaims { get; init; }
    public bool GuildEconomy { get; init; }
    public bool GuildAlliances { get; init; }
    public bool Personalities { get; init; }
    public bool Voices { get; init; }
    public bool Debates { get; init; }
    public bool LivingMemory { get; init; }
    public bool LivingGrats { get; init; }
    public bool LivingFirsts { get; init; }
    public bool LivingDeath { get; init; }
    public bool LivingAlarms { get; init; }
    public bool LivingNemesis { get; init; }
    /// <summary>
    /// Must be one of ScheduleModes in lowercase; FromStoredValues lowercases the stored text, and
    /// Validate rejects anything else before a save.
    /// </summary>
    public string ScheduleMode { get; init; }
    public bool LivingBreaks { get; init; }
    public bool LivingBodyLanguage { get; init; }
    public bool LivingBeggars { get; init; }
    public bool LivingDeeds { get; init; }
    public bool LivingStorylines { get; init; }
    public bool LivingCharacters { get; init; }
    public bool LivingRumours { get; init; }
    public bool LivingHolidays { get; init; }
    public bool LivingLeeroy { get; init; }
    /// <summary>
    /// An empty or whitespace string means no table; ToStoredValues and IsAllOff trim it, and
    /// XpError treats it as valid.
    /// </summary>
    public string PlayerXpByLevel { get; init; }
    public string BotXpByLevel { get; init; }

    /// <summary>The server's <c>bot_*</c> and living-world keys, with their category and description.</summary>
    internal static readonly (string Key, string Category, string Description)[] Settings =
    [
        ("bot_guilds_enabled", "guild", "Autonomous gamebots form and join realm guilds (see docs/BOT-GUILDS.md), and players can /ginvite them. False keeps every gamebot guildless; saved memberships are kept."),
        ("bot_guild_share", "guild", "Share (0 to 1) of eligible autonomous gamebots that bot guild formation places in guilds."),
        ("bot_guild_min_level", "guild", "Lowest level at which an autonomous gamebot is placed in a bot guild."),
        ("bot_guild_social", "guild", "When bot guilds are on: guild members greet, congratulate and chat in guild chat when a real member can hear, answer your /gu, and bot guild officers recruit in /faction."),
        ("bot_guild_recruit_player", "guild", "When bot guild social life is on: bot guild officers may invite you to their guild with a yes/no dialog."),
        ("bot_guild_claims_keeps", "guild", "When bot guilds are on: bot guilds claim keeps and towers their realm takes, and defend them first."),
        ("bot_guild_economy", "guild", "When bot guilds are on: guilded gamebots pay dues from real loot, level-ups earn merit points, and leaders buy guild buffs."),
        ("bot_guild_alliances", "guild", "When bot guilds are on: each realm's RvR and raiding bot guilds form one alliance."),

        ("bot_personalities_enabled", "bots", "Autonomous gamebots get a personality and traits that tilt town breaks, goals, dungeons, camps and chattiness (see docs/BOT-PERSONALITIES.md)."),
        ("bot_voices_enabled", "bots", "Autonomous gamebots say pre-written, period lines in their own writing style (docs/bot-voices/DESIGN.md)."),
        ("bot_voices_debates", "bots", "When bot voices are on: bots of a realm play debates and long threads in /faction while you are online."),
        ("bot_living_memory", "bots", "Server life: autonomous gamebots of your realm remember grouping with you, your rezzes and rude words; they greet you by name, thank you for an old rez, answer you by name, mention you in /faction now and then, and stay cool after insults. Chat only. False keeps today's bots."),
        ("bot_living_grats", "bots", "Server life: when you or a bot gains a level, groupmates say grats in /group and bots nearby in /say, and a realm's bots cheer a new level 50 in /faction."),
        ("bot_living_firsts", "bots", "Server life: the first character on the server (you or a bot) to reach level 50, the first of each class to reach 50 and the first to each realm rank from 2 up are announced to everyone and recorded for the Camelot Herald."),
        ("bot_living_death", "bots", "Server life: a bot that dies near you asks you for a rez if your class can rez, waits longer for it and thanks you after; a bot healer that is not in your group may rez you (you still accept or decline); bots talk about corpse runs and resurrection sickness."),
        ("bot_living_alarms", "bots", "Server life: a bot in the frontier that sees 3 or more enemies calls it out in /faction (rough size, classes, place), at most one call per realm every 2 minutes."),
        ("bot_living_nemesis", "bots", "Server life: a bot killed by an enemy remembers its killer, names it (by race and class) in /faction after the second kill, and celebrates when it kills that enemy back. Kills are recorded for the Camelot Herald's Most Wanted."),
        ("bot_schedule_mode", "bots", "Server life: when autonomous gamebots are online. off = the whole roster (today's behavior); session = each bot plays sessions of 1-4 hours with 20 minutes to 2 hours away, timed from server start; clock = your PC's time of day (busiest 7-11pm and weekends, quiet overnight)."),
        ("bot_living_breaks", "bots", "Server life: an idle bot now and then says brb and logs off for 5-25 minutes, and a bot grouped with you rarely goes linkdead for 30-90 seconds (the group hears about it) and comes back with an apology. Never during a fight, siege or relic march."),
        ("bot_living_body_language", "bots", "Server life: autonomous gamebots standing around in town, waiting for their group or resting look around, emote now and then (ponder, shrug, laugh, stretch their legs with a step or two in town), turn and wave at you when you walk up, and cheer when someone dings nearby. Only where a real player can see it; never in a fight. Bots cannot jump or sit (the game sends no such state for them)."),
        ("bot_living_beggars", "bots", "Server life: about 4% of the Crafter bots are beggars. They live in their capital, beg you and passing bots for coin and loot (drag coin or an item onto one to give it), sell what they are given and hoard every copper. Ask anyone for gold or items and the beggars follow you around the city insulting you and defending their corners until you leave. Beggars never group or fight."),
        ("bot_living_deeds", "bots", "Server life: bots of your realm that see you solo a named monster, go on a kill streak in the frontier, get zerged or die to something silly tell /faction a few minutes later, and others react. Deeds build a reputation the realm talks about, and a nickname."),
        ("bot_living_storylines", "bots", "Server life: pairs of bots live out dramas in /faction over days: a kill steal, a guild split, a romance, a ninja-loot trial. The same two bots play every episode; take a side in faction and the ending follows you."),
        ("bot_living_characters", "bots", "Server life: now and then a gold spammer floods /faction until it is banned, and a few bots roleplay in thee-and-thou speech while the realm mocks them."),
        ("bot_living_rumours", "bots", "Server life: bots pass on rumours that are true: a rare named monster that just spawned, or an enemy keep whose guards are down. Go and see."),
        ("bot_living_holidays", "bots", "Server life: around Halloween, Thanksgiving, Christmas, New Year and other holidays on your PC's calendar, bots talk about them like 2003 players did and answer your holiday wishes."),
        ("bot_living_leeroy", "bots", "Server life: one end-game raid in twenty has a bot who charges the final boss before the raid is ready, yelling his name, and the raid has to follow him in."),

        ("xp_rate_by_level", "rates", "Optional XP rate by level range for real player characters (set in the launcher's Living Server tab)."),
        ("bot_xp_rate_by_level", "rates", "Optional XP rate by level range for autonomous gamebots (set in the launcher's Living Server tab).")
    ];

    /// <summary>The schedule values the server accepts; anything else reads as the default, which is "off".</summary>
    public static readonly string[] ScheduleModes = ["off", "session", "clock"];

    /// <summary>Every value as it is stored in the <c>ServerProperty</c> table.</summary>
    public IReadOnlyDictionary<string, string> ToStoredValues() => new Dictionary<string, string>
    {
        ["bot_guilds_enabled"] = Bool(BotGuilds),
        ["bot_guild_share"] = (GuildSharePercent / 100d).ToString("0.##", CultureInfo.InvariantCulture),
        ["bot_guild_min_level"] = GuildMinLevel.ToString(CultureInfo.InvariantCulture),
        ["bot_guild_social"] = Bool(GuildSocial),
        ["bot_guild_recruit_player"] = Bool(GuildRecruitPlayer),
        ["bot_guild_claims_keeps"] = Bool(GuildClaims),
        ["bot_guild_economy"] = Bool(GuildEconomy),
        ["bot_guild_alliances"] = Bool(GuildAlliances),
        ["bot_personalities_enabled"] = Bool(Personalities),
        ["bot_voices_enabled"] = Bool(Voices),
        ["bot_voices_debates"] = Bool(Debates),
        ["bot_living_memory"] = Bool(LivingMemory),
        ["bot_living_grats"] = Bool(LivingGrats),
        ["bot_living_firsts"] = Bool(LivingFirsts),
        ["bot_living_death"] = Bool(LivingDeath),
        ["bot_living_alarms"] = Bool(LivingAlarms),
        ["bot_living_nemesis"] = Bool(LivingNemesis),
        ["bot_schedule_mode"] = ScheduleMode,
        ["bot_living_breaks"] = Bool(LivingBreaks),
        ["bot_living_body_language"] = Bool(LivingBodyLanguage),
        ["bot_living_beggars"] = Bool(LivingBeggars),
        ["bot_living_deeds"] = Bool(LivingDeeds),
        ["bot_living_storylines"] = Bool(LivingStorylines),
        ["bot_living_characters"] = Bool(LivingCharacters),
        ["bot_living_rumours"] = Bool(LivingRumours),
        ["bot_living_holidays"] = Bool(LivingHolidays),
        ["bot_living_leeroy"] = Bool(LivingLeeroy),
        ["xp_rate_by_level"] = PlayerXpByLevel.Trim(),
        ["bot_xp_rate_by_level"] = BotXpByLevel.Trim()
    };

    /// <summary>
    /// The capitalized spelling is what bool.TryParse in ReadBool accepts, so a saved value loads
    /// back unchanged.
    /// </summary>
    static string Bool(bool value) => value ? "True" : "False";

    /// <summary>
    /// Adds the message to the caller's list and, when the caller passed a key set, records which
    /// key was bad, so a screen can flag that field.
    /// </summary>
    static void Problem(string key, string message, ref ParseContext load)
    {
        // The list is the caller's own, so messages from an earlier load stay in it unless the
        // caller clears it.
        load.problems.Add(message);
        // problemKeys is optional; adding a key that is already in the set has no effect.
        load.problemKeys?.Add(key);
    }

    /// <summary>
    /// Missing, NULL, empty and whitespace-only rows return the fallback from Defaults without any
    /// problem being reported; only text that is present but unparseable is reported.
    /// </summary>
    static bool ReadBool(string key, bool fallback, ref ParseContext load)
    {
        // ReadStored stores a NULL column as null, and IsNullOrWhiteSpace covers that case as well
        // as blank text.
        if (!load.stored.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
            return fallback;

        // bool.TryParse ignores case, so "true" and "TRUE" both read as true, while "1" or "yes"
        // fall through to the problem below.
        if (bool.TryParse(raw.Trim(), out var value))
            return value;

        // A value the server cannot parse reads as False there, so report it and read it the same way.
        Problem(key, $"{key} = \"{raw}\" is not True or False, so the server reads it as False.", ref load);
        return false;
    }

    /// <summary>
    /// Rebuild the record from the stored values, and list anything the server's own parsing would silently ignore.
    /// </summary>
    /// <param name="problemKeys">
    /// When given, every key whose bad value is listed in <paramref name="problems"/> is added to it.
    /// </param>
    public static SocialExpansionSettings FromStoredValues(IReadOnlyDictionary<string, string> stored, List<string> problems, ISet<string>? problemKeys = null)
    {
        // Bundles the problem list, the optional key set and the stored rows so each helper takes
        // one ref argument.
        var load = new ParseContext { problems = problems, problemKeys = problemKeys, stored = stored };
        // Defaults is one shared static instance, read here only for fallback values.
        var defaults = Defaults;

        // Stays at the default of 70 when the row is missing or blank.
        var share = defaults.GuildSharePercent;
        // The same missing-or-blank test as ReadBool, so a blank share row is not reported.
        if (stored.TryGetValue("bot_guild_share", out var rawShare) && !string.IsNullOrWhiteSpace(rawShare))
        {
            // The invariant culture makes "0.5" parse on any machine locale; "0,5" fails and is
            // reported as not a number.
            if (!double.TryParse(rawShare.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction))
            {
                // The message says the server reads this as 0, so the record holds 0 to match.
                Problem("bot_guild_share", $"bot_guild_share = \"{rawShare}\" is not a number, so the server reads it as 0.", ref load);
                // A later save writes "0" only if this field differs from the previous record or
                // its key is passed in alsoWrite, because the previous record also holds 0.
                share = 0;
            }
            else if (fraction is < 0 or > 1)
            {
                // This message does not say how the server reads the value; the record holds the
                // clamped value so that Validate accepts it.
                Problem("bot_guild_share", $"bot_guild_share = \"{rawShare}\" is outside 0 to 1.", ref load);
                // Clamps to the nearer end: -0.2 becomes 0% and 1.5 becomes 100%.
                share = fraction < 0 ? 0 : 100;
            }
            else
            {
                // Converts the fraction to a whole percent, with halves rounded up: 0.125 gives
                // 12.5 and then 13, and 0.7 gives 70.
                share = (int)Math.Round(fraction * 100, MidpointRounding.AwayFromZero);
            }
        }

        // Starts at the default of 5 and follows the same pattern as the share: a missing or blank
        // row keeps the default.
        var minLevel = defaults.GuildMinLevel;
        if (stored.TryGetValue("bot_guild_min_level", out var rawMinLevel) && !string.IsNullOrWhiteSpace(rawMinLevel))
        {
            // NumberStyles.Integer rejects "5.0" and "5e1", so those are reported as not whole
            // numbers.
            if (!int.TryParse(rawMinLevel.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                Problem("bot_guild_min_level", $"bot_guild_min_level = \"{rawMinLevel}\" is not a whole number, so the server reads it as 0.", ref load);
                // Set to 0 to match the message, in the same way as an unparseable share.
                minLevel = 0;
            }
            else if (parsed is < 0 or > 50)
            {
                Problem("bot_guild_min_level", $"bot_guild_min_level = \"{rawMinLevel}\" is outside 0 to 50.", ref load);
                // Clamps into range, so 60 becomes 50 and -3 becomes 0.
                minLevel = Math.Clamp(parsed, 0, 50);
            }
            else
            {
                // A value from 0 to 50 is taken as it is.
                minLevel = parsed;
            }
        }

        // Falls back to the default "off" when the row is missing or blank.
        var schedule = defaults.ScheduleMode;
        if (stored.TryGetValue("bot_schedule_mode", out var rawSchedule) && !string.IsNullOrWhiteSpace(rawSchedule))
        {
            // Lowercased so "Clock" loads as "clock"; the stored row keeps its original spelling
            // until this key is written again.
            schedule = rawSchedule.Trim().ToLowerInvariant();
            // An ordinal comparison against the lowercase list, after trimming and lowercasing.
            if (!ScheduleModes.Contains(schedule))
            {
                // The message states that the server reads any other value as off, so the record
                // holds "off" to match.
                Problem("bot_schedule_mode", $"bot_schedule_mode = \"{rawSchedule}\" is not off, session or clock, so the server reads it as off.", ref load);
                schedule = "off";
            }
        }

        // Each server bool uses ReadBool so an unparseable value is reported the way the server reads it: false.
        return new SocialExpansionSettings
        {
            BotGuilds = ReadBool("bot_guilds_enabled", defaults.BotGuilds, ref load),
            GuildSharePercent = share,
            GuildMinLevel = minLevel,
            GuildSocial = ReadBool("bot_guild_social", defaults.GuildSocial, ref load),
            GuildRecruitPlayer = ReadBool("bot_guild_recruit_player", defaults.GuildRecruitPlayer, ref load),
            GuildClaims = ReadBool("bot_guild_claims_keeps", defaults.GuildClaims, ref load),
            GuildEconomy = ReadBool("bot_guild_economy", defaults.GuildEconomy, ref load),
            GuildAlliances = ReadBool("bot_guild_alliances", defaults.GuildAlliances, ref load),
            Personalities = ReadBool("bot_personalities_enabled", defaults.Personalities, ref load),
            Voices = ReadBool("bot_voices_enabled", defaults.Voices, ref load),
            Debates = ReadBool("bot_voices_debates", defaults.Debates, ref load),
            LivingMemory = ReadBool("bot_living_memory", defaults.LivingMemory, ref load),
            LivingGrats = ReadBool("bot_living_grats", defaults.LivingGrats, ref load),
            LivingFirsts = ReadBool("bot_living_firsts", defaults.LivingFirsts, ref load),
            LivingDeath = ReadBool("bot_living_death", defaults.LivingDeath, ref load),
            LivingAlarms = ReadBool("bot_living_alarms", defaults.LivingAlarms, ref load),
            LivingNemesis = ReadBool("bot_living_nemesis", defaults.LivingNemesis, ref load),
            ScheduleMode = schedule,
            LivingBreaks = ReadBool("bot_living_breaks", defaults.LivingBreaks, ref load),
            LivingBodyLanguage = ReadBool("bot_living_body_language", defaults.LivingBodyLanguage, ref load),
            LivingBeggars = ReadBool("bot_living_beggars", defaults.LivingBeggars, ref load),
            LivingDeeds = ReadBool("bot_living_deeds", defaults.LivingDeeds, ref load),
            LivingStorylines = ReadBool("bot_living_storylines", defaults.LivingStorylines, ref load),
            LivingCharacters = ReadBool("bot_living_characters", defaults.LivingCharacters, ref load),
            LivingRumours = ReadBool("bot_living_rumours", defaults.LivingRumours, ref load),
            LivingHolidays = ReadBool("bot_living_holidays", defaults.LivingHolidays, ref load),
            LivingLeeroy = ReadBool("bot_living_leeroy", defaults.LivingLeeroy, ref load),
            // A missing or NULL row reads as an empty table.
            PlayerXpByLevel = load.stored.TryGetValue("xp_rate_by_level", out var playerXp) ? playerXp?.Trim() ?? "" : "",
            BotXpByLevel = load.stored.TryGetValue("bot_xp_rate_by_level", out var botXp) ? botXp?.Trim() ?? "" : ""
        };
    }

    /// <summary>True once any autonomous-bot life loop is enabled.</summary>
    public bool AnyLiving => LivingMemory || LivingGrats || LivingFirsts || LivingDeath || LivingAlarms ||
        LivingNemesis || ScheduleMode != "off" || LivingBreaks || LivingBodyLanguage || LivingBeggars || LivingDeeds ||
        LivingStorylines || LivingCharacters || LivingRumours || LivingHolidays || LivingLeeroy;

    /// <summary>Every autonomous bot realm-side loop and its XP rate turned off, for use as the basis of a disable.</summary>
    public SocialExpansionSettings AllOff() => this with
    {
        BotGuilds = false,
        Personalities = false,
        Voices = false,
        PlayerXpByLevel = "",
        BotXpByLevel = "",
        LivingMemory = false,
        LivingGrats = false,
        LivingFirsts = false,
        LivingDeath = false,
        LivingAlarms = false,
        LivingNemesis = false,
        ScheduleMode = "off",
        LivingBreaks = false,
        LivingBodyLanguage = false,
        LivingBeggars = false,
        LivingDeeds = false,
        LivingStorylines = false,
        LivingCharacters = false,
        LivingRumours = false,
        LivingHolidays = false,
        LivingLeeroy = false
    };

    /// <summary>True when bot guilds, personalities, voices and every life loop are off and both XP tables are empty.</summary>
    public bool IsAllOff => !BotGuilds && !Personalities && !Voices && !AnyLiving &&
        PlayerXpByLevel.Trim() == "" && BotXpByLevel.Trim() == "";

    /// <summary>Why this record cannot be written, or null when it can.</summary>
    public string? Validate()
    {
        // Returns the first failing rule only, in the order share, level, schedule, then the XP
        // tables.
        if (GuildSharePercent is < 0 or > 100)
            return "The share of bots in guilds must be 0 to 100%.";
        // The same 0 to 50 range that FromStoredValues clamps into when loading.
        if (GuildMinLevel is < 0 or > 50)
            return "The lowest guild level must be 0 to 50.";
        // Blocks values such as "Clock" or "" that ToStoredValues would otherwise write as they
        // are.
        if (!ScheduleModes.Contains(ScheduleMode))
            return "The bot schedule must be off, session or clock.";

        // The player table is checked first, so when both tables are bad only the player table's
        // message is returned.
        return XpError("Your XP by level", PlayerXpByLevel) ?? XpError("Bot XP by level", BotXpByLevel);
    }

    /// <summary>
    /// Check one XP-by-level box by the server's own parser, so the launcher cannot write a rate that
    /// <see cref="VELTALOR.GS.LevelRangeXpRates.TryParse"/> rejects. An empty box is not an error.
    /// </summary>
    public static string? XpError(string label, string? spec)
    {
        // A blank box means no table, which the server's parser is never asked to check.
        if (string.IsNullOrWhiteSpace(spec))
            return null;

        // The parsed rates are discarded, because only the parser's verdict and error text are
        // needed; the result reads as the label, a colon, then the parser's error and a full stop.
        return VELTALOR.GS.LevelRangeXpRates.TryParse(spec, out _, out var error) ? null : $"{label}: {error}.";
    }

    /// <summary>Read the toggles from the world database's <c>ServerProperty</c> table.</summary>
    public static SocialExpansionSettings Load(string database, List<string> problems, ISet<string>? problemKeys = null)
    {
        // Fails with the database path in the message rather than with a SQLite error.
        if (!File.Exists(database))
            throw new InvalidOperationException("The world database is missing: " + database);

        // The connection is read-only and is disposed when the method returns.
        using var connection = Open(database, readOnly: true);
        // A null key list reads every key in Settings.
        return FromStoredValues(ReadStored(connection, null), problems, problemKeys);
    }

    /// <summary>
    /// Write every value that differs, then read the written rows back to confirm them.
    /// </summary>
    /// <param name="previous">
    /// What the database held when this record was loaded. Only keys listed in <paramref name="alsoWrite"/> are
    /// rewritten beyond the changes made here.
    /// </param>
    public void Save(string database, SocialExpansionSettings? previous, Func<bool> serverStopped, IEnumerable<string>? alsoWrite = null)
    {
        // Validation runs before the server state or the file is checked, so an invalid record
        // never opens the database.
        var problem = Validate();
        // The message thrown is Validate's, so the caller can show it as it is.
        if (problem is not null)
            throw new InvalidOperationException(problem);

        // ServerProperty is read into a cache when the server starts, and every effect reads that cached
        // value, not the table: writing now would change nothing until the next start while the screen
        // claimed otherwise.
        if (!serverStopped())
            throw new InvalidOperationException("Stop the server first. Settings can only change while it is stopped.");

        // Checked again here because opening a missing file for writing would create a new, empty
        // database rather than fail.
        if (!File.Exists(database))
            throw new InvalidOperationException("The world database is missing: " + database);

        // Every key holds its stored string form, including unchanged ones, which the filter below
        // removes.
        var desired = ToStoredValues();
        // Without a previous record there is nothing to compare against, so every key is written.
        var oldValues = previous?.ToStoredValues();
        // alsoWrite names keys to write even when they are unchanged, such as a key
        // FromStoredValues reported, whose loaded record already holds the value the server reads.
        var repair = new HashSet<string>(alsoWrite ?? [], StringComparer.Ordinal);
        // Both dictionaries come from ToStoredValues and share the same 29 keys, so the indexer
        // cannot miss; for example, turning only LivingGrats off writes just bot_living_grats.
        var changed = desired.Where(pair => oldValues is null || oldValues[pair.Key] != pair.Value || repair.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        // With nothing changed, the method returns before opening the database, so no read-back
        // happens either.
        if (changed.Count == 0)
            return;

        // A writable connection; Open turns pooling off so disposal releases the file.
        using var connection = Open(database, readOnly: false);
        // All rows commit together: if any insert throws, the transaction is disposed without a
        // commit and none of this save's rows remain.
        using (var transaction = connection.BeginTransaction())
        {
            // One timestamp in the ISO 8601 round-trip format is shared by every row written in
            // this save.
            var updated = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // Only the filtered keys are written, each with its category and description from
            // Settings.
            foreach (var (key, value) in changed)
            {
                // Single throws when a key is missing from Settings or listed twice, so a new key
                // in ToStoredValues needs exactly one Settings entry.
                var definition = Settings.Single(s => s.Key == key);

                // The row carries BOTH Key and ServerProperty_ID, both set to the key, and the upsert targets Key.
                using var command = connection.CreateCommand();
                // Each command must be bound to the open transaction explicitly.
                command.Transaction = transaction;
                // SQLite accepts this conflict target only if Key has a unique index; an existing
                // row keeps its Category, Description, DefaultValue and ID, and only Value and the
                // timestamp change.
                command.CommandText =
                    "INSERT INTO ServerProperty (Category, `Key`, Description, DefaultValue, Value, LastTimeRowUpdated, ServerProperty_ID)\n" +
                    "VALUES (@category, @key, @description, '', @value, @updated, @key)\n" +
                    "ON CONFLICT(`Key`) DO UPDATE SET Value=excluded.Value, LastTimeRowUpdated=excluded.LastTimeRowUpdated";
                command.Parameters.AddWithValue("@category", definition.Category);
                // @key is bound once but used twice in the SQL, for the Key column and for
                // ServerProperty_ID.
                command.Parameters.AddWithValue("@key", key);
                command.Parameters.AddWithValue("@description", definition.Description);
                command.Parameters.AddWithValue("@value", value);
                command.Parameters.AddWithValue("@updated", updated);
                command.ExecuteNonQuery();
            }

            // After the commit the rows are visible to the read-back below on the same connection.
            transaction.Commit();
        }

        // Read the rows back after that commit, not before or inside it: what the server will actually load is
        // what the database now holds.
        var stored = ReadStored(connection, changed.Keys);
        // Only the keys just written are compared, each against the exact string that was sent.
        foreach (var (key, value) in changed)
        {
            // A NULL or missing row counts as "", so an empty XP table matches a missing row; the
            // commit has already happened, so a mismatch throws without undoing anything.
            if ((stored.GetValueOrDefault(key) ?? "") != value)
                throw new InvalidOperationException($"{key} reads back as \"{stored.GetValueOrDefault(key)}\", not \"{value}\".");
        }

    }

    /// <summary>
    /// Both Load and Save open connections through here, so they share the same timeout and pooling
    /// settings.
    /// </summary>
    static SQLiteConnection Open(string database, bool readOnly)
    {
        // Pooling off means that disposing the connection closes the file, and DefaultTimeout sets
        // a command timeout of 10 seconds.
        var builder = new SQLiteConnectionStringBuilder
        {
            DataSource = database,
            Pooling = false,
            DefaultTimeout = 10,
            ReadOnly = readOnly
        };
        // The builder assembles the connection string, so a path containing special characters
        // needs no manual quoting.
        var connection = new SQLiteConnection(builder.ConnectionString);
        // Opened before it is returned; the caller owns the connection and disposes it.
        connection.Open();
        return connection;
    }

    /// <summary>Read the given keys, or every key in <see cref="Settings"/> when none are given. A NULL value reads as null.</summary>
    static Dictionary<string, string> ReadStored(SQLiteConnection connection, IEnumerable<string>? keys)
    {
        // Materialized once so that each parameter index matches the same key.
        var wanted = (keys ?? Settings.Select(s => s.Key)).ToArray();

        // The command is disposed when the method returns.
        using var command = connection.CreateCommand();
        // Builds IN (@k0, @k1, ...) with one parameter per key, so key text is never spliced into
        // the SQL.
        command.CommandText = "SELECT `Key`, Value FROM ServerProperty WHERE `Key` IN (" +
            string.Join(",", wanted.Select((_, i) => "@k" + i)) + ")";
        // Binds each parameter name to the key at the same index in wanted.
        for (var i = 0; i < wanted.Length; i++)
            command.Parameters.AddWithValue("@k" + i, wanted[i]);

        // Ordinal keys, so a row whose Key differs only in case is not matched by TryGetValue
        // calls using the exact names.
        var stored = new Dictionary<string, string>(StringComparer.Ordinal);
        // The reader is disposed before stored is returned.
        using var reader = command.ExecuteReader();
        // If two rows share a Key, the later row read overwrites the earlier one.
        while (reader.Read())
            stored[reader.GetString(0)] = reader.IsDBNull(1) ? null! : reader.GetString(1);

        // Keys with no row are simply absent, which FromStoredValues treats the same as blank.
        return stored;
    }

    /// <summary>
    /// A struct passed by ref, so the helpers share one context without a heap allocation.
    /// </summary>
    private struct ParseContext
    {
        /// <summary>
        /// The caller's list, into which Problem appends messages.
        /// </summary>
        public List<string> problems;
        /// <summary>
        /// Null when the caller does not need to know which keys were bad.
        /// </summary>
        public ISet<string>? problemKeys;
        /// <summary>
        /// The rows as read, where a NULL value is held as null.
        /// </summary>
        public IReadOnlyDictionary<string, string> stored;
    }

    // The server's defaults, for keys missing from the table.
    public SocialExpansionSettings()
    {
        // BotGuilds, Personalities, LivingFirsts, LivingDeath, LivingAlarms, LivingNemesis,
        // LivingBreaks and LivingBodyLanguage are not set here, so they default to false.
        GuildSharePercent = 70;
        GuildMinLevel = 5;
        GuildSocial = true;
        GuildRecruitPlayer = true;
        GuildClaims = true;
        GuildEconomy = true;
        GuildAlliances = true;
        Voices = true;
        Debates = true;
        LivingMemory = true;
        LivingGrats = true;
        // Set explicitly because a string property would otherwise be null, and ToStoredValues,
        // AnyLiving and Validate all read it.
        ScheduleMode = "off";
        LivingBeggars = true;
        LivingDeeds = true;
        LivingStorylines = true;
        LivingCharacters = true;
        LivingRumours = true;
        LivingHolidays = true;
        LivingLeeroy = true;
        // Both XP tables start empty rather than null, because ToStoredValues and IsAllOff call
        // Trim on them.
        PlayerXpByLevel = "";
        BotXpByLevel = "";
    }

    /// <summary>The server's defaults, used for every key missing from the table.</summary>
    public static SocialExpansionSettings Defaults { get; } = new();

    /// <summary>The toggles' documented defaults plus the leveling rates the documentation suggests.</summary>
    public static SocialExpansionSettings Recommended { get; } = new()
    {
        BotGuilds = true,
        GuildSocial = true,
        GuildRecruitPlayer = true,
        GuildClaims = true,
        GuildEconomy = true,
        GuildAlliances = true,
        Personalities = true,
        Voices = true,
        Debates = true,
        LivingMemory = true,
        LivingGrats = true,
        LivingFirsts = true,
        LivingDeath = true,
        LivingAlarms = true,
        LivingNemesis = true,
        ScheduleMode = "clock",
        LivingBreaks = true,
        LivingBodyLanguage = true,
        LivingBeggars = true,
        LivingDeeds = true,
        LivingStorylines = true,
        LivingCharacters = true,
        LivingRumours = true,
        LivingHolidays = true,
        LivingLeeroy = true,
        PlayerXpByLevel = SuggestedPlayerXp,
        BotXpByLevel = SuggestedBotXp
    };
}
