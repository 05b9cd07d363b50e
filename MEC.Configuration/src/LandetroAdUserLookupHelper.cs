/*
 * Searches the user database through the extended locator and turns each matching directory record
 * into a LandetroUserLookupHelperResult, sorted by its objectClass into group, public folder,
 * computer or other. Find opens the injected database, hands it to FindThroughAd and closes it
 * again whatever happens. FindThroughAd pulls records one at a time from the returned enumerator,
 * reads properties per record and keeps computers out of the list. A failure while reading one
 * record is traced and only that record is lost; the search goes on with the next one.
 */
namespace MEC.Configuration
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using LANDETRO.UserLookups;

    public class LandetroAdUserLookupHelper : LandetroUserLookupHelperBase, ILandetroUserLookupHelper
    {
        /// <summary>
        /// The injected database may be null at construction, but it must be set before Find runs,
        /// since Find calls Open on it directly.
        /// </summary>
        private readonly LANDETROUserDB _landetroUserDb;

        public LandetroAdUserLookupHelper(LANDETROUserDB landetroUserDb = null)
        {
            this._landetroUserDb = landetroUserDb;
        }

        /// <summary>
        /// Opens the database for this one search. The finally block closes it even when the search
        /// throws, so the shared LANDETROUserDB is never left open between calls.
        /// </summary>
        public System.Collections.Generic.List<LandetroUserLookupHelperResult> Find(string connectionstring, SearchTypeEnum searchType, string searchString)
        {
            this._landetroUserDb.Open(0, connectionstring);

            try
            {
                return FindThroughAd(searchString, searchType, this._landetroUserDb);
            }
            finally
            {
                this._landetroUserDb.Close();
            }
        }

        private static System.Collections.Generic.List<LandetroUserLookupHelperResult> FindThroughAd(string searchString, SearchTypeEnum searchType, LANDETROUserDB sd)
        {
            var list = new System.Collections.Generic.List<LandetroUserLookupHelperResult>();

            // An empty or null search string becomes the "*" wildcard rather than being passed on
            // as is.
            if (string.IsNullOrEmpty(searchString))
            {
                searchString = "*";
            }

            // The database must also implement IGFIUserLocator2, otherwise this cast throws before
            // any record is read.
            var landetroUserLocator2 = (IGFIUserLocator2)sd;

            var enumUo = landetroUserLocator2.FindUsersEx(searchType, searchString, false);

            LANDETROUser aUser;

            uint nCount = 100;

            // Records are fetched one per call and nCount reports how many came back; zero ends
            // the loop. This call replaces the starting value of 100.
            enumUo.Next(1, out aUser, out nCount);

            while (nCount > 0)
            {
                var entry = new LandetroUserLookupHelperResult();
                aUser.Open();

                try
                {
                    // objectClass must come back as an array; any other shape throws here and the
                    // outer catch skips the record.
                    var objectClasses = ((System.Array)aUser.GetProp("objectClass")).Cast<string>().ToList();

                    // CN is required for every record, and the record is skipped if it is missing.
                    // Mail, read next, is optional and stays empty on failure.
                    entry.Cn = aUser.GetProp("CN").ToString();

                    try
                    {
                        entry.Mail = aUser.GetProp("Mail").ToString();
                    }
                    catch
                    {
                    }

                    // Checks run in a fixed order, so a record listing both group and publicFolder
                    // is treated as a group. Groups get only a SID, passed through
                    // ConvertToSidString, and no Id or aliases.
                    if (objectClasses.Contains("group"))
                    {
                        entry.ObjectClass = LandetroUserLookupHelperObjectClass.Group;
                        entry.ObjectSid = ConvertToSidString((byte[])aUser.GetProp("objectSid"));
                    }
                    else if (objectClasses.Contains("publicFolder"))
                    {
                        entry.ObjectClass = LandetroUserLookupHelperObjectClass.PublicFolder;
                        object emailaliases = aUser.GetProp("proxyAddresses");

                        // If proxyAddresses is absent, this throws and the outer catch drops the
                        // folder.
                        entry.ProxyAddresses = emailaliases is string ? GetEmailAliases(emailaliases.ToString()) : GetEmailAliases(((System.Array)emailaliases).Cast<string>().ToList());

                        try
                        {
                            // On failure DisplayName stays empty; the fallback only reads CN again
                            // into Cn.
                            entry.DisplayName = aUser.GetProp("displayName").ToString();
                        }
                        catch (System.Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine($"{ex.Message}. Could not retrieve display name. Trying with CN.", "remotinghelper");

                            try
                            {
                                entry.Cn = aUser.GetProp("CN").ToString();
                            }
                            catch 
                            {
                                
                            }
                        }

                        entry.Id = aUser.GetID();
                    }
                    else if (objectClasses.Contains("computer"))
                    {
                        System.Diagnostics.Trace.WriteLine("Match is Computer.","remotinghelper");

                        // Example: objectClass ["top", "person", "user", "computer"] lands here
                        // because "computer" is tested before the final branch, and the check
                        // below then keeps the record out of the list.
                        entry.ObjectClass |= LandetroUserLookupHelperObjectClass.Computer;
                    }
                    else
                    {
                        try
                        {
                            // For other records proxyAddresses is optional. A single string and a
                            // multi-valued array are both handed to GetEmailAliases, and a missing
                            // or unreadable value leaves ProxyAddresses empty.
                            object emailaliases = aUser.GetProp("proxyAddresses");

                            if (emailaliases is string)
                            {
                                entry.ProxyAddresses = GetEmailAliases(emailaliases.ToString());
                            }
                            else
                            {
                                var aliasList = ((System.Array)aUser.GetProp("proxyAddresses")).Cast<string>().ToList();

                                entry.ProxyAddresses = GetEmailAliases(aliasList);
                            } 
                        }
                        catch
                        {    
                        }

                        try
                        {
                            entry.DisplayName = aUser.GetProp("displayName").ToString();
                        }
                        catch (System.Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine($"{ex.Message}. Could not retrieve display name. Trying with CN.", "remotinghelper");

                            // Fallback chain: displayName, then CN, then Mail. If Mail also
                            // throws, the exception reaches the outer catch and the record is
                            // dropped.
                            try
                            {
                                entry.Cn = aUser.GetProp("CN").ToString();
                            }
                            catch (System.Exception ex2)
                            {
                                System.Diagnostics.Trace.WriteLine($"{ex2.Message}.Could not retrieve CN property. Using email address.", "remotinghelper");
                                entry.Mail = aUser.GetProp("Mail").ToString();
                            }
                        }

                        entry.Id = aUser.GetID();
                    }

                    // Only the Computer flag keeps a record out; every other record that got this
                    // far is added.
                    if (!entry.ObjectClass.HasFlag(LandetroUserLookupHelperObjectClass.Computer))
                    {
                        list.Add(entry);
                    }
                }
                catch (System.Exception ex)
                {
                    // Logs the full exception and drops just this record; the loop continues with
                    // the next Next call.
                    System.Diagnostics.Trace.WriteLine($"error: in while of GFIADCACHE: {ex}", "remotinghelper");
                }

                nCount = 0;

                enumUo.Next(1, out aUser, out nCount);
            }

            return list;
        }
    }
}
