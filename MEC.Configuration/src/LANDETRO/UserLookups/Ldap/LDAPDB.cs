using System;
using System.Linq;
using LANDETRO.UserLookups;
using MEC.Sid;

namespace LANDETRO.UserLookups.Ldap
{
    public enum SearchTypeEnum
    {
        /// <summary>The term is an LDAP filter, or else an e-mail address.</summary>
        udbSearchLdapQuery
    }

    public interface IGFIDB
    {
        void Open(int flags, string connectionString);
        void Close();
    }

    public interface IGFIUserLocator
    {
        /// <summary>The first match, or null.</summary>
        LDAPUser FindUser(SearchTypeEnum searchType, string searchString);
    }

    /// <summary>A user found over LDAP.</summary>
    public interface LDAPUser
    {
    }

    /// <summary>
    /// User lookups over an LDAP server. Connection string: server, port, basedn, usessl,
    /// bind=anonymous or bind=simple;user=..;password=.., searchbase=gfids.
    /// </summary>
    public class LDAPDBClass : IGFIDB, IGFIUserLocator
    {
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
            _dc?.Dispose();
            _dc = null;
        }

        public LDAPUser FindUser(SearchTypeEnum searchType, string searchString)
        {
            var filter = searchString.StartsWith("(") ? searchString
                : $"(|(mail={DirectoryConnection.Escape(searchString, true)})(proxyAddresses=smtp:{DirectoryConnection.Escape(searchString, true)}))";
            var entry = Connection.Search(_baseDn, filter, new[] { "cn" }, 1).FirstOrDefault();
            return entry == null ? null : new Found();
        }

        /// <summary>The naming contexts (base DNs) the server holds.</summary>
        public string[] RetrieveDNs() => Connection.NamingContexts();

        private DirectoryConnection Connection => _dc ?? throw new InvalidOperationException("The LDAP database is not open");

        private class Found : LDAPUser
        {
        }
    }
}
