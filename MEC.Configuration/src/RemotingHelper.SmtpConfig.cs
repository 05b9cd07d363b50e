/*
 * Serves the SMTP relay settings kept in the suite's Access configuration database to remote
 * callers, and also reads a licence list from an XML file under the install folder. Every method
 * here that opens a connection builds its connection string through GetMEConfigConnString. Most of
 * them call EnsureSmtpConfigSchema first, so smtp_config and smtp_config_history exist even on a
 * fresh database. Writes go through SetSmtpRelayConfig, which compares incoming values with stored
 * ones and passes only differing keys to SmtpConfigRepository; INI import reuses it with an import
 * change type. Results cross the remoting boundary as Hashtables or lists of them. The import,
 * preview, test and rollback methods turn failures into such entries, while the plain read, write
 * and history methods let exceptions propagate after closing the connection.
 */
using ML.Remoting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;

namespace MEC.Configuration
{
    public partial class RemotingHelper :
        MarshalByRefObject, IRemotingComponent, MEC.Configuration.Base.IRemotingHelper
    {
        /// <summary>
        /// Reads the install path from the LocalMachine registry under SuiteRegistryPath, appends
        /// Data\component_license.xml and deserializes that file into a ThirdPartyLicenseListObj.
        /// Nothing is caught: a missing registry value or file surfaces as an exception to the
        /// caller.
        /// </summary>
        public MEC.Configuration.Base.ThirdPartyLicenseListObj Get3rdPartyLicensingInfo()
        {
            // This first instance only supplies the type for the XmlSerializer; the deserialized
            // object replaces it.
            MEC.Configuration.Base.ThirdPartyLicenseListObj retVal = new MEC.Configuration.Base.ThirdPartyLicenseListObj();
            string sInstallPath = _registryServices.GetValue<string>(Microsoft.Win32.RegistryHive.LocalMachine, SuiteRegistryPath, "Path", Microsoft.Win32.RegistryView.Default);
            // Path.Combine throws ArgumentNullException if the registry lookup returned null.
            sInstallPath = System.IO.Path.Combine(sInstallPath, @"Data\component_license.xml");
            // FileMode.Open requires the file to exist, so an absent file raises
            // FileNotFoundException; the using block releases the file handle once deserialization
            // ends.
            using (System.IO.FileStream zfs = new System.IO.FileStream(sInstallPath, System.IO.FileMode.Open))
            {
                System.Xml.Serialization.XmlSerializer deserializeTemp = new System.Xml.Serialization.XmlSerializer(retVal.GetType());
                retVal = (MEC.Configuration.Base.ThirdPartyLicenseListObj)deserializeTemp.Deserialize(zfs);
            }
            return retVal;
        }

        // -----------------------------------------------------------
        // 🔹 Local DB / Registry Helpers
        // -----------------------------------------------------------

        public string GetExchangeUsername()
        {
            // Stays empty when the query fails for any reason, so callers receive an empty string
            // instead of an exception.
            string username = string.Empty;

            using (OleDbConnection conn = new OleDbConnection(GetMEConfigConnString()))
            {
                try
                {
                    conn.Open();
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        // ExecuteScalar yields the first column of the first row, so with several
                        // rows only the first row returned counts; with no rows it returns null,
                        // the ToString call throws, and the catch below leaves the empty string.
                        cmd.CommandText = "SELECT [username] FROM [move_to_exchange]";
                        username = cmd.ExecuteScalar().ToString();
                    }
                }
                catch (Exception ex)
                {
                    // The error is only traced under logCategory and not rethrown.
                    Trace.WriteLine("Error: GetExchangeUsername() - " + ex, logCategory);
                }
                finally
                {
                    conn.Close();
                }
            }

            return username;
        }

        /// <summary>
        /// Builds the OleDb connection string for config.mdb from the Path value under the antispam
        /// subkey. Trailing backslashes are trimmed so the formatted paths have one separator; for
        /// example C:\Suite\ gives C:\Suite\Antispam\config.mdb and C:\Suite\config.mdb.
        /// </summary>
        public string GetMEConfigConnString()
        {
            string softwarePath = _registryServices.GetValue<string>(Microsoft.Win32.RegistryHive.LocalMachine, SuiteRegistryPath + @"\antispam", "Path", Microsoft.Win32.RegistryView.Default);
            // A null or empty registry value is left as is; string.Format renders null as an empty
            // string, so the candidates become \Antispam\config.mdb and \config.mdb.
            if (!string.IsNullOrEmpty(softwarePath))
            {
                softwarePath = softwarePath.TrimEnd('\\');
            }

            // Try new location first: Path\Antispam\config.mdb
            // Fall back to legacy location: Path\config.mdb
            string configPath = null;
            string newPath = string.Format(@"{0}\Antispam\config.mdb", softwarePath);
            string legacyPath = string.Format(@"{0}\config.mdb", softwarePath);

            // The new location wins when both files exist; the legacy file is used only when the
            // new one is absent.
            if (File.Exists(newPath))
            {
                configPath = newPath;
            }
            else if (File.Exists(legacyPath))
            {
                configPath = legacyPath;
            }
            else
            {
                // Use new path as default if neither exists
                configPath = newPath;
            }

            // The Jet 4.0 provider is available only to 32-bit processes, so a 64-bit process must
            // use the ACE provider to open the same .mdb file.
            string provider = Environment.Is64BitProcess ? "Microsoft.ACE.OLEDB.12.0" : "Microsoft.Jet.OLEDB.4.0";
            // User admin with an empty password is the default account of an Access database
            // without user-level security; the data source path is inserted without quotes.
            string connString = string.Format("Provider={0};Data Source={1};User Id=admin;Password=;", provider, configPath);

            return connString;
        }

