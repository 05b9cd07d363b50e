using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace MailEssentials.ControlLists
{
    /// <summary>
    /// Queues a change for the other nodes of a multi-node setup: the changed object (as XML),
    /// its module and the action, in multinode.db in the product folder (setting ProductPath,
    /// else the program's folder), in the order made.
    /// </summary>
    public static class CMultiNodeHandler
    {
        private static readonly object queueLock = new object();

        public static string StoreFolder
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["ProductPath"];
                return string.IsNullOrEmpty(folder) ? AppDomain.CurrentDomain.BaseDirectory : folder;
            }
        }

        public static void AddEntry(object payload, Enum module, Enum action)
        {
            if (payload == null)
                throw new ArgumentNullException("payload");
            string xml;
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                new XmlSerializer(payload.GetType()).Serialize(writer, payload);
                xml = writer.ToString();
            }
            lock (queueLock)
            {
                string connString = ControlListDb.Prepare(Path.Combine(StoreFolder, ControlListDb.StoreFileName(SetupType.MultiNodeSetup)));
                using (var conn = new Mono.Data.Sqlite.SqliteConnection(connString))
                {
                    conn.Open();
                    using (var cmd = ControlListDb.Command(conn,
                        "INSERT INTO multinode_entries (module, action, payload_type, payload, created) VALUES (@p0, @p1, @p2, @p3, @p4)",
                        new object[] { module.ToString(), action.ToString(), payload.GetType().FullName, xml, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }))
                        cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
