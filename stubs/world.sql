-- The demo's clean world: the tables and columns the launcher reads, with a few rows.
CREATE TABLE ServerProperty (ServerProperty_ID TEXT, Category TEXT, `Key` TEXT NOT NULL UNIQUE, Description TEXT,
    DefaultValue TEXT, Value TEXT, LastTimeRowUpdated TEXT);
INSERT INTO ServerProperty (ServerProperty_ID, Category, `Key`, Description, DefaultValue, Value) VALUES
    ('bot_guilds_enabled', 'guild', 'bot_guilds_enabled', '', 'False', 'True'),
    ('bot_schedule_mode', 'bots', 'bot_schedule_mode', '', 'off', 'session'),
    ('xp_rate_by_level', 'rates', 'xp_rate_by_level', '', '', '1-19:2;20-50:4');