        /// <summary>
        /// Checks if the smtp_config table is empty (first-run scenario).
        /// </summary>
        /// <returns>True if the table is empty, false if it has records or cannot be checked.</returns>
        private bool IsSmtpConfigEmpty()
        {
            // Opens its own connection and does not call EnsureSmtpConfigSchema, so a missing
            // table makes the query throw. That failure, like any other, returns false, which
            // ImportSmtpConfigFromIni then treats as a non-first import.
            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    conn.Open();
                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM smtp_config";
                        object result = cmd.ExecuteScalar();
                        // Convert.ToInt32 accepts whichever numeric type the provider returns for
                        // COUNT(*); a null result counts as zero rows.
                        int count = result != null ? Convert.ToInt32(result) : 0;
                        Trace.WriteLine(string.Format("smtp_config table has {0} records", count), "RemotingHelperAntiSpam");
                        return count == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Could not check smtp_config table: {ex.Message}", "RemotingHelperAntiSpam");
                return false; // Assume not empty if we can't check
            }
        }

        // -----------------------------------------------------------
        // 🔹 SMTP Configuration Methods
        // -----------------------------------------------------------

        /// <summary>
        /// Returns SMTP config as a key/value hashtable.
        /// </summary>
        public System.Collections.Hashtable GetSmtpRelayConfig()
        {
            // Each row becomes one entry keyed by config_key. Because config_key is the primary
            // key of the created table, keys do not collide; the indexer would overwrite instead
            // of throwing if one did. A NULL config_value arrives as DBNull, whose ToString is an
            // empty string, so such keys map to "".
            System.Collections.Hashtable ht = new System.Collections.Hashtable();

            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                try
                {
                    conn.Open();

                    // Creating the tables before the SELECT means a fresh database yields an empty
                    // Hashtable rather than a missing-table error.
                    EnsureSmtpConfigSchema(conn);

                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT [config_key], [config_value] FROM [smtp_config]";
                        using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                ht[reader["config_key"].ToString()] = reader["config_value"].ToString();
                            }
                        }
                    }
                }
                finally
                {
                    // No catch clause: any exception propagates to the caller after the connection
                    // is closed here.
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

            return ht;
        }

        /// <summary>
        /// Returns SMTP config as list of detailed entries.
        /// </summary>
        public List<System.Collections.Hashtable> GetSmtpRelayConfigDetailed()
        {
            // Returns one Hashtable per row with five fields, ordered by key. NULL text columns
            // become empty strings, while a NULL modified_date is stored as a null value under a
            // present key, so callers must check for null before using it as a DateTime.
            List<System.Collections.Hashtable> result = new List<System.Collections.Hashtable>();

            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                try
                {
                    conn.Open();

                    EnsureSmtpConfigSchema(conn);

                    using (OleDbCommand cmd = conn.CreateCommand())
                    {
                        // Sorting by config_key gives callers a stable alphabetical order, unlike
                        // the unordered Hashtable from GetSmtpRelayConfig.
                        cmd.CommandText = "SELECT [config_key], [config_value], [value_type], [modified_date], [modified_by] FROM [smtp_config] ORDER BY [config_key]";
                        using (OleDbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader != null && reader.Read())
                            {
                                System.Collections.Hashtable entry = new System.Collections.Hashtable();
                                entry["config_key"] = reader["config_key"] != DBNull.Value ? reader["config_key"].ToString() : "";
                                entry["config_value"] = reader["config_value"] != DBNull.Value ? reader["config_value"].ToString() : "";
                                entry["value_type"] = reader["value_type"] != DBNull.Value ? reader["value_type"].ToString() : "";
                                // The value is a boxed DateTime when present; the DateTime? cast
                                // only lets both branches of the conditional share a type.
                                entry["modified_date"] = reader["modified_date"] != DBNull.Value ? Convert.ToDateTime(reader["modified_date"]) : (DateTime?)null;
                                entry["modified_by"] = reader["modified_by"] != DBNull.Value ? reader["modified_by"].ToString() : "";
                                result.Add(entry);
                            }
                        }
                    }
                }
                finally
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Ensures that the SMTP related tables and indexes exist.
        /// </summary>
        private void EnsureSmtpConfigSchema(OleDbConnection connection)
        {
            // Requires a non-null connection that the caller has already opened. Tables are
            // created before indexes because an index on a missing table would fail, and
            // EnsureIndexExists would silently swallow that failure.
            if (connection == null)
                throw new ArgumentNullException("connection");

            if (connection.State != System.Data.ConnectionState.Open)
                throw new InvalidOperationException("Connection must be open to ensure SMTP config schema");

            // config_value is MEMO so long values fit, while config_key is TEXT(255) and the
            // primary key, which makes each key unique in the table.
            EnsureTableExists(connection, "smtp_config", "CREATE TABLE [smtp_config] (\r\n                    [config_key] TEXT(255) NOT NULL,\r\n                    [config_value] MEMO NULL,\r\n                    [value_type] TEXT(50) NULL,\r\n                    [modified_date] DATETIME NULL,\r\n                    [modified_by] TEXT(255) NULL,\r\n                    CONSTRAINT [PK_smtp_config] PRIMARY KEY ([config_key])\r\n                  )");

            // COUNTER is the Access auto-increment type, so change_id is generated by the database
            // and history rows need not supply it.
            EnsureTableExists(connection, "smtp_config_history", "CREATE TABLE [smtp_config_history] (\r\n                    [change_id] COUNTER NOT NULL,\r\n                    [config_key] TEXT(255) NULL,\r\n                    [old_value] MEMO NULL,\r\n                    [new_value] MEMO NULL,\r\n                    [changed_date] DATETIME NULL,\r\n                    [changed_by] TEXT(255) NULL,\r\n                    [change_type] TEXT(50) NULL,\r\n                    CONSTRAINT [PK_smtp_config_history] PRIMARY KEY ([change_id])\r\n                  )");

            // Both indexes cover history filters by key and by date; a failure to create either
            // leaves the schema usable without it.
            EnsureIndexExists(connection, "IX_smtp_config_history_key", "smtp_config_history", "config_key");
            EnsureIndexExists(connection, "IX_smtp_config_history_date", "smtp_config_history", "changed_date");
        }

        /// <summary>
        /// Follows a check, create, recheck pattern. If CREATE TABLE fails but the table exists
        /// afterwards, for example because another caller created it in between, the error is
        /// swallowed. Otherwise the bare throw rethrows it with its original stack. Only
        /// OleDbException is handled; other exception types propagate.
        /// </summary>
        private static void EnsureTableExists(OleDbConnection connection, string tableName, string createSql)
        {
            if (TableExists(connection, tableName))
                return;

            try
            {
                using (OleDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = createSql;
                    command.ExecuteNonQuery();
                }
            }
            catch (OleDbException)
            {
                // Table may already exist or we lack permission to create it
                if (!TableExists(connection, tableName))
                    throw;
            }
        }

        /// <summary>
        /// Any OleDbException from CREATE INDEX is ignored, so a missing index never stops schema
        /// setup; other exception types still propagate. For example, IX_smtp_config_history_key on
        /// smtp_config_history and config_key produces CREATE INDEX [IX_smtp_config_history_key] ON
        /// [smtp_config_history] ([config_key]).
        /// </summary>
        private static void EnsureIndexExists(OleDbConnection connection, string indexName, string tableName, string columnName)
        {
            if (IndexExists(connection, tableName, indexName))
                return;

            try
            {
                using (OleDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = $"CREATE INDEX [{indexName}] ON [{tableName}] ([{columnName}])";
                    command.ExecuteNonQuery();
                }
            }
            catch (OleDbException)
            {
                // Ignore if index already exists or cannot be created
            }
        }

        /// <summary>
        /// Looks the name up in the provider's Tables schema collection, ignoring case. A
        /// successful lookup with no match returns false without probing. The SELECT probe below
        /// runs only when GetSchema itself throws.
        /// </summary>
        private static bool TableExists(OleDbConnection connection, string tableName)
        {
            try
            {
                System.Data.DataTable tables = connection.GetSchema("Tables");
                foreach (System.Data.DataRow row in tables.Rows)
                {
                    object nameObj = row["TABLE_NAME"];
                    if (nameObj != null && string.Equals(nameObj.ToString(), tableName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
                // Fallback: attempt simple select to see if table exists
                try
                {
                    using (OleDbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = $"SELECT TOP 1 * FROM [{tableName}]";
                        // The reader is opened and disposed immediately; only whether the query
                        // succeeds matters, not any returned row.
                        using (command.ExecuteReader()) { }
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks that TABLE_NAME and INDEX_NAME columns exist before reading them, so a schema
        /// table missing either column matches nothing instead of throwing. Any retrieval failure
        /// returns false, which makes EnsureIndexExists attempt the CREATE, and a failure of that
        /// is then ignored.
        /// </summary>
        private static bool IndexExists(OleDbConnection connection, string tableName, string indexName)
        {
            try
            {
                System.Data.DataTable indexes = connection.GetSchema("Indexes");
                foreach (System.Data.DataRow row in indexes.Rows)
                {
                    object tableObj = row.Table.Columns.Contains("TABLE_NAME") ? row["TABLE_NAME"] : null;
                    object nameObj = row.Table.Columns.Contains("INDEX_NAME") ? row["INDEX_NAME"] : null;

                    if (tableObj != null && nameObj != null &&
                        string.Equals(tableObj.ToString(), tableName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(nameObj.ToString(), indexName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
                // Ignore schema retrieval issues and assume index does not exist
            }

            return false;
        }

        /// <summary>
        /// Gets SMTP server settings from database.
        /// </summary>
        public MailEssentials.Configuration.Sections.SmtpServerSettings GetSmtpServerSettings()
        {
            // Opens a connection, ensures the schema, and lets SmtpServerSettings load itself
            // through that connection. No exception is caught, so a failure to open or load
            // reaches the caller.
            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                conn.Open();
                EnsureSmtpConfigSchema(conn);
                var settings = new MailEssentials.Configuration.Sections.SmtpServerSettings(conn);
                settings.LoadFromDatabase();
                return settings;
            }
        }

        /// <summary>
        /// Saves SMTP server settings to database.
        /// </summary>
        public void SaveSmtpServerSettings(MailEssentials.Configuration.Sections.SmtpServerSettings settings, string user)
        {
            // Both arguments are required; an empty user also raises ArgumentNullException. No
            // connection is opened here, so SaveToDatabase works only with whatever the settings
            // object carries.
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (string.IsNullOrEmpty(user))
                throw new ArgumentNullException("user");

            settings.SaveToDatabase(user);
        }

        /// <summary>
        /// Passes a null change type, which selects the four-argument SetConfig call for every
        /// changed key.
        /// </summary>
        public void SetSmtpRelayConfig(System.Collections.Hashtable config, string user)
        {
            SetSmtpRelayConfig(config, user, null);
        }

        public void SetSmtpRelayConfig(System.Collections.Hashtable config, string user, string changeType)
        {
            // The user is checked before any connection is opened and is then passed to each
            // SetConfig call.
            if (string.IsNullOrEmpty(user))
                throw new ArgumentException("User cannot be null or empty", "user");

            string connString = GetMEConfigConnString();

            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                try
                {
                    conn.Open();

                    EnsureSmtpConfigSchema(conn);

                    // The repository shares this open connection, and all reads and writes below
                    // go through it; no catch clause exists, so a failed write propagates after
                    // the finally block closes the connection.
                    var repository = new MailEssentials.Configuration.Sections.SmtpConfigRepository(conn);
                    var historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(conn);

                    // Get current config before update (for history comparison)
                    var currentConfig = repository.GetAllConfig();

                    // Track how many are changed, and skip identical values
                    int changedCount = 0;
                    int skippedCount = 0;

                    foreach (DictionaryEntry entry in config)
                    {
                        // Keys are taken through ToString, and a null value becomes an empty
                        // string before any comparison.
                        string key = entry.Key.ToString();
                        string newValue = entry.Value?.ToString() ?? "";

                        // Get old value from current config (may be null/empty if key doesn't exist)
                        string oldValue = currentConfig.ContainsKey(key) ? (currentConfig[key] ?? "") : "";

                        // Normalize for comparison (trim whitespace)
                        string oldNormalized = (oldValue ?? "").Trim();
                        // Both sides are trimmed and compared ordinally, so case differences count
                        // as changes. For example, a stored "25" and an incoming " 25 " are equal
                        // and skipped, while "25" and "587" differ and the untrimmed new value is
                        // written. A key absent from the database with an empty or whitespace
                        // value also compares equal, so no row is created for it.
                        string newNormalized = (newValue ?? "").Trim();

                        // Only update if value actually changed
                        if (!string.Equals(oldNormalized, newNormalized, StringComparison.Ordinal))
                        {
                            // Counted before SetConfig runs, so the count includes a write that
                            // then throws.
                            changedCount++;
                            // Use SetConfig with changeType if provided
                            if (!string.IsNullOrEmpty(changeType))
                            {
                                // A change type is forwarded only when non-empty; null or empty
                                // falls back to the four-argument call.
                                repository.SetConfig(key, newValue, "string", user, changeType);
                            }
                            else
                            {
                                repository.SetConfig(key, newValue, "string", user);
                            }
                        }
                        else
                        {
                            // Changed plus skipped always equals config.Count, which the summary
                            // trace reports as Total.
                            skippedCount++;
                        }
                    }

                    // Log update summary
                    System.Diagnostics.Trace.WriteLine(string.Format("SetSmtpRelayConfig by {0}: Changed={1}, Skipped={2}, Total={3}", user, changedCount, skippedCount, config.Count), logCategory);
                }
                finally
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the default INI file path for SMTP configuration.
        /// </summary>
        /// <returns>Full path to the default INI file.</returns>
        public string GetDefaultSmtpIniPath()
        {
            // Delegates entirely to SmtpIniParser; no database access is involved.
            return MailEssentials.Configuration.Sections.SmtpIniParser.GetDefaultIniPath();
        }

        /// <summary>
        /// Checks if the default INI configuration file exists.
        /// </summary>
        /// <returns>True if the INI file exists, false otherwise.</returns>
        public bool SmtpIniFileExists()
        {
            // Delegates entirely to SmtpIniParser, which decides where the default file is looked
            // for.
            return MailEssentials.Configuration.Sections.SmtpIniParser.DefaultIniFileExists();
        }

        /// <summary>
        /// Imports SMTP configuration from an INI file.
        /// Compares with current database values and applies selected changes.
        /// </summary>
        /// <param name="iniFilePath">Full path to the INI file.</param>
        /// <param name="strategy">Import strategy: SelectiveByCategory or MergeStrategy.</param>
        /// <returns>Import result with details of changes made.</returns>
        public System.Collections.Hashtable ImportSmtpConfigFromIni(string iniFilePath, string strategy)
        {
            // On success the result holds Success, Message, the three key counts, Errors and
            // Warnings. On an exception it holds only Success, Message and Errors, so callers
            // should not expect the count keys to be present.
            System.Collections.Hashtable result = new System.Collections.Hashtable();

            try
            {
                MailEssentials.Configuration.Sections.ImportStrategy importStrategy;
                // Parsing ignores case, so "mergestrategy" also matches. A null, empty or unknown
                // name falls back to MergeStrategy, while a numeric string parses even if it
                // matches no defined member.
                if (!Enum.TryParse<MailEssentials.Configuration.Sections.ImportStrategy>(strategy, true, out importStrategy))
                {
                    importStrategy = MailEssentials.Configuration.Sections.ImportStrategy.MergeStrategy;
                }

                // Get current configuration
                System.Collections.Hashtable currentConfig = GetSmtpRelayConfig();

                // Perform import
                MailEssentials.Configuration.Sections.ImportResult importResult =
                    MailEssentials.Configuration.Sections.SmtpConfigImportService.ImportFromIniFile(
                        iniFilePath, currentConfig, importStrategy);

                // Build result hashtable
                result["Success"] = importResult.Success;
                result["Message"] = importResult.Message;
                result["KeysImported"] = importResult.KeysImported;
                result["KeysSkipped"] = importResult.KeysSkipped;
                result["KeysUpdated"] = importResult.KeysUpdated;
                // The error and warning lists are flattened into newline-separated strings so they
                // pass as plain values in the Hashtable.
                result["Errors"] = string.Join("\n", importResult.Errors.ToArray());
                result["Warnings"] = string.Join("\n", importResult.Warnings.ToArray());

                // If import was successful and we have config, save it
                if (importResult.Success && importResult.ImportedConfig != null)
                {
                    // Determine change type: INITIAL_IMPORT if first import, IMPORT otherwise
                    string changeType;
                    // Checked before SetSmtpRelayConfig writes anything, so it reflects the table
                    // as it was before this import. GetSmtpRelayConfig has already created
                    // smtp_config if it was missing, so a brand-new database counts as empty here.
                    bool isFirstImport = IsSmtpConfigEmpty();
                    if (isFirstImport)
                    {
                        changeType = "INITIAL_IMPORT";
                        System.Diagnostics.Trace.WriteLine("First-run import detected - using INITIAL_IMPORT change type", "RemotingHelperAntiSpam");
                    }
                    else
                    {
                        changeType = "IMPORT";
                    }

                    // Records the fixed user name "System (Import)". Because SetSmtpRelayConfig
                    // skips values that match after trimming, only keys that actually differ are
                    // written to the database. A failure during this save is caught below, and
                    // Success is then reported as false.
                    SetSmtpRelayConfig(importResult.ImportedConfig, "System (Import)", changeType);
                    // The suffix is appended only after the save returns without an exception.
                    result["Message"] = importResult.Message + " and saved to database.";
                }
            }
            catch (Exception ex)
            {
                result["Success"] = false;
                result["Message"] = "Import failed: " + ex.Message;
                result["Errors"] = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Previews what changes would be made by importing an INI file (dry-run).
        /// </summary>
        /// <param name="iniFilePath">Full path to the INI file.</param>
        /// <param name="strategy">Import strategy: SelectiveByCategory or MergeStrategy.</param>
        /// <returns>List of comparison items showing what would change.</returns>
        public System.Collections.Generic.List<System.Collections.Hashtable> PreviewSmtpImport(string iniFilePath, string strategy)
        {
            // A dry run that writes nothing: each comparison row is returned together with a
            // validation verdict for its final value.
            System.Collections.Generic.List<System.Collections.Hashtable> previewList = new System.Collections.Generic.List<System.Collections.Hashtable>();

            try
            {
                MailEssentials.Configuration.Sections.ImportStrategy importStrategy;
                if (!Enum.TryParse<MailEssentials.Configuration.Sections.ImportStrategy>(strategy, true, out importStrategy))
                {
                    importStrategy = MailEssentials.Configuration.Sections.ImportStrategy.MergeStrategy;
                }

                // Get current configuration
                System.Collections.Hashtable currentConfig = GetSmtpRelayConfig();

                // Get comparison preview
                System.Collections.Generic.List<MailEssentials.Configuration.Sections.ConfigComparisonItem> comparison =
                    MailEssentials.Configuration.Sections.SmtpConfigImportService.PreviewImport(
                        iniFilePath, currentConfig, importStrategy);

                string connString = GetMEConfigConnString();
                var connectivityTester = new MailEssentials.Configuration.Sections.SmtpConnectivityTester();

                // Convert to hashtable list with validation
                foreach (var item in comparison)
                {
                    // Rows with an empty final value skip validation and keep this default status.
                    string validationStatus = "&#10003; Valid"; // Default
                    string validationMessage = "";

                    // If there's a final value, validate it
                    if (!string.IsNullOrEmpty(item.FinalValue))
                    {
                        // Use ValidateConfigValue from connectivity tester
                        Dictionary<string, string> tempConfig = new Dictionary<string, string>();
                        tempConfig[item.Key] = item.FinalValue;

                        // Validate based on key type
                        MailEssentials.Configuration.Sections.SmtpConnectivityTester.TestResult validationResult =
                            connectivityTester.ValidateConfigValue(item.Key, item.FinalValue);

                        if (!validationResult.IsValid)
                        {
                            validationStatus = "&#10007; Invalid";
                            validationMessage = validationResult.Message;
                        }
                    }

                    // The array alternates field names and values; null values are replaced by
                    // empty strings before being passed to CreateHashtable.
                    previewList.Add(CreateHashtable(new object[]
                    {
                        "Key", item.Key,
                        "CurrentValue", item.CurrentValue ?? "",
                        "IniValue", item.IniValue ?? "",
                        "Action", item.Action,
                        "FinalValue", item.FinalValue ?? "",
                        "ValidationStatus", validationStatus,
                        "ValidationMessage", validationMessage
                    }));
                }
            }
            catch (Exception ex)
            {
                // Return error as a preview entry
                var errorEntry = new System.Collections.Hashtable();
                // Rows added before the failure stay in the list, and this ERROR row is appended
                // after them, with the message in CurrentValue and the full exception text in
                // ValidationMessage.
                errorEntry["Key"] = "ERROR";
                errorEntry["CurrentValue"] = ex.Message;
                errorEntry["IniValue"] = "";
                errorEntry["Action"] = "Error";
                errorEntry["FinalValue"] = "";
                errorEntry["ValidationStatus"] = "&#10007; Error";
                errorEntry["ValidationMessage"] = ex.ToString();
                previewList.Add(errorEntry);
            }

            return previewList;
        }

        /// <summary>
        /// Generates an INI file from current database configuration.
        /// </summary>
        /// <param name="targetPath">Target file path for the INI file.</param>
        /// <returns>Status message.</returns>
        public string GenerateSmtpIniFile(string targetPath)
        {
            // Does not call EnsureSmtpConfigSchema before handing the connection to the generator.
            // Failures come back as a string starting with "Error generating INI file:" instead of
            // an exception, so callers must inspect the returned text to tell success from
            // failure.
            try
            {
                string connString = GetMEConfigConnString();
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    conn.Open();
                    var generator = new MailEssentials.Configuration.Sections.SmtpIniFileGenerator(conn);
                    generator.GenerateIniFile(targetPath);
                    return "INI file generated successfully at: " + targetPath;
                }
            }
            catch (Exception ex)
            {
                return "Error generating INI file: " + ex.Message;
            }
        }

        // -----------------------------------------------------------
        // 🔹 Connectivity Testing Methods
        // -----------------------------------------------------------

        /// <summary>
        /// Tests all critical SMTP configuration parameters.
        /// Returns a list of test results for display in UI.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Hashtable> TestSmtpConfiguration()
        {
            // Reads the stored configuration into a dictionary, rewrites a relative logfile path
            // to an absolute one inside the smtprelay folder, and runs every connectivity test on
            // that copy. The database itself is never changed by this method.
            System.Collections.Generic.List<System.Collections.Hashtable> results = new System.Collections.Generic.List<System.Collections.Hashtable>();

            try
            {
                // Get current configuration
                string connString = GetMEConfigConnString();
                using (OleDbConnection conn = new OleDbConnection(connString))
                {
                    conn.Open();

                    var repository = new MailEssentials.Configuration.Sections.SmtpConfigRepository(conn);
                    var configDict = repository.GetAllConfig();

                    // Resolve logfile path: if it's a relative path, resolve against the smtprelay folder of the suite installation
                    try
                    {
                        // Prefer SuiteFolder, fall back to ProductFolder if it is not available.
                        string baseFolder = null;
                        // An exception from either folder lookup is treated the same as an empty
                        // result, so the product folder is tried next.
                        try { baseFolder = GetSuiteFolder(); } catch { baseFolder = null; }
                        if (string.IsNullOrWhiteSpace(baseFolder))
                        {
                            try { baseFolder = GetProductFolder(); } catch { baseFolder = null; }
                        }

                        // If the folder points to EmailSecurity, normalize up one level.
                        if (!string.IsNullOrWhiteSpace(baseFolder))
                        {
                            // Separators are trimmed so GetFileName returns the last folder name.
                            // For example, C:\Suite\EmailSecurity\ becomes C:\Suite\EmailSecurity,
                            // whose name matches EmailSecurity, so the base becomes C:\Suite.
                            string trimmed = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                            string nameOnly = Path.GetFileName(trimmed);
                            if (string.Equals(nameOnly, "EmailSecurity", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    DirectoryInfo parent = Directory.GetParent(trimmed);
                                    if (parent != null && !string.IsNullOrWhiteSpace(parent.FullName))
                                        baseFolder = parent.FullName;
                                }
                                catch { }
                            }
                        }

                        // With no base folder this is just the relative "smtprelay", but it is
                        // used below only when a base folder was found.
                        string smtprelayFolder = Path.Combine(baseFolder ?? string.Empty, "smtprelay");

                        if (configDict != null && configDict.ContainsKey("logfile"))
                        {
                            string logfilePath = configDict["logfile"];
                            if (!string.IsNullOrWhiteSpace(logfilePath))
                            {
                                // Surrounding whitespace and double quotes are removed. For
                                // example, "logs\relay.log" with base C:\Suite resolves to
                                // C:\Suite\smtprelay\logs\relay.log, and GetFullPath also
                                // collapses any .. segments in the path.
                                string logfilePathTrimmed = logfilePath.Trim().Trim('"');

                                // Rooted paths, and relative paths when no base folder is known,
                                // keep their original untrimmed value.
                                if (!Path.IsPathRooted(logfilePathTrimmed))
                                {
                                    if (!string.IsNullOrWhiteSpace(baseFolder))
                                    {
                                        // Resolve relative path against smtprelayFolder
                                        string resolvedPath = Path.Combine(smtprelayFolder, logfilePathTrimmed);
                                        string normalizedPath = Path.GetFullPath(resolvedPath);

                                        // Update the config dictionary with the resolved path for testing
                                        configDict["logfile"] = normalizedPath;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Continue with testing even if path resolution fails
                    }

                    // The tester receives the dictionary, including the resolved logfile path when
                    // one was computed.
                    var connectivityTester = new MailEssentials.Configuration.Sections.SmtpConnectivityTester();
                    var testResults = connectivityTester.TestAllConfiguration(configDict);

                    // Convert to UI-friendly format
                    foreach (var result in testResults)
                    {
                        // TestedAt is formatted with DateFormat so the time crosses the remoting
                        // boundary as a string.
                        results.Add(CreateHashtable(new object[]
                        {
                            "TestName", result.TestName,
                            "Success", result.Success,
                            "Message", result.Message,
                            "Details", result.Details ?? "",
                            "TestedAt", result.TestedAt.ToString(DateFormat)
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Return error as a test result
                var errorEntry = new System.Collections.Hashtable();
                // Results gathered before the failure remain in the list, and this single failed
                // row is appended after them.
                errorEntry["TestName"] = "Configuration Test";
                errorEntry["Success"] = false;
                errorEntry["Message"] = "Test failed";
                errorEntry["Details"] = ex.Message;
                errorEntry["TestedAt"] = DateTime.Now.ToString(DateFormat);
                results.Add(errorEntry);
            }

            return results;
        }

        /// <summary>
        /// Tests port availability for a specific IP address and port.
        /// </summary>
        public System.Collections.Hashtable TestSmtpPort(string address, int port)
        {
            // Returns the same five fields as a TestSmtpConfiguration row; null is passed as the
            // tester's third argument, and any exception becomes a failed Port Test entry.
            System.Collections.Hashtable result = new System.Collections.Hashtable();
            try
            {
                var connectivityTester = new MailEssentials.Configuration.Sections.SmtpConnectivityTester();
                var testResult = connectivityTester.TestPortAvailability(address, port, null);

                result["TestName"] = testResult.TestName;
                result["Success"] = testResult.Success;
                result["Message"] = testResult.Message;
                result["Details"] = testResult.Details ?? "";
                result["TestedAt"] = testResult.TestedAt.ToString(DateFormat);
            }
            catch (Exception ex)
            {
                result["TestName"] = "Port Test";
                result["Success"] = false;
                result["Message"] = "Port test failed";
                result["Details"] = ex.Message;
                result["TestedAt"] = DateTime.Now.ToString(DateFormat);
            }
            return result;
        }

        /// <summary>
        /// Tests certificate files for validity and accessibility.
        /// </summary>
        public System.Collections.Hashtable TestSmtpCertificate(string certPath, string keyPath)
        {
            // Returns the same five fields as a TestSmtpConfiguration row; any exception from the
            // tester becomes a failed Certificate Test entry instead of propagating.
            System.Collections.Hashtable result = new System.Collections.Hashtable();
            try
            {
                var connectivityTester = new MailEssentials.Configuration.Sections.SmtpConnectivityTester();
                var testResult = connectivityTester.TestCertificate(certPath, keyPath);

                result["TestName"] = testResult.TestName;
                result["Success"] = testResult.Success;
                result["Message"] = testResult.Message;
                result["Details"] = testResult.Details ?? "";
                result["TestedAt"] = testResult.TestedAt.ToString(DateFormat);
            }
            catch (Exception ex)
            {
                result["TestName"] = "Certificate Test";
                result["Success"] = false;
                result["Message"] = "Certificate test failed";
                result["Details"] = ex.Message;
                result["TestedAt"] = DateTime.Now.ToString(DateFormat);
            }
            return result;
        }

        // -----------------------------------------------------------
        // 🔹 History and Rollback Methods
        // -----------------------------------------------------------

        /// <summary>
        /// Gets SMTP configuration change history with optional filters.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Hashtable> GetSmtpConfigHistory(int limit, string startDate, string endDate, string user, string changeType)
        {
            // Empty date strings mean no bound on that side. DateTime.Parse uses the current
            // culture, and an unparseable date throws FormatException, which propagates because
            // this method has no catch clause. The limit, user and change type are passed through
            // unchanged.
            System.Collections.Generic.List<System.Collections.Hashtable> history = new System.Collections.Generic.List<System.Collections.Hashtable>();

            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                try
                {
                    conn.Open();

                    EnsureSmtpConfigSchema(conn);

                    var historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(conn);

                    // Parse date filters
                    DateTime? start = string.IsNullOrEmpty(startDate) ? (DateTime?)null : DateTime.Parse(startDate);
                    DateTime? end = string.IsNullOrEmpty(endDate) ? (DateTime?)null : DateTime.Parse(endDate);

                    // Get history entries
                    var entries = historyService.GetAllHistory(limit, start, end, user, changeType);

                    foreach (var entry in entries)
                    {
                        // ChangedDate is passed unformatted, unlike the test results; only
                        // ChangedBy and ChangeType get empty-string defaults, while OldValue and
                        // NewValue may be null.
                        history.Add(CreateHashtable(new object[]
                        {
                            "HistoryId", entry.ChangeId,
                            "ConfigKey", entry.ConfigKey,
                            "OldValue", entry.OldValue,
                            "NewValue", entry.NewValue,
                            "ModifiedDate", entry.ChangedDate,
                            "ModifiedBy", entry.ChangedBy ?? "",
                            "ChangeType", entry.ChangeType ?? ""
                        }));
                    }
                }
                finally
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

            return history;
        }

        /// <summary>
        /// Gets change history for a specific configuration key.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Hashtable> GetSmtpConfigHistoryForKey(string key, int limit)
        {
            // Uses the same row layout as GetSmtpConfigHistory, with entries limited to one key;
            // exceptions propagate after the connection is closed.
            System.Collections.Generic.List<System.Collections.Hashtable> history = new System.Collections.Generic.List<System.Collections.Hashtable>();

            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                try
                {
                    conn.Open();

                    EnsureSmtpConfigSchema(conn);

                    var historyService = new MailEssentials.Configuration.Sections.SmtpConfigHistoryService(conn);
                    var entries = historyService.GetHistory(key, limit);

                    foreach (var entry in entries)
                    {
                        history.Add(CreateHashtable(new object[]
                        {
                            "HistoryId", entry.ChangeId,
                            "ConfigKey", entry.ConfigKey,
                            "OldValue", entry.OldValue,
                            "NewValue", entry.NewValue,
                            "ModifiedDate", entry.ChangedDate,
                            "ModifiedBy", entry.ChangedBy ?? "",
                            "ChangeType", entry.ChangeType ?? ""
                        }));
                    }
                }
                finally
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

            return history;
        }

        /// <summary>
        /// Previews what a per-field rollback would change (dry-run).
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Hashtable> PreviewSmtpRollback(int historyId)
        {
            // A dry run that reuses the import comparison item type and writes nothing; exceptions
            // from the rollback service propagate to the caller after the connection closes.
            System.Collections.Generic.List<System.Collections.Hashtable> previewList = new System.Collections.Generic.List<System.Collections.Hashtable>();

            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                try
                {
                    conn.Open();

                    EnsureSmtpConfigSchema(conn);

                    var rollbackService = new MailEssentials.Configuration.Sections.SmtpConfigRollbackService(conn);
                    var comparison = rollbackService.PreviewRollback(historyId);

                    foreach (var item in comparison)
                    {
                        System.Collections.Hashtable ht = new System.Collections.Hashtable();
                        ht["Key"] = item.Key;
                        ht["CurrentValue"] = item.CurrentValue ?? "";
                        ht["TargetValue"] = item.IniValue ?? ""; // Using IniValue field for target value
                        ht["Action"] = item.Action;
                        ht["FinalValue"] = item.FinalValue ?? "";
                        previewList.Add(ht);
                    }
                }
                finally
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

            return previewList;
        }

        /// <summary>
        /// Rolls back a single field to its previous value.
        /// </summary>
        public System.Collections.Hashtable RollbackSmtpConfigField(int historyId, string reason, string user)
        {
            // The user check throws before any connection opens. Failures after that point are
            // caught into the result with Success false and an Errors entry, and KeysRestored and
            // KeysUnchanged are set only when the service call returns.
            if (string.IsNullOrEmpty(user))
                throw new ArgumentException("User cannot be null or empty", "user");

            System.Collections.Hashtable result = new System.Collections.Hashtable();

            string connString = GetMEConfigConnString();
            using (OleDbConnection conn = new OleDbConnection(connString))
            {
                try
                {
                    conn.Open();

                    EnsureSmtpConfigSchema(conn);

                    var rollbackService = new MailEssentials.Configuration.Sections.SmtpConfigRollbackService(conn);
                    var rollbackResult = rollbackService.RollbackSingleField(historyId, user, reason);

                    result["Success"] = rollbackResult.Success;
                    result["Message"] = rollbackResult.Message;
                    result["KeysRestored"] = rollbackResult.KeysRestored;
                    result["KeysUnchanged"] = rollbackResult.KeysUnchanged;
                }
                catch (Exception ex)
                {
                    result["Success"] = false;
                    result["Message"] = "Per-field rollback failed: " + ex.Message;
                    result["Errors"] = ex.ToString();
                }
                finally
                {
                    if (conn.State == System.Data.ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

            return result;
        }
    }
}
