using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base.ControlLists;

namespace MailEssentials.ControlLists.GBL
{
    /// <summary>
    /// The global block list: its on/off switch and its entries (address, kind, description).
    /// </summary>
    public class CGBL_DBHandler : ControlListDb
    {
        public CGBL_DBHandler(SetupType setupType) : base(setupType)
        {
        }

        public bool GetIsGlobalBlocklistEnabled()
        {
            return GetSetting("gbl_enabled");
        }

        public void Update(bool enabled)
        {
            SetSetting("gbl_enabled", enabled ? 1 : 0);
        }

        /// <summary>
        /// Adds the entries, or updates the kind and description of those already listed.
        /// </summary>
        public bool AddOrUpdate(List<GlobalBlacklist> entries)
        {
            ExecuteAll("INSERT OR REPLACE INTO global_blacklist (email, type, description) VALUES (@p0, @p1, @p2)",
                entries.Select(e => new object[] { e.Email.Trim(), (int)e.Type, e.Description ?? string.Empty }));
            return true;
        }
    }
}
