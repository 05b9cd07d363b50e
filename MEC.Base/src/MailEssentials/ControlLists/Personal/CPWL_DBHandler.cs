using System.Collections.Generic;
using MEC.Configuration.Base.ControlLists;

namespace MailEssentials.ControlLists.Personal.Whitelist
{
    /// <summary>
    /// The users' personal allow lists.
    /// </summary>
    public class CPWL_DBHandler : PersonalListDb
    {
        /// <summary>
        /// The table and setting names passed here are what make this handler work on the allow
        /// list.
        /// </summary>
        public CPWL_DBHandler(SetupType setupType) : base(setupType, "personal_whitelist", "pwl_enabled")
        {
        }

        /// <summary>
        /// The cast picks the base overload; without it this call would resolve to this method and
        /// recurse.
        /// </summary>
        public bool AddOrUpdate(List<PersonalWhitelist> entries) { return AddOrUpdate((IEnumerable<PersonalListEntry>)entries); }

        public List<string> GetWhitelistedEmails(string sid) { return List(sid); }

        public List<string> GetWhitelistedEmails(string sid, int page, int pageSize) { return List(sid, page, pageSize); }

        public int GetNumberOfWhitelistedEmails(string sid) { return Count(sid); }

        /// <summary>
        /// Same as the three-argument overload with domain matching on.
        /// </summary>
        public bool IsEmailWhitelisted(string sid, string email) { return Contains(sid, email, true); }

        public bool IsEmailWhitelisted(string sid, string email, bool matchDomain) { return Contains(sid, email, matchDomain); }
    }
}
