/*
 * Looks up users through the basic IGFIUserLocator and returns their mail and Id. Find opens the
 * injected database, runs FindThroughDb and closes the database in a finally block even if the
 * search throws.
 */
namespace MEC.Configuration
{
    using System;
    using System.Diagnostics;
    using LANDETRO.UserLookups;

    public class LandetroDbUserLookupHelper : LandetroUserLookupHelperBase, ILandetroUserLookupHelper
    {
        private readonly LANDETROUserDB _landetroUserDb;

        public LandetroDbUserLookupHelper(LANDETROUserDB landetroUserDb)
        {
            this._landetroUserDb = landetroUserDb;
        }

        public System.Collections.Generic.List<LandetroUserLookupHelperResult> Find(string connectionstring, SearchTypeEnum searchType, string searchString)
        {
            this._landetroUserDb.Open(0, connectionstring);

            try
            {
                return FindThroughDb(searchString, searchType, this._landetroUserDb);
            }
            finally 
            {
                this._landetroUserDb.Close();
            }
        }

        private static System.Collections.Generic.List<LandetroUserLookupHelperResult> FindThroughDb(string searchString, SearchTypeEnum searchType, LANDETROUserDB sd)
        {
            var list = new System.Collections.Generic.List<LandetroUserLookupHelperResult>();

            var landetroUserLocator = (IGFIUserLocator)sd;

            // searchString is passed on unchanged; unlike the AD helper, this method does not put
            // "*" in place of an empty value.
            var enumUo = landetroUserLocator.FindUsers(searchType, searchString);

            LANDETROUser aUser;

            uint nCount = 100;

            // Each Next call returns one record, and a count of zero ends the loop.
            enumUo.Next(1, out aUser, out nCount);

            while (nCount > 0)
            {
                var entry = new LandetroUserLookupHelperResult();
                aUser.Open();

                try
                {
                    // Both Mail and the Id are required. If either read throws, the record is
                    // traced and skipped, and no half-filled entry is added.
                    entry.Mail = aUser.GetProp("Mail").ToString();
                    entry.Id = aUser.GetID();

                    list.Add(entry);
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"error:{ex}", "remotinghelper");
                }

                nCount = 0;

                enumUo.Next(1, out aUser, out nCount);
            }
            return list;
        }
    }
}
