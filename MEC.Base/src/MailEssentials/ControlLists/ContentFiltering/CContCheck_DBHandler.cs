namespace MailEssentials.ControlLists.ContentFiltering.ContentChecking
{
    /// <summary>
    /// The keyword-filtering store (its store is picked by the setup type).
    /// </summary>
    public class CContCheck_DBHandler : ControlListDb
    {
        public CContCheck_DBHandler(SetupType setupType) : base(setupType)
        {
        }
    }
}
