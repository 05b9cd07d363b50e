using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LANDETRO.UserLookups;
using MEC.Sid;

namespace LDAPUserDBLib.AD
{
    /// <summary>
    /// User locator over the directory (install type "gfiadcache"): users, groups and public
    /// folders. Connection string: server (host[:port]), user, password, ssl, basedn,
    /// searchbase=gfids; no server means the machine's domain controller.
    /// </summary>
    [Guid("6b1f0b7e-3c55-4f0e-9a63-2d7f2c1e5a01")]
    public class ADUserDBClass : LANDETROUserDB, IGFIUserLocator, IGFIUserLocator2
    {
        /// <summary>
        /// Only these attributes are fetched, so GetProp sees no others.
        /// </summary>
        private static readonly string[] Attributes = { "objectClass", "cn", "mail", "objectSid", "proxyAddresses", "displayName", "entryUUID" };
        private DirectoryConnection _dc;
        private string _baseDn;

        public void Open(int flags, string connectionString)
        {
            var values = ConnectionString.Parse(connectionString);
            _dc = ConnectionString.OpenDirectory(values);
            _baseDn = ConnectionString.BaseDn(values, _dc);
        }

        public void Close()
        {
            // Can be called twice or before Open.
            _dc?.Dispose();
            _dc = null;
        }

        public IEnumLANDETROUsers FindUsers(SearchTypeEnum searchType, string searchString) => new UserList(Search(searchType, searchString, 0));

        /// <summary>
        /// The async flag has no effect; the search runs as in FindUsers.
        /// </summary>
        public IEnumLANDETROUsers FindUsersEx(SearchTypeEnum searchType, string searchString, bool async) => FindUsers(searchType, searchString);

        /// <summary>
        /// Asks for at most one entry.
        /// </summary>
        public LANDETROUser FindUser(SearchTypeEnum searchType, string searchString) => Search(searchType, searchString, 1).FirstOrDefault();

        private IEnumerable<LANDETROUser> Search(SearchTypeEnum searchType, string term, int max)
        {
            if (_dc == null)
                throw new InvalidOperationException("The user database is not open");
            // An empty term becomes "*" and matches every object of the allowed classes.
            term = string.IsNullOrEmpty(term) ? "*" : term;
            // Only the name and address filters use the escaped term; the SID and GUID branches
            // build their values themselves.
            var t = DirectoryConnection.Escape(term, true);
            string filter;
            switch (searchType)
            {
                case SearchTypeEnum.udbSearchEmail:
                case SearchTypeEnum.udbSearchProxyEmailWithPF:
                    // proxyAddresses entries carry the "smtp:" prefix, so the term is matched with
                    // it.
                    filter = $"(|(mail={t})(proxyAddresses=smtp:{t}))";
                    break;
                case SearchTypeEnum.udbSearchDefault when term.StartsWith("SID=", StringComparison.OrdinalIgnoreCase):
                    // Hex after "SID=" becomes bytes, e.g. "SID=0A1B" gives 0x0A 0x1B.
                    filter = $"(objectSid={DirectoryConnection.EscapeBytes(Hex(term.Substring(4)))})";
                    break;
                case SearchTypeEnum.udbSearchDefault when Guid.TryParse(term, out var id):
                    // Any term that parses as a GUID is matched against entryUUID in the D form
                    // (8-4-4-4-12).
                    filter = $"(entryUUID={id:D})";
                    break;
                default:
                    filter = $"(|(displayName={t})(cn={t})(mail={t})(sAMAccountName={t}))";
                    break;
            }
            // Email searches leave out public folders; every other search type includes them.
            var classes = searchType == SearchTypeEnum.udbSearchEmail
                ? "(|(objectClass=user)(objectClass=group))"
                : "(|(objectClass=user)(objectClass=group)(objectClass=publicFolder))";
            return _dc.Search(_baseDn, $"(&{classes}{filter})", Attributes, max).Select(e => (LANDETROUser)new DirectoryUser(e));
        }

        /// <summary>
        /// Each pair of hex digits makes one byte; an odd last digit is dropped and a non-hex pair
        /// throws FormatException.
        /// </summary>
        private static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }

    /// <summary>One directory object as the locator hands it out.</summary>
    internal class DirectoryUser : LANDETROUser
    {
        private readonly DirectoryItem _entry;

        public DirectoryUser(DirectoryItem entry) { _entry = entry; }

        /// <summary>
        /// Nothing to load; the entry already holds the fetched attributes.
        /// </summary>
        public void Open() { }

        /// <summary>
        /// objectClass comes as an array, objectSid as bytes, proxyAddresses as a string when it has
        /// one value and an array otherwise; other names as a string.
        /// </summary>
        public object GetProp(string name)
        {
            var values = _entry.GetAll(name);
            // A missing attribute surfaces to COM callers as an error, not as null.
            if (values.Length == 0)
                throw new COMException($"The object has no {name}");
            if (string.Equals(name, "objectSid", StringComparison.OrdinalIgnoreCase))
                return _entry.GetBytes(name);
            // objectClass is always an array, even with one value.
            if (string.Equals(name, "objectClass", StringComparison.OrdinalIgnoreCase) || values.Length > 1)
                return values;
            return values[0];
        }

        /// <summary>The object's id: its entry UUID in braces.</summary>
        public string GetID() => "{" + _entry.Get("entryUUID") + "}";
    }
}
