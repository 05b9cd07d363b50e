using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ContentSecurity.ML.Quar;
using ContentSecurity.ML.QSS;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace MEC.Server.Quarantine
{
    /// <summary>One recipient of a quarantined message and its quarantine user id.</summary>
    [Serializable]
    public class QuarRecipient
    {
        public string Address;
        public string UserId;
    }

    /// <summary>The properties of one quarantined message, kept beside the raw message.</summary>
    [Serializable]
    public class QuarItem
    {
        public const string Spam = "spam";
        public const string Malware = "malware";

        public string Id;
        /// <summary>The module that quarantined it: <see cref="Spam"/> or <see cref="Malware"/>.</summary>
        public string Module;
        /// <summary>The spam filter's index, or the malware plug-in's id.</summary>
        public int PlugInId;
        public int ParentPlugInId;
        /// <summary>Why it was quarantined (the threat report).</summary>
        public string Reason;
        public string ServerName;
        public string Sender;
        public string Subject;
        public string MsgID;
        public DateTime Delivered;
        public int ScanDirection;
        public int SourceClassId;
        public List<QuarRecipient> Recipients = new List<QuarRecipient>();

        public QuarItemProps ToProps()
        {
            return new QuarItemProps
            {
                ID = Id,
                MsgID = MsgID,
                Module = PlugInId,
                ThreatReport = Reason,
                ServerName = ServerName,
                itemsubject = Subject,
                itemsender = Sender,
                itemrecipients = string.Join(";", Recipients.Select(r => r.Address)),
                dtrec = Delivered
            };
        }
    }

    /// <summary>
    /// The quarantine's files under the server's root: Quarantine/Spam/&lt;id&gt;/ and
    /// Quarantine/Malware/&lt;id&gt;/ (the folders whose sizes the configuration server reports)
    /// hold message.eml and item.xml, Quarantine/Folders/&lt;id&gt;.xml the saved search folders.
    /// Every call reads the files, so the scanning engine may add items while the server runs.
    /// </summary>
    public class QuarItemStore
    {
        private static readonly XmlSerializer itemXml = new XmlSerializer(typeof(QuarItem));
        private static readonly XmlSerializer folderXml = new XmlSerializer(typeof(QuarFilterDef));
        private static readonly string[] modules = { "Spam", "Malware" };
        private readonly string quarantine;
        private readonly string folders;

        public QuarItemStore(string root)
        {
            quarantine = Path.Combine(root, "Quarantine");
            folders = Path.Combine(quarantine, "Folders");
            foreach (string module in modules)
                Directory.CreateDirectory(Path.Combine(quarantine, module));
            Directory.CreateDirectory(folders);
        }

        private string ItemFolder(QuarItem item)
        {
            return Path.Combine(quarantine, item.Module == QuarItem.Malware ? "Malware" : "Spam", item.Id);
        }

        /// <summary>
        /// Quarantines a message: sender, subject and Message-ID from its headers, the recipients
        /// (when none are given: To and Cc) with their user ids; returns the new item's id.
        /// </summary>
        public string Add(byte[] message, QuarItem item, IEnumerable<string> recipients)
        {
            MimeMessage mime;
            using (var stream = new MemoryStream(message))
                mime = MimeMessage.Load(stream);
            item.Id = Guid.NewGuid().ToString("N");
            item.Delivered = DateTime.Now;
            item.Sender = mime.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? string.Empty;
            item.Subject = mime.Subject ?? string.Empty;
            item.MsgID = mime.MessageId ?? string.Empty;
            var addresses = recipients?.ToList();
            if (addresses == null || addresses.Count == 0)
                addresses = mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Select(m => m.Address).ToList();
            item.Recipients = addresses.Select(a => new QuarRecipient { Address = a, UserId = UserId(a) }).ToList();
            Directory.CreateDirectory(ItemFolder(item));
            File.WriteAllBytes(Path.Combine(ItemFolder(item), "message.eml"), message);
            Save(item);
            return item.Id;
        }

        /// <summary>The item, or null when the id names none.</summary>
        public QuarItem Get(string id)
        {
            if (string.IsNullOrEmpty(id) || Path.GetFileName(id) != id)
                return null;
            string file = modules.Select(m => Path.Combine(quarantine, m, id, "item.xml")).FirstOrDefault(File.Exists);
            if (file == null)
                return null;
            using (var reader = File.OpenRead(file))
                return (QuarItem)itemXml.Deserialize(reader);
        }

        public List<QuarItem> All()
        {
            return modules.SelectMany(m => Directory.GetDirectories(Path.Combine(quarantine, m))).Select(d => Get(Path.GetFileName(d))).Where(i => i != null).ToList();
        }

        public void Save(QuarItem item)
        {
            string file = Path.Combine(ItemFolder(item), "item.xml");
            using (var writer = File.Create(file + ".tmp"))
                itemXml.Serialize(writer, item);
            File.Copy(file + ".tmp", file, true);
            File.Delete(file + ".tmp");
        }

        public byte[] GetMessage(QuarItem item)
        {
            return File.ReadAllBytes(Path.Combine(ItemFolder(item), "message.eml"));
        }

        public void Delete(QuarItem item)
        {
            Directory.Delete(ItemFolder(item), true);
        }

        /// <summary>
        /// Sends the message on to the given recipients through the server's SMTP settings
        /// (SmtpServer, SmtpPort; default 127.0.0.1:25), then takes them off the item; an item
        /// left with no recipient leaves the quarantine.
        /// </summary>
        public void Release(QuarItem item, MimeMessage message, List<QuarRecipient> recipients)
        {
            if (recipients.Count > 0)
                Send(message, item.Sender, recipients.Select(r => r.Address));
            Remove(item, recipients);
        }

        public void Release(QuarItem item, List<QuarRecipient> recipients)
        {
            MimeMessage message;
            using (var stream = new MemoryStream(GetMessage(item)))
                message = MimeMessage.Load(stream);
            Release(item, message, recipients);
        }

        /// <summary>Takes the recipients off the item; deletes it when none is left.</summary>
        public void Remove(QuarItem item, List<QuarRecipient> recipients)
        {
            item.Recipients = item.Recipients.Where(r => !recipients.Contains(r)).ToList();
            if (item.Recipients.Count == 0)
                Delete(item);
            else
                Save(item);
        }

        public static void Send(MimeMessage message, string sender, IEnumerable<string> recipients)
        {
            string server = ConfigurationManager.AppSettings["SmtpServer"];
            string port = ConfigurationManager.AppSettings["SmtpPort"];
            using (var client = new SmtpClient())
            {
                client.Connect(string.IsNullOrEmpty(server) ? "127.0.0.1" : server, string.IsNullOrEmpty(port) ? 25 : int.Parse(port), SecureSocketOptions.None);
                client.Send(message, new MailboxAddress(string.Empty, sender ?? string.Empty), recipients.Select(r => new MailboxAddress(string.Empty, r)));
                client.Disconnect(true);
            }
        }

        /// <summary>
        /// The quarantine user id of a SID or an address: the SID of the directory account that
        /// holds the address (as MEC.Sid finds it), else the address in lower case.
        /// </summary>
        public static string UserId(string sidOrEmail)
        {
            if (string.IsNullOrEmpty(sidOrEmail))
                return string.Empty;
            if (sidOrEmail.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                return sidOrEmail.ToUpperInvariant();
            try
            {
                string sid = MEC.Sid.GetSId.GetSID(sidOrEmail);
                if (!string.IsNullOrEmpty(sid))
                    return sid;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: quarantine user id of " + sidOrEmail + ": " + ex.Message, "Quarantine");
            }
            return sidOrEmail.ToLowerInvariant();
        }

        public QuarFilterDef LoadFolder(string id)
        {
            string file = string.IsNullOrEmpty(id) || Path.GetFileName(id) != id ? null : Path.Combine(folders, id + ".xml");
            if (file == null || !File.Exists(file))
                return null;
            using (var reader = File.OpenRead(file))
                return (QuarFilterDef)folderXml.Deserialize(reader);
        }

        public List<QuarFilterDef> Folders()
        {
            return Directory.GetFiles(folders, "*.xml").Select(f => LoadFolder(Path.GetFileNameWithoutExtension(f))).Where(f => f != null).ToList();
        }

        public void SaveFolder(QuarFilterDef filterDef)
        {
            if (string.IsNullOrEmpty(filterDef.FilterId) || Path.GetFileName(filterDef.FilterId) != filterDef.FilterId)
                throw new ArgumentException("A search folder needs an id", "filterDef");
            using (var writer = File.Create(Path.Combine(folders, filterDef.FilterId + ".xml")))
                folderXml.Serialize(writer, filterDef);
        }

        public void DeleteFolder(string id)
        {
            if (LoadFolder(id) != null)
                File.Delete(Path.Combine(folders, id + ".xml"));
        }
    }
}
