-- Rules database of the configuration server (rules.db, SQLite).
-- A rule is addressed as Rule://<tbl>/<rulekey>; its values have a type letter:
-- i int, b bool (1/0), s string. Value lists hold rows of named columns.
CREATE TABLE rules (tbl TEXT NOT NULL COLLATE NOCASE, rulekey TEXT NOT NULL COLLATE NOCASE, PRIMARY KEY (tbl, rulekey));
CREATE TABLE rule_values (tbl TEXT NOT NULL COLLATE NOCASE, rulekey TEXT NOT NULL COLLATE NOCASE, name TEXT NOT NULL COLLATE NOCASE, type TEXT NOT NULL, value TEXT, PRIMARY KEY (tbl, rulekey, name));
CREATE TABLE rule_list_values (tbl TEXT NOT NULL COLLATE NOCASE, rulekey TEXT NOT NULL COLLATE NOCASE, list TEXT NOT NULL COLLATE NOCASE, row INTEGER NOT NULL, name TEXT NOT NULL COLLATE NOCASE, type TEXT NOT NULL, value TEXT, PRIMARY KEY (tbl, rulekey, list, row, name));
CREATE TABLE dbinfo (name TEXT PRIMARY KEY, value INTEGER NOT NULL);
INSERT INTO dbinfo VALUES ('USN', 1);

INSERT INTO rules VALUES ('general', '<General>');
INSERT INTO rule_values VALUES ('general', '<General>', 'SERIAL', 's', '');
INSERT INTO rule_values VALUES ('general', '<General>', 'MANAGEREMAIL', 's', 'administrator@localhost');
INSERT INTO rule_values VALUES ('general', '<General>', 'ENABLEREPORTS', 'b', '0');
INSERT INTO rule_values VALUES ('general', '<General>', 'ENABLEQAF', 'b', '0');
INSERT INTO rule_list_values VALUES ('general', '<General>', 'LOCALDOMAIN', 0, 'LOCALDOMAIN', 's', 'localhost');

INSERT INTO rules VALUES ('plugingroups', '<AntiSpam>');
INSERT INTO rule_values VALUES ('plugingroups', '<AntiSpam>', 'ENABLED', 'b', '1');
INSERT INTO rules VALUES ('plugingroups', '<AntiMalware>');
INSERT INTO rule_values VALUES ('plugingroups', '<AntiMalware>', 'ENABLED', 'b', '1');
INSERT INTO rules VALUES ('plugingroups', '<ContentFiltering>');
INSERT INTO rule_values VALUES ('plugingroups', '<ContentFiltering>', 'ENABLED', 'b', '1');

-- plugin id -> its group
INSERT INTO rules VALUES ('plugingroupmembership', '<1>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<1>', 'PLUGINGROUPID', 's', '<AntiSpam>');
INSERT INTO rules VALUES ('plugingroupmembership', '<2>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<2>', 'PLUGINGROUPID', 's', '<AntiSpam>');
INSERT INTO rules VALUES ('plugingroupmembership', '<15>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<15>', 'PLUGINGROUPID', 's', '<AntiSpam>');
INSERT INTO rules VALUES ('plugingroupmembership', '<20>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<20>', 'PLUGINGROUPID', 's', '<AntiSpam>');
INSERT INTO rules VALUES ('plugingroupmembership', '<4>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<4>', 'PLUGINGROUPID', 's', '<AntiMalware>');
INSERT INTO rules VALUES ('plugingroupmembership', '<6>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<6>', 'PLUGINGROUPID', 's', '<AntiMalware>');
INSERT INTO rules VALUES ('plugingroupmembership', '<11>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<11>', 'PLUGINGROUPID', 's', '<ContentFiltering>');
INSERT INTO rules VALUES ('plugingroupmembership', '<13>');
INSERT INTO rule_values VALUES ('plugingroupmembership', '<13>', 'PLUGINGROUPID', 's', '<ContentFiltering>');

-- malware scanning modules shown by the quarantine search
INSERT INTO rules VALUES ('scanplugins', 'plugins');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 0, 'PLUGIN_ID', 'i', '4');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 0, 'PLUGIN_PARENT_ID', 'i', '0');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 0, 'PLUGIN_USE_PARENT_ID', 'b', '0');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 1, 'PLUGIN_ID', 'i', '11');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 1, 'PLUGIN_PARENT_ID', 'i', '0');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 1, 'PLUGIN_USE_PARENT_ID', 'b', '0');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 2, 'PLUGIN_ID', 'i', '13');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 2, 'PLUGIN_PARENT_ID', 'i', '0');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 2, 'PLUGIN_USE_PARENT_ID', 'b', '0');
-- the threat priority of each (the dashboard logs a message under its highest-priority threat)
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 0, 'PLUGIN_THREAT_PRIORITY', 'i', '3');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 1, 'PLUGIN_THREAT_PRIORITY', 'i', '2');
INSERT INTO rule_list_values VALUES ('scanplugins', 'plugins', 'SCANPLUGIN', 2, 'PLUGIN_THREAT_PRIORITY', 'i', '1');

