-- The configuration database (config.mdb): the anti-spam copy under <antispam Path>/Antispam/ and
-- the suite copy under <suite Path>/ (which the reporting settings read from dledb).
-- SQLite DDL read through stubs/Jet; "id INTEGER PRIMARY KEY" stands for a Jet autonumber.
-- One-row tables get their row here: the code reads the first row and updates without WHERE.

CREATE TABLE ls_settings (listid TEXT, listname TEXT, displayname TEXT, domain TEXT, listmode INT, dbbackend INT, dbtype INT,
  dbpath TEXT, dbserver TEXT, dbdatabase TEXT, dbuser TEXT, dbpass TEXT, jettable TEXT, sqltable TEXT, passrequired INT,
  password TEXT, unsubndr INT, ndrfolder TEXT, deluser INT);
CREATE TABLE ls_footer (listid TEXT, footer_text TEXT, footer_html TEXT, enabled INT);
CREATE TABLE ls_permissions (id TEXT, email TEXT, listid TEXT);

CREATE TABLE mm_profiles (id INTEGER PRIMARY KEY, displayname TEXT, enabled INT, direction INT, object_id TEXT, object_type INT);
CREATE TABLE mm_rules (id INTEGER PRIMARY KEY, sender_object_id TEXT, sender_object_type INT, recipient_object_id TEXT,
  recipient_object_type INT, profile_id INT);
CREATE TABLE mm_sender_exclude (id INTEGER PRIMARY KEY, object_id TEXT, object_type INT, profile_id INT);
CREATE TABLE mm_recipient_exclude (id INTEGER PRIMARY KEY, object_id TEXT, object_type INT, profile_id INT);

CREATE TABLE autoreplies_settings (enabled INT);
INSERT INTO autoreplies_settings VALUES (0);
CREATE TABLE autoreplies (id INTEGER PRIMARY KEY, recipient TEXT, include_subject INT, subject TEXT, auto_reply_from TEXT,
  auto_reply_subject TEXT, auto_reply_text TEXT, auto_reply_attach TEXT, include_tracking_no INT, include_email_sent INT);

CREATE TABLE disclaimers (id INTEGER PRIMARY KEY, object_id TEXT, object_type INT, text_disclaimer TEXT, html_disclaimer TEXT,
  disclaimer_pos INT, displayname TEXT, enabled INT, encoding_html INT, encoding_text INT, priority INT);
CREATE TABLE disclaimers_exclusions (disclaimerid INT, object TEXT, type SMALLINT);

CREATE TABLE digest (admin_enabled INT, admin_when INT, admin_day INT, admin_time INT, admin_counts INT, admin_distribution INT,
  recips_enabled INT, recips_when INT, recips_day INT, recips_time INT, recips_counts INT, recips_distribution INT,
  recips_list INT, recips_reciplist INT);
INSERT INTO digest VALUES (0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);
CREATE TABLE digest_recipients (id INTEGER PRIMARY KEY, email TEXT);

CREATE TABLE antispam (id INT, body BLOB, subject BLOB, bodyoperand BLOB, subjectoperand BLOB, chkbody INT, chksubject INT,
  chkrunonwords INT, chkemail INT);
INSERT INTO antispam VALUES (1, X'', X'', X'', X'', 0, 0, 0, 0);

CREATE TABLE ase_plugins (pluginid INT, pluginindex INT, plugindisplayname TEXT, engineid INT, supportedengines TEXT);
INSERT INTO ase_plugins VALUES (16, 0, 'Anti-Spoofing', 1, '1;5');

CREATE TABLE antispam2 (checkwhitelist INT, checkopenrelay INT, charsets_mode INT, enable_charsets INT, checkemptyfrom INT,
  checkemailformat INT, checkrecipcount INT, maxrecipcount INT, checkvalidto INT, enable_remoteimage INT,
  remoteimage_bytecount INT, checkdnslookup INT, enable_numaddr INT, numaddr INT, enable_encodedip INT,
  enable_recipientinsubject INT);
INSERT INTO antispam2 VALUES (0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);
CREATE TABLE antispam2_charsets (id INTEGER PRIMARY KEY, grpid INT);
CREATE TABLE antispam2_recinsubjex (id INTEGER PRIMARY KEY, mime_email TEXT);
CREATE TABLE antispam2_openrelay (id INTEGER PRIMARY KEY, entry TEXT, enabled INT, priority INT);
CREATE TABLE surbl (id INTEGER PRIMARY KEY, entry TEXT, enabled INT, priority INT);
-- The Bayesian filter's weights file (its update downloads it) and the token files its training writes, in the anti-spam folder.
CREATE TABLE antispam2_spamfilter (weights_file TEXT, enable INT, autogen INT, ham_tok_file TEXT, spam_tok_file TEXT);
INSERT INTO antispam2_spamfilter VALUES (@root || '/Antispam/bayesian.wts', 0, 0, @root || '/Antispam/ham.tok', @root || '/Antispam/spam.tok');

