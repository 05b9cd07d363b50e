namespace MailEssentials.ControlLists.GBL
{
    /// <summary>
    /// The global block list: its on/off switch (entries are added by the list imports).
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
    }
}
