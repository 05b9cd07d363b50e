using System;
using System.Collections.Generic;
using System.Data.OleDb;

namespace ContentSecurity.EDB2RDB
{
    public interface IGFIDB
    {
        void Open(int flags, string connectionString);
        void Close();
    }

    public interface IGFIRULE
    {
        /// <summary>The rule's value of a column (ID, NAME, DATE, TYPE, ...).</summary>
        object GetValue(string name);
    }

    public interface IEnumLANDETRORules
    {
        /// <summary>Hands out the next rule; fetched is 0 once the list is exhausted.</summary>
        void Next(uint count, ref GFIRULEEDB rule, ref uint fetched);
    }

    /// <summary>One rule row of the exploit database.</summary>
    public class GFIRULEEDB : IGFIRULE
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal GFIRULEEDB(OleDbDataReader reader)
        {
            for (var i = 0; i < reader.FieldCount; i++)
                _values[reader.GetName(i)] = reader[i];
        }

        public object GetValue(string name) => _values.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>
    /// The exploit rule database (exploitdb.mdb, table rules: ID, NAME, DATE, TYPE, PARENT),
    /// opened by its file path.
    /// </summary>
    public class GFIDBEDBClass : IGFIDB
    {
        private OleDbConnection _conn;

        public void Open(int flags, string connectionString)
        {
            _conn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + connectionString);
            _conn.Open();
        }

        public void Close()
        {
            _conn?.Close();
            _conn = null;
        }

        /// <summary>The rules of one type (e.g. "emailexploit"), under the parent named, or all parents for "".</summary>
        public object EnumRules(string parent, string type)
        {
            if (_conn == null)
                throw new InvalidOperationException("The exploit database is not open");
            var rules = new Queue<GFIRULEEDB>();
            var sql = string.IsNullOrEmpty(parent)
                ? "SELECT [ID], [NAME], [DATE], [TYPE] FROM [rules] WHERE [TYPE] = ? ORDER BY [ID]"
                : "SELECT [ID], [NAME], [DATE], [TYPE] FROM [rules] WHERE [TYPE] = ? AND [PARENT] = ? ORDER BY [ID]";
            using (var cmd = new OleDbCommand(sql, _conn))
            {
                cmd.Parameters.Add(new OleDbParameter("type", type));
                if (!string.IsNullOrEmpty(parent))
                    cmd.Parameters.Add(new OleDbParameter("parent", parent));
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        rules.Enqueue(new GFIRULEEDB(reader));
                }
            }
            return new RuleList(rules);
        }

        private class RuleList : IEnumLANDETRORules
        {
            private readonly Queue<GFIRULEEDB> _rules;

            public RuleList(Queue<GFIRULEEDB> rules) { _rules = rules; }

            public void Next(uint count, ref GFIRULEEDB rule, ref uint fetched)
            {
                rule = _rules.Count > 0 ? _rules.Dequeue() : null;
                fetched = rule == null ? 0u : 1u;
            }
        }
    }
}
