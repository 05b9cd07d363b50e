using System;
using MailEssentials.ControlLists;

namespace MEC.Configuration.Base.ControlLists
{
    /// <summary>
    /// An entry of the global block or allow list: address (or pattern, or domain), its kind
    /// and a description. Two entries are the same when their addresses match whatever the case.
    /// </summary>
    [Serializable]
    public abstract class GlobalListEntry
    {
        protected GlobalListEntry(string email, EmailType type, string description)
        {
            Email = email;
            Type = type;
            Description = description;
        }

        public string Email { get; set; }
        public EmailType Type { get; set; }
        public string Description { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as GlobalListEntry;
            return other != null && other.GetType() == GetType() && string.Equals(Email, other.Email, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Email ?? string.Empty);
        }
    }

    [Serializable]
    public class GlobalBlacklist : GlobalListEntry
    {
        public GlobalBlacklist(string email, EmailType type, string description) : base(email, type, description)
        {
        }
    }

    [Serializable]
    public class GlobalWhitelist : GlobalListEntry
    {
        public GlobalWhitelist(string email, EmailType type, string description) : base(email, type, description)
        {
        }
    }

    /// <summary>
    /// An address on one user's (SID's) personal list.
    /// </summary>
    [Serializable]
    public abstract class PersonalListEntry
    {
        protected PersonalListEntry(string email, string sid)
        {
            Email = email;
            SID = sid;
        }

        public string Email { get; set; }
        public string SID { get; set; }
    }

    [Serializable]
    public class PersonalWhitelist : PersonalListEntry
    {
        public PersonalWhitelist(string email, string sid) : base(email, sid)
        {
        }
    }

    [Serializable]
    public class PersonalBlacklist : PersonalListEntry
    {
        public PersonalBlacklist(string email, string sid) : base(email, sid)
        {
        }
    }
}
