/*
 * Keeps the global allow list in the global_whitelist table and its on/off switch in the
 * gwl_enabled setting, through the ControlListDb base. Both AddOrUpdate overloads trim the
 * address, store a null description as empty and use INSERT OR REPLACE, so a row that clashes with
 * an existing one is replaced.
 */
using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base.ControlLists;
using Mono.Data.Sqlite;

namespace MailEssentials.ControlLists.GWL
{
    /// <summary>
    /// The global allow list: its on/off switch and its entries (address, kind, description).
    /// </summary>
    public class CGWL_DBHandler : ControlListDb
    {
        /// <summary>The lowest entry kind: a single address.</summary>
        public const int DATASTRUCT_MIN_CODEPAGE = (int)EmailType.Email;

        public CGWL_DBHandler(SetupType setupType) : base(setupType)
        {
        }

        public void Update(bool enabled)
        {
            SetSetting("gwl_enabled", enabled ? 1 : 0);
        }

        /// <summary>
        /// Adds the entry, or updates the kind and description of an entry already listed.
        /// </summary>
        public bool AddOrUpdate(string email, int type, string description)
        {
            // A null or blank address is refused before the database is touched, which also keeps
            // the Trim below from meeting null.
            if (string.IsNullOrWhiteSpace(email))
                return false;
            // True only when Execute reports exactly one affected row.
            return Execute("INSERT OR REPLACE INTO global_whitelist (email, type, description) VALUES (@p0, @p1, @p2)", email.Trim(), type, description ?? string.Empty) == 1;
        }

        public bool AddOrUpdate(List<GlobalWhitelist> entries)
        {
            // Each entry becomes one parameter row, with its kind stored as its integer value.
            ExecuteAll("INSERT OR REPLACE INTO global_whitelist (email, type, description) VALUES (@p0, @p1, @p2)",
                entries.Select(e => new object[] { e.Email.Trim(), (int)e.Type, e.Description ?? string.Empty }));
            return true;
        }

        public List<GlobalWhitelist> GetAllGlobalWhitelist()
        {
            var result = new List<GlobalWhitelist>();
            // Connection, command and reader are disposed once the rows are read; a NULL
            // description comes back as an empty string.
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = new SqliteCommand("SELECT email, type, description FROM global_whitelist ORDER BY email", conn))
            using (SqliteDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                    result.Add(new GlobalWhitelist(reader.GetString(0), (EmailType)reader.GetInt32(1), reader.IsDBNull(2) ? string.Empty : reader.GetString(2)));
            return result;
        }
    }
}
