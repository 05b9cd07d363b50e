/*
 * Implements part of a remoting helper that handles DKIM settings, SMTP history retention and
 * Microsoft 365 Graph state. It compares two domain lists and reads or writes the DKIM columns of
 * the domain_list table through OLE DB. It passes SMTP configuration history retention work to a
 * retention service. Microsoft 365 Graph settings and sync state are stored as XML files in the
 * suite's Data folder. Each is cached in memory and reloaded only when the file's last write time
 * changes; secret fields are encrypted on write and decrypted on read. Writers update the cache
 * and the stored timestamp under the same lock the readers use, and plain text marker files hold
 * the sync-now request and the already-reported stale-sync episode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Xml.Serialization;
using ML.Remoting;
using System.Timers;
using System.Diagnostics;
using MEC.Configuration.Base;
using System.Threading;

namespace MEC.Configuration
{
    public partial class RemotingHelper : MarshalByRefObject, IRemotingComponent, IRemotingHelper
    {
        #region "DISCONNECTED DIRECTORY SERVICE ++"

        /// <summary>
        /// Matches items by the pair of Description and Entry, compared after ToLower, so both must
        /// be non-null on every item. It returns a Hashtable with two keys. "addedItems" is a List
        /// of the new items that have no match in oldArray. "deletedItems" is an ArrayList of boxed
        /// int positions in oldArray that have no match in newArray. Example: old [A, B] and new
        /// [B, C] give deletedItems [0] and addedItems [C]. Each list is scanned once for every
        /// item of the other, so the cost is the product of their lengths.
        /// </summary>
        private Hashtable MergeArrayLists(List<MELocalDomain> oldArray, List<MELocalDomain> newArray)
        {
            var list = new Hashtable();
            var added = new List<MELocalDomain>();
            var deleted = new ArrayList();

            // find deleted ones
            int index = 0;
            // index counts positions in oldArray, so the deleted entries are indexes into the
            // caller's old list, not items.
            foreach (MELocalDomain oldDomain in oldArray)
            {
                bool found = false;
                foreach (MELocalDomain newDomain in newArray)
                {
                    if (newDomain.Description.ToLower() == oldDomain.Description.ToLower() &&
                        newDomain.Entry.ToLower() == oldDomain.Entry.ToLower())
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // Stores the position as a boxed int, so callers must unbox each ArrayList
                    // element as int.
                    deleted.Add((int)index);
                }
                index += 1;
            }

            // find added ones
            index = 0;
            foreach (MELocalDomain newDomain in newArray)
            {
                bool found = false;
                foreach (MELocalDomain oldDomain in oldArray)
                {
                    if (newDomain.Description.ToLower() == oldDomain.Description.ToLower() &&
                        newDomain.Entry.ToLower() == oldDomain.Entry.ToLower())
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    added.Add(newDomain);
                }
                index += 1;
            }

            // Callers read the result by these exact key strings, so renaming them changes the
            // contract.
            list.Add("addedItems", added);
            list.Add("deletedItems", deleted);

            return list;
        }

        #endregion

        #region "DKIM (edb2rdb) ++"

        /// <summary>
        /// Builds the folder path from SuitePath and Data\dkim and creates it when it is absent, so
        /// callers can write key files without checking first.
        /// </summary>
        public string GetDKIMKeysFolder()
        {
            var dkimKeysFolder = Path.Combine(SuitePath, "Data\\dkim");
            if (!Directory.Exists(dkimKeysFolder))
                Directory.CreateDirectory(dkimKeysFolder);

            return dkimKeysFolder;
        }

        /// <summary>
        /// Sets dkim_enabled on the domain_list row whose id equals domainId. If no row has that
        /// id, the UPDATE changes nothing and no error is raised. Any failure is traced under
        /// logCategory and then rethrown to the caller.
        /// </summary>
        public void SetDomainDKIMEnabled(int domainId, bool enable)
        {
            OleDbConnection oConnection = null;
            try
            {
                var dbConnectionString = GetMEConfigConnString();

                using (oConnection = new OleDbConnection(dbConnectionString))
                {
                    oConnection.Open();

                    using (var cmd = oConnection.CreateCommand())
                    {
                        var param1 = cmd.CreateParameter();
                        param1.DbType = System.Data.DbType.Boolean;
                        param1.ParameterName = "@enabledkim";
                        param1.Value = enable;

                        var param2 = cmd.CreateParameter();
                        param2.DbType = System.Data.DbType.Int32;
                        param2.ParameterName = "@id";
                        param2.Value = domainId;

                        // OLE DB binds the ? placeholders by position, not by ParameterName. The
                        // Add calls below must therefore stay in the same order as the
                        // placeholders: the flag first, then the id.
                        cmd.CommandText = "UPDATE [domain_list] SET dkim_enabled=? WHERE id=?;";
                        cmd.Parameters.Add(param1);
                        cmd.Parameters.Add(param2);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: SetDomainDKIMEnabled - " + ex, logCategory);
                throw;
            }
            finally
            {
                if (oConnection != null)
                    oConnection.Close();
            }
        }

        /// <summary>
        /// Writes every DKIM column for the row whose entry column matches localDomain.Entry, so
        /// the domain is located by its name rather than by its ID. If no row matches, nothing
        /// changes. Null string properties are written as empty strings, so a later read returns ""
        /// for them rather than null.
        /// </summary>
        public void SetDomainDKIMSetting(MELocalDomain localDomain)
        {
            OleDbConnection oConnection = null;
            try
            {
                var dbConnectionString = GetMEConfigConnString();

                using (oConnection = new OleDbConnection(dbConnectionString))
                {
                    oConnection.Open();

                    using (var cmd = oConnection.CreateCommand())
                    {
                        var param1 = cmd.CreateParameter();
                        param1.DbType = System.Data.DbType.Boolean;
                        param1.ParameterName = "@enabledkim";
                        param1.Value = localDomain.DkimEnabled;

                        var param2 = cmd.CreateParameter();
                        param2.DbType = System.Data.DbType.String;
                        param2.ParameterName = "@dkimPrivateKeyStore";
                        // The same null-to-empty substitution is used for the three string
                        // columns, so a parameter value is never null.
                        param2.Value = localDomain.DkimPrivateKeyStore != null ? localDomain.DkimPrivateKeyStore : "";

                        var param3 = cmd.CreateParameter();
                        param3.DbType = System.Data.DbType.String;
                        param3.ParameterName = "@dkimPrivateKeyInfo";
                        param3.Value = localDomain.DkimPrivateKeyInfo != null ? localDomain.DkimPrivateKeyInfo : "";

                        var param4 = cmd.CreateParameter();
                        param4.DbType = System.Data.DbType.String;
                        param4.ParameterName = "@dkimCertificateName";
                        param4.Value = localDomain.DkimCertificateName != null ? localDomain.DkimCertificateName : "";

                        var param5 = cmd.CreateParameter();
                        param5.DbType = System.Data.DbType.Int32;
                        param5.ParameterName = "@dkimSignatureTtl";
                        param5.Value = localDomain.DkimSignatureTtl;

                        var param6 = cmd.CreateParameter();
                        param6.DbType = System.Data.DbType.Boolean;
                        param6.ParameterName = "@dkimHeadersFrom";
                        param6.Value = localDomain.DkimHeadersFrom;

                        var param7 = cmd.CreateParameter();
                        param7.DbType = System.Data.DbType.Boolean;
                        param7.ParameterName = "@dkimHeadersTo";
                        param7.Value = localDomain.DkimHeadersTo;

                        var param8 = cmd.CreateParameter();
                        param8.DbType = System.Data.DbType.Boolean;
                        param8.ParameterName = "@dkimHeadersSubject";
                        param8.Value = localDomain.DkimHeadersSubject;

                        var param9 = cmd.CreateParameter();
                        param9.DbType = System.Data.DbType.Boolean;
                        param9.ParameterName = "@dkimHeadersDate";
                        param9.Value = localDomain.DkimHeadersDate;

                        var param10 = cmd.CreateParameter();
                        param10.DbType = System.Data.DbType.Boolean;
                        param10.ParameterName = "@dkimHeadersMessageId";
                        param10.Value = localDomain.DkimHeadersMessageId;

                        var param11 = cmd.CreateParameter();
                        param11.DbType = System.Data.DbType.String;
                        param11.ParameterName = "@dkimDomain";
                        // Entry is the key used in the WHERE clause and is the last placeholder in
                        // the statement.
                        param11.Value = localDomain.Entry;

                        // Eleven positional placeholders are used: ten SET columns in order, then
                        // the entry in the WHERE clause.
                        string commandText = "UPDATE [domain_list] " +
                                             "SET dkim_enabled=?, dkim_private_key_store=?, dkim_private_key_info=?, dkim_certificate_name=?, dkim_signature_ttl=?, " +
                                             "dkim_headers_from=?, dkim_headers_to=?, dkim_headers_subject=?, dkim_headers_date=?, dkim_headers_message_id=? " +
                                             "WHERE entry=?;";
                        cmd.CommandText = commandText;

                        // The order of these Add calls is the binding order, so it must match the
                        // column order in commandText exactly.
                        cmd.Parameters.Add(param1);
                        cmd.Parameters.Add(param2);
                        cmd.Parameters.Add(param3);
                        cmd.Parameters.Add(param4);
                        cmd.Parameters.Add(param5);
                        cmd.Parameters.Add(param6);
                        cmd.Parameters.Add(param7);
                        cmd.Parameters.Add(param8);
                        cmd.Parameters.Add(param9);
                        cmd.Parameters.Add(param10);
                        cmd.Parameters.Add(param11);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: SetDomainDKIMSetting - " + ex, logCategory);
                throw;
            }
            finally
            {
                if (oConnection != null)
                    oConnection.Close();
            }
        }

        /// <summary>
        /// Returns one MELocalDomain for each row of domain_list. An empty table gives an empty
        /// list, not null. Entry and ID are read unconditionally, while every other column is first
        /// checked with IsDBNull. A NULL column therefore leaves that property at whatever value a
        /// new MELocalDomain holds. Errors are traced and rethrown.
        /// </summary>
        public List<MELocalDomain> GetDomainDKIMSettings()
        {
            var list = new List<MELocalDomain>();
            var dbConnectionString = GetMEConfigConnString();
            OleDbConnection oConnection = null;

            try
            {
                using (oConnection = new OleDbConnection(dbConnectionString))
                {
                    oConnection.Open();

                    using (var cmd = oConnection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT * FROM [domain_list]";

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                MELocalDomain localDomain = new MELocalDomain();
                                // ToString on a DBNull entry yields an empty string, but
                                // Convert.ToInt32 on a DBNull id throws.
                                localDomain.Entry = reader["entry"].ToString();
                                localDomain.ID = Convert.ToInt32(reader["id"]);

                                // GetOrdinal throws if the column is missing from the table, so
                                // every column named here must exist in domain_list.
                                if (!reader.IsDBNull(reader.GetOrdinal("description")))
                                    localDomain.Description = reader["description"].ToString();
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_enabled")))
                                    localDomain.DkimEnabled = Convert.ToBoolean(reader["dkim_enabled"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_private_key_store")))
                                    localDomain.DkimPrivateKeyStore = reader["dkim_private_key_store"].ToString();
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_private_key_info")))
                                    localDomain.DkimPrivateKeyInfo = reader["dkim_private_key_info"].ToString();
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_certificate_name")))
                                    localDomain.DkimCertificateName = reader["dkim_certificate_name"].ToString();
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_signature_ttl")))
                                    localDomain.DkimSignatureTtl = Convert.ToInt32(reader["dkim_signature_ttl"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_from")))
                                    localDomain.DkimHeadersFrom = Convert.ToBoolean(reader["dkim_headers_from"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_to")))
                                    localDomain.DkimHeadersTo = Convert.ToBoolean(reader["dkim_headers_to"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_subject")))
                                    localDomain.DkimHeadersSubject = Convert.ToBoolean(reader["dkim_headers_subject"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_date")))
                                    localDomain.DkimHeadersDate = Convert.ToBoolean(reader["dkim_headers_date"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_message_id")))
                                    localDomain.DkimHeadersMessageId = Convert.ToBoolean(reader["dkim_headers_message_id"]);

                                list.Add(localDomain);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetDomainDKIMSettings - " + ex, logCategory);
                throw;
            }
            finally
            {
                if (oConnection != null)
                    oConnection.Close();
            }

            return list;
        }

        /// <summary>
        /// Looks up a single domain by id and returns null when no row matches. Only the first row
        /// read is used. Unlike GetDomainDKIMSettings, it leaves ID and Description unset on the
        /// result, so callers that need them must use the list method.
        /// </summary>
        public MELocalDomain GetDomainDKIMSetting(int domainId)
        {
            MELocalDomain localDomain = null;
            var dbConnectionString = GetMEConfigConnString();
            OleDbConnection oConnection = null;

            try
            {
                using (oConnection = new OleDbConnection(dbConnectionString))
                {
                    oConnection.Open();

                    using (var cmd = oConnection.CreateCommand())
                    {
                        var param1 = cmd.CreateParameter();
                        param1.DbType = System.Data.DbType.Int32;
                        param1.ParameterName = "@domainId";
                        param1.Value = domainId;

                        cmd.CommandText = "SELECT * FROM domain_list WHERE id = @domainId";
                        cmd.Parameters.Add(param1);

                        using (var reader = cmd.ExecuteReader())
                        {
                            // A missing row leaves localDomain null, and that null is what the
                            // method returns.
                            if (reader.Read())
                            {
                                localDomain = new MELocalDomain();
                                localDomain.Entry = reader["entry"].ToString();

                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_enabled")))
                                    localDomain.DkimEnabled = Convert.ToBoolean(reader["dkim_enabled"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_private_key_store")))
                                    localDomain.DkimPrivateKeyStore = reader["dkim_private_key_store"].ToString();
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_private_key_info")))
                                    localDomain.DkimPrivateKeyInfo = reader["dkim_private_key_info"].ToString();
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_certificate_name")))
                                    localDomain.DkimCertificateName = reader["dkim_certificate_name"].ToString();
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_signature_ttl")))
                                    localDomain.DkimSignatureTtl = Convert.ToInt32(reader["dkim_signature_ttl"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_from")))
                                    localDomain.DkimHeadersFrom = Convert.ToBoolean(reader["dkim_headers_from"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_to")))
                                    localDomain.DkimHeadersTo = Convert.ToBoolean(reader["dkim_headers_to"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_subject")))
                                    localDomain.DkimHeadersSubject = Convert.ToBoolean(reader["dkim_headers_subject"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_date")))
                                    localDomain.DkimHeadersDate = Convert.ToBoolean(reader["dkim_headers_date"]);
                                if (!reader.IsDBNull(reader.GetOrdinal("dkim_headers_message_id")))
                                    localDomain.DkimHeadersMessageId = Convert.ToBoolean(reader["dkim_headers_message_id"]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetDomainDKIMSetting - " + ex, logCategory);
                throw;
            }
            finally
            {
                if (oConnection != null)
                    oConnection.Close();
            }

            return localDomain;
        }

        #endregion

        #region "SMTP CONFIG RETENTION ARCHIVING ++"

        /// <summary>
        /// Archives SMTP configuration history older than specified months
        /// </summary>
        /// <param name="retentionMonths">Number of months to keep (records older than this will be archived)</param>
        /// <param name="archivePath">Path where archive files will be saved (null = default data folder)</param>
        /// <returns>Number of records archived</returns>
        public int ArchiveSmtpConfigHistory(int retentionMonths, string archivePath)
        {
            // A new retention service is built on each call from the configuration connection
            // string. Messages are traced under the "RemotingHelperAntiSpam" category rather than
            // logCategory. On error, only the exception message is traced, and the exception is
            // then rethrown.
            try
            {
                var connectionString = GetMEConfigConnString();
                var retentionService = new MailEssentials.Configuration.Sections.SmtpConfigRetentionService(connectionString);

                // A null archivePath shows as "default location" in the trace. The null value
                // itself is passed to the service unchanged.
                Trace.WriteLine(string.Format("Archiving SMTP history older than {0} months to {1}",
                    retentionMonths, archivePath ?? "default location"), "RemotingHelperAntiSpam");

                int archivedCount = retentionService.ArchiveOldHistory(retentionMonths, archivePath);

                Trace.WriteLine(string.Format("Archived {0} old SMTP history records", archivedCount),
                    "RemotingHelperAntiSpam");

                return archivedCount;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Error archiving SMTP history: {0}", ex.Message),
                    "RemotingHelperAntiSpam");
                throw;
            }
        }

        /// <summary>
        /// Gets the count of SMTP configuration history records older than specified months
        /// </summary>
        /// <param name="retentionMonths">Number of months to check</param>
        /// <returns>Count of old records</returns>
        public int GetOldSmtpHistoryCount(int retentionMonths)
        {
            // Uses the same pattern as the archive call: a fresh service for each call, the
            // message traced, then a rethrow.
            try
            {
                var connectionString = GetMEConfigConnString();
                var retentionService = new MailEssentials.Configuration.Sections.SmtpConfigRetentionService(connectionString);

                return retentionService.GetOldHistoryCount(retentionMonths);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Error getting old SMTP history count: {0}", ex.Message),
                    "RemotingHelperAntiSpam");
                throw;
            }
        }

        /// <summary>
        /// Gets statistics about SMTP configuration history records
        /// </summary>
        /// <returns>Hashtable with Total, OlderThan1Year, OlderThan2Years, OlderThan3Years counts</returns>
        public Hashtable GetSmtpHistoryStatistics()
        {
            // The Hashtable comes straight from the retention service, so its keys are whatever
            // that service sets.
            try
            {
                var connectionString = GetMEConfigConnString();
                var retentionService = new MailEssentials.Configuration.Sections.SmtpConfigRetentionService(connectionString);

                return retentionService.GetHistoryStatistics();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("Error getting SMTP history statistics: {0}", ex.Message),
                    "RemotingHelperAntiSpam");
                throw;
            }
        }

        #endregion

        #region "MS365 GRAPH SETTINGS ++"

        /// <summary>
        /// Returns the cached settings, reloading them only when the XML file's last write time
        /// differs from the one stored at the last load. The file time is checked outside the lock
        /// and the reload runs inside it. When the file is missing, defaults are created. After
        /// either path, IsEnabled is forced to true and SyncIntervalMinutes to 60 on every call,
        /// whatever the file holds. The cached instance itself is returned, so changes a caller
        /// makes to it also change the cache.
        /// </summary>
        public Ms365GraphSettings GetMs365GraphSettings()
        {
            var lastModified = GetMs365GraphSettingsLastModified();
            // Both timestamps are nullable. With no file, the call after the first compares null
            // to null, finds them equal, and keeps the cache. The very first call reloads because
            // the cache is null.
            if (cachedMs365GraphSettings == null || lastMs365GraphSettingsModified != lastModified)
            {
                var xmlFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSettings.xml");
                lock (ms365GraphSettingsLocker)
                {
                    if (File.Exists(xmlFileLocation))
                    {
                        using (FileStream fs = new FileStream(xmlFileLocation, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            XmlSerializer deserializer = new XmlSerializer(typeof(Ms365GraphSettings));
                            cachedMs365GraphSettings = (Ms365GraphSettings)deserializer.Deserialize(fs);
                        }
                        // The file holds the ClientSecret encrypted, and it is decrypted here, so
                        // the cached object and callers see plain text.
                        if (cachedMs365GraphSettings != null &&
                            !string.IsNullOrWhiteSpace(cachedMs365GraphSettings.ClientSecret))
                        {
                            cachedMs365GraphSettings.ClientSecret = DecryptMEPassword(
                                MEEncryptKeys.Ms365GraphClientSecret,
                                cachedMs365GraphSettings.ClientSecret);
                        }
                    }
                    else
                    {
                        // Without a file, the cache becomes a new settings object with the fixed
                        // defaults, and no file is written.
                        cachedMs365GraphSettings = new Ms365GraphSettings();
                        cachedMs365GraphSettings.IsEnabled = true;
                        cachedMs365GraphSettings.SyncIntervalMinutes = 60;
                    }
                    // The write time recorded here is what the next call compares against. A
                    // missing file records null.
                    lastMs365GraphSettingsModified = GetMs365GraphSettingsLastModified();
                }
            }

            // Keep runtime settings enabled and fixed to the hourly default.
            if (cachedMs365GraphSettings != null)
            {
                // This runs even on cache hits, so any caller that changed these two values on the
                // returned object has them reset on the next read.
                cachedMs365GraphSettings.IsEnabled = true;
                cachedMs365GraphSettings.SyncIntervalMinutes = 60;
            }

            return cachedMs365GraphSettings;
        }

        /// <summary>
        /// Saves the settings to the XML file and makes them the new cache. A null argument becomes
        /// a new default object. The caller's object is changed in place to IsEnabled true and
        /// SyncIntervalMinutes 60. The write is tried up to three times, with a 500 ms pause after
        /// each of the first two failures, and the third failure is rethrown.
        /// </summary>
        public void SetMs365GraphSettings(Ms365GraphSettings settings)
        {
            if (settings == null)
                settings = new Ms365GraphSettings();

            settings.IsEnabled = true;
            settings.SyncIntervalMinutes = 60;

            var xmlFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSettings.xml");
            lock (ms365GraphSettingsLocker)
            {
                // CreateDirectory does nothing if the Data folder already exists, so calling it on
                // every save is harmless.
                Directory.CreateDirectory(Path.GetDirectoryName(xmlFileLocation));

                // Traced attempts: attempt 1 fails, counter 1 is below 3, sleep, counter becomes
                // 2. Attempt 2 fails, sleep, counter becomes 3. Attempt 3 fails, counter is 3, so
                // the exception is rethrown. The worst case is three attempts and about one second
                // of waiting.
                int counter = 1;
                bool settingsSaved = false;
                while (!settingsSaved)
                {
                    try
                    {
                        // Truncate needs an existing file and Create makes a new one, so the mode
                        // is picked by existence. FileShare.Read lets readers open the file during
                        // the write.
                        FileMode fileMode = File.Exists(xmlFileLocation) ? FileMode.Truncate : FileMode.Create;
                        using (FileStream fs = new FileStream(xmlFileLocation, fileMode, FileAccess.Write, FileShare.Read))
                        {
                            var settingsToSave = settings;
                            if (!string.IsNullOrWhiteSpace(settingsToSave.ClientSecret))
                            {
                                // The secret is encrypted on a copy, so the caller's object and
                                // the cache keep the plain-text secret while only the file holds
                                // ciphertext.
                                settingsToSave = CloneSettings(settingsToSave);
                                settingsToSave.ClientSecret = EncryptMEPassword(
                                    MEEncryptKeys.Ms365GraphClientSecret,
                                    settingsToSave.ClientSecret);
                            }

                            XmlSerializer serializer = new XmlSerializer(typeof(Ms365GraphSettings));
                            serializer.Serialize(fs, settingsToSave);
                        }
                        settingsSaved = true;
                    }
                    catch
                    {
                        if (counter >= 3)
                            throw;
                        Thread.Sleep(500);
                    }
                    finally
                    {
                        counter += 1;
                    }
                }

                // The plain-text settings become the cache, and the new write time is stored, so
                // the next Get does not read back the file it just wrote.
                cachedMs365GraphSettings = settings;
                lastMs365GraphSettingsModified = GetMs365GraphSettingsLastModified();
            }
        }

        /// <summary>
        /// Works like GetMs365GraphSettings, but for sync state. The file holds an
        /// Ms365GraphSyncStateXml, which is copied into an Ms365GraphSyncState.
        /// LastSuccessfulSyncUtc is stored as an encrypted round-trip string. It is decrypted and
        /// parsed with RoundtripKind, which keeps the DateTime Kind. Errors are traced and not
        /// thrown, and the method never returns null.
        /// </summary>
        public Ms365GraphSyncState GetMs365GraphSyncState()
        {
            try
            {
                var lastModified = GetMs365GraphSyncStateLastModified();
                if (cachedMs365GraphSyncState == null || lastMs365GraphSyncStateModified != lastModified)
                {
                    var xmlFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSyncState.xml");
                    lock (ms365GraphSyncStateLocker)
                    {
                        if (File.Exists(xmlFileLocation))
                        {
                            using (FileStream fs = new FileStream(xmlFileLocation, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                XmlSerializer deserializer = new XmlSerializer(typeof(Ms365GraphSyncStateXml));
                                var serialized = (Ms365GraphSyncStateXml)deserializer.Deserialize(fs);
                                cachedMs365GraphSyncState = new Ms365GraphSyncState();
                                if (serialized != null)
                                {
                                    cachedMs365GraphSyncState.CopyFrom(serialized);
                                    // If the text fails to parse, LastSuccessfulSyncUtc is not
                                    // assigned here and keeps whatever CopyFrom gave it.
                                    if (!string.IsNullOrWhiteSpace(serialized.LastSuccessfulSyncUtc))
                                    {
                                        string decryptedDateTimeStr = DecryptMEPassword(
                                            MEEncryptKeys.Ms365GraphSyncStateSecret,
                                            serialized.LastSuccessfulSyncUtc);
                                        DateTime parsedDateTime;
                                        if (DateTime.TryParse(
                                            decryptedDateTimeStr,
                                            null,
                                            System.Globalization.DateTimeStyles.RoundtripKind,
                                            out parsedDateTime))
                                        {
                                            cachedMs365GraphSyncState.LastSuccessfulSyncUtc = parsedDateTime;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            cachedMs365GraphSyncState = new Ms365GraphSyncState();
                        }
                        // This line is skipped when an exception is thrown above, so the stored
                        // time stays old and the next call tries the reload again.
                        lastMs365GraphSyncStateModified = GetMs365GraphSyncStateLastModified();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetMs365GraphSyncState() - " + ex, logCategory);
            }

            // After a failed load, this returns any partly filled cache or a new empty state, so
            // callers never have to check for null.
            return cachedMs365GraphSyncState ?? new Ms365GraphSyncState();
        }

        /// <summary>
        /// Saves the sync state to its XML file, using the same three-attempt retry as
        /// SetMs365GraphSettings. A null argument becomes a new empty state. The passed object
        /// becomes the cache, and the file's new write time is stored so the next Get does not
        /// reload.
        /// </summary>
        public void SetMs365GraphSyncState(Ms365GraphSyncState state)
        {
            if (state == null)
                state = new Ms365GraphSyncState();

            var xmlFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSyncState.xml");
            lock (ms365GraphSyncStateLocker)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(xmlFileLocation));

                int counter = 1;
                bool stateSaved = false;
                while (!stateSaved)
                {
                    try
                    {
                        FileMode fileMode = File.Exists(xmlFileLocation) ? FileMode.Truncate : FileMode.Create;
                        using (FileStream fs = new FileStream(xmlFileLocation, fileMode, FileAccess.Write, FileShare.Read))
                        {
                            var serialized = new Ms365GraphSyncStateXml();
                            serialized.CopyFrom(state);

                            if (state.LastSuccessfulSyncUtc.HasValue)
                            {
                                // The "o" format keeps the Kind information, so
                                // GetMs365GraphSyncState can parse the value back with
                                // RoundtripKind after decrypting it.
                                string dateTimeStr = state.LastSuccessfulSyncUtc.Value.ToString("o");
                                serialized.LastSuccessfulSyncUtc = EncryptMEPassword(
                                    MEEncryptKeys.Ms365GraphSyncStateSecret,
                                    dateTimeStr);
                            }

                            XmlSerializer serializer = new XmlSerializer(typeof(Ms365GraphSyncStateXml));
                            serializer.Serialize(fs, serialized);
                        }
                        stateSaved = true;
                    }
                    catch
                    {
                        if (counter >= 3)
                            throw;
                        Thread.Sleep(500);
                    }
                    finally
                    {
                        counter += 1;
                    }
                }

                cachedMs365GraphSyncState = state;
                lastMs365GraphSyncStateModified = GetMs365GraphSyncStateLastModified();
            }
        }

        /// <summary>
        /// Records a sync-now request by overwriting a text file with the current UTC time in "o"
        /// format. Each request replaces the one before it, and nothing in this method deletes the
        /// file. No lock is taken here.
        /// </summary>
        public void RequestMs365GraphSyncNow()
        {
            var now = DateTime.UtcNow;
            var requestFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSyncNowRequestUtc.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(requestFileLocation));
            File.WriteAllText(requestFileLocation, now.ToString("o"));
        }

        /// <summary>
        /// Returns the time of the last sync-now request. It returns null when the file is absent,
        /// cannot be read, or does not parse. Read errors are traced, not thrown. The "o" text ends
        /// in Z, so RoundtripKind returns a DateTime of Kind Utc.
        /// </summary>
        public DateTime? GetMs365GraphSyncNowRequestUtc()
        {
            var requestFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSyncNowRequestUtc.txt");
            if (!File.Exists(requestFileLocation))
                return null;

            try
            {
                var fileText = File.ReadAllText(requestFileLocation);
                DateTime requested;
                if (DateTime.TryParse(fileText, null, System.Globalization.DateTimeStyles.RoundtripKind, out requested))
                    return requested;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: GetMs365GraphSyncNowRequestUtc() - " + ex, logCategory);
            }

            return null;
        }

        /// <summary>
        /// Adds at most one Dashboard event for the current stale Microsoft 365 sync episode.
        /// The episode key is the last successful sync time, so the notice reappears after a
        /// later successful sync has aged past the grace period again.
        /// </summary>
        public bool InsertMs365StaleSyncLogItem(EmailLog logItem)
        {
            // Returns false without writing anything when there is no item, when the policy says
            // the sync is not stale, or when the marker file already holds this episode's key.
            if (logItem == null)
                return false;

            var state = GetMs365GraphSyncState();
            var now = DateTime.UtcNow;
            if (!Ms365NotificationPolicy.IsGraphSyncStale(state.LastSuccessfulSyncUtc, now))
                return false;

            var episodeKey = Ms365NotificationPolicy.GetStaleSyncEpisodeKey(state.LastSuccessfulSyncUtc);
            var markerFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365StaleSyncReported.txt");

            // The lock keeps two callers in this process from both passing the marker check and
            // inserting the same event.
            lock (ms365StaleSyncReportLocker)
            {
                // The marker is compared to the key after Trim, using an ordinal comparison. A
                // different key means a new stale episode, so the event is written again.
                if (File.Exists(markerFileLocation) &&
                    string.Equals(File.ReadAllText(markerFileLocation).Trim(), episodeKey, StringComparison.Ordinal))
                {
                    return false;
                }

                // Id is reset so that only a value set by InsertLogItem can pass the check below,
                // not one left on the item from earlier.
                logItem.Id = 0;
                InsertLogItem(logItem);
                if (logItem.Id <= 0)
                {
                    Trace.WriteLine("Error: InsertMs365StaleSyncLogItem() - the Dashboard entry was not written", logCategory);
                    throw new InvalidOperationException("The Dashboard entry for the lapsed Microsoft 365 Graph sync grace period was not written.");
                }

                // The marker is written only after the log entry succeeds. If the marker write
                // fails, the error is traced, true is still returned, and the next call can insert
                // the event again.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(markerFileLocation));
                    File.WriteAllText(markerFileLocation, episodeKey);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error: InsertMs365StaleSyncLogItem() - " + ex, logCategory);
                }

                return true;
            }
        }

        /// <summary>
        /// Passes the gateway IPs and quarantine mode straight to Ms365PowerShellScriptGenerator
        /// and returns the script text it builds.
        /// </summary>
        public string GenerateMs365PowerShellScript(string gatewayPublicIps, Ms365QuarantineMode quarantineMode)
        {
            return Ms365PowerShellScriptGenerator.Generate(gatewayPublicIps, quarantineMode);
        }

        /// <summary>
        /// Returns the Graph app setup script built by Ms365PowerShellScriptGenerator, passing no
        /// arguments.
        /// </summary>
        public string GenerateMs365GraphAppSetupPowerShellScript()
        {
            return Ms365PowerShellScriptGenerator.GenerateGraphAppSetup();
        }

        /// <summary>
        /// Returns the local last write time of the settings file, or null when it is absent. This
        /// value is the cache key that GetMs365GraphSettings compares.
        /// </summary>
        private DateTime? GetMs365GraphSettingsLastModified()
        {
            var xmlFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSettings.xml");
            if (File.Exists(xmlFileLocation))
                return File.GetLastWriteTime(xmlFileLocation);

            return null;
        }

        /// <summary>
        /// Returns the same kind of cache key for the sync state file, or null when that file is
        /// absent.
        /// </summary>
        private DateTime? GetMs365GraphSyncStateLastModified()
        {
            var xmlFileLocation = Path.Combine(SuiteFolder, @"Data/Ms365GraphSyncState.xml");
            if (File.Exists(xmlFileLocation))
                return File.GetLastWriteTime(xmlFileLocation);

            return null;
        }

        /// <summary>
        /// Makes a shallow copy of eight properties, used only to hold the encrypted secret for
        /// saving. A property added to Ms365GraphSettings but not copied here is saved with its
        /// default value whenever the secret is non-blank.
        /// </summary>
        private static Ms365GraphSettings CloneSettings(Ms365GraphSettings s)
        {
            return new Ms365GraphSettings
            {
                IsEnabled = s.IsEnabled,
                TenantId = s.TenantId,
                ClientId = s.ClientId,
                ClientSecret = s.ClientSecret,
                SyncIntervalMinutes = s.SyncIntervalMinutes,
                QuarantineMode = s.QuarantineMode,
                GatewayPublicIPs = s.GatewayPublicIPs,
                ClientSecretEndDateUtc = s.ClientSecretEndDateUtc
            };
        }

        #endregion

        #region "Client Access Settings ++"

        /// <summary>
        /// Runs the check once right away, with null sender and arguments, so the first check does
        /// not wait for the timer interval. The same handler is then attached to clientAccessTimer
        /// and the timer is started.
        /// </summary>
        private void StartClientAccessSettingsCheck()
        {
            CheckChangeInClientAccessSettings(null, null);

            clientAccessTimer.Elapsed += new ElapsedEventHandler(CheckChangeInClientAccessSettings);
            clientAccessTimer.Start();
        }

        #endregion

    }
}
