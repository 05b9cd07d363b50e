using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class ListServerObj
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ListName { get; set; }
        public string Domain { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// These are built with the object, so a new ListServerObj has DB settings and empty lists
        /// instead of null. A setter can still assign null.
        /// </summary>
        public ListServerDBSettings DBSetting { get; set; } = new ListServerDBSettings();
        public bool IsPermissionPasswordRequired { get; set; }
        public string PermissionPassword { get; set; }
        public bool IsUnsubscribeNDR { get; set; }
        public string NDRFolder { get; set; }
        public bool IsDeleteUserWhenUnsubscribe { get; set; }
        public string PlainTextFooter { get; set; }
        public string HTMLFooter { get; set; }
        public List<ListServerPermission> Permissions { get; set; } = new List<ListServerPermission>();
        public List<ListServerSubcriber> Subscribers { get; set; } = new List<ListServerSubcriber>();
    }

    [Serializable]
    public class ListServerDBSettings
    {
        public DBType Type { get; set; }
        public string Path { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string JetTable { get; set; }
        public string SQLTable { get; set; }
    }

    [Serializable]
    public class ListServerPermission
    {
        public string Id { get; set; }
        public string Email { get; set; }
    }

    [Serializable]
    public class ListServerSubcriber
    {
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public bool IsUnsubscribed { get; set; }
        public string Company { get; set; }
    }

    [Serializable]
    public class MailMonitoringObj
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public MailMonitoringDirection Direction { get; set; }
        /// <summary>
        /// User and the three lists start non-null for a newly constructed object.
        /// </summary>
        public MailMonitoringUserObj User { get; set; } = new MailMonitoringUserObj();
        public List<MailMonitoringRule> Rules { get; set; } = new List<MailMonitoringRule>();
        public List<MailMonitoringUserObj> SenderExceptions { get; set; } = new List<MailMonitoringUserObj>();
        public List<MailMonitoringUserObj> RecipientExceptions { get; set; } = new List<MailMonitoringUserObj>();
    }

    [Serializable]
    public class MailMonitoringRule
    {
        public int Id { get; set; }
        /// <summary>
        /// Sender and Recipient start as empty objects, so their Object is null until set. Equals
        /// treats that as equal to another null Object.
        /// </summary>
        public MailMonitoringUserObj Sender { get; set; } = new MailMonitoringUserObj();
        public MailMonitoringUserObj Recipient { get; set; } = new MailMonitoringUserObj();
    }

    [Serializable]
    public class MailMonitoringUserObj
    {
        public int Id { get; set; }
        public string Object { get; set; }
        public MailMonitoringObjectType ObjectType { get; set; }
        public string ResolvedObject { get; set; }

        /// <summary>Equal when they name the same object of the same type (lists are compared with Except).</summary>
        public override bool Equals(object obj)
        {
            var other = obj as MailMonitoringUserObj;
            // Only ObjectType and Object count, compared case-insensitively. Id and ResolvedObject
            // do not, so Except treats rows with different Ids as the same.
            return other != null && ObjectType == other.ObjectType && string.Equals(Object, other.Object, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // This must agree with Equals. Lower-casing makes "Sales" and "SALES" of one
            // ObjectType hash alike, and a null Object hashes as an empty one.
            return (Object ?? string.Empty).ToLowerInvariant().GetHashCode() ^ (int)ObjectType;
        }
    }

    [Serializable]
    public class AutoRepliesObj
    {
        public bool IsEnabled { get; set; }
        public List<AutoReplyObj> AutoReplies { get; set; } = new List<AutoReplyObj>();
    }

    [Serializable]
    public class AutoReplyObj
    {
        public int Id { get; set; }
        public string SentTo { get; set; }
        public bool IsSubjectContains { get; set; }
        public string SubjectContainsText { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public List<string> Attachments { get; set; } = new List<string>();
        public bool IsGenerateTrackingNumber { get; set; }
        public bool IsIncludeEmailSent { get; set; }
    }

    /// <summary>A row of a user's personal whitelist grid.</summary>
    [Serializable]
    public class WhitelistPersonalObj
    {
        public string WhitelistedEmail { get; set; }
        public string SID { get; set; }
    }

    /// <summary>A row of a user's personal blocklist grid.</summary>
    [Serializable]
    public class BlocklistPersonalObj
    {
        public string BlocklistedEmail { get; set; }
        public string SID { get; set; }
    }
}
