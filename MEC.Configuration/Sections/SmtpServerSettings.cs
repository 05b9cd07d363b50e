using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// The SMTP relay settings as one object: loaded from the database, edited by the
    /// client, saved back (only changed values are written and recorded). It keeps the
    /// connection string, so it saves through a connection of its own.
    /// </summary>
    [Serializable]
    public class SmtpServerSettings
    {
        [NonSerialized]
        private OleDbConnection connection;
        private readonly string connectionString;
        private Hashtable loaded = new Hashtable(KeyComparer.Instance);

        public SmtpServerSettings(OleDbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
            connectionString = connection.ConnectionString;
            Values = new Hashtable(KeyComparer.Instance);
        }

        /// <summary>The settings, key to value.</summary>
        public Hashtable Values { get; private set; }

        public void LoadFromDatabase()
        {
            Dictionary<string, string> config = new SmtpConfigRepository(connection).GetAllConfig();
            loaded = new Hashtable(KeyComparer.Instance);
            Values = new Hashtable(KeyComparer.Instance);
            foreach (KeyValuePair<string, string> entry in config)
            {
                loaded[entry.Key] = entry.Value;
                Values[entry.Key] = entry.Value;
            }
        }

        public void SaveToDatabase(string user)
        {
            using (var conn = new OleDbConnection(connectionString))
            {
                conn.Open();
                var repository = new SmtpConfigRepository(conn);
                foreach (DictionaryEntry entry in Values)
                {
                    string value = Convert.ToString(entry.Value) ?? string.Empty;
                    if (!string.Equals(Convert.ToString(loaded[entry.Key]), value, StringComparison.Ordinal))
                        repository.SetConfig(entry.Key.ToString(), value, "string", user);
                }
            }
            loaded = new Hashtable(Values, KeyComparer.Instance);
        }

        /// <summary>
        /// Keys compared without regard to case; a type of this namespace, so that the settings
        /// pass the server's allow-list when a client sends them back.
        /// </summary>
        [Serializable]
        private sealed class KeyComparer : IEqualityComparer
        {
            public static readonly KeyComparer Instance = new KeyComparer();

            public new bool Equals(object x, object y)
            {
                return StringComparer.OrdinalIgnoreCase.Equals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
            }
        }
    }
}
