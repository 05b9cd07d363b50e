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
            if (string.IsNullOrWhiteSpace(email))
                return false;
            return Execute("INSERT OR REPLACE INTO global_whitelist (email, type, description) VALUES (@p0, @p1, @p2)", email.Trim(), type, description ?? string.Empty) == 1;
        }
    }
}
