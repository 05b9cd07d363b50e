using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.Linq;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// Outcome of a rollback.
    /// </summary>
    [Serializable]
    public class RollbackResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int KeysRestored { get; set; }
        public int KeysUnchanged { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>Id of the first row of the backup taken before the rollback (0: none).</summary>
        public int BackupHistoryId { get; set; }
    }

    /// <summary>
    /// Undoes recorded changes of the SMTP relay settings: one change (the key gets its old
    /// value back), or every change from a history entry on (the configuration as it was
    /// before that change, after a backup of the current one). Backups are kept like
    /// snapshots, with change type BACKUP and their name in old_value.
    /// </summary>
    public class SmtpConfigRollbackService
    {
        public const string ChangeRollback = "ROLLBACK";

        private readonly OleDbConnection connection;
        private readonly SmtpConfigHistoryService history;
        private readonly SmtpConfigRepository repository;

        public SmtpConfigRollbackService(OleDbConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            this.connection = connection;
            history = new SmtpConfigHistoryService(connection);
            repository = new SmtpConfigRepository(connection);
        }

        /// <summary>
        /// What rolling back one change would do: Key, CurrentValue, IniValue (the value it
        /// goes back to), Action ("Restore" or "No Change") and FinalValue.
        /// </summary>
        public List<ConfigComparisonItem> PreviewRollback(int historyId)
        {
            SmtpConfigHistoryEntry entry = Change(historyId);
            Dictionary<string, string> current = repository.GetAllConfig();
            string currentValue;
            current.TryGetValue(entry.ConfigKey, out currentValue);
            string target = entry.OldValue ?? string.Empty;
            return new List<ConfigComparisonItem>
            {
                new ConfigComparisonItem
                {
                    Key = entry.ConfigKey,
                    CurrentValue = currentValue,
                    IniValue = target,
                    Action = string.Equals(currentValue ?? string.Empty, target, StringComparison.Ordinal) ? ConfigComparisonItem.ActionNoChange : ConfigComparisonItem.ActionRestore,
                    FinalValue = target
                }
            };
        }

        /// <summary>
        /// Gives the key of one change its old value back.
        /// </summary>
        public RollbackResult RollbackSingleField(int historyId, string user, string reason)
        {
            SmtpConfigHistoryEntry entry = Change(historyId);
            var result = new RollbackResult();
            Restore(new[] { entry }, user, result);
            result.Success = true;
            result.Message = string.Format("Setting {0} restored to its value before change {1}{2}", entry.ConfigKey, historyId, Reason(reason));
            Trace.WriteLine(result.Message + " by " + user, "SmtpConfig");
            return result;
        }

        /// <summary>
        /// Undoes every change from historyId on (rollbacks included), latest first, after
        /// backing up the current configuration: the settings it wrote are as before that change.
        /// </summary>
        public RollbackResult RollbackToHistoryId(int historyId, string user, string reason)
        {
            Change(historyId);
            var result = new RollbackResult();
            result.BackupHistoryId = CreateBackup("Before rollback to change " + historyId, user);
            if (result.BackupHistoryId == 0)
                result.Warnings.Add("The configuration is empty: no backup was taken");
            List<SmtpConfigHistoryEntry> changes = history.GetAllHistory(0, null, null, null, null)
                .Where(e => e.ChangeId >= historyId)
                .ToList();
            Restore(changes, user, result);
            result.Success = true;
            result.Message = string.Format("{0} change(s) from change {1} on undone{2}", changes.Count, historyId, Reason(reason));
            Trace.WriteLine(result.Message + " by " + user, "SmtpConfig");
            return result;
        }

        /// <summary>
        /// Saves the current configuration as a named backup; returns the id of its first row
        /// (0 when the configuration is empty).
        /// </summary>
        public int CreateBackup(string name, string user)
        {
            DateTime date = history.SaveCopy(user, SmtpConfigHistoryService.ChangeBackup, name);
            return history.Read("SELECT change_id, config_key, old_value, new_value, changed_date, changed_by, change_type FROM smtp_config_history WHERE change_type = ? AND changed_date >= ? AND changed_date < ? ORDER BY change_id",
                SmtpConfigHistoryService.ChangeBackup, date, date.AddSeconds(1)).Select(e => e.ChangeId).FirstOrDefault();
        }

        private void Restore(IEnumerable<SmtpConfigHistoryEntry> changes, string user, RollbackResult result)
        {
            var restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SmtpConfigHistoryEntry entry in changes)
            {
                Dictionary<string, string> current = repository.GetAllConfig();
                string currentValue;
                current.TryGetValue(entry.ConfigKey, out currentValue);
                string target = entry.OldValue ?? string.Empty;
                if (string.Equals(currentValue ?? string.Empty, target, StringComparison.Ordinal))
                {
                    if (!restored.Contains(entry.ConfigKey))
                        result.KeysUnchanged++;
                    continue;
                }
                repository.SetConfig(entry.ConfigKey, target, "string", user, ChangeRollback);
                if (restored.Add(entry.ConfigKey))
                    result.KeysRestored++;
            }
        }

        private SmtpConfigHistoryEntry Change(int historyId)
        {
            SmtpConfigHistoryEntry entry = history.GetEntry(historyId);
            if (entry == null || entry.ChangeType == SmtpConfigHistoryService.ChangeSnapshot || entry.ChangeType == SmtpConfigHistoryService.ChangeBackup)
                throw new ArgumentException("No change with id " + historyId, "historyId");
            return entry;
        }

        private static string Reason(string reason)
        {
            return string.IsNullOrEmpty(reason) ? string.Empty : " (" + reason + ")";
        }
    }
}
