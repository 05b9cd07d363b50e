using System;
using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base.ControlLists;
using Mono.Data.Sqlite;

namespace MailEssentials.ControlLists.Personal
{
    /// <summary>
    /// A personal list: addresses kept per user (SID), each address once per user whatever
    /// its case, listed in address order.
    /// </summary>
    public abstract class PersonalListDb : ControlListDb
    {
        private readonly string table;
        private readonly string enabledSetting;

        protected PersonalListDb(SetupType setupType, string table, string enabledSetting) : base(setupType)
        {
            this.table = table;
            this.enabledSetting = enabledSetting;
        }

        protected bool IsEnabled()
        {
            return GetSetting(enabledSetting);
        }

        public void Update(bool enabled)
        {
            SetSetting(enabledSetting, enabled ? 1 : 0);
        }

        /// <summary>
        /// Adds an address to the user's list; false when it is empty or already listed.
        /// </summary>
        public bool Add(string sid, string email)
        {
            if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(email))
                return false;
            return Execute("INSERT OR IGNORE INTO " + table + " (sid, email) VALUES (@p0, @p1)", sid, email.Trim()) == 1;
        }

        /// <summary>
        /// Adds each user's address not yet listed.
        /// </summary>
        protected bool AddOrUpdate(IEnumerable<PersonalListEntry> entries)
        {
            ExecuteAll("INSERT OR IGNORE INTO " + table + " (sid, email) VALUES (@p0, @p1)",
                entries.Select(e => new object[] { e.SID, e.Email.Trim() }));
            return true;
        }

        /// <summary>
        /// Removes an address from the user's list; false when it was not listed.
        /// </summary>
        public bool Delete(string sid, string email)
        {
            return Execute("DELETE FROM " + table + " WHERE sid = @p0 AND email = @p1", sid, (email ?? string.Empty).Trim()) > 0;
        }

        /// <summary>
        /// Removes the addresses from the user's list; false when one of them was not listed.
        /// </summary>
        public bool Delete(string sid, List<string> emails)
        {
            bool all = true;
            foreach (string email in emails)
                all &= Delete(sid, email);
            return all;
        }

        /// <summary>
        /// Empties the user's list; false when it was empty.
        /// </summary>
        public bool Delete(string sid)
        {
            return Execute("DELETE FROM " + table + " WHERE sid = @p0", sid) > 0;
        }

        protected List<string> List(string sid)
        {
            return Query("SELECT email FROM " + table + " WHERE sid = @p0 ORDER BY email", sid);
        }

        /// <summary>
        /// One page (numbered from 1) of the user's list.
        /// </summary>
        protected List<string> List(string sid, int page, int pageSize)
        {
            if (page < 1 || pageSize < 1)
                return new List<string>();
            return Query("SELECT email FROM " + table + " WHERE sid = @p0 ORDER BY email LIMIT @p1 OFFSET @p2", sid, pageSize, (page - 1) * pageSize);
        }

        protected int Count(string sid)
        {
            return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM " + table + " WHERE sid = @p0", sid));
        }

        /// <summary>
        /// Whether the address is listed; with matchDomain, an entry for its whole domain
        /// ("@domain" or "*@domain") counts too.
        /// </summary>
        protected bool Contains(string sid, string email, bool matchDomain)
        {
            email = (email ?? string.Empty).Trim();
            string domain = email.Substring(email.LastIndexOf('@') + 1);
            string sql = "SELECT COUNT(*) FROM " + table + " WHERE sid = @p0 AND (email = @p1" +
                (matchDomain ? " OR email = '@' || @p2 OR email = '*@' || @p2)" : ")");
            return Convert.ToInt32(Scalar(sql, sid, email, domain)) > 0;
        }

        private List<string> Query(string sql, params object[] values)
        {
            var result = new List<string>();
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = Command(conn, sql, values))
            using (SqliteDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                    result.Add(reader.GetString(0));
            return result;
        }
    }
}
