/*
 * Backs SMTP configuration backup, rollback and dated snapshot operations, and holds the database
 * plumbing those and other settings pages rely on. Each public SMTP method opens its own OleDb
 * connection from GetMEConfigConnString, runs EnsureSmtpConfigSchema, hands the work to a history,
 * rollback or repository service on that connection, and flattens the result into Hashtables,
 * strings or ints for remoting. The connection-string builders locate Access databases through a
 * registry path or accept a given path or SQL Server details. The private helpers read and write
 * auto-update, action and EDT rows on a connection, and optionally a transaction, that the caller
 * supplies. The action helpers pack message actions into one integer bit field and unpack it
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using ML.Remoting;


namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, MEC.Configuration.Base.IRemotingHelper
    {
        #region SMTP Configuration Rollback/History Methods

        /// <summary>
        /// Rolls the SMTP configuration back to the history entry historyId and reports the outcome
        /// as a Hashtable, because the service's RollbackResult is not passed across remoting. On
        /// success the keys are Success, Message, KeysRestored, KeysUnchanged, Errors, Warnings and
        /// BackupHistoryId. Exceptions are caught, so a caller always gets a table back rather than
        /// an exception.
        /// </summary>
        public Hashtable RollbackSmtpConfig(int historyId, string reason)
        {
            Hashtable result = new Hashtable();
            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    // Every public SMTP method in this file opens its own connection and calls
                    // EnsureSmtpConfigSchema on it before building any service, so each call
                    // stands alone and needs no setup call from the client.
                    EnsureSmtpConfigSchema(connection);
                    MailEssentials.Configuration.Sections.SmtpConfigRollbackService rollbackService = new MailEssentials.Configuration.Sections.SmtpConfigRollbackService(connection);
                    // The audit user is the Windows identity this code runs under or impersonates,
                    // not a name the client supplies. The snapshot methods below take the user as
                    // a parameter instead.
                    string userName = WindowsIdentity.GetCurrent().Name;
                    MailEssentials.Configuration.Sections.RollbackResult rollbackResult = rollbackService.RollbackToHistoryId(historyId, userName, reason);

                    // Convert RollbackResult to Hashtable for remoting
                    result["Success"] = rollbackResult.Success;
                    result["Message"] = rollbackResult.Message;
                    result["KeysRestored"] = rollbackResult.KeysRestored;
                    result["KeysUnchanged"] = rollbackResult.KeysUnchanged;
                    // The Errors and Warnings lists are flattened into newline-separated strings.
                    // An empty list gives an empty string, so callers split on "\n" to recover the
                    // individual entries.
                    result["Errors"] = string.Join("\n", rollbackResult.Errors.ToArray());
                    result["Warnings"] = string.Join("\n", rollbackResult.Warnings.ToArray());
                    result["BackupHistoryId"] = rollbackResult.BackupHistoryId;
                }
                catch (Exception ex)
                {
                    // On failure only Success, Message and Errors are set, and Errors holds the
                    // full exception text. KeysRestored, KeysUnchanged, Warnings and
                    // BackupHistoryId are absent, so callers must check Success before reading
                    // them.
                    result["Success"] = false;
                    result["Message"] = "Rollback failed: " + ex.Message;
                    result["Errors"] = ex.ToString();
                }
                finally
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Asks the rollback service to store a named backup of the current SMTP configuration,
        /// recorded under the current Windows identity. It returns 1 on success and 0 on any
        /// exception, and the exception message goes to the application event log rather than to
        /// the caller.
        /// </summary>
        public int CreateSmtpConfigBackup(string backupName)
        {
            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    EnsureSmtpConfigSchema(connection);
                    MailEssentials.Configuration.Sections.SmtpConfigRollbackService rollbackService = new MailEssentials.Configuration.Sections.SmtpConfigRollbackService(connection);
                    string userName = WindowsIdentity.GetCurrent().Name;
                    rollbackService.CreateBackup(backupName, userName);
                    return 1; // Success
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("LANDETRO MailEssentials", "Failed to create SMTP config backup: " + ex.Message, EventLogEntryType.Error);
                    return 0; // Failure
                }
                finally
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Builds a Hashtable from alternating key and value arguments. For example, ("A", 1, "B",
        /// 2) gives {A=1, B=2}. An odd count throws before anything is added. A repeated key keeps
        /// the later value, and a null key makes the Hashtable indexer throw.
        /// </summary>
        private Hashtable CreateHashtable(params object[] keyValuePairs)
        {
            if (keyValuePairs.Length % 2 != 0)
                throw new ArgumentException("Must provide an even number of arguments (key-value pairs)");

            Hashtable result = new Hashtable();
            for (int i = 0; i < keyValuePairs.Length; i += 2)
            {
                result[keyValuePairs[i]] = keyValuePairs[i + 1];
            }
            return result;
        }

        #endregion

        #region SMTP Configuration Snapshot and Rollback Methods

        /// <summary>
        /// Creates a snapshot of the current SMTP configuration at the present time
        /// </summary>
        /// <param name="user">User creating the snapshot</param>
        /// <returns>Snapshot date as string in yyyy-MM-dd HH:mm:ss format</returns>
        public string CreateSmtpConfigSnapshot(string user)
        {
            // This check sits outside the try block, so a null or empty user reaches the caller as
            // an ArgumentException. Failures after the connection opens are reported through the
            // returned string instead.
            if (string.IsNullOrEmpty(user))
                throw new ArgumentException("User cannot be null or empty", "user");

            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    EnsureSmtpConfigSchema(connection);
                    MailEssentials.Configuration.Sections.SmtpConfigHistoryService historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(connection);
                    DateTime snapshot = historyService.CreateSnapshot(user);
                    // The snapshot's identity is its timestamp, formatted with DateFormat.
                    // RestoreFromSnapshot, PreviewSnapshotRestore and DeleteSmtpConfigSnapshot
                    // take this string back and parse it with DateTime.Parse.
                    return snapshot.ToString(DateFormat);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("LANDETRO MailEssentials", "Failed to create SMTP config snapshot: " + ex.Message, EventLogEntryType.Error);
                    // Failure returns "ERROR: " followed by the message instead of a date. Callers
                    // must test for that prefix before treating the value as a snapshot date.
                    return "ERROR: " + ex.Message;
                }
                finally
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
        }

        /// <summary>
        /// Gets list of saved SMTP configuration snapshots (returns hashtables for remoting)
        /// </summary>
        public List<Hashtable> GetSmtpConfigSnapshots(int limit)
        {
            // Lists stored snapshots as Hashtables for remoting. Unlike the neighbouring methods
            // there is no catch block, so open, schema or query failures reach the caller as
            // exceptions; the finally block only closes the connection.
            List<Hashtable> result = new List<Hashtable>();
            string connString = GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    EnsureSmtpConfigSchema(connection);
                    MailEssentials.Configuration.Sections.SmtpConfigHistoryService historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(connection);
                    // limit is passed to the history service unchanged. How zero or negative
                    // values are treated depends on GetAllSnapshots.
                    List<MailEssentials.Configuration.Sections.SnapshotInfo> snapshots = historyService.GetAllSnapshots(limit);

                    foreach (var snapshot in snapshots)
                    {
                        // Each snapshot becomes one table. SnapshotDate uses DateFormat, which is
                        // the form the restore, preview and delete methods accept. DisplayName is
                        // built with a fixed pattern, for example "Snapshot - 2020-01-31
                        // 14:05:00". A null CreatedBy is shown as "System".
                        result.Add(CreateHashtable(
                            "SnapshotDate", snapshot.SnapshotDate.ToString(DateFormat),
                            "DisplayName", string.Format("Snapshot - {0:yyyy-MM-dd HH:mm:ss}", snapshot.SnapshotDate),
                            "CreatedBy", snapshot.CreatedBy ?? "System",
                            "EntryCount", snapshot.EntryCount
                        ));
                    }
                }
                finally
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Restores SMTP configuration from a snapshot
        /// </summary>
        /// <param name="snapshotDateStr">Snapshot date as string (yyyy-MM-dd HH:mm:ss format)</param>
        /// <param name="user">User performing the restore</param>
        /// <returns>Hashtable with success, message</returns>
        public Hashtable RestoreFromSnapshot(string snapshotDateStr, string user)
        {
            // As in CreateSmtpConfigSnapshot, a missing user throws to the caller before any
            // database work. Every later failure, including an unparseable date string, is
            // returned in the table with Success false.
            if (string.IsNullOrEmpty(user))
                throw new ArgumentException("User cannot be null or empty", "user");

            Hashtable result = new Hashtable();
            string connString = GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    EnsureSmtpConfigSchema(connection);

                    // DateTime.Parse follows the server's current culture. An unreadable string
                    // throws FormatException, which the catch block turns into a failed result
                    // before any snapshot or config write happens.
                    DateTime snapshotDate = DateTime.Parse(snapshotDateStr);
                    MailEssentials.Configuration.Sections.SmtpConfigHistoryService historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(connection);
                    MailEssentials.Configuration.Sections.SmtpConfigRepository repository = new MailEssentials.Configuration.Sections.SmtpConfigRepository(connection);

                    // Create backup before restore
                    DateTime backupDate = historyService.CreateSnapshot(user);

                    // Get the snapshot
                    Dictionary<string, string> snapshotConfig = historyService.GetSnapshot(snapshotDate);

                    // Apply snapshot to current config
                    int restoredCount = 0;
                    // The current configuration is snapshotted first, then every key in the chosen
                    // snapshot is written back as type "string" under the given user. Keys that
                    // exist now but are absent from the snapshot are left untouched. Keys written
                    // before a mid-loop exception are not undone by this method, although the
                    // pre-restore snapshot has already been stored.
                    foreach (KeyValuePair<string, string> kvp in snapshotConfig)
                    {
                        // Get current value
                        Dictionary<string, string> currentConfig = repository.GetAllConfig();
                        string oldValue = currentConfig.ContainsKey(kvp.Key) ? currentConfig[kvp.Key] : null;

                        // Apply snapshot value
                        repository.SetConfig(kvp.Key, kvp.Value, "string", user);
                        // The count includes every snapshot key, even those whose value already
                        // matched. A snapshot with 12 keys reports 12 restored even if only 3
                        // actually differed.
                        restoredCount++;
                    }

                    // BackupDate is the timestamp of the snapshot taken just before the restore,
                    // formatted with DateFormat like the other snapshot dates.
                    result["Success"] = true;
                    result["Message"] = string.Format("Restored {0} settings from snapshot", restoredCount);
                    result["KeysRestored"] = restoredCount;
                    result["BackupDate"] = backupDate.ToString(DateFormat);
                }
                catch (Exception ex)
                {
                    // The failure table uses the key "Error", whereas RollbackSmtpConfig uses
                    // "Errors". Callers reading both results must use the matching key.
                    result["Success"] = false;
                    result["Message"] = "Snapshot restore failed: " + ex.Message;
                    result["Error"] = ex.ToString();
                }
                finally
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Previews what would change if restoring from a snapshot (dry-run)
        /// </summary>
        /// <param name="snapshotDateStr">Snapshot date as string (yyyy-MM-dd HH:mm:ss format)</param>
        /// <returns>List of hashtables showing key, currentValue, snapshotValue, action for each change</returns>
        public List<Hashtable> PreviewSnapshotRestore(string snapshotDateStr)
        {
            // Dry run of RestoreFromSnapshot. It reads both the snapshot and the live
            // configuration, writes nothing, and returns one table per key whose value would
            // change. As in GetSmtpConfigSnapshots, exceptions such as a bad date string propagate
            // to the caller.
            List<Hashtable> result = new List<Hashtable>();
            string connString = GetMEConfigConnString();

            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    EnsureSmtpConfigSchema(connection);

                    DateTime snapshotDate = DateTime.Parse(snapshotDateStr);
                    MailEssentials.Configuration.Sections.SmtpConfigHistoryService historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(connection);
                    MailEssentials.Configuration.Sections.SmtpConfigRepository repository = new MailEssentials.Configuration.Sections.SmtpConfigRepository(connection);

                    // Get the snapshot
                    Dictionary<string, string> snapshotConfig = historyService.GetSnapshot(snapshotDate);

                    // Get current config
                    Dictionary<string, string> currentConfig = repository.GetAllConfig();

                    // Find all keys that would change
                    HashSet<string> allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // The union of live and snapshot keys is collected in a case-insensitive set,
                    // so keys differing only in letter case appear once. Lookups below still go
                    // through each dictionary's own ContainsKey.
                    foreach (string key in currentConfig.Keys)
                    {
                        allKeys.Add(key);
                    }
                    foreach (string key in snapshotConfig.Keys)
                    {
                        allKeys.Add(key);
                    }

                    // Each key is looked up in both configurations, with null standing for "not
                    // present".
                    foreach (string key in allKeys)
                    {
                        string currentValue = currentConfig.ContainsKey(key) ? currentConfig[key] : null;
                        string snapshotValue = snapshotConfig.ContainsKey(key) ? snapshotConfig[key] : null;

                        // Check if it would be a change
                        bool wouldChange = snapshotConfig.ContainsKey(key) && currentValue != snapshotValue;
                        // Only snapshot keys count, matching RestoreFromSnapshot, which never
                        // removes live keys. Values are compared as exact strings. Example: live
                        // "25" and snapshot "587" gives "Will Change". A key only in the live
                        // config gives nothing. A key only in the snapshot shows CurrentValue
                        // "(none)".
                        if (wouldChange)
                        {
                            // Nulls are shown as "(none)" for display, and Action is always "Will
                            // Change" because unchanged keys never reach this point.
                            Hashtable item = CreateHashtable(
                                "Key", key,
                                "CurrentValue", currentValue ?? "(none)",
                                "SnapshotValue", snapshotValue ?? "(none)",
                                "Action", "Will Change"
                            );
                            result.Add(item);
                        }
                    }
                }
                finally
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes an SMTP configuration snapshot
        /// </summary>
        /// <param name="snapshotDateStr">Snapshot date as string (yyyy-MM-dd HH:mm:ss format)</param>
        /// <returns>true if deleted, false if not found</returns>
        public bool DeleteSmtpConfigSnapshot(string snapshotDateStr)
        {
            // Deletes the snapshot identified by its DateFormat timestamp string. A parse error, a
            // database error or a missing snapshot all end in false; only the first two are
            // written to the event log.
            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    EnsureSmtpConfigSchema(connection);
                    DateTime snapshotDate = DateTime.Parse(snapshotDateStr);
                    MailEssentials.Configuration.Sections.SmtpConfigHistoryService historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(connection);
                    // The result comes straight from the history service, which reports whether a
                    // snapshot with that exact timestamp was removed.
                    return historyService.DeleteSnapshot(snapshotDate);
                }
                catch (Exception ex)
                {
                    // This is logged under the same event source as the backup and snapshot
                    // failures above, and the method then returns false.
                    EventLog.WriteEntry("LANDETRO MailEssentials", "Failed to delete SMTP config snapshot: " + ex.Message, EventLogEntryType.Error);
                    return false;
                }
                finally
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                        connection.Close();
                }
            }
        }

        #endregion

        /// <summary>
        /// Builds a Jet 4.0 OLE DB connection string for autowhitelist.mdb. The file is placed
        /// directly in the folder read from the "Path" value under the antispam key of
        /// SuiteRegistryPath in HKLM.
        /// </summary>
        public string GetMEAutoWhitelistConfigConnString()
        {
            // to get ME folder we get the location
            // of the anti-spam installer configuration

            string path = _registryServices.GetValue<string>(
                RegistryHive.LocalMachine,
                $@"{SuiteRegistryPath}\antispam",
                "Path",
                RegistryView.Default);

            // we can now build the full path to the database (autowhitelist.mdb)
            path = string.Format(@"{0}\autowhitelist.mdb", path);

            // Open the database which is an MS Access DB
            string connString = "Provider=Microsoft.Jet.OLEDB.4.0;" +
              "Data Source=" + path + ";" +
              "User Id=admin;Password=;";

            return connString;
        }


        /// <summary>
        /// Same lookup as GetMEAutoWhitelistConfigConnString, except the database is mestrx.mdb in
        /// the Data subfolder of that install path.
        /// </summary>
        public string GetMETRXConfigConnString()
        {
            // to get ME folder we get the location
            // of the anti-spam installer configuration

            string path = _registryServices.GetValue<string>(
                RegistryHive.LocalMachine,
                $@"{SuiteRegistryPath}\antispam",
                "Path",
                RegistryView.Default);

            // we can now build the full path to the database (mestrx.mdb)
            path = string.Format(@"{0}\Data\mestrx.mdb", path);

            // Open the database which is an MS Access DB
            string connString = "Provider=Microsoft.Jet.OLEDB.4.0;" +
              "Data Source=" + path + ";" +
              "User Id=admin;Password=;";

            return connString;
        }

        /// <summary>
        /// Wraps a caller-supplied Access file path in the same Jet 4.0 connection string, without
        /// checking that the file exists.
        /// </summary>
        public string GetCustomConfigConnString(string databasePath)
        {
            // Open the config file which is an MS Access DB
            string connString = "Provider=Microsoft.Jet.OLEDB.4.0;" +
              "Data Source=" + databasePath + ";" +
              "User Id=admin;Password=;";

            return connString;
        }

        /// <summary>
        /// Builds a SQL Server connection string from the four values exactly as given. Only the
        /// database name is wrapped in double quotes.
        /// </summary>
        public string GetCustomSQLServerConnString(string server, string database, string username, string password)
        {
            string connString = string.Format("Server={0};Database=\"{1}\";User Id={2};Password={3};",
                                              server, database, username, password);
            return connString;
        }

        /// <summary>
        /// Passes the key and ciphertext straight to the crypto wrapper's SimpleDecrypt. It is the
        /// counterpart of EncryptMEPassword, which must use the same key.
        /// </summary>
        public string DecryptMEPassword(string key, string password)
        {
            return _cryptoWrapper.SimpleDecrypt(key, password);
        }

        /// <summary>
        /// Passes the key and plain text to SimpleEncrypt, and its output is meant for
        /// DecryptMEPassword with the same key.
        /// </summary>
        public string EncryptMEPassword(string key, string password)
        {
            return _cryptoWrapper.SimpleEncrypt(key, password);
        }

        /// <summary>
        /// Writes the auto-update settings for profile stringId into au_profiles. A null connection
        /// makes it a silent no-op. A given transaction must belong to the same connection so the
        /// update joins the caller's unit of work.
        /// </summary>
        private void SaveUpdates(MEC.Configuration.Base.GenericUpdatesObj updates, string stringId,
            System.Data.OleDb.OleDbConnection connection, System.Data.OleDb.OleDbTransaction transaction = null)
        {
            if (connection != null)
            {
                using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                {

                    // Booleans are stored as 1 or 0 through GetIntDBValue, and the interval is
                    // stored as the raw integer.
                    System.Data.OleDb.OleDbParameter parameterIsEnabled = command.CreateParameter();
                    parameterIsEnabled.DbType = System.Data.DbType.Int32;
                    parameterIsEnabled.ParameterName = "@enabled";
                    parameterIsEnabled.Value = GetIntDBValue(updates.IsAutoUpdateCheck);

                    System.Data.OleDb.OleDbParameter parameterInterval = command.CreateParameter();
                    parameterInterval.DbType = System.Data.DbType.Int32;
                    parameterInterval.ParameterName = "@interval";
                    parameterInterval.Value = updates.Interval;

                    System.Data.OleDb.OleDbParameter parameterIsonSucc = command.CreateParameter();
                    parameterIsonSucc.DbType = System.Data.DbType.Int32;
                    parameterIsonSucc.ParameterName = "@enablenotifyonsuccess";
                    parameterIsonSucc.Value = GetIntDBValue(updates.IsNotifyOnSuccess);

                    System.Data.OleDb.OleDbParameter parameterIsonFail = command.CreateParameter();
                    parameterIsonFail.DbType = System.Data.DbType.Int32;
                    parameterIsonFail.ParameterName = "@enablenotifyonfail";
                    parameterIsonFail.Value = GetIntDBValue(updates.IsNotifyOnFail);

                    System.Data.OleDb.OleDbParameter parameterStringId = command.CreateParameter();
                    parameterStringId.DbType = System.Data.DbType.String;
                    parameterStringId.ParameterName = "@stringId";
                    parameterStringId.Value = stringId;

                    // OLE DB ignores parameter names and binds "?" markers by position. The Add
                    // calls below must therefore stay in the order enabled, interval, success,
                    // fail, id.
                    command.CommandText = @"UPDATE [au_profiles] SET [enabled] = ?, [interval] = ?, [enablenotifyonsuccess] = ?, [enablenotifyonfail] = ? WHERE [id]=?;";
                    if (transaction != null)
                    {
                        command.Transaction = transaction;
                    }

                    command.Parameters.Add(parameterIsEnabled);
                    command.Parameters.Add(parameterInterval);
                    command.Parameters.Add(parameterIsonSucc);
                    command.Parameters.Add(parameterIsonFail);
                    command.Parameters.Add(parameterStringId);
                    // If no row has this id, nothing is updated and no error is raised.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads auto-update settings for profile stringId from au_profiles. A null connection or a
        /// missing row returns a freshly constructed object with its defaults. No transaction is
        /// assigned, so it should be called while no local transaction is pending on the
        /// connection, which OleDb would otherwise reject.
        /// </summary>
        private MEC.Configuration.Base.GenericUpdatesObj GetUpdates(string stringId,
            System.Data.OleDb.OleDbConnection connection)
        {
            WriteToLogFile("GetUpdates:" + stringId);
            MEC.Configuration.Base.GenericUpdatesObj updatesObj = new MEC.Configuration.Base.GenericUpdatesObj();
            if (connection != null)
            {
                string query = "SELECT [enabled], [interval], [enablenotifyonsuccess], [enablenotifyonfail], [lastSuccessfulDownload], [lastattemptresult], [currentVersion] FROM [au_profiles] WHERE [id]=?";
                using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;

                    System.Data.OleDb.OleDbParameter parameterStringId = command.CreateParameter();
                    parameterStringId.DbType = System.Data.DbType.String;
                    parameterStringId.ParameterName = "@stringId";
                    // A null id is sent as an empty string, so it matches no ordinary row instead
                    // of binding a null parameter.
                    parameterStringId.Value = stringId ?? string.Empty;
                    command.Parameters.Add(parameterStringId);

                    using (System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            updatesObj.IsAutoUpdateCheck = GetBooleanDBValue(Convert.ToInt32(reader["enabled"]));
                            updatesObj.IsNotifyOnSuccess = GetBooleanDBValue(Convert.ToInt32(reader["enablenotifyonsuccess"]));
                            updatesObj.IsNotifyOnFail = GetBooleanDBValue(Convert.ToInt32(reader["enablenotifyonfail"]));
                            updatesObj.Interval = Convert.ToInt32(reader["interval"]);

                            // lastSuccessfulDownload holds a Windows FILETIME tick count, which is
                            // converted to local time. A database null, zero or a negative value
                            // all leave LastAttempt null, meaning no recorded download.
                            if (reader["lastSuccessfulDownload"] == DBNull.Value)
                            {
                                updatesObj.LastAttempt = null;
                            }
                            else
                            {
                                Int64 tickCount = Convert.ToInt64(reader["lastSuccessfulDownload"]);
                                if (tickCount > 0)
                                {
                                    updatesObj.LastAttempt = DateTime.FromFileTime(tickCount);
                                }
                                else
                                {
                                    updatesObj.LastAttempt = null;
                                }
                            }

                            // A missing version is shown as "n/a" rather than null.
                            if (reader["currentVersion"] == DBNull.Value)
                            {
                                updatesObj.CurrentVersion = "n/a";
                            }
                            else
                            {
                                updatesObj.CurrentVersion = Convert.ToString(reader["currentVersion"]);
                            }


                            // A null lastattemptresult becomes -1, which falls to Undetermined.
                            // For example 0 maps to Success, 1 to Warnings, 2 to Failed, and 7 or
                            // null to Undetermined.
                            int lastattemptresult = -1;
                            if ((reader["lastattemptresult"] != DBNull.Value))
                            {
                                lastattemptresult = Convert.ToInt32(reader["lastattemptresult"]);
                            }

                            switch (lastattemptresult)
                            {
                                case 0:
                                    updatesObj.LastAttemptResult = MEC.Configuration.Base.AttempResult.Success;
                                    break;
                                case 1:
                                    updatesObj.LastAttemptResult = MEC.Configuration.Base.AttempResult.Warnings;
                                    break;
                                case 2:
                                    updatesObj.LastAttemptResult = MEC.Configuration.Base.AttempResult.Failed;
                                    break;
                                default:
                                    updatesObj.LastAttemptResult = MEC.Configuration.Base.AttempResult.Undetermined;
                                    break;
                            }

                        }
                    }
                }
            }
            return updatesObj;
        }

        /// <summary>
        /// Stores the action settings for rule stringId in the actions table and packs the chosen
        /// actions into the integer actionsflag. When isLogOnly is set, only the log bit is
        /// recomputed and the other stored bits are kept. String fields of the passed object are
        /// normalised in place.
        /// </summary>
        private void SaveActions(MEC.Configuration.Base.GenericActionsObj actions, string stringId,
            System.Data.OleDb.OleDbConnection connection, bool isLogOnly = false, System.Data.OleDb.OleDbTransaction transaction = null)
        {
            if (connection != null)
            {
                bool bTagXHeader = false;
                int nTagPos = 1;

                // The tag placement is stored in two columns. AddXHeader gives tagxheader true and
                // tagpos 1, BeginningOfSubject gives false and 0, and any other type, including
                // EndOfSubject, gives false and 1. GetActions reverses this mapping.
                if (actions.ActionTagType == MEC.Configuration.Base.ActionTagType.AddXHeader)
                {
                    bTagXHeader = true;
                }
                else if (actions.ActionTagType == MEC.Configuration.Base.ActionTagType.BeginningOfSubject)
                {
                    bTagXHeader = false;
                    nTagPos = 0;
                }
                else
                {
                    bTagXHeader = false;
                    nTagPos = 1;
                }

                // Bit values are Delete 2048, quarantine-and-notify 1, save to folder 2, public
                // folder 4, send to email 8, IMAP folder 16, tag text 32, log 64, Exchange mailbox
                // 512 and append reason 1024. Example: Delete plus send to email plus log gives
                // 2048 + 8 + 64 = 2120.
                int nActionFlag = 0;
                if (!isLogOnly)
                {
                    if (actions.ActionType == MEC.Configuration.Base.ActionType.Delete)
                    {
                        nActionFlag = nActionFlag + 2048;
                    }

                    if (actions.ActionType == MEC.Configuration.Base.ActionType.SendToQuarantineNotifyRecipient)
                    {
                        nActionFlag = nActionFlag + 1;
                    }

                    // A delivery bit is added only when IsDeliverEmailToMailbox is set.
                    // ActionDeliveryType then selects exactly one of 512, 16 or 4.
                    if (actions.IsDeliverEmailToMailbox)
                    {
                        if (actions.ActionDeliveryType == MEC.Configuration.Base.ActionDeliveryType.ExchangeMailbox)
                        {
                            nActionFlag = nActionFlag + 512;
                        }

                        if (actions.ActionDeliveryType == MEC.Configuration.Base.ActionDeliveryType.IMAPv4Folder)
                        {
                            nActionFlag = nActionFlag + 16;
                        }

                        if (actions.ActionDeliveryType == MEC.Configuration.Base.ActionDeliveryType.MSPublicFolder)
                        {
                            nActionFlag = nActionFlag + 4;
                        }
                    }

                    if (actions.IsSendToEmail)
                    {
                        nActionFlag = nActionFlag + 8;
                    }

                    if (actions.IsSaveToSpecifiedFolder)
                    {
                        nActionFlag = nActionFlag + 2;
                    }

                    if (actions.IsTagEmailWithText)
                    {
                        nActionFlag = nActionFlag + 32;
                    }

                    if (actions.IsAppendBlockReasonToSubject)
                    {
                        nActionFlag = nActionFlag + 1024;
                    }
                }
                else
                {
                    //logging only, retain the previous actions except for 'log'
                    using (System.Data.OleDb.OleDbCommand fetchOleDbCommand = connection.CreateCommand())
                    {
                        // In log-only mode the current flag is read back so every non-log action
                        // survives. If no row matches, the flag starts at 0.
                        fetchOleDbCommand.CommandText = "SELECT [actionsflag] FROM [actions] WHERE [stringid]=?";

                        System.Data.OleDb.OleDbParameter parameterFetchStringId = fetchOleDbCommand.CreateParameter();
                        parameterFetchStringId.DbType = System.Data.DbType.String;
                        parameterFetchStringId.ParameterName = "@stringid";
                        parameterFetchStringId.Value = stringId ?? string.Empty;
                        fetchOleDbCommand.Parameters.Add(parameterFetchStringId);

                        // The read must run in the caller's transaction if one is given, because
                        // OleDb refuses commands without it while a local transaction is pending
                        // on the connection.
                        if (transaction != null)
                        {
                            fetchOleDbCommand.Transaction = transaction;
                        }
                        using (System.Data.OleDb.OleDbDataReader reader = fetchOleDbCommand.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                nActionFlag = Convert.ToInt32(reader["actionsflag"]);
                                // The log bit is cleared so the IsLog check below decides it
                                // alone. Example: stored 2120 becomes 2056, and with IsLog true it
                                // returns to 2120.
                                if ((nActionFlag & 64) != 0)
                                {
                                    nActionFlag = nActionFlag - 64;
                                }
                            }
                        }
                    }
                }

                // Plain addition is used here because bit 64 is guaranteed clear at this point in
                // both branches.
                if (actions.IsLog)
                {
                    nActionFlag = nActionFlag + 64;
                }

                using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                {
                    // The update takes the same optional transaction as the log-only read above.
                    if (transaction != null)
                    {
                        command.Transaction = transaction;
                    }

                    System.Data.OleDb.OleDbParameter parameterIsLog = command.CreateParameter();
                    parameterIsLog.DbType = System.Data.DbType.Boolean;
                    parameterIsLog.ParameterName = "@log";
                    parameterIsLog.Value = actions.IsLog;

                    // Empty or null strings are replaced by "" on the caller's object itself, so
                    // the database gets empty text rather than null and the caller sees the same
                    // normalised values.
                    if (String.IsNullOrEmpty(actions.LogPath))
                    {
                        actions.LogPath = "";
                    }

                    System.Data.OleDb.OleDbParameter parameterLogPath = command.CreateParameter();
                    parameterLogPath.DbType = System.Data.DbType.String;
                    parameterLogPath.ParameterName = "@logfile";
                    parameterLogPath.Value = actions.LogPath;

                    if (String.IsNullOrEmpty(actions.SaveToSpecifiedFolder))
                    {
                        actions.SaveToSpecifiedFolder = "";
                    }

                    System.Data.OleDb.OleDbParameter parameterFolder = command.CreateParameter();
                    parameterFolder.DbType = System.Data.DbType.String;
                    parameterFolder.ParameterName = "@movetofolder";
                    parameterFolder.Value = actions.SaveToSpecifiedFolder;

                    if (String.IsNullOrEmpty(actions.SendToEmail))
                    {
                        actions.SendToEmail = "";
                    }

                    System.Data.OleDb.OleDbParameter parameterEmail = command.CreateParameter();
                    parameterEmail.DbType = System.Data.DbType.String;
                    parameterEmail.ParameterName = "@forwardtoemail";
                    parameterEmail.Value = actions.SendToEmail;

                    if (String.IsNullOrEmpty(actions.TagEmailWithText))
                    {
                        actions.TagEmailWithText = "";
                    }

                    System.Data.OleDb.OleDbParameter parameterTag = command.CreateParameter();
                    parameterTag.DbType = System.Data.DbType.String;
                    parameterTag.ParameterName = "@tagtext";
                    parameterTag.Value = actions.TagEmailWithText;

                    if (String.IsNullOrEmpty(actions.ExchangeMailboxSubfolder))
                    {
                        actions.ExchangeMailboxSubfolder = "";
                    }

                    System.Data.OleDb.OleDbParameter parameterExchFolder = command.CreateParameter();
                    parameterExchFolder.DbType = System.Data.DbType.String;
                    parameterExchFolder.ParameterName = "@movetoexchangefolder";
                    parameterExchFolder.Value = actions.ExchangeMailboxSubfolder;

                    // nTagPos and bTagXHeader come from the tag-type mapping at the start of the
                    // method.
                    System.Data.OleDb.OleDbParameter parameterTagPos = command.CreateParameter();
                    parameterTagPos.DbType = System.Data.DbType.Int32;
                    parameterTagPos.ParameterName = "@tagpos";
                    parameterTagPos.Value = nTagPos;

                    System.Data.OleDb.OleDbParameter parameterTagHdr = command.CreateParameter();
                    parameterTagHdr.DbType = System.Data.DbType.Boolean;
                    parameterTagHdr.ParameterName = "@tagxheader";
                    parameterTagHdr.Value = bTagXHeader;

                    System.Data.OleDb.OleDbParameter parameterActionFlag = command.CreateParameter();
                    parameterActionFlag.DbType = System.Data.DbType.Int32;
                    parameterActionFlag.ParameterName = "@actionsflag";
                    parameterActionFlag.Value = nActionFlag;

                    System.Data.OleDb.OleDbParameter parameterStringId = command.CreateParameter();
                    parameterStringId.DbType = System.Data.DbType.String;
                    parameterStringId.ParameterName = "@table";
                    parameterStringId.Value = stringId;

                    // Parameters bind by position, so the ten Add calls below must follow the
                    // column order of this SET list, with the rule id last.
                    command.CommandText = @"UPDATE [actions] SET [log] = ?, [logfile] = ?, [movetofolder] = ?, [forwardtoemail] = ?, [tagtext] = ?, [movetoexchangefolder] = ?, [tagpos] = ?, [tagxheader] = ?, [actionsflag] = ? WHERE [stringid]= ?;";

                    command.Parameters.Add(parameterIsLog);
                    command.Parameters.Add(parameterLogPath);
                    command.Parameters.Add(parameterFolder);
                    command.Parameters.Add(parameterEmail);
                    command.Parameters.Add(parameterTag);
                    command.Parameters.Add(parameterExchFolder);
                    command.Parameters.Add(parameterTagPos);
                    command.Parameters.Add(parameterTagHdr);
                    command.Parameters.Add(parameterActionFlag);
                    command.Parameters.Add(parameterStringId);

                    command.ExecuteNonQuery();

                }
            }
        }

        /// <summary>
        /// Reads rule stringId from the actions table and unpacks actionsflag into a new actions
        /// object. A missing row returns the object as constructed. Unlike the other readers it
        /// does not check connection for null, and it assigns no transaction.
        /// </summary>
        private MEC.Configuration.Base.GenericActionsObj GetActions(string stringId, System.Data.OleDb.OleDbConnection connection)
        {
            MEC.Configuration.Base.GenericActionsObj actions = new MEC.Configuration.Base.GenericActionsObj();
            string query = "SELECT [log], [logfile], [movetofolder], [forwardtoemail], [tagtext], [movetoexchangefolder], [tagpos], [tagxheader], [actionsflag] FROM [actions] WHERE [stringid]=?";
            using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
            {
                command.CommandText = query;

                System.Data.OleDb.OleDbParameter parameterStringId = command.CreateParameter();
                parameterStringId.DbType = System.Data.DbType.String;
                parameterStringId.ParameterName = "@stringid";
                parameterStringId.Value = stringId ?? string.Empty;
                command.Parameters.Add(parameterStringId);

                using (System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The packed action bits use the values described in SaveActions.
                        int nActionFlag = Convert.ToInt32(reader["actionsflag"]);

                        actions.SendToEmail = "";
                        actions.ExchangeMailboxSubfolder = "";
                        actions.IsAppendBlockReasonToSubject = false;
                        actions.IsDeliverEmailToMailbox = false;
                        actions.IsLog = false;
                        actions.IsSaveToSpecifiedFolder = false;
                        actions.IsSendToEmail = false;
                        actions.IsTagEmailWithText = false;
                        actions.LogPath = "";
                        actions.TagEmailWithText = "";
                        // All fields are reset first, so a flag value of 0 yields Ignore with
                        // every option off.
                        actions.ActionType = MEC.Configuration.Base.ActionType.Ignore;

                        if ((nActionFlag & 2048) != 0)
                        {
                            actions.ActionType = MEC.Configuration.Base.ActionType.Delete;
                        }

                        // When several exclusive bits are set, the later check wins. Flag 2049
                        // contains both 2048 and 1 and reads as SendToQuarantineNotifyRecipient.
                        if ((nActionFlag & 0x1) != 0)
                        {
                            actions.ActionType = MEC.Configuration.Base.ActionType.SendToQuarantineNotifyRecipient;
                        }

                        // Delivery bits are checked in the order 512, 16, 4, so if more than one
                        // is set the last one matched decides ActionDeliveryType. For example 512
                        // + 4 reads as MSPublicFolder.
                        if ((nActionFlag & 512) != 0)
                        {
                            actions.IsDeliverEmailToMailbox = true;
                            actions.ActionDeliveryType = MEC.Configuration.Base.ActionDeliveryType.ExchangeMailbox;
                        }

                        if ((nActionFlag & 16) != 0)
                        {
                            actions.IsDeliverEmailToMailbox = true;
                            actions.ActionDeliveryType = MEC.Configuration.Base.ActionDeliveryType.IMAPv4Folder;
                        }

                        if ((nActionFlag & 4) != 0)
                        {
                            actions.IsDeliverEmailToMailbox = true;
                            actions.ActionDeliveryType = MEC.Configuration.Base.ActionDeliveryType.MSPublicFolder;
                        }

                        if ((nActionFlag & 8) != 0)
                        {
                            actions.IsSendToEmail = true;
                        }

                        if ((nActionFlag & 2) != 0)
                        {
                            actions.IsSaveToSpecifiedFolder = true;
                        }

                        if ((nActionFlag & 32) != 0)
                        {
                            actions.IsTagEmailWithText = true;
                        }

                        if ((nActionFlag & 1024) != 0)
                        {
                            actions.IsAppendBlockReasonToSubject = true;
                        }

                        if ((nActionFlag & 64) != 0)
                        {
                            actions.IsLog = true;
                        }

                        // The stored strings overwrite the defaults above. Convert.ToString turns
                        // a database null into an empty string.
                        actions.LogPath = Convert.ToString(reader["logfile"]);
                        actions.SaveToSpecifiedFolder = Convert.ToString(reader["movetofolder"]);
                        actions.SendToEmail = Convert.ToString(reader["forwardtoemail"]);
                        actions.TagEmailWithText = Convert.ToString(reader["tagtext"]);
                        actions.ExchangeMailboxSubfolder = Convert.ToString(reader["movetoexchangefolder"]);
                        // The x-header flag takes precedence over tagpos, mirroring SaveActions,
                        // where tagpos is written as 1 alongside it.
                        bool bTagXHeader = Convert.ToBoolean(reader["tagxheader"]);
                        int nBodyOrSubject = 0;
                        if (bTagXHeader)
                        {
                            actions.ActionTagType = MEC.Configuration.Base.ActionTagType.AddXHeader;
                        }
                        else
                        {
                            nBodyOrSubject = Convert.ToInt32(reader["tagpos"]);
                            // Only 0 and 1 are recognised. Any other tagpos leaves ActionTagType
                            // at the value it had when the object was constructed.
                            switch (nBodyOrSubject)
                            {
                                case 0:
                                    actions.ActionTagType = MEC.Configuration.Base.ActionTagType.BeginningOfSubject;
                                    break;
                                case 1:
                                    actions.ActionTagType = MEC.Configuration.Base.ActionTagType.EndOfSubject;
                                    break;
                            }
                        }
                    }
                }
            }
            return actions;
        }

        /// <summary>
        /// Reads the EDT column named stringId from the first row of the edt table. It returns
        /// false for a null connection, an empty table, or any stored value other than 1.
        /// </summary>
        private bool GetEDTSetting(string stringId, System.Data.OleDb.OleDbConnection connection)
        {
            bool enabled = false;
            if (connection != null)
            {
                using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                {
                    // A column name cannot be bound as a parameter, so it is placed inside
                    // brackets, with any "]" doubled so it stays part of the name.
                    command.CommandText = string.Format("SELECT [{0}] FROM [edt]", (stringId ?? string.Empty).Replace("]", "]]"));
                    using (System.Data.OleDb.OleDbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // The value is read back by the unescaped name, since the reader
                            // returns column names without the added escaping.
                            enabled = GetBooleanDBValue(Convert.ToInt32(reader[stringId]));
                        }
                    }
                }
            }
            return enabled;
        }

        /// <summary>
        /// Writes the EDT flag as 1 or 0 into the column named stringId, optionally inside the
        /// caller's transaction.
        /// </summary>
        private void SetEDTSetting(bool isEnabled, string stringId, System.Data.OleDb.OleDbConnection connection,
            System.Data.OleDb.OleDbTransaction transaction = null)
        {
            if (connection != null)
            {
                using (System.Data.OleDb.OleDbCommand command = connection.CreateCommand())
                {
                    System.Data.OleDb.OleDbParameter parameterIsEnabled = command.CreateParameter();
                    parameterIsEnabled.DbType = System.Data.DbType.Int32;
                    parameterIsEnabled.ParameterName = "@enabled";
                    parameterIsEnabled.Value = GetIntDBValue(isEnabled);

                    // There is no WHERE clause, so every row of edt receives the value, which
                    // GetEDTSetting then reads back from the first row.
                    command.CommandText = string.Format("UPDATE [edt] SET [{0}] = ?;", (stringId ?? string.Empty).Replace("]", "]]"));
                    command.Parameters.Add(parameterIsEnabled);
                    if (transaction != null)
                    {
                        command.Transaction = transaction;
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        #region Public Methods

        /// <summary>
        /// Maps stored integers to booleans. Only 1 is true; 0, -1 and every other value give
        /// false.
        /// </summary>
        public bool GetBooleanDBValue(int value)
        {
            switch (value)
            {
                case -1:
                case 0:
                    return false;
                case 1:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Converts a boolean to the 1/0 form that GetBooleanDBValue reads back. true gives 1 and
        /// false gives 0.
        /// </summary>
        public int GetIntDBValue(bool value)
        {
            bool test = true;

            if (value == true)
            {
                if (value == test)
                {
                    return 1;
                }
            }
            else
            {
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Counts all rows in ls_settings. Any error is traced under logCategory and leaves the
        /// result at 0, so callers cannot tell an error from an empty table.
        /// </summary>
        public int GetListServerCount()
        {
            int nCount = 0;
            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        // COUNT(*) counts every list server row, enabled or not.
                        command.CommandText = "SELECT COUNT(*) FROM [ls_settings]";
                        nCount = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
                catch (Exception ex)
                {
                    // Failures are traced rather than thrown, so the count methods never raise
                    // exceptions to remoting clients.
                    Trace.WriteLine("Error: GetListServerCount() - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
            return nCount;
        }

        /// <summary>
        /// Counts disclaimers whose enabled column is 1. As with the other counts, any failure is
        /// traced and reported as 0.
        /// </summary>
        public int GetDisclaimersCount()
        {
            int nCount = 0;
            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        // Only rows with enabled equal to 1 are counted, which matches the 1/0
                        // encoding produced by GetIntDBValue.
                        command.CommandText = "SELECT COUNT(*) FROM [disclaimers] WHERE [enabled] = 1";
                        nCount = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: GetDisclaimersCount() - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
            return nCount;
        }

        /// <summary>
        /// Counts mail monitoring profiles with enabled equal to 1, returning 0 after a traced
        /// failure.
        /// </summary>
        public int GetMailMonitoringCount()
        {
            int nCount = 0;
            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM [mm_profiles] WHERE [enabled] = 1";
                        nCount = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: GetMailMonitoringCount() - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
            return nCount;
        }

        /// <summary>
        /// Counts every auto-reply row regardless of state, returning 0 after a traced failure.
        /// </summary>
        public int GetAutoRepliesCount()
        {
            int nCount = 0;
            string connString = GetMEConfigConnString();
            using (OleDbConnection connection = new OleDbConnection(connString))
            {
                try
                {
                    connection.Open();
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM [autoreplies]";
                        nCount = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: GetAutoRepliesCount() - " + ex, logCategory);
                }
                finally
                {
                    connection.Close();
                }
            }
            return nCount;
        }

        #endregion

    }


}
