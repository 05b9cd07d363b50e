using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace MailEssentials.Configuration.Sections
{
    /// <summary>
    /// Keeps the SMTP relay change history short: changes older than a number of months are
    /// written to an XML archive file and removed from the database.
    /// </summary>
    public class SmtpConfigRetentionService
    {
        private readonly string connectionString;

        public SmtpConfigRetentionService(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Archives the changes older than retentionMonths into archivePath (null: the folder
        /// of the configuration database); returns how many were archived.
        /// </summary>
        public int ArchiveOldHistory(int retentionMonths, string archivePath)
        {
            // Local time; AddMonths clamps the day, so six months before 31 August is the end of
            // February. Zero months puts the cutoff at the present moment.
            DateTime cutoff = DateTime.Now.AddMonths(-retentionMonths);
            using (var connection = new OleDbConnection(connectionString))
            {
                connection.Open();
                List<SmtpConfigHistoryEntry> old = new SmtpConfigHistoryService(connection).Read(
                    "SELECT change_id, config_key, old_value, new_value, changed_date, changed_by, change_type FROM smtp_config_history WHERE changed_date < ? ORDER BY change_id", cutoff);
                // Nothing old means no archive file is written.
                if (old.Count == 0)
                    return 0;

                string folder = string.IsNullOrEmpty(archivePath) ? DatabaseFolder() : archivePath;
                Directory.CreateDirectory(folder);
                // The file name is stamped to the second, so each run writes a new file.
                string file = Path.Combine(folder, "smtp_config_history_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xml");
                using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
                {
                    writer.WriteStartElement("smtp_config_history");
                    foreach (SmtpConfigHistoryEntry entry in old)
                    {
                        writer.WriteStartElement("change");
                        writer.WriteAttributeString("change_id", entry.ChangeId.ToString());
                        writer.WriteElementString("config_key", entry.ConfigKey ?? string.Empty);
                        writer.WriteElementString("old_value", entry.OldValue ?? string.Empty);
                        writer.WriteElementString("new_value", entry.NewValue ?? string.Empty);
                        // Dates are written in local time with no offset.
                        writer.WriteElementString("changed_date", entry.ChangedDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        writer.WriteElementString("changed_by", entry.ChangedBy ?? string.Empty);
                        writer.WriteElementString("change_type", entry.ChangeType ?? string.Empty);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }

                // Rows are deleted only after the archive file has been written and closed, so a
                // failed write deletes nothing; the same cutoff as the read selects them.
                using (var cmd = new OleDbCommand("DELETE FROM smtp_config_history WHERE changed_date < ?", connection))
                {
                    cmd.Parameters.AddWithValue("@cutoff", cutoff);
                    cmd.ExecuteNonQuery();
                }
                // Returns how many rows were read into the archive.
                return old.Count;
            }
        }

        /// <summary>
        /// How many changes are older than retentionMonths.
        /// </summary>
        public int GetOldHistoryCount(int retentionMonths)
        {
            // Uses the same cutoff as ArchiveOldHistory for the same number of months.
            return Count(DateTime.Now.AddMonths(-retentionMonths));
        }

        /// <summary>
        /// Total, OlderThan1Year, OlderThan2Years and OlderThan3Years.
        /// </summary>
        public Hashtable GetHistoryStatistics()
        {
            // One "now" keeps the three cutoffs consistent with each other. The counts nest: every
            // change in OlderThan2Years is also in OlderThan1Year.
            DateTime now = DateTime.Now;
            var statistics = new Hashtable();
            statistics["Total"] = Count(null);
            statistics["OlderThan1Year"] = Count(now.AddYears(-1));
            statistics["OlderThan2Years"] = Count(now.AddYears(-2));
            statistics["OlderThan3Years"] = Count(now.AddYears(-3));
            return statistics;
        }

        /// <summary>
        /// A null cutoff counts every change; each call opens its own connection.
        /// </summary>
        private int Count(DateTime? before)
        {
            using (var connection = new OleDbConnection(connectionString))
            {
                connection.Open();
                using (var cmd = new OleDbCommand("SELECT COUNT(*) FROM smtp_config_history" + (before.HasValue ? " WHERE changed_date < ?" : string.Empty), connection))
                {
                    if (before.HasValue)
                        cmd.Parameters.AddWithValue("@before", before.Value);
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// The folder of the database file named by "Data Source" in the connection string.
        /// </summary>
        private string DatabaseFolder()
        {
            // Takes the Data Source value, quoted or not, up to the next ";" or quote: Data
            // Source="C:\db\config.mdb"; gives folder C:\db. A relative path resolves against the
            // current directory.
            Match match = Regex.Match(connectionString ?? string.Empty, @"Data Source\s*=\s*""?([^;""]+)", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new InvalidOperationException("The connection string names no database file");
            return Path.GetDirectoryName(Path.GetFullPath(match.Groups[1].Value.Trim()));
        }
    }
}