-- engine updates (LASTUPDATE as M/d/yyyy H:m:s once an update ran)
INSERT INTO rules VALUES ('autoupdate', '<global>');
INSERT INTO rule_values VALUES ('autoupdate', '<global>', 'PROXYENABLED', 'b', '0');
INSERT INTO rule_values VALUES ('autoupdate', '<global>', 'PROXYSERVER', 's', '');
INSERT INTO rule_values VALUES ('autoupdate', '<global>', 'PROXYPORT', 'i', '8080');
INSERT INTO rule_values VALUES ('autoupdate', '<global>', 'PROXYAUTHENABLED', 'b', '0');
INSERT INTO rule_values VALUES ('autoupdate', '<global>', 'PROXYUSER', 's', '');
INSERT INTO rule_values VALUES ('autoupdate', '<global>', 'PROXYPW', 's', '');
INSERT INTO rules VALUES ('autoupdate', 'Avira');
INSERT INTO rule_values VALUES ('autoupdate', 'Avira', 'LASTUPDATE', 's', '');
INSERT INTO rule_values VALUES ('autoupdate', 'Avira', 'FLAGS', 'i', '0');
INSERT INTO rules VALUES ('autoupdate', 'Sophos');
INSERT INTO rule_values VALUES ('autoupdate', 'Sophos', 'LASTUPDATE', 's', '');
INSERT INTO rule_values VALUES ('autoupdate', 'Sophos', 'FLAGS', 'i', '0');
INSERT INTO rules VALUES ('autoupdate', 'AVX');
INSERT INTO rule_values VALUES ('autoupdate', 'AVX', 'LASTUPDATE', 's', '');
INSERT INTO rule_values VALUES ('autoupdate', 'AVX', 'FLAGS', 'i', '0');

-- anti-virus engines, in scanning order
INSERT INTO rules VALUES ('vse_plugins', 'plugins');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 0, 'PLUGINRULEID', 's', 'Rule://virusscan/AVIRA');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 0, 'PLUGINNAME', 's', 'Avira');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 0, 'PLUGININDEX', 'i', '1');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 1, 'PLUGINRULEID', 's', 'Rule://virusscan/avx');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 1, 'PLUGINNAME', 's', 'BitDefender');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 1, 'PLUGININDEX', 'i', '3');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 2, 'PLUGINRULEID', 's', 'Rule://virusscan/Sophos');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 2, 'PLUGINNAME', 's', 'Sophos');
INSERT INTO rule_list_values VALUES ('vse_plugins', 'plugins', 'VSE_PLUGIN', 2, 'PLUGININDEX', 'i', '2');
INSERT INTO rules VALUES ('virusscan', 'AVIRA');
INSERT INTO rule_values VALUES ('virusscan', 'AVIRA', 'ENABLERULE', 'b', '1');
INSERT INTO rule_values VALUES ('virusscan', 'AVIRA', 'SCANINTERNAL', 's', 'true');
INSERT INTO rule_values VALUES ('virusscan', 'AVIRA', 'AVPATH', 's', 'Engines\avira');
INSERT INTO rules VALUES ('virusscan', 'avx');
INSERT INTO rule_values VALUES ('virusscan', 'avx', 'ENABLERULE', 'b', '1');
INSERT INTO rule_values VALUES ('virusscan', 'avx', 'SCANINTERNAL', 's', 'true');
INSERT INTO rule_values VALUES ('virusscan', 'avx', 'AVPATH', 's', 'Engines\avx');
INSERT INTO rules VALUES ('virusscan', 'Sophos');
INSERT INTO rule_values VALUES ('virusscan', 'Sophos', 'ENABLERULE', 'b', '0');
INSERT INTO rule_values VALUES ('virusscan', 'Sophos', 'SCANINTERNAL', 's', 'false');
INSERT INTO rule_values VALUES ('virusscan', 'Sophos', 'AVPATH', 's', 'Engines\sophos');

-- environment: stand-alone gateway (no Exchange on this machine)
INSERT INTO rules VALUES ('exchenv', 'exchenv');
INSERT INTO rule_values VALUES ('exchenv', 'exchenv', 'MODEXCH', 'i', '0');
INSERT INTO rule_values VALUES ('exchenv', 'exchenv', 'ISMAILBOXSERVER', 'i', '0');

