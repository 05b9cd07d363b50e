using System;
using ContentSecurity.EDB2RDB;
using LANDETRO.UserLookups;
using LANDETRO.UserLookups.Ldap;
using MEC.Configuration.Base;

namespace MEC.Configuration
{
    public class LandetroDbLookupHelperFactory : ILandetroDbLookupHelperFactory
    {
        /// <summary>
        /// lookupGuid must be a CLSID string, since new Guid throws on a bad format. If the COM
        /// class is not registered, GetTypeFromCLSID still returns a type and the failure surfaces
        /// when CreateInstance is called.
        /// </summary>
        public ILandetroUserLookupHelper GetLandetroUserLookupHelper(string lookupGuid, InstallType installType)
        {
            // Get the lookup module of the name passed in and initialise the COM object.
            Type installedType = LANDETRO.UserLookups.UserLocators.GetTypeFromCLSID(new Guid(lookupGuid));
            object installedComponent = Activator.CreateInstance(installedType);

            // Cast to lookup DB class.
            var landetroUserDb = installedComponent as LANDETROUserDB;
            // The created object must implement LANDETROUserDB, otherwise no helper can be built.
            if (landetroUserDb == null)
            {
                throw new InvalidOperationException("landetroUserDb is null");
            }

            switch (installType)
            {
                case InstallType.AutoDetected:
                    return new LandetroDbUserLookupHelper(landetroUserDb);
                case InstallType.ActiveDirectory:
                    return new LandetroAdUserLookupHelper(landetroUserDb);
                // Only AutoDetected and ActiveDirectory are supported. The COM object has already
                // been created when this throws.
                default:
                    throw new ArgumentException("InstallType invalid", "installType");
            }
        }

        /// <summary>
        /// When lookupGuid is null, or the object is not a LANDETROUserDB, the LDAP helper receives
        /// a null user DB.
        /// </summary>
        public ILandetroLdapLookupHelper GetLandetroLdapUserLookupHelper(string lookupGuid = null)
        {
            LANDETROUserDB landetroUserDb = null;

            if (lookupGuid != null)
            {
                // Get the lookup module of the name passed in and initialise the COM object.
                Type installedType = LANDETRO.UserLookups.UserLocators.GetTypeFromCLSID(new Guid(lookupGuid));
                object installedComponent = Activator.CreateInstance(installedType);

                // Cast to lookup DB class.
                landetroUserDb = installedComponent as LANDETROUserDB;
            }

            return new LandetroLdapLookupHelper(landetroUserDb, new LDAPDBClass());
        }

        public ILandetroEdbLookupHelper GetLandetroEdbLookupHelper()
        {
            return new LandetroEdbLookupHelper(new GFIDBEDBClass());
        }
    }
}
