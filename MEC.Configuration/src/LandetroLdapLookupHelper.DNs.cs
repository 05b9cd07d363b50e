namespace MEC.Configuration
{
    public partial class LandetroLdapLookupHelper
    {
        /// <summary>
        /// The base DNs the LDAP server holds; connection string as for IsFindUser with isLdap
        /// (server, port, usessl, bind, searchbase).
        /// </summary>
        public string[] RetrieveDNs(string connectionString)
        {
            this._ldapLandetroDb.Open(0, connectionString);
            try
            {
                return ((LANDETRO.UserLookups.Ldap.LDAPDBClass)this._ldapLandetroDb).RetrieveDNs();
            }
            finally
            {
                this._ldapLandetroDb.Close();
            }
        }
    }
}
