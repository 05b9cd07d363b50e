using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace MEC.Sid
{
    /// <summary>
    /// Account, SID and e-mail lookups in the directory of the machine's domain.
    /// </summary>
    public static class GetSId
    {
        public enum ADOperator { Or, And }

        public enum ADFilters { UserEmail, UserProxyAddress, UserAccountName, UserDisplayName, Domain, SID, MemberOf }

        public enum SelectProperties { ObjectClass, EmailAddresses, Domain, Name, UserPrincipalName, SID, DistinguishedName }

        /// <summary>Object classes, spelled both ways the callers use.</summary>
        public enum ObjectClassType { User = 1, USER = 1, Group = 2, GROUP = 2, Person = 3 }

        /// <summary>The directory to search; null means the machine's domain controller.</summary>
        public class ADSettings
        {
            public string Server { get; set; }
            public int Port { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
        }

        /// <summary>Attribute filters joined by one operator; a null value leaves its filter out.</summary>
        public class FilterLogic
        {
            public ADOperator Operator { get; }
            public KeyValuePair<ADFilters, string>[] Filters { get; }

            public FilterLogic(ADOperator op, params KeyValuePair<ADFilters, string>[] filters)
            {
                Operator = op;
                Filters = filters;
            }

            public FilterLogic(ADFilters filter, string value)
                : this(ADOperator.And, new KeyValuePair<ADFilters, string>(filter, value))
            { }
        }

        public class ObjectClassLogic
        {
            public ADOperator Operator { get; }
            public ObjectClassType[] Types { get; }

            public ObjectClassLogic(ADOperator op, params ObjectClassType[] types)
            {
                Operator = op;
                Types = types;
            }

            public ObjectClassLogic(ObjectClassType type) : this(ADOperator.Or, type) { }
        }

        public class SelectPopertiesCollection : List<SelectProperties>
        {
            public SelectPopertiesCollection(params SelectProperties[] properties) : base(properties) { }
        }

        /// <summary>SID text of the account ("DOMAIN\name", a UPN, an address or a name); empty if none.</summary>
        public static string GetSID(string name)
        {
            using (var dc = DirectoryConnection.Open(null))
            {
                var item = dc.Search(null, DirectoryConnection.AccountFilter(name), new[] { "objectSid" }, 1).FirstOrDefault();
                var sid = item?.GetBytes("objectSid");
                return sid == null ? string.Empty : new SecurityIdentifier(sid, 0).Value;
            }
        }

        /// <summary>As GetSID(name), also handing the SID out.</summary>
        public static string GetSID(string name, out string sid)
        {
            sid = GetSID(name);
            return sid;
        }

        /// <summary>The account's addresses, lower case: its mail, then its other SMTP proxy addresses.</summary>
        public static List<string> GetUserEmails(string username)
        {
            using (var dc = DirectoryConnection.Open(null))
            {
                var item = dc.Search(null, DirectoryConnection.AccountFilter(username), new[] { "mail", "proxyAddresses" }, 1).FirstOrDefault();
                return item == null ? new List<string>() : Addresses(item).Select(a => a.Substring(a.IndexOf(':') + 1).ToLowerInvariant()).Distinct().ToList();
            }
        }

        /// <summary>DNS name of the machine's domain, e.g. "landetro.local".</summary>
        public static string GetLocalDomain()
        {
            using (var dc = DirectoryConnection.Open(null))
                return DirectoryConnection.DnsName(dc.DefaultNamingContext);
        }

        /// <summary>
        /// True when the account ("MACHINE\name") is one of this machine's own accounts, which are
        /// known by their name; an account of the directory's domain (a name, "DOMAIN\name", an
        /// address or a SID text) is not.
        /// </summary>
        public static bool IsUserPartOfLocalDomain(string account)
        {
            return account != null && account.StartsWith(Environment.MachineName + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// SIDs of the domain's built-in administrator account (RID 500) and of its administrators
        /// group (RID 512), for those found in the directory.
        /// </summary>
        public static List<string> GetAdministratorID()
        {
            var ids = new List<string>();
            using (var dc = DirectoryConnection.Open(null))
            {
                var any = dc.Search(null, "(&(objectClass=user)(objectSid=*))", new[] { "objectSid" }, 1).FirstOrDefault();
                if (any == null)
                    return ids;
                var domainSid = new SecurityIdentifier(any.GetBytes("objectSid"), 0).AccountDomainSid;
                foreach (var rid in new[] { 500, 512 })
                {
                    var sid = new SecurityIdentifier(domainSid.Value + "-" + rid);
                    var bytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(bytes, 0);
                    if (dc.Search(null, $"(objectSid={DirectoryConnection.EscapeBytes(bytes)})", new[] { "cn" }, 1).Count > 0)
                        ids.Add(sid.Value);
                }
            }
            return ids;
        }

        /// <summary>
        /// Checks the password by binding to the directory as the account. The machine's own
        /// accounts (isAD false) are kept in the same directory.
        /// </summary>
        public static bool IsAuthenticate(string username, string password, bool isAD)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return false;
            using (var dc = DirectoryConnection.Open(null))
            {
                var dn = dc.FindDn(username);
                return dn != null && dc.Bind(dn, password);
            }
        }

        /// <summary>
        /// Searches the directory: the attribute filters, restricted to the object classes given
        /// (null = any), reading the properties selected; max -1 = no limit. A Domain filter
        /// limits the search to that domain instead of matching an attribute.
        /// </summary>
        public static List<ADItem> GetADItems(FilterLogic filter, ObjectClassLogic objectClasses, SelectPopertiesCollection properties, int max, ADSettings settings)
        {
            using (var dc = settings == null
                ? DirectoryConnection.Open(null)
                : DirectoryConnection.Open(settings.Server, settings.Username, settings.Password, false, settings.Port))
            {
                var baseDn = dc.DefaultNamingContext;
                var terms = new List<string>();
                foreach (var f in filter.Filters.Where(f => f.Value != null))
                {
                    if (f.Key == ADFilters.Domain)
                    {
                        // A DN, a DNS name, or the short (NetBIOS) name of the machine's own domain.
                        if (f.Value.Contains("=") || f.Value.Contains("."))
                            baseDn = f.Value.Contains("=") ? f.Value : DirectoryConnection.DomainDn(f.Value);
                        else if (!string.Equals(f.Value, DirectoryConnection.DnsName(baseDn).Split('.')[0], StringComparison.OrdinalIgnoreCase))
                            baseDn = DirectoryConnection.DomainDn(f.Value);
                        continue;
                    }
                    terms.Add(Term(f.Key, f.Value));
                }
                var query = Join(filter.Operator, terms);
                if (objectClasses != null)
                    query = Join(ADOperator.And, new List<string> { query, Join(objectClasses.Operator, objectClasses.Types.Select(t => $"(objectClass={ClassName(t)})").ToList()) });

                var items = new List<ADItem>();
                foreach (var entry in dc.Search(baseDn, query, new[] { "objectClass", "objectSid", "mail", "proxyAddresses", "sAMAccountName", "cn", "userPrincipalName" }, max))
                {
                    var item = new ADItem();
                    var classes = entry.GetAll("objectClass");
                    foreach (ObjectClassType t in new[] { ObjectClassType.User, ObjectClassType.Group, ObjectClassType.Person })
                        if (classes.Contains(ClassName(t), StringComparer.OrdinalIgnoreCase))
                            item.ObjectClasses.Add(t);
                    var sid = entry.GetBytes("objectSid");
                    if (properties.Contains(SelectProperties.SID) && sid != null)
                        item.SID = new SecurityIdentifier(sid, 0).Value;
                    if (properties.Contains(SelectProperties.EmailAddresses))
                        item.EmailAddresses.AddRange(Addresses(entry));
                    if (properties.Contains(SelectProperties.Domain))
                        item.Domain = DirectoryConnection.DnsName(entry.Dn).Split('.')[0].ToUpperInvariant();
                    if (properties.Contains(SelectProperties.Name))
                        item.Name = entry.Get("sAMAccountName") ?? entry.Get("cn");
                    if (properties.Contains(SelectProperties.UserPrincipalName))
                        item.UserPrincipalName = entry.Get("userPrincipalName");
                    if (properties.Contains(SelectProperties.DistinguishedName))
                        item.DistinguishedName = entry.Dn;
                    items.Add(item);
                }
                return items;
            }
        }

        private static string Term(ADFilters filter, string value)
        {
            switch (filter)
            {
                case ADFilters.UserEmail:
                    return $"(mail={DirectoryConnection.Escape(value, true)})";
                case ADFilters.UserProxyAddress:
                    return value.Contains("*") ? $"(proxyAddresses={DirectoryConnection.Escape(value, true)})" : $"(proxyAddresses=smtp:{DirectoryConnection.Escape(value)})";
                case ADFilters.UserAccountName:
                    return $"(sAMAccountName={DirectoryConnection.Escape(value, true)})";
                case ADFilters.UserDisplayName:
                    return $"(displayName={DirectoryConnection.Escape(value, true)})";
                case ADFilters.SID:
                    var sid = new SecurityIdentifier(value);
                    var bytes = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(bytes, 0);
                    return $"(objectSid={DirectoryConnection.EscapeBytes(bytes)})";
                case ADFilters.MemberOf:
                    return $"(memberOf={DirectoryConnection.Escape(value)})";
                default:
                    throw new ArgumentOutOfRangeException(nameof(filter));
            }
        }

        private static string Join(ADOperator op, List<string> terms)
        {
            if (terms.Count == 0)
                return "(objectClass=*)";
            return terms.Count == 1 ? terms[0] : (op == ADOperator.Or ? "(|" : "(&") + string.Concat(terms) + ")";
        }

        private static string ClassName(ObjectClassType type) => type == ObjectClassType.Person ? "person" : type == ObjectClassType.Group ? "group" : "user";

        /// <summary>The entry's mail address, then its other SMTP proxy addresses (prefix kept).</summary>
        private static IEnumerable<string> Addresses(DirectoryItem entry)
        {
            var mail = entry.Get("mail");
            var list = new List<string>();
            if (!string.IsNullOrEmpty(mail))
                list.Add(mail);
            list.AddRange(entry.GetAll("proxyAddresses").Where(p => p.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(p.Substring(5), mail, StringComparison.OrdinalIgnoreCase)));
            return list;
        }
    }
}
