using System;
using System.Collections.Generic;

namespace MEC.Configuration.Base
{
    [Serializable]
    public class DisclaimerObj
    {
        public int Id { get; set; }
        public string UserOrGroupOrDomain { get; set; }
        public string ResolvedUserOrGroupOrDomain { get; set; }
        public DisclaimerType Type { get; set; }
        public DisclaimerPosition Position { get; set; }
        public string Name { get; set; }
        public bool IsEnabled { get; set; }
        public int Priority { get; set; }
        public string Text { get; set; }
        public string HTML { get; set; }
        public DisclaimerEncoding HTMLEncoding { get; set; }
        public DisclaimerEncoding TextEncoding { get; set; }
        public List<DisclaimerExclusion> Exclusions { get; set; } = new List<DisclaimerExclusion>();
    }

    [Serializable]
    public class DisclaimerExclusion
    {
        public int DisclaimerId { get; set; }
        public string Object { get; set; }
        public MailMonitoringObjectType ObjectType { get; set; }
        public string ResolvedObject { get; set; }

        /// <summary>Equal when they name the same object of the same type (lists are compared with Except).</summary>
        public override bool Equals(object obj)
        {
            var other = obj as DisclaimerExclusion;
            return other != null && ObjectType == other.ObjectType && string.Equals(Object, other.Object, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Must agree with Equals: lower-casing makes "A@x" and "a@x" hash alike, and a null Object
        /// hashes as empty. Both methods leave out DisclaimerId and ResolvedObject, so the same
        /// exclusion under two disclaimers compares equal.
        /// </summary>
        public override int GetHashCode()
        {
            return (Object ?? string.Empty).ToLowerInvariant().GetHashCode() ^ (int)ObjectType;
        }
    }

    [Serializable]
    public class SpamDigestObj
    {
        /// <summary>
        /// Each ForAdmin setting has a ForRecipient twin, and the two are separate values.
        /// </summary>
        public bool IsSendAdminDigest { get; set; }
        public bool IsSendRecipientDigest { get; set; }
        public SpamDigestFrequency FrequencyForAdmin { get; set; }
        public SpamDigestFrequency FrequencyForRecipient { get; set; }
        public int MonthFrequencyForAdmin { get; set; }
        public int MonthFrequencyForRecipient { get; set; }
        public SpamDigestWeekFrequency WeekFrequencyForAdmin { get; set; }
        public SpamDigestWeekFrequency WeekFrequencyForRecipient { get; set; }
        public int HourFrequencyForAdmin { get; set; }
        public int HourFrequencyForRecipient { get; set; }
        public bool IsIncludeEmailAndSpamCountToAdmin { get; set; }
        public bool IsIncludeEmailAndSpamCountToRecipient { get; set; }
        public bool IsIncludeSpamPerFilterToAdmin { get; set; }
        public bool IsIncludeSpamPerFilterToRecipient { get; set; }
        public bool IsIncludeBlockedSpamListToRecipient { get; set; }
        public SpamDigestSendToList SendToList { get; set; }
        public Dictionary<int,string> RecepientList { get; set; } = new Dictionary<int,string>();
    }
}
