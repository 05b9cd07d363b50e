/*
 * Answers whether a search string matches a user, either through the AD-backed LANDETROUserDB or
 * through the LDAP database. IsFindUser picks the path from isLdap, opens that database, runs the
 * matching private finder and closes the database in a finally block. A non-null user from
 * FindUser means true. Errors are traced with their full details and rethrown as a plain Exception
 * that carries only the message.
 */
namespace MEC.Configuration
{
    using System;
    using System.Diagnostics;
    using LANDETRO.UserLookups;

    public partial class LandetroLdapLookupHelper : ILandetroLdapLookupHelper
    {
        private readonly LANDETROUserDB _landetroUserDb;
        private readonly LANDETRO.UserLookups.Ldap.IGFIDB _ldapLandetroDb;

        /// <summary>
        /// Both databases are optional here, but IsFindUser needs whichever one its path uses: the
        /// AD path needs landetroUserDb and the LDAP path needs ldapLandetroDb.
        /// </summary>
        public LandetroLdapLookupHelper(LANDETROUserDB landetroUserDb = null, LANDETRO.UserLookups.Ldap.IGFIDB ldapLandetroDb = null)
        {
            this._landetroUserDb = landetroUserDb;
            _ldapLandetroDb = ldapLandetroDb;
        }

        public bool IsFindUser(string connectionString, string searchString, bool isLdap = false)
        {
            Trace.WriteLine($"ISFindUser(..., {searchString}, {isLdap}) >>", "RemotingHelper");

            bool result;

            if (!isLdap)
            {
                try
                {
                    this._landetroUserDb.Open(0, connectionString);

                    result = FindUserThroughAd(searchString, this._landetroUserDb) != null;                    
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"An error occured while searching for {searchString}: {ex}", "RemotingHelper");
                    // The new Exception keeps only the message; the original type and stack trace
                    // survive only in the trace line above. The closing trace line at the end is
                    // not written on this path.
                    throw new Exception(ex.Message);
                }
                finally
                {
                    this._landetroUserDb.Close();
                }
            }
            else
            {
                try
                {
                    this._ldapLandetroDb.Open(0, connectionString);

                    // The LDAP database must also implement the LDAP IGFIUserLocator, otherwise
                    // this cast throws and is rethrown like any other error.
                    result = FindUserThroughLdap(searchString, (LANDETRO.UserLookups.Ldap.IGFIUserLocator)this._ldapLandetroDb) != null;                 
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(
                        $"An error occured while searching for {searchString}: {ex}",
                        "RemotingHelper");
                    throw new Exception(ex.Message);
                }
                finally
                {
                    this._ldapLandetroDb.Close();
                }
            }

            Trace.WriteLine("ISFindUser(...) <<", "RemotingHelper");
            return result;
        }

        private static LANDETROUser FindUserThroughAd(string searchString, LANDETROUserDB sd)
        {
            if (string.IsNullOrEmpty(searchString))
            {
                searchString = "*";
            }

            var landetroUserLocator = (LANDETRO.UserLookups.IGFIUserLocator)sd;

            // Searches with udbSearchProxyEmailWithPF, with "*" in place of an empty string.
            var aUser = landetroUserLocator.FindUser(LANDETRO.UserLookups.SearchTypeEnum.udbSearchProxyEmailWithPF, searchString);

            return aUser;
        }

        private static LANDETRO.UserLookups.Ldap.LDAPUser FindUserThroughLdap(string searchString, LANDETRO.UserLookups.Ldap.IGFIUserLocator db)
        {
            if (string.IsNullOrEmpty(searchString))
            {
                searchString = "*";
            }

            // Uses the same empty-string rule as the AD path, but passes the string with
            // udbSearchLdapQuery.
            var aUser = db.FindUser(LANDETRO.UserLookups.Ldap.SearchTypeEnum.udbSearchLdapQuery, searchString);

            return aUser;
        }
    }
}
