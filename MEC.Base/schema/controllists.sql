-- Control lists (SQLite), one database per store under the folder given to the handlers'
-- Init: controllists.db (this server), multinode.db (replicated to the other nodes),
-- datacollection.db (keyword store of the data collection). Run on every Init.
CREATE TABLE IF NOT EXISTS settings (name TEXT PRIMARY KEY, value INTEGER NOT NULL);
INSERT OR IGNORE INTO settings VALUES ('gbl_enabled', 1);
INSERT OR IGNORE INTO settings VALUES ('pbl_enabled', 1);
INSERT OR IGNORE INTO settings VALUES ('gwl_enabled', 1);
INSERT OR IGNORE INTO settings VALUES ('pwl_enabled', 1);
INSERT OR IGNORE INTO settings VALUES ('awl_email_enabled', 1);
INSERT OR IGNORE INTO settings VALUES ('awl_enabled', 1);
INSERT OR IGNORE INTO settings VALUES ('awl_limit', 10000);
INSERT OR IGNORE INTO settings VALUES ('notperimetersmtp', 0);
CREATE TABLE IF NOT EXISTS global_blacklist (email TEXT NOT NULL COLLATE NOCASE PRIMARY KEY, type INTEGER NOT NULL, description TEXT);
CREATE TABLE IF NOT EXISTS global_whitelist (email TEXT NOT NULL COLLATE NOCASE PRIMARY KEY, type INTEGER NOT NULL, description TEXT);
CREATE TABLE IF NOT EXISTS personal_blacklist (sid TEXT NOT NULL, email TEXT NOT NULL COLLATE NOCASE, PRIMARY KEY (sid, email));
CREATE TABLE IF NOT EXISTS personal_whitelist (sid TEXT NOT NULL, email TEXT NOT NULL COLLATE NOCASE, PRIMARY KEY (sid, email));
CREATE TABLE IF NOT EXISTS autowhitelist (id INTEGER PRIMARY KEY AUTOINCREMENT, email TEXT NOT NULL COLLATE NOCASE UNIQUE);
CREATE TABLE IF NOT EXISTS perimeter_smtp (ip TEXT NOT NULL COLLATE NOCASE PRIMARY KEY, description TEXT);
CREATE TABLE IF NOT EXISTS multinode_entries (id INTEGER PRIMARY KEY AUTOINCREMENT, module TEXT NOT NULL, action TEXT NOT NULL, payload_type TEXT NOT NULL, payload TEXT NOT NULL, created TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS keyword_body (words TEXT NOT NULL, operand INTEGER NOT NULL, rule TEXT NOT NULL, PRIMARY KEY (words, operand, rule));
CREATE TABLE IF NOT EXISTS keyword_subject (words TEXT NOT NULL, operand INTEGER NOT NULL, rule TEXT NOT NULL, PRIMARY KEY (words, operand, rule));
CREATE TABLE IF NOT EXISTS smtp_users (mail TEXT NOT NULL COLLATE NOCASE PRIMARY KEY);
CREATE TABLE IF NOT EXISTS virusscan_rules (kind TEXT NOT NULL PRIMARY KEY, payload TEXT NOT NULL);