CREATE TABLE tb_personal_wlbl (pwl_enabled INT, pbl_enabled INT);
INSERT INTO tb_personal_wlbl VALUES (0, 0);
CREATE TABLE autowhitelistplugin (enable_autowhitelist INT, enable_autowhitelistfiltering INT, max_records INT);
INSERT INTO autowhitelistplugin VALUES (0, 0, 0);
CREATE TABLE kwhite (chkbody INT, chksubject INT, chkrunonwords INT);
INSERT INTO kwhite VALUES (0, 0, 0);
CREATE TABLE kwhitebody (word TEXT);
CREATE TABLE kwhitesubject (word TEXT);
CREATE TABLE phishing_keywords (entry TEXT);
CREATE TABLE newsenders_mimeexceptionlist (id INTEGER PRIMARY KEY, entry TEXT);

CREATE TABLE ipwhitelist (id INTEGER PRIMARY KEY, ip TEXT, mask TEXT, description TEXT);
CREATE TABLE perimetersmtpservers (id INTEGER PRIMARY KEY, ip TEXT, description TEXT);
CREATE TABLE antispoofing_ip_list (id INTEGER PRIMARY KEY, ip TEXT, description TEXT);
CREATE TABLE antispoofing_plugin (use_perimeter_list INT, allow_auth_connections INT);
INSERT INTO antispoofing_plugin VALUES (0, 0);

CREATE TABLE spfmain (rejlevel INT, ipwhitelist INT, recipwhitelist INT);
INSERT INTO spfmain VALUES (0, 0, 0);
CREATE TABLE spfipwlist (id INTEGER PRIMARY KEY, entry TEXT, description TEXT);
CREATE TABLE spfrecwlist (id INTEGER PRIMARY KEY, entry TEXT, description TEXT);

CREATE TABLE log_settings (enablelogrot INT, logrotcriteria INT, logrottimeperiod INT, logrotsizeamount INT);
INSERT INTO log_settings VALUES (0, 0, 0, 0);
CREATE TABLE dns_server (name TEXT, use_default INT);
INSERT INTO dns_server VALUES ('', 1);
CREATE TABLE general_config (enabledBlockReason INT);
INSERT INTO general_config VALUES (0);

CREATE TABLE pf_config (enabled INT, timeout INT, select_pf INT);
INSERT INTO pf_config VALUES (0, 0, 1);
CREATE TABLE imap_settings (server TEXT, username TEXT, password TEXT, port INT, usessl INT);
INSERT INTO imap_settings VALUES ('', '', '', 143, 0);
CREATE TABLE webdav_settings (server TEXT, domain TEXT, username TEXT, password TEXT, url TEXT, usessl INT);
INSERT INTO webdav_settings VALUES ('', '', '', '', '', 0);
CREATE TABLE adbr_config (passwd TEXT, robotaddress TEXT, securitylevel INT, enable INT, pwdenabled INT);
INSERT INTO adbr_config VALUES ('', '', 0, 0, 0);
CREATE TABLE adbr_users (username TEXT, blist_allowed INT, spam_allowed INT, keyword_allowed INT, wlist_allowed INT);

CREATE TABLE greylisting (UseIPWhitelist INT, UseEmailWhitelist INT);
INSERT INTO greylisting VALUES (0, 0);
CREATE TABLE greylisting_exclusions (Type INT, String TEXT);
CREATE TABLE userexists (enabled INT, threshold INT);
INSERT INTO userexists VALUES (0, 0);
CREATE TABLE ldap_settings (enabled INT, server TEXT, port INT, protoversion INT, basedn TEXT, ssl INT, bind_method INT,
  user TEXT, password TEXT);
INSERT INTO ldap_settings VALUES (0, '', 389, 3, '', 0, 0, '', '');

-- The registry value <suite key>\antispam\Engines\INBOUND "ASE" names plugin 1: its group is group 1.
CREATE TABLE plugingroups (id INT, enabled INT);
INSERT INTO plugingroups VALUES (1, 1);
CREATE TABLE plugingroupmembership (plugingroupid INT, pluginid INT);
INSERT INTO plugingroupmembership VALUES (1, 1);

CREATE TABLE tb_exchenv (id TEXT, modexch INT, modrole INT, ismailboxserver INT, ishubtransportserver INT, isedgeserver INT,
  isunifiedmessagingserver INT, isclientaccessserver INT);
