using System;

namespace MailEssentials.ControlLists.PerimeterSmtp
{
    /// <summary>
    /// A perimeter SMTP server: the address mail comes in from.
    /// </summary>
    [Serializable]
    public class PerimeterSmtpServer
    {
        public string IP { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// The perimeter SMTP servers and the switch that treats mail from other servers as
    /// not coming through the perimeter.
    /// </summary>
    public class CPerSmtp_DBHandler : ControlListDb
    {
        public CPerSmtp_DBHandler(SetupType setupType) : base(setupType)
        {
        }

        public bool AddOrUpdate(PerimeterSmtpServer server)
        {
            if (server == null || string.IsNullOrWhiteSpace(server.IP))
                return false;
            return Execute("INSERT OR REPLACE INTO perimeter_smtp (ip, description) VALUES (@p0, @p1)", server.IP.Trim(), server.Description ?? string.Empty) == 1;
        }

        public bool Delete(PerimeterSmtpServer server)
        {
            return Execute("DELETE FROM perimeter_smtp WHERE ip = @p0", (server.IP ?? string.Empty).Trim()) > 0;
        }

        public void Update(bool notPerimeterSmtp)
        {
            SetSetting("notperimetersmtp", notPerimeterSmtp ? 1 : 0);
        }
    }
}
