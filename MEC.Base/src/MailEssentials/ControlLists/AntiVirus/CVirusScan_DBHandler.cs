using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using MEC.Configuration.Base;

namespace MailEssentials.ControlLists.AntiVirus
{
    /// <summary>
    /// The anti-virus rule of one kind (a scan rule, the list of scan rules) as the other nodes
    /// take it over: the latest one saved, as XML.
    /// </summary>
    public class CVirusScan_DBHandler<T> : ControlListDb
    {
        public CVirusScan_DBHandler(SetupType setupType) : base(setupType)
        {
            Init(CMultiNodeHandler.StoreFolder);
        }

        public void UpdateRule(T rule)
        {
            string xml;
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, rule);
                xml = writer.ToString();
            }
            Execute("INSERT OR REPLACE INTO virusscan_rules (kind, payload) VALUES (@p0, @p1)", typeof(T).Name, xml);
        }
    }
}
