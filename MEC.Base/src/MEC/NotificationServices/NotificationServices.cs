/*
 * Serves one NotificationSubsystem over remoting, and that subsystem keeps notifications in an
 * id-keyed dictionary guarded by locking the dictionary itself. A caller first calls
 * CreateNotification to load a template and get an int id, may call ResolveTemplates one or more
 * times to fill placeholders, then calls Submit to send it by SMTP and remove it. After Submit the
 * id is gone, so any later call with it throws ArgumentException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Text;
using MEC.Configuration.Base;

namespace MEC.NotificationServices
{
    public interface INotificationServices
    {
        NotificationSubsystem GetNotifications();
    }

    /// <summary>
    /// The notification service of the configuration server (served over remoting).
    /// </summary>
    public class NotificationServices : MarshalByRefObject, INotificationServices
    {
        /// <summary>
        /// One subsystem per service instance, so every remote client shares the same notifications
        /// and the same id counter.
        /// </summary>
        private readonly NotificationSubsystem subsystem = new NotificationSubsystem();

        public NotificationSubsystem GetNotifications()
        {
            return subsystem;
        }

        /// <summary>
        /// A null lease means the remoted service never expires, so clients holding its proxy keep
        /// working however long they idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Sender and recipients of a notification.
    /// </summary>
    [Serializable]
    public class MessageEnvelope
    {
        private readonly List<string> recipients = new List<string>();

        public string Sender { get; set; }

        public IList<string> Recipients
        {
            get { return recipients; }
        }

        public void AddRecipient(string address)
        {
            recipients.Add(address);
        }
    }

    /// <summary>
    /// Builds notifications from templates and sends them by SMTP (settings SmtpServer and
    /// SmtpPort, default 127.0.0.1:25). A template is a folder of Data/Templates (TemplateObj):
    /// its subject and text body; %NAME% placeholders are replaced by ResolveTemplates.
    /// </summary>
    public class NotificationSubsystem : MarshalByRefObject
    {
        private class Notification
        {
            public string Subject;
            public string Body;
        }

        private readonly Dictionary<int, Notification> notifications = new Dictionary<int, Notification>();
        /// <summary>
        /// Starts at 0, so the first id handed out is 1; it is only read or changed under the
        /// dictionary lock.
        /// </summary>
        private int lastId;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Loads a template; returns the id of the new notification.
        /// </summary>
        public int CreateNotification(string templateName)
        {
            var template = new TemplateObj(templateName);
            // A template without subject.txt is rejected, while a missing body.txt only gives an
            // empty body.
            if (template.Subject == null)
                throw new FileNotFoundException("No such template", template.SubjectFilePath);
            var notification = new Notification { Subject = template.Subject, Body = template.Text ?? string.Empty };
            lock (notifications)
            {
                // Incrementing and storing under the lock gives concurrent callers distinct ids:
                // two calls return 1 and 2.
                notifications[++lastId] = notification;
                return lastId;
            }
        }

        /// <summary>
        /// Fills the placeholders: each key of values, and MACHINENAME.
        /// </summary>
        public void ResolveTemplates(int notificationId, Hashtable values)
        {
            Notification notification = Get(notificationId);
            // Copies the caller's table so adding MACHINENAME leaves it unchanged; a null table
            // yields only MACHINENAME.
            var all = new Hashtable(values ?? new Hashtable());
            // A MACHINENAME the caller supplies takes precedence over the machine's own name.
            if (!all.ContainsKey("MACHINENAME"))
                all["MACHINENAME"] = Environment.MachineName;
            foreach (DictionaryEntry entry in all)
            {
                // For key "USER" with value "bob", every "%USER%" in subject and body becomes
                // "bob"; a null value becomes an empty string.
                string placeholder = "%" + entry.Key + "%";
                string value = Convert.ToString(entry.Value);
                notification.Subject = notification.Subject.Replace(placeholder, value);
                notification.Body = notification.Body.Replace(placeholder, value);
            }
        }

        /// <summary>
        /// Sends the notification to the envelope's recipients and forgets it.
        /// </summary>
        public void Submit(int notificationId, MessageEnvelope envelope)
        {
            Notification notification = Get(notificationId);
            using (var message = new MailMessage())
            {
                message.From = new MailAddress(envelope.Sender);
                foreach (string recipient in envelope.Recipients)
                    message.To.Add(recipient);
                message.Subject = notification.Subject;
                message.Body = notification.Body;
                message.BodyEncoding = Encoding.UTF8;
                string server = ConfigurationManager.AppSettings["SmtpServer"];
                string port = ConfigurationManager.AppSettings["SmtpPort"];
                using (var client = new SmtpClient(string.IsNullOrEmpty(server) ? "127.0.0.1" : server, string.IsNullOrEmpty(port) ? 25 : int.Parse(port)))
                    client.Send(message);
            }
            // Removal happens only after Send returns, so a failed send leaves the notification in
            // place to be submitted again.
            lock (notifications)
                notifications.Remove(notificationId);
        }

        /// <summary>
        /// Looks up under the lock; an unknown or already submitted id throws ArgumentException.
        /// </summary>
        private Notification Get(int notificationId)
        {
            lock (notifications)
            {
                Notification notification;
                if (!notifications.TryGetValue(notificationId, out notification))
                    throw new ArgumentException("No such notification: " + notificationId, "notificationId");
                return notification;
            }
        }
    }
}
