using System.Collections.Generic;
using MEC.Configuration.Base.ControlLists;

namespace MailEssentials.ControlLists.Personal.Blacklist
{
    /// <summary>
    /// The users' personal block lists.
    /// </summary>
    public class CPBL_DBHandler : PersonalListDb
    {
        /// <summary>
        /// The table and setting names passed here are what make this handler work on the block
        /// list.
        /// </summary>
        public CPBL_DBHandler(SetupType setupType) : base(setupType, "personal_blacklist", "pbl_enabled")
        {
        }

        public bool GetIsPersonalBlocklistEnabled() { return IsEnabled(); }

        /// <summary>
        /// The cast picks the base overload; without it this call would resolve to this method and
        /// recurse.
        /// </summary>
        public bool AddOrUpdate(List<PersonalBlacklist> entries) { return AddOrUpdate((IEnumerable<PersonalListEntry>)entries); }

        public List<string> GetBlacklistedEmails(string sid) { return List(sid); }

        public List<string> GetBlacklistedEmails(string sid, int page, int pageSize) { return List(sid, page, pageSize); }

        public int GetNumberOfBlacklistedEmails(string sid) { return Count(sid); }

        /// <summary>
        /// Domain matching is always on here.
        /// </summary>
        public bool IsEmailBlacklisted(string sid, string email) { return Contains(sid, email, true); }
    }
}
