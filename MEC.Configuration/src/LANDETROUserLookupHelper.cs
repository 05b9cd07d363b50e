using System;
using System.Collections.Generic;
using LANDETRO.UserLookups;
using MEC.Configuration.Model;

namespace MEC.Configuration
{
    /// <summary>Flags enum to specify what kind of account objects to look for in AD.</summary>
    [Flags]
    public enum LandetroUserLookupHelperObjectClass : int
    {
        /// <summary>No objects types specified.</summary>
        Other = 0x0,
        /// <summary>Include AD groups in results.</summary>
        Group = 0x1,
        /// <summary>Include AD public folders in results.</summary>
        PublicFolder = 0x2,
        /// <summary>Include AD computers in results.</summary>
        Computer = 0x4
    }

    /// <summary>
    /// Returns every lookup match as a list rather than a single entry.
    /// </summary>
    public interface ILandetroUserLookupHelper
    {
        List<LandetroUserLookupHelperResult> Find(string connectionstring, SearchTypeEnum searchType, string searchString);
    }

    public interface ILandetroLdapLookupHelper
    {
        /// <summary>
        /// Callers that leave out isLdap pass false.
        /// </summary>
        bool IsFindUser(string connectionString, string searchString, bool isLdap = false);

        string[] RetrieveDNs(string connectionString);
    }

    public interface ILandetroEdbLookupHelper
    {
        List<LandetroEdbLookupHelperResult> GetEmailExploits(string connectionString);
    }

    /// <summary>
    /// Each Get method hands back an interface, so callers never depend on the concrete lookup
    /// code.
    /// </summary>
    public interface ILandetroDbLookupHelperFactory
    {
        ILandetroUserLookupHelper GetLandetroUserLookupHelper(string lookupGuid, Base.InstallType installType);

        /// <summary>
        /// Leaving out lookupGuid passes null, so implementations must cope with no lookup
        /// identifier.
        /// </summary>
        ILandetroLdapLookupHelper GetLandetroLdapUserLookupHelper(string lookupGuid = null);

        ILandetroEdbLookupHelper GetLandetroEdbLookupHelper();
    }
}
