using MEC.Configuration.Base;

namespace MailEssentials.ControlLists.SmtpUser
{
    /// <summary>
    /// The SMTP user list of the nodes (addresses, each once whatever its case).
    /// </summary>
    public class CSmtpUser_DBHandler : ControlListDb
    {
        public CSmtpUser_DBHandler(SetupType setupType) : base(setupType)
        {
        }

        public void Add(MEC.Configuration.Base.SmtpUser user)
        {
            Execute("INSERT OR IGNORE INTO smtp_users (mail) VALUES (@p0)", user.Mail.Trim());
        }

        public void Delete(MEC.Configuration.Base.SmtpUser user)
        {
            Execute("DELETE FROM smtp_users WHERE mail = @p0", user.Mail.Trim());
        }
    }
}
