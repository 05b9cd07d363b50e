using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// One recorded change of an SMTP relay setting.
    /// </summary>
    [Serializable]
    public class SmtpConfigHistoryEntry
    {
        public int ChangeId { get; set; }
        public string ConfigKey { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public DateTime ChangedDate { get; set; }
        public string ChangedBy { get; set; }
        public string ChangeType { get; set; }
    }

    /// <summary>
    /// A saved copy of the whole SMTP relay configuration.
    /// </summary>
    [Serializable]
    public class SnapshotInfo
    {
        public DateTime SnapshotDate { get; set; }
        public string CreatedBy { get; set; }
        public int EntryCount { get; set; }
    }

    /// <summary>
    /// The change history of the SMTP relay settings (smtp_config_history), and snapshots:
    /// a snapshot is kept in the same table as one row per key (new_value = the value), all
    /// with the snapshot's time (to the second) and change type SNAPSHOT. Snapshot and backup
    /// rows are not changes, so the history lists leave them out.
    /// </summary>
    public class SmtpConfigHistoryService
    {
        public const string ChangeSnapshot = "SNAPSHOT";
        public const string ChangeBackup = "BACKUP";

        private const string HistoryColumns = "SELECT change_id, config_key, old_value, new_value, changed_date, changed_by, change_type FROM smtp_config_history";

        private readonly OleDbConnection connection;

        public SmtpConfigHistoryService(OleDbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
        }

        /// <summary>
        /// The time stored with a change: now, to the second (as the database keeps it).
        /// </summary>
        internal static DateTime Now()
        {
            DateTime now = DateTime.Now;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
        }

        internal static void AddHistory(OleDbConnection connection, OleDbTransaction tx, string key, string oldValue, string newValue, DateTime date, string user, string changeType)
        {
            using (var cmd = new OleDbCommand("INSERT INTO smtp_config_history (config_key, old_value, new_value, changed_date, changed_by, change_type) VALUES (?, ?, ?, ?, ?, ?)", connection, tx))
            {
                cmd.Parameters.AddWithValue("@config_key", key);
                cmd.Parameters.AddWithValue("@old_value", (object)oldValue ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@new_value", (object)newValue ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@changed_date", date);
                cmd.Parameters.AddWithValue("@changed_by", (object)user ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@change_type", (object)changeType ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The latest changes first, at most limit (0 or less: all), filtered by date range,
        /// user and change type where given.
        /// </summary>
        public List<SmtpConfigHistoryEntry> GetAllHistory(int limit, DateTime? startDate, DateTime? endDate, string user, string changeType)
        {
            IEnumerable<SmtpConfigHistoryEntry> entries = Changes(Read(HistoryColumns + " ORDER BY change_id DESC"));
            if (startDate.HasValue)
                entries = entries.Where(e => e.ChangedDate >= startDate.Value);
            if (endDate.HasValue)
                entries = entries.Where(e => e.ChangedDate <= endDate.Value);
            if (!string.IsNullOrEmpty(user))
                entries = entries.Where(e => string.Equals(e.ChangedBy, user, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(changeType))
                entries = entries.Where(e => string.Equals(e.ChangeType, changeType, StringComparison.OrdinalIgnoreCase));
            return Limit(entries, limit);
        }

        /// <summary>
        /// The latest changes of one key first, at most limit (0 or less: all).
        /// </summary>
        public List<SmtpConfigHistoryEntry> GetHistory(string key, int limit)
        {
            return Limit(Changes(Read(HistoryColumns + " WHERE config_key = ? ORDER BY change_id DESC", key)), limit);
        }

        /// <summary>
        /// One change by id; null when there is none.
        /// </summary>
        public SmtpConfigHistoryEntry GetEntry(int changeId)
        {
            return Read(HistoryColumns + " WHERE change_id = ?", changeId).FirstOrDefault();
        }

        /// <summary>
        /// Saves the current configuration as a snapshot; returns its time.
        /// </summary>
        public DateTime CreateSnapshot(string user)
        {
            return SaveCopy(user, ChangeSnapshot, null);
        }

        /// <summary>
        /// Saves the current configuration under a change type (SNAPSHOT or BACKUP, the
        /// latter with its name in old_value); returns its time. A later copy waits for the
        /// next second, so each copy has its own time.
        /// </summary>
        internal DateTime SaveCopy(string user, string changeType, string name)
        {
            DateTime date = Now();
            while (Read(HistoryColumns + " WHERE changed_date >= ? AND changed_date < ? AND (change_type = ? OR change_type = ?)", date, date.AddSeconds(1), ChangeSnapshot, ChangeBackup).Count > 0)
            {
                System.Threading.Thread.Sleep(200);
                date = Now();
            }
            Dictionary<string, string> config = new SmtpConfigRepository(connection).GetAllConfig();
            OleDbTransaction tx = connection.BeginTransaction();
            try
            {
                foreach (KeyValuePair<string, string> entry in config)
                    AddHistory(connection, tx, entry.Key, name, entry.Value, date, user, changeType);
                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
            return date;
        }

        /// <summary>
        /// The snapshots, latest first, at most limit (0 or less: all).
        /// </summary>
        public List<SnapshotInfo> GetAllSnapshots(int limit)
        {
            List<SnapshotInfo> snapshots = Read(HistoryColumns + " WHERE change_type = ? ORDER BY change_id DESC", ChangeSnapshot)
                .GroupBy(e => e.ChangedDate)
                .Select(g => new SnapshotInfo { SnapshotDate = g.Key, CreatedBy = g.First().ChangedBy, EntryCount = g.Count() })
                .OrderByDescending(s => s.SnapshotDate)
                .ToList();
            return limit > 0 ? snapshots.Take(limit).ToList() : snapshots;
        }

        /// <summary>
        /// The configuration saved in the snapshot of that time (to the second).
        /// </summary>
        public Dictionary<string, string> GetSnapshot(DateTime snapshotDate)
        {
            DateTime from = Second(snapshotDate);
            var config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (SmtpConfigHistoryEntry entry in Read(HistoryColumns + " WHERE change_type = ? AND changed_date >= ? AND changed_date < ?", ChangeSnapshot, from, from.AddSeconds(1)))
                config[entry.ConfigKey] = entry.NewValue ?? string.Empty;
            return config;
        }

        /// <summary>
        /// Deletes the snapshot of that time; false when there is none.
        /// </summary>
        public bool DeleteSnapshot(DateTime snapshotDate)
        {
            DateTime from = Second(snapshotDate);
            using (var cmd = new OleDbCommand("DELETE FROM smtp_config_history WHERE change_type = ? AND changed_date >= ? AND changed_date < ?", connection))
            {
                cmd.Parameters.AddWithValue("@change_type", ChangeSnapshot);
                cmd.Parameters.AddWithValue("@from", from);
                cmd.Parameters.AddWithValue("@to", from.AddSeconds(1));
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        private static DateTime Second(DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
        }

        private static IEnumerable<SmtpConfigHistoryEntry> Changes(IEnumerable<SmtpConfigHistoryEntry> entries)
        {
            return entries.Where(e => e.ChangeType != ChangeSnapshot && e.ChangeType != ChangeBackup);
        }

        private static List<SmtpConfigHistoryEntry> Limit(IEnumerable<SmtpConfigHistoryEntry> entries, int limit)
        {
            return (limit > 0 ? entries.Take(limit) : entries).ToList();
        }

        internal List<SmtpConfigHistoryEntry> Read(string sql, params object[] values)
        {
            var entries = new List<SmtpConfigHistoryEntry>();
            using (var cmd = new OleDbCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(new SmtpConfigHistoryEntry
                        {
                            ChangeId = Convert.ToInt32(reader["change_id"]),
                            ConfigKey = Text(reader, "config_key"),
                            OldValue = Text(reader, "old_value"),
                            NewValue = Text(reader, "new_value"),
                            ChangedDate = reader.IsDBNull(reader.GetOrdinal("changed_date")) ? DateTime.MinValue : Convert.ToDateTime(reader["changed_date"], CultureInfo.InvariantCulture),
                            ChangedBy = Text(reader, "changed_by"),
                            ChangeType = Text(reader, "change_type")
                        });
                    }
                }
            }
            return entries;
        }

        private static string Text(OleDbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader[ordinal], CultureInfo.InvariantCulture);
        }
    }
}
