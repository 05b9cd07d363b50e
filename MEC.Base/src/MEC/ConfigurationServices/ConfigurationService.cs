using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace MEC.ConfigurationServices
{
    /// <summary>
    /// The rules database: rules addressed as "Rule://&lt;table&gt;/&lt;key&gt;", each with
    /// named values and value lists, kept in rules.db (SQLite) under the folder given to Init.
    /// The file is created from schema/rules.sql when missing.
    /// </summary>
    public class ConfigurationService : MarshalByRefObject, IRuleDb
    {
        public const string DatabaseFileName = "rules.db";
        private const string RulePrefix = "Rule://";

        private static readonly object instanceLock = new object();
        private static ConfigurationService instance;

        private readonly object initLock = new object();
        private string connectionString;

        /// <summary>
        /// The one rules database of this process.
        /// </summary>
        public static ConfigurationService CreateInstance()
        {
            // The lock makes concurrent first callers share one instance instead of each creating
            // its own.
            lock (instanceLock)
            {
                if (instance == null)
                    instance = new ConfigurationService();
                return instance;
            }
        }

        /// <summary>
        /// A null lease keeps this remoted object alive for as long as the process runs, so remote
        /// clients never find it collected.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Takes the rule database access of a caller that brings its own (before Init).
        /// </summary>
        public void PreInit(MEC.Configuration.Base.IGfidbWrapper wrapper)
        {
            GfidbWrapper = wrapper;
        }

        public MEC.Configuration.Base.IGfidbWrapper GfidbWrapper { get; private set; }

        /// <summary>
        /// Opens the rules database under folder (null: the ProductPath setting, else the
        /// program's folder), creating it from the schema when missing.
        /// </summary>
        public bool Init(string folder)
        {
            // The folder falls back in order: the argument, then the ProductPath app setting, then
            // the program's base directory.
            if (string.IsNullOrEmpty(folder))
                folder = ConfigurationManager.AppSettings["ProductPath"];
            if (string.IsNullOrEmpty(folder))
                folder = AppDomain.CurrentDomain.BaseDirectory;

            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, DatabaseFileName);
            string connString = "Data Source=" + file + ";Version=3;";
            // The lock keeps two Init calls in this process from both running the schema script on
            // a new file.
            lock (initLock)
            {
                if (!File.Exists(file))
                {
                    // The schema is read from the folder of this assembly, not from the database
                    // folder.
                    string schema = Path.Combine(Path.GetDirectoryName(typeof(ConfigurationService).Assembly.Location), "schema", "rules.sql");
                    using (var conn = new SqliteConnection(connString))
                    {
                        conn.Open();
                        using (var cmd = new SqliteCommand(File.ReadAllText(schema), conn))
                            cmd.ExecuteNonQuery();
                    }
                }
                // Set only after the schema ran, so a failed creation leaves it null and the next
                // Open tries Init again.
                connectionString = connString;
            }
            return true;
        }

        private SqliteConnection Open()
        {
            // Open works without an earlier Init; each call returns a new open connection that the
            // caller disposes.
            if (connectionString == null)
                Init(null);
            var conn = new SqliteConnection(connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Reads one rule; null when the database holds no such rule.
        /// </summary>
        public IRule Read(string rulePath)
        {
            string table, key;
            ParsePath(rulePath, out table, out key);
            using (var conn = Open())
                return Load(conn, table, key);
        }

        /// <summary>
        /// Enumerates the rules of a table whose keys start with keyPrefix ("" for all).
        /// </summary>
        public IEnumRules EnumRules(string keyPrefix, string table)
        {
            var rules = new List<IRule>();
            using (var conn = Open())
            {
                var keys = new List<string>();
                // substr compares the prefix literally, so "%" or "_" in it match only themselves;
                // an empty prefix matches every key.
                using (var cmd = new SqliteCommand("SELECT rulekey FROM rules WHERE tbl = @tbl AND substr(rulekey, 1, length(@prefix)) = @prefix ORDER BY rulekey", conn))
                {
                    cmd.Parameters.AddWithValue("@tbl", table);
                    cmd.Parameters.AddWithValue("@prefix", keyPrefix ?? string.Empty);
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                            keys.Add(reader.GetString(0));
                }
                // The keys are gathered and the reader closed first, because Load runs its own
                // commands on this connection.
                foreach (string key in keys)
                    rules.Add(Load(conn, table, key));
            }
            return new EnumRules(rules);
        }

        /// <summary>
        /// Raises the update sequence number so that readers drop what they cached.
        /// </summary>
        public void TriggerUSNUpdate()
        {
            using (var conn = Open())
            using (var cmd = new SqliteCommand("UPDATE dbinfo SET value = value + 1 WHERE name = @name", conn))
            {
                // The row is named by the enum member's name; when no such row exists nothing
                // changes and no error is raised.
                cmd.Parameters.AddWithValue("@name", DbField.USN.ToString());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A database-wide value, boxed as int.
        /// </summary>
        public object GetDBValue(DbField field)
        {
            using (var conn = Open())
            using (var cmd = new SqliteCommand("SELECT value FROM dbinfo WHERE name = @name", conn))
            {
                cmd.Parameters.AddWithValue("@name", field.ToString());
                // With no matching row ExecuteScalar gives null, which Convert.ToInt32 turns into
                // 0.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        private static void ParsePath(string rulePath, out string table, out string key)
        {
            if (rulePath == null || !rulePath.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Not a rule path: " + rulePath, "rulePath");
            string rest = rulePath.Substring(RulePrefix.Length);
            int slash = rest.IndexOf('/');
            if (slash <= 0)
                throw new ArgumentException("Not a rule path: " + rulePath, "rulePath");
            table = rest.Substring(0, slash);
            key = rest.Substring(slash + 1);
        }

        private static Rule Load(SqliteConnection conn, string table, string key)
        {
            using (var cmd = new SqliteCommand("SELECT tbl, rulekey FROM rules WHERE tbl = @tbl AND rulekey = @key", conn))
            {
                cmd.Parameters.AddWithValue("@tbl", table);
                cmd.Parameters.AddWithValue("@key", key);
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        return null;
                    // The table and key are taken as stored, and the stored spelling is used for
                    // the queries and the path that follow.
                    table = reader.GetString(0);
                    key = reader.GetString(1);
                }
            }

            // Names are matched without case; of two rows differing only in case, the later one
            // read wins.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqliteCommand("SELECT name, type, value FROM rule_values WHERE tbl = @tbl AND rulekey = @key", conn))
            {
                cmd.Parameters.AddWithValue("@tbl", table);
                cmd.Parameters.AddWithValue("@key", key);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        values[reader.GetString(0)] = Typed(reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2));
            }

            var lists = new Dictionary<string, RuleValueList>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqliteCommand("SELECT list, row, name, type, value FROM rule_list_values WHERE tbl = @tbl AND rulekey = @key ORDER BY list, row", conn))
            {
                cmd.Parameters.AddWithValue("@tbl", table);
                cmd.Parameters.AddWithValue("@key", key);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        RuleValueList list;
                        if (!lists.TryGetValue(reader.GetString(0), out list))
                            lists[reader.GetString(0)] = list = new RuleValueList();
                        // Rows are placed by their stored index; Set fills any gap with empty
                        // rows.
                        list.Set(reader.GetInt32(1), reader.GetString(2), Typed(reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
                    }
            }
            return new Rule(RulePrefix + table + "/" + key, values, lists);
        }

        /// <summary>
        /// Values are stored as text with a type letter: i int, b bool (1/0), s string.
        /// </summary>
        private static object Typed(string type, string value)
        {
            // A stored NULL stays null whatever its type letter.
            if (value == null)
                return null;
            switch (type)
            {
                case "i":
                    // Text that is not an int throws FormatException or OverflowException, which
                    // aborts the whole Load.
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case "b":
                    // Only "1" and "true" in any case read as true; "0", "yes" and anything else
                    // are false.
                    return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                default:
                    return value;
            }
        }
    }
}
