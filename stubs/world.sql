-- The demo's clean world: the tables and columns the launcher reads, with a few rows.
CREATE TABLE ServerProperty (ServerProperty_ID TEXT, Category TEXT, `Key` TEXT NOT NULL UNIQUE, Description TEXT,
    DefaultValue TEXT, Value TEXT, LastTimeRowUpdated TEXT);
INSERT INTO ServerProperty (ServerProperty_ID, Category, `Key`, Description, DefaultValue, Value) VALUES
    ('bot_guilds_enabled', 'guild', 'bot_guilds_enabled', '', 'False', 'True'),
    ('bot_schedule_mode', 'bots', 'bot_schedule_mode', '', 'off', 'session'),
    ('xp_rate_by_level', 'rates', 'xp_rate_by_level', '', '', '1-19:2;20-50:4');

-- What the Camelot Herald reads (HeraldPage.Build): guilds, characters, bots, keeps, relics, firsts, nemeses.
CREATE TABLE Guild (GuildID TEXT PRIMARY KEY, GuildName TEXT, Realm INTEGER, RealmPoints INTEGER, MeritPoints INTEGER,
    IsStartingGuild INTEGER DEFAULT 0);
INSERT INTO Guild VALUES
    ('g-alb-1', 'Knights of the Lake', 1, 182000, 4200, 0),
    ('g-mid-1', 'Ravens of Jordheim', 2, 96000, 2100, 0),
    ('g-hib-1', 'Grove Wardens', 3, 41000, 900, 0),
    ('g-alb-start', 'Albion Starters', 1, 0, 0, 1);
CREATE TABLE VELTALORCharacters (Name TEXT, Realm INTEGER, Class INTEGER, Level INTEGER, RealmPoints INTEGER, GuildID TEXT);
INSERT INTO VELTALORCharacters VALUES
    ('Aldric', 1, 2, 50, 125000, 'g-alb-1'),
    ('Maeve', 3, 48, 44, 18000, 'g-hib-1'),
    ('Newling', 1, 6, 5, 0, 'g-alb-start');
CREATE TABLE offline_world_bots (BotId INTEGER PRIMARY KEY, Name TEXT, Realm INTEGER, ClassName TEXT, Level INTEGER,
    RealmPoints INTEGER, IsRetired INTEGER DEFAULT 0);
INSERT INTO offline_world_bots VALUES
    (1, 'Sigrun', 2, 'Valkyrie', 50, 64000, 0),
    (2, 'Torvald', 2, 'Healer', 47, 31000, 0),
    (3, 'Cathal', 3, 'Hero', 38, 9000, 0),
    (4, 'Edwyn', 1, 'Cleric', 50, 70000, 1);
CREATE TABLE offline_bot_guild_members (BotId INTEGER, GuildId TEXT);
INSERT INTO offline_bot_guild_members VALUES (1, 'g-mid-1'), (2, 'g-mid-1'), (3, 'g-hib-1');
CREATE TABLE Keep (Name TEXT, Realm INTEGER, OriginalRealm INTEGER, Level INTEGER, ClaimedGuildName TEXT);
INSERT INTO Keep VALUES
    ('Caer Benowyc', 1, 1, 5, 'Knights of the Lake'),
    ('Bledmeer Faste', 1, 2, 4, 'Knights of the Lake'),
    ('Nottmoor Faste', 2, 2, 6, NULL),
    ('Dun Crauchon', 3, 3, 5, 'Grove Wardens');
CREATE TABLE Relic (Realm INTEGER, OriginalRealm INTEGER, relicType INTEGER, LastCaptureDate TEXT);
INSERT INTO Relic VALUES
    (1, 1, 0, NULL), (1, 1, 1, NULL),
    (2, 2, 1, NULL), (1, 2, 0, '2025-03-02T21:10:00Z'),
    (3, 3, 0, NULL), (3, 3, 1, NULL);
CREATE TABLE offline_server_firsts (Title TEXT, Realm INTEGER, Name TEXT, ClassName TEXT, AchievedUtc TEXT);
INSERT INTO offline_server_firsts VALUES
    ('First to level 50', 1, 'Aldric', 'Armsman', '2025-02-20T19:45:00Z'),
    ('First Valkyrie to level 50', 2, 'Sigrun', 'Valkyrie', '2025-02-24T17:05:00Z');
CREATE TABLE offline_bot_nemesis (BotId INTEGER, KillerName TEXT, KillerRealm INTEGER, Kills INTEGER);
INSERT INTO offline_bot_nemesis VALUES (1, 'Aldric', 1, 4), (2, 'Aldric', 1, 2), (3, 'Sigrun', 2, 3);
