using System;
using System.IO;
using Mono.Data.Sqlite;

namespace MailEssentials.ControlLists
{
    /// <summary>
    /// Base of the list handlers: opens the SQLite store of the setup type under the folder
    /// given to Init, creating its tables from schema/controllists.sql. The on/off switches
    /// that the filters read from the anti-spam configuration database are kept there.
    /// </summary>
    public abstract class ControlListDb : IDisposable
    {
        private string connectionString;
        private string folder;

        protected ControlListDb(SetupType setupType)
        {
            SetupType = setupType;
        }

        public SetupType SetupType { get; private set; }

        public static string StoreFileName(SetupType setupType)
        {
            switch (setupType)
            {
                case SetupType.MultiNodeSetup:
                case SetupType.SubNodeSetup:
                case SetupType.ManagementServer:
                    return "multinode.db";
                case SetupType.MEDataCollection:
                case SetupType.Firebird:
                    return "datacollection.db";
                default:
                    return "controllists.db";
            }
        }

        public void Init(string path)
        {
            folder = path;
            connectionString = Prepare(Path.Combine(path, StoreFileName(SetupType)));
        }

        /// <summary>
        /// Creates the store's tables when missing; returns its connection string.
        /// </summary>
        internal static string Prepare(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            string connString = "Data Source=" + file + ";Version=3;";
            string schema = Path.Combine(Path.GetDirectoryName(typeof(ControlListDb).Assembly.Location), "schema", "controllists.sql");
            using (var conn = new SqliteConnection(connString))
            {
                conn.Open();
                using (var cmd = new SqliteCommand(File.ReadAllText(schema), conn))
                    cmd.ExecuteNonQuery();
            }
            return connString;
        }

        protected SqliteConnection Open()
        {
            if (connectionString == null)
                throw new InvalidOperationException("Init was not called");
            var conn = new SqliteConnection(connectionString);
            conn.Open();
            return conn;
        }

        protected int Execute(string sql, params object[] values)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, values))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the statement once per row of values, all in one transaction.
        /// </summary>
        protected void ExecuteAll(string sql, System.Collections.Generic.IEnumerable<object[]> rows)
        {
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                foreach (object[] values in rows)
                    using (var cmd = Command(conn, sql, values))
                    {
                        cmd.Transaction = tx;
                        cmd.ExecuteNonQuery();
                    }
                tx.Commit();
            }
        }

        protected object Scalar(string sql, params object[] values)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, values))
                return cmd.ExecuteScalar();
        }

        /// <summary>
        /// A command whose values bind to @p0, @p1, ... in order.
        /// </summary>
        internal static SqliteCommand Command(SqliteConnection conn, string sql, object[] values)
        {
            var cmd = new SqliteCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Switches the filters read from the product's anti-spam configuration database, by
        /// table and column (single-row tables).
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> configSwitches = new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "gwl_enabled", new[] { "antispam2", "checkwhitelist" } },
            { "pwl_enabled", new[] { "tb_personal_wlbl", "pwl_enabled" } },
            { "pbl_enabled", new[] { "tb_personal_wlbl", "pbl_enabled" } },
            { "awl_enabled", new[] { "autowhitelistplugin", "enable_autowhitelist" } },
            { "awl_email_enabled", new[] { "autowhitelistplugin", "enable_autowhitelistfiltering" } },
            { "awl_limit", new[] { "autowhitelistplugin", "max_records" } },
            { "notperimetersmtp", new[] { "edt", "notperimetersmtp" } },
        };

        /// <summary>
        /// The anti-spam configuration database of the product whose data folder the handler
        /// was given: Antispam/config.mdb beside that folder, else config.mdb there; null when
        /// neither exists.
        /// </summary>
        private string ConfigDatabase
        {
            get
            {
                string product = Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd('/', '\\'));
                foreach (string file in new[] { Path.Combine(product, "Antispam", "config.mdb"), Path.Combine(product, "config.mdb") })
                    if (File.Exists(file))
                        return file;
                return null;
            }
        }

        /// <summary>The configuration database is opened as the Jet stand-in opens it (write-ahead log), so that both can be open at once.</summary>
        private static string ConfigConnectionString(string file)
        {
            return "Data Source=" + file + ";Version=3;Default Timeout=30;Journal Mode=WAL";
        }

        protected bool GetSetting(string name)
        {
            return Convert.ToInt32(GetSettingValue(name)) != 0;
        }

        private object GetSettingValue(string name)
        {
            string[] column;
            string config = ConfigDatabase;
            if (config == null || !configSwitches.TryGetValue(name, out column))
                return Scalar("SELECT value FROM settings WHERE name = @p0", name);
            using (var conn = new SqliteConnection(ConfigConnectionString(config)))
            using (var cmd = new SqliteCommand("SELECT " + column[1] + " FROM " + column[0], conn))
            {
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        protected void SetSetting(string name, int value)
        {
            string[] column;
            string config = ConfigDatabase;
            if (config == null || !configSwitches.TryGetValue(name, out column))
            {
                Execute("INSERT OR REPLACE INTO settings (name, value) VALUES (@p0, @p1)", name, value);
                return;
            }
            using (var conn = new SqliteConnection(ConfigConnectionString(config)))
            using (var cmd = Command(conn, "UPDATE " + column[0] + " SET " + column[1] + " = @p0", new object[] { value }))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            connectionString = null;
        }
    }
}