INSERT INTO tb_exchenv VALUES ('1', 0, 0, 0, 0, 0, 0, 0);
CREATE TABLE domain_list (id INTEGER PRIMARY KEY, entry TEXT, description TEXT, dkim_enabled BIT DEFAULT 0,
  dkim_private_key_store TEXT, dkim_private_key_info TEXT, dkim_certificate_name TEXT, dkim_signature_ttl INT DEFAULT 0,
  dkim_headers_from BIT DEFAULT 0, dkim_headers_to BIT DEFAULT 0, dkim_headers_subject BIT DEFAULT 0,
  dkim_headers_date BIT DEFAULT 0, dkim_headers_message_id BIT DEFAULT 0);
CREATE TABLE administrator (object_id TEXT, object_type INT);
INSERT INTO administrator VALUES ('', 1);
CREATE TABLE registration (serial_number TEXT);
INSERT INTO registration VALUES ('');
CREATE TABLE move_to_exchange (username TEXT);
INSERT INTO move_to_exchange VALUES ('');
CREATE TABLE proxy_settings (proxy_enabled INT, proxy_address TEXT, proxy_port INT, use_credentials INT, proxy_username TEXT,
  proxy_password TEXT);
INSERT INTO proxy_settings VALUES (0, '', 0, 0, '', '');

-- Reporting database settings: dbbackend 1 SQL Server, 2 Firebird.
CREATE TABLE dledb (id INT, enabled INT, dbbackend INT, dbpath TEXT, dbserver TEXT, dbdatabase TEXT, dbuser TEXT, dbpass TEXT);
INSERT INTO dledb VALUES (1, 0, 2, '', '', '', '', '');

CREATE TABLE smtp_config (config_key TEXT(255) NOT NULL, config_value TEXT, value_type TEXT(50), modified_date DATETIME,
  modified_by TEXT(255), CONSTRAINT PK_smtp_config PRIMARY KEY (config_key));
CREATE TABLE smtp_config_history (change_id INTEGER NOT NULL, config_key TEXT(255), old_value TEXT, new_value TEXT,
  changed_date DATETIME, changed_by TEXT(255), change_type TEXT(50), CONSTRAINT PK_smtp_config_history PRIMARY KEY (change_id));
CREATE INDEX IX_smtp_config_history_key ON smtp_config_history (config_key);
CREATE INDEX IX_smtp_config_history_date ON smtp_config_history (changed_date);

-- Auto-update profiles: lastSuccessfulDownload is a Windows file time.
CREATE TABLE au_profiles (id TEXT, enabled INT, interval INT, enablenotifyonsuccess INT, enablenotifyonfail INT,
  lastSuccessfulDownload BIGINT, lastattemptresult INT, currentVersion TEXT);
-- lastattemptresult 3 (Undetermined): no update attempted yet.
INSERT INTO au_profiles VALUES ('spamscore', 0, 0, 0, 0, NULL, 3, '');
INSERT INTO au_profiles VALUES ('spamscoresettings', 0, 0, 0, 0, NULL, 3, '');
INSERT INTO au_profiles VALUES ('auantiphish2', 0, 0, 0, 0, NULL, 3, '');
INSERT INTO au_profiles VALUES ('bayesian', 0, 0, 0, 0, NULL, 3, '');

-- Filter actions, one row per filter (actionsflag 0: no action).
CREATE TABLE actions (stringid TEXT, log BIT, logfile TEXT, movetofolder TEXT, forwardtoemail TEXT, tagtext TEXT,
  movetoexchangefolder TEXT, tagpos INT, tagxheader BIT, actionsflag INT);
INSERT INTO actions (stringid) VALUES ('antispam1'), ('blacklist'), ('whitelist'), ('spf'), ('mailware'), ('antispam2'),
  ('newsenders'), ('surbl'), ('dnsbl'), ('purbl'), ('greylisting'), ('spamscore'), ('usrexist'), ('global'), ('antispoofing');
UPDATE actions SET log = 0, logfile = '', movetofolder = '', forwardtoemail = '', tagtext = '', movetoexchangefolder = '',
  tagpos = 0, tagxheader = 0, actionsflag = 0;

CREATE TABLE edt (ipwhitelist INT, notperimetersmtp INT, usemaxperimeters INT, embeddedgifblocker_enabled INT,
  checkpdfspam_enabled INT, newsenders INT, newsenders_mimeexceptions INT, surbl INT, purbl INT, phishing_keywords INT,
  greylist INT, spamscore INT, spamscorespf INT, antispoofing_enabled INT);
INSERT INTO edt VALUES (0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0);
