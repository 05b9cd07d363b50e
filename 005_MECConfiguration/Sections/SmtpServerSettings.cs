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
        private Hashtable loaded = new Hashtable(StringComparer.OrdinalIgnoreCase);

        public SmtpServerSettings(OleDbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
            connectionString = connection.ConnectionString;
            Values = new Hashtable(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The settings, key to value.</summary>
        public Hashtable Values { get; private set; }

        public void LoadFromDatabase()
        {
            Dictionary<string, string> config = new SmtpConfigRepository(connection).GetAllConfig();
            loaded = new Hashtable(StringComparer.OrdinalIgnoreCase);
            Values = new Hashtable(StringComparer.OrdinalIgnoreCase);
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
            loaded = new Hashtable(Values, StringComparer.OrdinalIgnoreCase);
        }
    }
}
