using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Novell.Directory.Ldap;

namespace MEC.Sid
{
    /// <summary>
    /// One LDAP connection to the directory (the domain controller, or the server a setting or
    /// connection string names). Binary values such as objectSid come back as bytes, which Mono's
    /// DirectorySearcher turns into text.
    /// </summary>
    public sealed class DirectoryConnection : IDisposable
    {
        private readonly LdapConnection _conn = new LdapConnection();

        /// <summary>The machine's domain controller: appSettings "DomainController" (host[:port]), else this machine.</summary>
        public static string DefaultServer => ConfigurationManager.AppSettings["DomainController"] ?? "127.0.0.1:389";

        /// <summary>
        /// Connects to server ("host" or "host:port"; null = the domain controller) and binds with
        /// user (a DN, "DOMAIN\name", a UPN or an address) or anonymously.
        /// </summary>
        public static DirectoryConnection Open(string server, string user = null, string password = null, bool ssl = false, int port = 0)
        {
            var dc = new DirectoryConnection();
            if (string.IsNullOrWhiteSpace(server))
                server = DefaultServer;
            var parts = server.Split(':');
            if (parts.Length > 1 && int.TryParse(parts[1], out var p))
                port = p;
            try
            {
                dc._conn.SecureSocketLayer = ssl;
                dc._conn.Connect(parts[0], port > 0 ? port : (ssl ? 636 : 389));
                if (!string.IsNullOrEmpty(user) && !dc.Bind(dc.FindDn(user) ?? user, password))
                    throw new UnauthorizedAccessException("Invalid credentials for " + user);
                return dc;
            }
            catch
            {
                dc.Dispose();
                throw;
            }
        }

        /// <summary>Binds as dn; false when the directory refuses the credentials.</summary>
        public bool Bind(string dn, string password)
        {
            if (string.IsNullOrEmpty(password))
                return false;
            try
            {
                _conn.Bind(LdapConnection.Ldap_V3, dn, password);
                return _conn.Bound;
            }
            catch (LdapException ex) when (ex.ResultCode == LdapException.INVALID_CREDENTIALS || ex.ResultCode == LdapException.INVALID_DN_SYNTAX || ex.ResultCode == LdapException.NO_SUCH_OBJECT)
            {
                return false;
            }
        }

        /// <summary>The naming contexts the server holds, the default one first.</summary>
        public string[] NamingContexts()
        {
            var root = _conn.Read("", new[] { "defaultNamingContext", "namingContexts" });
            var list = new List<string>();
            foreach (var name in new[] { "defaultNamingContext", "namingContexts" })
            {
                var attr = root.getAttribute(name);
                if (attr != null)
                    list.AddRange(attr.StringValueArray.Where(v => !list.Contains(v, StringComparer.OrdinalIgnoreCase)));
            }
            return list.ToArray();
        }

        public string DefaultNamingContext => NamingContexts().FirstOrDefault();

        /// <summary>Subtree search; max &lt;= 0 means no limit.</summary>
        public List<DirectoryItem> Search(string baseDn, string filter, string[] attributes, int max = 0)
        {
            var cons = new LdapSearchConstraints { MaxResults = max > 0 ? max : 0, BatchSize = 0 };
            var items = new List<DirectoryItem>();
            var results = _conn.Search(baseDn ?? DefaultNamingContext, LdapConnection.SCOPE_SUB, filter, attributes, false, cons);
            try
            {
                while (results.hasMore())
                {
                    items.Add(new DirectoryItem(results.next()));
                    if (max > 0 && items.Count >= max)
                        break;
                }
            }
            catch (LdapException ex) when (ex.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED || ex.ResultCode == LdapException.NO_SUCH_OBJECT)
            {
            }
            return items;
        }

        /// <summary>DN of the account named as a DN, "DOMAIN\name", a UPN or an e-mail address; null if none.</summary>
        public string FindDn(string account)
        {
            if (account.Contains("=") && !account.Contains("@"))
                return account;
            return NamingContexts().Select(nc => Search(nc, AccountFilter(account), new[] { "cn" }, 1).FirstOrDefault()?.Dn).FirstOrDefault(dn => dn != null);
        }

        /// <summary>Filter for one account named as "DOMAIN\name", "name@domain" (UPN or address) or "name".</summary>
        public static string AccountFilter(string account)
        {
            var name = account.Contains("\\") ? account.Substring(account.IndexOf('\\') + 1) : account;
            var local = name.Contains("@") ? name.Substring(0, name.IndexOf('@')) : name;
            var f = $"(sAMAccountName={Escape(local)})";
            if (name.Contains("@"))
                f = $"(|(userPrincipalName={Escape(name)})(mail={Escape(name)})(proxyAddresses=smtp:{Escape(name)}){f})";
            return f;
        }

        /// <summary>Escapes a value for a filter; '*' is kept when wildcards are wanted.</summary>
        public static string Escape(string value, bool keepWildcards = false)
        {
            var sb = new StringBuilder();
            foreach (var c in value)
            {
                if (c == '\\' || c == '(' || c == ')' || c == '\0' || (c == '*' && !keepWildcards))
                    sb.AppendFormat("\\{0:x2}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Filter form of a binary value: each byte as \xx.</summary>
        public static string EscapeBytes(byte[] value) => string.Concat(value.Select(b => "\\" + b.ToString("x2")));

        /// <summary>DNS name of a naming context: "DC=landetro,DC=local" gives "landetro.local".</summary>
        public static string DnsName(string dn) =>
            string.Join(".", dn.Split(',').Select(p => p.Trim()).Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3)));

        /// <summary>Naming context of a DNS domain name: "landetro.local" gives "DC=landetro,DC=local".</summary>
        public static string DomainDn(string dnsName) => string.Join(",", dnsName.Split('.').Select(p => "DC=" + p));

        public void Dispose()
        {
            // Mono's Novell library closes the stream before it stops its reader thread: a reader that
            // reads the closed stream throws ObjectDisposedException on its own thread, which ends the
            // process. The reader is stopped first.
            var conn = typeof(LdapConnection).GetField("conn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_conn);
            if (conn?.GetType().GetField("reader", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(conn) is Thread reader && reader != Thread.CurrentThread)
            {
                reader.Abort();
                reader.Join(5000);
            }
            // Novell's Disconnect at times meets its reader thread already gone (NullReferenceException)
            try { _conn.Disconnect(); } catch (Exception ex) when (ex is LdapException || ex is NullReferenceException) { }
        }
    }

    /// <summary>One directory entry with its values as read.</summary>
    public class DirectoryItem
    {
        private readonly LdapEntry _entry;

        internal DirectoryItem(LdapEntry entry) { _entry = entry; }

        public string Dn => _entry.DN;

        public string[] GetAll(string name) => _entry.getAttribute(name)?.StringValueArray ?? new string[0];

        public string Get(string name) => GetAll(name).FirstOrDefault();

        public byte[] GetBytes(string name)
        {
            var v = _entry.getAttribute(name)?.ByteValue;
            return v == null ? null : Bytes(v);
        }

        /// <summary>The names of the attributes read.</summary>
        public IEnumerable<string> Names => _entry.getAttributeSet().Cast<LdapAttribute>().Select(a => a.Name);

        /// <summary>Every value of the attribute as its bytes.</summary>
        public byte[][] GetAllBytes(string name) =>
            _entry.getAttribute(name)?.ByteValueArray.Select(Bytes).ToArray() ?? new byte[0][];

        private static byte[] Bytes(sbyte[] value)
        {
            var bytes = new byte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }
    }
}
