using System;
using System.Collections.Generic;
using System.Linq;

namespace LANDETRO.UserLookups
{
    /// <summary>How a lookup term is matched.</summary>
    public enum SearchTypeEnum
    {
        /// <summary>By id ("SID=&lt;hex&gt;" or the object's id), else by any name.</summary>
        udbSearchDefault,
        /// <summary>By e-mail address (mail or SMTP proxy address).</summary>
        udbSearchEmail,
        /// <summary>By display name, name, account or address, public folders included.</summary>
        udbSearchDisplayNameWithPF,
        /// <summary>By e-mail or proxy address, public folders included.</summary>
        udbSearchProxyEmailWithPF
    }

    /// <summary>A user store opened with a connection string.</summary>
    public interface LANDETROUserDB
    {
        void Open(int flags, string connectionString);
        void Close();
    }

    public interface IGFIUserLocator
    {
        IEnumLANDETROUsers FindUsers(SearchTypeEnum searchType, string searchString);
        /// <summary>The first match, or null.</summary>
        LANDETROUser FindUser(SearchTypeEnum searchType, string searchString);
    }

    public interface IGFIUserLocator2
    {
        IEnumLANDETROUsers FindUsersEx(SearchTypeEnum searchType, string searchString, bool async);
    }

    public interface IEnumLANDETROUsers
    {
        /// <summary>Hands out the next user; fetched is 0 once the list is exhausted.</summary>
        void Next(uint count, out LANDETROUser user, out uint fetched);
    }

    public interface LANDETROUser
    {
        void Open();
        /// <summary>The named value; throws when the object has none.</summary>
        object GetProp(string name);
        string GetID();
    }

    /// <summary>The users found by one search, handed out one at a time.</summary>
    internal class UserList : IEnumLANDETROUsers
    {
        private readonly Queue<LANDETROUser> _users;

        public UserList(IEnumerable<LANDETROUser> users) { _users = new Queue<LANDETROUser>(users); }

        public void Next(uint count, out LANDETROUser user, out uint fetched)
        {
            user = _users.Count > 0 ? _users.Dequeue() : null;
            fetched = user == null ? 0u : 1u;
        }
    }

    /// <summary>"key=value;key=value" connection strings; keys without case.</summary>
    internal static class ConnectionString
    {
        public static Dictionary<string, string> Parse(string connectionString)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (connectionString ?? "").Split(';'))
            {
                var i = part.IndexOf('=');
                if (i > 0)
                    values[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim();
            }
            return values;
        }

        public static string Get(this Dictionary<string, string> values, string key) => values.TryGetValue(key, out var v) ? v : null;

        /// <summary>Opens the directory the values name: server (host[:port]), port, user, password, ssl or usessl.</summary>
        public static MEC.Sid.DirectoryConnection OpenDirectory(Dictionary<string, string> v)
        {
            bool.TryParse(v.Get("ssl") ?? v.Get("usessl"), out var ssl);
            int.TryParse(v.Get("port"), out var port);
            var anonymous = string.Equals(v.Get("bind"), "anonymous", StringComparison.OrdinalIgnoreCase);
            return MEC.Sid.DirectoryConnection.Open(v.Get("server"), anonymous ? null : v.Get("user"), v.Get("password"), ssl, port);
        }

        /// <summary>The naming context to search: basedn, the product's own partition (searchbase=gfids), or the default one.</summary>
        public static string BaseDn(Dictionary<string, string> v, MEC.Sid.DirectoryConnection dc)
        {
            if (!string.IsNullOrEmpty(v.Get("basedn")))
                return v.Get("basedn");
            if (string.Equals(v.Get("searchbase"), "gfids", StringComparison.OrdinalIgnoreCase))
                return "CN=LANDETROPartition,DC=LANDETRODomain";
            return dc.DefaultNamingContext;
        }
    }
}

namespace LANDETRO.UserLookups
{
    /// <summary>The user locators by class id; Mono has no COM class registry to create them from.</summary>
    public static class UserLocators
    {
        public static Type GetTypeFromCLSID(Guid clsid) =>
            typeof(UserLocators).Assembly.GetTypes().FirstOrDefault(t => typeof(LANDETROUserDB).IsAssignableFrom(t) && !t.IsInterface && t.GUID == clsid)
            ?? Type.GetTypeFromCLSID(clsid);
    }
}