INSERT INTO rules VALUES ('ldapsettings', '1');
INSERT INTO rule_values VALUES ('ldapsettings', '1', 'SERVER', 's', '127.0.0.1');
INSERT INTO rule_values VALUES ('ldapsettings', '1', 'PORT', 'i', '389');
INSERT INTO rule_values VALUES ('ldapsettings', '1', 'SSL', 'b', '0');
INSERT INTO rule_values VALUES ('ldapsettings', '1', 'ANONYMOUS', 'b', '1');
INSERT INTO rule_values VALUES ('ldapsettings', '1', 'USER', 's', '');
INSERT INTO rule_values VALUES ('ldapsettings', '1', 'PASSWORD', 's', '');
INSERT INTO rule_values VALUES ('ldapsettings', '1', 'BASEDN', 's', '');

INSERT INTO rules VALUES ('reportingautopurge', '<AutoPurge>');
INSERT INTO rule_values VALUES ('reportingautopurge', '<AutoPurge>', 'ENABLED', 'b', '0');
INSERT INTO rule_values VALUES ('reportingautopurge', '<AutoPurge>', 'RETENTIONPERIOD', 'i', '12');

INSERT INTO rules VALUES ('quardirharvest', '1');
INSERT INTO rule_values VALUES ('quardirharvest', '1', 'ENABLED', 'b', '0');
INSERT INTO rules VALUES ('sed', 'sed');
INSERT INTO rule_values VALUES ('sed', 'sed', 'ENABLERULE', 'b', '1');
INSERT INTO rules VALUES ('emailexploit', 'default');
INSERT INTO rule_values VALUES ('emailexploit', 'default', 'SCANINBOUND', 'b', '1');
INSERT INTO rule_values VALUES ('emailexploit', 'default', 'SCANOUTBOUND', 'b', '0');
INSERT INTO rules VALUES ('htmscriptremover', '<htmscriptremover1>');
INSERT INTO rule_values VALUES ('htmscriptremover', '<htmscriptremover1>', 'ENABLERULE', 'b', '0');
INSERT INTO rules VALUES ('ews', 'default');
INSERT INTO rule_values VALUES ('ews', 'default', 'ENABLED', 'b', '0');

-- the six decompression rules
INSERT INTO rules VALUES ('deq', '<1>');
INSERT INTO rule_values VALUES ('deq', '<1>', 'ENABLERULE', 'b', '1');
INSERT INTO rules VALUES ('deq', '<2>');
INSERT INTO rule_values VALUES ('deq', '<2>', 'ENABLERULE', 'b', '1');
INSERT INTO rules VALUES ('deq', '<3>');
INSERT INTO rule_values VALUES ('deq', '<3>', 'ENABLERULE', 'b', '0');
INSERT INTO rules VALUES ('deq', '<4>');
INSERT INTO rule_values VALUES ('deq', '<4>', 'ENABLERULE', 'b', '0');
INSERT INTO rules VALUES ('deq', '<5>');
INSERT INTO rule_values VALUES ('deq', '<5>', 'ENABLERULE', 'b', '0');
INSERT INTO rules VALUES ('deq', '<6>');
INSERT INTO rule_values VALUES ('deq', '<6>', 'ENABLERULE', 'b', '0');

-- one rule each of the filtering tables (BODY/SUBJECT lists: keyword rows with their operand)
INSERT INTO rules VALUES ('attachauth', '<1>');
INSERT INTO rule_values VALUES ('attachauth', '<1>', 'PRIORITY', 'i', '1');
INSERT INTO rule_values VALUES ('attachauth', '<1>', 'ENABLERULE', 'b', '1');
INSERT INTO rules VALUES ('contentchecking', '<1>');
INSERT INTO rule_values VALUES ('contentchecking', '<1>', 'PRIORITY', 'i', '1');
INSERT INTO rule_values VALUES ('contentchecking', '<1>', 'ENABLERULE', 'b', '1');
INSERT INTO rule_values VALUES ('contentchecking', '<1>', 'DISPLAYNAME', 's', 'Block offensive words');
INSERT INTO rules VALUES ('advancedfiltering', '<1>');
INSERT INTO rule_values VALUES ('advancedfiltering', '<1>', 'PRIORITY', 'i', '1');
INSERT INTO rule_values VALUES ('advancedfiltering', '<1>', 'ENABLERULE', 'b', '0');

-- the action of each malware rule a threat can infringe (SCANACTION bits: 1 block, 2 quarantine, 4 encrypt)
INSERT INTO rules VALUES ('malwarerules', '<1>');
INSERT INTO rule_values VALUES ('malwarerules', '<1>', 'ACTION', 'i', '2');
INSERT INTO rules VALUES ('malwarerules', '<2>');
INSERT INTO rule_values VALUES ('malwarerules', '<2>', 'ACTION', 'i', '1');
