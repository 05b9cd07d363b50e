// Stands in for System.DirectoryServices (Mono's has only the LDAP provider and turns binary values
// such as objectSid into text): the directory entries, searches and properties the code uses.
// LDAP:// paths go to the directory server they name (none: the domain controller); WinNT://<machine>
// lists the machine's users and groups, which are kept in that same directory; the IIS metabase
// (IIS://) does not exist on this machine.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using MEC.Sid;

namespace System.DirectoryServices
{
    /// <summary>
    /// Entries, searches and property reads all go through DirectoryConnection and DirectoryItem,
    /// and Values.Of turns an item's raw attribute bytes into the objects callers get. An entry
    /// built from a path alone holds no item, so its Properties come back empty and its Name and
    /// SchemaClassName stay null, where System.DirectoryServices would bind to the directory and
    /// fill them.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private DirectoryItem _item;

        public DirectoryEntry() { }

        public DirectoryEntry(string path) { Path = path; }

        internal DirectoryEntry(string path, DirectoryItem item, string name, string schemaClassName)
        {
            Path = path;
            _item = item;
            Name = name;
            SchemaClassName = schemaClassName;
        }

        public string Path { get; set; } = string.Empty;
        public string Username { get; set; }
        public string Password { get; set; }
        public string Name { get; }
        public string SchemaClassName { get; }

        public PropertyCollection Properties => new PropertyCollection(_item);

        /// <summary>The machine's accounts for a WinNT:// path; other providers have no children here.</summary>
        public DirectoryEntries Children
        {
            get
            {
                if (!Path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("No directory provider for " + Path + " on this machine");
                using (var dc = DirectoryConnection.Open(null, Username, Password))
                {
                    return new DirectoryEntries(dc.Search(null, "(|(objectClass=user)(objectClass=group))", null).Select(e =>
                    {
                        var group = e.GetAll("objectClass").Contains("group", StringComparer.OrdinalIgnoreCase);
                        var name = e.Get("sAMAccountName") ?? e.Get("cn");
                        return new DirectoryEntry(Path.TrimEnd('/') + "/" + name, e, name, group ? "Group" : "User");
                    }).ToList());
                }
            }
        }

        /// <summary>Server ("host[:port]", null = the domain controller) and base DN of an LDAP:// path.</summary>
        internal void Ldap(out string server, out string baseDn)
        {
            var m = Regex.Match(Path ?? string.Empty, "^LDAP://(?:([^/=,]+)/)?(.*)$", RegexOptions.IgnoreCase);
            if (!m.Success && !string.IsNullOrEmpty(Path))
                throw new NotSupportedException("No directory provider for " + Path + " on this machine");
            server = m.Success && m.Groups[1].Success ? m.Groups[1].Value : null;
            baseDn = m.Success && m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : null;
        }

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly List<DirectoryEntry> _entries;
        internal DirectoryEntries(List<DirectoryEntry> entries) { _entries = entries; }
        public IEnumerator GetEnumerator() => _entries.GetEnumerator();
    }

    public class PropertyCollection
    {
        private readonly DirectoryItem _item;
        internal PropertyCollection(DirectoryItem item) { _item = item; }
        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(Values.Of(_item, propertyName));
    }

    public class PropertyValueCollection
    {
        private readonly List<object> _values;
        internal PropertyValueCollection(List<object> values) { _values = values; }
        public int Count => _values.Count;
        public object this[int index] => _values[index];
        /// <summary>null with no value, the value with one, all values as an array with more.</summary>
        public object Value => _values.Count == 0 ? null : _values.Count == 1 ? _values[0] : _values.ToArray();
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad)
        {
            _searchRoot = searchRoot;
            _filter = filter;
            _propertiesToLoad = propertiesToLoad;
        }

        private readonly DirectoryEntry _searchRoot;
        private readonly string _filter;
        private readonly string[] _propertiesToLoad;

        public SearchResult FindOne() => Find(1).FirstOrDefault();

        public SearchResultCollection FindAll() => new SearchResultCollection(Find(0));

        private List<SearchResult> Find(int max)
        {
            _searchRoot.Ldap(out var server, out var baseDn);
            using (var dc = DirectoryConnection.Open(server, _searchRoot.Username, _searchRoot.Password))
                return dc.Search(baseDn, LdapFilter(_filter), _propertiesToLoad, max).Select(e => new SearchResult(e)).ToList();
        }

        /// <summary>
        /// The filter as an LDAP server takes it: redundant outer parentheses dropped and SIDs in
        /// text form ("objectSid=S-1-...") turned into their binary form.
        /// </summary>
        private static string LdapFilter(string filter)
        {
            filter = string.IsNullOrEmpty(filter) ? "(objectClass=*)" : filter.Trim();
            while (filter.StartsWith("((") && filter.EndsWith("))") && Balanced(filter.Substring(1, filter.Length - 2)))
                filter = filter.Substring(1, filter.Length - 2);
            return Regex.Replace(filter, @"objectSid=(S-1-[0-9-]+)", m =>
            {
                var sid = new SecurityIdentifier(m.Groups[1].Value);
                var bytes = new byte[sid.BinaryLength];
                sid.GetBinaryForm(bytes, 0);
                return "objectSid=" + DirectoryConnection.EscapeBytes(bytes);
            }, RegexOptions.IgnoreCase);
        }

        private static bool Balanced(string filter)
        {
            var depth = 0;
            for (var i = 0; i < filter.Length; i++)
            {
                depth += filter[i] == '(' ? 1 : filter[i] == ')' ? -1 : 0;
                if (depth == 0 && i < filter.Length - 1)
                    return false;
            }
            return depth == 0;
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly DirectoryItem _item;
        internal SearchResult(DirectoryItem item) { _item = item; }
        public ResultPropertyCollection Properties => new ResultPropertyCollection(_item);
    }

    public class ResultPropertyCollection
    {
        private readonly DirectoryItem _item;
        internal ResultPropertyCollection(DirectoryItem item) { _item = item; }
        public bool Contains(string propertyName) => Values.Of(_item, propertyName).Count > 0;
        public ResultPropertyValueCollection this[string name] => new ResultPropertyValueCollection(Values.Of(_item, name));
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        private readonly List<object> _values;
        internal ResultPropertyValueCollection(List<object> values) { _values = values; }
        public object this[int index] => _values[index];
        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;
        internal SearchResultCollection(List<SearchResult> results) { _results = results; }
        public IEnumerator GetEnumerator() => _results.GetEnumerator();
        public void Dispose() { }
    }

    internal static class Values
    {
        private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

        /// <summary>
        /// An attribute's values: bytes for SIDs, GUIDs and anything that is not text, strings
        /// otherwise; distinguishedName is the entry's DN. None when the entry or attribute is missing.
        /// </summary>
        public static List<object> Of(DirectoryItem item, string name)
        {
            if (item == null)
                return new List<object>();
            if (string.Equals(name, "distinguishedName", StringComparison.OrdinalIgnoreCase))
                return new List<object> { item.Dn };
            // Whether a value stays bytes depends on how the name ends and on whether it decodes
            // as strict UTF-8, not on the attribute's schema syntax as in the library, so integer
            // attributes come back as strings.
            var binary = name.EndsWith("Sid", StringComparison.OrdinalIgnoreCase) || name.EndsWith("GUID", StringComparison.OrdinalIgnoreCase);
            return item.GetAllBytes(name).Select(b =>
            {
                if (!binary)
                {
                    try { return (object)Strict.GetString(b); } catch (ArgumentException) { }
                }
                return b;
            }).ToList();
        }
    }
}
