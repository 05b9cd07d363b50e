using System;
using System.IO;
using Mono.Data.Sqlite;

namespace MailEssentials.ControlLists
{
    /// <summary>
    /// Base of the list handlers: opens the SQLite store of the setup type under the folder
    /// given to Init, creating its tables from schema/controllists.sql.
    /// </summary>
    public abstract class ControlListDb : IDisposable
    {
        private string connectionString;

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

        protected bool GetSetting(string name)
        {
            return Convert.ToInt32(Scalar("SELECT value FROM settings WHERE name = @p0", name)) != 0;
        }

        protected void SetSetting(string name, int value)
        {
            Execute("INSERT OR REPLACE INTO settings (name, value) VALUES (@p0, @p1)", name, value);
        }

        public void Dispose()
        {
            connectionString = null;
        }
    }
}
