// Stands in for System.DirectoryServices.AccountManagement (Mono has none): the principal context,
// credential checks and group members the code calls, answered from the directory. The machine's
// own accounts are kept in that same directory (built-in groups such as BUILTIN\Administrators
// hold their well-known SIDs there).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using MEC.Sid;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain }

    public enum IdentityType { Name }

    public class PrincipalContext : IDisposable
    {
        internal DirectoryConnection Connection { get; }
        internal string BaseDn { get; }

        public PrincipalContext(ContextType contextType) : this(contextType, null) { }

        /// <summary>A domain named by its DNS name (or none for the machine's own domain), or the machine.</summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            Connection = DirectoryConnection.Open(null);
            // With ContextType.Machine this stub searches the directory's default naming context,
            // whereas the library's machine context uses the local account store.
            BaseDn = contextType == ContextType.Domain && !string.IsNullOrEmpty(name)
                ? (name.Contains("=") ? name : DirectoryConnection.DomainDn(name))
                : Connection.DefaultNamingContext;
        }

        public bool ValidateCredentials(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
                return false;
            var entry = Connection.Search(BaseDn, DirectoryConnection.AccountFilter(userName), new[] { "cn" }, 1).FirstOrDefault();
            return entry != null && Connection.Bind(entry.Dn, password);
        }

        public void Dispose() => Connection.Dispose();
    }

    public abstract class Principal : IDisposable
    {
        internal PrincipalContext Context { get; }
        internal DirectoryItem Entry { get; }

        internal Principal(PrincipalContext context, DirectoryItem entry)
        {
            Context = context;
            Entry = entry;
        }

        public SecurityIdentifier Sid => Entry.GetBytes("objectSid") is byte[] sid ? new SecurityIdentifier(sid, 0) : null;

        internal static readonly string[] Attributes = { "objectClass", "objectSid", "cn", "sAMAccountName", "member" };

        internal static Principal From(PrincipalContext context, DirectoryItem entry) =>
            entry.GetAll("objectClass").Contains("group", StringComparer.OrdinalIgnoreCase)
                ? new GroupPrincipal(context, entry)
                : (Principal)new UserPrincipal(context, entry);

        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        internal UserPrincipal(PrincipalContext context, DirectoryItem entry) : base(context, entry) { }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, DirectoryItem entry) : base(context, entry) { }

        /// <summary>The group named ("DOMAIN\name" or "name"); null if none.</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var name = DirectoryConnection.Escape(identityValue.Substring(identityValue.IndexOf('\\') + 1));
            var entry = context.Connection.Search(context.BaseDn, $"(&(objectClass=group)(|(sAMAccountName={name})(cn={name})))", Attributes, 1).FirstOrDefault();
            return entry == null ? null : new GroupPrincipal(context, entry);
        }

        /// <summary>The group's members; recursive gives the users of nested groups instead of the groups.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            var members = new List<Principal>();
            Collect(this, recursive, members, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Entry.Dn });
            return new PrincipalSearchResult<Principal>(members);
        }

        private static void Collect(GroupPrincipal group, bool recursive, List<Principal> members, HashSet<string> seen)
        {
            foreach (var dn in group.Entry.GetAll("member"))
            {
                if (!seen.Add(dn))
                    continue;
                var entry = group.Context.Connection.Search(dn, "(objectClass=*)", Attributes, 1).FirstOrDefault();
                if (entry == null)
                    continue;
                var member = From(group.Context, entry);
                if (recursive && member is GroupPrincipal nested)
                    Collect(nested, true, members, seen);
                else
                    members.Add(member);
            }
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        internal PrincipalSearchResult(List<T> items) { _items = items; }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
