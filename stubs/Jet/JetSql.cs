// Stand-in for the Jet/Access database engine that OleDb, the Access ODBC driver and ADOX reach:
// the shared part of stubs/Jet. The .mdb file named in a connection string is opened as a SQLite
// database through Mono.Data.Sqlite, and the Jet SQL forms the code sends are turned into SQLite SQL.
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Jet
{
    internal static class JetSql
    {
        /// <summary>The database file of a Jet connection string ("Data Source" or "Dbq"), as a Unix path.</summary>
        internal static string FileOf(string connectionString)
        {
            foreach (string part in (connectionString ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                    continue;
                string key = part.Substring(0, eq).Trim();
                if (key.Equals("Data Source", StringComparison.OrdinalIgnoreCase) || key.Equals("Dbq", StringComparison.OrdinalIgnoreCase))
                    return Resolve(part.Substring(eq + 1).Trim().Trim('"'));
            }
            throw new ArgumentException("The connection string names no database file.");
        }

        /// <summary>Backslashes become slashes; a name that differs only in case from an existing one is taken as that one, as on Windows.</summary>
        internal static string Resolve(string path)
        {
            path = path.Replace('\\', '/');
            if (File.Exists(path) || !path.StartsWith("/"))
                return path;
            string found = "/";
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(found, name);
                if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(found))
                {
                    foreach (string entry in Directory.GetFileSystemEntries(found))
                        if (string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
                            next = entry;
                }
                found = next;
            }
            return found;
        }

        internal static SqliteConnection Open(string file)
        {
            // Jet lets one connection write while another reads: write-ahead logging does the same here.
            var connection = new SqliteConnection("Data Source=" + file + ";Version=3;BinaryGUID=False;Default Timeout=30;Journal Mode=WAL");
            connection.Open();
            return connection;
        }

        static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex UpdateJoin = new Regex(@"^\s*UPDATE\s+(\S+)\s+INNER\s+JOIN\s+(\S+)\s+ON\s+(.+?)\s+SET\s+(.+?)\s+WHERE\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Counter = new Regex(@"\bCOUNTER\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Jet binds parameters by position: each "?" or "@name" marker takes the next parameter.
        /// The markers become @p0, @p1, ... ; @@IDENTITY, TOP n, UPDATE ... INNER JOIN and the
        /// COUNTER column type become their SQLite forms.
        /// </summary>
        internal static string Translate(string sql, out int markers)
        {
            var text = new StringBuilder();
            markers = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    int end = sql.IndexOf(c == '[' ? ']' : c, i + 1);
                    if (end < 0)
                        end = sql.Length - 1;
                    text.Append(sql, i, end - i + 1);
                    i = end;
                }
                else if (c == '?')
                {
                    text.Append("@p").Append(markers++);
                }
                else if (c == '@')
                {
                    bool system = i + 1 < sql.Length && sql[i + 1] == '@';
                    int start = system ? i + 2 : i + 1, end = start;
                    while (end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_'))
                        end++;
                    string name = sql.Substring(start, end - start);
                    if (system)
                        text.Append(name.Equals("IDENTITY", StringComparison.OrdinalIgnoreCase) ? "last_insert_rowid()" : sql.Substring(i, end - i));
                    else if (name.Length > 0)
                        text.Append("@p").Append(markers++);
                    else
                        text.Append(c);
                    i = end - 1;
                }
                else
                {
                    text.Append(c);
                }
            }

            string result = text.ToString();
            Match m = Top.Match(result);
            if (m.Success)
                result = "SELECT " + m.Groups[2].Value + " LIMIT " + m.Groups[1].Value;
            m = UpdateJoin.Match(result);
            if (m.Success)
            {
                // SQLite has no UPDATE ... JOIN and no table names in SET: the join becomes a correlated EXISTS.
                string table = m.Groups[1].Value, bare = table.Trim('[', ']');
                string set = Regex.Replace(m.Groups[4].Value, @"(\[" + Regex.Escape(bare) + @"\]|\b" + Regex.Escape(bare) + @")\.", "", RegexOptions.IgnoreCase);
                result = "UPDATE " + table + " SET " + set + " WHERE EXISTS (SELECT 1 FROM " + m.Groups[2].Value +
                         " WHERE (" + m.Groups[3].Value + ") AND (" + m.Groups[5].Value + "))";
            }
            if (result.TrimStart().StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase))
                result = Counter.Replace(result, "INTEGER");
            return result;
        }

        /// <summary>Jet has no 64-bit integers for counts, identities and long columns: such values come back as Int32 when they fit.</summary>
        internal static object FromDb(object value)
        {
            if (value is long l && l >= int.MinValue && l <= int.MaxValue)
                return (int)l;
            return value;
        }

        /// <summary>The "Tables" and "Indexes" schema collections, with the columns OleDb gives them.</summary>
        internal static DataTable Schema(SqliteConnection connection, string collection, string[] restrictions)
        {
            bool tables = string.Equals(collection, "Tables", StringComparison.OrdinalIgnoreCase);
            if (!tables && !string.Equals(collection, "Indexes", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The requested collection (" + collection + ") is not defined.");

            var result = new DataTable(tables ? "Tables" : "Indexes");
            foreach (string column in tables
                         ? new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" }
                         : new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "INDEX_NAME", "TABLE_NAME" })
                result.Columns.Add(column, typeof(string));

            using (var command = connection.CreateCommand())
            {
                command.CommandText = tables
                    ? "SELECT name, 'TABLE' FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"
                    : "SELECT name, tbl_name FROM sqlite_master WHERE type = 'index'";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = reader.GetString(0), second = reader.GetString(1);
                        if (tables && restrictions != null &&
                            ((restrictions.Length > 2 && restrictions[2] != null && !restrictions[2].Equals(name, StringComparison.OrdinalIgnoreCase)) ||
                             (restrictions.Length > 3 && restrictions[3] != null && restrictions[3] != second)))
                            continue;
                        result.Rows.Add(DBNull.Value, DBNull.Value, name, second);
                    }
                }
            }
            return result;
        }
    }
}
