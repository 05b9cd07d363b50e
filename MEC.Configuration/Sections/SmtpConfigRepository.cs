using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// The SMTP relay settings (table smtp_config: one value per key); every change is
    /// recorded in smtp_config_history with the old and new value.
    /// </summary>
    public class SmtpConfigRepository
    {
        public const string ChangeInsert = "INSERT";
        public const string ChangeUpdate = "UPDATE";

        private readonly OleDbConnection connection;

        /// <summary>
        /// The connection must already be open when a method is called; this class never opens or
        /// closes it.
        /// </summary>
        public SmtpConfigRepository(OleDbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
        }

        /// <summary>
        /// Every key with its value (keys compared without case).
        /// </summary>
        public Dictionary<string, string> GetAllConfig()
        {
            var config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new OleDbCommand("SELECT config_key, config_value FROM smtp_config", connection))
            using (OleDbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    config[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader[1], CultureInfo.InvariantCulture);
            }
            return config;
        }

        public void SetConfig(string key, string value, string valueType, string user)
        {
            SetConfig(key, value, valueType, user, null);
        }

        /// <summary>
        /// Writes one value and records the change (changeType, else INSERT for a new key and
        /// UPDATE for an existing one), both or neither.
        /// </summary>
        public void SetConfig(string key, string value, string valueType, string user, string changeType)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("The key cannot be empty", "key");
            // One timestamp is used for both the setting row and its history entry.
            DateTime now = SmtpConfigHistoryService.Now();
            // The transaction makes the value and its history entry land together or not at all.
            OleDbTransaction tx = connection.BeginTransaction();
            try
            {
                object oldValue;
                bool exists;
                // OLE DB binds the "?" placeholders by position, not by name, so parameters must
                // be added in placeholder order.
                using (var cmd = new OleDbCommand("SELECT config_value FROM smtp_config WHERE config_key = ?", connection, tx))
                {
                    cmd.Parameters.AddWithValue("@config_key", key);
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        exists = reader.Read();
                        // oldValue is null both for a new key and for a stored NULL.
                        oldValue = exists && !reader.IsDBNull(0) ? reader[0] : null;
                    }
                }

                // Both statements list config_key last, so the same five parameters in the same
                // order serve either one.
                string sql = exists
                    ? "UPDATE smtp_config SET config_value = ?, value_type = ?, modified_date = ?, modified_by = ? WHERE config_key = ?"
                    : "INSERT INTO smtp_config (config_value, value_type, modified_date, modified_by, config_key) VALUES (?, ?, ?, ?, ?)";
                using (var cmd = new OleDbCommand(sql, connection, tx))
                {
                    cmd.Parameters.AddWithValue("@config_value", (object)value ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@value_type", (object)valueType ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@modified_date", now);
                    cmd.Parameters.AddWithValue("@modified_by", (object)user ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@config_key", key);
                    cmd.ExecuteNonQuery();
                }

                SmtpConfigHistoryService.AddHistory(connection, tx, key, oldValue == null ? null : Convert.ToString(oldValue, CultureInfo.InvariantCulture),
                    value, now, user, string.IsNullOrEmpty(changeType) ? (exists ? ChangeUpdate : ChangeInsert) : changeType);
                tx.Commit();
            }
            catch
            {
                // The original exception is rethrown after rolling back.
                tx.Rollback();
                throw;
            }
        }
    }
}
