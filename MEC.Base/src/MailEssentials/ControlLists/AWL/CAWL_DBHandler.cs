using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace MailEssentials.ControlLists.AWL
{
    /// <summary>
    /// The auto-allow list: recipients of outgoing mail, kept up to a limit.
    /// </summary>
    public class CAWL_DBHandler : ControlListDb
    {
        public CAWL_DBHandler(SetupType setupType) : base(setupType)
        {
        }

        /// <summary>
        /// Both switches are stored as 1 or 0.
        /// </summary>
        public void Update(bool emailAutoWhitelistEnabled, bool autoWhitelistEnabled, int limit)
        {
            SetSetting("awl_email_enabled", emailAutoWhitelistEnabled ? 1 : 0);
            SetSetting("awl_enabled", autoWhitelistEnabled ? 1 : 0);
            // The limit is stored as given; the trim below clamps a negative limit to 0, emptying
            // the list, because SQLite reads a negative LIMIT as no limit.
            SetSetting("awl_limit", limit);
            // A lower limit drops the oldest entries.
            Execute("DELETE FROM autowhitelist WHERE id NOT IN (SELECT id FROM autowhitelist ORDER BY id DESC LIMIT @p0)", Math.Max(0, limit));
        }

        /// <summary>
        /// Keys are the row ids, values the addresses.
        /// </summary>
        public Dictionary<int, string> GetAllAutoWhitelist()
        {
            var result = new Dictionary<int, string>();
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = new SqliteCommand("SELECT id, email FROM autowhitelist ORDER BY id", conn))
            using (SqliteDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                    result[reader.GetInt32(0)] = reader.GetString(1);
            return result;
        }
    }
}
